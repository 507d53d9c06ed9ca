/*
 * Wraps a private key with its algorithm identifier in an ASN.1 sequence of a version, the
 * algorithm identifier and the private key as an octet string. The private key bytes are kept as
 * opaque octets and are not decoded here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Any = VALMEBEX.IceLink.ASN1Any;
using Integer = VALMEBEX.IceLink.ASN1Integer;
using OctetString = VALMEBEX.IceLink.ASN1OctetString;
using Sequence = VALMEBEX.IceLink.ASN1Sequence;

namespace VALMEBEX.IceLink.X509
{
    internal class PrivateKeyInfo
    {
        public int Version { get; set; }
        
        public AlgorithmIdentifier PrivateKeyAlgorithm { get; set; }
        
        public byte[] PrivateKey { get; set; }

        public PrivateKeyInfo()
        {
            // The version defaults to 0 and is written exactly as set.
            Version = 0;
        }

        public Sequence ToAsn1()
        {
            var valueList = new List<Any>();
            valueList.Add(new Integer(Version));
            // PrivateKeyAlgorithm must be set before encoding.
            valueList.Add(PrivateKeyAlgorithm.ToAsn1());
            valueList.Add(new OctetString(PrivateKey));
            return new Sequence(valueList.ToArray());
        }

        public static PrivateKeyInfo FromAsn1(Any any)
        {
            var seq = any as Sequence;
            if (seq == null) return null;
            // At least three elements are required; any extra elements are ignored.
            if (seq.Values.Length < 3) return null;
            var result = new PrivateKeyInfo();
            int i = 0;
            result.Version = (int)((VALMEBEX.IceLink.ASN1Integer)seq.Values[i++]).LongValue;
            result.PrivateKeyAlgorithm = AlgorithmIdentifier.FromAsn1(seq.Values[i++]);
            result.PrivateKey = (seq.Values[i++] as OctetString).ValueBytes;
            return result;
        }
    }
}
