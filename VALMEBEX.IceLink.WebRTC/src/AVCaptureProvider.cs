/*
 * Adapts a native iOS camera capturer to the library's VideoCaptureProvider. Settings and
 * lifecycle calls go to a capturer object. Each frame the capturer produces comes back through a
 * CocoaVideoCaptureDelegate. Its planes are copied into managed arrays and the frame is raised as
 * an I420 VideoBuffer. Native log messages return through the same delegate and go to the library
 * log. Initialize must run before Destroy, because it creates the delegate that Destroy detaches;
 * Start copies the desired settings again, so values changed after Initialize still apply.
 */
using System;
using UIKit;
using CoreGraphics;
using AVFoundation;
using Foundation;
using VALMEBEX;
using FM.Video;
using ObjCRuntime;
using System.Runtime.InteropServices;

namespace VALMEBEX.IceLink.WebRTC
{
    ///<summary>
    /// AVFoundation capture provider for iOS.
    ///</summary>
    public class AVCaptureProvider
        : VideoCaptureProvider
    {
        /// <summary>
        /// Native capturer created in the constructor; session, device, mirroring, lifecycle calls
        /// and device queries all forward to it.
        /// </summary>
        private FMVideoCapturer Capturer;
        /// <summary>
        /// Bridge object that exists only from Initialize until Destroy; Destroy relies on it being
        /// set.
        /// </summary>
        private CocoaVideoCaptureDelegate Delegate;

        ///<summary>
        /// Instantiates a new instance.
        ///</summary>
        public AVCaptureProvider()
        {
            // Registers the binding assembly with the Objective-C runtime so its native classes
            // map to managed types before the first capturer is created; both constructors do
            // this.
            Runtime.RegisterAssembly(typeof(VALMEBEX.Video.FMVideoCapturer).Assembly);
            Capturer = new FMVideoCapturer();
        }

        ///<summary>
        /// Instantiates a new instance with a preview scale.
        ///</summary>
        public AVCaptureProvider(LayoutScale previewScale)
        {
            Runtime.RegisterAssembly(typeof(VALMEBEX.Video.FMVideoCapturer).Assembly);
            // The preview scale goes only to the capturer's constructor; this class keeps no copy
            // of it.
            Capturer = new FMVideoCapturer(previewScale);
        }

        ///<summary>
        /// Gets the native session.
        ///</summary>
        public AVCaptureSession Session
        {
            get { return Capturer.Session; }
        }

        ///<summary>
        /// Gets the native device.
        ///</summary>
        public AVCaptureDevice Device
        {
            get { return Capturer.Device; }
        }

        ///<summary>
        /// Gets or sets whether or not the preview is mirrored.
        ///</summary>
        public bool MirrorPreview
        {
            get { return Capturer.MirrorPreview; }
            set { Capturer.MirrorPreview = value; }
        }

        ///<summary>
        /// Initialize the capture device.
        ///</summary>
        public override void Initialize(VideoCaptureInitializeArgs captureArgs)
        {
            // A null DesiredDeviceNumber reaches the capturer as -1.
            Capturer.DesiredDeviceNumber = DesiredDeviceNumber.HasValue ? DesiredDeviceNumber.Value : -1;
            Capturer.DesiredWidth = DesiredWidth;
            Capturer.DesiredHeight = DesiredHeight;
            Capturer.DesiredFrameRate = DesiredFrameRate;

            // All handlers are attached before the delegate is assigned and before
            // Capturer.Initialize, so a callback raised during initialization already finds them
            // in place.
            Delegate = new CocoaVideoCaptureDelegate();
            Delegate.BufferCaptured += new CocoaVideoBufferCapturedDelegate(BufferCaptured);
            Delegate.DebugMessageLogged += new CocoaVideoDebugMessageLoggedDelegate(DebugMessageLogged);
            Delegate.InfoMessageLogged += new CocoaVideoInfoMessageLoggedDelegate(InfoMessageLogged);
            Delegate.WarnMessageLogged += new CocoaVideoWarnMessageLoggedDelegate(WarnMessageLogged);
            Delegate.ErrorMessageLogged += new CocoaVideoErrorMessageLoggedDelegate(ErrorMessageLogged);
            Delegate.FatalMessageLogged += new CocoaVideoFatalMessageLoggedDelegate(FatalMessageLogged);
            Capturer.Delegate = (FMVideoCapturerDelegate)Delegate;

            Capturer.Initialize();
        }

        ///<summary>
        /// Destroy the capture device.
        ///</summary>
        public override void Destroy()
        {
            // The capturer is torn down before the delegate is detached, so callbacks it raises
            // while shutting down still reach the handlers.
            Capturer.Destroy();

            Capturer.Delegate = null;
            // Removing a freshly built delegate works because delegate equality compares target
            // and method, so it matches the instance added in Initialize.
            Delegate.BufferCaptured -= new CocoaVideoBufferCapturedDelegate(BufferCaptured);
            Delegate.DebugMessageLogged -= new CocoaVideoDebugMessageLoggedDelegate(DebugMessageLogged);
            Delegate.InfoMessageLogged -= new CocoaVideoInfoMessageLoggedDelegate(InfoMessageLogged);
            Delegate.WarnMessageLogged -= new CocoaVideoWarnMessageLoggedDelegate(WarnMessageLogged);
            Delegate.ErrorMessageLogged -= new CocoaVideoErrorMessageLoggedDelegate(ErrorMessageLogged);
            Delegate.FatalMessageLogged -= new CocoaVideoFatalMessageLoggedDelegate(FatalMessageLogged);
            Delegate = null;
        }

        ///<summary>
        /// Starts the capture device.
        ///</summary>
        public override bool Start()
        {
            Capturer.DesiredDeviceNumber = DesiredDeviceNumber.HasValue ? DesiredDeviceNumber.Value : -1;
            Capturer.DesiredWidth = DesiredWidth;
            Capturer.DesiredHeight = DesiredHeight;
            Capturer.DesiredFrameRate = DesiredFrameRate;

            var result = Capturer.Start();
            // DeviceNumber changes only on success, so after a failed start it keeps the value
            // from the last successful one.
            if(result) DeviceNumber = Capturer.DeviceNumber;

            return result;
        }

        ///<summary>
        /// Stops the capture device.
        ///</summary>
        public override void Stop()
        {
            Capturer.Stop();
        }

        /// <summary>
        /// Runs once per captured frame, called from the delegate's DidCaptureBuffer. The
        /// provider's mute flags are pushed to the capturer here, so a change to IsMuted or
        /// IsPreviewMuted takes effect on the next frame rather than when it is set.
        /// </summary>
        private void BufferCaptured(FMVideoBuffer bufferIn)
        {
            // A pool per frame releases, at the end of this callback, the native objects
            // autoreleased while it runs.
            using (new NSAutoreleasePool())
            {
                try
                {
                    if (Capturer.IsMuted != IsMuted)
                    {
                        Capturer.IsMuted = IsMuted;
                    }
                    if (Capturer.IsPreviewMuted != IsPreviewMuted)
                    {
                        Capturer.IsPreviewMuted = IsPreviewMuted;
                    }

                    // One output slot per native plane; the same planes array is then walked as
                    // FMVideoPlane objects to fill the slots in order.
                    VideoPlane[] vpsOut = new VideoPlane[(ulong)((NSArray)bufferIn.Planes).Count];
                    int vpsOutIndex = 0;
                    var planes = NSArray.FromArray<FMVideoPlane>((NSArray)bufferIn.Planes);
                    foreach (var plane in planes)
                    {
                        // Each plane is copied into a new managed array starting plane.Index bytes
                        // into the native data, so the raised frame does not depend on native
                        // memory. Example: Index 16 and Length 100 copy native bytes 16 to 115
                        // into data[0..99].
                        byte[] data = new byte[plane.Length];
                        IntPtr pointer = plane.Data.Bytes;
                        // If any plane has no native data, the method returns without raising a
                        // frame; the finally block still disposes the planes and the buffer.
                        if (pointer == IntPtr.Zero) return;
                        Marshal.Copy(IntPtr.Add(pointer, plane.Index), data, 0, plane.Length);
                        // Offset 0 because the copy already started at the plane's own offset.
                        VideoPlane vpOut = new VideoPlane(data, plane.Stride, 0, plane.Length);
                        vpsOut[vpsOutIndex] = vpOut;
                        vpsOutIndex++;
                    }
                    // The format is fixed as I420; width, height and rotation come straight from
                    // the native buffer.
                    VideoBuffer bufferOut = new VideoBuffer(bufferIn.Width, bufferIn.Height, bufferIn.Rotate, vpsOut, VideoFormat.I420);
                    RaiseFrame(bufferOut);
                }
                finally
                {
                    // Runs whether or not a frame was raised: it disposes each native plane
                    // wrapper, then the buffer.
                    var planes = NSArray.FromArray<FMVideoPlane>((NSArray)bufferIn.Planes);
                    foreach(var plane in planes)
                    {
                        plane.Dispose();
                    }
                    bufferIn.Dispose();
                }
            }
        }

        /// <summary>
        /// Each native log level maps onto the library log method of the same level.
        /// </summary>
        private void DebugMessageLogged(string message)
        {
            VALMEBEX.Log.Debug(message);
        }

        private void InfoMessageLogged(string message)
        {
            VALMEBEX.Log.Info(message);
        }

        private void WarnMessageLogged(string message)
        {
            VALMEBEX.Log.Warn(message);
        }

        private void ErrorMessageLogged(string message)
        {
            VALMEBEX.Log.Error(message);
        }

        private void FatalMessageLogged(string message)
        {
            VALMEBEX.Log.Fatal(message);
        }

        /// <summary>
        /// The device and preview queries below are answered entirely by the capturer.
        /// </summary>
        public override string[] GetDeviceNames()
        {
            return Capturer.GetDeviceNames();
        }

        public override string GetLabel()
        {
            return Capturer.GetLabel();
        }

        public override object GetPreviewControl()
        {
            return Capturer.GetPreviewControl();
        }

        public override int GetFrontDeviceNumber()
        {
            return Capturer.GetFrontDeviceNumber();
        }

        public override int GetRearDeviceNumber()
        {
            return Capturer.GetRearDeviceNumber();
        }
    }
}
