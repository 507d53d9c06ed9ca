using VALMEBEX;
using System;

namespace VALMEBEX.IceLink.Fec
{
	using System;

	internal class ProtectionParameters
	{
		/// FEC_RATE: UINT8 (values from 0 to 255)
		///   where  0 = no protection   OR  1/256 of the group of packets get protected
		///          1 = 1/256 of the group of packets get protected
		///          255 = 255/256 of the group of packets get protected
		///   so, k = VALMEBEX.FEC.util_floor(255 / fec_rate)  is an integer denoting the 
		///   number of packets in a packet group, for every FEC packet generated
		public int FecRate {get; set;}	

		public bool UseUepProtection {get; set;}

		public int MaxFecFrames {get; set;}

		public MaskType FecMaskType {get; set;}

		public ProtectionParameters()
		{
			FecRate = 15;
			UseUepProtection = false;
			MaxFecFrames  = 1;
			FecMaskType = MaskType.Random;
		}
	}

	/// <summary>
	/// Random is 1, so Bursty is 2; the default value 0 names neither member.
	/// </summary>
	internal enum MaskType
	{
		Random = 1,
		Bursty
	}
}
