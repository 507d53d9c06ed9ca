namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A temporary maximum media bitrate notification (TMMBN) control frame.
    /// </summary>
    public class TmmbnControlFrame : RtpControlFrame
    {
        /// <summary>
        /// The TMMBN feedback message type registered with the Internet Assigned Numbers Authority (IANA).
        /// </summary>
        public static int RegisteredFeedbackMessageType
        {
            get {
                return 4;
            }
        }

        /// <summary>
        /// The entry array.
        /// </summary>
        private TmmbnEntry[] _Entries;

        /// <summary>
        /// The first entry.
        /// </summary>
        public TmmbnEntry Entry
        {
            get {
                // Entries is never null, so this yields the first entry, or null when there are
                // none.
                return Utility.FirstOrDefault<TmmbnEntry>(Entries);
            }
            set {
                // Null clears all entries, while any other value replaces them with a one-entry
                // array.
                Entries = value == null ? null : new TmmbnEntry[] {value};
            }
        }

        /// <summary>
        /// The entries.
        /// </summary>
        public TmmbnEntry[] Entries
        {
            get {
                return _Entries ?? new TmmbnEntry[0];
            }
            set {
                if (value == null) {
                    value = new TmmbnEntry[0];
                }
                _Entries = value;
            }
        }

        /// <summary>
        /// Creates a new instance of a TMMBN control frame based on packet row data.
        /// </summary>
        /// <param name="buffer">The buffer with packet row data.</param>
        public TmmbnControlFrame(DataBuffer buffer)
            : base(RegisteredFeedbackMessageType, buffer)
        {

            // Integer division, so 20 bytes of feedback control information give 2 entries and the
            // last 4 bytes are ignored.
            var length = FeedbackControlInformation.Length / TmmbnEntry.FixedPayloadLength;
            // The getter returns the stored array itself, so the Entries[i] assignments below fill
            // it.
            Entries = new TmmbnEntry[length];
            // Entries are cut from the whole packet buffer, so reading starts after the fixed
            // header and the feedback payload header.
            var offset = MediaControlFrame.FixedHeaderLength + FeedbackControlFrame.FixedPayloadHeaderLength;

            for (var i = 0; i < length; ++i)
            {
                Entries[i] = new TmmbnEntry(buffer.Subset(offset, TmmbnEntry.FixedPayloadLength));
                offset += TmmbnEntry.FixedPayloadLength;
            }
        }

        /// <summary>
        /// Creates an instance of a <see cref="TmmbnControlFrame">TmmbnControlFrame</see>.
        /// </summary>
        /// <param name="maximumBitrate">The maximum total media bit rate that the media sender is willing to receive.</param>
        /// <param name="synchronizationSource">The SSRC of the associated media sender.</param>
        public TmmbnControlFrame(long maximumBitrate, long synchronizationSource)
            : this(new TmmbnEntry(maximumBitrate, synchronizationSource))
        {
        }

        /// <summary>
        /// Creates an instance of a <see cref="TmmbnControlFrame">TmmbnControlFrame</see>.
        /// </summary>
        /// <param name="entry">The TMMBN entry.</param>
        public TmmbnControlFrame(TmmbnEntry entry)
            : this(entry == null ? null : new TmmbnEntry[] {entry})
        {
        }

        /// <summary>
        /// Creates an instance of a <see cref="TmmbnControlFrame">TmmbnControlFrame</see>.
        /// </summary>
        /// <param name="entries">The TMMBN entries.</param>
        public TmmbnControlFrame(TmmbnEntry[] entries)
            : base(RegisteredFeedbackMessageType, VALMEBEX.IceLink.DataBuffer.Allocate(
                MediaControlFrame.FixedHeaderLength + FeedbackControlFrame.FixedPayloadHeaderLength + (entries.Length * TmmbnEntry.FixedPayloadLength)
            ))
        {

            // Each entry is rebuilt over its slot in FeedbackControlInformation, and the source
            // entry's bytes are written into it. Slots are sized by each entry's own buffer
            // length, but the allocation reserves FixedPayloadLength per entry, so entries are
            // expected to be exactly that long.
            Entries = new TmmbnEntry[entries.Length];
            var offset = 0;

            for (var i = 0; i < entries.Length; ++i)
            {
                var rowlength = entries[i].DataBuffer.Length;
                Entries[i] = new TmmbnEntry(FeedbackControlInformation.Subset(offset, rowlength));
                Entries[i].DataBuffer.Write(entries[i].DataBuffer, 0);
                offset += rowlength;
            }
        }

        /// <summary>
        /// Creates an instance of TMMBN control frame from a normalized maximum bitrate.
        /// </summary>
        /// <param name="normalizedMaximumBitrate">The maximum bitrate, normalized to a value between -1 and 65,535 kilobits per second.</param>
        /// <param name="synchronizationSource">The SSRC of the media sender.</param>
        /// <returns>A TMMBN control frame.</returns>
        public static TmmbnControlFrame Normalized(int normalizedMaximumBitrate, long synchronizationSource)
        {
            return new TmmbnControlFrame(TmmbnEntry.Normalized(normalizedMaximumBitrate, synchronizationSource));
        }

        /// <summary>
        /// Creates an instance of TMMBN control frame from a normalized maximum bitrate.
        /// </summary>
        /// <param name="normalizedMaximumBitrate">The maximum bitrate, normalized to a value between -1 and 65,535 kilobits per second.</param>
        /// <param name="synchronizationSource">The SSRC of the associated media sender.</param>
        /// <param name="packetSenderSynchronizationSource">The SSRC of the packet sender.</param>
        /// <returns>A TMMBN control frame.</returns>
        public static TmmbnControlFrame Normalized(int normalizedMaximumBitrate, long synchronizationSource, long packetSenderSynchronizationSource)
        {
            // The packet sender SSRC is set through the initializer after the frame is built.
            return new TmmbnControlFrame(TmmbnEntry.Normalized(normalizedMaximumBitrate, synchronizationSource)) { PacketSenderSynchronizationSource = packetSenderSynchronizationSource };
        }
    }
}
