using System;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// Represents arguments passed to the video render component during initialization.
	/// </summary>
	public class VideoRenderInitializeArgs : Serializable
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="VideoRenderInitializeArgs"/> class.
		/// </summary> 
		public VideoRenderInitializeArgs() : base()
		{
		}

		/// <summary>
		/// Gets or sets the local video stream.
		/// </summary>
		/// <value>
		/// The local video stream.
		/// </value> 
		public LocalMediaStream LocalStream { get; set; }

		/// <summary>
		/// Gets or sets the remote video stream.
		/// </summary>
		/// <value>
		/// The remote video stream.
		/// </value> 
		public MediaStream RemoteStream { get; set; }

		/// <summary>
		/// Gets the video clock rate.
		/// </summary>
		/// <value>
		/// The video clock rate.
		/// </value> 
		public int ClockRate { get; set; }

		/// <summary>
		/// Serializes initialization arguments to JSON.
		/// </summary>
		/// <returns>The initialization arguments as JSON.</returns>
		public string ToJson()
		{
			// Delegates to the static overload so both paths share one serializer.
			return ToJson(this);
		}

		/// <summary>
		/// Serializes initialization arguments to JSON.
		/// </summary>
		/// <param name="videoRenderInitializeArgs">The video render initialization arguments.</param>
		/// <returns>The initialization arguments as JSON.</returns>
		public static string ToJson(VideoRenderInitializeArgs videoRenderInitializeArgs)
		{
			// The serializer owns the JSON shape, so fields added here also need handling there.
			return Serializer.SerializeVideoRenderInitializeArgs( videoRenderInitializeArgs );
		}

		/// <summary>
		/// Deserialized initialization arguments from JSON.
		/// </summary>
		/// <param name="initializeArgsJson">The initialization arguments as JSON.</param>
		/// <returns>Reconstructed initialization arguments.</returns>
		public static VideoRenderInitializeArgs FromJson(string initializeArgsJson)
		{
			// Null handling for the input string is left to the serializer.
			return Serializer.DeserializeVideoRenderInitializeArgs(initializeArgsJson);
		}
	}
}
