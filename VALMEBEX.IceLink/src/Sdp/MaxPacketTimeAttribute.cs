using System;

namespace VALMEBEX.IceLink.Sdp
{
    /// <summary>
    /// The max packet time attribute (maxptime).
    /// </summary>
    public class MaxPacketTimeAttribute : Attribute
    {
        /// <summary>
        /// The max packet time.
        /// </summary>
        public int MaxPacketTime { get; private set; }

        /// <summary>
        /// Sets the attribute type and category for both the public constructor and parsing.
        /// </summary>
        private MaxPacketTimeAttribute()
            : base()
        {
            AttributeType = AttributeType.MaxPacketTimeAttribute;
            MultiplexingCategory = AttributeCategory.IdenticalPerPT;
        }

        /// <summary>
        /// Constructs an attribute.
        /// </summary>
        /// <param name="maxPacketTime">The max packet time.</param>
        public MaxPacketTimeAttribute(int maxPacketTime)
            : this()
        {
            MaxPacketTime = maxPacketTime;
        }

        /// <summary>
        /// Constructs an attribute.
        /// </summary>
        /// <param name="value">A value string.</param>
        public static MaxPacketTimeAttribute FromAttributeValue(string value)
        {
            // A value that is not a whole number fails inside the integer parser.
            return new MaxPacketTimeAttribute() {
                MaxPacketTime = ParseAssistant.ParseIntegerValue(value)
            };
        }

        protected override string GetAttributeValue()
        {
            return MaxPacketTime.ToString();
        }
    }
}
