/*
 * Represents an ASN.1 GeneralizedTime (universal tag 24) holding a DateTime. Encoding writes
 * YYYYMMDDhhmmss plus Z as UTF-8, using the value's fields as they stand. Decoding goes through
 * ASN1Any.DeserializeTimestamp, which also accepts two-digit years and omitted time fields.
 */
using System;
using System.Text;

namespace VALMEBEX.IceLink
{
    internal class ASN1GeneralizedTime : ASN1Any
    {
        #region Properties

        public DateTime Value
        {
            get;
            set;
        }

        #endregion

        #region Constructors

        public ASN1GeneralizedTime()
        {

        }

        public ASN1GeneralizedTime(DateTime value)
        {
            this.Value = value;
        }

        #endregion

        #region Serialization

        public override void GetProperties(out int tag, out int klass, out bool isConstructed, out bool isIndefinite)
        {
            tag = 24;
            klass = 0;
            isConstructed = false;
            isIndefinite = false;
        }

        public override byte[] GetContents()
        {
            // Sub-second parts of the value are not written.
            return Encoding.UTF8.GetBytes(ASN1Any.SerializeTimestamp(this.Value,
                4, 2, 2, 2, 2, 2) + "Z");
        }
        #endregion

        #region Deserialization

        public static ASN1GeneralizedTime ParseContents(byte[] contents)
        {
            var time = ASN1Any.DeserializeTimestamp(
                Encoding.UTF8.GetString(contents, 0, contents.Length));
            return new ASN1GeneralizedTime(time);
        }

        #endregion
    }
}
