/*
 * Represents a certificate extension as an ASN.1 sequence of an identifier, an optional critical
 * flag and the value as an octet string. The flag is written only when true, so an encoded
 * extension has two or three elements. FromAsn1 uses that element count to tell whether the flag
 * is present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Any = VALMEBEX.IceLink.ASN1Any;
using ObjectIdentifier = VALMEBEX.IceLink.ASN1ObjectIdentifier;
using OctetString = VALMEBEX.IceLink.ASN1OctetString;
using Sequence = VALMEBEX.IceLink.ASN1Sequence;

namespace VALMEBEX.IceLink.X509
{
    internal class Extension : Sequence
    {
        public long[] ExtensionId { get; set; }

        public bool Critical { get; set; }

        public byte[] ExtensionValue { get; set; }

        public Extension()
        {

        }

        /// <summary>
        /// Extensions built this way are non-critical.
        /// </summary>
        public Extension(long[] extensionId, byte[] extensionValue)
            : this(extensionId, extensionValue, false)
        {

        }

        public Extension(long[] extensionId, byte[] extensionValue, bool critical)
        {
            this.ExtensionId = extensionId;
            this.ExtensionValue = extensionValue;
            this.Critical = critical;
        }
        
        public Sequence ToAsn1()
        {
            var valueList = new List<Any>();
            valueList.Add(new ObjectIdentifier(ExtensionId));
            // A false flag is omitted rather than written, so a non-critical extension round-trips
            // as two elements.
            if (Critical)
            {
                valueList.Add(new VALMEBEX.IceLink.ASN1Boolean(Critical));
            }
            valueList.Add(new OctetString(ExtensionValue));
            return new Sequence(valueList.ToArray());
        }

        public static Extension FromAsn1(ASN1Any any)
        {
            var seq = any as Sequence;
            if (seq == null) return null;
            if (seq.Values.Length < 2) return null;
            var result = new Extension();
            // Two elements means there is no flag, leaving Critical false; three or more means the
            // second element is the flag and the third is the value.
            if (seq.Values.Length < 3)
            {
                result.ExtensionId = (seq.Values[0] as ObjectIdentifier).Values;
                result.ExtensionValue = (seq.Values[1] as OctetString).ValueBytes;
            }
            else
            {
                result.ExtensionId = (seq.Values[0] as ObjectIdentifier).Values;
                result.Critical = (seq.Values[1] as VALMEBEX.IceLink.ASN1Boolean).Value;
                result.ExtensionValue = (seq.Values[2] as OctetString).ValueBytes;
            }
            return result;
        }
    }
}
