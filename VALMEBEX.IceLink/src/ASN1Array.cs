/*
 * Base for ASN.1 types whose contents hold an ordered list of arbitrary ASN.1 values; it adds only
 * the Values array.
 */
namespace VALMEBEX.IceLink
{
    internal abstract class ASN1Array :
        ASN1Any
    {
        #region Properties

        public ASN1Any[] Values
        {
            get;
            set;
        }

        #endregion

        #region Constructors

        protected ASN1Array()
        {

        }

        #endregion
    }
}
