/*
 * Records a stream of encoded H.264 or VP8 frames as a single-track Matroska file. Open chooses an
 * unused file name, writes the EBML header and a segment with an 8-byte size field, and starts an
 * in-memory cluster. Each Write drops frames until the first key frame arrives. It then turns each
 * frame into a simple block whose millisecond timecode is relative to the current cluster,
 * starting a new cluster once a frame is more than 30 seconds past the current cluster's start.
 * Clusters reach the file only when they are flushed. Close waits for any write in progress,
 * flushes the last cluster and overwrites the segment size field with the final total. Open must
 * run before Write or Close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VALMEBEX.IceLink.WebRTC
{
    /// <summary>
    /// A Matroska video recorder.
    /// </summary>
    public class MatroskaVideoRecorder
    {
        private string _Path;
        private string _OpenedPath;
        private string _EncodingName;
        private int _ClockRate;
        private bool _IsH264;
        private bool _IsVp8;
        private File File;
        private FileStream FileStream;
        /// <summary>
        /// -1 marks that no frame has been timed yet. Otherwise the value is in clock-rate units.
        /// </summary>
        private long PresentationTimestamp;
        /// <summary>
        /// Wall-clock milliseconds at the previous self-timed frame, used to measure the gap to the
        /// next one.
        /// </summary>
        private long LastTimestamp;
        private int FrameCount;
        private int Width;
        private int Height;
        /// <summary>
        /// These volatile flags let Close, on one thread, coordinate with a Write running on
        /// another.
        /// </summary>
        private volatile bool KeyFrameWritten;
        private const int TicksPerMillisecond = 10000;
        private volatile bool Writing;
        private volatile bool Closing;
        private string _Suffix = String.Empty;
        /// <summary>
        /// Running byte count of the segment: it starts from the serialized segment's Size and
        /// grows by the length of each flushed cluster.
        /// </summary>
        private int SegmentSize;
        /// <summary>
        /// File offset of the segment's size field, which UpdateHeader overwrites at the end.
        /// </summary>
        private int SegmentSizeOffset;
        /// <summary>
        /// Measured in milliseconds, the unit WriteFrame uses for block timecodes.
        /// </summary>
        private int ClusterInterval = 30000; //30 secs
        private MatroskaCluster CurrentCluster;
        private List<MatroskaSimpleBlock> CurrentClusterBlocks;

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="encodingName">The encoding name.</param>
        public MatroskaVideoRecorder(string path, string encodingName)
            : this(path, encodingName, 90000)
        {
        }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="encodingName">The encoding name.</param>
        /// <param name="clockRate">The clock rate.</param>
        public MatroskaVideoRecorder(string path, string encodingName, int clockRate)
        {
            // The codec match ignores case; any name other than H.264 or VP8 throws before any
            // state is set.
            var encodingNameLower = encodingName.ToLower();
            if (encodingNameLower == VideoStream.H264EncodingName.ToLower())
            {
                _IsH264 = true;
            }
            else if (encodingNameLower == VideoStream.Vp8EncodingName.ToLower())
            {
                _IsVp8 = true;
            }
            else
            {
                throw new Exception("Matroska video recorder does not currently support the '" + encodingName + "' codec.");
            }

            _Path = path;
            _EncodingName = encodingName;
            _ClockRate = clockRate;
        }

        /// <summary>
        /// The path.
        /// </summary>
        public string Path
        {
            get
            {
                return _Path;
            }
        }

        /// <summary>
        /// The opened path.
        /// </summary>
        public string OpenedPath
        {
            get
            {
                return _OpenedPath;
            }
        }

        /// <summary>
        /// The encoding name.
        /// </summary>
        public string EncodingName
        {
            get
            {
                return _EncodingName;
            }
        }

        /// <summary>
        /// The clock rate.
        /// </summary>
        public int ClockRate
        {
            get
            {
                return _ClockRate;
            }
        }

        /// <summary>
        /// The index suffix (if any).
        /// </summary>
        public string Suffix
        {
            get
            {
                return _Suffix;
            }
        }

        /// <summary>
        /// Opens the recorder for recording.
        /// </summary>
        /// <returns>The opened path.</returns>
        public string Open()
        {
            var openedPath = Path;

            File = new File(openedPath);
            var index = 1;
            var suffix = String.Empty;
            // Appends -1, -2 and so on before the extension until the name is unused; for example,
            // a.mkv becomes a-1.mkv. A path with no '.' gets the suffix appended at the end.
            while (File.Exists())
            {
                // Prefix and extension always come from the original Path, so suffixes do not pile
                // up: a.mkv is tried as a-1.mkv, then a-2.mkv, not a-1-2.mkv.
                var dot = Path.LastIndexOf(".");
                var extension = dot < 0 ? String.Empty : Path.Substring(dot);
                var prefix = Path.Substring(0, Path.Length - extension.Length);
                suffix = "-" + index;
                openedPath = prefix + suffix + extension;
                File = new File(openedPath);
                _OpenedPath = openedPath;
                index++;
            }
            _OpenedPath = openedPath;
            _Suffix = suffix;

            File.Open(FileAccess.Write);
            FileStream = new FileStream(File);
            FileStream.LittleEndian = true;

            // These resets make each Open start a fresh recording: the first accepted frame gets
            // timestamp 0 and must be a key frame.
            PresentationTimestamp = -1;
            LastTimestamp = 0;
            FrameCount = 0;
            Width = 0;
            Height = 0;
            KeyFrameWritten = false;
            Closing = false;

            // The header must be written before any cluster, because SegmentSizeOffset and
            // SegmentSize are set there.
            WriteHeader();

            return openedPath;
        }

        /// <summary>
        /// Closes the recorder.
        /// </summary>
        public void Close()
        {
            // Closing is set before waiting so new writes are refused. The loop then sleeps in 1
            // ms steps until a write already in progress clears Writing.
            Closing = true;
            while (Writing)
            {
                ManagedThread.Sleep(1);
            }
            // UpdateHeader flushes the last cluster and patches the segment size, and it must do
            // so while the file is still open.
            UpdateHeader();
            if (File != null)
            {
                File.Close();
                File = null;
            }
        }

        /// <summary>
        /// Writes a frame.
        /// </summary>
        /// <param name="encodedFrame">The encoded frame.</param>
        /// <param name="width">The width.</param>
        /// <param name="height">The height.</param>
        /// <returns>True if written.</returns>
        public bool Write(byte[] encodedFrame, int width, int height)
        {
            // -1 asks WriteFrame to time the frame from the wall clock.
            return Write(encodedFrame, width, height, -1);
        }

        /// <summary>
        /// Writes a frame.
        /// </summary>
        /// <param name="encodedFrame">The encoded frame.</param>
        /// <param name="width">The width.</param>
        /// <param name="height">The height.</param>
        /// <param name="presentationTimestamp">The presentation timestamp.</param>
        /// <returns>True if written.</returns>
        public bool Write(byte[] encodedFrame, int width, int height, long presentationTimestamp)
        {
            // A null frame returns false and leaves the stored width and height unchanged.
            if (encodedFrame != null)
            {
                Width = width;
                Height = height;
                return PerformWrite(encodedFrame, presentationTimestamp);
            }
            return false;
        }

        private bool PerformWrite(byte[] encodedFrame, long presentationTimestamp)
        {
            // Until a key frame is seen, every frame is refused, so the file's first block is a
            // key frame. The flag is reset only by Open.
            if (!KeyFrameWritten)
            {
                if (_IsH264)
                {
                    if (H264Padep.IsKeyFrame(encodedFrame))
                    {
                        KeyFrameWritten = true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else if (_IsVp8)
                {
                    if (Vp8Padep.IsKeyFrame(encodedFrame))
                    {
                        KeyFrameWritten = true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }

            // A frame with zero or negative width or height is not written. FrameCount increases
            // only when a frame is actually added.
            if (Width > 0 && Height > 0 && !Closing)
            {
                Writing = true;
                try
                {
                    // Closing is checked again after Writing is set. A Close that started between
                    // the first check and this point either sees Writing and waits, or is seen
                    // here, in which case the frame is refused.
                    if (!Closing)
                    {
                        WriteFrame(encodedFrame, presentationTimestamp);

                        // Increment the count.
                        FrameCount++;
                        return true;
                    }
                }
                finally
                {
                    Writing = false;
                }
            }
            return false;
        }

        private void WriteHeader()
        {
            // create ebml
            var ebml = new MatroskaEbml();
            // Forcing defaults makes every header field appear in the file, including version 1
            // values and the "matroska" document type.
            ebml.WriteDefaultValues = true;
            ebml.DocTypeVersion = 4;
            ebml.DocTypeReadVersion = 2;
            var ebmlBytes = ebml.GetBytes();

            // write ebml
            File.Write(ebmlBytes, 0, ebmlBytes.Length);

            var codecId = String.Empty;
            if (_IsH264)
            {
                codecId = MatroskaTrackEntry.H264CodecId;
            }
            else if (_IsVp8)
            {
                codecId = MatroskaTrackEntry.Vp8CodecId;
            }

            // create track
            var trackEntry = new MatroskaTrackEntry();
            trackEntry.TrackNumber = 1;
            trackEntry.TrackType = MatroskaTrackType.Video;
            trackEntry.CodecId = codecId;
            trackEntry.FlagLacing = false;
            var track = new MatroskaTrack();
            track.TrackEntries = new MatroskaTrackEntry[] { trackEntry };

            // create segment
            var segment = new MatroskaSegment();
            // A fixed 8-byte size field lets UpdateHeader overwrite it in place with the final
            // size, without shifting the clusters that follow.
            segment.SizeLength = 8; // 8-byte position for SizeValue field
            segment.SegmentInfo = new MatroskaSegmentInfo();
            segment.Tracks = new MatroskaTrack[] { track };
            var segmentBytes = segment.GetBytes();

            // write segment
            File.Write(segmentBytes, 0, segmentBytes.Length);
            // SegmentSize starts from the segment's Size as serialized here; FlushCluster adds
            // each cluster's length to it.
            SegmentSize = segment.Size;
            // The size field begins right after the EBML header bytes and the segment ID. For
            // example, a 40-byte header and a 4-byte ID put it at offset 44.
            SegmentSizeOffset = (ebmlBytes.Length + segment.Id.Length);

            // create first cluster
            CurrentCluster = new MatroskaCluster();
            // The first cluster starts at timecode 0 and is held in memory until the first flush.
            CurrentCluster.Timecode = 0;
            CurrentClusterBlocks = new List<MatroskaSimpleBlock>();
        }

        private void WriteFrame(byte[] encodedFrame, long presentationTimestamp)
        {
            // Figure out the presentation timestamp.
            if (presentationTimestamp == -1)
            {
                // DateTime ticks are 100 ns each, so dividing by 10000 gives milliseconds.
                var currentTimestamp = DateTime.UtcNow.Ticks / TicksPerMillisecond;
                if (PresentationTimestamp == -1)
                {
                    PresentationTimestamp = 0;
                }
                else
                {
                    var wallClockDuration = currentTimestamp - LastTimestamp;
                    // The wall-clock gap is converted to clock units. For example, at 90000 Hz a
                    // 40 ms gap adds 90000 × 40 / 1000 = 3600.
                    PresentationTimestamp = PresentationTimestamp + ((ClockRate * wallClockDuration) / 1000);
                }
                LastTimestamp = currentTimestamp;

                // Use the calculated timestamp.
                presentationTimestamp = PresentationTimestamp;
            }
            // The timestamp is converted to milliseconds. For example, 3600 at 90000 Hz gives a
            // timecode of 40.
            var timecode = (presentationTimestamp * 1000) / ClockRate;

            // A gap of exactly 30000 ms stays in the current cluster. For example, with a cluster
            // at 0, a frame at 30040 flushes it and opens a new cluster at 30040, and the frame's
            // block gets relative timecode 0.
            if ((timecode - CurrentCluster.Timecode) > ClusterInterval)
            {
                FlushCluster();
                CurrentCluster = new MatroskaCluster();
                CurrentCluster.Timecode = timecode;
            }

            byte flags = 0;
            // Every frame is tested again, so every key frame after the first is also flagged, not
            // just the first one.
            if ((_IsH264 && H264Padep.IsKeyFrame(encodedFrame)) ||
                (_IsVp8 && Vp8Padep.IsKeyFrame(encodedFrame)))
            {
                flags = MatroskaSimpleBlockFlags.Keyframe;
            }

            // The block is only queued in memory; nothing is written to the file until
            // FlushCluster runs.
            CurrentClusterBlocks.Add(new MatroskaSimpleBlock()
            {
                Flags = flags,
                Timecode = (int)(timecode - CurrentCluster.Timecode),
                TrackNumber = 1,
                Data = encodedFrame
            });
        }

        private void FlushCluster()
        {
            // A cluster with no blocks is never written. The list's contents are copied into an
            // array before Clear, so the written cluster keeps its blocks.
            if (CurrentClusterBlocks.Count > 0)
            {
                CurrentCluster.SimpleBlocks = CurrentClusterBlocks.ToArray();
                CurrentClusterBlocks.Clear();
                var clusterBytes = CurrentCluster.GetBytes();
                File.Write(clusterBytes, 0, clusterBytes.Length);
                // The flushed cluster's bytes are counted toward the final segment size that
                // UpdateHeader patches in.
                SegmentSize += clusterBytes.Length;
            }
        }

        private void UpdateHeader()
        {
            // Flush the final cluster.
            FlushCluster();

            // Write segment size, now that we know it.
            var sizeBytes = MatroskaElement.SerializeVariableInteger(SegmentSize, 8);
            // The final size is encoded as an 8-byte variable integer, the width reserved in
            // WriteHeader, and written over the placeholder at SegmentSizeOffset.
            File.WriteTo(SegmentSizeOffset, sizeBytes, 0, sizeBytes.Length);
        }
    }
}
