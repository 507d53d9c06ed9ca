/*
 * Public enumeration of two mask kinds, Random and Bursty, valued 1 and 2.
 */
using System;

namespace VALMEBEX.IceLink.WebRTC
{
	public enum FecMaskType
	{
		Random = 0x01,
		Bursty = 0x02
	}
}
