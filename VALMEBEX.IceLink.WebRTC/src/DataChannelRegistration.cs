/*
 * Describes one data-channel codec by its encoding name and clock rate, and builds initialized
 * codec instances through a supplied factory callback; its key doubles as its string form.
 */
using VALMEBEX;
namespace VALMEBEX.IceLink.WebRTC
{
    internal class DataChannelRegistration : Registration
    {
        public DataChannelRegistration()
        { }

        public EmptyFunction<DataChannelCodec> CreateCodecCallback { get; set; }
        public string EncodingParameters
        {
            get
            {
                return null;
            }
        }
        public string Key
        {
            get { return DataChannelCodec.CreateKey(EncodingName, ClockRate); }
        }

        /// <summary>
        /// Calls the factory first, then initializes the new codec with this registration's
        /// encoding name and clock rate, so CreateCodecCallback must be set beforehand.
        /// </summary>
        public DataChannelCodec CreateCodec(CodecUsage usage, Conference conference, Link link, string peerId, object peerState)
        {
            var codec = CreateCodecCallback();
            codec.Initialize(usage, conference, link, peerId, peerState, EncodingName, ClockRate);
            return codec;
        }

        public override string ToString()
        {
            return Key;
        }
    }
}
