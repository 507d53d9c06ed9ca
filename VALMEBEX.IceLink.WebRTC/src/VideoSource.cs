namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// Specifies a video source (for example, a built-in camera).
	/// </summary>
	public enum VideoSource
	{
		/// <summary>
		/// A camera.
		/// </summary>
		Camera = 0x01,
		/// <summary>
		/// A screen.
		/// </summary>
		Screen = 0x02
	}
}
