/*
 * Eleven video pixel formats, Custom first, numbered 0x01 through 0x0B.
 */
namespace VALMEBEX.IceLink.WebRTC
{
	public enum VideoFormat
	{
		Custom = 0x01,
		RGB = 0x02,
		BGR = 0x03,
		NV12 = 0x04,
		NV21 = 0x05,
		I420 = 0x06,
		YV12 = 0x07,
		ARGB = 0x08,
		ABGR = 0x09,
		RGBA = 0x0A,
		BGRA = 0x0B
	}
}
