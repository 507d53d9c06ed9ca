using System;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// A base codec for data-channel frames.
	/// </summary>
	public abstract class DataChannelCodec : Codec
	{
		/// <summary>
		/// Abstract Encode method.
		/// </summary>
		public abstract Byte[] Encode(DataChannelBuffer frame);

		/// <summary>
		/// An abstract Decode method.
		/// </summary>
		/// <param name="encodedFrame">The encoded data frame.</param>
		/// <returns>The decoded data frame.</returns>
		public abstract DataChannelBuffer Decode(Byte[] encodedFrame, RTPPacket packet);

		/// <summary>
		/// An abstract Packetize method.
		/// </summary>
		public abstract RTPPacket[] Packetize(Byte[] encodedFrame, DataChannelBuffer frame);

		/// <summary>
		/// An abstract Depacketize method.
		/// </summary>
		public abstract Byte[] Depacketize(RTPPacket packet);

		/// <summary>
		/// Gets the extra byte count.
		/// </summary>
		public abstract Int32 GetExtraByteCount();

		/// <summary>
		/// Initializes a new instance of the <see cref="DataChannelCodec" /> class.
		/// </summary>
		protected DataChannelCodec()
		{
		}

		/// <summary>
		/// Initializes the current instance.
		/// </summary>
		/// <param name="usage">The usage of this codec (encode or decode).</param>
		/// <param name="conference">The conference this codec is associated with.</param>
		/// <param name="link">The <see cref="Link"/> this codec is associated with.</param>
		/// <param name="peerId">The peer ID of the peer this codec is associated with. Will be <c>null</c> in the local case.</param>
		/// <param name="peerState">The peer state this codec is associated with. Will be <c>null</c> in the local case.</param>
		/// <param name="encodingName">The encoding name.</param>
		/// <returns>True if this instance was initialized successfully, false if it was already initialized.</returns>
		public Boolean Initialize(CodecUsage usage, Conference conference, Link link, String peerId, Object peerState, String encodingName)
		{
			// Without an explicit clock rate, data-channel codecs use 90000 Hz.
			return Initialize(usage, conference, link, peerId, peerState, encodingName, 90000);
		}

		/// <summary>
		/// Initializes the current instance.
		/// </summary>
		/// <param name="usage">The usage of this codec (encode or decode).</param>
		/// <param name="conference">The conference this codec is associated with.</param>
		/// <param name="link">The <see cref="Link"/> this codec is associated with.</param>
		/// <param name="peerId">The peer ID of the peer this codec is associated with. Will be <c>null</c> in the local case.</param>
		/// <param name="peerState">The peer state this codec is associated with. Will be <c>null</c> in the local case.</param>
		/// <param name="encodingName">The encoding name.</param>
		/// <param name="clockRate">The clock rate, in hertz.</param>
		/// <returns>True if this instance was initialized successfully, false if it was already initialized.</returns>
		public virtual Boolean Initialize(CodecUsage usage, Conference conference, Link link, String peerId, Object peerState, String encodingName, Int32 clockRate)
		{
			return InitializeBase(usage, conference, link, peerId, peerState, encodingName, clockRate);
		}

		/// <summary>
		/// Gets the key for this codec.
		/// </summary>
		public String Key
		{
			get
			{
				return CreateKey(EncodingName, ClockRate);
			}
		}

		/// <summary>
		/// Creates a codec key.
		/// </summary>
		public static String CreateKey(String encodingName, Int32 clockRate)
		{
			// The name is upper-cased, so names differing only in case share a key. For example,
			// "abc" at 90000 gives "ABC:90000". A null encodingName throws.
			return String.Format("{0}:{1}", encodingName.ToUpper(), clockRate.ToString());
		}

		/// <summary>
		/// Internal implementation of Encode method.
		/// </summary>
		/// <param name="frame">The data frame.</param>
		/// <returns>The encoded data frame.</returns>
		internal Byte[] EncodeInternal(DataChannelBuffer frame)
		{
			// _Destroying is checked again after _Encoding is set. A destroy that began between
			// the two checks then skips the encode.
			if (!_Destroying)
			{
				_Encoding = true;
				// Returns null when the codec is destroying or when Encode throws. The exception
				// is logged, not rethrown.
				try
				{
					if (!_Destroying)
					{
						return Encode(frame);
					}
				}
				catch (Exception ex)
				{
					Log.Error(String.Format("Could not encode data-channel frame ({0}).", Key), ex);
				}
				finally
				{
					_Encoding = false;
				}
			}
			return null;
		}

		/// <summary>
		/// Internal implementation of Decode method.
		/// </summary>
		/// <param name="encodedFrame">The encoded data frame.</param>
		/// <returns>The decoded data frame.</returns>
		internal DataChannelBuffer DecodeInternal(Byte[] encodedFrame, RTPPacket packet)
		{
			if (!_Destroying)
			{
				// Uses the same double check as EncodeInternal. Null means the codec was
				// destroying or decoding failed.
				_Decoding = true;
				try
				{
					if (!_Destroying)
					{
						return Decode(encodedFrame, packet);
					}
				}
				catch (Exception ex)
				{
					Log.Error(String.Format("Could not decode data-channel frame ({0}).", Key), ex);
				}
				finally
				{
					_Decoding = false;
				}
			}
			return null;
		}
		
		/// <summary>
		/// Returns a <see cref="System.String"/> representation of this <see cref="DataChannelCodec"/> instance.
		/// </summary>
		/// <returns>A <see cref="System.String"/> that represents this instance.</returns>
		public override String ToString()
		{
			// For example, "X, 90000Hz". Unlike Key, the name keeps its case.
			return String.Format("{0}, {1}Hz", EncodingName, ClockRate.ToString());
		}
	}
}
