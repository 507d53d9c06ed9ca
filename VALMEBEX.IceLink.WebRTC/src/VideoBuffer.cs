using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// Represents a frame of video data, held in one or more planes.
	/// </summary>
	public class VideoBuffer : Dynamic
	{
		/// <summary>
		/// Encoded output per codec key, filled by Encode so each codec encodes this frame at most once.
		/// </summary>
		private Dictionary<string, byte[]> _EncodedData = new Dictionary<string, byte[]>();

		/// <summary>
		/// Creates a new instance of the video buffer class.
		/// </summary>
		/// <param name="width">The width in pixels.</param>
		/// <param name="height">The height in pixels.</param>
		/// <param name="plane">The single plane of data.</param>
		public VideoBuffer(int width, int height, VideoPlane plane)
			: this(width, height, plane, VideoFormat.Custom)
		{
		}

		/// <summary>
		/// Creates a new instance of the video buffer class.
		/// </summary>
		/// <param name="width">The width in pixels.</param>
		/// <param name="height">The height in pixels.</param>
		/// <param name="plane">The single plane of data.</param>
		/// <param name="format">The format of the data.</param>
		public VideoBuffer(int width, int height, VideoPlane plane, VideoFormat format)
			: this(width, height, 0, new VideoPlane[] { plane }, format)
		{
		}

		/// <summary>
		/// Creates a new instance of the video buffer class.
		/// </summary>
		/// <param name="width">The width in pixels.</param>
		/// <param name="height">The height in pixels.</param>
		/// <param name="rotate">The clockwise rotation, in degrees, needed to show the frame upright.</param>
		/// <param name="planes">The planes of data.</param>
		/// <param name="format">The format of the data.</param>
		public VideoBuffer(int width, int height, int rotate, VideoPlane[] planes, VideoFormat format)
		{
			Width = width;
			Height = height;
			Rotate = rotate;
			Planes = planes;
			Format = format;
			Encoded = false;
			// -1 means no presentation timestamp has been set.
			PresentationTimestamp = -1;
		}

		/// <summary>
		/// Gets or sets the width in pixels.
		/// </summary>
		public int Width { get; set; }

		/// <summary>
		/// Gets or sets the height in pixels.
		/// </summary>
		public int Height { get; set; }

		/// <summary>
		/// Gets or sets the clockwise rotation, in degrees, needed to show the frame upright.
		/// </summary>
		public int Rotate { get; set; }

		/// <summary>
		/// Gets or sets the planes of data.
		/// </summary>
		public VideoPlane[] Planes { get; set; }

		/// <summary>
		/// Gets or sets the first plane of data (the only one for packed formats).
		/// </summary>
		public VideoPlane Plane
		{
			get { return (Planes == null || Planes.Length == 0) ? null : Planes[0]; }
			set { Planes = (value == null) ? null : new VideoPlane[] { value }; }
		}

		/// <summary>
		/// Gets or sets the format of the data.
		/// </summary>
		public VideoFormat Format { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether the data is encoded.
		/// </summary>
		public bool Encoded { get; set; }

		/// <summary>
		/// Gets or sets the presentation timestamp.
		/// </summary>
		public long PresentationTimestamp { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether encoders should start again with a key frame.
		/// </summary>
		public bool ResetKeyFrame { get; set; }

		/// <summary>
		/// Gets or sets the frames a decoder produced before this one.
		/// </summary>
		public VideoBuffer[] PreviousBuffers { get; set; }

		/// <summary>
		/// Returns stored encoded data for the given codec key, or null.
		/// </summary>
		/// <param name="key">The key for the codec that encoded the data.</param>
		internal byte[] GetEncodedData(string key)
		{
			byte[] value;
			return _EncodedData.TryGetValue(key, out value) ? value : null;
		}

		/// <summary>
		/// Encode the frame using a video encoder.
		/// </summary>
		/// <param name="codec">The encoder to use.</param>
		/// <returns>The encoded frame.</returns>
		public byte[] Encode(VideoCodec codec)
		{
			byte[] value;
			if (!_EncodedData.TryGetValue(codec.Key, out value))
			{
				value = codec.EncodeInternal(this);
				// A null result is not cached, so the next call tries again.
				if (value != null)
				{
					_EncodedData[codec.Key] = value;
				}
			}
			return value;
		}

		/// <summary>
		/// Creates a black frame in packed RGB.
		/// </summary>
		/// <param name="width">The width in pixels.</param>
		/// <param name="height">The height in pixels.</param>
		public static VideoBuffer CreateBlack(int width, int height)
		{
			return new VideoBuffer(width, height, new VideoPlane(new byte[width * height * 3], width * 3), VideoFormat.RGB);
		}
	}
}
