using System.Collections.Generic;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// The base class for all collections of media formats.
    /// </summary>
    /// <typeparam name="TFormat">The format to operate on.</typeparam>
    /// <typeparam name="TFormatCollection">The inhering format to operate on.</typeparam>
    public abstract class MediaFormatCollection<TFormat, TFormatCollection> : Collection<TFormat, TFormatCollection>
        where TFormat : MediaFormat<TFormat>
        where TFormatCollection : MediaFormatCollection<TFormat, TFormatCollection>
    {
        internal TFormat GetByPayloadType(string payloadType)
        {
            TFormat format = default(TFormat);
            // The lookup is keyed by the payload type as a decimal string; a missing key returns
            // null or default.
            lock (_PayloadTypeLookupLock)
            {
                if (_PayloadTypeLookup.TryGetValue(payloadType, out format))
                {
                    return format;
                }
            }
            return default(TFormat);
        }
        private Dictionary<string, TFormat> _PayloadTypeLookup = new Dictionary<string, TFormat>();
        private object _PayloadTypeLookupLock = new object();

        private void CachePayloadType(string payloadType, TFormat format)
        {
            lock (_PayloadTypeLookupLock)
            {
                _PayloadTypeLookup[payloadType] = format;
            }
        }

        private void UncachePayloadType(string payloadType)
        {
            lock (_PayloadTypeLookupLock)
            {
                _PayloadTypeLookup.Remove(payloadType);
            }
        }

        /// <summary>
        /// This lock only serialises equivalence and compatibility scans against each other, not
        /// against adds or removes.
        /// </summary>
        private object _EquivalenceLookup = new object();

        /// <summary>
        /// Determines if there is an equivalent media format in the collection.
        /// </summary>
        /// <param name="format">The format to compare.</param>
        /// <returns>Whether there is an equivalent media format in the collection.</returns>
        public bool HasEquivalent(TFormat format)
        {
            lock (_EquivalenceLookup)
            {
                foreach (TFormat item in Values)
                {
                    if (item.IsEquivalent(format))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Determines if there is a compatible media format in the collection.
        /// </summary>
        /// <param name="format">The format to compare.</param>
        /// <returns>Whether there is a compatible media format in the collection.</returns>
        public bool HasCompatible(TFormat format)
        {
            lock (_EquivalenceLookup)
            {
                foreach (TFormat item in Values)
                {
                    if (item.IsCompatible(format))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Gets the equivalent media format (or null if none is found).
        /// </summary>
        /// <param name="format">The format to compare.</param>
        /// <returns>The equivalent media format, or null if none is found.</returns>
        public TFormat GetEquivalent(TFormat format)
        {
            lock (_EquivalenceLookup)
            {
                foreach (TFormat item in Values)
                {
                    if (item.IsEquivalent(format))
                    {
                        return item;
                    }
                }
            }
            return default(TFormat);
        }

        /// <summary>
        /// Gets the compatible media format (or null if none is found).
        /// </summary>
        /// <param name="format">The format to compare.</param>
        /// <returns>The compatible media format, or null if none is found.</returns>
        public TFormat GetCompatible(TFormat format)
        {
            lock (_EquivalenceLookup)
            {
                foreach (TFormat item in Values)
                {
                    // Compatible order is reversed from equivalence order!
                    if (format.IsCompatible(item))
                    {
                        return item;
                    }
                }
            }
            return default(TFormat);
        }

        /// <summary>
        /// Gets the compatible media formats (or an empty array if none are found).
        /// </summary>
        /// <param name="format">The format to compare.</param>
        /// <returns>The compatible media formats, or an empty array if none are found.</returns>
        public TFormat[] GetCompatibles(TFormat format)
        {
            // Collects every compatible item in collection order; when nothing matches, the result
            // is an empty array, not null.
            TFormatCollection compatibleFormats = CreateCollection();
            lock (_EquivalenceLookup)
            {
                foreach (TFormat item in Values)
                {
                    // Compatible order is reversed from equivalence order!
                    if (format.IsCompatible(item))
                    {
                        compatibleFormats.Add(item);
                    }
                }
            }
            return compatibleFormats.Values;
        }

        /// <summary>
        /// Gets the equivalent media format (or null if none is found).
        /// </summary>
        /// <param name="format">The format to compare.</param>
        /// <param name="ignoreIsPacketized">Whether to ignore the IsPacketized property when making an equivalence determination.</param>
        /// <returns>The equivalent media format, or null if none is found.</returns>
        public TFormat GetEquivalent(TFormat format, bool ignoreIsPacketized)
        {
            lock (_EquivalenceLookup)
            {
                foreach (TFormat item in Values)
                {
                    if (item.IsEquivalent(format, ignoreIsPacketized))
                    {
                        return item;
                    }
                }
            }
            return default(TFormat);
        }

        //
        // Constructors
        //

        /// <summary>
        /// Initializes a new instance of the <see cref="T:VALMEBEX.IceLink.MediaFormatCollection`2"/> class.
        /// </summary>
        protected MediaFormatCollection()
            :
            base()
        {
            // Nothing needed here.
        }

        /// <summary>
        /// Performs actions after a value successfully gets added.
        /// </summary>
        /// <param name="value">The value added.</param>
        protected override void AddSuccess(TFormat value)
        {
            // Post.
            base.AddSuccess(value);

            // If the value was added and we have a registered payload type, cache it.
            if (value.RegisteredPayloadType >= 0)
            {
                CachePayloadType(value.RegisteredPayloadType.ToString(), value);
            }
        }

        /// <summary>
        /// Performs actions after a value successfully gets removed.
        /// </summary>
        /// <param name="value">The value removed.</param>
        protected override void RemoveSuccess(TFormat value)
        {
            // Post.
            base.RemoveSuccess(value);

            // If the value was removed and we have a registered payload type, uncache it.
            if (value.RegisteredPayloadType >= 0)
            {
                // Removal drops the cache key even if another format with the same payload type is
                // still in the collection.
                UncachePayloadType(value.RegisteredPayloadType.ToString());
            }
        }
    }
}
