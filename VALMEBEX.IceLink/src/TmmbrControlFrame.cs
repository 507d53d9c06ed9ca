using System.Linq;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A temporary maximum media stream bitrate request (TMMBR) control frame.
    /// </summary>
    public class TmmbrControlFrame : RtpControlFrame //RTPFB <https://tools.ietf.org/html/rfc4585#section-6.2>
    {
        /// <summary>
        /// Gets the feedback message type that represents a TMMBR control frame.
        /// </summary>
        public static int RegisteredFeedbackMessageType
        { get { return 3; } }

        private TmmbrEntry[] _Entries;
        /// <summary>
        /// Gets or sets the single entry that makes up this frame. Only one of <see cref="Entry" /> or <see cref="Entries" /> should be accounted for.
        /// </summary>
        public TmmbrEntry Entry
        {
            // Returns null when there are no entries, because Entries never yields null and
            // FirstOrDefault of an empty array is null.
            get { return Entries.FirstOrDefault(); }
            // Assigning null clears the frame; Entries then stores an empty array rather than
            // null.
            set { Entries = (value == null) ? null : new TmmbrEntry[] { value }; }
        }
        /// <summary>
        /// Gets or sets the entries that make up this frame. Only one of <see cref="Entry" /> or <see cref="Entries" /> should be accounted for.
        /// </summary>
        public TmmbrEntry[] Entries
        {
            // Never returns null, so callers can index or enumerate without a null check.
            get { return _Entries ?? new TmmbrEntry[] { }; }
            set { if (value == null) { value = new TmmbrEntry[] { }; } _Entries = value; }
        }

        /// <summary>
        /// Creates a new instance of the <see cref="TmmbrControlFrame" /> class from a binary buffer.
        /// </summary>
        /// <param name="buffer">The binary buffer.</param>
        public TmmbrControlFrame(DataBuffer buffer)
            : base(RegisteredFeedbackMessageType, buffer)
        {
            // Integer division: trailing bytes shorter than a whole entry are ignored, and an
            // empty control information block gives zero entries.
            var entriesLength = FeedbackControlInformation.Length / TmmbrEntry.FixedPayloadLength;
            Entries = new TmmbrEntry[entriesLength];
            // Entries start after the common header and the feedback payload header, which hold
            // the packet sender and media source identifiers.
            var index = FixedHeaderLength + FeedbackControlFrame.FixedPayloadHeaderLength;
            for (var i = 0; i < entriesLength; i++)
            {
                // Each entry wraps a subset of the received buffer instead of copying it.
                Entries[i] = new TmmbrEntry(buffer.Subset(index, TmmbrEntry.FixedPayloadLength));
                index += TmmbrEntry.FixedPayloadLength;
            }
        }

        /// <summary>
        /// Creates a new instance of the <see cref="TmmbrControlFrame" /> class from a maximum bitrate and the sender synchronization source.
        /// </summary>
        /// <param name="maximumBitrate">The maximum bitrate (in bits per second).</param>
        /// <param name="synchronizationSource">The sender synchronization source.</param>
        public TmmbrControlFrame(long maximumBitrate, long synchronizationSource)
            : this(new TmmbrEntry(maximumBitrate, synchronizationSource))
        { }

        /// <summary>
        /// Creates a new instance of the <see cref="TmmbrControlFrame" /> class from an entry.
        /// </summary>
        /// <param name="entry">The entry.</param>
        public TmmbrControlFrame(TmmbrEntry entry)
            : this(entry == null ? null : new TmmbrEntry[] { entry })
        { }

        /// <summary>
        /// Creates a new instance of the <see cref="TmmbrControlFrame" /> class from a set of entries.
        /// </summary>
        /// <param name="entries">The entries.</param>
        public TmmbrControlFrame(TmmbrEntry[] entries)
            : base(RegisteredFeedbackMessageType, DataBuffer.Allocate(FixedHeaderLength + FeedbackControlFrame.FixedPayloadHeaderLength + (entries.Length * TmmbrEntry.FixedPayloadLength)))
        {
            Entries = new TmmbrEntry[entries.Length];
            var offset = 0;
            for (var i = 0; i < entries.Length; i++)
            {
                var length = entries[i].DataBuffer.Length;
                // Each new entry views its slice of this frame's buffer, so writing into it fills
                // the frame's payload in place.
                Entries[i] = new TmmbrEntry(FeedbackControlInformation.Subset(offset, length));
                Entries[i].DataBuffer.Write(entries[i].DataBuffer, 0);
                // The offset grows by each source entry's actual length, so entries longer than
                // the fixed size would shift later slots.
                offset += length;
            }
        }

        /// <summary>
        /// Instantiates a new TMMBR control frame from a normalized maximum bitrate and synchronization source.
        /// </summary>
        /// <param name="normalizedMaximumBitrate">The normalized maximum bitrate.</param>
        /// <param name="synchronizationSource">The sender synchronization source.</param>
        /// <returns>The new control frame.</returns>
        public static TmmbrControlFrame Normalized(int normalizedMaximumBitrate, long synchronizationSource)
        {
            return new TmmbrControlFrame(TmmbrEntry.Normalized(normalizedMaximumBitrate, synchronizationSource));
        }

        /// <summary>
        /// Instantiates a new TMMBR control frame from a normalized maximum bitrate and synchronization source.
        /// </summary>
        /// <param name="normalizedMaximumBitrate">The normalized maximum bitrate.</param>
        /// <param name="synchronizationSource">The sender synchronization source.</param>
        /// <param name="packetSenderSynchronizationSource">The packet sender synchronization source.</param>
        /// <returns>The new control frame.</returns>
        public static TmmbrControlFrame Normalized(int normalizedMaximumBitrate, long synchronizationSource, long packetSenderSynchronizationSource)
        {
            // The packet sender identifier is set after construction because the entry
            // constructors only carry the media source and bitrate.
            var frame = new TmmbrControlFrame(TmmbrEntry.Normalized(normalizedMaximumBitrate, synchronizationSource));
            frame.PacketSenderSynchronizationSource = packetSenderSynchronizationSource;
            return frame;
        }
    }
}
