using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink.X501 {
    /// <summary>
    /// A wrapper for holding a sequence of distinguished names.
    /// </summary>
    internal class Name {

        /// <summary>
        /// Gets or sets the RDN sequence.
        /// </summary>
        public RelativeDistinguishedName[] RdnSequence { get; set; }

        /// <summary>
        /// Constructs an X.501 attribute.
        /// </summary>
        public Name() {
        }

        /// <summary>
        /// Constructs an X.501 attribute.
        /// </summary>
        public Name(RelativeDistinguishedName[] rdnSequence) {
            RdnSequence = rdnSequence;
        }

        /// <summary>
        /// Gets an attribute.
        /// </summary>
        /// <param name="attributeType">The attribute type.</param>
        public Attribute GetAttribute(long[] attributeType) {
            // Returns the first match, scanning RDNs in order, so later attributes of the same
            // type are never returned. Gives null when RdnSequence is null.
            if (RdnSequence != null) {
                for (int a = 0; a < RdnSequence.Length; a++) {
                    Attribute attribute = RdnSequence[a].GetAttribute(attributeType);
                    if (attribute != null) {
                        return attribute;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Converts the X.501 attribute to ASN.1.
        /// </summary>
        public ASN1Any ToAsn1() {
            List<ASN1Any> sequence = new List<ASN1Any>();
            // Unlike GetAttribute, this requires RdnSequence to be non-null.
            for (int a = 0; a < RdnSequence.Length; a++) {
                sequence.Add(RdnSequence[a].ToAsn1());
            }
            // RDNs are written in array order.
            return new ASN1Sequence(sequence.ToArray());
        }

        /// <summary>
        /// Gets the X.501 attribute from ASN.1.
        /// </summary>
        /// <param name="any">The ASN.1 structure.</param>
        /// <returns></returns>
        public static Name FromAsn1(ASN1Any any) {
            // A non-Sequence gives null. An empty sequence gives a Name with an empty, non-null
            // RdnSequence.
            ASN1Sequence seq = any as ASN1Sequence;
            if (seq != null) {
                Name output = new Name();
                List<RelativeDistinguishedName> rdnSequence = new List<RelativeDistinguishedName>();
                for (int a = 0; a < seq.Values.Length; a++) {
                    rdnSequence.Add(RelativeDistinguishedName.FromAsn1(seq.Values[a]));
                }
                output.RdnSequence = rdnSequence.ToArray();
                return output;
            }
            return null;
        }

    }
}
