using System;
using System.Text;
using VALMEBEX;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// Video codec interface.
	/// </summary>
	public abstract class VideoCodec : Codec
	{
        protected VideoCodec()
        {
        }

        /// <summary>
        /// Video timestamps use the 90 kHz RTP clock.
        /// </summary>
        private static int _CaptureClockRate = 90000;
        /// <summary>
        /// Gets the capture clock rate.
        /// </summary>
		/// <value>The capture clock rate.</value>
        public static int CaptureClockRate
        {
            get
            {
                return (_CaptureClockRate);
            }
        }

		/// <summary>
		/// Initialize the codec for local media.
		/// </summary>
		/// <returns><c>true</c> if initialization succeeded, otherwise <c>false</c>.</returns>
		/// <param name="usage">Codec usage.</param>
		/// <param name="encodingName">Encoding name.</param>
        public bool Initialize(CodecUsage usage, String encodingName)
        {
			// Without a clock rate, video falls back to 90000.
			return(Initialize(usage, encodingName, 90000));
		}

		/// <summary>
		/// Initialize the codec for local media.
		/// </summary>
		/// <returns><c>true</c> if initialization succeeded, otherwise <c>false</c>.</returns>
		/// <param name="usage">Codec usage.</param>
		/// <param name="encodingName">Encoding name.</param>
		/// <param name="clockRate">Clock rate.</param>
        public bool Initialize(CodecUsage usage, String encodingName, int clockRate)
        {
			// Local media has no conference, link or peer, so those are passed as null.
			return (Initialize(usage, null, null, null, null, encodingName, clockRate));
		}

		/// <summary>
		/// Initialize the codec.
		/// </summary>
		/// <returns><c>true</c> if initialization succeeded, otherwise <c>false</c>.</returns>
		/// <param name="usage">Codec usage.</param>
		/// <param name="conference">Conference.</param>
		/// <param name="link">Link.</param>
		/// <param name="peerId">Peer id.</param>
		/// <param name="peerState">Peer state.</param>
		/// <param name="encodingName">Encoding name.</param>
		public bool Initialize(CodecUsage usage, Conference conference, Link link, String peerId, Object peerState, String encodingName)
		{
			return(Initialize(usage, conference, link, peerId, peerState, encodingName, 90000));
		}

		/// <summary>
		/// Initialize the codec.
		/// </summary>
		/// <returns><c>true</c> if initialization succeeded, otherwise <c>false</c>.</returns>
		/// <param name="usage">Codec usage.</param>
		/// <param name="conference">Conference.</param>
		/// <param name="link">Link.</param>
		/// <param name="peerId">Peer id.</param>
		/// <param name="peerState">Peer state.</param>
		/// <param name="encodingName">Encoding name.</param>
		/// <param name="clockRate">Clock rate.</param>
		public virtual bool Initialize(CodecUsage usage, Conference conference, Link link, String peerId, Object peerState, String encodingName, int clockRate)
        {
			return (InitializeBase(usage, conference, link, peerId, peerState, encodingName, clockRate));
        }

        /// <summary>
		/// Encodes a video frame with the implementing codec.
        /// </summary>
        /// <param name="frame">The video frame.</param>
		/// <returns>The encoded data.</returns>
		public abstract byte[] Encode(VideoBuffer frame);

		/// <summary>
		/// Decodes an encoded frame with the implementing codec.
		/// </summary>
		/// <param name="encodedFrame">Encoded frame.</param>
		/// <returns>The video frame buffer.</returns>
		public abstract VideoBuffer Decode(byte[] encodedFrame);

		/// <summary>
		/// Checks whether the decoder needs a key frame before generating a frame.
		/// </summary>
        /// <returns>Whether the decoder needs a key frame.</returns>
        public abstract bool DecoderNeedsKeyFrame();

        /// <summary>
        /// Packetizes the encoded data of a frame into an array of RTP packets.
        /// </summary>
        /// <param name="encodedFrame">The encoded data.</param>
        /// <returns>An array of RTP packets.</returns>
        public abstract RTPPacket[] Packetize(byte[] encodedFrame);

        /// <summary>
        /// Depacketizes an RTP packet into the an array of bytes containing the encoded data.
        /// </summary>
        /// <param name="packet">The RTP packet.</param>
        /// <returns>The encoded data.</returns>
        public abstract byte[] Depacketize(RTPPacket packet);

		/// <summary>
		/// Used internally only.
		/// </summary>
		/// <value>The key.</value>
	    public String Key
	    {
	        get
	        {
	            return (CreateKey(EncodingName, ClockRate));
	        }
	    }

		/// <summary>
		/// Creates the key for the codec parameters.
		/// </summary>
		/// <returns>The key.</returns>
		/// <param name="encodingName">Encoding name.</param>
		/// <param name="clockRate">Clock rate.</param>
		public static String CreateKey(String encodingName, int clockRate)
		{
			// The encoding name is upper-cased so keys match regardless of case, e.g. "vp8" at
			// 90000 gives "VP8:90000". A null name throws.
			return(String.Format("{0}:{1}", encodingName.ToUpper(), clockRate.ToString()));
		}

        /// <summary>
        /// Returns null while the codec is being destroyed or if encoding throws; errors are
        /// logged, not passed on.
        /// </summary>
        internal byte[] EncodeInternal(VideoBuffer frame)
        {
			if (!_Destroying)
			{
				_Encoding = true;
				try
				{
					// Checked again after raising the flag, in case destruction began between the
					// first check and setting _Encoding.
					if (!_Destroying)
					{
						return (Encode(frame));
					}
				}
				catch (Exception ex)
				{
					Log.Error(String.Format("Could not encode video frame ({0}).", this.Key), ex);
				}
				finally
				{
					_Encoding = false;
				}
			}

			return(null);
        }

        /// <summary>
        /// Returns null while the codec is being destroyed or if decoding throws; errors are
        /// logged, not passed on.
        /// </summary>
        internal VideoBuffer DecodeInternal(byte[] encodedFrame)
		{
			if (!_Destroying)
			{
				_Decoding = true;
				try
				{
					// Checked again after raising the flag, in case destruction began in between.
					if (!_Destroying)
					{
						return (Decode(encodedFrame));
					}
				}
				catch (Exception ex)
				{
					Log.Error(String.Format("Could not decode video frame ({0}).", this.Key), ex);
				}
				finally
				{
					_Decoding = false;
				}
			}

			return (null);
        }

        /// <summary>
        /// Returns a string representation.
        /// </summary>
        /// <returns>A string representation.</returns>
		public override String ToString()
		{
			return (String.Format("{0}, {1}Hz", EncodingName, ClockRate.ToString()));
		}
	}
}
