/*
 * Passes each frame this renderer receives on to every outgoing capture provider in its set. Add
 * and remove change the set under a lock. Render copies the set under that lock, then calls
 * AddFrame on each provider outside it with the same frame object. Initialize and Destroy do
 * nothing, and GetControl returns null, so nothing is shown.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// Renders the video received in one conference by passing each frame on to every outgoing
	/// capture provider added to it (see <see cref="Distributor"/>).
	/// </summary>
	public class IncomingVideoRenderProvider : VideoRenderProvider
	{
		private List<OutgoingVideoCaptureProvider> OutgoingCaptureProviders = new List<OutgoingVideoCaptureProvider>();
		private object OutgoingCaptureProvidersLock = new object();

		public IncomingVideoRenderProvider() { }

		public void AddOutgoingCaptureProvider(OutgoingVideoCaptureProvider provider)
		{
			lock (OutgoingCaptureProvidersLock)
			{
				// A provider that is already in the set is not added again, so it gets each frame
				// only once.
				if (!OutgoingCaptureProviders.Contains(provider))
				{
					OutgoingCaptureProviders.Add(provider);
				}
			}
		}

		public void RemoveOutgoingCaptureProvider(OutgoingVideoCaptureProvider provider)
		{
			lock (OutgoingCaptureProvidersLock)
			{
				OutgoingCaptureProviders.Remove(provider);
			}
		}

		public override void Initialize(VideoRenderInitializeArgs renderArgs) { }

		public override void Render(VideoBuffer frame)
		{
			OutgoingVideoCaptureProvider[] providers;
			lock (OutgoingCaptureProvidersLock)
			{
				// Working from a copy keeps the loop valid if a provider is added or removed while
				// frames go out; the change takes effect from the next frame.
				providers = OutgoingCaptureProviders.ToArray();
			}
			foreach (OutgoingVideoCaptureProvider provider in providers)
			{
				provider.AddFrame(frame);
			}
		}

		public override void Destroy() { }
		public override object GetControl() { return null; }
	}
}
