/*
 * Converts PCM audio from its input channel count and clock rate to the pipe's output format, then
 * passes the frame on. DoProcessFrame first converts the channel count into a pooled buffer, then
 * resamples that result with a Resampler created on first need, freeing each intermediate pooled
 * buffer as soon as a newer one replaces it. If either step ran, the converted buffer is added to
 * the frame before RaiseFrame. The last pooled buffer is freed after RaiseFrame returns, so
 * downstream handlers have to finish with it, or copy it, during the raise.
 */
using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Converts audio from one rate and channel count to another.
    /// This class only supports PCM encodings for now.
    /// </summary>
    public class SoundConverter : AudioPipe
    {
        /// <summary>
        /// Pool tracer for this type; buffers taken from it in DoProcessFrame are returned with
        /// Free within the same call.
        /// </summary>
        private static IDataBufferPool _DataBufferPool = DataBufferPool.GetTracer(typeof(SoundConverter));
        
        /// <summary>
        /// The pipe label.
        /// </summary>
        public override string Label
        {
            get
            {
                return "Sound Converter";
            }
        }

        /// <summary>
        /// Converts audio.
        /// </summary>
        /// <param name="outputConfig">The output configuration.</param>
        public SoundConverter(AudioConfig outputConfig)
            : base(new VALMEBEX.IceLink.Pcm.Format(outputConfig))
        {
        }

        /// <summary>
        /// Converts audio.
        /// </summary>
        /// <param name="inputConfig">The input configuration.</param>
        /// <param name="outputConfig">The output configuration.</param>
        public SoundConverter(AudioConfig inputConfig, AudioConfig outputConfig)
            : base(new VALMEBEX.IceLink.Pcm.Format(inputConfig), new VALMEBEX.IceLink.Pcm.Format(outputConfig))
        {
        }

        /// <summary>
        /// Converts audio.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <param name="outputConfig">The output configuration.</param>
        public SoundConverter(IAudioOutput input, AudioConfig outputConfig)
            : this(input.Config, outputConfig)
        {
            // The formats are already built from input.Config by this(...), so adding the input
            // here only connects it.
            AddInput(input);
        }

        /// <summary>
        /// Converts audio.
        /// </summary>
        /// <param name="inputs">The inputs.</param>
        /// <param name="outputConfig">The output configuration.</param>
        public SoundConverter(IAudioOutput[] inputs, AudioConfig outputConfig)
            : this(inputs[0].Config, outputConfig)
        {
            // Only inputs[0].Config sets the input format, so an empty array fails at that index
            // before any input is added.
            AddInputs(inputs);
        }

        /// <summary>
        /// Created by the first frame that needs resampling and reused for later frames, with the
        /// clock rates seen on that first frame.
        /// </summary>
        private Resampler _Resampler;
        
        protected override void DoProcessFrame(AudioFrame frame, AudioBuffer inputBuffer)
        {
            // Both locals are reassigned after each conversion step, so the next step works on the
            // latest result.
            DataBuffer inputDataBuffer = inputBuffer.DataBuffer;
            AudioFormat inputFormat = inputBuffer.Format;

            // convert data
            bool dataBufferAllocated = false;
            // Compatible buffers skip both steps, and the frame is raised unchanged.
            if (!inputFormat.IsCompatible(OutputFormat))
            {
                bool frameDirty = false;
                int inputClockRate = inputBuffer.Format.ClockRate;
                int inputChannelCount = inputBuffer.Format.ChannelCount;
                int outputClockRate = OutputFormat.ClockRate;
                int outputChannelCount = OutputFormat.ChannelCount;

                // convert channel count
                if (inputChannelCount != outputChannelCount)
                {
                    // Output size comes from the input length and both channel counts; the input's
                    // endianness is kept so sample bytes read the same way.
                    DataBuffer newDataBuffer = _DataBufferPool.Take(SoundUtility.CalculateOutputLengthForChannelCount(inputDataBuffer.Length, inputChannelCount, outputChannelCount), inputDataBuffer.LittleEndian);
                    SoundUtility.ConvertChannelCount(inputDataBuffer, inputChannelCount, newDataBuffer, outputChannelCount);
                    if (dataBufferAllocated)
                    {
                        inputDataBuffer.Free();
                    }
                    inputDataBuffer = newDataBuffer;
                    dataBufferAllocated = true;
                    // Cloned so the original buffer's format object keeps its channel count.
                    inputFormat = inputFormat.Clone();
                    inputFormat.ChannelCount = outputChannelCount;
                    frameDirty = true;
                }

                // convert clock rates
                if (inputClockRate != outputClockRate)
                {
                    if (_Resampler == null)
                    {
                        _Resampler = new Resampler(inputClockRate, outputClockRate);
                    }

                    // resample
                    DataBuffer newDataBuffer = _DataBufferPool.Take(_Resampler.GetOutputLength(inputDataBuffer), inputDataBuffer.LittleEndian);
                    // On failure the freshly taken buffer goes back to the pool before the
                    // exception.
                    if (!_Resampler.Resample(inputDataBuffer, newDataBuffer))
                    {
                        newDataBuffer.Free();
                        throw new Exception(string.Format(
                            "Could not convert audio buffer clock rate from {0} to {1}.",
                            inputClockRate.ToString(),
                            outputClockRate.ToString()));
                    }
                    // Frees the channel-converted buffer that the resampled one replaces; the
                    // caller's original input buffer is never freed here.
                    if (dataBufferAllocated)
                    {
                        inputDataBuffer.Free();
                    }
                    inputDataBuffer = newDataBuffer;
                    dataBufferAllocated = true;
                    inputFormat = inputFormat.Clone();
                    inputFormat.ClockRate = outputClockRate;
                    frameDirty = true;
                }

                // replace buffer                
                if (frameDirty)
                {
                    // Attaches the converted data with its adjusted format, so later pipes see the
                    // output layout.
                    frame.AddBuffer(new AudioBuffer(inputDataBuffer, inputFormat));
                }
            }

            // Raised whether or not any conversion ran.
            RaiseFrame(frame);

            // free the data buffer if it was allocated
            if (dataBufferAllocated)
            {
                // Freed only after RaiseFrame returns, so downstream code must not keep the buffer
                // past the raise.
                inputDataBuffer.Free();
            }
        }
        
        protected override void DoDestroy()
        {
        }
    }
}
