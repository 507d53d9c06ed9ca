using System;

namespace VALMEBEX.IceLink.Sdp
{
	/// <summary>
	/// Class representing an unknown attribute ("a=Name:Value") in an SDP description.
	/// </summary>
	public class UnknownAttribute : Attribute
    {
		/// <summary>
		/// The name of the attribute.
		/// </summary>
		public string Name { get; private set; }

		/// <summary>
		/// The value of the attribute.
		/// </summary>
		public string Value { get; private set; }

		/// <summary>
		/// Creates an unknown attribute.
		/// </summary>
		/// <param name="name">The name of the attribute.</param>
		/// <param name="value">The value of the attribute.</param>
		public UnknownAttribute(string name, string value)
        {
            // Name and value are stored as given, with no null checks. GetAttributeValue returns
            // Value even if it is null.
            Name = name;
            Value = value;

			// No multiplexing category is set here, unlike the other attributes shown.
			AttributeType = AttributeType.UnknownAttribute;
		}

		/// <summary>
		/// Gets the attribute value.
		/// </summary>
		/// <returns>Value.</returns>
		protected override string GetAttributeValue()
		{
			return Value;
		}
    }
}
