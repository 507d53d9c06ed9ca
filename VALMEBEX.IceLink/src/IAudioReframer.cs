namespace VALMEBEX.IceLink
{
	/// <summary>
	/// Provides reframing of input audio.
	/// </summary>
	public interface IAudioReframer
	{
		#region Methods

		/// <summary>
		/// Gets or sets whether timestamp resets are disabled.
		/// </summary>
		bool DisableTimestampReset { get; set; }

		/// <summary>
		/// Gets or sets whether timestamp resets are forced.
		/// </summary>
		bool ForceTimestampReset { get; set; }

		/// <summary>
		/// The interval used to trigger a timestamp reset. 
		/// </summary>
		int TimestampResetInterval { get; set; }

		/// <summary>
		/// Gets or sets the frame duration.
		/// </summary>
		double FrameDuration { get; set; }

		#endregion
	}
}
