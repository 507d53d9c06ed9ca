/*
 * Reads and writes one certificate extension as a sequence of an object identifier, an optional
 * critical flag and the value bytes wrapped in an octet string. Although the class derives from
 * ASN1Sequence, both conversions build or read a separate sequence and keep the parts in the three
 * properties.
 */
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.IceLink
{
    internal class X509Extension : ASN1Sequence
    {
        public X509Extension()
        {
        }

        /// <summary>
        /// Defaults to not critical.
        /// </summary>
        public X509Extension(long[] extensionId, byte[] extensionValue)
            : this(extensionId, extensionValue, false)
        {
        }

        public X509Extension(long[] extensionId, byte[] extensionValue, bool critical)
        {
            ExtensionId = extensionId;
            ExtensionValue = extensionValue;
            Critical = critical;
        }

        public long[] ExtensionId { get; set; }

        public bool Critical { get; set; }

        public byte[] ExtensionValue { get; set; }

        public ASN1Sequence ToAsn1()
        {
            var asn1Values = new List<ASN1Any>();
            asn1Values.Add(new ASN1ObjectIdentifier(ExtensionId));
            // The flag is written only when true, so a non-critical extension encodes as two
            // elements.
            if (Critical)
            {
                asn1Values.Add(new ASN1Boolean(Critical));
            }
            asn1Values.Add(ASN1OctetString.FromValueBytes(ExtensionValue));
            return new ASN1Sequence(asn1Values.ToArray());
        }

        public static X509Extension FromAsn1(ASN1Any any)
        {
            var asn1 = (any as ASN1Sequence);
            if (asn1 == null)
            {
                return null;
            }
            // Fewer than two elements cannot hold both identifier and value, so null is returned.
            if (asn1.Values.Length < 2)
            {
                return null;
            }
            var extension = new X509Extension();
            // Two elements mean no flag, and Critical stays false; three or more mean the middle
            // one is the flag, so (id, true, value) sets Critical, and any fourth element is
            // ignored.
            if (asn1.Values.Length < 3)
            {
                extension.ExtensionId = ((ASN1ObjectIdentifier)asn1.Values[0]).Values;
                // The value element must be an octet string, or the cast throws.
                extension.ExtensionValue = ((ASN1OctetString)asn1.Values[1]).ValueBytes;
            }
            else
            {
                extension.ExtensionId = ((ASN1ObjectIdentifier)asn1.Values[0]).Values;
                extension.Critical = ((ASN1Boolean)asn1.Values[1]).Value;
                extension.ExtensionValue = ((ASN1OctetString)asn1.Values[2]).ValueBytes;
            }
            return extension;
        }
    }
}
