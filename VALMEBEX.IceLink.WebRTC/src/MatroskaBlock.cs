using System;
using System.Linq;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// A Matroska block element.
	/// </summary>
	public class MatroskaBlock : MatroskaElement // Extends MatroskaElement.
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="MatroskaBlock"/> class.
		/// </summary>
		public MatroskaBlock()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="MatroskaBlock"/> class.
		/// </summary>
		/// <param name="bytes">The bytes.</param>
		public MatroskaBlock(byte[] bytes)
			: this()
		{
			int offset = 0;
			// The block payload is the track number as a variable integer, a 16-bit big-endian
			// timecode, one flags byte, and then the frame data.
			TrackNumber = ReadVariableInteger(bytes, offset, out offset);
			Timecode = NetworkBuffer.ReadData16(bytes, offset, out offset);
			Flags = (byte)NetworkBuffer.ReadData8(bytes, offset, out offset);
			if (offset < bytes.Length)
			{
				Data = NetworkBuffer.ReadData(bytes.Length - offset, bytes, offset, out offset);
			}
		}

		/// <summary>
		/// Gets the EBML id.
		/// </summary>
		/// <value>The EBML id.</value>
		public static byte[] EbmlId
		{
			get
			{
				return new byte[] { 0xA1 };
			}
		}

		/// <summary>
		/// Gets the id.
		/// </summary>
		/// <value>The id.</value>
		public override byte[] Id
		{
			get
			{
				return EbmlId;
			}
		}

		/// <summary>
		/// Gets or sets the track number.
		/// </summary>
		/// <value>The track number.</value>
		public long TrackNumber
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the timecode.
		/// </summary>
		/// <value>The timecode.</value>
		public int Timecode
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the flags.
		/// </summary>
		/// <value>The flags.</value>
		public byte Flags
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the data.
		/// </summary>
		/// <value>The data.</value>
		public byte[] Data
		{
			get;
			set;
		}

		/// <summary>
		/// Gets the inner bytes.
		/// </summary>
		/// <returns>The inner bytes.</returns>
		protected override byte[] GetInnerBytes()
		{
			// Laced blocks are not serialized and yield null. Only blocks whose flags byte equals
			// none of the lacing values are written.
			if (Flags == MatroskaBlockFlags.EbmlLacing ||
				Flags == MatroskaBlockFlags.FixedSizeLacing ||
				Flags == MatroskaBlockFlags.XiphLacing)
			{
				return null;
			}
			
			ByteOutputStream stream = new ByteOutputStream();

			// The track number uses the shortest variable-integer form. For track 1 that is 0x81.
			WriteVariableInteger(TrackNumber, stream);
			NetworkBuffer.WriteStream16(Timecode, stream);
			NetworkBuffer.WriteStream8(Flags, stream);

			if (Data != null)
			{
				NetworkBuffer.WriteStream(Data, stream);
			}

			return stream.ToArray();
		}
	}
}
