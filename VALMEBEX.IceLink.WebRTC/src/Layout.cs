using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// Represents a logical UI layout.
	/// </summary>
	public class Layout
	{
		/// <summary>
		/// Both frames default to non-null values, and the setters replace null with these
		/// defaults, so readers never see null.
		/// </summary>
		private LayoutFrame _LocalFrame = new LayoutFrame(0, 0, 0, 0);
		private LayoutFrame[] _RemoteFrames = new LayoutFrame[] { };

		/// <summary>
		/// Creates a new instance.
		/// </summary>
		public Layout() { }

		/// <summary>
		/// Gets or sets the local frame.
		/// </summary>
		public LayoutFrame LocalFrame
		{
			get { return _LocalFrame; }
			set 
			{ 
				if (value == null)
				{
					_LocalFrame = new LayoutFrame(0, 0, 0, 0); 
				}
				else
				{
					_LocalFrame = value;
				}
			}
		}

		/// <summary>
		/// Gets or sets the remote frame(s).
		/// </summary>
		public LayoutFrame[] RemoteFrames
		{
			get { return _RemoteFrames; }
			set 
			{
				if (value == null)
				{
					_RemoteFrames = new LayoutFrame[] { };
				}
				else
				{
					_RemoteFrames = value;
				}
			}
		}

		/// <summary>
		/// A concatenation of local and remote frames.
		/// </summary>
		public LayoutFrame[] AllFrames
		{
			get
			{
				// The local frame is always at index 0, followed by the remote frames in order.
				var list = new List<LayoutFrame>();
				list.Add(LocalFrame);
				list.AddRange(RemoteFrames);
				return list.ToArray();
			}
		}

		/// <summary>
		/// Swaps position, width and height.
		/// </summary>
		/// <param name="remoteFrameIndex"></param>
		public void SwapLocalFrame(Int32 remoteFrameIndex)
		{
			var localFrame = LocalFrame;
			var remoteFrames = RemoteFrames;
			// Only the upper bound is checked; a negative index throws IndexOutOfRangeException.
			if (localFrame != null && remoteFrameIndex < remoteFrames.Length)
			{
				SwapFrames(localFrame, remoteFrames[remoteFrameIndex]);
			}
		}

		/// <summary>
		/// Swaps position, width and height.
		/// </summary>
		/// <param name="remoteFrameIndex1"></param>
		/// <param name="remoteFrameIndex2"></param>
		public void SwapRemoteFrames(Int32 remoteFrameIndex1, Int32 remoteFrameIndex2)
		{
			var remoteFrames = RemoteFrames;
			int length = remoteFrames.Length;
			// Out-of-range upper indices are silently ignored; negative ones throw.
			if (remoteFrameIndex1 < length && remoteFrameIndex2 < length)
			{
				SwapFrames(remoteFrames[remoteFrameIndex1], remoteFrames[remoteFrameIndex2]);
			}
		}

		/// <summary>
		/// Swaps position, width and height in generic fashion.
		/// </summary>
		/// <param name="frame1"></param>
		/// <param name="frame2"></param>
		public void SwapFrames(LayoutFrame frame1, LayoutFrame frame2)
		{
			// Frames are swapped by copying their values, so both objects keep their identity in
			// their arrays.
			int x = frame1.X;
			int y = frame1.Y;
			int width = frame1.Width;
			int height = frame1.Height;
			frame1.X = frame2.X;
			frame1.Y = frame2.Y;
			frame1.Width = frame2.Width;
			frame1.Height = frame2.Height;
			frame2.X = x;
			frame2.Y = y;
			frame2.Width = width;
			frame2.Height = height;
		}
	}

	/// <summary>
	/// Represents a logical rectangular UI area.
	/// </summary>
	public class LayoutFrame
	{
		/// <summary>
		/// Creates a new instance from a corner coordinate, a width and a height.
		/// </summary>
		/// <param name="x">X coordinate</param>
		/// <param name="y">Y coordinate</param>
		/// <param name="width">Width</param>
		/// <param name="height">Height</param>
		public LayoutFrame(int x, int y, int width, int height)
		{
			X = x;
			Y = y;
			Width = width;
			Height = height;
		}

		/// <summary>
		/// Gets or sets the X coordinate.
		/// </summary>
		public Int32 X { get; set; }

		/// <summary>
		/// Gets or sets the Y coordinate.
		/// </summary>
		public Int32 Y { get; set; }

		/// <summary>
		/// Get or sets the width.
		/// </summary>
		public Int32 Width { get; set; }

		/// <summary>
		/// Gets or sets the height.
		/// </summary>
		public Int32 Height { get; set; }

		/// <summary>
		/// Fits an inner aspect ratio into an outer box, centred. Example (Contain): outer 400x300,
		/// inner 16:9 gives height 225 and y 37, so the result is (0,37,400,225).
		/// </summary>
		public static LayoutFrame GetScaledFrame(LayoutScale scale, int outerWidth, int outerHeight, int innerWidth, int innerHeight)
		{
			int x = 0;
			int y = 0;
			int scaleOuterWidth = outerWidth;
			int scaleOuterHeight = outerHeight;
			// If any dimension is zero, that axis collapses to zero size at the outer centre,
			// which also avoids division by zero.
			if (outerWidth == 0 || outerHeight == 0 || innerWidth == 0 || innerHeight == 0)
			{
				if (outerWidth == 0 || innerWidth == 0)
				{
					scaleOuterWidth = 0;
					x = outerWidth / 2;
				}
				if (outerHeight == 0 || innerHeight == 0)
				{
					scaleOuterHeight = 0;
					y = outerHeight / 2;
				}
			}
			else if (scale == LayoutScale.Contain)
			{
				float oar = (float)outerWidth / outerHeight;
				float iar = (float)innerWidth / innerHeight;
				if (oar > iar)
				{
					scaleOuterWidth = (Int32)(outerHeight * iar);
					x = (outerWidth - scaleOuterWidth) / 2;
				}
				else if (oar < iar)
				{
					scaleOuterHeight = (Int32)(outerWidth / iar);
					y = (outerHeight - scaleOuterHeight) / 2;
				}
			}
			else if (scale == LayoutScale.Cover)
			{
				float oar = (float)outerWidth / outerHeight;
				float iar = (float)innerWidth / innerHeight;
				if (oar < iar)
				{
					// Cover overflows the box, so x or y becomes negative. Example: outer 300x300,
					// inner 2:1 gives width 600 and x -150.
					scaleOuterWidth = (Int32)(outerHeight * iar);
					x = (outerWidth - scaleOuterWidth) / 2;
				}
				else if (oar > iar)
				{
					scaleOuterHeight = (Int32)(outerWidth / iar);
					y = (outerHeight - scaleOuterHeight) / 2;
				}
			}
			// Stretch and equal aspect ratios fall through and return the whole outer box.
			return new LayoutFrame(x, y, scaleOuterWidth, scaleOuterHeight);
		}
	}
}
