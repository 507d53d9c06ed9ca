using System;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// Arguments used to initialize an audio render provider.
	/// </summary>
	public class AudioRenderInitializeArgs : Serializable
	{
        /// <summary>
        /// Needs a public parameterless constructor so the serializer can build an instance when
        /// reading JSON.
        /// </summary>
        public AudioRenderInitializeArgs()
        {
        }

        /// <summary>
        /// Gets or sets the local media stream.
        /// </summary>
        /// <value>The local media stream.</value>
        public LocalMediaStream LocalStream { get; set; }

        /// <summary>
        /// Gets or sets the remote media stream.
        /// </summary>
        /// <value>The remote media stream.</value>
        public MediaStream RemoteStream { get; set; }

        /// <summary>
        /// Gets or sets the clock rate.
        /// </summary>
        /// <value>The clock rate.</value>
        public int ClockRate { get; set; }

        /// <summary>
        /// Gets or sets the channels.
        /// </summary>
        /// <value>The channels.</value>
        public int Channels { get; set; }

        /// <summary>
        /// Returns the JSON representation.
        /// </summary>
        /// <returns>The JSON representation.</returns>
		public String ToJson()
		{
			// Forwards to the static form so both paths produce the same JSON.
			return (AudioRenderInitializeArgs.ToJson(this));
		}

        /// <summary>
        /// Gets a JSON representation for the specified native object.
        /// </summary>
        /// <returns>A JSON representation.</returns>
        /// <param name="audioRenderInitializeArgs">The native object.</param>
		public static String ToJson(AudioRenderInitializeArgs audioRenderInitializeArgs)
		{
			return (Serializer.SerializeAudioRenderInitializeArgs(audioRenderInitializeArgs));
		}

        /// <summary>
        /// Creates a native object from the specified JSON representation.
        /// </summary>
        /// <returns>A native object.</returns>
        /// <param name="initializeArgsJson">A JSON representation.</param>
		public static AudioRenderInitializeArgs FromJson(String initializeArgsJson)
		{
			// The result depends entirely on the serializer; input that cannot be read may yield
			// null or throw.
			return (Serializer.DeserializeAudioRenderInitializeArgs(initializeArgsJson));
		}
	}
}
