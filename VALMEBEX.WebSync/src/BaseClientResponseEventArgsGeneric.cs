/*
 * Adds a typed MethodArgs property to response event arguments, alongside the inherited Response
 * and Exception.
 */
namespace VALMEBEX.WebSync
{
    public abstract class BaseClientResponseEventArgsGeneric<T> : BaseClientResponseEventArgs
    {
        #region Public

        /// <summary>
        /// The method arguments.
        /// </summary>
        public T MethodArgs { get; set; }

        #endregion
    }
}
