/*
 * Declares the callback signatures the capture adapters use to pass each captured audio or video
 * buffer on to subscribers.
 */
using System;
using Android.Runtime;

namespace VALMEBEX.IceLink.WebRTC {
	using VALMEBEX;
	using Java = Android;
	using FMReflect = VALMEBEX.Reflect;
	internal delegate void AudioBufferCapturedDelegate(global::VALMEBEX.Audio.Buffer audioBuffer);
	internal delegate void VideoBufferCapturedDelegate(global::VALMEBEX.Video.Buffer videoBuffer);
} //ns
