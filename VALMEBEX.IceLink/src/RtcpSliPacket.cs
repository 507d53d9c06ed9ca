namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents an SLI (Slice Loss Indication) packet.
    /// </summary>
    public class RTCPSliPacket : RTCPPsPacket
    {
        /// <summary>
        /// Creates a new instance of the VALMEBEX.IceLink.RTCPSliPacket class.
        /// </summary>
        public RTCPSliPacket()
            : base(FeedbackMessageTypeByte)
        {
        }

        /// <summary>
        /// The feedback message type for an SLI packet.
        /// </summary>
        public static byte FeedbackMessageTypeByte
        {
            // Goes to the base constructor as the feedback message type carried in the packet
            // header.
            get { return 2; }
        }

        #region Methods

        /// <summary>
        /// Gets or sets an array of SLIs (Slice Loss Indications).
        /// </summary>
        public RTCPSliceLossIndication[] SliceLossIndications
        {
            get;
            set;
        }

        #endregion

        #region Serialization

        /// <summary>
        /// Deserializes a FCI payload into rtcp packet data.
        /// </summary>
        protected internal override void DeserializeFCI()
        {
        }

        /// <summary>
        /// Serializes rtcp packet data into a FCI payload.
        /// </summary>
        protected internal override void SerializeFCI()
        {
            // Always empty, whatever SliceLossIndications holds.
            FCIPayload = new byte[] { };
        }

        #endregion
    }

    /// <summary>
    /// Represents an SLI (Slice Loss Indication).
    /// </summary>
    public class RTCPSliceLossIndication
    {
        /// <summary>
        /// Creates a new instance of the VALMEBEX.IceLink.RTCPSliceLossIndication class.
        /// </summary>
        public RTCPSliceLossIndication()
        {
        }

        #region Bytes

        /// <summary>
        /// Generates a byte array from the current RTCPSliceLossIndication.
        /// </summary>
        /// <returns>The SLI as a byte array.</returns>
        public byte[] GetBytes()
        {
            return GetBytes(this);
        }

        /// <summary>
        /// Generates a byte array from the given RTCPSliceLossIndication.
        /// </summary>
        /// <param name="sli">The SLI to parse.</param>
        /// <returns>The SLI as a byte array.</returns>
        public static byte[] GetBytes(RTCPSliceLossIndication sli)
        {
            // A null indication gives an empty array, not null.
            if (sli == null) return new byte[] { };

            ByteCollection bytes = new ByteCollection();
            return bytes.ToArray();
        }

        /// <summary>
        /// Generates an RTCPSliceLossIndication instance from the given byte array.
        /// </summary>
        /// <param name="sliBytes">The byte array to parse.</param>
        /// <returns>An SLI.</returns>
        public static RTCPSliceLossIndication ParseBytes(byte[] sliBytes)
        {
            // Always returns null, whatever the input.
            return null;
        }

        #endregion
    }
}
