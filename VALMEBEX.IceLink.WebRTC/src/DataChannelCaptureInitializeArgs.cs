#if DESKTOP
using System.Security.Cryptography.X509Certificates;
#else
#endif

namespace VALMEBEX.IceLink.WebRTC {
    /// <summary>
    /// Represents data channel capture initialize arguments.
    /// </summary>
    public class DataChannelCaptureInitializeArgs {

        /// <summary>
        /// Gets or sets the clock rate.
        /// </summary>
        public int ClockRate { get; set; }
    }
}
