namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// Defines the bit flags that can be used on a Matroska block.
	/// </summary>
	public class MatroskaBlockFlags
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="MatroskaBlockFlags"/> class.
		/// </summary>
		public MatroskaBlockFlags()
		{
		}

		/// <summary>
		/// Gets the no-lacing flag.
		/// </summary>
		/// <value>The no-lacing flag.</value>
		public static byte NoLacing
		{
			get
			{
				return (byte)0x00;
			}
		}

		/// <summary>
		/// Gets the Xiph-lacing flag.
		/// </summary>
		/// <value>The Xiph-lacing flag.</value>
		public static byte XiphLacing
		{
			get
			{
				return (byte)0x02;
			}
		}

		/// <summary>
		/// Gets the EBML-lacing flag.
		/// </summary>
		/// <value>The EBML-lacing flag.</value>
		public static byte EbmlLacing
		{
			get
			{
				// The lacing values sit in bits 1 and 2 of the flags byte. These constants are
				// compared against the whole byte, so a block with lacing plus other flags does
				// not match them.
				return (byte)0x06;
			}
		}

		/// <summary>
		/// Gets the fixed-size lacing flag.
		/// </summary>
		/// <value>The fixed-size lacing flag.</value>
		public static byte FixedSizeLacing
		{
			get
			{
				return (byte)0x04;
			}
		}

		/// <summary>
		/// Gets the invisible flag.
		/// </summary>
		/// <value>The invisible flag.</value>
		public static byte Invisible
		{
			get
			{
				// This bit marks a block that should be decoded but not shown.
				return (byte)0x08;
			}
		}
	}
}
