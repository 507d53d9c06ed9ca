namespace VALMEBEX
{
	public partial class Binary
	{
		/// <summary>
		/// The one byte of an 8-bit value.
		/// </summary>
		public static byte[] ToBytes8( int value )
		{
			return new byte[] { (byte)value };
		}

		/// <summary>
		/// Reads an 8-bit value (0 to 255).
		/// </summary>
		public static int FromBytes8( byte[] input, int inputIndex )
		{
			return input[inputIndex];
		}
	}
}
