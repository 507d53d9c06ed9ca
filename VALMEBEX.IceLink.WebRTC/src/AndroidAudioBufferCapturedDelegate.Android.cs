/*
 * Callback signature that receives one AudioBuffer and returns nothing.
 */
namespace VALMEBEX.IceLink.WebRTC
{
	internal delegate void AndroidAudioBufferCapturedDelegate(AudioBuffer buffer);
}
