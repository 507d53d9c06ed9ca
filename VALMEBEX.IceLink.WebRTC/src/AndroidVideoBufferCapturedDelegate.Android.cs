/*
 * Callback signature that receives one VideoBuffer and returns nothing.
 */
namespace VALMEBEX.IceLink.WebRTC
{
	internal delegate void AndroidVideoBufferCapturedDelegate(VideoBuffer buffer);
}
