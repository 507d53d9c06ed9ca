using System.IO;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Specifies a data transfer protocol.
    /// </summary>
    public enum StreamProtocol
    {
        /// <summary>
        /// Indicates the Real-time Transport Protocol (RTP).
        /// </summary>
        Rtp = 1,

        /// <summary>
        /// Indicates the Stream Control Transmission Protocol (SCTP).
        /// </summary>
        Sctp = 2,

        /// <summary>
        /// RTP with the secure profile (RTP/SAVP); the profile itself follows from the encryption modes.
        /// </summary>
        RtpSavp = Rtp,

        /// <summary>
        /// Same as <see cref="Sctp"/>.
        /// </summary>
        SCTP = Sctp
    }
}
