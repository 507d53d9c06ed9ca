/*
 * Represents an ASN.1 GeneralString (universal tag 27) whose contents are written and read as
 * UTF-8 text.
 */
using System.Text;

namespace VALMEBEX.IceLink
{
    internal class ASN1GeneralString : ASN1Any
    {
        #region Properties

        public string Value
        {
            get;
            set;
        }

        #endregion

        #region Constructors

        public ASN1GeneralString()
        {

        }

        public ASN1GeneralString(string value)
        {
            this.Value = value;
        }

        #endregion

        #region Serialization

        public override void GetProperties(out int tag, out int klass, out bool isConstructed, out bool isIndefinite)
        {
            tag = 27;
            klass = 0;
            isConstructed = false;
            isIndefinite = false;
        }

        public override byte[] GetContents()
        {
            return Encoding.UTF8.GetBytes(this.Value);
        }

        #endregion

        #region Deserialization

        public static ASN1GeneralString ParseContents(byte[] contents)
        {
            // Decodes every contents byte as UTF-8; invalid sequences are replaced by the decoder
            // rather than rejected.
            return new ASN1GeneralString(Encoding.UTF8.GetString(contents, 0, contents.Length));
        }

        #endregion
    }
}
