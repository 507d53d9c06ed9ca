using System;

namespace VALMEBEX.IceLink.Sdp
{
    /// 
    /// Describes the character set used within a session.
    /// 
    public class CharacterSetAttribute : Attribute
    {
        /// 
        /// The character set.
        /// 
        public string CharacterSet
        {
            get;
            private set;
        }

        /// 
        /// Constructs a character set attribute.
        /// 
        /// The character set to use.
        public CharacterSetAttribute(string characterSet)
        {
            // Validation happens first, so a null value throws before any property is set.
            if (characterSet == null)
            {
                throw new Exception("characterSet cannot be null.");
            }
            AttributeType = AttributeType.CharacterSetAttribute;
            CharacterSet = characterSet;
            MultiplexingCategory = AttributeCategory.Normal;
        }

        /// <summary>
        /// A "charset" line without a value gives null and therefore throws.
        /// </summary>
        public static CharacterSetAttribute FromAttributeValue(string value)
        {
            return new CharacterSetAttribute(value);
        }

        protected override string GetAttributeValue()
        {
            return CharacterSet;
        }
    }
}
