namespace VALMEBEX.IceLink.Reliable
{
    /// <summary>
    /// Ordered and unordered forms alternate, so odd values are ordered and even values are
    /// unordered.
    /// </summary>
    internal enum ReliableChannelType
    {
        /// <summary>
        /// Full-reliable and ordered delivery.
        /// </summary>
        DataChannelReliable = 1,

        /// <summary>
        /// Full-reliable and unordered.
        /// </summary>
        DataChannelReliableUnordered = 2,

        /// <summary>
        /// Partial-reliable with specified number of retransmissions.
        /// </summary>
        DataChannelPartialReliableREXMIT = 3,

        /// <summary>
        /// Partial-reliable with specified number of retransmissions and unordered delivery.
        /// </summary>
        DataChannelPartialReliableREXMITUnordered = 4,

        /// <summary>
        /// Partial-reliable for a specified amount of time.
        /// </summary>
        DataChannelPartialReliableTimed = 5,

        /// <summary>
        /// Partial-reliable for a specified amount of time, but unordered.
        /// </summary>
        DataChannelPartialReliableTimedUnordered = 6
    }
}
