using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A special identity pipe where audio frames flow through unchanged and allow updates to the audio format.
    /// </summary>
	public class IdentityAudioPipe : AudioPipe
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
                // The label reflects the output format at the time it is read, so it follows later
                // format updates.
                return String.Format("Identity Audio Pipe ({0})", OutputFormat.FullName);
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
        /// Creates a new identity audio pipe.
        /// </summary>
        public IdentityAudioPipe(AudioFormat format) : base(format.Clone(), format.Clone())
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
            // These setters take values as given. No range or min/max ordering check is made here.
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
        /// Updates the min input audio encoding for this pipe.
        /// </summary>
        /// <param name="minInputEncoding">The min input audio encoding for this pipe.</param>
        public virtual void UpdateMinInputEncoding(EncodingInfo minInputEncoding)
        {
            MinInputEncoding = minInputEncoding;
        }

        /// <summary>
        /// Updates the max input audio encoding for this pipe.
        /// </summary>
        /// <param name="maxInputEncoding">The max input audio encoding for this pipe.</param>
        public virtual void UpdateMaxInputEncoding(EncodingInfo maxInputEncoding)
        {
            MaxInputEncoding = maxInputEncoding;
        }

        /// <summary>
        /// Updates the min output audio encoding for this pipe.
        /// </summary>
        /// <param name="minOutputEncoding">The min output audio encoding for this pipe.</param>
        public virtual void UpdateMinOutputEncoding(EncodingInfo minOutputEncoding)
        {
            MinOutputEncoding = minOutputEncoding;
        }

        /// <summary>
        /// Updates the max output audio encoding for this pipe.
        /// </summary>
        /// <param name="maxOutputEncoding">The max output audio encoding for this pipe.</param>
        public virtual void UpdateMaxOutputEncoding(EncodingInfo maxOutputEncoding)
        {
            MaxOutputEncoding = maxOutputEncoding;
        }

        /// <summary>
        /// Updates the target output audio encoding for this pipe.
        /// </summary>
        /// <param name="targetOutputEncoding">The target output audio encoding for this pipe.</param>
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
            // These flags are read through CanPauseBitrate and CanChangeBitrate by the base pipe.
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

        #endregion

        #region DoProcessFrame

        /// <summary>
        /// Processes the given frame and optional input buffer, raising an output frame if necessary.
        /// </summary>
        /// <param name="frame">The frame to process.</param>
        /// <param name="inputBuffer">The input buffer to process.</param>
        protected override void DoProcessFrame(AudioFrame frame, AudioBuffer inputBuffer)
        {
            // The frame is raised as is. The input buffer is ignored, so no conversion happens.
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
