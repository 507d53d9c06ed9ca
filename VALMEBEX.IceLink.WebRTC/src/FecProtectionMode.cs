/*
 * Internal enumeration of three protection modes valued 1 through 3.
 */
namespace VALMEBEX.IceLink.WebRTC
{
	internal enum FecProtectionMode
	{
		NoOverlap = 0x01,
		Overlap = 0x02,
		BiasFirstPacket = 0x03
	}
}
