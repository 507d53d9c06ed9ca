namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Base of the key classes (RSAKey): whether the public and the private parts are present.
    /// </summary>
    public abstract class AsymmetricKey
    {
        public abstract bool HasPublic();

        public abstract bool HasPrivate();

        /// <summary>
        /// The key algorithm (the DTLS code picks credentials and curves by it).
        /// </summary>
        public abstract AsymmetricKeyType Type { get; }
    }
}
