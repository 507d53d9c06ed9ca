/*
 * Maps each SCTP chunk kind to its one-byte type code. Chunk constructors store one of these in
 * chunkType, and the serializers write it as the chunk's first byte. The codes are static getters
 * rather than constants, so they cannot serve as switch case labels.
 */
namespace VALMEBEX.IceLink
{
    internal class SCTPChunkType
    {
        public static byte Data { get { return 0x00; } }
        public static byte Init { get { return 0x01; } }
        public static byte InitAck { get { return 0x02; } }
        public static byte Sack { get { return 0x03; } }
        public static byte Heartbeat { get { return 0x04; } }
        public static byte HeartbeatAck { get { return 0x05; } }
        public static byte Abort { get { return 0x06; } }
        public static byte Shutdown { get { return 0x07; } }
        public static byte ShutdownAck { get { return 0x08; } }
        public static byte Error { get { return 0x09; } }
        public static byte CookieEcho { get { return 0x0A; } }
        public static byte CookieAck { get { return 0x0B; } }
        public static byte Ecne { get { return 0x0C; } }
        public static byte Cwr { get { return 0x0D; } }
        public static byte ShutdownComplete { get { return 0x0E; } }

        /// <remarks>RFC 4895</remarks>
        public static byte Auth { get { return 0x0F; } }
        /// <summary>
        /// Codes of 0x80 and above have the top bit set. These high codes are produced through
        /// BitAssistant.CastByte, as are the other high codes below.
        /// </summary>
        public static byte AsConfAck { get { return BitAssistant.CastByte(0x80); } }
        /// <remarks>RFC 6525</remarks>
        public static byte ReConfig { get { return BitAssistant.CastByte(0x82); } }
        /// <remarks>RFC 4820</remarks>
        public static byte Pad { get { return BitAssistant.CastByte(0x84); } }
        /// <remarks>RFC 3758</remarks>
        public static byte ForwardCumulativeTSN { get { return BitAssistant.CastByte(0xC0); } }
        public static byte AsConf { get { return BitAssistant.CastByte(0xC1); } }
    }
}
