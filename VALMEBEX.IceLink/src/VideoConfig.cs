/*
 * Holds video frame size, frame rate and, through the base class, a clock rate that defaults to
 * 90000 when not given. Setters reject a null size and a non-positive frame rate, and the
 * constructors assign through them, so every instance starts valid.
 */
using System;

namespace VALMEBEX.IceLink
{
    /// 
    /// Describes a video configuration.
    /// 
    public class VideoConfig : MediaConfig<VideoConfig>
    {
        /// <summary>
        /// Assigned only through the Size and FrameRate setters, so the checks there cover every
        /// write.
        /// </summary>
        private Size _Size;
        private double _FrameRate;

        /// 
        /// The frame size.
        /// 
        public Size Size
        {
            get
            {
                return _Size;
            }
            set
            {
                // Rejecting null keeps Width and Height from failing when they read through Size.
                if (value == null)
                {
                    throw new Exception("Size cannot be null.");
                }
                _Size = value;
            }
        }

        /// 
        /// The frame width.
        /// 
        public int Width
        {
            get
            {
                return Size.Width;
            }
        }

        /// 
        /// The frame height.
        /// 
        public int Height
        {
            get
            {
                return Size.Height;
            }
        }

        /// 
        /// The frame rate.
        /// 
        public double FrameRate
        {
            get
            {
                return _FrameRate;
            }
            set
            {
                // Zero and negative rates are rejected; for example FrameRate = 0 throws, while
                // 29.97 is accepted.
                if (value <= 0d)
                {
                    throw new Exception("Frame-rate must be greater than 0.");
                }
                _FrameRate = value;
            }
        }

        public VideoConfig(int width, int height, double frameRate)
            : this(new Size(width, height), frameRate)
        {
        }

        public VideoConfig(int width, int height, double frameRate, int clockRate)
            : this(new Size(width, height), frameRate, clockRate)
        {
        }

        /// <summary>
        /// Constructors without a clock rate chain down to here and use 90000.
        /// </summary>
        public VideoConfig(Size size, double frameRate)
            : this(size, frameRate, 90000)
        {
        }

        public VideoConfig(Size size, double frameRate, int clockRate)
            : base(clockRate)
        {
            Size = size;
            FrameRate = frameRate;
        }

        public override string ToString()
        {
            return string.Format("Clock Rate: {0}, Width: {1}, Height: {2}, Frame Rate: {3}",
                ClockRate.ToString(), Width.ToString(), Height.ToString(), FrameRate.ToString());
        }

        /// <summary>
        /// The base check runs first; frame rate then uses exact double equality, so 29.97 and 30
        /// are not equivalent.
        /// </summary>
        public override bool IsEquivalent(VideoConfig config)
        {
            if (!base.IsEquivalent(config))
            {
                return false;
            }
            return Width == config.Width && Height == config.Height && FrameRate == config.FrameRate;
        }

        /// 
        /// The duration of a single frame in milliseconds, or -1 if the frame rate is not positive.
        /// 
        public double FrameDuration
        {
            get
            {
                double frameRate = FrameRate;
                if (frameRate <= 0d)
                {
                    return -1d;
                }
                // For 30 frames per second this gives 1000 / 30, about 33.33 milliseconds.
                return 1000d / frameRate;
            }
        }
    }
}
