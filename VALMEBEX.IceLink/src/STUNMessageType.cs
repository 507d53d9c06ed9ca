using System.Linq;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Specifies a STUN message type.
    /// <a href="https://tools.ietf.org/html/rfc5389#section-6" target="_blank">6. from RFC 5389</a>
    /// </summary>
    public enum STUNMessageType
    {
        /// <summary>
        /// Indicates a STUN request.
        /// </summary>
        Request = 1,

        /// <summary>
        /// Indicates a STUN indication.
        /// </summary>
        Indication = 2,

        /// <summary>
        /// Indicates a STUN success response.
        /// </summary>
        SuccessResponse = 3,

        /// <summary>
        /// Indicates a STUN error response.
        /// </summary>
        ErrorResponse = 4
    }
}
