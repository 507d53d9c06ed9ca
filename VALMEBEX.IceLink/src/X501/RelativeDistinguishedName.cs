using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink.X501 {
    /// <summary>
    /// A wrapper for holding a set of distinguished names.
    /// </summary>
    internal class RelativeDistinguishedName {

        /// <summary>
        /// Gets or sets the attributes.
        /// </summary>
        public Attribute[] Attributes { get; set; }

        /// <summary>
        /// Constructs an X.501 attribute.
        /// </summary>
        public RelativeDistinguishedName() {
        }

        /// <summary>
        /// Constructs an X.501 attribute.
        /// </summary>
        public RelativeDistinguishedName(Attribute[] attributeTypeAndValues) {
            Attributes = attributeTypeAndValues;
        }

        /// <summary>
        /// Gets an attribute.
        /// </summary>
        /// <param name="attributeType">The attribute type.</param>
        public Attribute GetAttribute(long[] attributeType) {
            if (Attributes != null) {
                for (int a = 0; a < Attributes.Length; a++) {
                    // The first attribute with an equal type wins; type arrays are compared by
                    // value.
                    if (X501.AttributeType.AreEqual(attributeType, Attributes[a].AttributeType)) {
                        return Attributes[a];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Converts the X.501 attribute to ASN.1.
        /// </summary>
        public ASN1Set ToAsn1() {
            List<ASN1Any> sequence = new List<ASN1Any>();
            // Attributes must be non-null here, unlike in GetAttribute.
            for (int a = 0; a < Attributes.Length; a++) {
                sequence.Add(Attributes[a].ToAsn1());
            }
            // Elements are handed to the SET in array order.
            return new ASN1Set(sequence.ToArray());
        }

        /// <summary>
        /// Gets the X.501 attribute from ASN.1.
        /// </summary>
        /// <param name="any">The ASN.1 structure.</param>
        /// <returns></returns>
        public static RelativeDistinguishedName FromAsn1(ASN1Any any) {
            ASN1Set set = any as ASN1Set;
            // A non-Set gives null. An empty set gives an empty, non-null Attributes array.
            if (set == null) { return null; }
            RelativeDistinguishedName output = new RelativeDistinguishedName();
            List<Attribute> attributes = new List<Attribute>();
            for (int a = 0; a < set.Values.Length; a++) {
                attributes.Add(Attribute.FromAsn1(set.Values[a]));
            }
            output.Attributes = attributes.ToArray();
            return output;
        }

    }
}
