using System.Linq;

namespace VALMEBEX.IceLink
{
	/// <summary>
	/// Represents jitter buffer config.
	/// </summary>
	public class JitterConfig
	{
		/// <summary>
		/// Instructs the instance not to use a buffer and immediately send packets onward without reordering.
		/// </summary>
		public bool DisableBuffering { get; set; }

		private int _BufferLength = 100;

		/// <summary>
		/// The length of the buffer in frames.
		/// </summary>
		public int BufferLength
		{
			get
			{
				return _BufferLength;
			}
			set
			{
				// Negative lengths are stored as 0.
				_BufferLength = MathAssistant.Max(value, 0);
			}
		}

		///<overloads>
		/// <summary>
		/// Initializes a new instance of the <see cref="JitterConfig"/> class.
		/// </summary>
		///</overloads>
		/// <summary>
		/// Initializes a new instance of the <see cref="JitterConfig"/> class.
		/// </summary>
		public JitterConfig()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="JitterConfig"/> class.
		/// </summary>
		public JitterConfig(int bufferLength)
		{
			BufferLength = bufferLength;
		}
	}
}
