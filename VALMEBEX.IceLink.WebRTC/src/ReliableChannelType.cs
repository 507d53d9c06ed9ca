/*
 * Defines the byte codes for each DCEP channel type. Each unordered variant is its ordered
 * counterpart with 0x80 added, for example 0x01 becomes 0x81.
 */
namespace VALMEBEX.IceLink.WebRTC
{
    /// <summary>
    /// Values above 0x7F go through BitAssistant.CastByte, while the small ones use a plain byte
    /// cast. Each getter returns a new byte value, so there is no shared state to change.
    /// </summary>
    internal class ReliableChannelType
    {
        /// <summary>
        /// DATA_CHANNEL_RELIABLE.
        /// </summary>
        public static byte DataChannelReliable { get { return (byte)0x00; } }
        /// <summary>
        /// DATA_CHANNEL_RELIABLE_UNORDERED.
        /// </summary>        
        public static byte DataChannelReliableUnordered { get { return BitAssistant.CastByte(0x80); } }
        /// <summary>
        /// DATA_CHANNEL_PARTIAL_RELIABLE_REXMIT.
        /// </summary>
        public static byte DataChannelPartialReliableREXMIT { get { return (byte)0x01; } }
        /// <summary>
        /// DATA_CHANNEL_PARTIAL_RELIABLE_REXMIT_UNORDERED.
        /// </summary>
        public static byte DataChannelPartialReliableREXMITUnordered { get { return BitAssistant.CastByte(0x81); } }
        /// <summary>
        /// DATA_CHANNEL_PARTIAL_RELIABLE_TIMED.
        /// </summary>
        public static byte DataChannelPartialReliableTimed { get { return (byte)0x02; } }
        /// <summary>
        /// DATA_CHANNEL_PARTIAL_RELIABLE_TIMED_UNORDERED.
        /// </summary>
        public static byte DataChannelPartialReliableTimedUnordered { get { return BitAssistant.CastByte(0x82); } }
    }
}
