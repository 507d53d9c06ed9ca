using VALMEBEX.IceLink;

namespace VALMEBEX.IceLink.WebRTC {
    /// <summary>
    /// Base stream shared by <see cref="AudioStream"/>, <see cref="VideoStream"/>, and <see cref="DataChannelStream"/>.
    /// </summary>
    public abstract class BaseWebRTCStream : Stream {

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseWebRTCStream"/> class.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="protocol">The protocol.</param>
        /// <param name="formats">The formats.</param>
        /// <param name="offerDtls">if set to <c>true</c> offer DTLS.</param>
        public BaseWebRTCStream (StreamType type, StreamProtocol protocol, StreamFormat[] formats, bool offerDtls)
            : base(type, protocol, formats, EncryptionMode.IceRewrite) {

            // Encryption is always IceRewrite for these streams; only whether DTLS is offered
            // varies, and it is set after the base constructor runs.
            this.OfferDtls = offerDtls;
        }
    }
}
