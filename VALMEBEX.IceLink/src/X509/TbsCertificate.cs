using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink.X509 {
    /// <summary>
    /// A wrapper for representing the portion of a
    /// certificate that is signed.
    /// </summary>
    internal class TbsCertificate {

        /// <summary>
        /// Gets the version 1 value.
        /// </summary>
        public static int Version1 {
            // Version values are zero-based as encoded: v1 is 0, v2 is 1 and v3 is 2.
            get { return 0; }
        }

        /// <summary>
        /// Gets the version 2 value.
        /// </summary>
        public static int Version2 {
            get { return 1; }
        }

        /// <summary>
        /// Gets the version 3 value.
        /// </summary>
        public static int Version3 {
            get { return 2; }
        }

        /// <summary>
        /// Gets or sets the version.
        /// </summary>
        public int Version { get; set; }

        /// <summary>
        /// Gets whether the version is missing.
        /// </summary>
        public bool MissingVersion { get; private set; }

        /// <summary>
        /// Gets or sets the serial number.
        /// </summary>
        public byte[] SerialNumber { get; set; }

        /// <summary>
        /// Gets or sets the signature algorithm.
        /// </summary>
        public AlgorithmIdentifier SignatureAlgorithm { get; set; }

        /// <summary>
        /// Gets or sets the issuer.
        /// </summary>
        public X501.Name Issuer { get; set; }

        /// <summary>
        /// Gets or sets the validity.
        /// </summary>
        public Validity Validity { get; set; }

        /// <summary>
        /// Gets or sets the subject.
        /// </summary>
        public X501.Name Subject { get; set; }

        /// <summary>
        /// Gets or sets the subject public key info.
        /// </summary>
        public SubjectPublicKeyInfo SubjectPublicKeyInfo { get; set; }

        /// <summary>
        /// Gets or sets the issuer unique id.
        /// </summary>
        public byte[] IssuerUniqueId { get; set; }

        /// <summary>
        /// Gets or sets the subject unique id.
        /// </summary>
        public byte[] SubjectUniqueId { get; set; }

        /// <summary>
        /// Gets or sets the extensions.
        /// </summary>
        public Extensions Extensions { get; set; }

        /// <summary>
        /// Gets the original ASN.1 structure.
        /// </summary>
        public ASN1Any SourceAsn { get; private set; }

        /// <summary>
        /// Converts the TBS certificate to ASN.1.
        /// </summary>
        public ASN1Sequence ToAsn1() {
            // The version checks are skipped for input that had no version element, so such a
            // certificate re-encodes without one.
            if (!MissingVersion) {
                    
                // Constraint from RFC 5280:
                if (IssuerUniqueId != null || SubjectUniqueId != null) {
                    // Returns null instead of building a structure that breaks the constraint, so
                    // callers must handle a null result.
                    if (Version < Version2) {
                        Log.Error("Version must be at least v2 if IssuerUniqueId or SubjectUniqueId are not null.");
                        return null;
                    }
                }

                // Constraint from RFC 5280:
                if (Extensions != null && Version < Version3) {
                    Log.Error("Version must be at least v3 if Extensions is not null.");
                    return null;
                }
            }

            // Elements are added in the fixed field order of the signed body; reordering the Add
            // calls changes the encoding.
            List<ASN1Any> asns = new List<ASN1Any>();

            // Must go in explicitly tagged zero position.
            if (!MissingVersion) {
                asns.Add(ASN1Explicit<ASN1Integer>.Wrap(0,
                    new ASN1Integer(Version)
                ));
            }

            asns.Add(new ASN1Integer(SerialNumber));
            asns.Add(SignatureAlgorithm.ToAsn1());
            asns.Add(Issuer.ToAsn1());
            asns.Add(Validity.ToAsn1());
            asns.Add(Subject.ToAsn1());
            asns.Add(SubjectPublicKeyInfo.ToAsn1());

            // Last three fields (each optional, in order)
            if (IssuerUniqueId != null) {
                asns.Add(ASN1Implicit<ASN1BitString>.Wrap(1, 
                    new ASN1BitString(IssuerUniqueId)
                ));
            }
            if (SubjectUniqueId != null) {
                asns.Add(ASN1Implicit<ASN1BitString>.Wrap(2, 
                    new ASN1BitString(SubjectUniqueId)
                ));
            }
            if (Extensions != null) {
                asns.Add(ASN1Explicit<ASN1Sequence>.Wrap(3,
                    Extensions.ToAsn1()
                ));
            }

            return new ASN1Sequence(asns.ToArray());
        }

        /// <summary>
        /// Gets the TBS certificate from ASN.1.
        /// </summary>
        /// <param name="any">The ASN.1 structure.</param>
        /// <returns></returns>
        public static TbsCertificate FromAsn1(ASN1Any any) {
            ASN1Sequence a = any as ASN1Sequence;
            if (a == null) { return null; }
            // Six is the field count when the version element is absent.
            if (a.Values.Length < 6) { return null; }

            TbsCertificate output = new TbsCertificate();

            int pos = 0;
            // The version is taken to be present only when a tagged (Unknown) element is followed
            // by the Integer serial number; otherwise Version keeps its default of 0, which equals
            // Version1.
            if (a.Values[0] is ASN1Unknown && a.Values[1] is ASN1Integer) {
                int parsedTag = -1;
                // pos++ moves past the version, so the fields below start reading at index 1.
                ASN1Any unwrapped = ASN1Unknown.Unwrap(a.Values[pos++], out parsedTag);
                output.Version = (int)((ASN1Integer)unwrapped).LongValue;
            }
            else {
                output.MissingVersion = true;
            }
            output.SerialNumber = ((ASN1Integer)a.Values[pos++]).Value;
            output.SignatureAlgorithm = AlgorithmIdentifier.FromAsn1(a.Values[pos++]);
            output.Issuer = X501.Name.FromAsn1(a.Values[pos++]);
            output.Validity = Validity.FromAsn1(a.Values[pos++]);
            output.Subject = X501.Name.FromAsn1(a.Values[pos++]);
            output.SubjectPublicKeyInfo = SubjectPublicKeyInfo.FromAsn1(a.Values[pos++]);

            // Additional fields
            while (a.Values.Length > pos) {
                // The unique ids are implicitly tagged, so the element's contents are the bit
                // string's own; only the explicitly tagged extensions hold a nested element.
                ASN1Unknown tagged = (ASN1Unknown)a.Values[pos++];

                if (tagged.Tag == 1) {
                    output.IssuerUniqueId = ASN1BitString.ParseContents(tagged.Value).ValueBytes;
                } else if (tagged.Tag == 2) {
                    output.SubjectUniqueId = ASN1BitString.ParseContents(tagged.Value).ValueBytes;
                } else if (tagged.Tag == 3) {
                    output.Extensions = Extensions.FromAsn1(ASN1Any.ParseBytes(tagged.Value));
                }
            }

            // Keeps the parsed input; ToAsn1 rebuilds from the properties and never reads
            // SourceAsn.
            output.SourceAsn = any;

            return output;
        }

    }
}
