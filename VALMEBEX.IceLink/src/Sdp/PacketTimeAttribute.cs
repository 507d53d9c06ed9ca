namespace VALMEBEX.IceLink.Sdp
{
    /// <summary>
    /// Represents a packet time attribute.
    /// </summary>
    public class PacketTimeAttribute : Attribute
    {
        #region Properties

        /// <summary>
        /// Gets the packet time.
        /// </summary>
        public int PacketTime
        {
            get;
            private set;
        }

        #endregion

        #region Constructors

        /// <summary>
        /// The parameterless constructor lets FromAttributeValue set PacketTime without the public
        /// constructor.
        /// </summary>
        private PacketTimeAttribute()
        {
            AttributeType = AttributeType.PacketTimeAttribute;
            // Packet time must be identical for each payload type when media is multiplexed.
            MultiplexingCategory = AttributeCategory.IdenticalPerPT;
        }

        /// <summary>
        /// Initializes a new instance of <see cref="PacketTimeAttribute" />.
        /// </summary>
        /// <param name="packetTime">The packet time.</param>
        public PacketTimeAttribute(int packetTime)
            : this()
        {
            PacketTime = packetTime;
        }

        #endregion

        #region Factory Methods

        /// <summary>
        /// Create an instance of <see cref="PacketTimeAttribute" /> from an attribute value.
        /// </summary>
        /// <param name="value">The attribute value.</param>
        public static PacketTimeAttribute FromAttributeValue(string value)
        {
            // The parsed integer is stored as it is, with no range check.
            return new PacketTimeAttribute() { PacketTime = ParseAssistant.ParseIntegerValue(value) };
        }

        /// <summary>
        /// Gets the attribute value.
        /// </summary>
        /// <returns>The attribute value.</returns>
        protected override string GetAttributeValue()
        {
            return PacketTime.ToString();
        }

        #endregion
    }
}
