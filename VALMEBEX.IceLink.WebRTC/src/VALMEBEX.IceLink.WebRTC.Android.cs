/*
 * Turns capture callbacks into .NET events: each class derives from Java.Lang.Object so it can be
 * passed where an ICaptureEvent is expected, and its OnBufferCaptured forwards the buffer to every
 * BufferCaptured subscriber. Subscribers are added and removed by a compare-and-swap loop over a
 * private delegate field, and raising reads that field once. The audio and video classes differ
 * only in their buffer and delegate types.
 */
using System;
using System.Collections.Generic;
using Android.Runtime;

namespace VALMEBEX.IceLink.WebRTC {
	using VALMEBEX;
	using Java = Android;
	using FMReflect = VALMEBEX.Reflect;
	internal class AndroidAudioCaptureProviderDelegate : global::Java.Lang.Object, global::VALMEBEX.Audio.ICaptureEvent {
		/// <summary>
		/// Holds the combined subscriber list; add and remove replace it with a new delegate
		/// instead of changing it in place.
		/// </summary>
		private AudioBufferCapturedDelegate _BufferCaptured;
		/// <summary>
		/// Event fired when audio is captured.
		/// </summary>
		public event AudioBufferCapturedDelegate BufferCaptured {
			add {
				AudioBufferCapturedDelegate ev_local;
				AudioBufferCapturedDelegate ev_orig;
				AudioBufferCapturedDelegate ev_temp;
				ev_temp = _BufferCaptured;
				// If CompareExchange returns something other than ev_orig, another thread changed
				// the list after it was read, so the loop retries with that newer list; this keeps
				// concurrent subscriptions from overwriting each other.
				do {
					ev_orig = ev_temp;
					ev_local = (AudioBufferCapturedDelegate)System.Delegate.Combine(ev_orig, value);
					ev_temp = System.Threading.Interlocked.CompareExchange(ref _BufferCaptured, ev_local, ev_orig);
				} while (ev_temp != ev_orig);
			}
			remove {
				AudioBufferCapturedDelegate ev_local;
				AudioBufferCapturedDelegate ev_orig;
				AudioBufferCapturedDelegate ev_temp;
				ev_temp = _BufferCaptured;
				do {
					ev_orig = ev_temp;
					// Delegate.Remove drops the last matching occurrence of value, returns the
					// list unchanged if value is absent, and returns null once the last subscriber
					// is removed.
					ev_local = (AudioBufferCapturedDelegate)System.Delegate.Remove(ev_orig, value);
					ev_temp = System.Threading.Interlocked.CompareExchange(ref _BufferCaptured, ev_local, ev_orig);
				} while (ev_temp != ev_orig);
			}
		} //event
		/// <summary>
		/// Called when a frame of audio is captured.
		/// </summary>
		public void OnBufferCaptured(global::VALMEBEX.Audio.Buffer buffer) {
			// Reading the field into a local means a removal on another thread after the null
			// check cannot make this call invoke null.
			AudioBufferCapturedDelegate evTemp = _BufferCaptured;
			if (evTemp != null) {
				evTemp(buffer);
			}
		} //method
	} //class
	/// <summary>
	/// Works the same way as the audio class above, but for video buffers.
	/// </summary>
	internal class AndroidVideoCaptureProviderDelegate : global::Java.Lang.Object, global::VALMEBEX.Video.ICaptureEvent {
		private VideoBufferCapturedDelegate _BufferCaptured;
		/// <summary>
		/// Event fired when video is captured.
		/// </summary>
		public event VideoBufferCapturedDelegate BufferCaptured {
			add {
				VideoBufferCapturedDelegate ev_local;
				VideoBufferCapturedDelegate ev_orig;
				VideoBufferCapturedDelegate ev_temp;
				ev_temp = _BufferCaptured;
				do {
					ev_orig = ev_temp;
					ev_local = (VideoBufferCapturedDelegate)System.Delegate.Combine(ev_orig, value);
					ev_temp = System.Threading.Interlocked.CompareExchange(ref _BufferCaptured, ev_local, ev_orig);
				} while (ev_temp != ev_orig);
			}
			remove {
				VideoBufferCapturedDelegate ev_local;
				VideoBufferCapturedDelegate ev_orig;
				VideoBufferCapturedDelegate ev_temp;
				ev_temp = _BufferCaptured;
				do {
					ev_orig = ev_temp;
					ev_local = (VideoBufferCapturedDelegate)System.Delegate.Remove(ev_orig, value);
					ev_temp = System.Threading.Interlocked.CompareExchange(ref _BufferCaptured, ev_local, ev_orig);
				} while (ev_temp != ev_orig);
			}
		} //event
		/// <summary>
		/// Called when a frame of video is captured.
		/// </summary>
		public void OnBufferCaptured(global::VALMEBEX.Video.Buffer buffer) {
			VideoBufferCapturedDelegate evTemp = _BufferCaptured;
			if (evTemp != null) {
				evTemp(buffer);
			}
		} //method
	} //class
} //ns
