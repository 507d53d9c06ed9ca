using System.Linq;
using System.Text;
using System.Collections.Generic;

namespace VALMEBEX.IceLink.WebRTC
{
    /// <summary>
    /// Track.
    /// </summary>
    public class MatroskaTrack : MatroskaElement
    {
        /// <summary>
        /// Initializes a new <see cref="MatroskaTrack" />
        /// instance.
        /// </summary>
        public MatroskaTrack()
            : base()
        {

        }

        /// <summary>
        /// Initializes a new <see cref="MatroskaTrack" />
        /// instance.
        /// </summary>
        /// <param name="bytes">The bytes with which to initialize the object.</param>
        public MatroskaTrack(byte[] bytes)
            : this()
        {
            // Only TrackEntry children are kept. If there are none, TrackEntries stays null.
            var trackEntries = new List<MatroskaTrackEntry>();

            var i = 0;
            while (i < bytes.Length)
            {
                var id = MatroskaElement.ReadId(bytes, i, out i);
                var value = MatroskaElement.ReadValue(bytes, i, out i);

                if (MatroskaElement.Compare(id, MatroskaTrackEntry.EbmlId))
                {
                    trackEntries.Add(new MatroskaTrackEntry(value));
                }
                else
                {
                    Log.Warn("Unrecognized ID in MatroskaTrack: " + BitAssistant.GetHexString(id));
                }
            }

            if (trackEntries.Count > 0)
            {
                TrackEntries = trackEntries.ToArray();
            }
        }

        /// <summary>
        /// An EBML ID.
        /// </summary>
        public static byte[] EbmlId
        {
            get
            {
                return new byte[] { 0x16, 0x54, 0xAE, 0x6B };
            }
        }

        /// <summary>
        /// The ID.
        /// </summary>
        public override byte[] Id
        {
            get
            {
                return MatroskaTrack.EbmlId;
            }
        }

        /// <summary>
        /// The track entries.
        /// </summary>
        public MatroskaTrackEntry[] TrackEntries
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the bytes for this instance.
        /// </summary>
        /// <returns>The bytes.</returns>
        protected override byte[] GetInnerBytes()
        {
            var bytes = new ByteOutputStream();

            // A track with null TrackEntries writes empty content.
            if (TrackEntries != null)
            {
                foreach (var trackEntry in TrackEntries)
                {
                    bytes.WriteBuffer(trackEntry.GetBytes());
                }
            }

            return bytes.ToArray();
        }

        /// <summary>
        /// Merges another track with this one.
        /// </summary>
        /// <param name="track">The track to merge.</param>
        public void Merge(MatroskaTrack track)
        {
            if (track != null)
            {
                var newTrackEntries = new List<MatroskaTrackEntry>();
                // A null TrackEntries on either track contributes no entries. Entries are appended
                // with their numbers and UIDs left as they are.
                if (TrackEntries != null)
                {
                    newTrackEntries.AddRange(TrackEntries);
                }
                if (track.TrackEntries != null)
                {
                    newTrackEntries.AddRange(track.TrackEntries);
                }
                TrackEntries = newTrackEntries.ToArray();
            }
        }
    }
}
