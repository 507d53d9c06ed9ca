using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Hands out data buffers.
    /// </summary>
    public interface IDataBufferPool
    {
        /// <summary>
        /// A buffer of <paramref name="length" /> zero bytes.
        /// </summary>
        DataBuffer Take(int length);
    }

    /// <summary>
    /// The data buffer pool. Buffers are allocated fresh and left to the garbage collector, so the
    /// tracer of a type is the shared instance.
    /// </summary>
    public class DataBufferPool : IDataBufferPool
    {
        private static readonly DataBufferPool _Instance = new DataBufferPool();

        /// <summary>
        /// The pool that buffers taken for <paramref name="type" /> come from.
        /// </summary>
        public static IDataBufferPool GetTracer(Type type)
        {
            return _Instance;
        }

        /// <summary>
        /// A buffer of <paramref name="length" /> zero bytes.
        /// </summary>
        public DataBuffer Take(int length)
        {
            return DataBuffer.Allocate(length);
        }
    }
}
