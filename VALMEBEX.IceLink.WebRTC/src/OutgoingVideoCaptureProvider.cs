/*
 * Video capture provider fed by code rather than a device: AddFrame raises the given buffer as a
 * captured frame, optionally for specific peer IDs. Start always succeeds, there are no device
 * names or preview control, and the front and rear device numbers are both 0.
 */
using System;

namespace VALMEBEX.IceLink.WebRTC
{
	public class OutgoingVideoCaptureProvider : VideoCaptureProvider
	{
		public OutgoingVideoCaptureProvider() { }
		public void AddFrame(VideoBuffer buffer) { RaiseFrame(buffer); }
		public void AddFrame(VideoBuffer buffer, String[] peerIds) { RaiseFrame(buffer, peerIds); }
		public override String GetLabel() { return "Outgoing Video Capture"; }
		public override void Initialize(VideoCaptureInitializeArgs captureArgs) { }
		public override bool Start() { return true; }
		public override void Stop() { }
		public override void Destroy() { }
		public override String[] GetDeviceNames() { return null; }
		public override Object GetPreviewControl() { return null; }
		public override Int32 GetFrontDeviceNumber() { return 0; }
		public override Int32 GetRearDeviceNumber() { return 0; }
	}
}
