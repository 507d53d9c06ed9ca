namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Maintains EMA of specified value
    /// </summary>
    internal class SmoothingContext
    {
        /// <summary>
        /// Default Smoothing Factor
        /// </summary>
        public static double DefaultSmoothingFactor
        {
            // With a factor of 0.875, each new sample carries 12.5% of the weight. From 0, a
            // sample of 8 moves the average to 1.
            get { return 0.875; }
        }

        /// <summary>
        /// The smoothing factor in the range [0,1]
        /// </summary>
        public double SmoothingFactor { get; set; }

        public double AverageValue { get; private set; }
        public long SampleCount { get; private set; }

        /// <summary>
        /// Constructs a new smoothing context with default smoothing factor
        /// </summary>
        public SmoothingContext() : this(DefaultSmoothingFactor) { }

        /// <summary>
        /// Constructs a new smoothing context
        /// </summary>
        /// <param name="smoothingFactor">Smoothing factor</param>
        public SmoothingContext(double smoothingFactor) : this(smoothingFactor, 0) { }

        /// <summary>
        /// Constructs a new smoothing context with initial average value
        /// </summary>
        /// <param name="smoothingFactor">Smoothing factor</param>
        /// <param name="initialAverageValue">Initial average value</param>
        public SmoothingContext(double smoothingFactor, double initialAverageValue)
        {
            this.SmoothingFactor = smoothingFactor;
            // The first sample is blended into this initial value rather than replacing it, so
            // starting from 0 biases the early averages toward 0.
            this.AverageValue = initialAverageValue;
            this.SampleCount = 0;
        }

        /// <summary>
        /// Tests the effect of adding value to smoothing context without modifying the average
        /// </summary>
        /// <param name="value"></param>
        public double TestValue(double value)
        {
            // This uses the same formula as ProcessValue but changes neither the average nor the
            // sample count.
            return (this.SmoothingFactor * this.AverageValue) + ((1 - this.SmoothingFactor) * value);
        }

        /// <summary>
        /// Processes a single value and recalculates the average
        /// </summary>
        /// <param name="value"></param>
        public void ProcessValue(double value)
        {
            this.SampleCount++;
            this.AverageValue = (this.SmoothingFactor * this.AverageValue) + ((1 - this.SmoothingFactor) * value);
        }

        /// <summary>
        /// Resets the smoothing context
        /// </summary>
        public void Reset()
        {
            // SmoothingFactor is kept, and the average returns to 0 rather than to any initial
            // value given to the constructor.
            this.AverageValue = 0;
            this.SampleCount = 0;
        }

    }
}
