using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A STUN PRIORITY attribute (ICE): the priority a peer-reflexive candidate would get.
    /// </summary>
    public class STUNPriorityAttribute : STUNAttribute
    {
        private STUNPriorityAttribute() { }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="priority">The priority.</param>
        public STUNPriorityAttribute(long priority)
        {
            Priority = priority;
        }

        /// <summary>
        /// The priority (an unsigned 32-bit value).
        /// </summary>
        public long Priority { get; set; }

        #region Serialization

        /// <summary>
        /// Gets an attribute from value bytes.
        /// </summary>
        /// <param name="valueBytes">The value bytes.</param>
        /// <returns>The STUN attribute.</returns>
        public static STUNPriorityAttribute FromValueBytes(byte[] valueBytes)
        {
            return new STUNPriorityAttribute()
            {
                Priority = BitAssistant.ToLongFromIntegerNetwork(valueBytes, 0)
            };
        }

        internal override byte[] GetValueBytes()
        {
            return BitAssistant.GetIntegerBytesFromLongNetwork(Priority);
        }

        #endregion

        /// <summary>
        /// A string representation of the object.
        /// </summary>
        /// <returns>The string.</returns>
        public override string ToString()
        {
            return string.Format("PRIORITY {0}", Priority.ToString());
        }
    }
}
