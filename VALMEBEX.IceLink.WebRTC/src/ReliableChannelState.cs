/*
 * Internal channel states Closed, Requested and Open, valued 1 to 3 in that order.
 */
namespace VALMEBEX.IceLink.WebRTC
{
	internal enum ReliableChannelState
	{
		Closed = 0x01,
		Requested = 0x02,
		Open = 0x03
	}
}
