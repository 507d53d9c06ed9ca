/*
 * Audio capture provider fed by code rather than a device: AddFrame raises the given buffer as a
 * captured frame, optionally for specific peer IDs. Start always succeeds and GetDeviceNames
 * returns null.
 */
using System;

namespace VALMEBEX.IceLink.WebRTC
{
	public class OutgoingAudioCaptureProvider : AudioCaptureProvider
	{
		public OutgoingAudioCaptureProvider() { }
		public void AddFrame(AudioBuffer buffer) { RaiseFrame(buffer); }
		public void AddFrame(AudioBuffer buffer, String[] peerIds) { RaiseFrame(buffer, peerIds); }
		public override String GetLabel() { return "Outgoing Audio Capture"; }
		public override void Initialize(AudioCaptureInitializeArgs captureArgs) { }
		public override bool Start() { return true; }
		public override void Stop() { }
		public override void Destroy() { }
		public override String[] GetDeviceNames() { return null; }
	}
}
