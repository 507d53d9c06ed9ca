using System;

namespace VALMEBEX.IceLink.Sdp
{
    /// <summary>
    /// Represents a quality attribute.
    /// </summary>
    public class QualityAttribute : Attribute
    {
        #region Properties

        /// <summary>
        /// Gets the quality.
        /// </summary>
        public byte Quality
        {
            get;
            private set;
        }

        #endregion

        #region Constructors

        /// <summary>
        /// This private path skips the range check, so parsed values outside 0 to 10 are kept.
        /// </summary>
        private QualityAttribute()
        {
            AttributeType = AttributeType.QualityAttribute;
            MultiplexingCategory = AttributeCategory.Normal;
        }

        /// <summary>
        /// Initializes a new instance of <see cref="QualityAttribute" />.
        /// </summary>
        /// <param name="quality">The quality, from 0 to 10.</param>
        public QualityAttribute(byte quality)
            : this()
        {
            // A byte is never below 0, so only the upper bound can fail.
            if (quality < 0 || quality > 10)
            {
                throw new Exception("quality must be a value in the range 0 to 10.");
            }

            Quality = quality;
        }

        #endregion

        #region Factory Methods

        /// <summary>
        /// Create an instance of <see cref="QualityAttribute" /> from an attribute value.
        /// </summary>
        /// <param name="value">The attribute value.</param>
        public static QualityAttribute FromAttributeValue(string value)
        {
            // ParseByteValue limits the value to a byte, but the 0 to 10 rule is not enforced
            // here.
            return new QualityAttribute() { Quality = ParseAssistant.ParseByteValue(value) };
        }

        #endregion

        #region Methods

        /// <summary>
        /// Gets the attribute value.
        /// </summary>
        /// <returns>The attribute value.</returns>
        protected override string GetAttributeValue()
        {
            return Quality.ToString();
        }

        #endregion
    }
}
