namespace VALMEBEX.IceLink.X501 {
    /// <summary>
    /// A wrapper for a string, tagged with the encoding
    /// type of the underlying string.
    /// </summary>
    internal class DirectoryString {

        /// <summary>
        /// Gets or sets the underlying string.
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Constructs a directory string.
        /// </summary>
        public DirectoryString() {
        }

        /// <summary>
        /// Constructs a directory string from an underlying string.
        /// </summary>
        /// <param name="value">The underlying string.</param>
        public DirectoryString(string value) {
            // Only the text is kept. The ASN.1 string type it was read from is lost, so
            // re-encoding must pick one of the ToAsn1 methods.
            Value = value;
        }

        /// <summary>
        /// Converts the directory string to ASN.1 UTF-8.
        /// </summary>
        public ASN1Any ToAsn1Utf8() {
            return new ASN1Utf8String(Value);
        }

        /// <summary>
        /// Converts the directory string to ASN.1 Printable.
        /// </summary>
        public ASN1Any ToAsn1Printable() {
            // Under ASN.1, PrintableString allows only a restricted character set.
            return new ASN1PrintableString(Value);
        }

        /// <summary>
        /// Converts the directory string to ASN.1 BMP.
        /// </summary>
        public ASN1Any ToAsn1Bmp() {
            // BMPString uses two bytes per character, and UniversalString uses four.
            return new ASN1BmpString(Value);
        }

        /// <summary>
        /// Converts the directory string to ASN.1 Universal.
        /// </summary>
        public ASN1Any ToAsn1Universal() {
            return new ASN1UniversalString(Value);
        }

        /// <summary>
        /// Gets the directory string from ASN.1.
        /// </summary>
        /// <param name="any">The ASN.1 structure.</param>
        /// <returns></returns>
        public static DirectoryString FromAsn1(ASN1Any any) {
            // The types are tried in order and the first match wins; any other element type gives
            // null.
            ASN1Utf8String utf8 = any as ASN1Utf8String;
            if (utf8 != null) {
                return new DirectoryString(utf8.Value);
            }
            ASN1PrintableString print = any as ASN1PrintableString;
            if (print != null) {
                return new DirectoryString(print.Value);
            }
            ASN1BmpString bmp = any as ASN1BmpString;
            if (bmp != null) {
                return new DirectoryString(bmp.Value);
            }
            ASN1UniversalString uni = any as ASN1UniversalString;
            if (uni != null) {
                return new DirectoryString(uni.Value);
            }
            return null;
        }

    }
}
