using System;
using System.Text;

namespace VALMEBEX.IceLink.X501 {
    /// <summary>
    /// A wrapper for an attribute.
    /// </summary>
    internal class Attribute {

        /// <summary>
        /// Gets or sets the attribute type.
        /// </summary>
        public long[] AttributeType { get; set; }

        /// <summary>
        /// Gets or sets the attribute value.
        /// </summary>
        public byte[] AttributeValue { get; set; }

        /// <summary>
        /// Constructs an atribute.
        /// </summary>
        public Attribute() {
        }

        /// <summary>
        /// Constructs an attribute from a type and value.
        /// </summary>
        /// <param name="attributeType">The attribute type.</param>
        /// <param name="attributeValue">The attribute value.</param>
        public Attribute(long[] attributeType, byte[] attributeValue) {
            AttributeType = attributeType;
            AttributeValue = attributeValue;
        }

        /// <summary>
        /// Parses the attribute value as a directory string.
        /// </summary>
        public DirectoryString AttributeValueAsDirectoryString() {
            // AttributeValue holds the encoded value element, not text, and is parsed again on
            // every call; the result is null when parsing yields nothing or the element is not one
            // of the four string types.
            ASN1Any any = ASN1Any.ParseBytes(AttributeValue);
            if (any != null) {
                return DirectoryString.FromAsn1(any);
            }
            return null;
        }

        /// <summary>
        /// Parses the attribute value as a string.
        /// </summary>
        public string AttributeValueAsString() {
            DirectoryString ds = AttributeValueAsDirectoryString();
            if (ds != null) {
                return ds.Value;
            }
            return null;
        }

        /// <summary>
        /// Converts the attribute to ASN.1.
        /// </summary>
        public ASN1Sequence ToAsn1() {
            // The stored encoding is parsed back into an element, so the value round-trips
            // whatever its ASN.1 type.
            return new ASN1Sequence(new ASN1Any[] {
                new ASN1ObjectIdentifier(AttributeType),
                ASN1Any.ParseBytes(AttributeValue)
            });
        }

        /// <summary>
        /// Gets the attribute from ASN.1.
        /// </summary>
        /// <param name="any">The ASN.1 structure.</param>
        /// <returns></returns>
        public static Attribute FromAsn1(ASN1Any any) {
            ASN1Sequence a = any as ASN1Sequence;
            if (a == null) { return null; }
            // Extra elements are ignored; the cast throws if the first element is not an
            // ObjectIdentifier. GetBytes keeps the value's raw encoding.
            if (a.Values.Length < 2) { return null; }
            return new Attribute() {
                AttributeType = ((ASN1ObjectIdentifier)a.Values[0]).Values,
                AttributeValue = a.Values[1].GetBytes()
            };
        }

    }
}
