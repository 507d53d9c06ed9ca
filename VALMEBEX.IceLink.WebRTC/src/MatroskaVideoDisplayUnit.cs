using VALMEBEX;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// <para>
	/// The <see cref="MatroskaVideoDisplayUnit"/> class contains a list of EBML video units.
	/// </para>
	/// </summary>
	public class MatroskaVideoDisplayUnit
	{
		/// <summary>
		/// Gets the pixels.
		/// </summary>
		/// <value>The pixels.</value>
		public static long Pixels
		{
			get { return 0; }
		}

		/// <summary>
		/// Gets the centimeters.
		/// </summary>
		/// <value>The centimeters.</value>
		public static long Centimeters
		{
			get { return 1; }
		}

		/// <summary>
		/// Gets the inches.
		/// </summary>
		/// <value>The inches.</value>
		public static long Inches
		{
			get { return 2; }
		}

		/// <summary>
		/// Gets the display aspect ratio.
		/// </summary>
		/// <value>The display aspect ratio.</value>
		public static long DisplayAspectRatio
		{
			get { return 3; }
		}
	}
}
