namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// Defines the bit flags that can be used on a Matroska simple block.
	/// </summary>
	public class MatroskaSimpleBlockFlags : MatroskaBlockFlags
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="MatroskaSimpleBlockFlags"/> class.
		/// </summary>
		public MatroskaSimpleBlockFlags()
		{
		}

		/// <summary>
		/// Gets the keyframe flag.
		/// </summary>
		/// <value>The keyframe flag.</value>
		public static byte Keyframe
		{
			get
			{
				// The top bit of the flags byte marks a keyframe. CastByte is used because 0x80
				// does not fit in a signed byte on platforms where that matters.
				return BitAssistant.CastByte(0x80);
			}
		}

		/// <summary>
		/// Gets the discardable flag.
		/// </summary>
		/// <value>The discardable flag.</value>
		public static byte Discardable
		{
			get
			{
				// The lowest bit marks the block as discardable.
				return 1;
			}
		}
	}
}
