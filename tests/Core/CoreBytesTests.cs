/*
 * Checks the byte-level helpers: fixed-width integers in both byte orders, hex and binary strings,
 * network-order floats and doubles, and length-prefixed fields. Each write is paired with its
 * reader across arrays, ByteCollection and streams. A final test covers Splitter finding a
 * delimiter after a partial match.
 */
using Xunit;

namespace VALMEBEX.Tests.Core
{
	public class CoreBytesTests
	{
		[Fact]
		public void BinaryAndBitAssistantRoundTrip()
		{
			// The flag picks the byte order: false writes the high byte 0x12 first, and true
			// writes 0x34 first.
			Assert.Equal(new byte[] { 0x12, 0x34 }, Binary.ToBytes16(0x1234, false));
			Assert.Equal(new byte[] { 0x34, 0x12 }, Binary.ToBytes16(0x1234, true));
			Assert.Equal(0x123456789ABCL, Binary.FromBytes48(Binary.ToBytes48(0x123456789ABCL, true), 0, true));
			// -2 is used to check that the sign survives the full 64 bits.
			Assert.Equal(-2L, Binary.FromBytes64(Binary.ToBytes64(-2L, false), 0, false));
			Assert.Equal(0xABCDEF, Binary.FromBytes24(Binary.ToBytes24(0xABCDEF, false), 0, false));

			Assert.Equal("0a0bff", BitAssistant.GetHexString(new byte[] { 10, 11, 255 }).ToLowerInvariant());
			Assert.Equal(new byte[] { 10, 11, 255 }, BitAssistant.GetHexBytes("0a0bff"));
			Assert.Equal(new byte[] { 5 }, BitAssistant.GetBinaryBytes(BitAssistant.GetBinaryString(new byte[] { 5 })));
			Assert.Equal(-123456789, BitAssistant.ToIntegerNetwork(BitAssistant.GetIntegerBytesNetwork(-123456789), 0));
			Assert.Equal(1.5f, BitAssistant.ToFloatNetwork(BitAssistant.GetFloatBytesNetwork(1.5f), 0));
			Assert.Equal(-0.25, BitAssistant.ToDoubleNetwork(BitAssistant.GetDoubleBytesNetwork(-0.25), 0));
			byte[] floats = BitAssistant.GetFloatBytesNetwork(2.5f);
			// Offset 1 skips the leading 9, so the four float bytes are read from inside a larger
			// array.
			Assert.Equal(2.5f, BitAssistant.ToFloatNetwork(new byte[] { 9, floats[0], floats[1], floats[2], floats[3] }, 1));
			// Read twice: the first read leaves the caller's bytes as they were.
			Assert.Equal(2.5f, BitAssistant.ToFloatNetwork(floats, 0));
			Assert.Equal(2.5f, BitAssistant.ToFloatNetwork(floats, 0));
			// Shifting -1 right by 1 gives 0x7FFFFFFF, so the shift fills with zero, unlike C#'s
			// >> on an int, which would give -1.
			Assert.Equal(0x7FFFFFFF, BitAssistant.RightShiftInteger(-1, 1));
			// This compares two bytes from index 1 of the first array with two from index 0 of the
			// second: {2,3} against {2,3}.
			Assert.True(BitAssistant.SequencesAreEqual(new byte[] { 1, 2, 3 }, 1, new byte[] { 2, 3 }, 0, 2));
		}

		[Fact]
		public void BuffersRoundTrip()
		{
			byte[] data = new byte[16];
			int offset;
			NetworkBuffer.WriteData32(0x01020304, data, 0, out offset);
			NetworkBuffer.WriteDataOpaque8(new byte[] { 9, 8 }, data, offset, out offset);
			// WriteData32 writes four big-endian bytes and moves the offset to 4, then
			// WriteDataOpaque8 writes a one-byte length (2) before the bytes, ending at 7.
			Assert.Equal(new byte[] { 1, 2, 3, 4, 2, 9, 8 }, BitAssistant.SubArray(data, 0, offset));
			Assert.Equal(0x01020304L, NetworkBuffer.ReadData32(data, 0, out offset));
			// ReadData32 sets offset to 4, where the opaque field's length byte starts.
			Assert.Equal(new byte[] { 9, 8 }, NetworkBuffer.ReadDataOpaque8(data, offset));

			ByteCollection collection = new ByteCollection();
			LittleEndianBuffer.WriteBuffer16(0x0A0B, collection);
			LittleEndianBuffer.WriteBufferOpaque16(new byte[] { 7 }, collection);
			NetworkBuffer.WriteBuffer32(0x80000001L, collection);
			// The 16-bit little-endian value is stored as 0x0B 0x0A, the opaque16 length as 1 0,
			// then 7, so the 32-bit big-endian value starts at index 5.
			Assert.Equal(new byte[] { 0x0B, 0x0A, 1, 0, 7 }, collection.GetRange(0, 5));
			Assert.Equal(0x0A0B, LittleEndianBuffer.ReadBuffer16(collection, 0));
			Assert.Equal(new byte[] { 7 }, LittleEndianBuffer.ReadBufferOpaque16(collection, 2));
			Assert.Equal(0x80000001L, NetworkBuffer.ReadBuffer32(collection, 5));
			collection.RemoveRange(0, 2);
			collection.InsertRange(0, new byte[] { 0xFF });
			Assert.Equal(0xFF, collection.Get(0));
			// 9 bytes were written; removing 2 leaves 7 and inserting 1 makes 8.
			Assert.Equal(8, collection.Count);

			ByteOutputStream output = new ByteOutputStream();
			LittleEndianBuffer.WriteStream32(0x11223344, output);
			NetworkBuffer.WriteStreamOpaque16(new byte[] { 6, 5 }, output);
			ByteInputStream input = new ByteInputStream(output.ToArray());
			Assert.Equal(0x11223344L, LittleEndianBuffer.ReadStream32(input));
			Assert.Equal(new byte[] { 6, 5 }, NetworkBuffer.ReadStreamOpaque16(input));
			// Nothing is left, so the readers took exactly 4, 2+2 bytes.
			Assert.Equal(0, input.Available);
		}

		[Fact]
		public void SplitterFindsADelimiterAfterAPartialMatch()
		{
			// At index 1, "-" matches and then "-" fails; the search must go on to find "-b" at
			// index 2, giving "a-" and an empty tail.
			Assert.Equal(new[] { "a-", "" }, Splitter.Split("a--b", "-b"));
			// Likewise "\r" then "\r" fails, and the match is found at the second "\r".
			Assert.Equal(new[] { "x\r", "y" }, Splitter.Split("x\r\r\ny", "\r\n"));
		}
	}
}
