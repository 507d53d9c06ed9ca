namespace VALMEBEX.IceLink
{
	/// <summary>
	/// Basic audio packetizer.
	/// </summary>
	public class BasicAudioPacketizer : AudioPacketizer
	{
		/// <summary>
		/// Gets the label.
		/// </summary>
		/// <value>
		/// The label.
		/// </value>
		public override string Label
		{
			get
			{
				return "Basic Audio Packetizer";
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BasicAudioPacketizer"/> class.
		/// </summary>
		/// <param name="format">The format.</param>
		public BasicAudioPacketizer(AudioFormat format)
			: base(format)
		{

		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BasicAudioPacketizer"/> class.
		/// </summary>
		/// <param name="inputFormat">The input format.</param>
		/// <param name="outputFormat">The output format.</param>
		public BasicAudioPacketizer(AudioFormat inputFormat, AudioFormat outputFormat)
			: base(inputFormat, outputFormat)
		{

		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BasicAudioPacketizer" /> class.
		/// </summary>
		/// <param name="input">The input.</param>
		public BasicAudioPacketizer(IAudioOutput input)
			: base(input)
		{

		}

		/// <summary>
		/// Processes the frame.
		/// </summary>
		/// <param name="frame">The frame.</param>
		/// <param name="inputBuffer">The input buffer.</param>
		protected override void DoProcessFrame(AudioFrame frame, AudioBuffer inputBuffer)
		{
			var dataBuffers = inputBuffer.DataBuffers;
			// One RTP header slot is made per data buffer, and the slots are left null. The
			// constructor receives the input format, but the initializer runs afterwards and
			// overwrites it with OutputFormat.
			var outputBuffer = new PacketizedAudioBuffer(dataBuffers, inputBuffer.Format, new RtpPacketHeader[dataBuffers.Length])
			{
				Format = OutputFormat
			};
			// The buffer must be on the frame before RaiseFrame, or consumers get a frame without
			// it. An empty DataBuffers array gives an empty header array.
			frame.AddBuffer(outputBuffer);

			//notify
			RaiseFrame(frame);
		}

		/// <summary>
		/// Destroys this instance.
		/// </summary>
		protected override void DoDestroy()
		{
			//no-op
		}
	}
}
