using System.Linq;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// A Matroska audio element.
	/// </summary>
	public class MatroskaAudio : MatroskaElement // Extends MatroskaElement.
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="MatroskaAudio"/> class.
		/// </summary>
		public MatroskaAudio()
		{
			SamplingFrequency = DefaultSamplingFrequency;
			Channels = DefaultChannels;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="MatroskaAudio"/> class.
		/// </summary>
		/// <param name="bytes">The bytes.</param>
		public MatroskaAudio(byte[] bytes)
			: this()
		{
			int offset = 0;
			while (offset < bytes.Length)
			{
				byte[] id = ReadId(bytes, offset, out offset);
				byte[] value = ReadValue(bytes, offset, out offset);

				// IDs are matched by content. Unknown IDs are logged and skipped, so parsing
				// continues.
				if (Compare(id, SamplingFrequencyId))
				{
					SamplingFrequency = (long)ReadFloat(value);
				}
				else if (Compare(id, OutputSamplingFrequencyId))
				{
					OutputSamplingFrequency = (long)ReadFloat(value);
				}
				else if (Compare(id, ChannelsId))
				{
					Channels = ReadUnsignedInteger(value);
				}
				else if (Compare(id, BitDepthId))
				{
					BitDepth = ReadUnsignedInteger(value);
				}
				else
				{
					Log.Warn("Unrecognized ID in MatroskaAudio: " + BitAssistant.GetHexString(id));
				}
			}
		}

		/// <summary>
		/// Gets the EBML id.
		/// </summary>
		/// <value>The EBML id.</value>
		public static byte[] EbmlId
		{
			get
			{
				return new byte[] { 0xE1 };
			}
		}

		/// <summary>
		/// Gets the id.
		/// </summary>
		/// <value>The id.</value>
		public override byte[] Id
		{
			get
			{
				return EbmlId;
			}
		}

		/// <summary>
		/// Gets or sets the sampling frequency.
		/// </summary>
		/// <value>The sampling frequency.</value>
		public long SamplingFrequency
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the output sampling frequency.
		/// </summary>
		/// <value>The output sampling frequency.</value>
		public long? OutputSamplingFrequency
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the channels.
		/// </summary>
		/// <value>The channels.</value>
		public long Channels
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the bit depth.
		/// </summary>
		/// <value>The bit depth.</value>
		public long? BitDepth
		{
			get;
			set;
		}

		private static byte[] SamplingFrequencyId = new byte[] { 0xB5 };
		private static byte[] OutputSamplingFrequencyId = new byte[] { 0x78, 0xB5 };
		private static byte[] ChannelsId = new byte[] { 0x9F };
		private static byte[] BitDepthId = new byte[] { 0x62, 0x64 };

		/// <summary>
		/// Gets the default sampling frequency.
		/// </summary>
		/// <value>The default sampling frequency.</value>
		public static long DefaultSamplingFrequency
		{
			get
			{
				return 8000;
			}
		}

		/// <summary>
		/// Gets the default number of channels.
		/// </summary>
		/// <value>The default number of channels.</value>
		public static long DefaultChannels
		{
			get
			{
				return 1;
			}
		}

		/// <summary>
		/// Gets the inner bytes.
		/// </summary>
		/// <returns>The inner bytes.</returns>
		protected override byte[] GetInnerBytes()
		{
			ByteOutputStream stream = new ByteOutputStream();

			// Values equal to their defaults are left out unless WriteDefaultValues is set,
			// because readers assume 8000 Hz and one channel when they are absent.
			if (WriteDefaultValues || SamplingFrequency != DefaultSamplingFrequency)
			{
				WriteFloat(SamplingFrequency, SamplingFrequencyId, stream);
			}
			if (WriteDefaultValues || OutputSamplingFrequency != null)
			{
				// When defaults are written, a missing output rate is set to the sampling
				// frequency. Note that this also changes the property itself.
				if (WriteDefaultValues && (OutputSamplingFrequency == null))
				{
					OutputSamplingFrequency = SamplingFrequency;
				}
				WriteFloat((long)OutputSamplingFrequency, OutputSamplingFrequencyId, stream);
			}
			if (WriteDefaultValues || Channels != DefaultChannels)
			{
				WriteUnsignedInteger(Channels, ChannelsId, stream);
			}
			if (BitDepth != null)
			{
				WriteUnsignedInteger((long)BitDepth, BitDepthId, stream);
			}

			return stream.ToArray();
		}
	}
}
