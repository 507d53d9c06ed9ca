/*
 * Internal callback signature receiving an Android camera Parameters object.
 */
namespace VALMEBEX.IceLink.WebRTC
{
	internal delegate void AndroidVideoCameraParametersDelegate(Android.Hardware.Camera.Parameters parameters);
}
