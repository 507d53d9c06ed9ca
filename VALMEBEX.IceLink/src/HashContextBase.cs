namespace VALMEBEX.IceLink
{
    /// <summary>
    /// The hash types.
    /// </summary>
    public enum HashType
    {
        Md5 = 1,
        Sha1 = 2,
        Sha256 = 3,
    }

    /// <summary>
    /// Hashes over data buffers; <see cref="HashContext" /> is the implementation.
    /// </summary>
    public abstract class HashContextBase
    {
        /// <summary>
        /// The hash type.
        /// </summary>
        public HashType Type { get; private set; }

        /// <summary>
        /// Creates a context for a hash type.
        /// </summary>
        protected HashContextBase(HashType type)
        {
            Type = type;
        }

        /// <summary>
        /// The hash of <paramref name="input" />.
        /// </summary>
        public DataBuffer Compute(DataBuffer input)
        {
            return DoCompute(input);
        }

        /// <summary>
        /// Releases the context.
        /// </summary>
        public void Destroy()
        {
            DoDestroy();
        }

        /// <summary>
        /// Computes the hash.
        /// </summary>
        protected abstract DataBuffer DoCompute(DataBuffer input);

        /// <summary>
        /// Releases the context.
        /// </summary>
        protected abstract void DoDestroy();

        /// <summary>
        /// The hash of <paramref name="input" />.
        /// </summary>
        public static DataBuffer Compute(HashType type, DataBuffer input)
        {
            HashContext context = new HashContext(type);
            try
            {
                return context.Compute(input);
            }
            finally
            {
                context.Destroy();
            }
        }

        /// <summary>
        /// The hash of the UTF-8 bytes of <paramref name="input" />.
        /// </summary>
        public static DataBuffer Compute(HashType type, string input)
        {
            return Compute(type, DataBuffer.Wrap(Utf8.Encode(input)));
        }
    }
}
