using System;
using System.Text;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// A synchronous IVF video recorder.
	/// </summary>
	public class IvfVideoRecorder
	{
		private string _Suffix = string.Empty;
		private string _Path;
		private string _EncodingName;
		private int _ClockRate;
		private bool _IsVp8;

		private VALMEBEX.File File;
		private VALMEBEX.FileStream FileStream;
		private long PresentationTimestamp;
		private long LastTimestamp;
		private int FrameCount;
		private int Width;
		private int Height;
		private volatile bool KeyFrameWritten;

		/// <summary>
		/// DateTime ticks are 100 ns, so dividing by 10000 gives milliseconds.
		/// </summary>
		private const int TicksPerMillisecond = 10000;

		private volatile bool Writing;
		private volatile bool Closing;

		/// <summary>
		/// Initializes a new instance of the <see cref="IvfVideoRecorder"/> class.
		/// </summary>
		/// <param name="path">The recorder path on disk.</param>
		/// <param name="encodingName">The video encoding name.</param>
		public IvfVideoRecorder(string path, string encodingName)
			: this(path, encodingName, 90000)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="IvfVideoRecorder"/> class.
		/// </summary>
		/// <param name="path">The recorder path on disk.</param>
		/// <param name="encodingName">The video encoding name.</param>
		/// <param name="clockRate">The clock rate.</param>
		public IvfVideoRecorder(string path, string encodingName, int clockRate)
		{
			string encodingNameLower = encodingName.ToLower();
			if (encodingNameLower == VideoStream.Vp8EncodingName.ToLower())
			{
				_IsVp8 = true;
			}
			else
			{
				throw new Exception("IVF video recorder does not support the '" + encodingName + "' codec.");
			}
			_Path = path;
			_EncodingName = encodingName;
			_ClockRate = clockRate;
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
		/// Gets the video encoding name.
		/// </summary>
		/// <value>The video encoding name.</value>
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
				int dot = Path.LastIndexOf(".");
				string ext = dot < 0 ? string.Empty : Path.Substring(dot);
				string pre = Path.Substring(0, Path.Length - ext.Length);
				suffix = "-" + i.ToString();
				openPath = pre + suffix + ext;
				this.File = new VALMEBEX.File(openPath);
				i++;
			}

			_Suffix = suffix;

			// The 32-byte header goes out first with zero width, height and frame count. Close
			// patches those fields at fixed offsets.
			this.File.Open(VALMEBEX.FileAccess.Write);
			this.FileStream = new VALMEBEX.FileStream(this.File);
			this.FileStream.LittleEndian = true; // little endian!
			// -1 marks that no frame has been timed yet. The first frame written with an
			// unspecified timestamp then starts at 0.
			PresentationTimestamp = -1; // uninitialized.
			LastTimestamp = 0;
			FrameCount = 0;
			Width = 0;
			Height = 0;
			KeyFrameWritten = false;
			Closing = false;
			WriteHeader();

			return openPath;
		}

		/// <summary>
		/// Closes the recorder. No new media will be accepted.
		/// </summary>
		public void Close()
		{
			Closing = true;
			while (Writing)
			{
				ManagedThread.Sleep(1);
			}

			UpdateHeader();

			if(this.File != null)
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
			return Write(encodedFrame, -1);
		}

		/// <summary>
		/// Writes the specified encoded frame.
		/// </summary>
		/// <param name="encodedFrame">The encoded frame to write.</param>
		/// <param name="presentationTimestamp">The presentation timestamp.</param>
		/// <returns><c>true</c> if the frame was written; otherwise, <c>false</c>.</returns>
		public bool Write(byte[] encodedFrame, long presentationTimestamp)
		{
			if (encodedFrame != null && _IsVp8)
			{
				int newWidth = Vp8Padep.GetWidth(encodedFrame);
				int newHeight = Vp8Padep.GetHeight(encodedFrame);
				// Frames that do not report a size keep the last known width and height.
				if (newWidth > 0 && newHeight > 0)
				{
					Width = newWidth;
					Height = newHeight;
				}
				return PerformWrite(encodedFrame, presentationTimestamp);
			}
			return false;
		}

		/// <summary>
		/// Writes the specified encoded frame.
		/// </summary>
		/// <param name="encodedFrame">The encoded frame to write.</param>
		/// <param name="width">The width.</param>
		/// <param name="height">The height.</param>
		/// <returns><c>true</c> if the frame was written; otherwise, <c>false</c>.</returns>
		public bool Write(byte[] encodedFrame, int width, int height)
		{
			return Write(encodedFrame, width, height, -1);
		}

		/// <summary>
		/// Writes the specified encoded frame.
		/// </summary>
		/// <param name="encodedFrame">The encoded frame to write.</param>
		/// <param name="width">The width.</param>
		/// <param name="height">The height.</param>
		/// <param name="presentationTimestamp">The presentation timestamp.</param>
		/// <returns><c>true</c> if the frame was written; otherwise, <c>false</c>.</returns>
		public bool Write(byte[] encodedFrame, int width, int height, long presentationTimestamp)
		{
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
			// Frames before the first VP8 keyframe are dropped, because a decoder cannot start
			// from a delta frame.
			if (!KeyFrameWritten && _IsVp8)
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
			// Frames are refused until a nonzero size is known, so the header dimensions are never
			// left at zero once frames exist.
			if (Width > 0 && Height > 0 && !Closing)
			{
				Writing = true;
				try
				{
					if (!Closing)
					{
						WriteFrame(encodedFrame, presentationTimestamp);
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
			this.FileStream.Write(System.Text.Encoding.UTF8.GetBytes("DKIF")); // DKIF
			this.FileStream.Write16(0); // version
			this.FileStream.Write16(32); // header length
			this.FileStream.Write(System.Text.Encoding.UTF8.GetBytes("VP80")); // VP80
			this.FileStream.Write16(0); // width
			this.FileStream.Write16(0); // height
			this.FileStream.Write32(ClockRate); // time scale
			this.FileStream.Write32(1); // clock scale
			this.FileStream.Write32(0); // frame count (0)
			this.FileStream.Write32(0); // reserved
		}

		private void WriteFrame(byte[] encodedFrame, long presentationTimestamp)
		{
			if (presentationTimestamp == -1)
			{
				// When no timestamp is given, it comes from the wall clock. For example, a 33 ms
				// gap at 90000 Hz adds 90000 * 33 / 1000 = 2970.
				long timestamp = DateTime.UtcNow.Ticks / TicksPerMillisecond;
				if (PresentationTimestamp == -1)
				{
					PresentationTimestamp = 0;
				}
				else
				{
					long delta = (timestamp - LastTimestamp);
					PresentationTimestamp += (ClockRate * delta / 1000L);
				}
				LastTimestamp = timestamp;
				presentationTimestamp = PresentationTimestamp;
			}

			// Each IVF frame header is a 4-byte size followed by an 8-byte timestamp,
			// little-endian.
			this.FileStream.Write32(encodedFrame.Length);
			this.FileStream.Write64(presentationTimestamp);
			this.FileStream.Write(encodedFrame);
		}

		private void UpdateHeader()
		{
			// Offsets 12 and 14 hold width and height, and offset 24 holds the frame count,
			// matching the layout in WriteHeader.
			this.FileStream.Write16To(12, Width);
			this.FileStream.Write16To(14, Height);
			this.FileStream.Write32To(24, FrameCount);
		}
	}
}
