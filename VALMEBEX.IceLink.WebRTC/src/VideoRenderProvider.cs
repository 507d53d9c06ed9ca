using System;

namespace VALMEBEX.IceLink.WebRTC
{
    /// <summary>
    /// Represents a render provider that plays buffers of video (for example, on the screen).
    /// </summary>
    public abstract class VideoRenderProvider : RenderProvider
    {
        private object _MutedLock = new object();
        private bool _IsMuted;
        private volatile bool _IsRendering;
        private int _ClockRate;

        private object _InitializedLock = new object();
        private bool _Initialized;
        private object _DestroyedLock = new object();
        private bool _Destroyed;

        /// <summary>
        /// Initializes a new instance of the <see cref="VideoRenderProvider"/> class.
        /// </summary> 
        protected VideoRenderProvider()
        {
        }

        /// <summary>
        /// Gets a value indicating whether this component is muted.
        /// </summary>
        /// <value>
        ///   <c>true</c> if muted; otherwise, <c>false</c>.
        /// </value> 
        public bool IsMuted
        {
            get
            {
                lock (_MutedLock)
                {
                    return _IsMuted;
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether this component is currently rendering buffers.
        /// </summary>
        /// <value>
        ///   <c>true</c> if rendering; otherwise, <c>false</c>.
        /// </value> 
        public bool IsRendering
        {
            get
            {
                return _IsRendering;
            }
        }

        /// <summary>
        /// Gets the video clock rate.
        /// </summary>
        /// <value>
        /// The video clock rate.
        /// </value> 
        public int ClockRate
        {
            get
            {
                return _ClockRate;
            }
        }

        /// <summary>
        /// Occurs when the video is muted.
        /// </summary>
        public event SingleAction<VideoRenderMutedArgs> OnMuted;

        /// <summary>
        /// Occurs when the video is unmuted.
        /// </summary>
        public event SingleAction<VideoRenderUnmutedArgs> OnUnmuted;

        /// <summary>
        /// Mutes the video.
        /// </summary>
        /// <returns>True if muted; false otherwise.</returns>
        public bool Mute()
        {
            lock (_MutedLock)
            {
                if (_IsMuted)
                {
                    return false;
                }
                _IsMuted = true;
            }

            // The handler is copied to a local and invoked outside the lock, so handlers may
            // re-enter Mute or Unmute.
            var onMuted = OnMuted;
            if (onMuted != null)
            {
                onMuted(new VideoRenderMutedArgs() { RenderProvider = this });
            }
            return true;
        }

        /// <summary>
        /// Unmutes the video.
        /// </summary>
        /// <returns>True if unmuted; false otherwise.</returns>
        public bool Unmute()
        {
            lock (_MutedLock)
            {
                if (!_IsMuted)
                {
                    return false;
                }
                _IsMuted = false;
            }

            var onUnmuted = OnUnmuted;
            if (onUnmuted != null)
            {
                onUnmuted(new VideoRenderUnmutedArgs() { RenderProvider = this });
            }
            return true;
        }

        /// <summary>
        /// Renders a video buffer on the screen.
        /// </summary>
        /// <param name="frame">The video buffer to render.</param>
        public abstract void Render(VideoBuffer frame);
        /// <summary>
        /// While muted, the frame's planes are overwritten in place to black before the subclass
        /// renders it.
        /// </summary>
        internal void RenderInternal(VideoBuffer frame)
        {
            try
            {
                _IsRendering = true;

                if (IsMuted)
                {
                    // A single plane of exactly three bytes per pixel is taken to be packed
                    // RGB-style data, so zero everywhere gives black; for 640x480 that is 921600
                    // bytes.
                    bool singlePlane = (frame.Planes.Length == 1 && frame.Plane.Length == (frame.Width * frame.Height) * 3);

                    //one iteration if single plane
                    //three iterations if three planes
                    for (int i = 0; i < frame.Planes.Length; i++)
                    {
                        VideoPlane plane = frame.Planes[i];

                        if (singlePlane)
                        {
                            //luma uses 0 for fill value
                            //chroma u/blue uses 128 for fill value
                            //chroma v/red uses 128 for fill value
                            //clear the whole thing so the fill value doesn't matter
                            BitAssistant.Set(plane.Data, plane.Index, plane.Length, 0);
                        }
                        else
                        {
                            //some planar formats have planes follow:
                            //[luma, luma]
                            //[chroma u/blue, chroma v/red]
                            if (frame.Planes.Length == 1)
                            {
                                //luma
                                int lengthForLuma = plane.Length * 2 / 3;
                                // A single-plane YUV frame holds luma in its first two thirds and
                                // chroma after it; a 1500-byte plane gives 1000 bytes of luma set
                                // to 0 and 500 of chroma set to 128.
                                int length = plane.Length - lengthForLuma;
                                BitAssistant.Set(plane.Data, plane.Index, lengthForLuma, 0);
                                // Chroma 128 is the neutral value, so zero luma with neutral
                                // chroma shows black instead of a green tint.
                                BitAssistant.Set(plane.Data, plane.Index + lengthForLuma, length, 128);
                            }
                            else if (i == 1 || i == 2)
                            {
                                //chroma u/blue or chroma v/red
                                BitAssistant.Set(plane.Data, plane.Index, plane.Length, 128);
                            }
                            else
                            {
                                // Plane 0 of a multi-plane frame is luma, cleared to 0.
                                BitAssistant.Set(plane.Data, plane.Index, plane.Length, 0);
                            }
                        }
                    }
                }

                Render(frame);
            }
            finally
            {
                // Reset in finally so a throwing Render does not leave IsRendering true.
                _IsRendering = false;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this component has been initialized.
        /// </summary>
        /// <value>
        ///   <c>true</c> if initialized; otherwise, <c>false</c>.
        /// </value> 
        public bool IsInitialized
        {
            get
            {
                lock (_InitializedLock)
                {
                    return _Initialized;
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether this component has been destroyed.
        /// </summary>
        /// <value>
        ///   <c>true</c> if destroyed; otherwise, <c>false</c>.
        /// </value> 
        public bool IsDestroyed
        {
            get
            {
                lock (_DestroyedLock)
                {
                    return _Destroyed;
                }
            }
        }

        /// <summary>
        /// Initializes this component.
        /// </summary>
        /// <param name="renderArgs">The initialization arguments.</param>
        public abstract void Initialize(VideoRenderInitializeArgs renderArgs);
        /// <summary>
        /// Only the first call runs; ClockRate is stored before the subclass Initialize so it can
        /// read it.
        /// </summary>
        internal bool InitializeInternal(VideoRenderInitializeArgs renderArgs)
        {
            lock (_InitializedLock)
            {
                if (_Initialized)
                {
                    return false;
                }
                _Initialized = true;

                _ClockRate = renderArgs.ClockRate;

                Initialize(renderArgs);
            }

            return true;
        }

        /// <summary>
        /// Destroys this component.
        /// </summary>
        public abstract void Destroy();
        /// <summary>
        /// Destroy reaches the subclass at most once; repeat calls return false.
        /// </summary>
        internal bool DestroyInternal()
        {
            lock (_DestroyedLock)
            {
                if (_Destroyed)
                {
                    return false;
                }
                _Destroyed = true;

                Destroy();
            }

            return true;
        }

        /// <summary>
        /// Returns a platform-specific view object.
        /// </summary>
        /// <returns>Returns a platform-specific view object.</returns>
        public abstract object GetControl();
    }
}
