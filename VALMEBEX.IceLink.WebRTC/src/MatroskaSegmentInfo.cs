 /*
  * Parses and rebuilds the segment info element, which holds scalar fields: the segment's UIDs,
  * filenames, timecode scale, duration, title, application names and date. The byte constructor
  * fills properties from child elements matched by ID. GetInnerBytes writes back only the
  * properties that are set, or that differ from a default. Merge copies nothing; it only checks
  * that two infos use the same timecode scale and throws if they do not.
  */
 using System;
using System.Linq;

namespace VALMEBEX.IceLink.WebRTC
{
    /// <summary>
    /// Segment info.
    /// </summary>
    public class MatroskaSegmentInfo : MatroskaElement
    {
        /// <summary>
        /// Child IDs matched while parsing and written in GetInnerBytes. Each ID pairs one property
        /// with the Read and Write methods used for it.
        /// </summary>
        private static byte[] SegmentUidId = new byte[] { 0x73, 0xA4 };
        private static byte[] SegmentFilenameId = new byte[] { 0x73, 0x84 };
        private static byte[] PrevUidId = new byte[] { 0x3C, 0xB9, 0x23 };
        private static byte[] PrevFilenameId = new byte[] { 0x3C, 0x83, 0xAB };
        private static byte[] NextUidId = new byte[] { 0x3E, 0xB9, 0x23 };
        private static byte[] NextFilenameId = new byte[] { 0x3E, 0x83, 0xBB };
        private static byte[] TimecodeScaleId = new byte[] { 0x2A, 0xD7, 0xB1 };
        private static byte[] DurationId = new byte[] { 0x44, 0x89 };
        private static byte[] TitleId = new byte[] { 0x7B, 0xA9 };
        private static byte[] MuxingAppId = new byte[] { 0x4D, 0x80 };
        private static byte[] WritingAppId = new byte[] { 0x57, 0x41 };
        private static byte[] DateUtcId = new byte[] { 0x44, 0x61 };

        /// <summary>
        /// Initializes a new <see cref="MatroskaSegmentInfo" />
        /// instance.
        /// </summary>
        public MatroskaSegmentInfo()
        {
            // TimecodeScale starts at its default, so a new instance, or a buffer without that
            // child, still has a value. GetInnerBytes omits the value again when it equals the
            // default, so it survives a round trip.
            TimecodeScale = DefaultTimecodeScale;
        }

        /// <summary>
        /// Initializes a new <see cref="MatroskaSegmentInfo" />
        /// instance.
        /// </summary>
        /// <param name="bytes">The bytes with which to initialize the object.</param>
        public MatroskaSegmentInfo(byte[] bytes)
            : this()
        {
            // Each pass reads one child's ID and value. ReadId and ReadValue hand back the next
            // position through i, and the loop ends once i reaches the buffer's length.
            var i = 0;
            while (i < bytes.Length)
            {
                var id = MatroskaElement.ReadId(bytes, i, out i);
                var value = MatroskaElement.ReadValue(bytes, i, out i);

                // A child that appears twice overwrites the earlier value, so the last one wins.
                if (MatroskaElement.Compare(id, MatroskaSegmentInfo.SegmentUidId))
                {
                    // The three UIDs become nullable values; a UID that is never read stays null
                    // and is not written back.
                    SegmentUid = MatroskaElement.ReadGuid(value);
                }
                else if (MatroskaElement.Compare(id, MatroskaSegmentInfo.SegmentFilenameId))
                {
                    SegmentFilename = MatroskaElement.ReadUtf8(value);
                }
                else if (MatroskaElement.Compare(id, MatroskaSegmentInfo.PrevUidId))
                {
                    PrevUid = MatroskaElement.ReadGuid(value);
                }
                else if (MatroskaElement.Compare(id, MatroskaSegmentInfo.PrevFilenameId))
                {
                    PrevFilename = MatroskaElement.ReadUtf8(value);
                }
                else if (MatroskaElement.Compare(id, MatroskaSegmentInfo.NextUidId))
                {
                    NextUid = MatroskaElement.ReadGuid(value);
                }
                else if (MatroskaElement.Compare(id, MatroskaSegmentInfo.NextFilenameId))
                {
                    NextFilename = MatroskaElement.ReadUtf8(value);
                }
                else if (MatroskaElement.Compare(id, MatroskaSegmentInfo.TimecodeScaleId))
                {
                    // Reading this child replaces the default set by the constructor.
                    TimecodeScale = MatroskaElement.ReadUnsignedInteger(value);
                }
                else if (MatroskaElement.Compare(id, MatroskaSegmentInfo.DurationId))
                {
                    Duration = MatroskaElement.ReadFloat(value);
                }
                else if (MatroskaElement.Compare(id, MatroskaSegmentInfo.TitleId))
                {
                    Title = MatroskaElement.ReadUtf8(value);
                }
                else if (MatroskaElement.Compare(id, MatroskaSegmentInfo.MuxingAppId))
                {
                    // MuxingApp is read with ReadString, while the other text fields use ReadUtf8.
                    // GetInnerBytes writes it back with the matching WriteString.
                    MuxingApp = MatroskaElement.ReadString(value);
                }
                else if (MatroskaElement.Compare(id, MatroskaSegmentInfo.WritingAppId))
                {
                    WritingApp = MatroskaElement.ReadUtf8(value);
                }
                else if (MatroskaElement.Compare(id, MatroskaSegmentInfo.DateUtcId))
                {
                    DateUtc = MatroskaElement.ReadDate(value);
                }
                else
                {
                    // Unknown children are logged and skipped. They are not kept, so they are
                    // missing when the info is written back.
                    Log.Warn("Unrecognized ID in MatroskaSegmentInfo: " + BitAssistant.GetHexString(id));
                }
            }
        }

        /// <summary>
        /// An EBML ID.
        /// </summary>
        public static byte[] EbmlId
        {
            get
            {
                return new byte[] { 0x15, 0x49, 0xA9, 0x66 };
            }
        }

        /// <summary>
        /// The ID.
        /// </summary>
        public override byte[] Id
        {
            get
            {
                return MatroskaSegmentInfo.EbmlId;
            }
        }

        /// <summary>
        /// The segment UID.
        /// </summary>
        public Guid? SegmentUid
        {
            get;
            set;
        }

        /// <summary>
        /// The segment filename.
        /// </summary>
        public String SegmentFilename
        {
            get;
            set;
        }

        /// <summary>
        /// The previous UID.
        /// </summary>
        public Guid? PrevUid
        {
            get;
            set;
        }

        /// <summary>
        /// The previous filename.
        /// </summary>
        public String PrevFilename
        {
            get;
            set;
        }

        /// <summary>
        /// The next UID.
        /// </summary>
        public Guid? NextUid
        {
            get;
            set;
        }

        /// <summary>
        /// The next filename.
        /// </summary>
        public String NextFilename
        {
            get;
            set;
        }

        /// <summary>
        /// The timecode scale.
        /// </summary>
        public Int64 TimecodeScale
        {
            get;
            set;
        }

        /// <summary>
        /// The duration.
        /// </summary>
        public float? Duration
        {
            get;
            set;
        }

        /// <summary>
        /// The title.
        /// </summary>
        public String Title
        {
            get;
            set;
        }

        /// <summary>
        /// The muxing application.
        /// </summary>
        public String MuxingApp
        {
            get;
            set;
        }

        /// <summary>
        /// The writing application.
        /// </summary>
        public String WritingApp
        {
            get;
            set;
        }

        /// <summary>
        /// The date (UTC).
        /// </summary>
        public DateTime? DateUtc
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the default timecode scale.
        /// </summary>
        public static Int64 DefaultTimecodeScale
        {
            get
            {
                // The value the constructor assigns, and the value GetInnerBytes compares against
                // when deciding whether to write TimecodeScale.
                return 1000000L;
            }
        }

        /// <summary>
        /// Gets the bytes for this instance.
        /// </summary>
        /// <returns>The bytes.</returns>
        protected override byte[] GetInnerBytes()
        {
            // Nullable and reference properties are written only when set. They come out in the
            // fixed order of the checks below, not in the order they were read.
            var bytes = new ByteOutputStream();

            if (SegmentUid != null)
            {
                WriteGuid(SegmentUid.Value, MatroskaSegmentInfo.SegmentUidId, bytes);
            }
            if (SegmentFilename != null)
            {
                WriteUtf8(SegmentFilename, MatroskaSegmentInfo.SegmentFilenameId, bytes);
            }
            if (PrevUid != null)
            {
                WriteGuid(PrevUid.Value, MatroskaSegmentInfo.PrevUidId, bytes);
            }
            if (PrevFilename != null)
            {
                WriteUtf8(PrevFilename, MatroskaSegmentInfo.PrevFilenameId, bytes);
            }
            if (NextUid != null)
            {
                WriteGuid(NextUid.Value, MatroskaSegmentInfo.NextUidId, bytes);
            }
            if (NextFilename != null)
            {
                WriteUtf8(NextFilename, MatroskaSegmentInfo.NextFilenameId, bytes);
            }
            // TimecodeScale is not nullable, so it is written when WriteDefaultValues is on or
            // when its value differs from DefaultTimecodeScale. When it is left out, parsing the
            // bytes again falls back on the same default through the constructor.
            if (WriteDefaultValues || TimecodeScale != DefaultTimecodeScale)
            {
                WriteUnsignedInteger(TimecodeScale, MatroskaSegmentInfo.TimecodeScaleId, bytes);
            }
            if (Duration != null)
            {
                // Duration is a single-precision float and is written with WriteFloat, matching
                // ReadFloat in the constructor.
                WriteFloat(Duration.Value, MatroskaSegmentInfo.DurationId, bytes);
            }
            if (Title != null)
            {
                WriteUtf8(Title, MatroskaSegmentInfo.TitleId, bytes);
            }
            if (MuxingApp != null)
            {
                WriteString(MuxingApp, MatroskaSegmentInfo.MuxingAppId, bytes);
            }
            if (WritingApp != null)
            {
                WriteUtf8(WritingApp, MatroskaSegmentInfo.WritingAppId, bytes);
            }
            if (DateUtc != null)
            {
                WriteDate(DateUtc.Value, MatroskaSegmentInfo.DateUtcId, bytes);
            }

            return bytes.ToArray();
        }

        /// <summary>
        /// Merges another segment info with this one.
        /// </summary>
        /// <param name="segmentInfo">The segment info to merge.</param>
        public void Merge(MatroskaSegmentInfo segmentInfo)
        {
            // A null info passes. Nothing is copied from the other info: its UIDs, title, duration
            // and other fields are ignored. The only effect is an exception on a timecode scale
            // mismatch. Example: 1000000 here against 500000 there throws, while equal scales
            // return with no change.
            if (segmentInfo != null)
            {
                if (segmentInfo.TimecodeScale != TimecodeScale)
                {
                    throw new Exception("Could not merge segment infos. Timecode scales do not match.");
                }
            }
        }
    }
}
