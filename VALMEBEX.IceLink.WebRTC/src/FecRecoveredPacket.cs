namespace VALMEBEX.IceLink.WebRTC
{
#pragma warning disable
    /// <summary>
    /// Defines the <see cref="FecRecoveredPacket" /> type.
    /// </summary>
    public class FecRecoveredPacket : FecSortablePacket
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FecRecoveredPacket" /> class.
        /// </summary>
        public FecRecoveredPacket()
            : base()
        {
            // Two bytes are allocated for the length recovery field.
            LengthRecovery = new byte[2];
        }

        /// <summary>
        /// Gets or sets a value indicating whether was recovered.
        /// </summary>
        public bool WasRecovered { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether returned.
        /// </summary>
        public bool Returned { get; set; }

        /// <summary>
        /// Gets or sets the length recovery bytes.
        /// </summary>
        public byte[] LengthRecovery { get; set; }

        /// <summary>
        /// 
        /// </summary>
        public FecRawPacket Raw { get; set; }
    }
#pragma warning restore
}
