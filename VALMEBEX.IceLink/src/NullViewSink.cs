using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Ignores frames and does not render them to any concrete view.
    /// </summary>
    public class NullViewSink<T> : ViewSink<T>
    {
        #region Variables

        /// <summary>
        /// This is never assigned, so View always returns the default of T.
        /// </summary>
        private T _View;
        /// <summary>
        /// Counts RenderBuffer calls. It is read and updated under _FrameCountLock.
        /// </summary>
        private long _FrameCount;
        private object _FrameCountLock = new object();
        /// <summary>
        /// At most one pending waiter exists. A new RenderedFrames call rejects the previous one.
        /// </summary>
        private Promise<object> _RenderedFramesPromise;
        private long _RenderedFramesPromiseResolveCount;

        #endregion

        #region Properties

        /// <summary>
        /// Gets the view.
        /// </summary>
        public override T View { get { return _View; } }
        /// <summary>
        /// Gets or sets the layout scale.
        /// </summary>
        public override LayoutScale ViewScale { get; set; }

        /// <summary>
        /// Gets or sets whether the view is mirrored.
        /// </summary>
        public override bool ViewMirror { get; set; }

        /// <summary>
        /// Gets the label of the item.
        /// </summary>
        public override string Label
        {
            get { return "Null View Sink"; }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Creates a new generic null view sink.
        /// </summary>
        public NullViewSink() { }

        /// <summary>
        /// Creates a new generic null view sink.
        /// </summary>
        /// <param name="inputFormat">The video format of input frames.</param>
        public NullViewSink(VideoFormat inputFormat) : base(inputFormat) { }

        #endregion

        #region Update

        /// <summary>
        /// Updates the minimum input bitrate for this sink.
        /// </summary>
        /// <param name="minInputBitrate">The minimum input bitrate for this sink.</param>
        public void UpdateMinInputBitrate(int minInputBitrate)
        {
            MinInputBitrate = minInputBitrate;
        }

        /// <summary>
        /// Updates the maximum input bitrate for this sink.
        /// </summary>
        /// <param name="maxInputBitrate">The maximum input bitrate for this sink.</param>
        public void UpdateMaxInputBitrate(int maxInputBitrate)
        {
            MaxInputBitrate = maxInputBitrate;
        }
        
        #endregion

        #region RenderBuffer

        /// <summary>
        /// Renders the given video buffer to the concrete view using the concrete framework.
        /// </summary>
        /// <param name="inputBuffer">The input buffer to render.</param>
        protected override void RenderBuffer(VideoBuffer inputBuffer)
        {
            lock (_FrameCountLock)
            {
                // The count and the waiter check happen under the same lock, so a frame cannot
                // slip between registering a waiter and checking its target.
                _FrameCount++;
                RenderBufferWrapper(_RenderedFramesPromise);
            }
        }

        #endregion

        #region RenderedFrames

        /// <summary>
        /// Must be called under _FrameCountLock. The waiter is cleared before dispatch, so each
        /// promise resolves only once.
        /// </summary>
        private void RenderBufferWrapper(Promise<object> promise)
        {
            if (promise != null && _FrameCount >= _RenderedFramesPromiseResolveCount)
            {
                _RenderedFramesPromise = null;
                // Resolution is dispatched off the lock, so continuations do not run while the
                // render lock is held.
                ManagedThread.Dispatch(() =>
                    {
                        promise.Resolve(null);
                    });
            }
        }

        /// <summary>
        /// This counter doesn't actually indicate frames, but rather when render to the surface began.
        /// </summary>
        public long FrameCount
        {
            get
            {
                // This read is not locked, and a 64-bit read is not guaranteed to be atomic on
                // 32-bit runtimes.
                return _FrameCount;
            }
        }

        /// <summary>
        /// Returns a future that completes when the specified number of frames have been rendered.
        /// If a previous call is still pending, its future is rejected and replaced by this one.
        /// </summary>
        /// <param name="count">The number of frames to wait for.</param>
        public Future<object> RenderedFrames(long count)
        {
            Promise<object> promise = new Promise<object>();
            try
            {
                lock (_FrameCountLock)
                {
                    Promise<object> currentPromise = _RenderedFramesPromise;
                    if (currentPromise != null)
                    {
                        _RenderedFramesPromise = null;
                        currentPromise.Reject(new Exception("Another call to RenderedFrames has superceded this one."));
                    }

                    // A target already reached resolves at once. For example, count 10 with 12
                    // frames rendered completes without waiting, and a count of zero or less
                    // always does.
                    if (_FrameCount >= count)
                    {
                        promise.Resolve(null);
                    }
                    else
                    {
                        // The target is absolute, not relative. With 5 frames rendered, count 8
                        // waits for 3 more frames.
                        _RenderedFramesPromiseResolveCount = count;
                        _RenderedFramesPromise = promise;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while registering is reported through the returned future instead of
                // being thrown.
                promise.Reject(ex);
            }
            return promise;
        }

        #endregion
    }
}
