using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// A synchronous Matroska audio recorder.
	/// </summary>
	public class MatroskaAudioRecorder
	{
		private string _Suffix = string.Empty;
		private string _Path;
		private string _OpenedPath;
		private string _EncodingName;
		private int _ClockRate;
		private int _Channels;
		private bool _IsPcmu;
		private bool _IsPcma;
		private bool _IsOpus;

		/// <summary>
		/// Indexed by the five-bit configuration number from the Opus TOC byte (0 to 31), giving
		/// the frame duration in milliseconds for each configuration.
		/// </summary>
		private double[] OpusFrameSizes = new double[] {
			10, 20, 40, 60, 10, 20, 40, 60, 10, 20, 40, 60, 10, 20, 10, 20,
			2.5, 5, 10, 20, 2.5, 5, 10, 20, 2.5, 5, 10, 20, 2.5, 5, 10, 20
		};
		/// <summary>
		/// Cluster span in milliseconds. A frame more than 30000 ms after the current cluster's
		/// timecode starts a new cluster, which keeps block timecodes inside the signed 16-bit
		/// block offset.
		/// </summary>
		private int ClusterInterval = 30000;

		private VALMEBEX.File File;
		private VALMEBEX.FileStream FileStream;
		private long PresentationTimestamp;
		private volatile bool Writing;
		private volatile bool Closing;

		private int SegmentSize;
		private int SegmentSizeOffset;
		private MatroskaCluster CurrentCluster;
		private List<MatroskaSimpleBlock> CurrentClusterBlocks;

		/// <summary>
		/// Initializes a new instance of the <see cref="MatroskaAudioRecorder"/> class.
		/// </summary>
		/// <param name="path">The recorder path on disk.</param>
		/// <param name="encodingName">The audio encoding name.</param>
		/// <param name="clockRate">The clock rate.</param>
		public MatroskaAudioRecorder(string path, string encodingName, int clockRate)
			: this(path, encodingName, clockRate, 1)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="MatroskaAudioRecorder"/> class.
		/// </summary>
		/// <param name="path">The recorder path on disk.</param>
		/// <param name="encodingName">The audio encoding name.</param>
		/// <param name="clockRate">The clock rate.</param>
		/// <param name="channels">The number of channels.</param>
		public MatroskaAudioRecorder(string path, string encodingName, int clockRate, int channels)
		{
			// Encoding names are compared case-insensitively. Any name other than Opus, PCMU or
			// PCMA throws, so a constructed recorder always has exactly one codec flag set.
			string encodingNameLower = encodingName.ToLower();
			if (encodingNameLower == AudioStream.OpusEncodingName.ToLower())
			{
				_IsOpus = true;
			}
			else if (encodingNameLower == AudioStream.PcmuEncodingName.ToLower())
			{
				_IsPcmu = true;
			}
			else if (encodingNameLower == AudioStream.PcmaEncodingName.ToLower())
			{
				_IsPcma = true;
			}
			else
			{
				throw new Exception("Matroska audio recorder does not support the '" + encodingName + "' codec.");
			}
			_Path = path;
			_EncodingName = encodingName;
			_ClockRate = clockRate;
			_Channels = channels;
		}

		/// <summary>
		/// Gets the recorder path on disk.
		/// </summary>
		/// <value>The path.</value>
		public string Path
		{
			get
			{
				return _Path;
			}
		}

		/// <summary>
		/// Gets the opened recorder path on disk. This may differ from the <see cref="MatroskaAudioRecorder.Path"/>
		/// property if the file was open to avoid an overwrite.
		/// </summary>
		/// <value>The path.</value>
		public string OpenedPath
		{
			get
			{
				return _OpenedPath;
			}
		}

		/// <summary>
		/// Gets the audio encoding name.
		/// </summary>
		/// <value>The audio encoding name.</value>
		public string EncodingName
		{
			get
			{
				return _EncodingName;
			}
		}

		/// <summary>
		/// Gets the clock rate.
		/// </summary>
		/// <value>The clock rate.</value>
		public int ClockRate
		{
			get
			{
				return _ClockRate;
			}
		}

		/// <summary>
		/// Gets the number of channels.
		/// </summary>
		/// <value>The number of channels.</value>
		public int Channels
		{
			get
			{
				return _Channels;
			}
		}

		/// <summary>
		/// Gets the suffix to avoid overwriting older files.
		/// </summary>
		/// <value>The suffix.</value>
		public string Suffix
		{
			get
			{
				return _Suffix;
			}
		}

		/// <summary>
		/// Opens the recorder.
		/// </summary>
		/// <returns>The opened path.</returns>
		public string Open()
		{
			string openPath = Path;

			this.File = new VALMEBEX.File(openPath);
			int i = 1;
			string suffix = string.Empty;
			while (this.File.Exists())
			{
				// The suffix is built from the original Path each time, not from the previous
				// candidate, so the names go "a-1.mkv", "a-2.mkv", and so on, not "a-1-2.mkv". A
				// path with no '.' gets the suffix appended at the end.
				int dot = Path.LastIndexOf(".");
				string ext = dot < 0 ? string.Empty : Path.Substring(dot);
				string pre = Path.Substring(0, Path.Length - ext.Length);
				suffix = "-" + i.ToString();
				openPath = pre + suffix + ext;
				this.File = new VALMEBEX.File(openPath);
				_OpenedPath = openPath;
				i++;
			}

			_Suffix = suffix;
			_OpenedPath = openPath;

			// The header is written right away with a placeholder segment size. Close patches that
			// size in place once all clusters are written.
			this.File.Open(VALMEBEX.FileAccess.Write);
			this.FileStream = new VALMEBEX.FileStream(this.File);
			this.FileStream.LittleEndian = true; // little endian!
			PresentationTimestamp = 0;
			Closing = false;
			WriteHeader();

			return openPath;
		}

		/// <summary>
		/// Closes the recorder. No new media will be accepted.
		/// </summary>
		public void Close()
		{
			// Setting Closing first stops new writes, and the loop then waits for any write
			// already in progress. Only after that is it safe to flush the last cluster and
			// rewrite the size.
			Closing = true;
			while (Writing)
			{
				VALMEBEX.ManagedThread.Sleep(1);
			}

			UpdateHeader();

			if (this.File != null)
			{
				this.File.Close();
				this.File = null;
			}
		}

		/// <summary>
		/// Writes the specified encoded frame.
		/// </summary>
		/// <param name="encodedFrame">The encoded frame to write.</param>
		/// <returns><c>true</c> if the frame was written; otherwise, <c>false</c>.</returns>
		public bool Write(byte[] encodedFrame)
		{
			if (encodedFrame != null)
			{
				int duration = 0;
				if (_IsOpus)
				{
					if (encodedFrame.Length > 0)
					{
						byte toc = encodedFrame[0];
						// The top five bits of the TOC byte select the configuration, and the low
						// two bits give the frame-count code. Code 0 means one frame, codes 1 and
						// 2 mean two frames, and code 3 reads the count from the low six bits of
						// the second byte.
						int configuration = (toc & 248) >> 3;
						int c = toc & 3;
						double frameSize = OpusFrameSizes[configuration];
						int codedFrameCount = 0;
						if (c == 0)
						{
							codedFrameCount = 1;
						}
						else if (c == 1)
						{
							codedFrameCount = 2;
						}
						else if (c == 2)
						{
							codedFrameCount = 2;
						}
						else if (c == 3 && encodedFrame.Length > 1)
						{
							codedFrameCount = encodedFrame[1] & 0x3F;
						}
						// Duration in clock ticks. For example, at 48000 Hz with a 20 ms frame and
						// one coded frame, 48000 * 20 * 1 / 1000 = 960.
						duration = (int)(ClockRate * frameSize * codedFrameCount / 1000.0);
					}
				}
				else
				{
					// For G.711 there is one byte per sample per channel, so the duration is the
					// byte length divided by the channel count. For example, 160 bytes mono gives
					// 160 ticks.
					duration = encodedFrame.Length * 2 / ((Channels * 2));
				}

				// A frame with zero duration (empty Opus data, or code 3 with no count byte) is
				// dropped and does not advance the timestamp.
				if (duration > 0)
				{
					Write(encodedFrame, PresentationTimestamp);
					PresentationTimestamp += duration;
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Writes the specified encoded frame.
		/// </summary>
		/// <param name="encodedFrame">The encoded frame to write.</param>
		/// <param name="presentationTimestamp">The presentation timestamp.</param>
		/// <returns><c>true</c> if the frame was written; otherwise, <c>false</c>.</returns>
		public bool Write(byte[] encodedFrame, long presentationTimestamp)
		{
			if (encodedFrame != null && !Closing)
			{
				Writing = true;
				try
				{
					// Closing is checked again after Writing is set. This closes the gap where
					// Close could have seen Writing as false between the first check and the flag
					// being raised.
					if (!Closing)
					{
						WriteFrame(encodedFrame, presentationTimestamp);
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
			MatroskaEbml ebml = new MatroskaEbml();
			ebml.WriteDefaultValues = true;
			ebml.DocTypeVersion = 4;
			ebml.DocTypeReadVersion = 2;
			byte[] ebmlBytes = ebml.GetBytes();
			this.File.Write(ebmlBytes, 0, ebmlBytes.Length);

			string codecId = string.Empty;

			byte[] codecPrivate = null;

			// http://tools.ietf.org/html/draft-ietf-codec-oggopus-03
			if (_IsOpus)
			{
				codecId = MatroskaTrackEntry.OpusCodecId;
				// The OpusHead codec private data is 19 bytes: an 8-byte magic, then version,
				// channels, pre-skip, input rate, gain and mapping family.
				codecPrivate = new byte[19];
				int codecOffset = 0;
				LittleEndianBuffer.WriteData(System.Text.Encoding.UTF8.GetBytes("OpusHead"), codecPrivate, codecOffset, out codecOffset);
				LittleEndianBuffer.WriteData8(1, codecPrivate, codecOffset, out codecOffset); // Version
				LittleEndianBuffer.WriteData8(Channels, codecPrivate, codecOffset, out codecOffset); // channels
				LittleEndianBuffer.WriteData16(0, codecPrivate, codecOffset, out codecOffset); // pre-skip
				LittleEndianBuffer.WriteData32(ClockRate, codecPrivate, codecOffset, out codecOffset); // input sample rate
				LittleEndianBuffer.WriteData16(0, codecPrivate, codecOffset, out codecOffset); // output gain
				LittleEndianBuffer.WriteData8(0, codecPrivate, codecOffset, out codecOffset); // channel mapping family
			}
			else if (_IsPcmu || _IsPcma)
			{
				// http://flac.sourceforge.net/faq.html#general__mkv
				codecId = MatroskaTrackEntry.PcmCodecId;
				// This is a WAVEFORMATEX-style structure of 18 bytes, with the format tag choosing
				// mu-law or A-law and 8 bits per sample.
				codecPrivate = new byte[18];
				int codecOffset = 0;
				int formatTag = _IsPcmu ? MatroskaTrackEntry.PcmuFormatTag : MatroskaTrackEntry.PcmaFormatTag;
				LittleEndianBuffer.WriteData16(formatTag, codecPrivate, codecOffset, out codecOffset); // format tag
				LittleEndianBuffer.WriteData16(Channels, codecPrivate, codecOffset, out codecOffset); // channels
				LittleEndianBuffer.WriteData32((long)ClockRate, codecPrivate, codecOffset, out codecOffset); // sample rate
				LittleEndianBuffer.WriteData32(0, codecPrivate, codecOffset, out codecOffset); // avg bits per second
				LittleEndianBuffer.WriteData16(0, codecPrivate, codecOffset, out codecOffset); // block align
				LittleEndianBuffer.WriteData16(8, codecPrivate, codecOffset, out codecOffset); // bits per sample
				LittleEndianBuffer.WriteData16(0, codecPrivate, codecOffset, out codecOffset); // codec option size
			}

			MatroskaTrackEntry entry = new MatroskaTrackEntry();
			entry.TrackNumber = 1;
			entry.TrackType = MatroskaTrackType.Audio;
			entry.CodecId = codecId;
			entry.FlagLacing = false;
			entry.CodecPrivate = codecPrivate;

			MatroskaTrack track = new MatroskaTrack();
			track.TrackEntries = new MatroskaTrackEntry[] {
				entry
			};

			MatroskaSegment segment = new MatroskaSegment();
			// An 8-byte size field reserves a fixed width, so the real segment size can later be
			// overwritten in place without shifting the data that follows.
			segment.SizeLength = 8;
			segment.SegmentInfo = new MatroskaSegmentInfo();
			segment.Tracks = new MatroskaTrack[] {
				track
			};

			byte[] segmentBytes = segment.GetBytes();
			this.File.Write(segmentBytes, 0, segmentBytes.Length);

			this.SegmentSize = segment.Size;
			// The size field sits right after the EBML header and the segment ID, which is where
			// UpdateHeader rewrites it.
			this.SegmentSizeOffset = ebmlBytes.Length + segment.Id.Length;

			this.CurrentCluster = new MatroskaCluster();
			this.CurrentCluster.Timecode = 0;
			this.CurrentClusterBlocks = new List<MatroskaSimpleBlock>();
		}

		private void WriteFrame(byte[] encodedFrame, long presentationTimestamp)
		{
			// Converts clock ticks to milliseconds. For example, 96000 ticks at 48000 Hz gives
			// 2000 ms.
			long timestamp = presentationTimestamp * 1000L / (long)ClockRate;
			if ((timestamp - CurrentCluster.Timecode) > ClusterInterval)
			{
				FlushCluster();

				this.CurrentCluster = new MatroskaCluster();
				this.CurrentCluster.Timecode = timestamp;
			}

			MatroskaSimpleBlock block = new MatroskaSimpleBlock();
			// The block timecode is the offset in milliseconds from the cluster's timecode, which
			// the cluster interval keeps within 30000.
			block.Timecode = (int)(timestamp - CurrentCluster.Timecode);
			block.TrackNumber = 1;
			block.Data = encodedFrame;

			CurrentClusterBlocks.Add(block);
		}

		private void FlushCluster()
		{
			// An empty cluster is never written, so a recording closed with no frames holds only
			// the header.
			if (CurrentClusterBlocks.Count > 0)
			{
				this.CurrentCluster.SimpleBlocks = CurrentClusterBlocks.ToArray();
				CurrentClusterBlocks.Clear();

				byte[] clusterBytes = this.CurrentCluster.GetBytes();
				this.File.Write(clusterBytes, 0, clusterBytes.Length);
				// Each cluster written adds to the segment size, keeping it equal to the number of
				// bytes written after the size field.
				this.SegmentSize += clusterBytes.Length;
			}
		}

		private void UpdateHeader()
		{
			FlushCluster();

			// Serialized at length 8 to match the width reserved by SizeLength in WriteHeader.
			byte[] segmentSizeBytes = MatroskaElement.SerializeVariableInteger(this.SegmentSize, 8);
			this.File.WriteTo(this.SegmentSizeOffset, segmentSizeBytes, 0, segmentSizeBytes.Length);
		}
	}
}
