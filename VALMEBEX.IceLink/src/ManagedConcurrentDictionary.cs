using System.Collections.Concurrent;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A thread-safe dictionary.
    /// </summary>
    public class ManagedConcurrentDictionary<TKey, TValue>
    {
        private readonly ConcurrentDictionary<TKey, TValue> _Dictionary = new ConcurrentDictionary<TKey, TValue>();

        /// <summary>
        /// Sets the value of a key.
        /// </summary>
        public void AddOrUpdate(TKey key, TValue value)
        {
            _Dictionary[key] = value;
        }

        /// <summary>
        /// Gets the value of a key.
        /// </summary>
        public bool TryGetValue(TKey key, out TValue value)
        {
            return _Dictionary.TryGetValue(key, out value);
        }
    }
}
