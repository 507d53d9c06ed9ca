/*
 * Models X.501 names for certificate handling. An X501Name holds an ordered array of relative
 * distinguished names, and each of those holds attributes that pair an object-identifier arc array
 * with the encoded bytes of a value. ToAsn1 builds the nested structure from the top down: a
 * sequence of sets, each set holding two-element sequences. FromAsn1 parses that structure back
 * and returns null when an outer element is not the expected sequence or set. Lookups by attribute
 * type walk the name, then each RDN, and return the first match. String values are decoded only
 * when asked for, by X501DirectoryString.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Each property builds a new array on every read, so a caller can change the returned arcs
    /// without affecting later reads. Two reads are never the same reference, so compare types
    /// through AreEqual, not with ==.
    /// </summary>
    internal class X501AttributeType
    {
        public static long[] ObjectClass { get { return new long[]{2,5,4,0}; } }
        public static long[] AliasedObjectName { get { return new long[]{2,5,4,1}; } }
        public static long[] KnowledgeInformation { get { return new long[]{2,5,4,2}; } }
        public static long[] CommonName { get { return new long[]{2,5,4,3}; } }
        public static long[] Surname { get { return new long[]{2,5,4,4}; } }
        public static long[] SerialNumber { get { return new long[]{2,5,4,5}; } }
        public static long[] CountryName { get { return new long[]{2,5,4,6}; } }
        public static long[] LocalityName { get { return new long[]{2,5,4,7}; } }
        public static long[] StateOrProvinceName { get { return new long[]{2,5,4,8}; } }
        public static long[] StreetAddress { get { return new long[]{2,5,4,9}; } }
        public static long[] OrganizationName { get { return new long[]{2,5,4,10}; } }
        public static long[] OrganizationUnitName { get { return new long[]{2,5,4,11}; } }        
        public static long[] Title { get { return new long[] { 2, 5, 4, 12 }; } }
        public static long[] Description { get { return new long[] { 2, 5, 4, 13 }; } }

        public static bool AreEqual(long[] type1, long[] type2)
        {
            return ASN1ObjectIdentifier.AreEqual(type1, type2);
        }
    }

    internal class X501Attribute
    {
        public long[] AttributeType { get; set; }
        /// <summary>
        /// Holds the encoded bytes of the whole ASN.1 value as produced by GetBytes in FromAsn1.
        /// These bytes are parsed again with ParseBytes whenever the value is read as a string or
        /// encoded.
        /// </summary>
        public byte[] AttributeValue { get; set; }

        public X501Attribute()
        {
        }

        public X501Attribute(long[] attributeType, byte[] attributeValue)
        {
            AttributeType = attributeType;
            AttributeValue = attributeValue;
        }

        /// <summary>
        /// Returns null both when the bytes yield no ASN1Any and when they parse to a type other
        /// than the four string types that X501DirectoryString.FromAsn1 accepts.
        /// </summary>
        public X501DirectoryString AttributeValueAsDirectoryString()
        {
            ASN1Any any = ASN1Any.ParseBytes(AttributeValue);
            if (any != null)
            {
                return X501DirectoryString.FromAsn1(any);
            }
            return null;
        }

        /// <summary>
        /// Null means the value is not a recognised directory string, which callers must tell apart
        /// from an empty string.
        /// </summary>
        public string AttributeValueAsString()
        {
            X501DirectoryString dn = AttributeValueAsDirectoryString();
            if (dn != null)
            {
                return dn.Value;
            }
            return null;
        }

        public ASN1Sequence ToAsn1()
        {
            // The stored bytes are parsed again so the value nests as a structured element. The
            // order, type then value, must match FromAsn1, which reads index 0 as the identifier
            // and index 1 as the value.
            return new ASN1Sequence(new ASN1Any[] { new ASN1ObjectIdentifier(AttributeType), ASN1Any.ParseBytes(AttributeValue) });
        }

        public static X501Attribute FromAsn1(ASN1Any any)
        {
            ASN1Sequence seq = any as ASN1Sequence;
            if (seq == null)
            {
                return null;
            }
            // Elements past the second are ignored. If the first element is not an object
            // identifier, the cast below throws InvalidCastException instead of returning null.
            if (seq.Values.Length < 2)
            {
                return null;
            }
            return new X501Attribute
            {
                AttributeType = ((ASN1ObjectIdentifier)seq.Values[0]).Values,
                AttributeValue = seq.Values[1].GetBytes()
            };
        }
    }

    internal class X501DirectoryString
    {
        public string Value { get; set; }

        public X501DirectoryString()
        {
        }

        public X501DirectoryString(string value)
        {
            Value = value;
        }

        /// <summary>
        /// Each ToAsn1 variant chooses the string encoding to write, and FromAsn1 accepts all four
        /// of them when reading back.
        /// </summary>
        public ASN1Any ToAsn1Utf8()
        {
            return new ASN1Utf8String(Value);
        }

        public ASN1Any ToAsn1Printable()
        {
            return new ASN1PrintableString(Value);
        }

        public ASN1Any ToAsn1Bmp()
        {
            return new ASN1BmpString(Value);
        }

        public ASN1Any ToAsn1Universal()
        {
            return new ASN1UniversalString(Value);
        }

        /// <summary>
        /// Tries UTF8, Printable, BMP and Universal strings in that order and returns the first
        /// match. Any other type, and a null input, yields null.
        /// </summary>
        public static X501DirectoryString FromAsn1(ASN1Any any)
        {
            ASN1Utf8String utf8 = any as ASN1Utf8String;
            if (utf8 != null)
            {
                return new X501DirectoryString(utf8.Value);
            }
            ASN1PrintableString printable = any as ASN1PrintableString; 
            if (printable != null)
            {
                return new X501DirectoryString(printable.Value);
            }
            ASN1BmpString bmp = any as ASN1BmpString; 
            if (bmp != null)
            {
                return new X501DirectoryString(bmp.Value);
            }
            ASN1UniversalString universal = any as ASN1UniversalString; 
            if (universal != null)
            {
                return new X501DirectoryString(universal.Value);
            }
            return null;
        }
    }

    internal class X501Name
    {
        public X501RelativeDistinguishedName[] RdnSequence { get; set; }

        public X501Name()
        {
        }

        public X501Name(params X501RelativeDistinguishedName[] rdnSequence)
        {
            RdnSequence = rdnSequence;
        }

        /// <summary>
        /// Searches the RDNs in sequence order and returns the first attribute of the given type.
        /// For example, with two CommonName RDNs the earlier one wins. A null RdnSequence or no
        /// match gives null.
        /// </summary>
        public X501Attribute GetAttribute(long[] attributeType)
        {
            if (RdnSequence != null)
            {
                foreach (X501RelativeDistinguishedName rdn in RdnSequence)
                {
                    X501Attribute attribute = rdn.GetAttribute(attributeType);
                    if (attribute != null)
                    {
                        return attribute;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Unlike GetAttribute, this has no null check on RdnSequence, so a name built with the
        /// parameterless constructor needs RdnSequence set before it is encoded.
        /// </summary>
        public ASN1Any ToAsn1()
        {
            List<ASN1Any> anys = new List<ASN1Any>();
            foreach (X501RelativeDistinguishedName rdn in RdnSequence)
            {
                anys.Add(rdn.ToAsn1());
            }
            return new ASN1Sequence(anys.ToArray());
        }

        public static X501Name FromAsn1(ASN1Any any)
        {
            ASN1Sequence seq = any as ASN1Sequence;
            if (seq != null)
            {
                X501Name name = new X501Name();
                List<X501RelativeDistinguishedName> rdnSequence = new List<X501RelativeDistinguishedName>();
                foreach (ASN1Any asn1Any in seq.Values)
                {
                    // An element that is not a set is added as a null entry, not skipped. The
                    // array length therefore equals the number of sequence elements.
                    rdnSequence.Add(X501RelativeDistinguishedName.FromAsn1(asn1Any));
                }
                name.RdnSequence = rdnSequence.ToArray();
                return name;
            }
            return null;
        }
    }

    internal class X501RelativeDistinguishedName
    {
        public X501Attribute[] Attributes { get; set; }

        public X501RelativeDistinguishedName()
        {
        }

        public X501RelativeDistinguishedName(params X501Attribute[] attributeTypeAndValues)
        {
            Attributes = attributeTypeAndValues;
        }

        /// <summary>
        /// Matches by passing the requested type first to X501AttributeType.AreEqual. A null
        /// Attributes array or no match returns null.
        /// </summary>
        public X501Attribute GetAttribute(long[] attributeType)
        {
            if (Attributes != null)
            {
                foreach (X501Attribute attribute in Attributes)
                {
                    if (X501AttributeType.AreEqual(attributeType, attribute.AttributeType))
                    {
                        return attribute;
                    }
                }
            }
            return null;
        }

        public ASN1Set ToAsn1()
        {
            List<ASN1Any> anys = new List<ASN1Any>();
            // Like X501Name.ToAsn1, this has no null check, so Attributes must be set before it is
            // encoded.
            foreach (X501Attribute attribute in Attributes)
            {
                anys.Add(attribute.ToAsn1());
            }
            // Wrapped in a set to match FromAsn1, which accepts only an ASN1Set.
            return new ASN1Set(anys.ToArray());
        }

        public static X501RelativeDistinguishedName FromAsn1(ASN1Any any)
        {
            ASN1Set set = any as ASN1Set;
            if (set != null)
            {
                X501RelativeDistinguishedName rdn = new X501RelativeDistinguishedName();
                List<X501Attribute> attributeTypeAndValues = new List<X501Attribute>();
                foreach (ASN1Any asn1Any in set.Values)
                {
                    // Malformed elements become null entries, because X501Attribute.FromAsn1
                    // returns null for a non-sequence or for a sequence with fewer than two
                    // elements.
                    attributeTypeAndValues.Add(X501Attribute.FromAsn1(asn1Any));
                }
                rdn.Attributes = attributeTypeAndValues.ToArray();
                return rdn;
            }
            return null;
        }
    }
}
