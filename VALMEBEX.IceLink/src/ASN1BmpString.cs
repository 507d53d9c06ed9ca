/*
 * Represents an ASN.1 BMPString (universal tag 30): text stored as UTF-16 code units in big-endian
 * order. Both directions use Encoding.BigEndianUnicode, so characters outside the Basic
 * Multilingual Plane are written as surrogate pairs.
 */
using System.Text;

namespace VALMEBEX.IceLink
{
    internal class ASN1BmpString : ASN1Any
    {
        #region Properties

        public string Value
        {
            get;
            set;
        }

        #endregion

        #region Constructors

        public ASN1BmpString()
        {

        }

        public ASN1BmpString(string value)
        {
            this.Value = value;
        }

        #endregion

        #region Serialization

        public override void GetProperties(out int tag, out int klass, out bool isConstructed, out bool isIndefinite)
        {
            tag = 30;
            klass = 0;
            isConstructed = false;
            isIndefinite = false;
        }

        /// <summary>
        /// The contents are written as two-byte big-endian characters, and the parser reads them
        /// back the same way.
        /// </summary>
        public override byte[] GetContents()
        {
            return Encoding.BigEndianUnicode.GetBytes(this.Value);
        }

        #endregion

        #region Deserialization

        /// <summary>
        /// Decodes the whole contents; no length check is made here.
        /// </summary>
        public static ASN1BmpString ParseContents(byte[] contents)
        {
            return new ASN1BmpString(Encoding.BigEndianUnicode.GetString(contents, 0, contents.Length));
        }

        #endregion
    }
}
