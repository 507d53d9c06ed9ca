namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Holds protocol limits and timer values. Times are in milliseconds, and the 32-bit maxima are
    /// typed long because C# int cannot hold 2^32 - 1.
    /// </summary>
    internal class SCTPConstants
    {
        // control chunk constants
        // data chunk specific used as value ranges for "negotiation" in the INIT and INIT_ACK
        internal const long MaxNumberStreamFormats = 4294967295;  // 2^32 - 1
        // RFC 2960
        public const int MaxDataChunkSize = 950; // 1024 - chunk header
        /// <summary>
        /// 1050 is the data chunk limit of 950 plus 100 bytes of headroom for the packet header and
        /// a bundled COOKIE_ECHO.
        /// </summary>
        public const int MaxDataPacketPayloadSize = 1050; // packet length + COOKIE_ECHO payload
        public const int ValidCookieLife = 12000; // 12000 ms = 12 s
        /// <summary>
        /// TSN arithmetic in SCTPAuxilary wraps at this value, so it must stay in step with
        /// IncrementTSN and DecrementTSN.
        /// </summary>
        public const long MaxTSN = 4294967295; // 2^32 - 1
        /// <summary>
        /// SSNs are 16-bit on the wire, and IncrementSSN wraps from this value back to 0.
        /// </summary>
        public const int MaxSSN = 65535; // 2^16 - 1
        public const long MaxInitiateTag = 4294967295; // 2^32 - 1
        public const long MaxSuggestedCookieLifespanIncrement = 4294967295; // 2^32 - 1
        public const int MaxInitRetransmits = 6000;
        public const int T1InitTimeoutTimer = 200;

        // common constants, various RFC's, network parameters, ...
        public const int DefaultSourcePort = 5000;
        public const int DefaultDestinationPort = 5000;
        /// <summary>
        /// RTOInitial equals RTOMin, so the first retransmission timeout already sits at the floor.
        /// </summary>
        public const int RTOInitial = 1000; // initial value
        public const int RTOMin = 1000; // min value "should" be used
        public const int RTOMax = 60000; // max value "should" be used
        /// <summary>
        /// These are the smoothing weights for the RTT estimate: 1/8 applied to the new sample and
        /// 1/4 applied to the variance.
        /// </summary>
        public const float RTOAlpha = 1f / 8f;
        public const float RTOBeta = 1f / 4f;
        public const int MaxAckDelay = 500; // 500 ms = 0.5 s
        // not an RFC constant !! => arbitrary
        internal const int AckNewDataPacketCountThreshold = 2;
        public const float ImmediateAckThreshold = 0.4f;
        /// <summary>
        /// A value of 0 here means the threshold is reached from the very first packet.
        /// </summary>
        public const int NumberOfPacketsProcessorYieldThreshold = 0;
        public const int TimeToYield = 1;
    }
}
