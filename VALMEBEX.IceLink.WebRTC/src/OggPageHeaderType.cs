using VALMEBEX;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// <para>
	/// The <see cref="OggPageHeaderType"/> class contains a list of Ogg page header types.
	/// </para>
	/// </summary>
	public class OggPageHeaderType
	{
		/// <summary>
		/// Gets the none.
		/// </summary>
		/// <value>The none.</value>
		public static byte None
		{
			get { return 0x00; }
		}

		/// <summary>
		/// Gets the continued.
		/// </summary>
		/// <value>The continued.</value>
		public static byte IsContinued
		{
			get { return 0x01; }
		}

		/// <summary>
		/// Gets the begin.
		/// </summary>
		/// <value>The begin.</value>
		public static byte FirstPage
		{
			get { return 0x02; }
		}

		/// <summary>
		/// Gets the end.
		/// </summary>
		/// <value>The end.</value>
		public static byte LastPage
		{
			get { return 0x04; }
		}

		/// <summary>
		/// Gets all.
		/// </summary>
		/// <value>All.</value>
		public static byte All
		{
			get { return 0x07; }
		}
	}
}
