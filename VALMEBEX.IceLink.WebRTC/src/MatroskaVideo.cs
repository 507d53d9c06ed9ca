using VALMEBEX;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// <para>
	/// The <see cref="MatroskaVideo"/> class contains information about video.
	/// </para>
	/// </summary>
	public class MatroskaVideo
		: MatroskaElement
	{
		/// <summary>
		/// Creates a new MatroskaVideo in memory.
		/// </summary>
		public MatroskaVideo()
		{
			// Crops and display unit start at their defaults so that an element that omits them
			// still reads back as 0.
			PixelCropBottom = DefaultPixelCropBottom;
			PixelCropTop = DefaultPixelCropTop;
			PixelCropLeft = DefaultPixelCropLeft;
			PixelCropRight = DefaultPixelCropRight;
			DisplayUnit = DefaultDisplayUnit;
		}

		/// <summary>
		/// Creates a new MatroskaVideo from bytes.
		/// </summary>
		/// <param name="bytes">The bytes.</param>
		public MatroskaVideo(byte[] bytes)
			: this()
		{
			// Elements are read as id/value pairs until the buffer is used up; ReadId and
			// ReadValue each return the offset just past what they consumed, so a value that
			// overruns the buffer is not caught here.
			int offset = 0;
			while (offset < bytes.Length)
			{
				byte[] id = ReadId(bytes, offset, out offset);
				byte[] value = ReadValue(bytes, offset, out offset);

				// Ids are compared byte for byte, so a one-byte id such as 0xB0 never matches the
				// two-byte 0x54 0xB0.
				if (Compare(id, PixelWidthId))
				{
					PixelWidth = ReadUnsignedInteger(value);
				}
				else if (Compare(id, PixelHeightId))
				{
					PixelHeight = ReadUnsignedInteger(value);
				}
				else if (Compare(id, PixelCropBottomId))
				{
					PixelCropBottom = ReadUnsignedInteger(value);
				}
				else if (Compare(id, PixelCropTopId))
				{
					PixelCropTop = ReadUnsignedInteger(value);
				}
				else if (Compare(id, PixelCropLeftId))
				{
					PixelCropLeft = ReadUnsignedInteger(value);
				}
				else if (Compare(id, PixelCropRightId))
				{
					PixelCropRight = ReadUnsignedInteger(value);
				}
				else if (Compare(id, DisplayWidthId))
				{
					DisplayWidth = ReadUnsignedInteger(value);
				}
				else if (Compare(id, DisplayHeightId))
				{
					DisplayHeight = ReadUnsignedInteger(value);
				}
				else if (Compare(id, DisplayUnitId))
				{
					DisplayUnit = ReadUnsignedInteger(value);
				}
				else
				{
					// Unknown children are logged and skipped, not rejected, so newer fields do
					// not break parsing.
					Log.Warn("Unrecognized ID in MatroskaVideo: " + BitAssistant.GetHexString(id));
				}
			}
		}

		/// <summary>
		/// Gets the EBML id.
		/// </summary>
		/// <value>The EBML id.</value>
		public static byte[] EbmlId
		{
			// A new array is returned on every call, so callers cannot alter the shared id.
			get { return new byte[] { 0xE0 }; }
		}

		/// <summary>
		/// Gets the id.
		/// </summary>
		/// <value>The id.</value>
		public override byte[] Id
		{
			get { return EbmlId; }
		}

		/// <summary>
		/// Gets or sets the pixel width.
		/// </summary>
		/// <value>The pixel width.</value>
		public long PixelWidth { get; set; }

		/// <summary>
		/// Gets or sets the pixel height.
		/// </summary>
		/// <value>The pixel height.</value>
		public long PixelHeight { get; set; }

		/// <summary>
		/// Gets or sets the pixel crop bottom.
		/// </summary>
		/// <value>The pixel crop bottom.</value>
		public long PixelCropBottom { get; set; }

		/// <summary>
		/// Gets or sets the pixel crop top.
		/// </summary>
		/// <value>The pixel crop top.</value>
		public long PixelCropTop { get; set; }

		/// <summary>
		/// Gets or sets the pixel crop left.
		/// </summary>
		/// <value>The pixel crop left.</value>
		public long PixelCropLeft { get; set; }

		/// <summary>
		/// Gets or sets the pixel crop right.
		/// </summary>
		/// <value>The pixel crop right.</value>
		public long PixelCropRight { get; set; }

		/// <summary>
		/// Gets or sets the width of the display.
		/// </summary>
		/// <value>The width of the display.</value>
		public long? DisplayWidth { get; set; }

		/// <summary>
		/// Gets or sets the height of the display.
		/// </summary>
		/// <value>The height of the display.</value>
		public long? DisplayHeight { get; set; }

		/// <summary>
		/// Gets or sets the display unit.
		/// </summary>
		/// <value>The display unit.</value>
		public long DisplayUnit { get; set; }

		/// <summary>
		/// Gets the default pixel crop bottom.
		/// </summary>
		/// <value>The default pixel crop bottom.</value>
		public static long DefaultPixelCropBottom
		{
			get { return 0; }
		}

		/// <summary>
		/// Gets the default pixel crop top.
		/// </summary>
		/// <value>The default pixel crop top.</value>
		public static long DefaultPixelCropTop
		{
			get { return 0; }
		}

		/// <summary>
		/// Gets the default pixel crop left.
		/// </summary>
		/// <value>The default pixel crop left.</value>
		public static long DefaultPixelCropLeft
		{
			get { return 0; }
		}

		/// <summary>
		/// Gets the default pixel crop right.
		/// </summary>
		/// <value>The default pixel crop right.</value>
		public static long DefaultPixelCropRight
		{
			get { return 0; }
		}

		/// <summary>
		/// Gets the default display unit.
		/// </summary>
		/// <value>The default display unit.</value>
		public static long DefaultDisplayUnit
		{
			get { return 0; }
		}

		/// <summary>
		/// Two-byte ids all begin with 0x54; a change to any of them must match ReadId's width
		/// handling.
		/// </summary>
		private static byte[] PixelWidthId = { 0xB0 };
		private static byte[] PixelHeightId = { 0xBA };
		private static byte[] PixelCropBottomId = { 0x54, 0xAA };
		private static byte[] PixelCropTopId = { 0x54, 0xBB };
		private static byte[] PixelCropLeftId = { 0x54, 0xCC };
		private static byte[] PixelCropRightId = { 0x54, 0xDD };
		private static byte[] DisplayWidthId = { 0x54, 0xB0 };
		private static byte[] DisplayHeightId = { 0x54, 0xBA };
		private static byte[] DisplayUnitId = { 0x54, 0xB2 };

		/// <summary>
		/// Gets the inner bytes.
		/// </summary>
		/// <returns></returns>
		protected override byte[] GetInnerBytes()
		{
			// Pixel width and height are always written; the other fields are written only when
			// they differ from the default or WriteDefaultValues is set.
			ByteOutputStream stream = new ByteOutputStream();

			WriteUnsignedInteger(PixelWidth, PixelWidthId, stream);
			WriteUnsignedInteger(PixelHeight, PixelHeightId, stream);
			if (WriteDefaultValues || PixelCropBottom != DefaultPixelCropBottom)
			{
				WriteUnsignedInteger(PixelCropBottom, PixelCropBottomId, stream);
			}
			if (WriteDefaultValues || PixelCropTop != DefaultPixelCropTop)
			{
				WriteUnsignedInteger(PixelCropTop, PixelCropTopId, stream);
			}
			if (WriteDefaultValues || PixelCropLeft != DefaultPixelCropLeft)
			{
				WriteUnsignedInteger(PixelCropLeft, PixelCropLeftId, stream);
			}
			if (WriteDefaultValues || PixelCropRight != DefaultPixelCropRight)
			{
				WriteUnsignedInteger(PixelCropRight, PixelCropRightId, stream);
			}
			// DisplayWidth and DisplayHeight are nullable, so the absence of a value, not a
			// default, decides whether they are omitted.
			if (WriteDefaultValues || DisplayWidth.HasValue)
			{
				if (WriteDefaultValues)
				{
					if (!DisplayWidth.HasValue)
					{
						// With WriteDefaultValues set, a missing display size is filled in from
						// the pixel size; this changes the property itself, not just the output,
						// so later writes keep the value.
						DisplayWidth = PixelWidth;
					}
				}
				WriteUnsignedInteger(DisplayWidth.Value, DisplayWidthId, stream);
			}
			if (WriteDefaultValues || DisplayHeight.HasValue)
			{
				if (WriteDefaultValues)
				{
					if (!DisplayHeight.HasValue)
					{
						DisplayHeight = PixelHeight;
					}
				}
				WriteUnsignedInteger(DisplayHeight.Value, DisplayHeightId, stream);
			}
			if (WriteDefaultValues || DisplayUnit != DefaultDisplayUnit)
			{
				WriteUnsignedInteger(DisplayUnit, DisplayUnitId, stream);
			}

			return stream.ToArray();
		}
	}
}
