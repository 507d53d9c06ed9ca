using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// Represents a buffer of audio data.
	/// </summary>
	public class AudioBuffer : Dynamic
	{
		/// <summary>
		/// Creates a new instance of the audio buffer class.
		/// </summary>
		/// <param name="data">The binary PCM audio data.</param>
		public AudioBuffer(byte[] data)
			: this(data, 0, data.Length)
		{
		}

		/// <summary>
		/// Encoded output per codec key, filled by Encode so each codec encodes this buffer at most
		/// once. Nothing here clears it, so changing Data afterwards leaves stale entries.
		/// </summary>
		private Dictionary<string, byte[][]> _EncodedData = new Dictionary<string, byte[][]>();

		/// <summary>
		/// Creates a new instance of the audio buffer class.
		/// </summary>
		/// <param name="data">The binary PCM audio data.</param>
		/// <param name="index">The index to the beginning of the binary PCM audio data.</param>
		/// <param name="length">The length of the binary PCM audio data.</param>
		public AudioBuffer(byte[] data, int index, int length)
		{
			Data = data;
			Index = index;
			Length = length;
			Encoded = false;

			ResetTimestamp = false;
			// -1 means no presentation timestamp has been set.
			PresentationTimestamp = -1;
		}

		/// <summary>
		/// Gets or sets the chunk of binary audio data.
		/// </summary>
		public byte[] Data { get; set; }

		/// <summary>
		/// Gets or sets the index to the beginning of the binary audio data.
		/// </summary>
		public int Index { get; set; }

		/// <summary>
		/// Gets or sets the length of the binary audio data.
		/// </summary>
		public int Length { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether the audio data is encoded.
		/// </summary>
		public bool Encoded { get; set; }

		/// <summary>
		/// Gets or sets the presentation timestamp.
		/// </summary>
		public long PresentationTimestamp { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether to reset the media timestamp.
		/// </summary>
		public bool ResetTimestamp { get; set; }

		/// <summary>
		/// Gets or sets the buffer representing the chunk of audio immediately before this one.
		/// </summary>
		public AudioBuffer PreviousBuffer
		{
			get
			{
				// Both a null array and an empty array read as having no previous buffer.
				if (PreviousBuffers == null ||
					PreviousBuffers.Length == 0)
				{
					return null;
				}

				// Only the first entry is returned; any later entries in PreviousBuffers are
				// reachable only through that property.
				return PreviousBuffers[0];
			}
			set
			{
				if (value == null)
				{
					// Setting null clears every previous buffer, not just the first.
					PreviousBuffers = null;
				}
				else
				{
					// Setting replaces the whole array with a one-element array, dropping any
					// other previous buffers.
					PreviousBuffers = new AudioBuffer[] { value };
				}
			}
		}

		/// <summary>
		/// Gets or sets the buffers representing the chunks of audio immediately before this one.
		/// </summary>
		public AudioBuffer[] PreviousBuffers { get; set; }

		/// <summary>
		/// Clones the buffer.
		/// </summary>
		/// <returns>The cloned buffer.</returns>
		public AudioBuffer Clone()
		{
			return Clone(Data, Index, Length);
		}

		/// <summary>
		/// Clones the buffer.
		/// </summary>
		/// <param name="index">The index to the beginning of the binary audio data.</param>
		/// <param name="length">The length of the binary audio data.</param>
		/// <returns>The cloned buffer.</returns>
		public AudioBuffer Clone(int index, int length)
		{
			return Clone(Data, index, length);
		}

		/// <summary>
		/// Clones the buffer.
		/// </summary>
		/// <param name="data">The binary PCM audio data.</param>
		/// <param name="index">The index to the beginning of the binary PCM audio data.</param>
		/// <param name="length">The length of the binary PCM audio data.</param>
		/// <returns>The cloned buffer.</returns>
		public virtual AudioBuffer Clone(byte[] data, int index, int length)
		{
			// The new buffer shares the given array rather than copying it, and starts with an
			// empty encoded cache, Encoded false and no timestamp. Subclasses override this so the
			// other Clone overloads return their own type.
			return new AudioBuffer(data, index, length);
		}

		/// <summary>
		/// Returns stored encoded data for the given codec key.
		/// </summary>
		/// <param name="key">The key for the codec that encoded the data.</param>
		internal byte[][] GetEncodedData(string key)
		{
			byte[][] value = null;
			// Returns null both when the key was never encoded and when encoding produced nothing.
			if (!_EncodedData.TryGetValue(key, out value))
			{
				value = null;
			}
			return value;
		}

		/// <summary>
		/// Encode the buffer using an audio encoder.
		/// </summary>
		/// <param name="codec">The encoder to use.</param>
		/// <returns>The encoded buffers.</returns>
		public byte[][] Encode(AudioCodec codec)
		{
			byte[][] value = null;
			// A cached result is returned without calling the codec again, even if Data has since
			// changed.
			if (!_EncodedData.TryGetValue(codec.Key, out value))
			{
				value = codec.EncodeInternal(this);
				// A null result is not cached, so the next call with the same codec tries to
				// encode again.
				if (value != null)
				{
					_EncodedData[codec.Key] = value;
				}
			}
			return value;
		}

		/// <summary>
		/// Mutes this buffer.
		/// </summary>
		public void Mute()
		{
			// Zeroes only the Index..Index+Length range in place; other buffers sharing the same
			// array see the silence too.
			VALMEBEX.BitAssistant.Set(Data, Index, Length, 0);
		}

		/// <summary>
		/// Converts binary PCM data to float PCM data.
		/// </summary>
		/// <param name="data">The binary PCM data.</param>
		/// <returns>The float PCM data.</returns>
		public static float[] FloatsFromBinary(byte[] data)
		{
			return FloatsFromBinary(data, 0, data.Length);
		}

		/// <summary>
		/// Converts float PCM data to binary PCM data.
		/// </summary>
		/// <param name="floatData">The float PCM data.</param>
		/// <returns>The binary PCM data.</returns>
		public static byte[] BinaryFromFloats(float[] floatData)
		{
			return BinaryFromFloats(floatData, 0, floatData.Length);
		}

		/// <summary>
		/// Converts binary PCM data to float PCM data.
		/// </summary>
		/// <param name="data">The binary PCM data.</param>
		/// <param name="index">The index to the beginning of the binary PCM data.</param>
		/// <param name="length">The length of the binary PCM data.</param>
		/// <returns>The float PCM data.</returns>
		public static float[] FloatsFromBinary(byte[] data, int index, int length)
		{
			// Four bytes per float sample; trailing bytes short of a whole sample are dropped,
			// e.g. 10 bytes give 2 floats.
			var floatData = new float[length / 4];
			FloatsFromBinary(data, index, length, floatData, 0);
			return floatData;
		}

		/// <summary>
		/// Converts float PCM data to binary PCM data.
		/// </summary>
		/// <param name="floatData">The float PCM data.</param>
		/// <param name="floatIndex">The index to the beginning of the float PCM data.</param>
		/// <param name="floatLength">The length of the float PCM data.</param>
		/// <returns>The binary PCM data.</returns>
		public static byte[] BinaryFromFloats(float[] floatData, int floatIndex, int floatLength)
		{
			byte[] data = new byte[floatLength * 4];
			BinaryFromFloats(floatData, floatIndex, floatLength, data, 0);
			return data;
		}

		/// <summary>
		/// Converts binary PCM data to float PCM data.
		/// </summary>
		/// <param name="data">The binary PCM data.</param>
		/// <param name="index">The index to the beginning of the binary PCM data.</param>
		/// <param name="length">The length of the binary PCM data.</param>
		/// <param name="floatData">The float PCM data.</param>
		/// <param name="floatIndex">The index to the beginning of the float PCM data.</param>
		public static void FloatsFromBinary(byte[] data, int index, int length, float[] floatData, int floatIndex)
		{
			// Steps by four bytes; trailing bytes short of a whole sample are not read.
			for (int i = index; i + 4 <= index + length; i += 4)
			{
				floatData[floatIndex++] = SoundUtility.ReadPcmFloat(data, i);
			}
		}

		/// <summary>
		/// Converts float PCM data to binary PCM data.
		/// </summary>
		/// <param name="floatData">The float PCM data.</param>
		/// <param name="floatIndex">The index to the beginning of the float PCM data.</param>
		/// <param name="floatLength">The length of the float PCM data.</param>
		/// <param name="data">The binary PCM data.</param>
		/// <param name="index">The index to the beginning of the binary PCM data.</param>
		public static void BinaryFromFloats(float[] floatData, int floatIndex, int floatLength, byte[] data, int index)
		{
			for (int i = floatIndex; i < floatIndex + floatLength; i++)
			{
				SoundUtility.WritePcmFloat(floatData[i], data, index);
				index += 4;
			}
		}

		/// <summary>
		/// Converts binary PCM data to short PCM data.
		/// </summary>
		/// <param name="data">The binary PCM data.</param>
		/// <returns>The short PCM data.</returns>
		public static short[] ShortsFromBinary(byte[] data)
		{
			return ShortsFromBinary(data, 0, data.Length);
		}

		/// <summary>
		/// Converts short PCM data to binary PCM data.
		/// </summary>
		/// <param name="shortData">The short PCM data.</param>
		/// <returns>The binary PCM data.</returns>
		public static byte[] BinaryFromShorts(short[] shortData)
		{
			return BinaryFromShorts(shortData, 0, shortData.Length);
		}

		/// <summary>
		/// Converts binary PCM data to short PCM data.
		/// </summary>
		/// <param name="data">The binary PCM data.</param>
		/// <param name="index">The index to the beginning of the binary PCM data.</param>
		/// <param name="length">The length of the binary PCM data.</param>
		/// <returns>The short PCM data.</returns>
		public static short[] ShortsFromBinary(byte[] data, int index, int length)
		{
			// Two bytes per short sample; an odd length drops the last byte from the count, e.g. 9
			// bytes give 4 shorts.
			short[] shortData = new short[length / 2];
			ShortsFromBinary(data, index, length, shortData, 0);
			return shortData;
		}

		/// <summary>
		/// Converts short PCM data to binary PCM data.
		/// </summary>
		/// <param name="shortData">The short PCM data.</param>
		/// <param name="shortIndex">The index to the beginning of the short PCM data.</param>
		/// <param name="shortLength">The length of the short PCM data.</param>
		/// <returns>The binary PCM data.</returns>
		public static byte[] BinaryFromShorts(short[] shortData, int shortIndex, int shortLength)
		{
			byte[] data = new byte[shortLength * 2];
			BinaryFromShorts(shortData, shortIndex, shortLength, data, 0);
			return data;
		}

		/// <summary>
		/// Converts binary PCM data to short PCM data.
		/// </summary>
		/// <param name="data">The binary PCM data.</param>
		/// <param name="index">The index to the beginning of the binary PCM data.</param>
		/// <param name="length">The length of the binary PCM data.</param>
		/// <param name="shortData">The short PCM data.</param>
		/// <param name="shortIndex">The index to the beginning of the short PCM data.</param>
		public static void ShortsFromBinary(byte[] data, int index, int length, short[] shortData, int shortIndex)
		{
			// Steps by two bytes; a last byte short of a whole sample is not read.
			for (int i = index; i + 2 <= index + length; i += 2)
			{
				shortData[shortIndex++] = SoundUtility.ReadPcmShort(data, i);
			}
		}

		/// <summary>
		/// Converts short PCM data to binary PCM data.
		/// </summary>
		/// <param name="shortData">The short PCM data.</param>
		/// <param name="shortIndex">The index to the beginning of the short PCM data.</param>
		/// <param name="shortLength">The length of the short PCM data.</param>
		/// <param name="data">The binary PCM data.</param>
		/// <param name="index">The index to the beginning of the binary PCM data.</param>
		public static void BinaryFromShorts(short[] shortData, int shortIndex, int shortLength, byte[] data, int index)
		{
			for (int i = shortIndex; i < shortIndex + shortLength; i++)
			{
				SoundUtility.WritePcmShort(shortData[i], data, index);
				index += 2;
			}
		}

		/// <summary>
		/// Converts a float value to a short value.
		/// </summary>
		/// <param name="value">The float value.</param>
		/// <returns>The short value.</returns>
		public static short ShortFromFloat(float value)
		{
			// Scales the range -1..1 to 16-bit, e.g. 0.5 gives 16384. 1.0 gives 32768, which is
			// clamped to 32767 so the cast cannot wrap to a negative value.
			value *= 32768.0f;
			if (value > 32767.0f) { value = 32767.0f; }
			if (value < -32768.0f) { value = -32768.0f; }
			// The cast truncates toward zero, e.g. -0.00002 * 32768 = -0.655 becomes 0.
			return (short)value;
		}

		/// <summary>
		/// Converts a short value to a float value.
		/// </summary>
		/// <param name="value">The short value.</param>
		/// <returns>The float value.</returns>
		public static float FloatFromShort(short value)
		{
			// Dividing by 32768 maps -32768 to exactly -1.0 and 32767 to about 0.99997, so the
			// clamps below never change a value.
			float retValue = (value / 32768.0f);
			if (retValue > 1.0f) { retValue = 1.0f; }
			if (retValue < -1.0f) { retValue = -1.0f; }
			return retValue;
		}

		/// <summary>
		/// Converts float PCM data to short PCM data.
		/// </summary>
		/// <param name="floatData">The float PCM data.</param>
		/// <returns>The short PCM data.</returns>
		public static short[] ShortsFromFloats(float[] floatData)
		{
			return ShortsFromFloats(floatData, 0, floatData.Length);
		}

		/// <summary>
		/// Converts short PCM data to float PCM data.
		/// </summary>
		/// <param name="shortData">The short PCM data.</param>
		/// <returns>The short float PCM data.</returns>
		public static float[] FloatsFromShorts(short[] shortData)
		{
			return FloatsFromShorts(shortData, 0, shortData.Length);
		}

		/// <summary>
		/// Converts float PCM data to short PCM data.
		/// </summary>
		/// <param name="floatData">The float PCM data.</param>
		/// <param name="floatIndex">The index to the beginning of the float PCM data.</param>
		/// <param name="floatLength">The length of the float PCM data.</param>
		/// <returns>The short PCM data.</returns>
		public static short[] ShortsFromFloats(float[] floatData, int floatIndex, int floatLength)
		{
			short[] shortData = new short[floatLength];
			ShortsFromFloats(floatData, floatIndex, floatLength, shortData, 0);
			return shortData;
		}

		/// <summary>
		/// Converts short PCM data to float PCM data.
		/// </summary>
		/// <param name="shortData">The short PCM data.</param>
		/// <param name="shortIndex">The index to the beginning of the short PCM data.</param>
		/// <param name="shortLength">The length of the short PCM data.</param>
		/// <returns>The short float PCM data.</returns>
		public static float[] FloatsFromShorts(short[] shortData, int shortIndex, int shortLength)
		{
			float[] floatData = new float[shortLength];
			FloatsFromShorts(shortData, shortIndex, shortLength, floatData, 0);
			return floatData;
		}

		/// <summary>
		/// Converts float PCM data to short PCM data.
		/// </summary>
		/// <param name="floatData">The float PCM data.</param>
		/// <param name="floatIndex">The index to the beginning of the float PCM data.</param>
		/// <param name="floatLength">The length of the float PCM data.</param>
		/// <param name="shortData">The short PCM data.</param>
		/// <param name="shortIndex">The index to the beginning of the short PCM data.</param>
		public static void ShortsFromFloats(float[] floatData, int floatIndex, int floatLength, short[] shortData, int shortIndex)
		{
			for (int i = floatIndex; i < floatIndex + floatLength; i++)
			{
				shortData[shortIndex++] = ShortFromFloat(floatData[i]);
			}
		}

		/// <summary>
		/// Converts short PCM data to float PCM data.
		/// </summary>
		/// <param name="shortData">The short PCM data.</param>
		/// <param name="shortIndex">The index to the beginning of the short PCM data.</param>
		/// <param name="shortLength">The length of the short PCM data.</param>
		/// <param name="floatData">The float PCM data.</param>
		/// <param name="floatIndex">The index to the beginning of the float PCM data.</param>
		public static void FloatsFromShorts(short[] shortData, int shortIndex, int shortLength, float[] floatData, int floatIndex)
		{
			for (int i = shortIndex; i < shortIndex + shortLength; i++)
			{
				floatData[floatIndex++] = FloatFromShort(shortData[i]);
			}
		}

		/// <summary>
		/// Converts 1 channel PCM to 2 channel PCM.
		/// </summary>
		public bool ConvertMonoToStereo()
		{
			byte[] currentData = Data;
			int currentIndex = Index;
			int currentLength = Length;

			// Output is twice the input length, with each 16-bit sample written twice as left and
			// right, e.g. 4 bytes become 8.
			byte[] newData = new byte[Length * 2];
			int newIndex = 0;
			int newLength = newData.Length;

			// An odd length is not treated as 16-bit audio: nothing changes and false is returned.
			if (currentLength % 2 == 0) // mono, 16 bit
			{
				for (int i = currentIndex; i < currentIndex + currentLength; i += 2)
				{
					short pcmValue = SoundUtility.ReadPcmShort(currentData, i);

					SoundUtility.WritePcmShort(pcmValue, newData, newIndex);
					newIndex += 2;

					SoundUtility.WritePcmShort(pcmValue, newData, newIndex);
					newIndex += 2;
				}

				// The buffer now points at a new array starting at 0; the old array is left as it
				// was.
				Data = newData;
				Index = 0;
				Length = newLength;

				return true;
			}

			return false;
		}

		/// <summary>
		/// Converts 2 channel PCM to 1 channel PCM.
		/// </summary>
		public bool ConvertStereoToMono()
		{
			byte[] currentData = Data;
			int currentIndex = Index;
			int currentLength = Length;

			// Writes back into the same array, which is possible because the write position moves
			// 2 bytes per 4 read and so never overtakes the read position.
			byte[] newData = Data;
			int newIndex = Index;
			int newLength = Length / 2;

			// Needs whole left/right pairs of 16-bit samples; otherwise nothing changes and false
			// is returned.
			if (currentLength % 4 == 0) // stereo, 16 bit
			{
				for (int i = currentIndex; i < currentIndex + currentLength; i += 4)
				{
					short sampleL = SoundUtility.ReadPcmShort(currentData, i);
					short sampleR = SoundUtility.ReadPcmShort(currentData, i + 2);

					// Adding in int before dividing avoids overflow, e.g. 30000 and 30000 give
					// 30000; division truncates toward zero.
					short sample = (short)((sampleL + sampleR) / 2);
					SoundUtility.WritePcmShort(sample, newData, newIndex);
					newIndex += 2;
				}

				// Index stays the same and only the first half of the old range holds mono data;
				// the rest of the array keeps the old bytes.
				Length = newLength;

				return true;
			}

			return false;
		}
	}
}
