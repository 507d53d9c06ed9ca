/*
 * Receives capture callbacks from the native video capturer and republishes them as .NET events.
 * Each native buffer is converted into a VideoBuffer whose planes keep their data, stride, index
 * and length, and which is tagged as NV21. Camera parameters and log messages pass through
 * unchanged. Every callback checks for a subscriber first, so nothing is converted when no one
 * listens.
 */
using System;
using Android.Media;
using Android.Content;
using Android.Hardware;
using HV = VALMEBEX.Video;
using VALMEBEX;

namespace VALMEBEX.IceLink.WebRTC
{
    internal class AndroidVideoCaptureEvent : Java.Lang.Object, HV.ICaptureEvent
    {
        public event AndroidVideoBufferCapturedDelegate BufferCaptured;
        public event AndroidVideoCameraParametersDelegate CameraParameters;
        public event AndroidVideoDebugMessageLoggedDelegate DebugMessageLogged;
        public event AndroidVideoInfoMessageLoggedDelegate InfoMessageLogged;
        public event AndroidVideoWarnMessageLoggedDelegate WarnMessageLogged;
        public event AndroidVideoErrorMessageLoggedDelegate ErrorMessageLogged;
        public event AndroidVideoFatalMessageLoggedDelegate FatalMessageLogged;

        public void OnBufferCaptured(HV.Buffer buffer)
        {
            AndroidVideoBufferCapturedDelegate h = BufferCaptured;
            if (h != null)
            {
                // The conversion happens only when there is a subscriber. The plane array is sized
                // from the native buffer, so zero planes yields an empty array.
                VideoPlane[] planes = new VideoPlane[buffer.GetPlanes().Length];
                for (int i = 0; i < buffer.GetPlanes().Length; i++)
                {
                    HV.Plane plane = buffer.GetPlanes()[i];
                    // Stride is carried separately from length because a row in the data can be
                    // wider than the visible pixels.
                    planes[i] = new VideoPlane(plane.GetData(), plane.Stride, plane.Index, plane.Length);
                }
                // The format is always stated as NV21 here. Width, height and rotation are copied
                // from the native buffer as they are.
                h(new VideoBuffer(buffer.Width, buffer.Height, buffer.Rotate, planes, VideoFormat.NV21));
            }
        }

        public void OnCameraParameters(Android.Hardware.Camera.Parameters parameters)
        {
            AndroidVideoCameraParametersDelegate h = CameraParameters;
            if (h != null) h(parameters);
        }

        public void OnDebugMessageLogged(string message)
        {
            AndroidVideoDebugMessageLoggedDelegate h = DebugMessageLogged;
            if (h != null) h(message);
        }

        public void OnInfoMessageLogged(string message)
        {
            AndroidVideoInfoMessageLoggedDelegate h = InfoMessageLogged;
            if (h != null) h(message);
        }

        public void OnWarnMessageLogged(string message)
        {
            AndroidVideoWarnMessageLoggedDelegate h = WarnMessageLogged;
            if (h != null) h(message);
        }

        public void OnErrorMessageLogged(string message)
        {
            AndroidVideoErrorMessageLoggedDelegate h = ErrorMessageLogged;
            if (h != null) h(message);
        }

        public void OnFatalMessageLogged(string message)
        {
            AndroidVideoFatalMessageLoggedDelegate h = FatalMessageLogged;
            if (h != null) h(message);
        }
    }
}
