namespace VALMEBEX.IceLink
{
	/// <summary>
	/// Basic audio depacketizer.
	/// </summary>
	public class BasicAudioDepacketizer : AudioDepacketizer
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
				return "Basic Audio Depacketizer";
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BasicAudioDepacketizer"/> class.
		/// </summary>
		/// <param name="format">The format.</param>
		public BasicAudioDepacketizer(AudioFormat format)
			: base(format)
		{

		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BasicAudioDepacketizer"/> class.
		/// </summary>
		/// <param name="inputFormat">The input format.</param>
		/// <param name="outputFormat">The output format.</param>
		public BasicAudioDepacketizer(AudioFormat inputFormat, AudioFormat outputFormat)
			: base(inputFormat, outputFormat)
		{

		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BasicAudioDepacketizer" /> class.
		/// </summary>
		/// <param name="input">The input.</param>
		public BasicAudioDepacketizer(IAudioOutput input)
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
			// The data buffers are reassigned from the input after cloning, so the output refers
			// to the same data buffers as the input, whatever Clone itself produced.
			var clonedBuffer = inputBuffer.Clone();
			clonedBuffer.DataBuffers = inputBuffer.DataBuffers;
			// Only the format label changes to the output format; the payload bytes pass through
			// as received.
			clonedBuffer.Format = OutputFormat;
			// The frame is raised only after the buffer is added, so downstream sees the converted
			// buffer.
			frame.AddBuffer(clonedBuffer);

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
