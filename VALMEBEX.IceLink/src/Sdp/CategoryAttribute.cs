using System;

namespace VALMEBEX.IceLink.Sdp
{
    /// 
    /// The cat attribute is used to assign a category to a media description.
    /// 
    public class CategoryAttribute : Attribute
    {
        /// 
        /// The category to assign to a media description.
        /// 
        public string Category
        {
            get;
            private set;
        }

        /// 
        /// Constructs a category attribute.
        /// 
        /// The category to assign to a media description.
        public CategoryAttribute(string category)
        {
            // The type is assigned before the null check, but a null category still throws and no
            // object is produced.
            AttributeType = AttributeType.CategoryAttribute;
            if (category == null)
            {
                throw new Exception("category cannot be null.");
            }
            MultiplexingCategory = AttributeCategory.Normal;
            Category = category;
        }

        /// <summary>
        /// A "cat" line without a value gives null and therefore throws.
        /// </summary>
        public static CategoryAttribute FromAttributeValue(string value)
        {
            return new CategoryAttribute(value);
        }

        protected override string GetAttributeValue()
        {
            return Category;
        }
    }
}
