using System;
using System.Linq;
using System.Text;

namespace VALMEBEX.IceLink.Sdp.Rtp
{
	/// <summary>
	/// Class representing an extension map attribute ("a=extmap:") in an SDP description.
	/// </summary>
	public class ExtMapAttribute : Attribute
	{
		/// <summary>
		/// The identifier.
		/// </summary>
		public int Id { get; set; }

		/// <summary>
		/// The URI.
		/// </summary>
		public string Uri { get; private set; }

		/// <summary>
		/// The extension attributes.
		/// </summary>
		public string ExtensionAttributes { get; set; }

		/// <summary>
		/// Unset means no "/direction" suffix is written.
		/// </summary>
		private StreamDirection _Direction = StreamDirection.Unset;
		/// <summary>
		/// The stream direction.
		/// </summary>
		public StreamDirection Direction
		{
			get
			{
				return _Direction;
			}
			set
			{
				_Direction = value;
			}
		}

		private ExtMapAttribute()
		{
			AttributeType = AttributeType.RtpExtMapAttribute;

			// declare multiplexing category
			MultiplexingCategory = AttributeCategory.Special;
		}

		/// <summary>
		/// Creates an extension map attribute.
		/// </summary>
		/// <param name="id">The identifier.</param>
		/// <param name="uri">The URI.</param>
		public ExtMapAttribute(int id, string uri)
			: this()
		{
			Id = id;
			Uri = uri;
		}

		/// <summary>
		/// Creates an extension map attribute.
		/// </summary>
		/// <param name="id">The identifier.</param>
		/// <param name="uri">The URI.</param>
		/// <param name="direction">The stream direction.</param>
		public ExtMapAttribute(int id, string uri, StreamDirection direction)
			: this(id, uri)
		{
			Direction = direction;
		}

		/// <summary>
		/// Gets the attribute value.
		/// </summary>
		/// <returns>Value.</returns>
		protected override string GetAttributeValue()
		{
			StringBuilder builder = new StringBuilder();
			builder.Append(Id.ToString());
			// Output is "id[/direction] uri [extensionAttributes]", for example "3/sendrecv urn:x
			// ext" or "3 urn:x".
			if (Direction != StreamDirection.Unset)
			{
				string dirString = StreamDirectionHelper.DirectionToString(Direction);
				builder.Append("/");
				builder.Append(dirString);
			}
			builder.Append(" ");
			builder.Append(Uri);
			if (!string.IsNullOrEmpty(ExtensionAttributes))
			{
				builder.Append(" ");
				builder.Append(ExtensionAttributes);
			}
			return builder.ToString();
		}

		/// <summary>
		/// Creates an extension map attribute from a value.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <returns>Extension map attribute.</returns>
		public static ExtMapAttribute FromAttributeValue(string value)
		{
			int spaceIndex = value.IndexOf(" ");
			int slashIndex = value.IndexOf("/");

			// A slash counts as a direction only if it comes before the first space. A slash
			// inside the URI does not.
			bool hasDirection = (slashIndex > -1) && (spaceIndex > slashIndex);

			// This default is only applied when hasDirection is true. Otherwise Direction stays
			// Unset, so parsing and writing round-trip.
			StreamDirection direction = StreamDirection.SendReceive;

			// parse the common items in the first n characters of the value
			int id = ParseAssistant.ParseIntegerValue(value.Substring(0, (slashIndex > -1) ? MathAssistant.Min(spaceIndex, slashIndex) : spaceIndex));

			// parse the stream direction
			if (hasDirection)
			{
				direction = StreamDirectionHelper.DirectionFromString(value.Substring(slashIndex + 1, spaceIndex - slashIndex - 1));
			}

			// parse the remainder
			string remainder = value.Substring(spaceIndex + 1);
			// Only the first space splits the remainder. Everything after it, including further
			// spaces, becomes ExtensionAttributes.
			int remainderSpaceIndex = remainder.IndexOf(" ");
			string remainderItem1 = "";
			string remainderItem2 = "";
			if (remainderSpaceIndex == -1)
			{
				remainderItem1 = remainder;
			}
			else
			{
				remainderItem1 = remainder.Substring(0, remainderSpaceIndex);
				remainderItem2 = remainder.Substring(remainderSpaceIndex + 1);
			}

			ExtMapAttribute attribute = new ExtMapAttribute(id, remainderItem1);
			if (hasDirection)
			{
				attribute.Direction = direction;
			}
			if (!string.IsNullOrEmpty(remainderItem2))
			{
				attribute.ExtensionAttributes = remainderItem2;
			}

			return attribute;
		}
	}
}
