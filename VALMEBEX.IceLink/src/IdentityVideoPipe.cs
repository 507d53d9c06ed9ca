using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A special identity pipe where video frames flow through unchanged and allow updates to the video format.
    /// </summary>
    public class IdentityVideoPipe : VideoPipe
    {
        #region Variables

        /// <summary>
        /// These back the protected capability flags. They start false and change only through the
        /// Update methods.
        /// </summary>
        private bool _CanPauseBitrate;
        private bool _CanChangeBitrate;

        #endregion

        #region Properties

        /// <summary>
        /// Gets the label of the item.
        /// </summary>
        public override string Label
        {
            get
            {
                // The label reflects the output format at the time it is read.
                return String.Format("Identity Video Pipe ({0})", OutputFormat.FullName);
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is able to pause the change in bitrate.
        /// </summary>
        protected override bool CanPauseBitrate
        {
            get { return _CanPauseBitrate; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is able to change the amount of bitrate.
        /// </summary>
        protected override bool CanChangeBitrate
        {
            get { return _CanChangeBitrate; }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Creates a new identity video pipe.
        /// </summary>
        public IdentityVideoPipe(VideoFormat format) : base(format.Clone(), format.Clone())
        {
            
        }

        #endregion

        #region Update

        /// <summary>
        /// Updates the min input bitrate for this pipe.
        /// </summary>
        /// <param name="minInputBitrate">The min input bitrate for this pipe.</param>
        public virtual void UpdateMinInputBitrate(int minInputBitrate)
        {
            // As with the other setters, values are stored without validation, so min may exceed
            // max if callers allow it.
            MinInputBitrate = minInputBitrate;
        }

        /// <summary>
        /// Updates the max input bitrate for this pipe.
        /// </summary>
        /// <param name="maxInputBitrate">The max input bitrate for this pipe.</param>
        public virtual void UpdateMaxInputBitrate(int maxInputBitrate)
        {
            MaxInputBitrate = maxInputBitrate;
        }

        /// <summary>
        /// Updates the min output bitrate for this pipe.
        /// </summary>
        /// <param name="minOutputBitrate">The min output bitrate for this pipe.</param>
        public virtual void UpdateMinOutputBitrate(int minOutputBitrate)
        {
            MinOutputBitrate = minOutputBitrate;
        }

        /// <summary>
        /// Updates the max output bitrate for this pipe.
        /// </summary>
        /// <param name="maxOutputBitrate">The max output bitrate for this pipe.</param>
        public virtual void UpdateMaxOutputBitrate(int maxOutputBitrate)
        {
            MaxOutputBitrate = maxOutputBitrate;
        }

        /// <summary>
        /// Updates the target output bitrate for this pipe.
        /// </summary>
        /// <param name="targetOutputBitrate">The target output bitrate for this pipe.</param>
        public virtual void UpdateTargetOutputBitrate(int targetOutputBitrate)
        {
            TargetOutputBitrate = targetOutputBitrate;
        }

        /// <summary>
        /// Updates the min input scale for this pipe.
        /// </summary>
        /// <param name="minInputScale">The min input scale for this pipe.</param>
        public virtual void UpdateMinInputScale(double minInputScale)
        {
            // Scale, frame rate and size limits are plain property stores. Any constraint logic
            // they drive lives in the base pipe.
            MinInputScale = minInputScale;
        }

        /// <summary>
        /// Updates the max input scale for this pipe.
        /// </summary>
        /// <param name="maxInputScale">The max input scale for this pipe.</param>
        public virtual void UpdateMaxInputScale(double maxInputScale)
        {
            MaxInputScale = maxInputScale;
        }

        /// <summary>
        /// Updates the min output scale for this pipe.
        /// </summary>
        /// <param name="minOutputScale">The min output scale for this pipe.</param>
        public virtual void UpdateMinOutputScale(double minOutputScale)
        {
            MinOutputScale = minOutputScale;
        }

        /// <summary>
        /// Updates the max output scale for this pipe.
        /// </summary>
        /// <param name="maxOutputScale">The max output scale for this pipe.</param>
        public virtual void UpdateMaxOutputScale(double maxOutputScale)
        {
            MaxOutputScale = maxOutputScale;
        }

        /// <summary>
        /// Updates the target output scale for this pipe.
        /// </summary>
        /// <param name="targetOutputScale">The target output scale for this pipe.</param>
        public virtual void UpdateTargetOutputScale(double targetOutputScale)
        {
            TargetOutputScale = targetOutputScale;
        }

        /// <summary>
        /// Updates the min input frame rate for this pipe.
        /// </summary>
        /// <param name="minInputFrameRate">The min input frame rate for this pipe.</param>
        public virtual void UpdateMinInputFrameRate(double minInputFrameRate)
        {
            MinInputFrameRate = minInputFrameRate;
        }

        /// <summary>
        /// Updates the max input frame rate for this pipe.
        /// </summary>
        /// <param name="maxInputFrameRate">The max input frame rate for this pipe.</param>
        public virtual void UpdateMaxInputFrameRate(double maxInputFrameRate)
        {
            MaxInputFrameRate = maxInputFrameRate;
        }

        /// <summary>
        /// Updates the min output frame rate for this pipe.
        /// </summary>
        /// <param name="minOutputFrameRate">The min output frame rate for this pipe.</param>
        public virtual void UpdateMinOutputFrameRate(double minOutputFrameRate)
        {
            MinOutputFrameRate = minOutputFrameRate;
        }

        /// <summary>
        /// Updates the max output frame rate for this pipe.
        /// </summary>
        /// <param name="maxOutputFrameRate">The max output frame rate for this pipe.</param>
        public virtual void UpdateMaxOutputFrameRate(double maxOutputFrameRate)
        {
            MaxOutputFrameRate = maxOutputFrameRate;
        }

        /// <summary>
        /// Updates the target output frame rate for this pipe.
        /// </summary>
        /// <param name="targetOutputFrameRate">The target output frame rate for this pipe.</param>
        public virtual void UpdateTargetOutputFrameRate(double targetOutputFrameRate)
        {
            TargetOutputFrameRate = targetOutputFrameRate;
        }

        /// <summary>
        /// Updates the min input size for this pipe.
        /// </summary>
        /// <param name="minInputSize">The min input size for this pipe.</param>
        public virtual void UpdateMinInputSize(Size minInputSize)
        {
            // Size is stored as given. No check is made here for null or non-positive dimensions.
            MinInputSize = minInputSize;
        }

        /// <summary>
        /// Updates the max input size for this pipe.
        /// </summary>
        /// <param name="maxInputSize">The max input size for this pipe.</param>
        public virtual void UpdateMaxInputSize(Size maxInputSize)
        {
            MaxInputSize = maxInputSize;
        }

        /// <summary>
        /// Updates the min output size for this pipe.
        /// </summary>
        /// <param name="minOutputSize">The min output size for this pipe.</param>
        public virtual void UpdateMinOutputSize(Size minOutputSize)
        {
            MinOutputSize = minOutputSize;
        }

        /// <summary>
        /// Updates the max output size for this pipe.
        /// </summary>
        /// <param name="maxOutputSize">The max output size for this pipe.</param>
        public virtual void UpdateMaxOutputSize(Size maxOutputSize)
        {
            MaxOutputSize = maxOutputSize;
        }

        /// <summary>
        /// Updates the target output size for this pipe.
        /// </summary>
        /// <param name="targetOutputSize">The target output size for this pipe.</param>
        public virtual void UpdateTargetOutputSize(Size targetOutputSize)
        {
            TargetOutputSize = targetOutputSize;
        }

        /// <summary>
        /// Updates the min input video encoding for this pipe.
        /// </summary>
        /// <param name="minInputEncoding">The min input video encoding for this pipe.</param>
        public virtual void UpdateMinInputEncoding(EncodingInfo minInputEncoding)
        {
            MinInputEncoding = minInputEncoding;
        }

        /// <summary>
        /// Updates the max input video encoding for this pipe.
        /// </summary>
        /// <param name="maxInputEncoding">The max input video encoding for this pipe.</param>
        public virtual void UpdateMaxInputEncoding(EncodingInfo maxInputEncoding)
        {
            MaxInputEncoding = maxInputEncoding;
        }

        /// <summary>
        /// Updates the min output video encoding for this pipe.
        /// </summary>
        /// <param name="minOutputEncoding">The min output video encoding for this pipe.</param>
        public virtual void UpdateMinOutputEncoding(EncodingInfo minOutputEncoding)
        {
            MinOutputEncoding = minOutputEncoding;
        }

        /// <summary>
        /// Updates the max output video encoding for this pipe.
        /// </summary>
        /// <param name="maxOutputEncoding">The max output video encoding for this pipe.</param>
        public virtual void UpdateMaxOutputEncoding(EncodingInfo maxOutputEncoding)
        {
            MaxOutputEncoding = maxOutputEncoding;
        }

        /// <summary>
        /// Updates the target output video encoding for this pipe.
        /// </summary>
        /// <param name="targetOutputEncoding">The target output video encoding for this pipe.</param>
        public virtual void UpdateTargetOutputEncoding(EncodingInfo targetOutputEncoding)
        {
            TargetOutputEncoding = targetOutputEncoding;
        }

        /// <summary>
        /// Updates whether this instance can pause the change in bitrate.
        /// </summary>
        /// <param name="canPauseBitrate">Whether this instance can pause the change in bitrate.</param>
        public void UpdateCanPauseBitrate(bool canPauseBitrate)
        {
            _CanPauseBitrate = canPauseBitrate;
        }

        /// <summary>
        /// Updates whether this instance can change the amount of bitrate.
        /// </summary>
        /// <param name="canChangeBitrate">Whether this instance can change the amount of bitrate.</param>
        public void UpdateCanChangeBitrate(bool canChangeBitrate)
        {
            _CanChangeBitrate = canChangeBitrate;
        }

        /// <summary>
        /// Updates the video type for this video pipe.
        /// </summary>
        /// <param name="videoType">The video type for this video pipe.</param>
        public void UpdateVideoType(VideoType videoType)
        {
            // This changes the declared video type only. Frames still pass through untouched.
            VideoType = videoType;
        }

        #endregion

        #region DoProcessFrame

        /// <summary>
        /// Processes the given frame and optional input buffer, raising an output frame if necessary.
        /// </summary>
        /// <param name="frame">The frame to process.</param>
        /// <param name="inputBuffer">The input buffer to process.</param>
        protected override void DoProcessFrame(VideoFrame frame, VideoBuffer inputBuffer)
        {
            // Frames pass through unchanged. The input buffer is ignored and no scaling or rate
            // limiting is applied.
            RaiseFrame(frame);
        }

        #endregion

        #region DoDestroy

        /// <summary>
        /// Destroys the item.
        /// </summary>
        protected override void DoDestroy()
        {

        }

        #endregion
    }
}
