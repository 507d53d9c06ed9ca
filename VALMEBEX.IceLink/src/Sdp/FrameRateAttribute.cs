using System;

namespace VALMEBEX.IceLink.Sdp
{
    /// <summary>
    /// The frame rate attribute (framerate).
    /// </summary>
    public class FrameRateAttribute : Attribute
    {
        /// <summary>
        /// The frame rate.
        /// </summary>
        public string FrameRate { get; private set; }

        /// <summary>
        /// Constructs an attribute.
        /// </summary>
        /// <param name="frameRate">The frame rate.</param>
        public FrameRateAttribute(string frameRate)
            : base()
        {
            AttributeType = AttributeType.FrameRateAttribute;
            if (frameRate == null)
            {
                throw new Exception("frameRate cannot be null.");
            }
            FrameRate = frameRate;
            // Format-specific attributes use IdenticalPerPT when streams are multiplexed.
            MultiplexingCategory = AttributeCategory.IdenticalPerPT;
        }

        /// <summary>
        /// Constructs an attribute.
        /// </summary>
        /// <param name="value">A value string.</param>
        public static FrameRateAttribute FromAttributeValue(string value)
        {
            // The raw value is kept as a string and never parsed as a number.
            return new FrameRateAttribute(value);
        }

        protected override string GetAttributeValue()
        {
            return FrameRate;
        }
    }
}
