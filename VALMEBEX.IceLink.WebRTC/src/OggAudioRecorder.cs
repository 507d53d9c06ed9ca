using System;

using VALMEBEX;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// <para>
	/// The <see cref="OggAudioRecorder"/> class provides audio recording services.
	/// </para>
	/// </summary>
	public class OggAudioRecorder
	{
		//Implementation notes:
		//OGG Page Header specification: https://www.xiph.org/ogg/doc/framing.html

		private string _Path;
		private string _EncodingName;
		private int _ClockRate;
		private int _Channels;
		private string _Vendor = "Example Vendor";
		private string _Title = "IceLink WebRTC Audio Stream";
		private string _Artist = "Example Vendor";
		private string _Suffix = string.Empty;
		private bool _IsOpus;
		private File File;
		private FileStream FileStream;
		private volatile bool Writing;
		private volatile bool Closing;
		private int SequenceNumber;
		private int AbsoluteGranulePosition;
		private int StreamSerialNumber;

		/// <summary>
		/// Creates a new OggAudioRecorder.
		/// </summary>
		/// <param name="path">The path to the file.</param>
		/// <param name="encodingName">The encoding name.</param>
		/// <param name="clockRate">The clock rate.</param>
		public OggAudioRecorder(string path, string encodingName, int clockRate)
			: this(path, encodingName, clockRate, 1)
		{
		}

		/// <summary>
		/// Indexed by the 5-bit config in the top of the first Opus packet byte (0 to 31), giving
		/// frame duration in milliseconds.
		/// </summary>
		private double[] OpusFrameSizes = { 10, 20, 40, 60, 10, 20, 40, 60, 10, 20, 40, 60, 10, 20, 10, 20, 2.5, 5, 10, 20, 2.5, 5, 10, 20, 2.5, 5, 10, 20, 2.5, 5, 10, 20 };

		/// <summary>
		/// Creates a new OggAudioRecorder.
		/// </summary>
		/// <param name="path">The path to the file.</param>
		/// <param name="encodingName">The encoding name.</param>
		/// <param name="clockRate">The clock rate.</param>
		/// <param name="channels">The channels.</param>
		public OggAudioRecorder(string path, string encodingName, int clockRate, int channels)
		{
			// Only Opus is accepted; any other encoding name throws, so _IsOpus is always true
			// once the constructor returns.
			string encodingNameLower = encodingName.ToLower();
			if (encodingNameLower == AudioStream.OpusEncodingName.ToLower())
			{
				_IsOpus = true;
			}
			else
			{
				throw new Exception("Ogg audio recorder does not support the '" + encodingName + "' codec.");
			}

			_Path = path;
			_EncodingName = encodingName;
			_ClockRate = clockRate;
			_Channels = channels;
		}

		/// <summary>
		/// Gets the path.
		/// </summary>
		/// <value>The path.</value>
		public string Path
		{
			get { return _Path; }
		}

		/// <summary>
		/// Gets the encoding name.
		/// </summary>
		/// <value>The encoding name.</value>
		public string EncodingName
		{
			get { return _EncodingName; }
		}

		/// <summary>
		/// Gets the clock rate.
		/// </summary>
		/// <value>The clock rate.</value>
		public int ClockRate
		{
			get { return _ClockRate; }
		}

		/// <summary>
		/// Gets the channels.
		/// </summary>
		/// <value>The channels.</value>
		public int Channels
		{
			get { return _Channels; }
		}

		/// <summary>
		/// Gets or sets the encoder vendor.
		/// </summary>
		/// <value>The encoder vendor.</value>
		public string Vendor
		{
			get { return _Vendor; }
			set { _Vendor = value; }
		}

		/// <summary>
		/// Gets or sets the encoder title (if configured, stored in Ogg metadata comments).
		/// </summary>
		/// <value>The encoder title.</value>
		public string Title
		{
			get { return _Title; }
			set { _Title = value; }
		}

		/// <summary>
		/// Gets or sets the encoder artist (if configured, stored in Ogg metadata comments).
		/// </summary>
		/// <value>The encoder artist.</value>
		public string Artist
		{
			get { return _Artist; }
			set { _Artist = value; }
		}

		/// <summary>
		/// Gets the suffix. If the initial file already exists and was appended an index, this property will contain the suffix.
		/// </summary>
		/// <value>The suffix.</value>
		public string Suffix
		{
			get { return _Suffix; }
		}

		/// <summary>
		/// Opens the encoder and creates the file. If the file already exists, an index suffix is appended to the name.
		/// </summary>
		/// <returns>The fully qualified path to the output file.</returns>
		public string Open()
		{
			string filePath = Path;

			File = new File(filePath);
			int index = 1;
			string suffix = string.Empty;
			while (File.Exists())
			{
				// The index suffix goes before the extension, from the original Path each time:
				// "a.ogg" becomes "a-1.ogg", then "a-2.ogg", until no file exists.
				int extIndex = Path.LastIndexOf(".");
				string ext = (extIndex < 0) ? string.Empty : Path.Substring(extIndex);
				string filePathMinusExt = Path.Substring(0, Path.Length - ext.Length);
				suffix = "-" + index.ToString();

				filePath = filePathMinusExt + suffix + ext;
				File = new File(filePath);

				index++;
			}
			_Suffix = suffix;

			File.Open(VALMEBEX.FileAccess.CreateReadWrite);
			FileStream = new FileStream(File);
			// Ogg and OpusHead fields are little-endian.
			FileStream.LittleEndian = true;

			// Counters are reset on each Open so that a reopened recorder starts a new stream at
			// page 0 and granule 0.
			SequenceNumber = 0;
			AbsoluteGranulePosition = 0;
			StreamSerialNumber = 1;
			Closing = false;

			// Header pages must come first: page 0 is OpusHead with the BOS flag, and page 1 is
			// OpusTags.
			WriteStreamHeader();

			return filePath;
		}

		/// <summary>
		/// Closes the encoder.
		/// </summary>
		public void Close()
		{
			// Closing is set first so that no new page begins; then this waits for an in-flight
			// WritePage to finish before the file is closed.
			Closing = true;
			while (Writing)
			{
				ManagedThread.Sleep(1);
			}

			if (File != null)
			{
				File.Close();
				File = null;
			}
		}

		/// <summary>
		/// Write the specified audio frame. 
		/// </summary>
		/// <param name="encodedFrame">The encoded frame to write. The frame must be compatible for writing to an Ogg audio bitstream. Opus is currently supported.</param>
		/// <returns>Indicates whether or not the write occurred.</returns>
		public bool Write(byte[] encodedFrame)
		{
			if (encodedFrame != null)
			{
				int sampleCount = 0;

				//http://tools.ietf.org/html/draft-ietf-codec-oggopus-06#section-4
				if (_IsOpus)
				{
					//if we're gonna write these as many ogg pages, there's no totally valid way to do this.
					if (encodedFrame.Length > 0)
					{
						byte configByte = encodedFrame[0];
						// The top 5 bits are the config and the low 2 bits are the frame-count
						// code: 0 means one frame, 1 or 2 mean two frames, 3 means the count is in
						// the low 6 bits of byte 1.
						int config = (configByte & 0xF8) >> 3;
						int cs = configByte & 0x03;  //channel structure

						//spc represents the number of frames in the packet, and thus the
						//  number of sample-frames for each individual channel
						double frameSize = OpusFrameSizes[config];
						int spc = 0;
						if (cs == 0)
							spc = 1;
						else if (cs == 1)
							spc = 2;
						else if (cs == 2)
							spc = 2;
						else if (cs == 3 && encodedFrame.Length > 1)
							spc = encodedFrame[1] & 0x3F;

						// Example: config 1 (20 ms), cs 0, 48000 Hz gives 48000*20*1/1000 = 960
						// samples. A zero result means the frame is not written and false is
						// returned.
						sampleCount = (int)(ClockRate * frameSize * spc / 1000);
					}
				}
				else
				{
					sampleCount = (encodedFrame.Length * 2) / (Channels * 2);
				}
				if (sampleCount > 0)
				{
					Write(encodedFrame, sampleCount);
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Write the specified audio frame. 
		/// </summary>
		/// <param name="encodedFrame">The encoded frame to write.</param>
		/// <param name="sampleCount">The number of samples in the frame.</param>
		/// <returns>Indicates whether or not the write occurred.</returns>
		public bool Write(byte[] encodedFrame, int sampleCount)
		{
			if (encodedFrame != null)
			{
				if (_IsOpus)
				{
					//4.3 of https://tools.ietf.org/html/draft-ietf-codec-oggopus-06
					//add to the AbsoluteGranulePosition, "... the duration in PCM samples of the packet at a sampling rate of 48 kHz."
					int gran = sampleCount * 48000 / ClockRate;
					// The granule advances even when Closing prevents the page from being written.
					AbsoluteGranulePosition += gran;
				}
				else
				{
					//AbsoluteGranulePosition should be total PCM samples placed in the ogg file so far.
					AbsoluteGranulePosition += sampleCount;
				}

				if (!Closing)
				{
					Writing = true;
					try
					{
						// Closing is checked again after Writing is set, so that Close cannot slip
						// in between the first check and the write.
						if (!Closing)
						{
							WritePage(new OggPage
							{
								Payload = encodedFrame,
								AbsoluteGranulePosition = AbsoluteGranulePosition
							});
						}
					}
					finally
					{
						Writing = false;
					}
				}
				return true;
			}
			return false;
		}

		private void WriteStreamHeader()
		{
			if (_IsOpus)
			{
				WriteStreamHeaderOpus();
			}
		}

		private void WriteStreamHeaderOpus()
		{
			//OpusHead page:
			//http://tools.ietf.org/html/draft-ietf-codec-oggopus-06#section-5.1
			int offset = 0;
			// 19 bytes: 8 magic, 1 version, 1 channels, 2 pre-skip, 4 rate, 2 gain, 1 mapping.
			byte[] bytesOpusHead = new byte[19];
			LittleEndianBuffer.WriteData(System.Text.Encoding.UTF8.GetBytes("OpusHead"), bytesOpusHead, offset, out offset);
			LittleEndianBuffer.WriteData8(0x01, bytesOpusHead, offset, out offset);     //version
			LittleEndianBuffer.WriteData8(Channels, bytesOpusHead, offset, out offset);
			LittleEndianBuffer.WriteData16(0x00, bytesOpusHead, offset, out offset);    //pre-skip (0 samples)
			LittleEndianBuffer.WriteData32(ClockRate, bytesOpusHead, offset, out offset);
			LittleEndianBuffer.WriteData16(0x00, bytesOpusHead, offset, out offset);    //output-gain
			//channel-mapping defaults to 0, as we're not supporting more-than-two-channel recording right now
			LittleEndianBuffer.WriteData8(0x00, bytesOpusHead, offset, out offset);     //channel-mapping

			//"In an Ogg file, this is the first page of the stream, and its BOS
			//header flag MUST be set."
			WritePage(new OggPage
			{
				AbsoluteGranulePosition = 0,
				BeginningOfStream = true,
				Payload = bytesOpusHead
			});

			//OpusTags page:
			//http://tools.ietf.org/html/draft-ietf-codec-oggopus-06#section-5.2
			offset = 0;
			byte[] bytesOpusTagsVendor = System.Text.Encoding.UTF8.GetBytes(Vendor);
			string[] tagStrings = new string[] {
				"title=" + Title,
				"artist=" + Artist };

			int bytesOpusTagsComments = 0;
			foreach (string tagString in tagStrings)
			{
				// Each comment takes a 4-byte length prefix plus its UTF-8 bytes; the buffer size
				// must match the writes below exactly.
				bytesOpusTagsComments += 4 + System.Text.Encoding.UTF8.GetByteCount(tagString);
			}
			int bytesOpusTagsLength =
				8       //magic signature (string - OpusTags)
				+ 4     //vendor string length (int)
				+ bytesOpusTagsVendor.Length    //vendor string (string)
				+ 4     //user comment list length (int)
				+ bytesOpusTagsComments;
			byte[] bytesOpusTags = new byte[bytesOpusTagsLength];

			LittleEndianBuffer.WriteData(System.Text.Encoding.UTF8.GetBytes("OpusTags"), bytesOpusTags, offset, out offset);
			LittleEndianBuffer.WriteData32(bytesOpusTagsVendor.Length, bytesOpusTags, offset, out offset);
			LittleEndianBuffer.WriteData(bytesOpusTagsVendor, bytesOpusTags, offset, out offset);
			LittleEndianBuffer.WriteData32(tagStrings.Length, bytesOpusTags, offset, out offset);

			foreach (string tagString in tagStrings)
			{
				byte[] tagBytes = System.Text.Encoding.UTF8.GetBytes(tagString);
				LittleEndianBuffer.WriteData32(tagBytes.Length, bytesOpusTags, offset, out offset);
				LittleEndianBuffer.WriteData(tagBytes, bytesOpusTags, offset, out offset);
			}
			WritePage(new OggPage
			{
				AbsoluteGranulePosition = 0,
				Payload = bytesOpusTags
			});
		}

		private void WritePage(OggPage page)
		{
			// Page sequence numbers increase by one for every page, headers included.
			page.SequenceNumber = SequenceNumber++;
			page.StreamSerialNumber = StreamSerialNumber;
			if (FileStream != null)
			{
				FileStream.Write(page.GetBytes());
			}
		}
	}
}
