/*
 * Parses and rebuilds one track entry: the per-track number, UID, type, flags, cache sizes,
 * naming, codec and nested video, audio and content-encoding elements. The default constructor
 * gives each entry a random UID and the default flags, cache and language. The byte constructor
 * starts from those values and overwrites whichever children are present. GetInnerBytes always
 * writes number, UID, type and codec ID. It writes defaulted values only when they differ from
 * their defaults or WriteDefaultValues is set, and nullable ones only when set.
 * MatroskaSegment.Merge renumbers TrackNumber and replaces clashing TrackUid values on these
 * objects.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;

namespace VALMEBEX.IceLink.WebRTC
{
    /// <summary>
    /// Track entry.
    /// </summary>
    public class MatroskaTrackEntry : MatroskaElement
    {
        /// <summary>
        /// Child IDs for each field of the entry. The same array is used to match a child while
        /// parsing and to tag it when writing.
        /// </summary>
        private static byte[] TrackNumberId = new byte[] { 0xD7 };
        private static byte[] TrackUidId = new byte[] { 0x73, 0xC5 };
        private static byte[] TrackTypeId = new byte[] { 0x83 };
        private static byte[] FlagEnabledId = new byte[] { 0xB9 };
        private static byte[] FlagDefaultId = new byte[] { 0x88 };
        private static byte[] FlagForcedId = new byte[] { 0x55, 0xAA };
        private static byte[] FlagLacingId = new byte[] { 0x9C };
        private static byte[] MinCacheId = new byte[] { 0x6D, 0xE7 };
        private static byte[] MaxCacheId = new byte[] { 0x6D, 0xF8 };
        private static byte[] DefaultDurationId = new byte[] { 0x23, 0xE3, 0x83 };
        private static byte[] TrackTimecodeScaleId = new byte[] { 0x23, 0x31, 0x4F };
        private static byte[] NameId = new byte[] { 0x53, 0x6E };
        private static byte[] LanguageId = new byte[] { 0x22, 0xB5, 0x9C };
        private static byte[] CodecIdId = new byte[] { 0x86 };
        private static byte[] CodecPrivateId = new byte[] { 0x63, 0xA2 };
        private static byte[] CodecNameId = new byte[] { 0x25, 0x86, 0x88 };
        private static byte[] CodecDelayId = new byte[] { 0x56, 0xAA };
        private static byte[] SeekPreRollId = new byte[] { 0x56, 0xBB };
        private static byte[] AttachmentLinkId = new byte[] { 0x74, 0x46 };

        /// <summary>
        /// Initializes a new <see cref="MatroskaTrackEntry" />
        /// instance.
        /// </summary>
        public MatroskaTrackEntry()
        {
            // Each new entry draws a random UID, so a parsed entry keeps this random value only
            // when its bytes carry no UID child.
            TrackUid = LockedRandomizer.NextLong();
            // These defaults are the Default* properties that GetInnerBytes compares against, so a
            // value left at its default is not written back unless WriteDefaultValues is set.
            FlagEnabled = DefaultFlagEnabled;
            FlagDefault = DefaultFlagDefault;
            FlagForced = DefaultFlagForced;
            FlagLacing = DefaultFlagLacing;
            MinCache = DefaultMinCache;
            Language = DefaultLanguage;
        }

        /// <summary>
        /// Initializes a new <see cref="MatroskaTrackEntry" />
        /// instance.
        /// </summary>
        /// <param name="bytes">The bytes with which to initialize the object.</param>
        public MatroskaTrackEntry(byte[] bytes)
            : this()
        {
            // AttachmentLink may appear many times, so the values are gathered in a list and
            // copied into an array at the end. With none, AttachmentLinks stays null and nothing
            // is written for it.
            var attachmentLinks = new List<long>();

            var i = 0;
            while (i < bytes.Length)
            {
                // ReadId and ReadValue advance i past the child just read, so the loop visits each
                // child once and stops at the buffer's end.
                var id = MatroskaElement.ReadId(bytes, i, out i);
                var value = MatroskaElement.ReadValue(bytes, i, out i);

                // Single-valued children overwrite earlier ones, so when such a child repeats, the
                // last value wins.
                if (MatroskaElement.Compare(id, MatroskaTrackEntry.TrackNumberId))
                {
                    TrackNumber = MatroskaElement.ReadUnsignedInteger(value);
                }
                else if (MatroskaElement.Compare(id, MatroskaTrackEntry.TrackUidId))
                {
                    TrackUid = MatroskaElement.ReadUnsignedInteger(value);
                }
                else if (MatroskaElement.Compare(id, MatroskaTrackEntry.TrackTypeId))
                {
                    // The type is kept as a plain integer, with no check against the values in
                    // MatroskaTrackType.
                    TrackType = MatroskaElement.ReadUnsignedInteger(value);
                }
                else if (MatroskaElement.Compare(id, MatroskaTrackEntry.FlagEnabledId))
                {
                    FlagEnabled = MatroskaElement.ReadBool(value);
                }
                else if (MatroskaElement.Compare(id, MatroskaTrackEntry.FlagDefaultId))
                {
                    FlagDefault = MatroskaElement.ReadBool(value);
                }
                else if (MatroskaElement.Compare(id, MatroskaTrackEntry.FlagForcedId))
                {
                    FlagForced = MatroskaElement.ReadBool(value);
                }
                else if (MatroskaElement.Compare(id, MatroskaTrackEntry.FlagLacingId))
                {
                    FlagLacing = MatroskaElement.ReadBool(value);
                }
                else if (MatroskaElement.Compare(id, MatroskaTrackEntry.MinCacheId))
                {
                    MinCache = MatroskaElement.ReadUnsignedInteger(value);
                }
                else if (MatroskaElement.Compare(id, MatroskaTrackEntry.MaxCacheId))
                {
                    MaxCache = MatroskaElement.ReadUnsignedInteger(value);
                }
                else if (MatroskaElement.Compare(id, MatroskaTrackEntry.DefaultDurationId))
                {
                    // Optional numeric children fill nullable properties; if a child is absent,
                    // its property stays null and is skipped on write.
                    DefaultDuration = MatroskaElement.ReadUnsignedInteger(value);
                }
                else if (MatroskaElement.Compare(id, MatroskaTrackEntry.TrackTimecodeScaleId))
                {
                    // The track timecode scale is read as a float, unlike the segment's integer
                    // TimecodeScale, and is written back with WriteFloat.
                    TrackTimecodeScale = MatroskaElement.ReadFloat(value);
                }
                else if (MatroskaElement.Compare(id, MatroskaTrackEntry.NameId))
                {
                    Name = MatroskaElement.ReadUtf8(value);
                }
                else if (MatroskaElement.Compare(id, MatroskaTrackEntry.LanguageId))
                {
                    // Language and CodecId are read with ReadString and the name fields with
                    // ReadUtf8, matching the Write methods used in GetInnerBytes.
                    Language = MatroskaElement.ReadString(value);
                }
                else if (MatroskaElement.Compare(id, MatroskaTrackEntry.CodecIdId))
                {
                    CodecId = MatroskaElement.ReadString(value);
                }
                else if (MatroskaElement.Compare(id, MatroskaTrackEntry.CodecPrivateId))
                {
                    // CodecPrivate stores the value array itself, undecoded, and Write puts it
                    // back unchanged.
                    CodecPrivate = value;
                }
                else if (MatroskaElement.Compare(id, MatroskaTrackEntry.CodecNameId))
                {
                    CodecName = MatroskaElement.ReadUtf8(value);
                }
                else if (MatroskaElement.Compare(id, MatroskaTrackEntry.CodecDelayId))
                {
                    CodecDelay = MatroskaElement.ReadUnsignedInteger(value);
                }
                else if (MatroskaElement.Compare(id, MatroskaTrackEntry.SeekPreRollId))
                {
                    SeekPreRoll = MatroskaElement.ReadUnsignedInteger(value);
                }
                else if (MatroskaElement.Compare(id, MatroskaTrackEntry.AttachmentLinkId))
                {
                    attachmentLinks.Add(MatroskaElement.ReadUnsignedInteger(value));
                }
                else if (MatroskaElement.Compare(id, MatroskaVideo.EbmlId))
                {
                    // Nested video, audio and content-encoding elements are parsed by their own
                    // constructors from the child's value bytes. A second one of the same kind
                    // replaces the first.
                    Video = new MatroskaVideo(value);
                }
                else if (MatroskaElement.Compare(id, MatroskaAudio.EbmlId))
                {
                    Audio = new MatroskaAudio(value);
                }
                else if (MatroskaElement.Compare(id, MatroskaContentEncodings.EbmlId))
                {
                    ContentEncodings = new MatroskaContentEncodings(value);
                }
                else
                {
                    // Unknown children are logged and dropped. They are not kept, so they are lost
                    // when the entry is written back.
                    Log.Warn("Unrecognized ID in MatroskaTrackEntry: " + BitAssistant.GetHexString(id));
                }
            }

            if (attachmentLinks.Count > 0)
            {
                var attachments = new long[attachmentLinks.Count];
                for (var a = 0; a < attachmentLinks.Count; a++)
                {
                    attachments[a] = attachmentLinks[a];
                }
                AttachmentLinks = attachments;
            }
        }

        /// <summary>
        /// Gets the codec identifier for VP8.
        /// </summary>
        public static string Vp8CodecId
        {
            get
            {
                // Codec ID strings. GetInnerBytes writes CodecId as given, so assigning one of
                // these puts that exact text in the output.
                return "V_VP8";
            }
        }

        /// <summary>
        /// Gets the codec identifier for H264.
        /// </summary>
        public static string H264CodecId
        {
            get
            {
                return "V_MPEG4/ISO/AVC";
            }
        }

        /// <summary>
        /// Gets the codec identifier for Opus.
        /// </summary>
        public static string OpusCodecId
        {
            get
            {
                return "A_OPUS";
            }
        }

        /// <summary>
        /// Gets the codec identifier for PCM.
        /// </summary>
        public static string PcmCodecId
        {
            get
            {
                return "A_MS/ACM";
            }
        }

        /// <summary>
        /// Gets the PCM format tag for μ-law.
        /// </summary>
        public static int PcmuFormatTag
        {
            get
            {
                return 7;
            }
        }

        /// <summary>
        /// Gets the PCM format tag for A-law.
        /// </summary>
        public static int PcmaFormatTag
        {
            get
            {
                return 6;
            }
        }

        /// <summary>
        /// An EBML ID.
        /// </summary>
        public static byte[] EbmlId
        {
            get
            {
                // A new one-byte array is built on each call, so changing the result cannot alter
                // the ID that others see.
                return new byte[] { 0xAE };
            }
        }

        /// <summary>
        /// The ID.
        /// </summary>
        public override byte[] Id
        {
            get
            {
                return MatroskaTrackEntry.EbmlId;
            }
        }

        /// <summary>
        /// The track number.
        /// </summary>
        public Int64 TrackNumber
        {
            // Set from the buffer, or by MatroskaSegment.Merge, which renumbers entries from 1
            // upward. The default constructor leaves it at 0, and GetInnerBytes still writes that
            // value.
            get;
            set;
        }

        /// <summary>
        /// The track UID.
        /// </summary>
        public Int64 TrackUid
        {
            // Always written. MatroskaSegment.Merge replaces it with a new random value when an
            // earlier entry already uses it.
            get;
            set;
        }

        /// <summary>
        /// The track type.
        /// </summary>
        public Int64 TrackType
        {
            get;
            set;
        }

        /// <summary>
        /// True to enable the track.
        /// </summary>
        public Boolean FlagEnabled
        {
            get;
            set;
        }

        /// <summary>
        /// True if the track is the default.
        /// </summary>
        public Boolean FlagDefault
        {
            get;
            set;
        }

        /// <summary>
        /// True to force the track.
        /// </summary>
        public Boolean FlagForced
        {
            get;
            set;
        }

        /// <summary>
        /// True if the track uses lacing.
        /// </summary>
        public Boolean FlagLacing
        {
            get;
            set;
        }

        /// <summary>
        /// The minimum number of frames to cache.
        /// </summary>
        public Int64 MinCache
        {
            get;
            set;
        }

        /// <summary>
        /// The maximum number of frames to cache.
        /// </summary>
        public Int64? MaxCache
        {
            // A null value means the child was absent. GetInnerBytes writes nullable fields only
            // when they have a value.
            get;
            set;
        }

        /// <summary>
        /// The default duration.
        /// </summary>
        public Int64? DefaultDuration
        {
            get;
            set;
        }

        /// <summary>
        /// The track timecode scale.
        /// </summary>
        public Single? TrackTimecodeScale
        {
            get;
            set;
        }

        /// <summary>
        /// The track name.
        /// </summary>
        public String Name
        {
            get;
            set;
        }

        /// <summary>
        /// The track language.
        /// </summary>
        public String Language
        {
            // Starts as DefaultLanguage. If set to null, it is never written, even with
            // WriteDefaultValues.
            get;
            set;
        }

        /// <summary>
        /// The track codec identifier.
        /// </summary>
        public String CodecId
        {
            get;
            set;
        }

        /// <summary>
        /// The track codec private data.
        /// </summary>
        public Byte[] CodecPrivate
        {
            get;
            set;
        }

        /// <summary>
        /// The track codec name.
        /// </summary>
        public String CodecName
        {
            get;
            set;
        }

        /// <summary>
        /// The codec delay.
        /// </summary>
        public Int64? CodecDelay
        {
            get;
            set;
        }

        /// <summary>
        /// The track seek pre roll.
        /// </summary>
        public Int64? SeekPreRoll
        {
            get;
            set;
        }

        /// <summary>
        /// An array of attachment links.
        /// </summary>
        public long[] AttachmentLinks
        {
            // Null when the buffer had no attachment link child. Each element is written as a
            // separate child in array order.
            get;
            set;
        }

        /// <summary>
        /// The video properties.
        /// </summary>
        public MatroskaVideo Video
        {
            get;
            set;
        }

        /// <summary>
        /// The audio properties.
        /// </summary>
        public MatroskaAudio Audio
        {
            get;
            set;
        }

        /// <summary>
        /// The content encodings.
        /// </summary>
        public MatroskaContentEncodings ContentEncodings
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the default value for the FlagEnabled property.
        /// </summary>
        public static bool DefaultFlagEnabled
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Gets the default value for the FlagDefault property.
        /// </summary>
        public static bool DefaultFlagDefault
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Gets the default value for the FlagForced property.
        /// </summary>
        public static bool DefaultFlagForced
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets the default value for the FlagLacing property.
        /// </summary>
        public static bool DefaultFlagLacing
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Gets the default value for the MinCache property.
        /// </summary>
        public static long DefaultMinCache
        {
            get
            {
                return 0L;
            }
        }

        /// <summary>
        /// Gets the default value for the Language property.
        /// </summary>
        public static string DefaultLanguage
        {
            get
            {
                // The comparison with DefaultLanguage uses != on strings, which in C# compares
                // contents. A parsed language equal to this text is therefore left out on write
                // unless WriteDefaultValues is set.
                return "eng";
            }
        }

        /// <summary>
        /// Gets the bytes for this instance.
        /// </summary>
        /// <returns>The bytes.</returns>
        protected override byte[] GetInnerBytes()
        {
            // Without a codec ID the entry returns null instead of bytes, so nothing below runs
            // and no field of the entry is written.
            if (CodecId == null)
            {
                return null;
            }

            var bytes = new ByteOutputStream();

            // Number, UID and type are written every time, even when TrackNumber and TrackType are
            // still 0, as on a new entry.
            WriteUnsignedInteger(TrackNumber, MatroskaTrackEntry.TrackNumberId, bytes);
            WriteUnsignedInteger(TrackUid, MatroskaTrackEntry.TrackUidId, bytes);
            WriteUnsignedInteger(TrackType, MatroskaTrackEntry.TrackTypeId, bytes);

            // Each defaulted field is written when WriteDefaultValues is set or when it differs
            // from its default. Example: with WriteDefaultValues off, a false FlagForced is left
            // out and a true FlagForced is written.
            if (WriteDefaultValues || FlagEnabled != DefaultFlagEnabled)
            {
                WriteBool(FlagEnabled, MatroskaTrackEntry.FlagEnabledId, bytes);
            }
            if (WriteDefaultValues || FlagDefault != DefaultFlagDefault)
            {
                WriteBool(FlagDefault, MatroskaTrackEntry.FlagDefaultId, bytes);
            }
            if (WriteDefaultValues || FlagForced != DefaultFlagForced)
            {
                WriteBool(FlagForced, MatroskaTrackEntry.FlagForcedId, bytes);
            }
            if (WriteDefaultValues || FlagLacing != DefaultFlagLacing)
            {
                WriteBool(FlagLacing, MatroskaTrackEntry.FlagLacingId, bytes);
            }
            // MinCache follows the same rule: 0 is omitted unless WriteDefaultValues is set, and
            // any other value is written.
            if (WriteDefaultValues || MinCache != DefaultMinCache)
            {
                WriteUnsignedInteger(MinCache, MatroskaTrackEntry.MinCacheId, bytes);
            }
            if (MaxCache != null)
            {
                WriteUnsignedInteger(MaxCache.Value, MatroskaTrackEntry.MaxCacheId, bytes);
            }
            if (DefaultDuration != null)
            {
                WriteUnsignedInteger(DefaultDuration.Value, MatroskaTrackEntry.DefaultDurationId, bytes);
            }
            if (TrackTimecodeScale != null)
            {
                WriteFloat(TrackTimecodeScale.Value, MatroskaTrackEntry.TrackTimecodeScaleId, bytes);
            }
            if (Name != null)
            {
                WriteUtf8(Name, MatroskaTrackEntry.NameId, bytes);
            }
            // The outer test alone would pass for a null language, so the inner check keeps null
            // from being written.
            if (WriteDefaultValues || Language != DefaultLanguage)
            {
                if (Language != null)
                {
                    WriteString(Language, MatroskaTrackEntry.LanguageId, bytes);
                }
            }
            // CodecId was checked for null at the top, so it is written here without a further
            // check.
            WriteString(CodecId, MatroskaTrackEntry.CodecIdId, bytes);

            if (CodecPrivate != null)
            {
                Write(CodecPrivate, MatroskaTrackEntry.CodecPrivateId, bytes);
            }

            if (CodecName != null)
            {
                WriteUtf8(CodecName, MatroskaTrackEntry.CodecNameId, bytes);
            }
            if (CodecDelay != null)
            {
                WriteUnsignedInteger(CodecDelay.Value, MatroskaTrackEntry.CodecDelayId, bytes);
            }
            if (SeekPreRoll != null)
            {
                WriteUnsignedInteger(SeekPreRoll.Value, MatroskaTrackEntry.SeekPreRollId, bytes);
            }
            // Each attachment link is written as its own child, in array order, mirroring how the
            // constructor collects repeated children.
            if (AttachmentLinks != null)
            {
                foreach (var attachmentLink in AttachmentLinks)
                {
                    WriteUnsignedInteger(attachmentLink, MatroskaTrackEntry.AttachmentLinkId, bytes);
                }
            }
            // Nested elements are written last, as full elements produced by their own GetBytes:
            // video, then audio, then content encodings.
            if (Video != null)
            {
                bytes.WriteBuffer(Video.GetBytes());
            }
            if (Audio != null)
            {
                bytes.WriteBuffer(Audio.GetBytes());
            }
            if (ContentEncodings != null)
            {
                bytes.WriteBuffer(ContentEncodings.GetBytes());
            }

            return bytes.ToArray();
        }
    }
}
