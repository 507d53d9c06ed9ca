using System;
using System.Security.Cryptography;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Message authentication codes (HMAC) over data buffers.
    /// </summary>
    public abstract class MacContextBase
    {
        /// <summary>
        /// The MAC type.
        /// </summary>
        public MacType Type { get; private set; }

        /// <summary>
        /// Creates a context for a MAC type.
        /// </summary>
        protected MacContextBase(MacType type)
        {
            Type = type;
        }

        /// <summary>
        /// The MAC of <paramref name="input" />.
        /// </summary>
        public DataBuffer Compute(DataBuffer input)
        {
            return DoCompute(input);
        }

        /// <summary>
        /// Computes the MAC.
        /// </summary>
        protected abstract DataBuffer DoCompute(DataBuffer input);

        /// <summary>
        /// The MAC of <paramref name="input" /> with <paramref name="key" />.
        /// </summary>
        public static DataBuffer Compute(MacType type, DataBuffer key, DataBuffer input)
        {
            return new MacContext(type, key).Compute(input);
        }
    }

    /// <summary>
    /// An HMAC context with a fixed key.
    /// </summary>
    public class MacContext : MacContextBase
    {
        private readonly HMAC _Hmac;

        /// <summary>
        /// Creates a context for a MAC type and key.
        /// </summary>
        public MacContext(MacType type, DataBuffer key)
            : base(type)
        {
            byte[] k = key.ToArray();
            switch (type)
            {
                case MacType.HmacMd5:
                    _Hmac = new HMACMD5(k);
                    break;
                case MacType.HmacSha1:
                    _Hmac = new HMACSHA1(k);
                    break;
                case MacType.HmacSha256:
                    _Hmac = new HMACSHA256(k);
                    break;
                default:
                    throw new Exception("Unrecognized MAC type.");
            }
        }

        /// <summary>
        /// Computes the MAC.
        /// </summary>
        protected override DataBuffer DoCompute(DataBuffer input)
        {
            lock (_Hmac)
            {
                return DataBuffer.Wrap(_Hmac.ComputeHash(input.Data, input.Index, input.Length));
            }
        }
    }
}
