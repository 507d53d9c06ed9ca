namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents an RPSI (Reference Picture Selection Indication) packet.
    /// </summary>
    public class RTCPRpsiPacket : RTCPPsPacket
    {
        /// <summary>
        /// Creates a new instance of the VALMEBEX.IceLink.RTCPRpsiPacket class.
        /// </summary>
        public RTCPRpsiPacket()
            : base(FeedbackMessageTypeByte)
        {
        }

        /// <summary>
        /// The feedback message type for an RPSI packet.
        /// </summary>
        public static byte FeedbackMessageTypeByte
        {
            // Goes to the base constructor as the feedback message type carried in the packet
            // header.
            get { return 3; }
        }

        #region Methods

        /// <summary>
        /// Gets or sets the reference picture selection indication.
        /// </summary>
        public RTCPReferencePictureSelectionIndication ReferencePictureSelectionIndication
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
            // Always empty, whatever ReferencePictureSelectionIndication holds.
            FCIPayload = new byte[] { };
        }

        #endregion
    }

    /// <summary>
    /// Represents a RPSI (Reference Picture Selection Indication).
    /// </summary>
    public class RTCPReferencePictureSelectionIndication
    {
        /// <summary>
        /// Creates a new instance of the VALMEBEX.IceLink.RTCPReferencePictureSelectionIndication class.
        /// </summary>
        public RTCPReferencePictureSelectionIndication()
        {
        }

        #region Bytes

        /// <summary>
        /// Generates a byte array from the current RTCPReferencePictureSelectionIndication.
        /// </summary>
        /// <returns>The RPSI as a byte array.</returns>
        public byte[] GetBytes()
        {
            return GetBytes(this);
        }

        /// <summary>
        /// Generates a byte array from the given RTCPReferencePictureSelectionIndication.
        /// </summary>
        /// <param name="rpsi">The RPSI to parse.</param>
        /// <returns>The RPSI as a byte array.</returns>
        public static byte[] GetBytes(RTCPReferencePictureSelectionIndication rpsi)
        {
            // A null indication gives an empty array, not null.
            if (rpsi == null) return new byte[] { };

            ByteCollection bytes = new ByteCollection();
            return bytes.ToArray();
        }

        /// <summary>
        /// Generates an RTCPReferencePictureSelectionIndication instance from the given byte array.
        /// </summary>
        /// <param name="rpsiBytes">The byte array to parse.</param>
        /// <returns>An RPSI.</returns>
        public static RTCPReferencePictureSelectionIndication ParseBytes(byte[] rpsiBytes)
        {
            // Always returns null, whatever the input.
            return null;
        }

        #endregion
    }
}
