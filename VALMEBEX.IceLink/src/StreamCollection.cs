using System;
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A collection of streams.
    /// </summary>
    public class StreamCollection : Collection<Stream, StreamCollection>
    {
        /// <summary>
        /// Gets the first stream of the specified type.
        /// </summary>
        public T GetByType<T>(StreamType type) where T : Stream
        {
            // Returns the first match in the order of Values. The cast throws if that stream is
            // not a T, even if a later stream would be.
            foreach (Stream stream in Values)
            {
                if (stream.Type == type)
                {
                    return (T)stream;
                }
            }
            // Returns null when no stream of the type exists.
            return default(T);
        }

        /// <summary>
        /// Gets all streams of the specified type.
        /// </summary>
        public List<T> GetManyByType<T>(StreamType type) where T : Stream
        {
            // Returns an empty list, never null, when nothing matches; a mismatched T throws as in
            // GetByType.
            List<T> results = new List<T>();
            foreach (Stream stream in Values)
            {
                if (stream.Type == type)
                {
                    results.Add((T)stream);
                }
            }
            return results;
        }

        /// <summary>
        /// Initializes a new stream collection.
        /// </summary>
        public StreamCollection() { }

        protected override Stream[] ArrayFromList(List<Stream> list)
        {
            return list.ToArray();
        }

        protected override StreamCollection CreateCollection()
        {
            return new StreamCollection();
        }
    }
}
