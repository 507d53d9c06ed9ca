namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// How a <see cref="FecProducer"/> protects media packets.
	/// </summary>
	public class FecProtectionParameters
	{
		public FecProtectionParameters()
		{
			FecRate = 15;
			MaxFecFrames = 1;
			FecMaskType = FecMaskType.Random;
		}

		/// <summary>
		/// Gets or sets the protection factor, 0 to 255: a group of n media packets gets
		/// (n * FecRate + 128) / 256 repair packets, and at least one.
		/// </summary>
		public int FecRate { get; set; }

		/// <summary>
		/// Gets or sets the number of frames protected together.
		/// </summary>
		public int MaxFecFrames { get; set; }

		/// <summary>
		/// Gets or sets the kind of mask.
		/// </summary>
		public FecMaskType FecMaskType { get; set; }
	}
}
