/*
 * Describes one RTP payload format that cannot change after construction. The shorter constructors
 * chain into the full one, defaulting clock rate to 0 and encoding parameters to null.
 */
namespace VALMEBEX.IceLink
{
	internal class ICEMediaFormat
	{
		public ICEMediaFormat(int rtpPayloadType, string encodingName)
		: this(rtpPayloadType, encodingName, 0)
		{
		}

		public ICEMediaFormat(int rtpPayloadType, string encodingName, long clockRate)
			: this(rtpPayloadType, encodingName, clockRate, null)
		{
		}

		public ICEMediaFormat(int rtpPayloadType, string encodingName, long clockRate, string encodingParameters)
		{
			RtpPayloadType = rtpPayloadType;
			EncodingName = encodingName;
			ClockRate = clockRate;
			EncodingParameters = encodingParameters;
		}

		/// <summary>
		/// Link finds a stream's format by comparing this value with StreamFormat.PayloadType.
		/// </summary>
		public int RtpPayloadType
		{
			get;
			private set;
		}

		public string EncodingName
		{
			get;
			private set;
		}

		public long ClockRate
		{
			get;
			private set;
		}

		public string EncodingParameters
		{
			get;
			private set;
		}
	}
}
