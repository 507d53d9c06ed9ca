using System;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// Represents a plane of video data.
	/// </summary>
	public class VideoPlane : Dynamic
	{
		/// <summary>
		/// Creates a new instance of the video plane class.
		/// </summary>
		/// <param name="data">The data.</param>
		public VideoPlane(byte[] data)
			: this(data, 0, data.Length)
		{
		}

		/// <summary>
		/// Creates a new instance of the video plane class.
		/// </summary>
		/// <param name="data">The data.</param>
		/// <param name="index">The index to the beginning of the data.</param>
		/// <param name="length">The length of the data.</param>
		public VideoPlane(byte[] data, int index, int length)
			: this(data, 0, index, length)
		{
		}

		/// <summary>
		/// Creates a new instance of the video plane class.
		/// </summary>
		/// <param name="data">The data.</param>
		/// <param name="stride">The stride, the width plus padding.</param>
		public VideoPlane(byte[] data, int stride)
			: this(data, stride, 0, data.Length)
		{
		}

		/// <summary>
		/// Creates a new instance of the video plane class.
		/// </summary>
		/// <param name="data">The data.</param>
		/// <param name="stride">The stride, the width plus padding.</param>
		/// <param name="index">The index to the beginning of the data.</param>
		/// <param name="length">The length of the data.</param>
		public VideoPlane(byte[] data, int stride, int index, int length)
		{
			// Data is held by reference, not copied, so changes to the array show through this
			// plane.
			Data = data;
			Index = index;
			// A stride of 0 is what the constructors without a stride use.
			Stride = stride;
			// Length is counted in bytes from Index and is not checked against Data or Stride.
			Length = length;
		}

		/// <summary>
		/// Gets or sets the data.
		/// </summary>
		public byte[] Data { get; set; }

		/// <summary>
		/// Gets or sets the stride, the width plus padding.
		/// </summary>
		public int Stride { get; set; }

		/// <summary>
		/// Gets or sets the index to the beginning of the data.
		/// </summary>
		public int Index { get; set; }

		/// <summary>
		/// Gets or sets the length of the data.
		/// </summary>
		public int Length { get; set; }
	}
}
