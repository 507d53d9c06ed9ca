/*
 * Produces AES counter-mode keystreams and applies them to packet payloads. Counter holds a
 * 16-byte key and a 14-byte salt. Generate derives labelled keystream of any length. Encrypt
 * builds a per-packet counter block from the salt, an SSRC and a 48-bit packet index, then XORs
 * the payload with keystream from the shared CounterContext. CounterContext runs AES in ECB mode
 * over successive counter blocks and advances the low 16 bits after each block. Decrypt simply
 * calls Encrypt, because XOR with the same keystream undoes itself.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace VALMEBEX.IceLink.Aes {
    internal class Counter {
        private DataBuffer Key { get; set; }
        private DataBuffer Salt { get; set; }
        private static IDataBufferPool _DataBufferPool = DataBufferPool.GetTracer(typeof(Counter));

        /// <summary>
        /// Counter block reused across Encrypt calls. Bytes 0-7 are filled on the first call, and
        /// bytes 8-15 are rewritten on every call, which resets the in-place increments
        /// GenerateKeystream made on the previous packet.
        /// </summary>
        private byte[] CounterData { get; set; }
        private byte[] Offset { get; set; }
        private byte[] SSRCBytes { get; set; }
		private CounterContext Context { get; set; }
		private byte[] PacketIndexBytes { get; set; }
        /// <summary>
        /// Keystream scratch buffer sized by maxOutputSize (65536 by default), used by Encrypt
        /// whenever usePool is false.
        /// </summary>
        private DataBuffer Output { get; set; }

        /// <summary>
        /// Encrypt uses Context without a null check, so it must not run after Clear. Generate
        /// builds its own context and does not depend on this one.
        /// </summary>
        public void Clear() {
			if (Context != null) {
				Context.Clear();
				Context = null;
			}
        }

        public Counter(DataBuffer key, DataBuffer salt)
            : this(key, salt, 65536) { }
        /// <summary>
        /// Key must be 16 bytes and salt 14 bytes, otherwise a general Exception is thrown before
        /// any state is set.
        /// </summary>
        public Counter(DataBuffer key, DataBuffer salt, int maxOutputSize) {
            if (key.Length != 16) {
                throw new Exception("Invalid key length.");
            }
            if (salt.Length != 14) {
                throw new Exception("Invalid salt length.");
            }
            Key = key;
            Salt = salt;
			Context = new CounterContext(key);
            Offset = new byte[16];
            SSRCBytes = new byte[4];
            PacketIndexBytes = new byte[6];
            Output = DataBuffer.Allocate(maxOutputSize);

            //Setup Offset
            for (int i = 0; i < Offset.Length; i++) {
                Offset[i] = 0;
            }
            // Offset is the salt left-aligned in a 16-byte block, so bytes 14 and 15 stay zero and
            // serve as the block counter that IncrementCounter advances.
            for (int i = 0; i < Salt.Length; i++) {
                Offset[i] = (byte)Salt.Read8(i);
            }
        }

        /// <summary>
        /// The label is XORed into byte 7 of the salt block, and a fresh CounterContext encrypts
        /// successive blocks starting there. Returns DataBuffer.Empty if the context cannot be
        /// built or keystream generation fails.
        /// </summary>
        public DataBuffer Generate(byte label, int length) {
            byte[] labelByte = new byte[16];
            for (int i = 0; i < labelByte.Length; i++) {
                labelByte[i] = 0;
            }
            labelByte[7] = label;
            byte[] counter = new byte[16];
            for (int i = 0; i < counter.Length; i++) {
                counter[i] = (byte)(Offset[i] ^ labelByte[i]);
            }
            // Rounds up to whole AES blocks: with 20, the division gives 16, then the check lifts
            // it to 32. The extra 12 bytes are cut off by the Subset at the end.
            int lengthRoundedUpToNextMod16 = length / 16 * 16;
            if (lengthRoundedUpToNextMod16 < length) {
                lengthRoundedUpToNextMod16 += 16;
            }
            DataBuffer output = DataBuffer.Allocate(lengthRoundedUpToNextMod16);
			CounterContext context = null;
			try {
				context = new CounterContext(Key);
			}
			catch (Exception) {
				return DataBuffer.Empty;
			}
			try {
				if (!context.GenerateKeystream(output, lengthRoundedUpToNextMod16, counter)) {
					return DataBuffer.Empty;
				}
			}
			finally {
				if (context != null) {
					context.Clear();
				}
			}
			return output.Subset(0, length);
        }

		public DataBuffer Encrypt(DataBuffer buffer, long ssrc, long packetIndex) {
			return Encrypt(buffer, ssrc, packetIndex, false);
		}
		public DataBuffer Encrypt(DataBuffer buffer, long ssrc, long packetIndex, bool usePool) {
            if (CounterData == null) {
                CounterData = new byte[16];
                for (int i = 0; i < 4; i++) {
                    CounterData[i] = Offset[i];
                }
				// The SSRC lands in bytes 4-7, XORed with salt bytes 4-7, while bytes 0-3 are
				// plain salt.
				Binary.ToBytes32(ssrc, false, SSRCBytes, 0);
				for (int i = 0, j = 4; i < SSRCBytes.Length; i++, j++) {
                    CounterData[j] = (byte)(Offset[j] ^ SSRCBytes[i]);
                }
            }
            // Bytes 8-13 carry the low 48 bits of the packet index, most significant first, each
            // XORed with the salt. For example, index 0x010203040506 puts 0x01 through 0x06
            // against Offset[8] through Offset[13]. Higher bits of packetIndex are dropped by the
            // masks.
            CounterData[8] = (byte)(Offset[8] ^ (BitAssistant.RightShiftLong(packetIndex & 0x0000ff0000000000L, 40)));
            CounterData[9] = (byte)(Offset[9] ^ (BitAssistant.RightShiftLong(packetIndex & 0x000000ff00000000L, 32)));
            CounterData[10] = (byte)(Offset[10] ^ (BitAssistant.RightShiftLong(packetIndex & 0x00000000ff000000L, 24)));
            CounterData[11] = (byte)(Offset[11] ^ (BitAssistant.RightShiftLong(packetIndex & 0x0000000000ff0000L, 16)));
            CounterData[12] = (byte)(Offset[12] ^ (BitAssistant.RightShiftLong(packetIndex & 0x000000000000ff00L, 8)));
            CounterData[13] = (byte)(Offset[13] ^ (BitAssistant.RightShiftLong(packetIndex & 0x00000000000000ffL, 0)));
            // Restarts the per-packet block counter at the salt's zero tail, so every packet's
            // keystream begins at block 0.
            CounterData[14] = Offset[14];
            CounterData[15] = Offset[15];

			int outputLength = buffer.Length / 16 * 16;
			if (outputLength < buffer.Length) {
				outputLength += 16;
			}
			// A pooled buffer is taken per call. Otherwise the single Output buffer is shared by
			// every non-pooled call.
			var output = (usePool) ? _DataBufferPool.Take(outputLength) : Output;

			// Keystream is written into output first and then XORed in place with the payload, so
			// result ends up holding the transformed data.
			if (Context.GenerateKeystream(output, outputLength, CounterData)) {
				DataBuffer result = output.Subset(0, buffer.Length);

				//XOR
				byte[] resultBuffer = result.Data;
				int resultIndex = result.Index;
				byte[] bufferBuffer = buffer.Data;
				int bufferIndex = buffer.Index;
				for (int i = 0; i < result.Length; i++) {
					resultBuffer[resultIndex] = (byte)(resultBuffer[resultIndex] ^ bufferBuffer[bufferIndex]);
					resultIndex++;
					bufferIndex++;
				}
				return result;
			}
			// Empty signals that keystream generation failed.
			return DataBuffer.Empty;
        }

		public DataBuffer Decrypt(DataBuffer buffer, long ssrc, long packetIndex) {
			return Decrypt(buffer, ssrc, packetIndex, false);
		}
		public DataBuffer Decrypt(DataBuffer buffer, long ssrc, long packetIndex, bool usePool) {
            //AES-CM is XORing the same data that it did for encrypting
            return Encrypt(buffer, ssrc, packetIndex, usePool);
        }
    }
    internal class CounterContext {
        private SymmetricAlgorithm Aes { get; set; }
        private ICryptoTransform Encryptor { get; set; }

        /// <summary>
        /// Configures AES with a 128-bit block, ECB mode and no padding, so each TransformBlock
        /// call encrypts exactly one 16-byte counter block on its own.
        /// </summary>
        public CounterContext(DataBuffer key) {
			Aes = Crypto.Aes();
			Aes.BlockSize = 128;
			Aes.Key = key.ToArray();
			Aes.Mode = CipherMode.ECB;
			Aes.Padding = PaddingMode.None;
			var iv = new byte[key.Length];

			RandomNumberGenerator rng = RandomNumberGenerator.Create();
			try {
				rng.GetBytes(iv);
			}
			finally {
				rng.Dispose();
			}

			Aes.IV = iv;
            Encryptor = Aes.CreateEncryptor();
		}

        public void Clear() {
            if (Encryptor != null) {
                Encryptor.Dispose();
                Encryptor = null;
            }
            if (Aes != null) {
                Aes.Clear();
                Aes = null;
            }
		}

		/// <summary>
		/// Encrypts the counter, advances it, and repeats for each 16-byte step up to length.
		/// Length is expected to be a multiple of 16, and the counter array is modified in place.
		/// Any exception, such as output being too short, yields false.
		/// </summary>
		public bool GenerateKeystream(DataBuffer output, int length, byte[] counter) {
            try {
                for (int i = 0; i < length; i += 16) {
                    Encryptor.TransformBlock(counter, 0, 16, output.Data, output.Index + i);
                    IncrementCounter(counter);
                }
                return true;
            }
            catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Treats bytes 14-15 as a 16-bit big-endian counter: 0x00FF becomes 0x0100, and 0xFFFF
        /// wraps to 0x0000 with no carry into byte 13.
        /// </summary>
        private static void IncrementCounter(byte[] counter) {
            int asNum = BitAssistant.CastInteger(counter[15]);
            if (asNum == 0xFF) {
                counter[15] = 0;
                int asNumContinued = BitAssistant.CastInteger(counter[14]);
                if (asNumContinued == 0xFF) {
                    counter[14] = 0;
                }
                else {
                    asNumContinued++;
                    counter[14] = (byte)asNumContinued;
                }
            }
            else {
                asNum++;
                counter[15] = (byte)asNum;
            }
        }

    }
}
