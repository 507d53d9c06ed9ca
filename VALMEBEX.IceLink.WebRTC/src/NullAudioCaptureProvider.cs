/*
 * Audio capture provider that produces no frames: each lifecycle call does nothing, Start reports
 * success, and its single device name is its own label.
 */
using System;

namespace VALMEBEX.IceLink.WebRTC
{
	public class NullAudioCaptureProvider : AudioCaptureProvider
	{
		public NullAudioCaptureProvider() { }
		public override String GetLabel() { return "Null Audio Capture"; }
		public override void Initialize(AudioCaptureInitializeArgs captureArgs) { }
		public override bool Start() { return true; }
		public override void Stop() { }
		public override void Destroy() { }
		public override String[] GetDeviceNames() { return new String[] { GetLabel() }; }
	}
}
