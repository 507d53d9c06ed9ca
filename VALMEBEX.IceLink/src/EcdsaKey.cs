namespace VALMEBEX.IceLink
{
    /// <summary>
    /// The named curves of ECDSA keys.
    /// </summary>
    public enum EcdsaNamedCurve
    {
        P256 = 1,
        P384 = 2,
        P521 = 3,
    }

    /// <summary>
    /// An ECDSA key: its named curve and private scalar (big-endian, unsigned).
    /// </summary>
    public class EcdsaKey : AsymmetricKey
    {
        /// <summary>
        /// The named curve.
        /// </summary>
        public EcdsaNamedCurve NamedCurve { get; set; }

        /// <summary>
        /// The private scalar.
        /// </summary>
        public byte[] PrivateKey { get; set; }

        /// <summary>
        /// The public point (uncompressed encoding).
        /// </summary>
        public byte[] PublicKey { get; set; }

        /// <summary>
        /// The key algorithm: ECDSA.
        /// </summary>
        public override AsymmetricKeyType Type
        {
            get { return AsymmetricKeyType.Ecdsa; }
        }

        /// <summary>
        /// Whether the public point is present.
        /// </summary>
        public override bool HasPublic()
        {
            return PublicKey != null;
        }

        /// <summary>
        /// Whether the private scalar is present.
        /// </summary>
        public override bool HasPrivate()
        {
            return PrivateKey != null;
        }
    }
}
