using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// Renders the audio received in one conference by passing each frame on to every outgoing
	/// capture provider added to it (see <see cref="Distributor"/>).
	/// </summary>
	public class IncomingAudioRenderProvider : AudioRenderProvider
	{
		private List<OutgoingAudioCaptureProvider> OutgoingCaptureProviders = new List<OutgoingAudioCaptureProvider>();
		private object OutgoingCaptureProvidersLock = new object();

		public IncomingAudioRenderProvider() { }

		public void AddOutgoingCaptureProvider(OutgoingAudioCaptureProvider provider)
		{
			lock (OutgoingCaptureProvidersLock)
			{
				if (!OutgoingCaptureProviders.Contains(provider))
				{
					OutgoingCaptureProviders.Add(provider);
				}
			}
		}

		public void RemoveOutgoingCaptureProvider(OutgoingAudioCaptureProvider provider)
		{
			lock (OutgoingCaptureProvidersLock)
			{
				OutgoingCaptureProviders.Remove(provider);
			}
		}

		public override void Initialize(AudioRenderInitializeArgs renderArgs) { }

		/// <summary>
		/// Frames arrive at the negotiated codec's rate and channels (see ClockRate, Channels);
		/// outgoing capture runs at the capture rate and channels, so they are converted once here.
		/// </summary>
		private Resampler Resampler;

		public override void Render(AudioBuffer frame)
		{
			if (ClockRate > 0 && (ClockRate != AudioCodec.CaptureClockRate || Channels != AudioCodec.CaptureChannels))
			{
				if (Resampler == null && ClockRate != AudioCodec.CaptureClockRate)
				{
					Resampler = new Resampler(ClockRate, AudioCodec.CaptureClockRate);
				}
				frame = frame.Clone(BitAssistant.SubArray(frame.Data, frame.Index, frame.Length), 0, frame.Length);
				if (!Resampler.ResampleAndConvert(frame, Resampler, Channels, AudioCodec.CaptureChannels))
				{
					return;
				}
			}
			OutgoingAudioCaptureProvider[] providers;
			lock (OutgoingCaptureProvidersLock)
			{
				providers = OutgoingCaptureProviders.ToArray();
			}
			foreach (OutgoingAudioCaptureProvider provider in providers)
			{
				provider.AddFrame(frame);
			}
		}

		public override void Destroy() { }
	}
}
