/*
 * Represents an ASN.1 BOOLEAN (universal tag 1) with a single contents byte, which GetContents
 * writes and ParseContents reads.
 */
namespace VALMEBEX.IceLink
{
    internal class ASN1Boolean : ASN1Any
    {
        #region Properties

        public bool Value
        {
            get;
            set;
        }

        #endregion

        #region Constructors

        public ASN1Boolean()
        {

        }

        public ASN1Boolean(bool value)
        {
            this.Value = value;
        }

        #endregion

        #region Serialization

        public override void GetProperties(out int tag, out int klass, out bool isConstructed, out bool isIndefinite)
        {
            tag = 1;
            klass = 0;
            isConstructed = false;
            isIndefinite = false;
        }

        /// <summary>
        /// True is written as 0xFF, as DER requires.
        /// </summary>
        public override byte[] GetContents()
        {
            return new byte[] { BitAssistant.CastByte(this.Value ? 0xFF : 0) };
        }

        #endregion

        #region Deserialization

        public static ASN1Boolean ParseContents(byte[] contents)
        {
            // Exactly one contents byte is required; any other length gives null.
            if (contents.Length != 1)
            {
                return null;
            }
            // Any nonzero byte, not only 0xFF, reads as true.
            return new ASN1Boolean((contents[0] == BitAssistant.CastByte(0)) ? false : true);
        }

        #endregion
    }
}
