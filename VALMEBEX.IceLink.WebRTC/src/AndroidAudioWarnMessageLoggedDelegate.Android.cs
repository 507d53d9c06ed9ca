/*
 * Internal callback signature taking one message string, returning nothing.
 */
namespace VALMEBEX.IceLink.WebRTC
{
	internal delegate void AndroidAudioWarnMessageLoggedDelegate(string message);
}
