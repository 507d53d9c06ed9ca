namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// A Matroska simple block element.
	/// </summary>
	public class MatroskaSimpleBlock : MatroskaBlock // Extends MatroskaBlock.
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="MatroskaSimpleBlock"/> class.
		/// </summary>
		public MatroskaSimpleBlock()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="MatroskaSimpleBlock"/> class.
		/// </summary>
		/// <param name="bytes">The bytes.</param>
		public MatroskaSimpleBlock(byte[] bytes)
			: base(bytes)
		{
		}

		/// <summary>
		/// Gets the EBML id.
		/// </summary>
		/// <value>The EBML id.</value>
		public static byte[] EbmlId
		{
			get
			{
				// This is the SimpleBlock element ID. It differs from Block (0xA1), but the
				// payload layout inherited from MatroskaBlock is the same.
				return new byte[] { 0xA3 };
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
	}
}
