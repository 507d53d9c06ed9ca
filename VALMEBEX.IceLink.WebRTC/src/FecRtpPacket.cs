using VALMEBEX;
using VALMEBEX.IceLink.WebRTC;

namespace VALMEBEX.IceLink.WebRTC
{
#pragma warning disable
    /// <summary>
    /// 
    /// </summary>
    public class FecRtpPacket : FecRawPacket
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FecRtpPacket" /> class.
        /// </summary>
        public FecRtpPacket()
            : base()
        {
            // Starts with the fixed RTP header length. The generator relies on this when placing
            // the payload and the RED byte.
            RtpHeaderLength = RTPPacket.HeaderLength;
		}

		/// <summary>
		/// 
		/// </summary>
		public int RtpHeaderLength { get; set; }
	}
#pragma warning restore
}
