using System;

namespace VALMEBEX.IceLink.Stun.Turn
{
    /// <summary>
    /// The connection id STUN attribute.
    /// </summary>
    public class ConnectionIdAttribute : Attribute
    {
        #region Properties

        /// <summary>
        /// The connection ID.
        /// </summary>
        public long ConnectionId { get; set; }

        /// <summary>
        /// The STUN type.
        /// </summary>
        public override int TypeValue
        {
            get
            {
                return Attribute.ConnectionIdType;
            }
        }

        #endregion

        /// <summary>
        /// Constructor.
        /// </summary>
        private ConnectionIdAttribute()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public ConnectionIdAttribute(long connectionId)
        {
            // Values above 32 bits cannot round-trip through this 4-byte field.
            ConnectionId = connectionId;
        }

        /// <summary>
        /// Read an attribute value from a buffer at an offset.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
		public static new ConnectionIdAttribute ReadValueFrom(DataBuffer buffer, int offset)
        {
            return new ConnectionIdAttribute
            {
                ConnectionId = buffer.Read32(offset)
            };
        }

        /// <summary>
        /// Gets the length for the attribute's value (excluding the 4-byte type/length header).
        /// </summary>
        /// <returns></returns>
        protected override int GetValueLength()
        {
            // The value is fixed at 4 bytes; only the low 32 bits of ConnectionId are encoded.
            return 4;
        }

        /// <summary>
        /// Writes the attribute's value at a specific offset in a specific buffer.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        protected override void WriteValueTo(DataBuffer buffer, int offset)
        {
            // - Connection Id
            buffer.Write32(ConnectionId, offset);
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override string ToString()
        {
            return string.Format("CONNECTION-ID {0}", ConnectionId.ToString());
        }
    }
}
