/*
 * Wraps another ASN.1 value under an explicit tag. The outer identifier uses Tag and Klass and is
 * always constructed. Its contents are the complete encoding of Value, including Value's own
 * identifier and length. ASN1Any's parser sends non-universal tags to ASN1Unknown rather than to
 * this class.
 */
using System.Text;

namespace VALMEBEX.IceLink
{
    internal class ASN1Explicit<T> : ASN1Any
        where T : ASN1Any
    {
        #region Properties

        public int Tag
        {
            get;
            set;
        }

        public int Klass
        {
            get;
            set;
        }

        public T Value
        {
            get;
            set;
        }

        #endregion

        #region Constructors

        public ASN1Explicit()
        {

        }

        public ASN1Explicit(int tag, int klass, T value)
        {
            this.Tag = tag;
            this.Klass = klass;
            this.Value = value;
        }

        /// <summary>
        /// Wraps a value in a context-specific tag.
        /// </summary>
        public static ASN1Explicit<T> Wrap(int tag, T value)
        {
            return new ASN1Explicit<T>(tag, ASN1Class.ContextSpecific, value);
        }

        #endregion

        #region Serialization

        public override void GetProperties(out int tag, out int klass, out bool isConstructed, out bool isIndefinite)
        {
            tag = this.Tag;
            klass = this.Klass;
            isConstructed = true;
            isIndefinite = false;
        }

        public override byte[] GetContents()
        {
            // Value must be set before encoding; its full encoding becomes these contents.
            return this.Value.GetBytes();
        }

        #endregion
    }
}
