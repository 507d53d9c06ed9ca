namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Adds the typed method arguments of the completed request.
    /// </summary>
    public abstract class BaseClientEndEventArgsGeneric<T> : BaseClientEndEventArgs
    {
        #region Public

        /// <summary>
        /// The method arguments.
        /// </summary>
        public T MethodArgs { get; set; }

        #endregion
    }
}
