/*
 * Video capture provider that produces no frames: lifecycle calls do nothing and Start reports
 * success. Its single device name is its label, it has no preview control, and both its front and
 * rear device numbers are 0.
 */
using System;

namespace VALMEBEX.IceLink.WebRTC
{
	public class NullVideoCaptureProvider : VideoCaptureProvider
	{
		public NullVideoCaptureProvider() { }
		public override String GetLabel() { return "Null Video Capture"; }
		public override void Initialize(VideoCaptureInitializeArgs captureArgs) { }
		public override bool Start() { return true; }
		public override void Stop() { }
		public override void Destroy() { }
		public override String[] GetDeviceNames() { return new String[] { GetLabel() }; }
		public override Object GetPreviewControl() { return null; }
		public override Int32 GetFrontDeviceNumber() { return 0; }
		public override Int32 GetRearDeviceNumber() { return 0; }
	}
}
