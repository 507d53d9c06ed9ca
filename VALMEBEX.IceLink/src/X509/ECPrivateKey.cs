/*
 * Represents an elliptic curve private key as an ASN.1 sequence of a version, the private key
 * octet string and two optional tagged fields: tag 0 for curve parameters and tag 1 for the public
 * key bit string. The public key is held as raw point bytes. ECPoint adds the 0x04 prefix when it
 * is written and strips it when it is read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Any = VALMEBEX.IceLink.ASN1Any;
using BitString = VALMEBEX.IceLink.ASN1BitString;
using Integer = VALMEBEX.IceLink.ASN1Integer;
using OctetString = VALMEBEX.IceLink.ASN1OctetString;
using Sequence = VALMEBEX.IceLink.ASN1Sequence;
using Unknown = VALMEBEX.IceLink.ASN1Unknown;

namespace VALMEBEX.IceLink.X509
{
    internal class ECPrivateKey
    {
        public int Version { get; set; }

        public byte[] PrivateKey { get; set; }

        public ECParameters Parameters { get; set; }

        public byte[] PublicKey { get; set; }

        public ECPrivateKey()
        {
            // The default version is 1; FromAsn1 overwrites it with the parsed value.
            Version = 1;
        }

        public ECPrivateKey(byte[] privateKey, ECParameters parameters, byte[] publicKey)
            : this()
        {
            this.PrivateKey = privateKey;
            this.Parameters = parameters;
            this.PublicKey = publicKey;
        }

        public Sequence ToAsn1()
        {
            var valueList = new List<Any>();
            valueList.Add(new Integer(Version));
            valueList.Add(new OctetString(PrivateKey));
            if (Parameters != null)
            {
                valueList.Add(ASN1Explicit<Any>.Wrap(0, Parameters.ToAsn1()));
            }
            if (PublicKey != null)
            {
                // The key goes through ECPoint so the 0x04 prefix is added, and the resulting
                // octet-string contents become the bit string.
                valueList.Add(ASN1Explicit<BitString>.Wrap(1, new BitString(new ECPoint(PublicKey).ToAsn1().ValueBytes)));
            }
            return new Sequence(valueList.ToArray());
        }

        public static ECPrivateKey FromAsn1(ASN1Any any)
        {
            var seq = any as Sequence;
            if (seq == null) return null;
            if (seq.Values.Length < 2) return null;
            var result = new ECPrivateKey();
            int i = 0;
            result.Version = (int)((Integer)seq.Values[i++]).LongValue;
            result.PrivateKey = (seq.Values[i++] as OctetString).ValueBytes;
            // The remaining elements may come in any order and are matched by tag; unknown tags
            // are skipped, and a repeated tag keeps the last value.
            while (seq.Values.Length > i)
            {
                int tag = -1;
                var unwrapped = Unknown.Unwrap(seq.Values[i++], out tag);
                if (tag == 0)
                {
                    result.Parameters = ECParameters.FromAsn1(unwrapped);
                }
                else if (tag == 1)
                {
                    // The bit string contents are rewrapped as an octet string so that
                    // ECPoint.FromAsn1 strips the prefix.
                    result.PublicKey = ECPoint.FromAsn1(new OctetString((unwrapped as BitString).ValueBytes)).Value;
                }
            }
            return result;
        }
    }
}
