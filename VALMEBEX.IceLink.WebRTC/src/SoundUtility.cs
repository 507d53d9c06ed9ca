/*
 * Reads and writes 16-bit integer, 32-bit integer and 32-bit float PCM samples at a given byte
 * offset in a buffer. Integers are little-endian and are assembled byte by byte whatever the
 * machine's order, while floats go through BitConverter and so follow the machine's byte order.
 * Callers must leave 2 or 4 bytes past the index.
 */
using VALMEBEX;
using System;
using System.Text;
namespace VALMEBEX.IceLink.WebRTC
{
    public class SoundUtility
    {
        public static short ReadPcmShort(byte[] input, int index)
        {
            // Example: bytes 0x34, 0x12 give 0x1234; the cast to short keeps the sign, so 0xFF,
            // 0xFF gives -1.
            return (short)((input[index + 0] & 0xFF) << 0 |
                           (input[index + 1] & 0xFF) << 8);
        }
        public static void WritePcmShort(short input, byte[] output, int index)
        {
            output[index + 0] = (byte)(input >> 0 & 0xFF);
            output[index + 1] = (byte)(input >> 8 & 0xFF);
        }
        public static int ReadPcmInt(byte[] input, int index)
        {
            return (input[index + 0] & 0xFF) << 0 |
                   (input[index + 1] & 0xFF) << 8 |
                   (input[index + 2] & 0xFF) << 16 |
                   (input[index + 3] & 0xFF) << 24;
        }
        public static void WritePcmInt(int input, byte[] output, int index)
        {
            output[index + 0] = (byte)(input >> 0 & 0xFF);
            output[index + 1] = (byte)(input >> 8 & 0xFF);
            output[index + 2] = (byte)(input >> 16 & 0xFF);
            output[index + 3] = (byte)(input >> 24 & 0xFF);
        }
        public static float ReadPcmFloat(byte[] input, int index)
        {
            return BitConverter.ToSingle(input, index);
        }
        public static void WritePcmFloat(float input, byte[] output, int index)
        {
            var bytes = BitConverter.GetBytes(input);
            output[index + 0] = bytes[0];
            output[index + 1] = bytes[1];
            output[index + 2] = bytes[2];
            output[index + 3] = bytes[3];
        }
    }
}
