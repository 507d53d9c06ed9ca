using System;

namespace VALMEBEX.IceLink.Sdp
{
    /// 
    /// Describes the type of content carried in a media section.
    /// 
    public class ContentAttribute : Sdp.Attribute
    {
        /// 
        /// The type of content carried in a media section.
        /// 
        public string Content { get; private set; }

        /// 
        /// Constructs a content attribute.
        /// 
        /// The type of content carried in a media section.
        public ContentAttribute(string content)
        {
            // The type is set before the null check, but a null content still throws and no object
            // is produced.
            AttributeType = AttributeType.ContentAttribute;
            if (content == null)
            {
                throw new Exception("content cannot be null.");
            }
            Content = content;
            MultiplexingCategory = AttributeCategory.Normal;
        }

        /// <summary>
        /// A bare "a=content" line with no colon gives a null value and therefore throws here
        /// rather than producing an empty content.
        /// </summary>
        public static ContentAttribute FromAttributeValue(string value)
        {
            return new ContentAttribute(value);
        }

        /// <summary>
        /// Whatever text was parsed is written back unchanged, including values that are not listed
        /// in Content.
        /// </summary>
        protected override string GetAttributeValue()
        {
            return Content;
        }
    }
}
