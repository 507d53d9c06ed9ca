using System;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// Performs audio resampling.
	/// </summary>
	public class Resampler
	{
		/// <summary>
		/// Samples are 16-bit PCM, two bytes each, read and written through SoundUtility.
		/// </summary>
		private const int SAMPLE_LENGTH = 2;

		/// <summary>
		/// Precision coefficient (2^12 = 4096).
		/// </summary>
		private const int Npc = 4096;

		private float[] ImpulseResponse;
		private float[] ImpulseResponseDeltas;
		private float LowpassScale;
		private int LowpassOrder;
		private int WingLength;
		private double FactorMin;
		private double FactorMax;
		private int InputSize;
		private byte[] Input;
		private int InputPosition;
		private int InputRead;
		private int InputOffset;
		private byte[] Output;
		private int OutputPosition;
		private double Time;
		private const double BesselI0Epsilon = 1e-21;

		/// <summary>
		/// Creates a new resampler.
		/// </summary>
		/// <param name="sourceClockRate">The source clock rate.</param>
		/// <param name="targetClockRate">The target clock rate.</param>
		public Resampler(int sourceClockRate, int targetClockRate) : this((double)targetClockRate / (double)sourceClockRate)
		{

		}

		/// <summary>
		/// Creates a new resampler.
		/// </summary>
		/// <param name="factor">The factor (target clock rate / source clock rate).</param>
		public Resampler(double factor)
		{
			Factor = factor;

			//Try to shortcut this a bit by using a smaller filter if our source or target is low quality.
			var turbo = false;
			var factorF = factor;
			var sampleRateRatioF = factor;

			// The minimum and maximum factor are both this one factor, so only positivity is
			// enforced in practice.
			if (factorF <= 0 || sampleRateRatioF <= 0)
			{
				throw new Exception("Mininum and maximum factor must be positive.");
			}
			if (sampleRateRatioF < factorF)
			{
				throw new Exception("Mininum factor must be less than maximum factor.");
			}

			FactorMin = factorF;
			FactorMax = sampleRateRatioF;
			// A positive DefaultLowPassOrder overrides the default. Otherwise mobile uses order 5
			// and other platforms 11; turbo is always false here.
			LowpassOrder = (DefaultLowPassOrder > 0 ? DefaultLowPassOrder : (turbo ? 35 : (DefaultProviders.IsMobile() ? 5 : 11)));
			LowpassScale = 1f;
			// The filter is symmetric, so only one wing is stored. For order 11: 4096 * 10 / 2 =
			// 20480 taps.
			WingLength = Npc * (LowpassOrder - 1) / 2;

			double frequency = 0.9;
			double beta = 6.0;
			var impulseResponse = new double[WingLength];
			LowpassFilter(impulseResponse, WingLength, (frequency / 2.0), beta, Npc);
			ImpulseResponse = new float[WingLength];
			ImpulseResponseDeltas = new float[WingLength];
			for (int x = 0; x < WingLength; x++)
			{
				ImpulseResponse[x] = (float)impulseResponse[x];
			}
			for (int x = 0; x < (WingLength - 1); x++)
			{
				ImpulseResponseDeltas[x] = (ImpulseResponse[x + 1] - ImpulseResponse[x]);
			}
			// The last delta leads to zero, so interpolation past the wing fades out.
			ImpulseResponseDeltas[WingLength - 1] = -ImpulseResponse[WingLength - 1];

			// Input margin in samples on each side for the filter wings, widened when
			// downsampling. For order 11 and factor 0.5: 6 * 2 + 10 = 22.
			int inputOffsetFactorMin = (int)((((double)(LowpassOrder + 1)) / 2.0 * MathAssistant.Max(1.0, 1.0 / factorF)) + 10);
			int inputOffsetFactorMax = (int)((((double)(LowpassOrder + 1)) / 2.0 * MathAssistant.Max(1.0, 1.0 / sampleRateRatioF)) + 10);
			InputOffset = MathAssistant.Max(inputOffsetFactorMin, inputOffsetFactorMax);

			// The input window is at least Npc samples; the Input array also has room for an extra
			// InputOffset of zero padding.
			InputSize = MathAssistant.Max((2 * InputOffset) + 10, Npc);
			Input = new byte[(InputSize + InputOffset) * SAMPLE_LENGTH];
			InputPosition = InputOffset;
			InputRead = InputOffset;
			// Output capacity for one full input window at this factor, plus 2 samples of slack.
			int outputBufferMemory = (int)((((double)InputSize) * sampleRateRatioF) + 2.0);
			Output = new byte[outputBufferMemory * SAMPLE_LENGTH];
			OutputPosition = 0;
			Time = InputOffset;
		}

		/// <summary>
		/// The factor.
		/// </summary>
		public double Factor
		{
			get;
			private set;
		}

		/// <summary>
		/// The default lowpass order (or -1 to ignore).
		/// </summary>
		public static int DefaultLowPassOrder
		{
			get;
			set;
		}

		/// <summary>
		/// Resamples a batch of audio.
		/// </summary>
		/// <param name="buffer">The audio buffer containing the input batch.</param>
		/// <returns>true if resampling was successful; false otherwise.</returns>
		public bool Resample(AudioBuffer buffer)
		{
			return Resample(buffer, true);
		}
		
		/// <summary>
		/// Resamples a batch of audio.
		/// </summary>
		/// <param name="buffer">The audio buffer containing the input batch.</param>
		/// <param name="lastBatch">Whether or not this is the last batch of audio to be resampled.</param>
		/// <returns>true if resampling was successful; false otherwise.</returns>
		public bool Resample(AudioBuffer buffer, bool lastBatch)
		{
			var oldBuffer = buffer.Data;
			var oldIndex = buffer.Index;
			var oldLength = buffer.Length;

			var oldSampleBegin = oldIndex / SAMPLE_LENGTH;
			var oldSampleCount = oldLength / SAMPLE_LENGTH;

			var newBuffer = oldBuffer;
			var newIndex = oldIndex;
			// Byte length scales by Factor. For example, 320 bytes at 2.0 become 640; fractional
			// bytes are truncated.
			var newLength = (int)(oldLength * Factor);

			var newSampleBegin = newIndex / SAMPLE_LENGTH;
			var newSampleCount = newLength / SAMPLE_LENGTH;

			// Output larger than input cannot be written in place, so a new array is used.
			// Otherwise the input array is overwritten from the same index.
			if (newSampleCount > oldSampleCount)
			{
				//Allocate a larger buffer if the output
				//doesn't fit in the original buffer.
				newBuffer = new byte[newLength];
				newIndex = 0;
				newSampleBegin = 0;
				if (!Resample
				(
					oldBuffer,
					oldSampleBegin,
					oldSampleCount,
					newBuffer,
					newSampleBegin,
					newSampleCount,
					lastBatch
				))
				{
					return false;
				}
			}
			else
			{
				if (OutputPosition != 0)
				{
					//Pending output is written first, so keep the input apart from it.
					oldBuffer = BitAssistant.SubArray(oldBuffer, oldSampleBegin * SAMPLE_LENGTH, oldSampleCount * SAMPLE_LENGTH);
					oldSampleBegin = 0;
				}
				if (!Resample
				(
					oldBuffer,
					oldSampleBegin,
					oldSampleCount,
					newBuffer,
					newSampleBegin,
					newSampleCount,
					lastBatch
				))
				{
					return false;
				}
			}
			buffer.Data = newBuffer;
			buffer.Index = newIndex;
			buffer.Length = newLength;
			return true;
		}

		private bool Resample
		(
				byte[] input,
				int inputSampleIndex,
				int inputSampleCount,
				byte[] output,
				int outputSampleIndex,
				int outputSampleCount,
				bool lastBatch
			)
		{
			var factor = Factor;

			//Avoid problems with factor cache variantance.
			if (factor < FactorMin || factor > FactorMax)
			{
				throw new Exception("Factor must be between minimum and maximum factors.");
			}

			int inputBegin = inputSampleIndex;
			int outputBegin = outputSampleIndex;

			//Cached impulses and parameters.
			float[] impulseResponse = ImpulseResponse;
			float[] impulseResponseDeltas = ImpulseResponseDeltas;
			float lowpassScale = LowpassScale;
			int wingLength = WingLength;
			bool interpolate = false;

			//Loop length.
			int inputUsed = 0;
			int outputUsed = 0;


			//Read unsaved output.
			if (OutputPosition != 0 && (outputSampleCount - outputUsed) > 0)
			{
				int samplesToRead = MathAssistant.Min((outputSampleCount - outputUsed), OutputPosition);
				BitAssistant.Copy(Output, 0, output, outputBegin * SAMPLE_LENGTH, samplesToRead * SAMPLE_LENGTH);
				outputBegin += samplesToRead;
				outputUsed += samplesToRead;

				//Reset remaining output.
				for (int x = 0; x < OutputPosition - samplesToRead; x++)
				{
					Output[x * SAMPLE_LENGTH] = Output[(x + samplesToRead) * SAMPLE_LENGTH];
					Output[x * SAMPLE_LENGTH + 1] = Output[(x + samplesToRead) * SAMPLE_LENGTH + 1];
				}
				OutputPosition -= samplesToRead;
			}

			//Did we run out of output space to transfer to?
			if (OutputPosition != 0)
			{
				// The output is already full, so no new input is consumed; this is true only for
				// zero-length input.
				return (inputUsed == inputSampleCount);
			}


			double factorF = Factor;
			if (factorF < 1.0)
			{
				// When downsampling, gain is scaled by the factor to keep amplitude after the
				// wider filter.
				lowpassScale = (float)(lowpassScale * factorF);
			}


			//Switch resampling based upon up or down.
			while (true)
			{
				//Read in new samples...
				int samplesToRead = InputSize - InputRead;

				//Read whatever is available if we don't have enough to fully fill the buffer.
				if (samplesToRead >= (inputSampleCount - inputUsed))
				{
					samplesToRead = (inputSampleCount - inputUsed);
				}

				BitAssistant.Copy
				(
					input,
					inputBegin * SAMPLE_LENGTH,
					Input,
					InputRead * SAMPLE_LENGTH,
					samplesToRead * SAMPLE_LENGTH
				);

				inputBegin += samplesToRead;
				inputUsed += samplesToRead;
				InputRead += samplesToRead;

				//If we have inputted the last sample...
				int buffersAvailable;
				// On the last batch the tail is padded with zeros so the final samples can be
				// filtered without later input.
				if (lastBatch && inputUsed == inputSampleCount)
				{
					//Output as many inputs as we can with padding.
					buffersAvailable = InputRead - InputOffset;
					for (int x = 0; x < InputOffset; x++)
					{
						Input[(InputRead + x) * SAMPLE_LENGTH] = 0;
						Input[(InputRead + x) * SAMPLE_LENGTH + 1] = 0;
					}
				}
				else
				{
					//Under-fill.
					buffersAvailable = InputRead - 2 * InputOffset;
				}

				//If we still don't have enough samples to fill the 
				//buffer, exit.
				if (buffersAvailable <= 0)
				{
					break;
				}

				//Resample...
				if (factorF >= 1.0)
				{
					OutputPosition = Upsample(Input, Output, factorF, buffersAvailable, wingLength, lowpassScale, impulseResponse, impulseResponseDeltas, interpolate) / SAMPLE_LENGTH;
				}
				else
				{
					OutputPosition = Downsample(Input, Output, factorF, buffersAvailable, wingLength, lowpassScale, impulseResponse, impulseResponseDeltas, interpolate) / SAMPLE_LENGTH;
				}

				//Update time and buffers.
				Time -= buffersAvailable;
				InputPosition += buffersAvailable;

				// Time is set back to InputOffset, and the integer drift goes into InputPosition,
				// so the whole-sample consumption stays exact.
				int offset = (int)Time - InputOffset;
				if (offset != 0)
				{
					Time -= offset;
					InputPosition += offset;
				}

				//Reset remaining inputs.
				int remaining = InputRead - (InputPosition - InputOffset);
				for (int x = 0; x < remaining; x++)
				{
					Input[x * SAMPLE_LENGTH] = Input[(x + (InputPosition - InputOffset)) * SAMPLE_LENGTH];
					Input[x * SAMPLE_LENGTH + 1] = Input[(x + (InputPosition - InputOffset)) * SAMPLE_LENGTH + 1];
				}
				InputRead = remaining;
				InputPosition = InputOffset;




				//Read unsaved output.
				if (OutputPosition != 0 && (outputSampleCount - outputUsed) > 0)
				{
					samplesToRead = MathAssistant.Min((outputSampleCount - outputUsed), OutputPosition);
					BitAssistant.Copy(Output, 0, output, outputBegin * SAMPLE_LENGTH, samplesToRead * SAMPLE_LENGTH);
					outputBegin += samplesToRead;
					outputUsed += samplesToRead;

					//Reset remaining output.
					for (int x = 0; x < OutputPosition - samplesToRead; x++)
					{
						Output[x * SAMPLE_LENGTH] = Output[(x + samplesToRead) * SAMPLE_LENGTH];
						Output[x * SAMPLE_LENGTH + 1] = Output[(x + samplesToRead) * SAMPLE_LENGTH + 1];
					}
					OutputPosition -= samplesToRead;
				}

				//Did we run out of output space to transfer to?
				if (OutputPosition != 0)
				{
					break;
				}
			}
			return (inputUsed == inputSampleCount);
		}



		private int Upsample
			(
				byte[] input,
				byte[] output,
				double factor,
				int inputPosition,
				int wingLength,
				float lowPassScale,
				float[] impulseResponse,
				float[] impulseResponseDeltas,
				bool interpolate
			)
		{
			int inputIndex = 0;
			int outputIndex = 0;
			double time = Time;
			double samplingPeriod = (1.0 / factor);
			// Time is in input samples; one output sample is produced every 1/factor input samples
			// until this window is used up.
			var currentInputPosition = time + inputPosition;

			while (time < currentInputPosition)
			{
				//Fractional part of time marker.
				double phase = (time - MathAssistant.Floor(time));
				double antiPhase = 1.0 - phase;

				inputIndex = ((int)(time)) * SAMPLE_LENGTH;

				//Left.
				float leftSample = Upsample(impulseResponse, impulseResponseDeltas, wingLength, interpolate, input, inputIndex, phase, -SAMPLE_LENGTH);
				//Right.
				inputIndex += SAMPLE_LENGTH;
				float rightSample = Upsample(impulseResponse, impulseResponseDeltas, wingLength, interpolate, input, inputIndex, antiPhase, SAMPLE_LENGTH);
				//Lowpass.
				leftSample += rightSample;
				leftSample *= lowPassScale;
				SoundUtility.WritePcmShort(AudioBuffer.ShortFromFloat(leftSample), output, outputIndex);
				outputIndex += SAMPLE_LENGTH;

				//Next index.
				time += samplingPeriod;
			}
			Time = time;
			return outputIndex;
		}

		private int Downsample
			(
				byte[] input,
				byte[] output,
				double factor,
				int inputPosition,
				int wingLength,
				float lowpassScale,
				float[] impulseResponse,
				float[] impulseResponseDeltas,
				bool interpolate
			)
		{
			int inputIndex = 0;
			int outputIndex = 0;
			double time = Time;
			double samplingPeriod = (1.0 / factor);
			// When downsampling, the filter is stretched: the table step drops to factor * Npc so
			// the cutoff follows the lower rate.
			double samplingPeriodMax = MathAssistant.Min((double)Npc, factor * Npc);
			var currentInputPosition = time + inputPosition;

			while (time < currentInputPosition)
			{
				//Fractional part of time marker.
				double phase = (time - MathAssistant.Floor(time));
				double antiPhase = 1.0 - phase;

				inputIndex = ((int)(time)) * SAMPLE_LENGTH;
				//Left.
				float leftSample = Downsample(impulseResponse, impulseResponseDeltas, wingLength, interpolate, input, inputIndex, phase, -SAMPLE_LENGTH, samplingPeriodMax);
				//Right.
				inputIndex += SAMPLE_LENGTH;
				float rightSample = Downsample(impulseResponse, impulseResponseDeltas, wingLength, interpolate, input, inputIndex, antiPhase, SAMPLE_LENGTH, samplingPeriodMax);
				//Lowpass.
				leftSample += rightSample;
				leftSample *= lowpassScale;
				SoundUtility.WritePcmShort(AudioBuffer.ShortFromFloat(leftSample), output, outputIndex);
				outputIndex += SAMPLE_LENGTH;

				//Next index.
				time += samplingPeriod;
			}
			Time = time;
			return outputIndex;
		}

		/// <summary>
		/// Zeroth-order modified Bessel function by power series. It stops when the next term drops
		/// below 1e-21 of the sum.
		/// </summary>
		private static double BesselI0(double x)
		{
			double sum = 1.0;
			double a = 1.0;
			int i = 1;
			double xt = x / 2.0;
			double t = xt / i;
			i++;
			t *= t;
			a *= t;
			sum += a;
			while (a >= BesselI0Epsilon * sum)
			{
				t = xt / i;
				i++;
				t *= t;
				a *= t;
				sum += a;
			}
			return sum;
		}


		private static void LowpassFilter(double[] coefficients, int coefficientCount, double frequency, double beta, int order)
		{
			double tmp;
			double fg2;
			double ReciprocalBesselI0Beta;
			double ReciprocalCoefficientCount;
			double tmpCoefficientCount;
			double npibyLp;
			int i;

			// Windowed-sinc taps, sampled at Npc points per zero crossing. Tap 0 is the sinc
			// limit, 2 * frequency.
			fg2 = (2.0 * frequency);
			coefficients[0] = fg2;
			for (i = 1; i < coefficientCount; i++)
			{
				npibyLp = MathAssistant.Pi * (double)i / (double)order;
				coefficients[i] = MathAssistant.Sin(fg2 * npibyLp) / npibyLp;	/*filter coefficients, ideal rectangular LP filter */
			}

			ReciprocalBesselI0Beta = 1.0 / BesselI0(beta);	/*Normalise kaiser window for I0(0)=1 */
			ReciprocalCoefficientCount = 1.0 / (double)(coefficientCount - 1);
			for (i = 1; i < coefficientCount; i++)
			{	/*spectral kaiser window of beta*/
				tmpCoefficientCount = (double)i * ReciprocalCoefficientCount;
				tmp = 1.0 - tmpCoefficientCount * tmpCoefficientCount;
				tmp = tmp < 0 ? 0 : tmp;
				coefficients[i] *= (BesselI0(beta * MathAssistant.Sqrt(tmp)) * ReciprocalBesselI0Beta);
			}
		}
		

		
		
		private static float Upsample
			(
				float[] impulseResponse,
				float[] impulseResponseDeltas,
				int wingLength,
				bool interpolate,
				byte[] sampleArray,
				int sampleIndex,
				double phase,
				int increment
			)
		{
			//Setup the delta phase.
			double phaseDelta = 0.0;


			//Phase is scaled for the Impulse/Delta tables.
			phase = (phase * (double)Npc);
			float z = 0;

			//The phase index.
			int impulseIndex = (int)phase;

			//The bounds of the cached impulse response and its deltas.
			int maxImpulseIndex = wingLength;
			int impulseDeltaIndex = (int)phase;


			if (interpolate)
			{
				//Factor out fractional unit, which is more like an index placeholder.
				phaseDelta = (phase - MathAssistant.Floor(phase));
			}




			//Inner left loop.
			if (increment == SAMPLE_LENGTH)
			{
				//Adjust the maximum index.
				maxImpulseIndex -= 1;
				if (phase == 0)
				{
					impulseIndex += Npc;
					impulseDeltaIndex += Npc;
				}
			}


			if (interpolate)
			{
				while (impulseIndex < maxImpulseIndex)
				{
					//Get the current impulse index.
					float t = impulseResponse[impulseIndex];
					

					//Interpolate the impulse by its delta. The fractional
					//phase determines our current place along it.
					t += (float)(impulseResponseDeltas[impulseDeltaIndex] * phaseDelta);
					impulseDeltaIndex += Npc;


					//Multiply the current impulse index with the corresponding scaled input bytes.
					t *= AudioBuffer.FloatFromShort(SoundUtility.ReadPcmShort(sampleArray, sampleIndex));

					z += t;
					impulseIndex += Npc;
					sampleIndex += increment;
				}
			}
			else
			{
				while (impulseIndex < maxImpulseIndex)
				{
					//Get the current impulse index.
					float tt = impulseResponse[impulseIndex];
					

					//Multiply the current impulse index with the corresponding scaled input bytes.
					tt *= AudioBuffer.FloatFromShort(SoundUtility.ReadPcmShort(sampleArray, sampleIndex));

					z += tt;
					impulseIndex += Npc;
					sampleIndex += increment;
				}
			}
			return z;
		}

		private static float Downsample
			(
				float[] impulseResponse,
				float[] impulseResponseDeltas,
				int wingLength,
				bool interpolate,
				byte[] sampleArray,
				int sampleIndex,
				double phase,
				int increment,
				double samplingPeriod
			)
		{
			float z = 0;
			double phaseScaled = phase * samplingPeriod;

			int maxImpulseIndex = wingLength;
			if (increment == SAMPLE_LENGTH)
			{
				//Increment.
				maxImpulseIndex -= 1;
				if (phase == 0d)
				{
					phaseScaled += samplingPeriod;
				}
			}


			//Reset. (Setup the delta phase.)
			float[] impulseTable = impulseResponse;

			int impulseIndex = 0;
			if (interpolate)
			{
				float[] impulseTableDeltas = impulseResponseDeltas;

				int impulseDeltaIndex = 0;
				impulseIndex = (int)phaseScaled;
				while (impulseIndex < maxImpulseIndex)
				{
					//Impulse response.
					float impulse = impulseTable[impulseIndex];

					//Interpolate frequency response.
					impulseDeltaIndex = (int)phaseScaled;
					float deltaIncrement = (float)(phaseScaled - MathAssistant.Floor(phaseScaled));
					impulse += impulseTableDeltas[impulseDeltaIndex] * deltaIncrement;

					//Filter buffer.
					impulse *= AudioBuffer.FloatFromShort(SoundUtility.ReadPcmShort(sampleArray, sampleIndex));
					z += impulse;

					//Shuffle indices.
					phaseScaled += samplingPeriod;
					sampleIndex += increment;
					impulseIndex = (int)phaseScaled;
				}
			}
			else
			{
				impulseIndex = (int)phaseScaled;
				while (impulseIndex < maxImpulseIndex)
				{
					//Impulse response.
					float impulse = impulseTable[impulseIndex];

					//Filter buffer.
					impulse *= AudioBuffer.FloatFromShort(SoundUtility.ReadPcmShort(sampleArray, sampleIndex));
					z += impulse;

					//Shuffle indices.
					phaseScaled += samplingPeriod;
					sampleIndex += increment;
					impulseIndex = (int)phaseScaled;
				}
			}
			return z;
		}

		/// <summary>
		/// Resamples and converts the provided audio buffer.
		/// </summary>
		/// <param name="buffer">The audio buffer to be resampled and converted.</param>
		/// <param name="resampler">The resampler to use.</param>
		/// <param name="sourceChannels">The source audio channels.</param>
		/// <param name="targetChannels">The target audio channels.</param>
		/// <returns>true if resampling and conversion were successful; false otherwise.</returns>
		public static bool ResampleAndConvert
		(
				AudioBuffer buffer,
				Resampler resampler,
				int sourceChannels,
				int targetChannels
		)
		{
			return ResampleAndConvert(buffer, resampler, sourceChannels, targetChannels, true);
		}

		/// <summary>
		/// Resamples and converts the provided audio buffer.
		/// </summary>
		/// <param name="buffer">The audio buffer to be resampled and converted.</param>
		/// <param name="resampler">The resampler to use.</param>
		/// <param name="sourceChannels">The source audio channels.</param>
		/// <param name="targetChannels">The target audio channels.</param>
		/// <param name="lastBatch">Whether or not this is the last batch of audio to be resampled.</param>
		/// <returns>true if resampling and conversion were successful; false otherwise.</returns>
		public static bool ResampleAndConvert
		(
				AudioBuffer buffer,
				Resampler resampler,
				int sourceChannels,
				int targetChannels,
				bool lastBatch
			)
		{
			// Stereo is mixed down before resampling so fewer samples are resampled; mono is
			// widened to stereo only afterward. Other channel pairs pass through without
			// conversion.
			if (sourceChannels != targetChannels)
			{
				if (sourceChannels == 2 && targetChannels == 1)
				{
					if (!buffer.ConvertStereoToMono())
					{
						Log.Error("Could not convert stereo audio buffer to mono.");
						return false;
					}
				}
			}
			if (resampler != null && !resampler.Resample(buffer, lastBatch))
			{
				Log.Error("Could not resample audio buffer.");
				return false;
			}
			if (sourceChannels != targetChannels)
			{
				if (sourceChannels == 1 && targetChannels == 2)
				{
					if (!buffer.ConvertMonoToStereo())
					{
						Log.Error("Could not convert mono audio buffer to stereo.");
						return false;
					}
				}
			}
			return true;
		}
	}
}
