/*
 * Adds a typed MethodArgs property to request event arguments, alongside the inherited Cancel
 * flag.
 */
namespace VALMEBEX.WebSync
{
    public abstract class BaseClientRequestEventArgsGeneric<T> : BaseClientRequestEventArgs
    {
        #region Public

        /// <summary>
        /// The method arguments.
        /// </summary>
        public T MethodArgs { get; set; }

        #endregion
    }
}
