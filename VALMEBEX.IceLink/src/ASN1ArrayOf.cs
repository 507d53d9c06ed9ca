/*
 * Base like ASN1Array, except that its Values array is typed to one ASN1Any subtype T.
 */
namespace VALMEBEX.IceLink
{
    internal abstract class ASN1ArrayOf<T>:
        ASN1Any
        where T : ASN1Any
    {
        #region Properties

        public T[] Values
        {
            get;
            set;
        }

        #endregion

        #region Constructors

        protected ASN1ArrayOf()
        {

        }

        #endregion
    }
}
