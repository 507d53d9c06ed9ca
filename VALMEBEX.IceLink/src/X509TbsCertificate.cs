/*
 * Holds the to-be-signed part of a certificate and converts it to and from its ASN.1 sequence.
 * FromAsn1 reads the fields by position, detecting an absent version and the optional unique ids
 * and extensions, and keeps the element it parsed in SourceAsn. ToAsn1 checks that the version
 * allows the optional fields. It then writes the version in explicit tag 0, the required fields,
 * and the optional ones in implicit tags 1 and 2 and explicit tag 3. MissingVersion links the two
 * directions: set by parsing, it makes ToAsn1 omit the version and skip the checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.IceLink
{
    internal class X509TbsCertificate
    {
        public X509TbsCertificate()
        {
        }

        /// <summary>
        /// Version values are zero-based: version 1 is stored as 0, version 2 as 1 and version 3 as
        /// 2.
        /// </summary>
        public static int Version1 { get { return 0; } }

        public static int Version2 { get { return 1; } }

        public static int Version3 { get { return 2; } }

        public int Version { get; set; }

        /// <summary>
        /// True when the parsed sequence had no version element; ToAsn1 then writes none.
        /// </summary>
        public bool MissingVersion { get; set; }

        public byte[] SerialNumber { get; set; }

        public X509AlgorithmIdentifier SignatureAlgorithm { get; set; }

        public X501Name Issuer { get; set; }

        public X509Validity Validity { get; set; }

        public X501Name Subject { get; set; }

        public X509SubjectPublicKeyInfo SubjectPublicKeyInfo { get; set; }

        public byte[] IssuerUniqueId { get; set; }

        public byte[] SubjectUniqueId { get; set; }

        public X509Extensions Extensions { get; set; }

        /// <summary>
        /// Set only by FromAsn1; a certificate built in code leaves it null.
        /// </summary>
        public ASN1Any SourceAsn { get; private set; }

        public ASN1Sequence ToAsn1()
        {
            if (!MissingVersion)
            {
                if (IssuerUniqueId != null || SubjectUniqueId != null)
                {
                    // For example, Version 0 with an issuer unique id logs an error and returns
                    // null instead of a sequence.
                    if (Version < Version2)
                    {
                        Log.Error("Version must be at least v2 if IssuerUniqueId or SubjectUniqueId are not null.");
                        return null;
                    }
                }
                // Extensions need version 3 (value 2); a lower version logs an error and gives
                // null.
                if (Extensions != null && Version < Version3)
                {
                    Log.Error("Version must be at least v3 if Extensions is not null.");
                    return null;
                }
            }
            var asn1Values = new List<ASN1Any>();
            if (!MissingVersion)
            {
                asn1Values.Add(MakeExplicitVersion(ASN1Integer.FromLongValue(Version)));
            }
            asn1Values.Add(new ASN1Integer(SerialNumber));
            // The algorithm, issuer, validity, subject and key info must all be set, since ToAsn1
            // is called on each without a null check.
            asn1Values.Add(SignatureAlgorithm.ToAsn1());
            asn1Values.Add(Issuer.ToAsn1());
            asn1Values.Add(Validity.ToAsn1());
            asn1Values.Add(Subject.ToAsn1());
            asn1Values.Add(SubjectPublicKeyInfo.ToAsn1());
            // Optional trailing fields are written in the order issuer id, subject id, extensions.
            if (IssuerUniqueId != null)
            {
                asn1Values.Add(MakeImplicitIssuerUniqueId(ASN1BitString.FromValueBytes(IssuerUniqueId)));
            }
            if (SubjectUniqueId != null)
            {
                asn1Values.Add(MakeImplicitSubjectUniqueId(ASN1BitString.FromValueBytes(SubjectUniqueId)));
            }
            if (Extensions != null)
            {
                asn1Values.Add(MakeExplicitExtensions(Extensions.ToAsn1()));
            }
            return new ASN1Sequence(asn1Values.ToArray());
        }

        public static X509TbsCertificate FromAsn1(ASN1Any any)
        {
            var asn1 = any as ASN1Sequence;
            if (asn1 == null)
            {
                return null;
            }
            // Six elements is the minimum with no version: serial, algorithm, issuer, validity,
            // subject and key info.
            if (asn1.Values.Length < 6)
            {
                return null;
            }
            var tbsCert = new X509TbsCertificate();
            var i = 0;
            // A version is present when the first element is a tagged (unknown) element and the
            // second is an integer, the serial; without a version the first element is the serial
            // itself and the test fails.
            if (asn1.Values[0] is ASN1Unknown && asn1.Values[1] is ASN1Integer)
            {
                // The explicit wrapper is parsed to reach the inner integer, and i moves to 1.
                tbsCert.Version = (int)((ASN1Integer)Unwrap(asn1.Values[i++])).LongValue;
            }
            else
            {
                tbsCert.MissingVersion = true;
            }
            // The serial number element must be an integer, or this cast throws.
            tbsCert.SerialNumber = ((ASN1Integer)asn1.Values[i++]).Value;
            tbsCert.SignatureAlgorithm = X509AlgorithmIdentifier.FromAsn1(asn1.Values[i++]);
            tbsCert.Issuer = X501Name.FromAsn1(asn1.Values[i++]);
            tbsCert.Validity = X509Validity.FromAsn1(asn1.Values[i++]);
            tbsCert.Subject = X501Name.FromAsn1(asn1.Values[i++]);
            tbsCert.SubjectPublicKeyInfo = X509SubjectPublicKeyInfo.FromAsn1(asn1.Values[i++]);
            // The optional trailing fields come in the order issuer id ([1]), subject id ([2]),
            // extensions ([3]); each id is taken only when it carries its own tag.
            var issuerUniqueId = (asn1.Values.Length > i) ? UnwrapImplicitBitString(asn1.Values[i], 1) : null;
            // Each unique id advances i only when present, so later reads stay aligned.
            if (issuerUniqueId != null)
            {
                tbsCert.IssuerUniqueId = issuerUniqueId.ValueBytes;
                i++;
            }
            var subjectUniqueId = (asn1.Values.Length > i) ? UnwrapImplicitBitString(asn1.Values[i], 2) : null;
            if (subjectUniqueId != null)
            {
                tbsCert.SubjectUniqueId = subjectUniqueId.ValueBytes;
                i++;
            }
            // An element after the unique ids can only be the extensions.
            if (asn1.Values.Length > i)
            {
                // The element is taken as the extensions without checking its tag; Unwrap gives
                // null for an untagged element, and X509Extensions.FromAsn1 then gives null.
                tbsCert.Extensions = X509Extensions.FromAsn1(Unwrap(asn1.Values[i]));
                i++;
            }
            // Keeps a reference to the element passed in, as given.
            tbsCert.SourceAsn = any;
            return tbsCert;
        }

        static ASN1Explicit<ASN1Integer> MakeExplicitVersion(ASN1Integer version)
        {
            return ExplicitWrap<ASN1Integer>(0, version);
        }

        static ASN1Implicit<ASN1BitString> MakeImplicitIssuerUniqueId(ASN1BitString issuerUniqueId)
        {
            return ImplicitWrap<ASN1BitString>(1, issuerUniqueId);
        }

        static ASN1Implicit<ASN1BitString> MakeImplicitSubjectUniqueId(ASN1BitString subjectUniqueId)
        {
            return ImplicitWrap<ASN1BitString>(2, subjectUniqueId);
        }

        static ASN1Explicit<ASN1Sequence> MakeExplicitExtensions(ASN1Sequence extensions)
        {
            return ExplicitWrap<ASN1Sequence>(3, extensions);
        }

        /// <summary>
        /// A null value gives a null wrapper.
        /// </summary>
        static ASN1Implicit<T> ImplicitWrap<T>(int tag, T value) where T : ASN1Any
        {
            if (value == null)
            {
                return null;
            }
            return new ASN1Implicit<T>(tag, ASN1Class.ContextSpecific, value);
        }

        static ASN1Explicit<T> ExplicitWrap<T>(int tag, T value) where T : ASN1Any
        {
            if (value == null)
            {
                return null;
            }
            return new ASN1Explicit<T>(tag, ASN1Class.ContextSpecific, value);
        }

        static ASN1Any Unwrap(ASN1Any any)
        {
            // Only unknown (tagged) elements are unwrapped; anything else gives null.
            var u = (any as ASN1Unknown);
            if (u == null)
            {
                return null;
            }
            // Parses the tagged element's contents as one complete element, which is how an
            // explicit tag holds its value.
            return ASN1Any.ParseBytes(u.Value);
        }

        /// <summary>
        /// Reads an implicitly tagged bit string, whose contents are those of the bit string
        /// itself; an element without the given tag yields null.
        /// </summary>
        static ASN1BitString UnwrapImplicitBitString(ASN1Any any, int tag)
        {
            var u = (any as ASN1Unknown);
            // An element that is not tagged, or that carries a different tag number, gives null,
            // so the caller does not advance.
            if (u == null || u.Tag != tag)
            {
                return null;
            }
            return ASN1BitString.ParseContents(u.Value);
        }
    }
}
