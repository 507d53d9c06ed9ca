namespace VALMEBEX.IceLink
{
	/// <summary>
	/// Basic video packetizer.
	/// </summary>
	public class BasicVideoPacketizer : VideoPacketizer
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
				return "Basic Video Packetizer";
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BasicVideoPacketizer"/> class.
		/// </summary>
		/// <param name="format">The format.</param>
		public BasicVideoPacketizer(VideoFormat format)
			: base(format)
		{

		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BasicVideoPacketizer"/> class.
		/// </summary>
		/// <param name="inputFormat">The input format.</param>
		/// <param name="outputFormat">The output format.</param>
		public BasicVideoPacketizer(VideoFormat inputFormat, VideoFormat outputFormat)
			: base(inputFormat, outputFormat)
		{

		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BasicVideoPacketizer" /> class.
		/// </summary>
		/// <param name="input">The input.</param>
		public BasicVideoPacketizer(IVideoOutput input)
			: base(input)
		{

		}

		/// <summary>
		/// Processes the frame.
		/// </summary>
		/// <param name="frame">The frame.</param>
		/// <param name="inputBuffer">The input buffer.</param>
		protected override void DoProcessFrame(VideoFrame frame, VideoBuffer inputBuffer)
		{
			var dataBuffers = inputBuffer.DataBuffers;
			// The header array matches the data buffers one to one, so the header loop below
			// covers every buffer. The input format passed to the constructor is replaced by
			// OutputFormat in the initializer.
			var outputBuffer = new PacketizedVideoBuffer(inputBuffer.Width, inputBuffer.Height, dataBuffers, inputBuffer.Format, new RtpPacketHeader[dataBuffers.Length])
            {
                Format = OutputFormat
            };

            // Every data buffer gets its own header; only the last one has the RTP marker set,
            // flagging the end of the frame. Unlike the audio packetizer, no slot is left null here.
            for (int i = 0; i < outputBuffer.RtpHeaders.Length; i++)
            {
                outputBuffer.RtpHeaders[i] = new RtpPacketHeader()
                {
                    Marker = (i == outputBuffer.RtpHeaders.Length - 1)
                };
            }

			frame.AddBuffer(outputBuffer);

			//notify
			RaiseFrame(frame);
		}

		/// <summary>
		/// Destroys the worker.
		/// </summary>
		protected override void DoDestroy()
		{
			//no-op
		}
	}
}
