using System;

namespace VALMEBEX.IceLink.Sdp
{
	/// <summary>
	/// Class representing a tool attribute ("a=tool:") in an SDP description.
	/// </summary>
	public class ToolAttribute : Attribute
    {
		/// <summary>
		/// The value of the tool.
		/// </summary>
		public string Tool { get; private set; }

		/// <summary>
		/// Creates a tool attribute.
		/// </summary>
		/// <param name="tool">The tool.</param>
		public ToolAttribute(string tool)
        {
            AttributeType = AttributeType.ToolAttribute;

			// The type is set before the null check, so a null tool still throws only after
			// AttributeType is assigned.
			if (tool == null) { throw new Exception("tool cannot be null."); }
			Tool = tool;

			// declare multiplexing category
			MultiplexingCategory = AttributeCategory.Normal;
		}

		/// <summary>
		/// Creates a tool attribute from a value.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <returns>Tool attribute.</returns>
		public static ToolAttribute FromAttributeValue(string value)
        {
			// No trimming or splitting is done. The entire attribute value becomes the tool
			// string.
			return new ToolAttribute(value);
        }

        /// <summary>
        /// Gets the attribute value.
        /// </summary>
        /// <returns>Value.</returns>
        protected override string GetAttributeValue()
        {
            return Tool;
        }
	}
}
