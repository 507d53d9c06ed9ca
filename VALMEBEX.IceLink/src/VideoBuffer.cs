using System;

namespace VALMEBEX.IceLink
{
	/// <summary>
	/// Represents a buffer of video data, with a format descriptor and dimensions.
	/// </summary>
	public class VideoBuffer : MediaBuffer<VideoFormat, VideoBuffer>
	{
		/// <summary>
		/// Gets or sets the stride. Must be specified when using non-packed data where one U value is used for multiple pixels.
		/// </summary>
		public int Stride
		{
			// The single-stride view is the first plane's stride, which is 0 when no strides are
			// set. Setting it replaces the whole array with a one-element array, dropping any
			// chroma strides.
			get { int[] l_oStrides = this.Strides; return (l_oStrides == null) ? 0 : l_oStrides[0]; }
			set { this.Strides = new int[] { value }; }
		}

		/// <summary>
		/// Gets or sets the stride for all of the buffer's planes.
		/// </summary>
		public int[] Strides { get; set; }

		int _Width;
		/// <summary>
		/// Gets or sets the width of the buffer.
		/// </summary>
		public int Width
		{
			get { return _Width; }
			// Odd sizes are rounded down to even, so 641 becomes 640. Chroma subsampling and the
			// 2x2 loops in ConvertRgbaToYuv rely on even dimensions. The value -1 is kept as is.
			set { if (value != -1 && value % 2 > 0) value--; _Width = value; }
		}

		int _Height;
		/// <summary>
		/// Gets or sets the height of the buffer.
		/// </summary>
		public int Height
		{
			get { return _Height; }
			// Same even-size rule as Width: 481 becomes 480, and -1 is kept.
			set { if (value != -1 && value % 2 > 0) value--; _Height = value; }
		}

		int _Orientation = 0;
		/// <summary>
		/// Gets or sets the orientation of the buffer. Can be 0, 90, 180 or 270.
		/// </summary>
		public int Orientation
		{
			get { return _Orientation; }
			// Only multiples of 90 in 0 to 270 are accepted. Any other value throws, and this
			// includes values read back in FromJson.
			set { if (value == 0 || value == 90 || value == 180 || value == 270) { _Orientation = value; } else { throw new Exception("Video orientation can only be 0, 90, 180 or 270."); } }
		}

		/// <summary>
		/// Gets or sets whether or not the buffer is horizontally mirrored.
		/// </summary>
		public bool HorizontallyMirrored { get; set; }

		/// <summary>
		/// Gets or sets whether or not the buffer is vertically mirrored.
		/// </summary>
		public bool VerticallyMirrored { get; set; }
			
		/// <summary>
		/// Gets how many degrees to rotate the image to display it with the correct orientation.
		/// </summary>
		public int RotationRequired
		{
			// Combines orientation with mirroring. Two mirrors equal a 180 degree turn, so 270
			// with both mirrors gives 450 % 360 = 90. A vertical mirror alone reflects the angle,
			// so 90 becomes 270 and 0 becomes 360 % 360 = 0. A horizontal mirror alone adds 180
			// only at 0 or 180, so 90 and 270 stay unchanged.
			get
			{
				int l_iOrientation = this.Orientation;
				if (this.VerticallyMirrored && this.HorizontallyMirrored)
				{
					l_iOrientation += 180;
				}
				else if (this.VerticallyMirrored)
				{
					l_iOrientation = 360 - l_iOrientation;
				}
				else if (this.HorizontallyMirrored)
				{
					if (this.Orientation == 0 || this.Orientation == 180)
					{
						l_iOrientation += 180;
					}
				}

				return l_iOrientation % 360;
			}
		}

		/// <summary>
		/// Gets whether or not the data needs to be inverted on the y-axis to be displayed correctly.
		/// </summary>
		public bool InversionRequired
		{
			// Exactly one mirror needs a flip. Both mirrors together are already folded into
			// RotationRequired as 180 degrees and need no flip.
			get { return this.VerticallyMirrored ^ this.HorizontallyMirrored; }
		}

		/// <summary>
		/// Gets whether or not the image needs to be transformed at all to be displayed correctly.
		/// </summary>
		public bool TransformRequired
		{
			get { return this.RotationRequired != 0 || this.InversionRequired; }
		}

		/// <summary>
		/// Copies the transformation attributes from a source buffer onto this buffer.
		/// </summary>
		/// <param name="sourceBuffer">The source buffer.</param>
		public void CopyTransformationAttributes(VideoBuffer sourceBuffer)
		{
			this.Orientation = sourceBuffer.Orientation;
			this.HorizontallyMirrored = sourceBuffer.HorizontallyMirrored;
			this.VerticallyMirrored = sourceBuffer.VerticallyMirrored;
		}

		/// <summary>
		/// Resets the transformation attributes on this buffer.
		/// </summary>
		public void ResetTransformationAttributes()
		{
			this.Orientation = 0;
			this.HorizontallyMirrored = false;
			this.VerticallyMirrored = false;
		}

		/// <summary>
		/// Gets whether or not this buffer has raw video data.
		/// </summary>
		public bool IsRaw
		{
			get { VideoFormat l_oFormat = this.Format; return l_oFormat != null ? l_oFormat.IsRaw : false; }
		}

		/// <summary>
		/// Gets whether or not this buffer has raw YUV video data.
		/// </summary>
		public bool IsYuvType
		{
			get { VideoFormat l_oFormat = this.Format; return l_oFormat != null ? l_oFormat.IsYuvType : false; }
		}

		/// <summary>
		/// Gets whether or not this buffer has raw RGB(A) video data.
		/// </summary>
		public bool IsRgbType
		{
			get { VideoFormat l_oFormat = this.Format; return l_oFormat != null ? l_oFormat.IsRgbType : false; }
		}

		/// <summary>
		/// Gets whether or not this buffer has raw RGBA video data.
		/// </summary>
		public bool IsRgbaType
		{
			get { VideoFormat l_oFormat = this.Format; return l_oFormat != null ? l_oFormat.IsRgbaType : false; }
		}

		/// <summary>
		/// Gets whether or not this buffer has raw I420 video data.
		/// </summary>
		public bool IsI420
		{
			get { VideoFormat l_oFormat = this.Format; return l_oFormat != null ? l_oFormat.IsI420 : false; }
		}

		/// <summary>
		/// Gets whether or not this buffer has raw YV12 video data.
		/// </summary>
		public bool IsYv12
		{
			get { VideoFormat l_oFormat = this.Format; return l_oFormat != null ? l_oFormat.IsYv12 : false; }
		}

		/// <summary>
		/// Gets whether or not this buffer has raw NV12 video data.
		/// </summary>
		public bool IsNv12
		{
			get { VideoFormat l_oFormat = this.Format; return l_oFormat != null ? l_oFormat.IsNv12 : false; }
		}

		/// <summary>
		/// Gets whether or not this buffer has raw NV21 video data.
		/// </summary>
		public bool IsNv21
		{
			get { VideoFormat l_oFormat = this.Format; return l_oFormat != null ? l_oFormat.IsNv21 : false; }
		}

		/// <summary>
		/// Gets whether or not this buffer has raw RGB video data.
		/// </summary>
		public bool IsRgb
		{
			get { VideoFormat l_oFormat = this.Format; return l_oFormat != null ? l_oFormat.IsRgb : false; }
		}

		/// <summary>
		/// Gets whether or not this buffer has raw BGR video data.
		/// </summary>
		public bool IsBgr
		{
			get { VideoFormat l_oFormat = this.Format; return l_oFormat != null ? l_oFormat.IsBgr : false; }
		}

		/// <summary>
		/// Gets whether or not this buffer has raw RGBA video data.
		/// </summary>
		public bool IsRgba
		{
			get { VideoFormat l_oFormat = this.Format; return l_oFormat != null ? l_oFormat.IsRgba : false; }
		}

		/// <summary>
		/// Gets whether or not this buffer has raw BGRA video data.
		/// </summary>
		public bool IsBgra
		{
			get { VideoFormat l_oFormat = this.Format; return l_oFormat != null ? l_oFormat.IsBgra : false; }
		}

		/// <summary>
		/// Gets whether or not this buffer has raw ARGB video data.
		/// </summary>
		public bool IsArgb
		{
			get { VideoFormat l_oFormat = this.Format; return l_oFormat != null ? l_oFormat.IsArgb : false; }
		}

		/// <summary>
		/// Gets whether or not this buffer has raw ABGR video data.
		/// </summary>
		public bool IsAbgr
		{
			get { VideoFormat l_oFormat = this.Format; return l_oFormat != null ? l_oFormat.IsAbgr : false; }
		}

		/// <summary>
		/// Gets whether or not this buffer has VP8 video data.
		/// </summary>
		public bool IsVp8
		{
			get { VideoFormat l_oFormat = this.Format; return l_oFormat != null ? l_oFormat.IsVp8 : false; }
		}

		/// <summary>
		/// Gets whether or not this buffer has VP9 video data.
		/// </summary>
		public bool IsVp9
		{
			get { VideoFormat l_oFormat = this.Format; return l_oFormat != null ? l_oFormat.IsVp9 : false; }
		}

		/// <summary>
		/// Gets whether or not this buffer has H264 video data.
		/// </summary>
		public bool IsH264
		{
			get { VideoFormat l_oFormat = this.Format; return l_oFormat != null ? l_oFormat.IsH264 : false; }
		}

		/// <summary>
		/// Gets whether or not this buffer has H265 video data.
		/// </summary>
		public bool IsH265
		{
			get { VideoFormat l_oFormat = this.Format; return l_oFormat != null ? l_oFormat.IsH265 : false; }
		}

		bool _IsMuted;

		/// <summary>
		/// Gets whether or not the buffer is raw video data that is muted.
		/// </summary>
		public override bool IsMuted
		{
			get { return _IsMuted; }
		}

		internal void SetIsMuted(bool value)
		{
			_IsMuted = value;
		}

		/// <summary>
		/// Gets whether or not this buffer is in packed mode.
		/// </summary>
		public bool IsPacked
		{
			// Packed means all planes share one DataBuffer. Planar means one DataBuffer per plane,
			// for example three for I420 and two for NV12.
			get { return this.DataBuffers.Length == 1; }
		}

		/// <summary>
		/// Gets whether or not this buffer is in planar mode.
		/// </summary>
		public bool IsPlanar
		{
			get { return this.DataBuffers.Length > 1; }
		}

		/// <summary>
		/// Mutes the video buffer, if it is raw data.
		/// </summary>
		/// <returns>True if muted.</returns>
		public override bool Mute()
		{
			if (!_IsMuted)
			{
				// Muting writes black in place, so the pixel data itself is changed. A buffer
				// already flagged as muted is left alone and still reports true.
				if (this.Format.IsRgbType)
				{
					this.DataBuffer.Set((byte)0);
				}
				else if (this.Format.IsRgbaType)
				{
					// The three zeroed bytes start at l_iAIndex and the single 255 byte sits at
					// l_iRgbIndex. For BGRA/RGBA that zeroes bytes 0 to 2 and writes 255 at byte
					// 3. For ARGB/ABGR it writes 255 at byte 0 and zeroes bytes 1 to 3.
					var l_oDataBuffer = this.DataBuffer;
					var l_iAIndex = 1;
					var l_iRgbIndex = 0;
					if (this.Format.IsBgra || this.Format.IsRgba)
					{
						l_iAIndex = 0;
						l_iRgbIndex = 3;
					}

					for (var i = 0; i < l_oDataBuffer.Length; i += 4)
					{
						l_oDataBuffer.Set((byte)0, i + l_iAIndex, 3);
						l_oDataBuffer.Set(BitAssistant.CastByte(255), i + l_iRgbIndex, 1);
					}
				}
				else if (this.Format.IsYuvType)
				{
					var l_aoDataBuffers = this.DataBuffers;
					if (this.IsPacked)
					{
						// Packed YUV: the first Width * Height bytes are luma and are set to 0.
						// Every byte after them is chroma and is set to 128, the neutral value, so
						// the frame is black rather than green.
						var l_iSize = this.Width * this.Height;
						var l_oDataBuffer = l_aoDataBuffers[0];
						l_oDataBuffer.Set((byte)0, 0, l_iSize);
						l_oDataBuffer.Set(BitAssistant.CastByte(128), l_iSize);
					}
					else if (this.IsPlanar)
					{
						// Planar YUV: plane 0 is luma and is zeroed. Every later plane is chroma
						// and is set to 128.
						l_aoDataBuffers[0].Set((byte)0);
						for (var i = 1; i < l_aoDataBuffers.Length; i++)
						{
							l_aoDataBuffers[i].Set(BitAssistant.CastByte(128));
						}
					}
				}
				else
				{
					// Encoded formats cannot be blanked by writing bytes. They return false and
					// the muted flag stays unset.
					return false;
				}

				_IsMuted = true;
			}

			return true;
		}

		/// <summary>
		/// Creates a new instance of the <see cref="VideoBuffer"/> class for JSON deserialization.
		/// </summary>
		protected VideoBuffer()
		{
		}

		/// <summary>
		/// Creates a new instance of the <see cref="VideoBuffer"/> class, with specified dimensions, data and format.
		/// </summary>
		/// <param name="width">The width.</param>
		/// <param name="height">The height.</param>
		/// <param name="dataBuffer">The data buffer.</param>
		/// <param name="format">The format.</param>
		public VideoBuffer(int width, int height, DataBuffer dataBuffer, VideoFormat format)
			: base(dataBuffer, format)
		{
			this.Width = width;
			this.Height = height;
			// GetDefaultStrides reads IsPacked, which reads DataBuffers. This only works because
			// the base constructor has already stored the buffers.
			this.Strides = this.GetDefaultStrides(width, format);
		}

		/// <summary>
		/// Creates a new instance of the <see cref="VideoBuffer"/> class, with specified dimensions, data and format.
		/// </summary>
		/// <param name="width">The width.</param>
		/// <param name="height">The height.</param>
		/// <param name="dataBuffers">The data buffers.</param>
		/// <param name="format">The format.</param>
		public VideoBuffer(int width, int height, DataBuffer[] dataBuffers, VideoFormat format)
			: base(dataBuffers, format)
		{
			this.Width = width;
			this.Height = height;
			this.Strides = this.GetDefaultStrides(width, format);
		}

		/// <summary>
		/// Creates a new instance of the <see cref="VideoBuffer"/> class, with specified dimensions, stride, data and format.
		/// </summary>
		/// <param name="width">The width.</param>
		/// <param name="height">The height.</param>
		/// <param name="stride">The stride.</param>
		/// <param name="dataBuffer">The data buffer.</param>
		/// <param name="format">The format.</param>
		public VideoBuffer(int width, int height, int stride, DataBuffer dataBuffer, VideoFormat format)
			: base(dataBuffer, format)
		{
			this.Width = width;
			this.Height = height;
			// With an explicit stride, no default strides are computed, and the buffer holds a
			// single-entry Strides array.
			this.Stride = stride;
		}

		/// <summary>
		/// Creates a new instance of the <see cref="VideoBuffer"/> class, with specified dimensions, strides, data and format.
		/// </summary>
		/// <param name="width">The width.</param>
		/// <param name="height">The height.</param>
		/// <param name="strides">The strides.</param>
		/// <param name="dataBuffers">The data buffers.</param>
		/// <param name="format">The format.</param>
		public VideoBuffer(int width, int height, int[] strides, DataBuffer[] dataBuffers, VideoFormat format)
			: base(dataBuffers, format)
		{
			this.Width = width;
			this.Height = height;
			this.Strides = strides;
		}

		/// <summary>
		/// Returns a deep copy of this buffer.
		/// </summary>
		/// <returns>A deep copy of this buffer.</returns>
		public override VideoBuffer Clone()
		{
			var l_oVideoBuffer = base.Clone();
			// The clone receives the same strides array instance, not a copy of it.
			l_oVideoBuffer.Strides = this.Strides;
			l_oVideoBuffer.Width = this.Width;
			l_oVideoBuffer.Height = this.Height;
			l_oVideoBuffer.Orientation = this.Orientation;
			l_oVideoBuffer.HorizontallyMirrored = this.HorizontallyMirrored;
			l_oVideoBuffer.VerticallyMirrored = this.VerticallyMirrored;
			// The field is copied directly because IsMuted has no public setter.
			l_oVideoBuffer._IsMuted = _IsMuted;
			return l_oVideoBuffer;
		}

		/// <summary>
		/// Creates a buffer of a derived type.
		/// </summary>
		/// <returns>A buffer of a derived type.</returns>
		protected override VideoBuffer CreateInstance()
		{
			return new VideoBuffer();
		}

		/// <summary>
		/// Gets whether or not the video buffer is a key frame.
		/// </summary>
		public virtual bool IsKeyFrame
		{
			get
			{
				// Raw formats fall through and count as key frames, since every raw frame stands
				// alone.
				if (this.Format.IsVp8 || this.Format.IsVp9 || this.Format.IsH264 || this.Format.IsH265)
				{
					var l_oDataBuffer = this.DataBuffer;
					if (l_oDataBuffer == null) return false;
					// Packetized data still carries the RTP payload header. The fragment parser
					// strips it so the codec check sees the frame bytes.
					if (this.Format.IsPacketized)
					{
						VideoFragment l_oFragment = null;
						if (this.Format.IsVp8)
						{
							l_oFragment = new VALMEBEX.IceLink.Vp8.Fragment(this.RtpHeader, l_oDataBuffer);
							// For VP8 and VP9 only the first fragment of a frame is inspected, and
							// any later fragment reports false. H264 and H265 fragments are
							// checked whatever their position.
							if (!l_oFragment.First) return false;
						}
						else if (this.Format.IsVp9)
						{
							l_oFragment = new VALMEBEX.IceLink.Vp9.Fragment(this.RtpHeader, l_oDataBuffer);
							if (!l_oFragment.First) return false;
						}
						else if (this.Format.IsH264)
						{
							l_oFragment = new VALMEBEX.IceLink.H264.Fragment(this.RtpHeader, l_oDataBuffer);
						}
						else if (this.Format.IsH265)
						{
							l_oFragment = new VALMEBEX.IceLink.H265.Fragment(this.RtpHeader, l_oDataBuffer);
						}
						l_oDataBuffer = l_oFragment.Buffer;
					}
					if (this.Format.IsVp8)
					{
						return VALMEBEX.IceLink.Vp8.Utility.IsKeyFrame(l_oDataBuffer);
					}
					else if (this.Format.IsVp9)
					{
						return VALMEBEX.IceLink.Vp9.Utility.IsKeyFrame(l_oDataBuffer);
					}
					else if (this.Format.IsH264)
					{
						return VALMEBEX.IceLink.H264.Utility.IsKeyFrame(l_oDataBuffer);
					}
					else if (this.Format.IsH265)
					{
						return VALMEBEX.IceLink.H265.Utility.IsKeyFrame(l_oDataBuffer);
					}
				}
				
				return true;
			}
		}

		private int[] GetDefaultStrides(int width, VideoFormat format)
		{
			if (format.IsRgbType)
			{
				return new int[] { width * 3 };
			}
			else if (format.IsRgbaType)
			{
				return new int[] { width * 4 };
			}
			else if (format.IsI420 || format.IsYv12)
			{
				if (this.IsPacked)
				{
					return new int[] { width };
				}
				else
				{
					// Planar I420/YV12 chroma planes are half as wide as luma: width 640 gives
					// strides 640, 320, 320.
					return new int[] { width, width / 2, width / 2 };
				}
			}
			else if (format.IsNv12 || format.IsNv21)
			{
				if (this.IsPacked)
				{
					return new int[] { width };
				}
				else
				{
					// The planar NV12/NV21 UV plane holds interleaved pairs, so a chroma row is as
					// many bytes as a luma row.
					return new int[] { width, width };
				}
			}
			else if (format.Name == VideoFormat.Vp8Name || format.Name == VideoFormat.Vp9Name || format.Name == VideoFormat.H264Name || format.Name == VideoFormat.H265Name || format.Name == VideoFormat.RedName || format.Name == VideoFormat.UlpFecName)
			{
				// Encoded and FEC/RED payloads have no row layout, so their stride is 0.
				return new int[] { 0 };
			}
			else
			{
				// Formats not listed above throw. Every constructor that derives default strides
				// therefore rejects unknown formats.
				throw new Exception("Unsupported video format '" + format.Name + "'.");
			}
		}

		/// <summary>
		/// Gets the minimum buffer length needed for a raw video frame with the specified dimensions and format.
		/// </summary>
		/// <param name="width">The width.</param>
		/// <param name="height">The height.</param>
		/// <param name="formatName">The format name.</param>
		/// <returns>The minimum buffer length, or -1 if the format is not supported.</returns>
		public static int GetMinimumBufferLength(int width, int height, string formatName)
		{
			var l_iWidth = width;
			var l_iHeight = height;
			var l_iPixels = l_iWidth * l_iHeight;

			if (formatName == VideoFormat.BgrName || formatName == VideoFormat.RgbName)
			{
				return l_iPixels * 3;
			}
			else if (formatName == VideoFormat.BgraName || formatName == VideoFormat.RgbaName || formatName == VideoFormat.AbgrName || formatName == VideoFormat.ArgbName)
			{
				return l_iPixels * 4;
			}
			else if (formatName == VideoFormat.Nv12Name || formatName == VideoFormat.Nv21Name || formatName == VideoFormat.I420Name || formatName == VideoFormat.Yv12Name)
			{
				// YUV 4:2:0 needs one luma byte per pixel plus half as much again for chroma.
				// Example: 640x480 gives 307200 * 1.5 = 460800 bytes.
				return (int)(l_iPixels * 1.5);
			}
			else
			{
				Log.Error(string.Format("Could not get minimum buffer length. Format '{0}' is not supported.", formatName));
				return -1;
			}
		}

		/// <summary>
		/// Creates a custom video buffer with specified dimensions and color.
		/// </summary>
		/// <param name="width">The width.</param>
		/// <param name="height">The height.</param>
		/// <param name="red">The red value.</param>
		/// <param name="green">The green value.</param>
		/// <param name="blue">The blue value.</param>
		/// <param name="formatName">The video format name.</param>
		/// <returns>A custom video buffer.</returns>
		public static VideoBuffer CreateCustom(int width, int height, int red, int green, int blue, string formatName)
		{
			return VideoBuffer.CreateCustom(width, height, red, green, blue, formatName, null);
		}

		/// <summary>
		/// Creates a custom video buffer with specified dimensions and color.
		/// </summary>
		/// <param name="width">The width.</param>
		/// <param name="height">The height.</param>
		/// <param name="red">The red value.</param>
		/// <param name="green">The green value.</param>
		/// <param name="blue">The blue value.</param>
		/// <param name="formatName">The video format name.</param>
		/// <param name="buffer">The buffer.</param>
		/// <returns>A custom video buffer.</returns>
		public static VideoBuffer CreateCustom(int width, int height, int red, int green, int blue, string formatName, DataBuffer buffer)
		{
			var l_iMinimumBufferLength = GetMinimumBufferLength(width, height, formatName);
			if (l_iMinimumBufferLength == -1)
			{
				throw new Exception(string.Format("Could not create custom video buffer. Format '{0}' is not supported.", formatName));
			}

			if (buffer == null)
			{
				buffer = DataBuffer.Allocate(l_iMinimumBufferLength);
			}
			// A caller-supplied buffer may be larger than needed. Only the first minimum-length
			// bytes are written, and a smaller buffer throws.
			if (buffer.Length < l_iMinimumBufferLength)
			{
				throw new Exception(string.Format("Buffer too small. Minimum buffer length is {0} but buffer length is {1}.", l_iMinimumBufferLength.ToString(), buffer.Length.ToString()));
			}

			var l_bBgr = VideoFormat.BgrName.Equals(formatName, StringComparison.OrdinalIgnoreCase);
			var l_bRgb = VideoFormat.RgbName.Equals(formatName, StringComparison.OrdinalIgnoreCase);
			var l_bRgbType = l_bBgr || l_bRgb;
			var l_bBgra = VideoFormat.BgraName.Equals(formatName, StringComparison.OrdinalIgnoreCase);
			var l_bRgba = VideoFormat.RgbaName.Equals(formatName, StringComparison.OrdinalIgnoreCase);
			var l_bAbgr = VideoFormat.AbgrName.Equals(formatName, StringComparison.OrdinalIgnoreCase);
			var l_bArgb = VideoFormat.ArgbName.Equals(formatName, StringComparison.OrdinalIgnoreCase);
			var l_bRgbaType = l_bBgra || l_bRgba || l_bAbgr || l_bArgb;
			var l_bI420 = VideoFormat.I420Name.Equals(formatName, StringComparison.OrdinalIgnoreCase);
			var l_bYv12 = VideoFormat.Yv12Name.Equals(formatName, StringComparison.OrdinalIgnoreCase);
			var l_bNv12 = VideoFormat.Nv12Name.Equals(formatName, StringComparison.OrdinalIgnoreCase);
			var l_bNv21 = VideoFormat.Nv21Name.Equals(formatName, StringComparison.OrdinalIgnoreCase);
			var l_bYuvType = l_bI420 || l_bYv12 || l_bNv12 || l_bNv21;

			var l_iPixels = width * height;

			if (l_bRgbType)
			{
				// A grey colour has equal bytes in every position, so the whole buffer is filled
				// at once. With a larger caller buffer this also overwrites the bytes past the
				// frame.
				if (red == green && red == blue)
				{
					buffer.Set(BitAssistant.CastByte(red));
				}
				else
				{
					var l_iIndex = 0;
					if (l_bBgr)
					{
						for (var i = 0; i < l_iPixels; i++)
						{
							buffer.Write8(blue, l_iIndex++);
							buffer.Write8(green, l_iIndex++);
							buffer.Write8(red, l_iIndex++);
						}
					}
					else
					{
						for (var i = 0; i < l_iPixels; i++)
						{
							buffer.Write8(red, l_iIndex++);
							buffer.Write8(green, l_iIndex++);
							buffer.Write8(blue, l_iIndex++);
						}
					}
				}
			}
			else if (l_bRgbaType)
			{
				var l_iIndex = 0;
				// Solid colours are always written fully opaque.
				var l_iAlpha = (int)255;
				if (l_bBgra)
				{
					for (var i = 0; i < l_iPixels; i++)
					{
						buffer.Write8(blue, l_iIndex++);
						buffer.Write8(green, l_iIndex++);
						buffer.Write8(red, l_iIndex++);
						buffer.Write8(l_iAlpha, l_iIndex++);
					}
				}
				else if (l_bRgba)
				{
					for (var i = 0; i < l_iPixels; i++)
					{
						buffer.Write8(red, l_iIndex++);
						buffer.Write8(green, l_iIndex++);
						buffer.Write8(blue, l_iIndex++);
						buffer.Write8(l_iAlpha, l_iIndex++);
					}
				}
				else if (l_bAbgr)
				{
					for (var i = 0; i < l_iPixels; i++)
					{
						buffer.Write8(l_iAlpha, l_iIndex++);
						buffer.Write8(blue, l_iIndex++);
						buffer.Write8(green, l_iIndex++);
						buffer.Write8(red, l_iIndex++);
					}
				}
				else if (l_bArgb)
				{
					for (var i = 0; i < l_iPixels; i++)
					{
						buffer.Write8(l_iAlpha, l_iIndex++);
						buffer.Write8(red, l_iIndex++);
						buffer.Write8(green, l_iIndex++);
						buffer.Write8(blue, l_iIndex++);
					}
				}
			}
			else if (l_bYuvType)
			{
				// formula: https://en.wikipedia.org/wiki/YUV, http://avisynth.nl/index.php/ConvertToYV12
				var l_iYBufferStart = (int)0;
				var l_iPixelsPerValue = (int)4;
				// A colour is turned into one Y, U and V value shared by every pixel. The results
				// are truncated, and U and V are centred on 128. Example: black gives Y 0, U 128,
				// V 128. Red 255 gives Y 76, U 85, V 255.
				var l_iYValue = (int)(0.299 * red + 0.587 * green + 0.110004 * blue);
				var l_iUValue = (int)(-0.168736 * red + -0.331264 * green + 0.5 * blue) + 128;
				var l_iVValue = (int)(0.5 * red + -0.418688 * green + -0.081312 * blue) + 128;
				var l_iPacketedUBufferStart = l_iPixels;
				// The packed layout is luma, then one chroma plane of pixels / 4 bytes, then the
				// other. Example: 640x480 puts the first chroma plane at 307200 and the second at
				// 384000.
				var l_iPacketedVBufferStart = l_iPacketedUBufferStart + (l_iPixels / l_iPixelsPerValue);
				buffer.Set(BitAssistant.CastByte(l_iYValue), l_iYBufferStart, l_iPixels); // fill the Y buffer with the y values
				if (l_bI420 || l_bYv12)
				{
					var l_iUBufferStart = l_iPacketedUBufferStart;
					var l_iVBufferStart = l_iPacketedVBufferStart;
					// YV12 stores V before U, so the two plane starts are swapped.
					if (l_bYv12)
					{
						l_iVBufferStart = l_iPacketedUBufferStart;
						l_iUBufferStart = l_iPacketedVBufferStart;
					}
					var l_iUvBufferLength = l_iPixels / l_iPixelsPerValue;

					buffer.Set(BitAssistant.CastByte(l_iUValue), l_iUBufferStart, l_iUvBufferLength); // fill the U buffer with the u values
					buffer.Set(BitAssistant.CastByte(l_iVValue), l_iVBufferStart, l_iUvBufferLength); // fill the V buffer with the v values
				}
				else
				{
					// NV12/NV21 store one interleaved chroma plane of pixels / 2 bytes, written
					// two bytes at a time.
					var l_iUvBufferLength = l_iPixels / 2;

					var l_iIndex = l_iPacketedUBufferStart;
					var l_iUStep = (int)0;
					var l_iVStep = (int)1;
					// NV21 puts V at the even byte and U at the odd byte, the reverse of NV12.
					if (l_bNv21)
					{
						l_iUStep = (int)1;
						l_iVStep = (int)0;
					}

					for (var i = l_iIndex; i < l_iIndex + l_iUvBufferLength; i += 2)
					{
						buffer.Write8(l_iUValue, i + l_iUStep);
						buffer.Write8(l_iVValue, i + l_iVStep);
					}
				}
			}
			else
			{
				throw new Exception(string.Format("Could not create custom video buffer. Format '{0}' is not recognized.", formatName));
			}

			// The result is packed in a single buffer, so it gets the default packed stride, which
			// is the width for YUV.
			return new VideoBuffer(width, height, buffer, new VideoFormat(formatName));
		}

		/// <summary>
		/// Creates a black video buffer with specified dimensions.
		/// </summary>
		/// <param name="width">The width.</param>
		/// <param name="height">The height.</param>
		/// <param name="formatName">The video format.</param>
		/// <returns>A black video buffer.</returns>
		public static VideoBuffer CreateBlack(int width, int height, string formatName)
		{
			return VideoBuffer.CreateCustom(width, height, 0, 0, 0, formatName);
		}

		/// <summary>
		/// Creates a gray video buffer with specified dimensions.
		/// </summary>
		/// <param name="width">The width.</param>
		/// <param name="height">The height.</param>
		/// <param name="formatName">The video format.</param>
		/// <returns>A gray video buffer.</returns>
		public static VideoBuffer CreateGray(int width, int height, string formatName)
		{
			return VideoBuffer.CreateCustom(width, height, 128, 128, 128, formatName);
		}

		/// <summary>
		/// Creates a white video buffer with specified dimensions.
		/// </summary>
		/// <param name="width">The width.</param>
		/// <param name="height">The height.</param>
		/// <param name="formatName">The video format.</param>
		/// <returns>A white video buffer.</returns>
		public static VideoBuffer CreateWhite(int width, int height, string formatName)
		{
			return VideoBuffer.CreateCustom(width, height, 255, 255, 255, formatName);
		}

		/// <summary>
		/// Creates a red video buffer with specified dimensions.
		/// </summary>
		/// <param name="width">The width.</param>
		/// <param name="height">The height.</param>
		/// <param name="formatName">The video format.</param>
		/// <returns>A red video buffer.</returns>
		public static VideoBuffer CreateRed(int width, int height, string formatName)
		{
			return VideoBuffer.CreateCustom(width, height, 255, 0, 0, formatName);
		}

		/// <summary>
		/// Creates a green video buffer with specified dimensions.
		/// </summary>
		/// <param name="width">The width.</param>
		/// <param name="height">The height.</param>
		/// <param name="formatName">The video format.</param>
		/// <returns>A green video buffer.</returns>
		public static VideoBuffer CreateGreen(int width, int height, string formatName)
		{
			return VideoBuffer.CreateCustom(width, height, 0, 255, 0, formatName);
		}

		/// <summary>
		/// Creates a blue video buffer with specified dimensions.
		/// </summary>
		/// <param name="width">The width.</param>
		/// <param name="height">The height.</param>
		/// <param name="formatName">The video format.</param>
		/// <returns>A blue video buffer.</returns>
		public static VideoBuffer CreateBlue(int width, int height, string formatName)
		{
			return VideoBuffer.CreateCustom(width, height, 0, 0, 255, formatName);
		}

		/// <summary>
		/// Creates a dark red video buffer with specified dimensions.
		/// </summary>
		/// <param name="width">The width.</param>
		/// <param name="height">The height.</param>
		/// <param name="formatName">The video format.</param>
		/// <returns>A dark red video buffer.</returns>
		public static VideoBuffer CreateDarkRed(int width, int height, string formatName)
		{
			return VideoBuffer.CreateCustom(width, height, 128, 0, 0, formatName);
		}

		/// <summary>
		/// Creates a dark green video buffer with specified dimensions.
		/// </summary>
		/// <param name="width">The width.</param>
		/// <param name="height">The height.</param>
		/// <param name="formatName">The video format.</param>
		/// <returns>A dark green video buffer.</returns>
		public static VideoBuffer CreateDarkGreen(int width, int height, string formatName)
		{
			return VideoBuffer.CreateCustom(width, height, 0, 128, 0, formatName);
		}

		/// <summary>
		/// Creates a dark blue video buffer with specified dimensions.
		/// </summary>
		/// <param name="width">The width.</param>
		/// <param name="height">The height.</param>
		/// <param name="formatName">The video format.</param>
		/// <returns>A dark blue video buffer.</returns>
		public static VideoBuffer CreateDarkBlue(int width, int height, string formatName)
		{
			return VideoBuffer.CreateCustom(width, height, 0, 0, 128, formatName);
		}

		/// <summary>
		/// Creates a yellow video buffer with specified dimensions.
		/// </summary>
		/// <param name="width">The width.</param>
		/// <param name="height">The height.</param>
		/// <param name="formatName">The video format.</param>
		/// <returns>A yellow video buffer.</returns>
		public static VideoBuffer CreateYellow(int width, int height, string formatName)
		{
			return VideoBuffer.CreateCustom(width, height, 255, 255, 0, formatName);
		}

		/// <summary>
		/// Creates a magenta video buffer with specified dimensions.
		/// </summary>
		/// <param name="width">The width.</param>
		/// <param name="height">The height.</param>
		/// <param name="formatName">The video format.</param>
		/// <returns>A magenta video buffer.</returns>
		public static VideoBuffer CreateMagenta(int width, int height, string formatName)
		{
			return VideoBuffer.CreateCustom(width, height, 255, 0, 255, formatName);
		}

		/// <summary>
		/// Creates a cyan video buffer with specified dimensions.
		/// </summary>
		/// <param name="width">The width.</param>
		/// <param name="height">The height.</param>
		/// <param name="formatName">The video format.</param>
		/// <returns>A cyan video buffer.</returns>
		public static VideoBuffer CreateCyan(int width, int height, string formatName)
		{
			return VideoBuffer.CreateCustom(width, height, 0, 255, 255, formatName);
		}

		/// <summary>
		/// Creates a olive video buffer with specified dimensions.
		/// </summary>
		/// <param name="width">The width.</param>
		/// <param name="height">The height.</param>
		/// <param name="formatName">The video format.</param>
		/// <returns>A olive video buffer.</returns>
		public static VideoBuffer CreateOlive(int width, int height, string formatName)
		{
			return VideoBuffer.CreateCustom(width, height, 128, 128, 0, formatName);
		}

		/// <summary>
		/// Creates a purple video buffer with specified dimensions.
		/// </summary>
		/// <param name="width">The width.</param>
		/// <param name="height">The height.</param>
		/// <param name="formatName">The video format.</param>
		/// <returns>A purple video buffer.</returns>
		public static VideoBuffer CreatePurple(int width, int height, string formatName)
		{
			return VideoBuffer.CreateCustom(width, height, 128, 0, 128, formatName);
		}

		/// <summary>
		/// Creates a teal video buffer with specified dimensions.
		/// </summary>
		/// <param name="width">The width.</param>
		/// <param name="height">The height.</param>
		/// <param name="formatName">The video format.</param>
		/// <returns>A teal video buffer.</returns>
		public static VideoBuffer CreateTeal(int width, int height, string formatName)
		{
			return VideoBuffer.CreateCustom(width, height, 0, 128, 128, formatName);
		}

		private int GetYValueOffset(int index)
		{
			// Index counts pixels in row-major order, and Stride skips any row padding. Example:
			// width 640, stride 704, index 641 is row 1, column 1, so the byte offset is 705.
			return ((index / this.Width) * this.Stride) + (index % this.Width);
		}

		/// <summary>
		/// Gets a YUV value at a specific index.
		/// </summary>
		/// <param name="index">The index.</param>
		/// <returns>The YUV value.</returns>
		public int GetYValue(int index)
		{
			if (this.Format.IsYuvType)
			{
				//y is always first
				return this.DataBuffer.Read8(this.GetYValueOffset(index));
			}
			return -1;
		}

		/// <summary>
		/// Sets a YUV value at a specific index.
		/// </summary>
		/// <param name="yValue">The YUV value.</param>
		/// <param name="index">The index.</param>
		/// <returns>True if set.</returns>
		public bool SetYValue(int yValue, int index)
		{
			if (this.Format.IsYuvType)
			{
				//y is always first
				return this.DataBuffer.Write8(yValue, this.GetYValueOffset(index));
			}
			return false;
		}

		private int GetUValueOffset(int index)
		{
			if (this.IsPacked)
			{
				if (this.IsI420 || this.IsYv12)
				{
					// In packed I420/YV12 a chroma row is Width / 2 samples long and Stride / 2
					// bytes apart. Here index counts chroma samples, from 0 to Width * Height / 4
					// - 1.
					var l_iUvStride = this.Stride / 2;
					var l_iVRowLength = this.Width / 2;
					var l_iVIndex = (index / l_iVRowLength) * l_iUvStride + (index % l_iVRowLength);
					// The first chroma plane starts right after luma, at Height * Stride. The
					// second starts a quarter of that further on, at Height * Stride * 5 / 4.
					// Example: 640x480 with stride 640 gives 307200 and 384000. I420 has U first
					// and YV12 has V first.
					if (this.IsI420)
					{
						//y, u, uv
						return (this.Height * this.Stride) + l_iVIndex;
					}
					else
					{
						//y, v, uv
						return (this.Height * this.Stride * 5 / 4) + l_iVIndex;
					}
				}
				else
				{
					//update the scale
					var l_iUvIndex2 = index * 2;
					var l_iIndex = (l_iUvIndex2 / this.Width) * this.Stride + (l_iUvIndex2 % this.Width);

					// NV12 stores U at the even byte of each pair and V at the odd byte. NV21 is
					// the other way round, so it adds 1 here and GetVValueOffset does not.
					if (this.IsNv12)
					{
						//y, uv
						return (this.Height * this.Stride) + l_iIndex;
					}
					else
					{
						//y, uv
						return (this.Height * this.Stride) + l_iIndex + 1;
					}
				}
			}
			else
			{
				// Planar offsets are relative to the start of the chroma plane's own DataBuffer,
				// so no luma size is added. YV12 keeps U in the third plane, so it uses
				// Strides[2]. This matches the plane order ToPlanar produces.
				if (this.IsI420 || this.IsYv12)
				{
					var l_iVRowLength = this.Width / 2;
					if (this.IsI420)
					{
						//y, u, uv
						return ((index / l_iVRowLength) * this.Strides[1]) + (index % l_iVRowLength); // the offset from zero should be zero since the u buffer is the first buffer
					}
					else
					{
						//y, v, uv
						return ((index / l_iVRowLength) * this.Strides[2]) + (index % l_iVRowLength); // the offset from zero should be zero since the v buffer is the first buffer
					}
				}
				else
				{
					//update the scale
					var l_iUvIndex2 = index * 2;
					// Planar NV12/NV21 uses the interleaved UV plane's stride, Strides[1]. The
					// index is doubled the same way as in the packed case.
					var l_iIndex = (l_iUvIndex2 / this.Width) * this.Strides[1] + (l_iUvIndex2 % this.Width); // the offset from zero should be zero since the u buffer is the first buffer

					if (this.IsNv12)
					{
						//y, uv
						return l_iIndex;
					}
					else
					{
						//y, uv
						return l_iIndex + 1;
					}
				}
			}
		}

		/// <summary>
		/// Gets a YUV value at a specific index.
		/// </summary>
		/// <param name="index">The index.</param>
		/// <returns>The YUV value.</returns>
		public int GetUValue(int index)
		{
			if (this.Format.IsYuvType)
			{
				if (this.IsPacked)
				{
					return this.DataBuffers[0].Read8(this.GetUValueOffset(index));
				}
				else if (this.IsYv12)
				{
					// The plane chosen here must agree with the stride chosen in GetUValueOffset.
					// YV12 U lives in DataBuffers[2], and I420 and NV12/NV21 chroma live in
					// DataBuffers[1].
					return this.DataBuffers[2].Read8(this.GetUValueOffset(index)); // offset from zero + offset from buffer start since v comes before u in yv12 planar
				}
				else
				{
					return this.DataBuffers[1].Read8(this.GetUValueOffset(index)); // offset from zero + offset from buffer start since u comes before v in i420 planar
				}
			}
			return -1;
		}

		/// <summary>
		/// Sets a YUV value at a specific index.
		/// </summary>
		/// <param name="uValue">The YUV value.</param>
		/// <param name="index">The index.</param>
		/// <returns>True if set.</returns>
		public bool SetUValue(int uValue, int index)
		{
			if (this.Format.IsYuvType)
			{
				if (this.IsPacked)
				{
					return this.DataBuffers[0].Write8(uValue, this.GetUValueOffset(index));
				}
				else if (this.IsYv12)
				{
					return this.DataBuffers[2].Write8(uValue, this.GetUValueOffset(index)); // offset from zero + offset from buffer start since v comes before u in yv12 planar
				}
				else
				{
					return this.DataBuffers[1].Write8(uValue, this.GetUValueOffset(index)); // offset from zero + offset from buffer start since u comes before v in i420 planar
				}
			}
			return false;
		}

		private int GetVValueOffset(int index)
		{
			if (this.IsPacked)
			{
				if (this.IsI420 || this.IsYv12)
				{
					var l_iUvStride = this.Stride / 2;
					var l_iVRowLength = this.Width / 2;
					// Same chroma row arithmetic as GetUValueOffset. Only the plane start differs,
					// with V second for I420 and first for YV12.
					var l_iVIndex = ((index / l_iVRowLength) * l_iUvStride) + (index % l_iVRowLength);
					if (this.IsI420)
					{
						//y, u, uv
						return (this.Height * this.Stride * 5 / 4) + l_iVIndex;
					}
					else
					{
						//y, v, uv
						return (this.Height * this.Stride) + l_iVIndex;
					}
				}
				else
				{
					//update the scale
					var l_iUvIndex2 = index * 2;
					var l_iIndex = (l_iUvIndex2 / this.Width) * this.Stride + (l_iUvIndex2 % this.Width);

					// V is the odd byte of each pair for NV12 and the even byte for NV21.
					if (this.IsNv12)
					{
						//y, uv
						return (this.Height * this.Stride) + l_iIndex + 1;
					}
					else
					{
						//y, uv
						return (this.Height * this.Stride) + l_iIndex;
					}
				}
			}
			else
			{
				if (this.IsI420 || this.IsYv12)
				{
					var l_iVRowLength = this.Width / 2; // no uv stride, just width/2
					if (this.IsI420)
					{
						//y, u, uv
						return ((index / l_iVRowLength) * this.Strides[2]) + (index % l_iVRowLength);
					}
					else
					{
						//y, v, uv
						return ((index / l_iVRowLength) * this.Strides[1]) + (index % l_iVRowLength);
					}
				}
				else
				{
					//update the scale
					var l_iUvIndex2 = index * 2;
					var l_iIndex = (l_iUvIndex2 / this.Width) * this.Strides[1] + (l_iUvIndex2 % this.Width);

					if (this.IsNv12)
					{
						//y, uv
						return l_iIndex + 1;
					}
					else
					{
						//y, uv
						return l_iIndex;
					}
				}
			}
		}

		/// <summary>
		/// Gets a YUV value at a specific index.
		/// </summary>
		/// <param name="index">The index.</param>
		/// <returns>The YUV value.</returns>
		public int GetVValue(int index)
		{
			if (this.Format.IsYuvType)
			{
				if (this.IsPacked)
				{
					return this.DataBuffers[0].Read8(this.GetVValueOffset(index));
				}
				else if (this.IsI420)
				{
					// I420 V is the third plane. YV12 V is the second plane, which the else branch
					// covers.
					return this.DataBuffers[2].Read8(this.GetVValueOffset(index)); // offset from zero + offset from buffer start since v comes after u in i420 planar
				}
				else
				{
					return this.DataBuffers[1].Read8(this.GetVValueOffset(index)); // offset from zero + offset from buffer start since v comes before u in yv12 planar
				}
			}
			return -1;
		}

		/// <summary>
		/// Sets a YUV value at a specific index.
		/// </summary>
		/// <param name="vValue">The YUV value.</param>
		/// <param name="index">The index.</param>
		/// <returns>True if set.</returns>
		public bool SetVValue(int vValue, int index)
		{
			if (this.Format.IsYuvType)
			{
				if (this.IsPacked)
				{
					return this.DataBuffers[0].Write8(vValue, this.GetVValueOffset(index));
				}
				else if (this.IsI420)
				{
					return this.DataBuffers[2].Write8(vValue, this.GetVValueOffset(index)); // offset from zero + offset from buffer start since v comes after u in i420 planar
				}
				else
				{
					return this.DataBuffers[1].Write8(vValue, this.GetVValueOffset(index)); // offset from zero + offset from buffer start since v comes before u in yv12 planar
				}
			}
			return false;
		}

		private int GetRValueOffset(int index)
		{
			if (this.Format.IsRgb)
			{
				// The byte position of each channel inside a pixel depends on the layout: RGB R=0,
				// BGR R=2, RGBA R=0, BGRA R=2, ARGB R=1, ABGR R=3. Rows advance by Stride, not by
				// Width times the pixel size.
				return ((index / this.Width) * this.Stride) + ((index % this.Width) * 3);
			}
			else if (this.Format.IsBgr)
			{
				return ((index / this.Width) * this.Stride) + ((index % this.Width) * 3) + 2;
			}
			else if (this.Format.IsRgba)
			{
				return ((index / this.Width) * this.Stride) + ((index % this.Width) * 4);
			}
			else if (this.Format.IsBgra)
			{
				return ((index / this.Width) * this.Stride) + ((index % this.Width) * 4) + 2;
			}
			else if (this.Format.IsArgb)
			{
				return ((index / this.Width) * this.Stride) + ((index % this.Width) * 4) + 1;
			}
			else if (this.Format.IsAbgr)
			{
				return ((index / this.Width) * this.Stride) + ((index % this.Width) * 4) + 3;
			}
			// Returns -1 for any other format. The public getters and setters only call this for
			// RGB or RGBA types.
			return -1;
		}

		/// <summary>
		/// Gets an RGB(A) value at a specific index.
		/// </summary>
		/// <param name="index">The index.</param>
		/// <returns>The RGB(A) value.</returns>
		public int GetRValue(int index)
		{
			if (this.Format.IsRgbType || this.Format.IsRgbaType)
			{
				return this.DataBuffer.Read8(this.GetRValueOffset(index));
			}
			return -1;
		}

		/// <summary>
		/// Sets an RGB(A) value at a specific index.
		/// </summary>
		/// <param name="rValue">The RGB(A) value.</param>
		/// <param name="index">The index.</param>
		/// <returns>True if set.</returns>
		public bool SetRValue(int rValue, int index)
		{
			if (this.Format.IsRgbType || this.Format.IsRgbaType)
			{
				return this.DataBuffer.Write8(rValue, this.GetRValueOffset(index));
			}
			return false;
		}

		private int GetGValueOffset(int index)
		{
			if (this.Format.IsRgb || this.Format.IsBgr)
			{
				return ((index / this.Width) * this.Stride) + ((index % this.Width) * 3) + 1;
			}
			else if (this.Format.IsRgba || this.Format.IsBgra)
			{
				return ((index / this.Width) * this.Stride) + ((index % this.Width) * 4) + 1;
			}
			else if (this.Format.IsArgb || this.Format.IsAbgr)
			{
				return ((index / this.Width) * this.Stride) + ((index % this.Width) * 4) + 2;
			}
			return -1;
		}

		/// <summary>
		/// Gets an RGB(A) value at a specific index.
		/// </summary>
		/// <param name="index">The index.</param>
		/// <returns>The RGB(A) value.</returns>
		public int GetGValue(int index)
		{
			if (this.Format.IsRgbType || this.Format.IsRgbaType)
			{
				return this.DataBuffer.Read8(this.GetGValueOffset(index));
			}
			return -1;
		}

		/// <summary>
		/// Sets an RGB(A) value at a specific index.
		/// </summary>
		/// <param name="gValue">The RGB(A) value.</param>
		/// <param name="index">The index.</param>
		/// <returns>True if set.</returns>
		public bool SetGValue(int gValue, int index)
		{
			if (this.Format.IsRgbType || this.Format.IsRgbaType)
			{
				return this.DataBuffer.Write8(gValue, this.GetGValueOffset(index));
			}
			return false;
		}

		private int GetBValueOffset(int index)
		{
			if (this.Format.IsRgb)
			{
				return ((index / this.Width) * this.Stride) + ((index % this.Width) * 3) + 2;
			}
			else if (this.Format.IsBgr)
			{
				return ((index / this.Width) * this.Stride) + ((index % this.Width) * 3);
			}
			else if (this.Format.IsRgba)
			{
				return ((index / this.Width) * this.Stride) + ((index % this.Width) * 4) + 2;
			}
			else if (this.Format.IsBgra)
			{
				return ((index / this.Width) * this.Stride) + ((index % this.Width) * 4);
			}
			else if (this.Format.IsArgb)
			{
				return ((index / this.Width) * this.Stride) + ((index % this.Width) * 4) + 3;
			}
			else if (this.Format.IsAbgr)
			{
				return ((index / this.Width) * this.Stride) + ((index % this.Width) * 4) + 1;
			}
			return -1;
		}

		/// <summary>
		/// Gets an RGB(A) value at a specific index.
		/// </summary>
		/// <param name="index">The index.</param>
		/// <returns>The RGB(A) value.</returns>
		public int GetBValue(int index)
		{
			if (this.Format.IsRgbType || this.Format.IsRgbaType)
			{
				return this.DataBuffer.Read8(this.GetBValueOffset(index));
			}
			return -1;
		}

		/// <summary>
		/// Sets an RGB(A) value at a specific index.
		/// </summary>
		/// <param name="bValue">The RGB(A) value.</param>
		/// <param name="index">The index.</param>
		/// <returns>True if set.</returns>
		public bool SetBValue(int bValue, int index)
		{
			if (this.Format.IsRgbType || this.Format.IsRgbaType)
			{
				return this.DataBuffer.Write8(bValue, this.GetBValueOffset(index));
			}
			return false;
		}

		/// <summary>
		/// Alpha is the last byte for RGBA/BGRA and the first byte for ARGB/ABGR.
		/// </summary>
		private int GetAValueOffset(int index)
		{
			if (this.Format.IsRgba || this.Format.IsBgra)
			{
				return ((index / this.Width) * this.Stride) + ((index % this.Width) * 4) + 3;
			}
			else if (this.Format.IsArgb || this.Format.IsAbgr)
			{
				return ((index / this.Width) * this.Stride) + ((index % this.Width) * 4);
			}
			return -1;
		}

		/// <summary>
		/// Gets an RGBA value at a specific index.
		/// </summary>
		/// <param name="index">The index.</param>
		/// <returns>The RGBA value.</returns>
		public int GetAValue(int index)
		{
			if (this.Format.IsRgbaType)
			{
				return this.DataBuffer.Read8(this.GetAValueOffset(index));
			}
			// Formats without an alpha byte report fully opaque. This means RGB sources convert to
			// RGBA outputs with alpha 255.
			return 255;
		}

		/// <summary>
		/// Sets an RGBA value at a specific index.
		/// </summary>
		/// <param name="aValue">The RGBA value.</param>
		/// <param name="index">The index.</param>
		/// <returns>True if set.</returns>
		public bool SetAValue(int aValue, int index)
		{
			if (this.Format.IsRgbaType)
			{
				return this.DataBuffer.Write8(aValue, this.GetAValueOffset(index));
			}
			// Returns false rather than throwing for formats without alpha, so WriteRgba can call
			// this for every target format.
			return false;
		}

		/// <summary>
		/// Converts this video buffer into a buffer with the specified format.
		/// </summary>
		/// <param name="format">The format.</param>
		/// <returns>A new buffer with converted contents.</returns>
		/// <exception cref="System.Exception">
		/// Cannot convert to or from encoded formats.
		/// </exception>
		public VideoBuffer Convert(VideoFormat format)
		{
			return this.Convert(format, false);
		}

		/// <summary>
		/// Converts this video buffer into a buffer with the specified format.
		/// </summary>
		/// <param name="format">The format.</param>
		/// <param name="usePool">Use a pool to service buffer allocations?</param>
		/// <returns>A new buffer with converted contents.</returns>
		/// <exception cref="System.Exception">
		/// Cannot convert to or from encoded formats.
		/// </exception>
		public VideoBuffer Convert(VideoFormat format, bool usePool)
		{
			// Returns this same instance, not a copy, when no format is given or the format
			// already matches. Callers must not assume they own a fresh buffer.
			if (format == null || this.Format.IsEquivalent(format, false)) return this;

			DataBuffer l_oDataBuffer = null;
			if (usePool)
			{
				// The pool is sized by CalculateByteCount for the target format.
				l_oDataBuffer = _DataBufferPool.Take(CalculateByteCount(format, this.Width, this.Height));
			}

			return this.Convert(format, l_oDataBuffer);
		}

		/// <summary>
		/// Converts this video buffer into a buffer with the specified format.
		/// </summary>
		/// <param name="format">The format.</param>
		/// <param name="dataBuffer">The data buffer of precalculated size which will be written to.</param>
		/// <returns>A new buffer with converted contents.</returns>
		/// <exception cref="System.Exception">
		/// Cannot convert to or from encoded formats.
		/// </exception>
		public VideoBuffer Convert(VideoFormat format, DataBuffer dataBuffer)
		{
			// Only raw-to-raw conversion is supported. Encoded data must be decoded first.
			if (this.Format.IsRaw == false || format.IsRaw == false)
			{
				throw new Exception("Cannot convert to or from encoded formats.");
			}

			// A new buffer is allocated only when none was supplied. A supplied buffer must
			// already be at least CalculateByteCount bytes.
			if (dataBuffer == null) dataBuffer = DataBuffer.Allocate(CalculateByteCount(format, this.Width, this.Height));
			var l_oNewBuffer = new VideoBuffer(this.Width, this.Height, dataBuffer, format);
			// Same-family conversions copy the components directly, for example I420 to NV12 or
			// BGR to RGBA. Cross-family conversions go through full-resolution RGBA arrays.
			if (this.Format.IsYuvType)
			{
				var l_aiYValues = (int[])null;
				var l_aiUValues = (int[])null;
				var l_aiVValues = (int[])null;
				this.ReadYuv(out l_aiYValues, out l_aiUValues, out l_aiVValues);
				if (format.IsYuvType)
				{
					l_oNewBuffer.WriteYuv(l_aiYValues, l_aiUValues, l_aiVValues);
				}
				else
				{
					var l_aiRValues = (int[])null;
					var l_aiGValues = (int[])null;
					var l_aiBValues = (int[])null;
					var l_aiAValues = (int[])null;
					this.ConvertYuvToRgba(l_aiYValues, l_aiUValues, l_aiVValues, out l_aiRValues, out l_aiGValues, out l_aiBValues, out l_aiAValues);
					l_oNewBuffer.WriteRgba(l_aiRValues, l_aiGValues, l_aiBValues, l_aiAValues);
				}
			}
			else
			{
				var l_aiRValues = (int[])null;
				var l_aiGValues = (int[])null;
				var l_aiBValues = (int[])null;
				var l_aiAValues = (int[])null;
				this.ReadRgba(out l_aiRValues, out l_aiGValues, out l_aiBValues, out l_aiAValues);
				if (format.IsYuvType)
				{
					var l_aiYValues = (int[])null;
					var l_aiUValues = (int[])null;
					var l_aiVValues = (int[])null;
					this.ConvertRgbaToYuv(l_aiRValues, l_aiGValues, l_aiBValues, l_aiAValues, out l_aiYValues, out l_aiUValues, out l_aiVValues);
					l_oNewBuffer.WriteYuv(l_aiYValues, l_aiUValues, l_aiVValues);
				}
				else
				{
					l_oNewBuffer.WriteRgba(l_aiRValues, l_aiGValues, l_aiBValues, l_aiAValues);
				}
			}
			return l_oNewBuffer;
		}

		private void ReadYuv(out int[] yValues, out int[] uValues, out int[] vValues)
		{
			var l_iPixels = this.Width * this.Height;
			yValues = new int[l_iPixels];
			// Chroma arrays hold one value per 2x2 block, so 640x480 gives 76800 entries each.
			uValues = new int[l_iPixels / 4];
			vValues = new int[l_iPixels / 4];
			for (var i = 0; i < l_iPixels; i++)
			{
				yValues[i] = this.GetYValue(i);
			}
			for (var i = 0; i < l_iPixels / 4; i++)
			{
				uValues[i] = this.GetUValue(i);
				vValues[i] = this.GetVValue(i);
			}
		}

		private void WriteYuv(int[] yValues, int[] uValues, int[] vValues)
		{
			// Each loop writes as many values as its array holds. The arrays must match this
			// buffer's dimensions, or the writes run past the planes.
			for (var i = 0; i < yValues.Length; i++)
			{
				this.SetYValue(yValues[i], i);
			}
			for (var i = 0; i < uValues.Length; i++)
			{
				this.SetUValue(uValues[i], i);
			}
			for (var i = 0; i < vValues.Length; i++)
			{
				this.SetVValue(vValues[i], i);
			}
		}

		private void ReadRgba(out int[] rValues, out int[] gValues, out int[] bValues, out int[] aValues)
		{
			var l_iPixels = this.Width * this.Height;
			rValues = new int[l_iPixels];
			gValues = new int[l_iPixels];
			bValues = new int[l_iPixels];
			aValues = new int[l_iPixels];
			for (var i = 0; i < l_iPixels; i++)
			{
				rValues[i] = this.GetRValue(i);
				gValues[i] = this.GetGValue(i);
				bValues[i] = this.GetBValue(i);
				aValues[i] = this.GetAValue(i);
			}
		}

		private void WriteRgba(int[] rValues, int[] gValues, int[] bValues, int[] aValues)
		{
			var l_iPixels = this.Width * this.Height;
			// The alpha write returns false for targets without an alpha byte, so alpha is
			// silently dropped there.
			for (var i = 0; i < l_iPixels; i++)
			{
				this.SetRValue(rValues[i], i);
				this.SetGValue(gValues[i], i);
				this.SetBValue(bValues[i], i);
				this.SetAValue(aValues[i], i);
			}
		}

		private void ConvertRgbaToYuv(int[] rValues, int[] gValues, int[] bValues, int[] aValues, out int[] yValues, out int[] uValues, out int[] vValues)
		{
			//formula: http://www.fourcc.org/fccyvrgb.php

			var l_iPixels = this.Width * this.Height;
			yValues = new int[l_iPixels];
			uValues = new int[l_iPixels / 4];
			vValues = new int[l_iPixels / 4];

			var l_iPosition = 0;

			var l_iUvPosition = 0;
			for (var i = 0; i < this.Height; i++)
			{
				for (var j = 0; j < this.Width; j++)
				{
					var l_iR = rValues[l_iPosition];
					var l_iG = gValues[l_iPosition];
					var l_iB = bValues[l_iPosition];
					var l_iKr = 0.299;
					var l_iKg = 0.587;
					var l_iKb = 0.114;
					// Luma uses the 0.299 / 0.587 / 0.114 weights, rounded and clamped to 0 to
					// 255.
					yValues[l_iPosition] = Clamp((l_iKr * l_iR) + (l_iKg * l_iG) + (l_iKb * l_iB));

					// Chroma is computed once per 2x2 block, from its top-left pixel. It reads the
					// right neighbour (+1) and the pixel below (+Width), which relies on even
					// Width and Height.
					if ((j % 2) == 0 && (i % 2) == 0)
					{
						var l_iR0 = rValues[l_iPosition];
						var l_iR1 = rValues[l_iPosition + 1];
						var l_iR2 = rValues[l_iPosition + this.Width];
						var l_iR3 = rValues[l_iPosition + this.Width + 1];
						var l_iG0 = gValues[l_iPosition];
						var l_iG1 = gValues[l_iPosition + 1];
						var l_iG2 = gValues[l_iPosition + this.Width];
						var l_iG3 = gValues[l_iPosition + this.Width + 1];
						var l_iB0 = bValues[l_iPosition];
						var l_iB1 = bValues[l_iPosition + 1];
						var l_iB2 = bValues[l_iPosition + this.Width];
						var l_iB3 = bValues[l_iPosition + this.Width + 1];
						// The U weights work out to about -0.1687 for R, -0.3313 for G and 0.5 for
						// B, plus 128. Example: 0.5 * 0.299 / 0.886 is about 0.1687.
						var l_iColorU0 = -0.5 * l_iR0 * l_iKr / (1.0 - l_iKb) - 0.5 * l_iG0 * l_iKg / (1.0 - l_iKb) + 0.5 * l_iB0 + 128.0;
						var l_iColorU1 = -0.5 * l_iR1 * l_iKr / (1.0 - l_iKb) - 0.5 * l_iG1 * l_iKg / (1.0 - l_iKb) + 0.5 * l_iB1 + 128.0;
						var l_iColorU2 = -0.5 * l_iR2 * l_iKr / (1.0 - l_iKb) - 0.5 * l_iG2 * l_iKg / (1.0 - l_iKb) + 0.5 * l_iB2 + 128.0;
						var l_iColorU3 = -0.5 * l_iR3 * l_iKr / (1.0 - l_iKb) - 0.5 * l_iG3 * l_iKg / (1.0 - l_iKb) + 0.5 * l_iB3 + 128.0;
						var l_iColorV0 = 0.5 * l_iR0 - 0.5 * l_iG0 * l_iKg / (1.0 - l_iKr) - 0.5 * l_iB0 * l_iKb / (1.0 - l_iKr) + 128.0;
						var l_iColorV1 = 0.5 * l_iR1 - 0.5 * l_iG1 * l_iKg / (1.0 - l_iKr) - 0.5 * l_iB1 * l_iKb / (1.0 - l_iKr) + 128.0;
						var l_iColorV2 = 0.5 * l_iR2 - 0.5 * l_iG2 * l_iKg / (1.0 - l_iKr) - 0.5 * l_iB2 * l_iKb / (1.0 - l_iKr) + 128.0;
						var l_iColorV3 = 0.5 * l_iR3 - 0.5 * l_iG3 * l_iKg / (1.0 - l_iKr) - 0.5 * l_iB3 * l_iKb / (1.0 - l_iKr) + 128.0;
						// The four samples are averaged, so the block's chroma is the mean colour
						// of its pixels.
						uValues[l_iUvPosition] = Clamp((l_iColorU0 + l_iColorU1 + l_iColorU2 + l_iColorU3) / 4);
						vValues[l_iUvPosition] = Clamp((l_iColorV0 + l_iColorV1 + l_iColorV2 + l_iColorV3) / 4);

						l_iUvPosition++;
					}

					l_iPosition++;
				}
			}
		}

		private void ConvertYuvToRgba(int[] yValues, int[] uValues, int[] vValues, out int[] rValues, out int[] gValues, out int[] bValues, out int[] aValues)
		{
			//formula: http://www.fourcc.org/fccyvrgb.php

			var l_iPixels = this.Width * this.Height;
			rValues = new int[l_iPixels];
			gValues = new int[l_iPixels];
			bValues = new int[l_iPixels];
			aValues = new int[l_iPixels];

			for (var i = 0; i < l_iPixels; i++)
			{
				var l_iY = yValues[i];
				var l_iU = uValues[((i / this.Width) / 2) * (this.Width / 2) + ((i % this.Width) / 2)];
				var l_iV = vValues[((i / this.Width) / 2) * (this.Width / 2) + ((i % this.Width) / 2)];
				var l_iKr = 0.299;
				var l_iKg = 0.587;
				var l_iKb = 0.114;
				// R = Y + 1.402 * (V - 128), because 2 * (1 - 0.299) = 1.402. B uses 2 * (1 -
				// 0.114) = 1.772 on U - 128. G subtracts the weighted share of both.
				rValues[i] = Clamp(l_iY + (2 * (l_iV - 128)) * (1.0 - l_iKr));
				gValues[i] = Clamp(l_iY - (2 * (l_iU - 128)) * (1.0 - l_iKb) * l_iKb / l_iKg - (2 * (l_iV - 128) * (1.0 - l_iKr)) * l_iKr / l_iKg);
				bValues[i] = Clamp(l_iY + (2 * (l_iU - 128)) * (1.0 - l_iKb));
				// YUV has no alpha, so converted pixels are always opaque.
				aValues[i] = 255;
			}
		}

		private static int Clamp(double value)
		{
			// Rounds to the nearest value, then clamps to the byte range: -3.2 becomes 0 and 255.6
			// becomes 255.
			return MathAssistant.Max(0, MathAssistant.Min(255, (int)MathAssistant.Round(value)));
		}

		private static int CalculateByteCount(VideoFormat format, int width, int height)
		{
			if (format.IsYuvType)
			{
				return (int)(width * height * 1.5);
			}
			else if (format.IsRgbType)
			{
				return (int)(width * height * 3);
			}
			else if (format.IsRgbaType)
			{
				return (int)(width * height * 4);
			}
			else
			{
				// Encoded formats yield -1. Convert rejects them before any allocation uses this
				// value.
				return -1;
			}
		}

		/// <summary>
		/// Planes can be merged without copying only if all of them view the same backing array,
		/// compared by reference. Each plane must also begin exactly where the previous one ends,
		/// for example Y at 0 with length 100 and U at 100.
		/// </summary>
		private static bool CanPackWithoutCopy(DataBuffer[] dataBuffers)
		{
			var l_iPrevSource = dataBuffers[0].Data;
			var l_iPrevIndex = dataBuffers[0].Index;
			var l_iPrevLength = dataBuffers[0].Length;
			for (int i = 1; i < dataBuffers.Length; i++)
			{
				var l_oBuffer = dataBuffers[i];
				if (l_oBuffer.Data != l_iPrevSource) return false;
				if (l_oBuffer.Index != (l_iPrevIndex + l_iPrevLength)) return false;
				l_iPrevIndex = l_oBuffer.Index;
				l_iPrevLength = l_oBuffer.Length;
			}
			return true;
		}

		/// <summary>
		/// Converts this YUV video buffer from planar to packed mode.
		/// </summary>
		/// <returns>A new buffer with the original data in packed mode.</returns>
		public VideoBuffer ToPacked()
		{
			return this.ToPacked(false);
		}

		/// <summary>
		/// Converts this YUV video buffer from planar to packed mode.
		/// </summary>
		/// <param name="usePool">Use a pool to service buffer allocations?</param>
		/// <returns>A new buffer with the original data in packed mode.</returns>
		public VideoBuffer ToPacked(bool usePool)
		{
			// Non-YUV buffers and buffers that are already packed are returned as the same
			// instance.
			if (this.IsYuvType == false || this.DataBuffers.Length <= 1) return this;

			var l_oNewBuffer = this.Clone();
			var l_aoOldBuffers = l_oNewBuffer.DataBuffers;
			var l_aiStrides = l_oNewBuffer.Strides;

			if (CanPackWithoutCopy(l_aoOldBuffers))
			{
				// the buffers were created in the same region and are contiguous so we can just re-define the first buffer using the previous buffers' indices/lengths
				int l_iLength = 0;
				// The merged length is the sum of the plane lengths. The first plane's view is
				// widened to cover all of them.
				foreach (var b in l_aoOldBuffers) l_iLength += b.Length;
				var l_oFirstBuffer = l_aoOldBuffers[0];
				l_oFirstBuffer.Length = l_iLength;
				l_oNewBuffer.DataBuffer = l_oFirstBuffer;
			}
			else
			{
				// it's not safe to assume the planes are contiguous so we'll copy them into a single buffer
				var iNewBufferLength = l_aiStrides[0] * l_oNewBuffer.Height * 3 / 2; // first buffer is luminance
				DataBuffer l_oNewPackedBuffer;
				if (usePool)
				{
					l_oNewPackedBuffer = _DataBufferPool.Take(iNewBufferLength);
				}
				else
				{
					l_oNewPackedBuffer = DataBuffer.Allocate(iNewBufferLength);
				}

				var iIndexGoThrough = 0;
				foreach (var l_oBuffer in l_aoOldBuffers)
				{
					// Write reports the next free index through the out argument, so the planes
					// are laid out back to back in their existing order.
					l_oNewPackedBuffer.Write(l_oBuffer, iIndexGoThrough, out iIndexGoThrough);
				}

				l_oNewBuffer.DataBuffer = l_oNewPackedBuffer;
			}

			// A packed buffer keeps only the luma stride. The chroma offsets are derived from it.
			l_oNewBuffer.Stride = l_aiStrides[0];

			return l_oNewBuffer;
		}

		/// <summary>
		/// Converts this YUV video buffer from packed to planar mode.
		/// </summary>
		/// <returns>A new buffer with the original data in planar mode.</returns>
		public VideoBuffer ToPlanar()
		{
			// Non-YUV buffers and buffers that are already planar are returned as the same
			// instance.
			if (this.IsYuvType == false || this.DataBuffers.Length > 1) return this;

			var l_oNewBuffer = this.Clone();
			var l_oOldBuffer = l_oNewBuffer.DataBuffer;
			var l_iStride = l_oNewBuffer.Stride;

			if (l_oNewBuffer.IsI420 || l_oNewBuffer.IsYv12)
			{
				var l_iYStride = l_iStride;
				// The chroma strides are half the luma stride, and each chroma plane is a quarter
				// of the luma plane's bytes.
				var l_iUvStride1 = l_iStride / 2;
				var l_iUvStride2 = l_iStride / 2;
				var l_iYBufferLength = l_iStride * l_oNewBuffer.Height;
				var l_iUBufferLength = l_iYBufferLength / 4;
				var l_iVBufferLength = l_iYBufferLength / 4;

				var l_iYStart = 0;
				if (l_oNewBuffer.IsI420)
				{
					var l_iUStart = l_iYBufferLength;
					var l_iVStart = l_iYBufferLength + l_iUBufferLength;
					l_oNewBuffer.DataBuffers = new DataBuffer[]
					{
						l_oOldBuffer.Subset(l_iYStart, l_iYBufferLength),
						l_oOldBuffer.Subset(l_iUStart, l_iUBufferLength),
						l_oOldBuffer.Subset(l_iVStart, l_iVBufferLength),
					};
					l_oNewBuffer.Strides = new int[] { l_iYStride, l_iUvStride1, l_iUvStride2 };
				}
				else
				{
					var l_iUStart = l_iYBufferLength + l_iVBufferLength;
					var l_iVStart = l_iYBufferLength;
					// YV12 keeps V as the second plane and U as the third, matching the packed
					// byte order. The U/V getters rely on this order.
					l_oNewBuffer.DataBuffers = new DataBuffer[]
					{
						l_oOldBuffer.Subset(l_iYStart, l_iYBufferLength),
						l_oOldBuffer.Subset(l_iVStart, l_iVBufferLength),
						l_oOldBuffer.Subset(l_iUStart, l_iUBufferLength),
					};
					l_oNewBuffer.Strides = new int[] { l_iYStride, l_iUvStride1, l_iUvStride2 };
				}
			}
			else
			{
				// NV12 or NV21
				var l_iYStride = l_iStride;
				// The interleaved UV plane has the same stride as luma and half its byte length.
				var l_iUvStride = l_iStride;
				var l_iYBufferLength = l_iStride * l_oNewBuffer.Height;
				var l_iUvBufferLength = l_iYBufferLength / 2;

				var l_iYStart = 0;
				var l_iUvStart = l_iYBufferLength;
				l_oNewBuffer.DataBuffers = new DataBuffer[]
				{
					l_oOldBuffer.Subset(l_iYStart, l_iYBufferLength),
					l_oOldBuffer.Subset(l_iUvStart, l_iUvBufferLength),
				};
				l_oNewBuffer.Strides = new int[] { l_iYStride, l_iUvStride };
			}
			return l_oNewBuffer;
		}

		/// <summary>
		/// Serializes this video buffer to JSON.
		/// </summary>
		/// <returns>The serialized data.</returns>
		public string ToJson()
		{
			return VideoBuffer.ToJson(this);
		}

		/// <summary>
		/// Serializes a video buffer to JSON.
		/// </summary>
		/// <param name="videoBuffer">The video buffer.</param>
		/// <returns>The serialized data.</returns>
		public static string ToJson(VideoBuffer videoBuffer)
		{
			return JsonSerializer.SerializeObject<VideoBuffer>(videoBuffer, (obj, jsonObject) =>
			{
				jsonObject["width"] = JsonSerializer.SerializeInteger(videoBuffer.Width);
				jsonObject["height"] = JsonSerializer.SerializeInteger(videoBuffer.Height);
				jsonObject["strides"] = JsonSerializer.SerializeIntegerArray(videoBuffer.Strides);
				jsonObject["orientation"] = JsonSerializer.SerializeInteger(videoBuffer.Orientation);
				jsonObject["horizontalMirror"] = JsonSerializer.SerializeBoolean(videoBuffer.HorizontallyMirrored);
				jsonObject["verticalMirror"] = JsonSerializer.SerializeBoolean(videoBuffer.VerticallyMirrored);
				// The muted flag is serialized so that a round trip keeps it. Deserialization
				// restores it through SetIsMuted, because IsMuted has no setter.
				jsonObject["isMuted"] = JsonSerializer.SerializeBoolean(videoBuffer.IsMuted);
				jsonObject["dataBuffers"] = DataBuffer.ToJsonArray(videoBuffer.DataBuffers);
				jsonObject["format"] = VideoFormat.ToJson(videoBuffer.Format);
			});
		}

		/// <summary>
		/// Deserializes a JSON string to a video buffer.
		/// </summary>
		/// <param name="videoBufferJson">The serialized data.</param>
		/// <returns>The deserialized data.</returns>
		public static VideoBuffer FromJson(string videoBufferJson)
		{
			return JsonSerializer.DeserializeObject<VideoBuffer>(videoBufferJson, () =>
			{
				return new VideoBuffer();
			}, (videoBuffer, name, valueJson) =>
			{
				switch (name)
				{
					// Values pass through the property setters: odd widths and heights are rounded
					// down, and invalid orientations throw. Keys not listed here are ignored.
					case "width": videoBuffer.Width = JsonSerializer.DeserializeInteger(valueJson).Value; break;
					case "height": videoBuffer.Height = JsonSerializer.DeserializeInteger(valueJson).Value; break;
					case "strides": videoBuffer.Strides = JsonSerializer.DeserializeIntegerArray(valueJson); break;
					case "orientation": videoBuffer.Orientation = JsonSerializer.DeserializeInteger(valueJson).Value; break;
					case "horizontalMirror": videoBuffer.HorizontallyMirrored = JsonSerializer.DeserializeBoolean(valueJson).Value; break;
					case "verticalMirror": videoBuffer.VerticallyMirrored = JsonSerializer.DeserializeBoolean(valueJson).Value; break;
					case "isMuted": videoBuffer.SetIsMuted(JsonSerializer.DeserializeBoolean(valueJson).Value); break;
					case "dataBuffers": videoBuffer.DataBuffers = DataBuffer.FromJsonArray(valueJson); break;
					case "format": videoBuffer.Format = VideoFormat.FromJson(valueJson); break;
				}
			});
		}

		/// <summary>
		/// Serializes an array of video buffers to JSON.
		/// </summary>
		/// <param name="videoBuffers">The array of video buffers.</param>
		/// <returns>The serialized data.</returns>
		public static string ToJsonArray(VideoBuffer[] videoBuffers)
		{
			return JsonSerializer.SerializeObjectArray(videoBuffers, ToJson);
		}

		/// <summary>
		/// Deserializes a JSON string to an array of video buffers.
		/// </summary>
		/// <param name="videoBuffersJson">The serialized data.</param>
		/// <returns>The deserialized data.</returns>
		public static VideoBuffer[] FromJsonArray(string videoBuffersJson)
		{
			var l_oObjectList = JsonSerializer.DeserializeObjectArray(videoBuffersJson, FromJson);
			// A null JSON array yields null rather than an empty array.
			return (l_oObjectList == null) ? null : l_oObjectList.ToArray();
		}

		/// <summary>
		/// One pool is shared by every VideoBuffer and serves Convert and ToPacked when they are
		/// asked to use the pool.
		/// </summary>
		private static IDataBufferPool _DataBufferPool = DataBufferPool.GetTracer(typeof(VideoBuffer));
	}
}
