/*
 * Converts integers to and from fixed-width byte sequences of 2 to 8 bytes in either byte order.
 * It also reshapes image buffers by interleaving or deinterleaving two planes, copying, or
 * rotating by 90, 180 or 270 degrees. Each array-returning conversion allocates an exact-sized
 * array and forwards to the overload that writes into a caller buffer at an offset. Each reader
 * ORs shifted bytes into an accumulator that starts at zero. The frame routines derive row offsets
 * from width, height and stride, log an error and return without writing when the output is too
 * short, and fall back to a plain interleave, deinterleave or copy for any other rotation value.
 * Test runs self-checks that throw an Exception on the first failed condition.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX
{
	public partial class Binary
	{
		/// <summary>
		/// Returns a new two-byte array holding the low 16 bits of value. Bits above 16 are masked
		/// away, so 65536 encodes the same as 0, as 0000.
		/// </summary>
		public static byte[] ToBytes16( int value, bool littleEndian )
		{
			byte[] bytes = new byte[2];
			Binary.ToBytes16( value, littleEndian, bytes, 0 );
			return bytes;
		}

		/// <summary>
		/// Writes two bytes at outputIndex and outputIndex + 1, so output must have room for both
		/// or the array indexing throws. Each byte is isolated with a mask before it is shifted
		/// down, so higher bits of value never reach the output.
		/// </summary>
		public static void ToBytes16( int value, bool littleEndian, byte[] output, int outputIndex )
		{
			// The branches differ only in byte order. Little-endian writes the low byte first, so
			// 255 becomes ff00, while big-endian gives 00ff, as Test checks in both directions.
			if ( littleEndian )
			{
				output[outputIndex++] = (byte)BitAssistant.RightShiftInteger( (value & 0x000000ff), 0 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftInteger( (value & 0x0000ff00), 8 );
			}
			else
			{
				output[outputIndex++] = (byte)BitAssistant.RightShiftInteger( (value & 0x0000ff00), 8 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftInteger( (value & 0x000000ff), 0 );
			}
		}

		/// <summary>
		/// Returns a new three-byte array holding the low 24 bits of value, for example 16777215 as
		/// ffffff in either order.
		/// </summary>
		public static byte[] ToBytes24( int value, bool littleEndian )
		{
			byte[] bytes = new byte[3];
			Binary.ToBytes24( value, littleEndian, bytes, 0 );
			return bytes;
		}

		/// <summary>
		/// Writes three bytes from outputIndex onward. Little-endian puts bits 0-7 first and bits
		/// 16-23 last, so 255 becomes ff0000; big-endian reverses this to 0000ff. Bits above 24 are
		/// dropped by the masks.
		/// </summary>
		public static void ToBytes24( int value, bool littleEndian, byte[] output, int outputIndex )
		{
			if ( littleEndian )
			{
				output[outputIndex++] = (byte)BitAssistant.RightShiftInteger( (value & 0x000000ff), 0 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftInteger( (value & 0x0000ff00), 8 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftInteger( (value & 0x00ff0000), 16 );
			}
			else
			{
				output[outputIndex++] = (byte)BitAssistant.RightShiftInteger( (value & 0x00ff0000), 16 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftInteger( (value & 0x0000ff00), 8 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftInteger( (value & 0x000000ff), 0 );
			}
		}

		/// <summary>
		/// Takes a long so that unsigned 32-bit values such as 4294967295 can be passed without
		/// wrapping to a negative int. The result always has four bytes.
		/// </summary>
		public static byte[] ToBytes32( long value, bool littleEndian )
		{
			byte[] bytes = new byte[4];
			Binary.ToBytes32( value, littleEndian, bytes, 0 );
			return bytes;
		}

		/// <summary>
		/// Writes four bytes at outputIndex in the chosen order. For 4278190080 (only the top byte
		/// set), little-endian yields 000000ff and big-endian ff000000, matching the Test tables.
		/// </summary>
		public static void ToBytes32( long value, bool littleEndian, byte[] output, int outputIndex )
		{
			if ( littleEndian )
			{
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x00000000000000ffL), 0 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x000000000000ff00L), 8 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x0000000000ff0000L), 16 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x00000000ff000000L), 24 );
			}
			else
			{
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x00000000ff000000L), 24 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x0000000000ff0000L), 16 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x000000000000ff00L), 8 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x00000000000000ffL), 0 );
			}
		}

		/// <summary>
		/// Returns a new five-byte array holding the low 40 bits of value, such as 1099511627775 as
		/// ffffffffff.
		/// </summary>
		public static byte[] ToBytes40( long value, bool littleEndian )
		{
			byte[] bytes = new byte[5];
			Binary.ToBytes40( value, littleEndian, bytes, 0 );
			return bytes;
		}

		/// <summary>
		/// Writes five bytes from outputIndex. Each mask selects one byte lane, and the shift
		/// amount equals that lane's bit offset, so lane 32-39 shifts by 32. Bits above 40 are
		/// discarded.
		/// </summary>
		public static void ToBytes40( long value, bool littleEndian, byte[] output, int outputIndex )
		{
			if ( littleEndian )
			{
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x00000000000000ffL), 0 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x000000000000ff00L), 8 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x0000000000ff0000L), 16 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x00000000ff000000L), 24 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x000000ff00000000L), 32 );
			}
			else
			{
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x000000ff00000000L), 32 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x00000000ff000000L), 24 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x0000000000ff0000L), 16 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x000000000000ff00L), 8 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x00000000000000ffL), 0 );
			}
		}

		/// <summary>
		/// Returns a new six-byte array holding the low 48 bits of value.
		/// </summary>
		public static byte[] ToBytes48( long value, bool littleEndian )
		{
			byte[] bytes = new byte[6];
			Binary.ToBytes48( value, littleEndian, bytes, 0 );
			return bytes;
		}

		/// <summary>
		/// Writes six bytes from outputIndex using the same mask-then-shift pattern, lanes 0-7
		/// through 40-47. Little-endian emits them lowest first; big-endian emits them highest
		/// first.
		/// </summary>
		public static void ToBytes48( long value, bool littleEndian, byte[] output, int outputIndex )
		{
			if ( littleEndian )
			{
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x00000000000000ffL), 0 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x000000000000ff00L), 8 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x0000000000ff0000L), 16 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x00000000ff000000L), 24 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x000000ff00000000L), 32 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x0000ff0000000000L), 40 );
			}
			else
			{
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x0000ff0000000000L), 40 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x000000ff00000000L), 32 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x00000000ff000000L), 24 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x0000000000ff0000L), 16 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x000000000000ff00L), 8 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x00000000000000ffL), 0 );
			}
		}

		/// <summary>
		/// Returns a new seven-byte array holding the low 56 bits of value.
		/// </summary>
		public static byte[] ToBytes56( long value, bool littleEndian )
		{
			byte[] bytes = new byte[7];
			Binary.ToBytes56( value, littleEndian, bytes, 0 );
			return bytes;
		}

		/// <summary>
		/// Writes seven bytes from outputIndex. Bits 56-63 are not covered by any mask and never
		/// appear in the output.
		/// </summary>
		public static void ToBytes56( long value, bool littleEndian, byte[] output, int outputIndex )
		{
			if ( littleEndian )
			{
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x00000000000000ffL), 0 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x000000000000ff00L), 8 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x0000000000ff0000L), 16 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x00000000ff000000L), 24 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x000000ff00000000L), 32 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x0000ff0000000000L), 40 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x00ff000000000000L), 48 );
			}
			else
			{
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x00ff000000000000L), 48 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x0000ff0000000000L), 40 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x000000ff00000000L), 32 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x00000000ff000000L), 24 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x0000000000ff0000L), 16 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x000000000000ff00L), 8 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x00000000000000ffL), 0 );
			}
		}

		/// <summary>
		/// Returns a new eight-byte array covering every bit of the long.
		/// </summary>
		public static byte[] ToBytes64( long value, bool littleEndian )
		{
			byte[] bytes = new byte[8];
			Binary.ToBytes64( value, littleEndian, bytes, 0 );
			return bytes;
		}

		/// <summary>
		/// Writes all eight bytes of value from outputIndex. Unlike the narrower writers, the
		/// lowest and highest bytes are produced without a mask.
		/// </summary>
		public static void ToBytes64( long value, bool littleEndian, byte[] output, int outputIndex )
		{
			if ( littleEndian )
			{
				// No mask is needed here. The byte cast keeps only the low eight bits of the
				// shifted result, which are bits 0-7 of value.
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( value, 0 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x000000000000ff00L), 8 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x0000000000ff0000L), 16 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x00000000ff000000L), 24 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x000000ff00000000L), 32 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x0000ff0000000000L), 40 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x00ff000000000000L), 48 );
				// Shifting by 56 leaves bits 56-63 in the low eight positions, and the byte cast
				// discards anything above them.
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( value, 56 );
			}
			else
			{
				// Big-endian starts with the most significant byte, taken by the same unmasked
				// shift by 56 as the little-endian branch uses last.
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( value, 56 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x00ff000000000000L), 48 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x0000ff0000000000L), 40 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x000000ff00000000L), 32 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x00000000ff000000L), 24 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x0000000000ff0000L), 16 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x000000000000ff00L), 8 );
				output[outputIndex++] = (byte)BitAssistant.RightShiftLong( (value & 0x00000000000000ffL), 0 );
			}
		}

		/// <summary>
		/// Reads two bytes starting at inputIndex and returns them as an int. Each byte lands in
		/// its own 8-bit slot, so the OR never overlaps and acts as addition. Example: bytes 00 ff
		/// big-endian give (0x00 &lt;&lt; 8) | 0xff = 255; little-endian give 65280. Test expects
		/// ffff to read back as 65535.
		/// </summary>
		public static int FromBytes16( byte[] input, int inputIndex, bool littleEndian )
		{
			// The accumulator must start at zero because every step ORs into it.
			int value = 0;
			if ( littleEndian )
			{
				value = ( value | BitAssistant.LeftShiftInteger( BitAssistant.CastInteger( input[inputIndex++] ), 0 ) );
				value = ( value | BitAssistant.LeftShiftInteger( BitAssistant.CastInteger( input[inputIndex++] ), 8 ) );
			}
			else
			{
				value = ( value | BitAssistant.LeftShiftInteger( BitAssistant.CastInteger( input[inputIndex++] ), 8 ) );
				value = ( value | BitAssistant.LeftShiftInteger( BitAssistant.CastInteger( input[inputIndex++] ), 0 ) );
			}
			return value;
		}

		/// <summary>
		/// Reads three bytes at inputIndex into an int in the range Test exercises, 0 to 16777215.
		/// Example: ff0000 little-endian gives 255, big-endian 16711680.
		/// </summary>
		public static int FromBytes24( byte[] input, int inputIndex, bool littleEndian )
		{
			int value = 0;
			if ( littleEndian )
			{
				value = ( value | BitAssistant.LeftShiftInteger( BitAssistant.CastInteger( input[inputIndex++] ), 0 ) );
				value = ( value | BitAssistant.LeftShiftInteger( BitAssistant.CastInteger( input[inputIndex++] ), 8 ) );
				value = ( value | BitAssistant.LeftShiftInteger( BitAssistant.CastInteger( input[inputIndex++] ), 16 ) );
			}
			else
			{
				value = ( value | BitAssistant.LeftShiftInteger( BitAssistant.CastInteger( input[inputIndex++] ), 16 ) );
				value = ( value | BitAssistant.LeftShiftInteger( BitAssistant.CastInteger( input[inputIndex++] ), 8 ) );
				value = ( value | BitAssistant.LeftShiftInteger( BitAssistant.CastInteger( input[inputIndex++] ), 0 ) );
			}
			return value;
		}

		/// <summary>
		/// Returns a long so that four bytes of ff read back as 4294967295 rather than a negative
		/// int, which Test checks. inputIndex must leave four readable bytes.
		/// </summary>
		public static long FromBytes32( byte[] input, int inputIndex, bool littleEndian )
		{
			long value = 0;
			if ( littleEndian )
			{
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 0 ) );
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 8 ) );
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 16 ) );
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 24 ) );
			}
			else
			{
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 24 ) );
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 16 ) );
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 8 ) );
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 0 ) );
			}
			return value;
		}

		/// <summary>
		/// Reads five bytes at inputIndex. The result fits well inside a long, up to 1099511627775
		/// for ffffffffff.
		/// </summary>
		public static long FromBytes40( byte[] input, int inputIndex, bool littleEndian )
		{
			long value = 0;
			if ( littleEndian )
			{
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 0 ) );
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 8 ) );
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 16 ) );
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 24 ) );
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 32 ) );
			}
			else
			{
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 32 ) );
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 24 ) );
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 16 ) );
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 8 ) );
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 0 ) );
			}
			return value;
		}

		/// <summary>
		/// Reads six bytes at inputIndex, one per 8-bit lane from bit 0 to bit 47, in the order the
		/// flag selects.
		/// </summary>
		public static long FromBytes48( byte[] input, int inputIndex, bool littleEndian )
		{
			long value = 0;
			if ( littleEndian )
			{
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 0 ) );
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 8 ) );
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 16 ) );
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 24 ) );
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 32 ) );
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 40 ) );
			}
			else
			{
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 40 ) );
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 32 ) );
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 24 ) );
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 16 ) );
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 8 ) );
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 0 ) );
			}
			return value;
		}

		/// <summary>
		/// Reads seven bytes at inputIndex, filling lanes from bit 0 to bit 55.
		/// </summary>
		public static long FromBytes56( byte[] input, int inputIndex, bool littleEndian )
		{
			long value = 0;
			if ( littleEndian )
			{
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 0 ) );
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 8 ) );
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 16 ) );
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 24 ) );
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 32 ) );
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 40 ) );
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 48 ) );
			}
			else
			{
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 48 ) );
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 40 ) );
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 32 ) );
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 24 ) );
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 16 ) );
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 8 ) );
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 0 ) );
			}
			return value;
		}

		/// <summary>
		/// Reads eight bytes at inputIndex and fills every bit of the long. Little-endian treats
		/// the first byte as bits 0-7; big-endian treats it as bits 56-63.
		/// </summary>
		public static long FromBytes64( byte[] input, int inputIndex, bool littleEndian )
		{
			long value = 0;
			if ( littleEndian )
			{
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 0 ) );
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 8 ) );
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 16 ) );
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 24 ) );
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 32 ) );
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 40 ) );
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 48 ) );
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 56 ) );
			}
			else
			{
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 56 ) );
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 48 ) );
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 40 ) );
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 32 ) );
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 24 ) );
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 16 ) );
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 8 ) );
				value = ( value | BitAssistant.LeftShiftLong( BitAssistant.CastLong( input[inputIndex++] ), 0 ) );
			}
			return value;
		}

		/// <summary>
		/// Interleaves the whole inputFrame into outputFrame from index 0, taking the first half as
		/// plane one and the second half as plane two.
		/// </summary>
		public static void Interleave( byte[] inputFrame, byte[] outputFrame )
		{
			Binary.Interleave( inputFrame, 0, outputFrame, 0, inputFrame.Length, false );
		}

		/// <summary>
		/// Interleaves inputLength bytes starting at inputStart, writing from outputStart, with the
		/// planes in their natural order.
		/// </summary>
		public static void Interleave( byte[] inputFrame, int inputStart, byte[] outputFrame, int outputStart, int inputLength )
		{
			Binary.Interleave( inputFrame, inputStart, outputFrame, outputStart, inputLength, false );
		}

		/// <summary>
		/// Treats inputLength bytes at inputStart as two equal planes and writes them out
		/// alternately, one byte from each, starting at outputStart. Example: planes 1 2 3 and b 16
		/// 21 give 1 b 2 16 3 21. With reversePlanes, the second half is emitted first in each
		/// pair.
		/// </summary>
		public static void Interleave( byte[] inputFrame, int inputStart, byte[] outputFrame, int outputStart, int inputLength, bool reversePlanes )
		{
			// The output must hold inputLength bytes from outputStart. If it cannot, the call logs
			// an error and returns before writing anything.
			int outputEnd = outputStart + inputLength;
			// Integer division means that for an odd inputLength the last input byte is never read
			// and the final output byte is left untouched.
			int planeLength = inputLength / 2;
			if ( outputEnd > outputFrame.Length )
			{
				Log.Error( "outputStart + inputLength greater than outputFrame length" );
				return;
			}

			int inputPlaneOneStart;
			int inputPlaneTwoStart;
			// Swapping the start offsets is all that reversePlanes does. The loop below is the
			// same either way.
			if ( reversePlanes )
			{
				inputPlaneOneStart = inputStart + planeLength;
				inputPlaneTwoStart = inputStart;
			}
			else
			{
				inputPlaneOneStart = inputStart;
				inputPlaneTwoStart = inputStart + planeLength;
			}

			//write inputframe back to output interleaved - ex. 1234, 1122
			int outputIndex = outputStart;
			// Each iteration consumes one byte from each plane at the same offset i and advances
			// outputIndex by two, so the output fills exactly 2 * planeLength bytes.
			for ( int i = 0; i < planeLength; i++ )
			{
				outputFrame[outputIndex++] = inputFrame[inputPlaneOneStart + i];
				outputFrame[outputIndex++] = inputFrame[inputPlaneTwoStart + i];
			}
		}

		/// <summary>
		/// Interleaves and rotates a full two-plane frame starting at index 0 in both buffers, with
		/// the planes in natural order.
		/// </summary>
		public static void InterleaveTransform( byte[] inputFrame, byte[] outputFrame, int width, int height, int stride, int rotation )
		{
			Binary.InterleaveTransform( inputFrame, 0, outputFrame, 0, width, height, stride, rotation, false );
		}

		/// <summary>
		/// Same as the full form, with reversePlanes fixed to false.
		/// </summary>
		public static void InterleaveTransform( byte[] inputFrame, int inputStart, byte[] outputFrame, int outputStart, int width, int height, int stride, int rotation )
		{
			Binary.InterleaveTransform( inputFrame, inputStart, outputFrame, outputStart, width, height, stride, rotation, false );
		}

		/// <summary>
		/// Rotates two equally sized planes by the given angle and interleaves them into
		/// outputFrame as byte pairs. The planes sit back to back at inputStart, each stride bytes
		/// per row, or width bytes per row when stride is 0. Only 90, 180 and 270 rotate. Any other
		/// value, including 0, falls through to a straight Interleave.
		/// </summary>
		public static void InterleaveTransform( byte[] inputFrame, int inputStart, byte[] outputFrame, int outputStart, int width, int height, int stride, int rotation, bool reversePlanes )
		{
			// This is the distance from the start of one plane to the start of the other, so it
			// counts row padding. Example: width 3, height 2, stride 6 gives 12, while stride 0
			// gives 6.
			int lumaLength = ( stride > 0 ) ? ( stride * height ) : ( width * height );
			// The output is always packed without padding, so it needs two bytes for every pixel
			// whatever the stride.
			int totalLength = ( width * height ) * 2;
			// planeDiff is the padding at the end of each row. For width 3 and stride 6 it is 3.
			// When stride is 0 it is 0.
			int planeDiff = ( stride > 0 ) ? ( stride - width ) : ( 0 );

			// The bounds check uses the packed output size. If it fails, an error is logged and
			// nothing is written.
			int outputEnd = outputStart + totalLength;
			if ( outputEnd > outputFrame.Length )
			{
				Log.Error( "start + length greater than outputFrame length" );
				return;
			}

			int inputPlaneOneStart;
			int inputPlaneTwoStart;
			// With reversePlanes, the second plane in the input supplies the first byte of each
			// output pair.
			if ( reversePlanes )
			{
				inputPlaneOneStart = inputStart + lumaLength;
				inputPlaneTwoStart = inputStart;
			}
			else
			{
				inputPlaneOneStart = inputStart;
				inputPlaneTwoStart = inputStart + lumaLength;
			}

			// One extra entry lets lineStarts[row] for row 1..height hold the index just past the
			// last pixel of row row-1, relative to a plane start.
			int rows = height + 1;
			int[] lineStarts = new int[rows];

			int cols = width;
			for ( int i = 0; i < rows; i++ )
			{
				// Entry i equals i * width + (i - 1) * padding. Example: width 3, stride 6 gives
				// -3, 3, 9. Index 3 ends row 0, index 9 ends row 1, and adding planeDiff to any
				// entry gives the start of that row (-3 + 3 = 0, 3 + 3 = 6).
				lineStarts[i] = ( ( cols * i ) + ( planeDiff * ( i - 1 ) ) );
			}

			int outputIndex = outputStart;
			// Rotation 270 emits the rightmost column first, walking each column from the top row
			// down.
			if ( rotation == 270 )
			{
				// col counts back from the end of each row: col 1 is the last pixel, and col =
				// width is the first.
				for ( int col = 1; col <= cols; col++ )
				{
					for ( int row = 1; row < rows; row++ )
					{
						// Example: width 3, height 2, stride 3 gives lineStarts 0, 3, 6. Col 1
						// reads indices 2 and then 5, so the first pairs are (3, 21) and (6, 42),
						// as InterleaveTest expects.
						outputFrame[outputIndex++] = inputFrame[inputPlaneOneStart + lineStarts[row] - col];
						outputFrame[outputIndex++] = inputFrame[inputPlaneTwoStart + lineStarts[row] - col];
					}
				}
			}

			else if ( rotation == 90 )
			{
				// Rotation 90 emits the leftmost column first, walking each column from the bottom
				// row up.
				for ( int col = 0; col < cols; col++ )
				{
					// Starting at rows - 2 selects the last image row, because lineStarts has
					// height + 1 entries.
					for ( int row = rows - 2; row >= 0; row-- )
					{
						// Adding planeDiff turns the stored row end into that row's start.
						// Example: stride 3, row 1, col 0 reads index 3, so the output begins with
						// the pair (4, 2c).
						outputFrame[outputIndex++] = inputFrame[inputPlaneOneStart + lineStarts[row] + col + planeDiff];
						outputFrame[outputIndex++] = inputFrame[inputPlaneTwoStart + lineStarts[row] + col + planeDiff];
					}
				}
			}

			else if ( rotation == 180 )
			{
				// The 180-degree rotation walks both planes backwards row by row, skipping any row
				// padding. For width 3 and height 2, 6 pairs are written, starting from the last
				// pixel of each plane.
				for ( int row = rows - 1; row >= 1; row-- )
				{
					// Within a row, col 1 is the last pixel, so pixels come out right to left.
					// With stride 0 and width 3, row 2 yields indices 5, 4, 3.
					for ( int col = 1; col <= cols; col++ )
					{
						outputFrame[outputIndex++] = inputFrame[inputPlaneOneStart + lineStarts[row] - col];
						outputFrame[outputIndex++] = inputFrame[inputPlaneTwoStart + lineStarts[row] - col];
					}
				}
			}
			else
			{
				// The length passed is the input plane span times two, so any row padding is
				// interleaved along with the pixels. Interleave does its own bounds check against
				// that length.
				Binary.Interleave( inputFrame, inputStart, outputFrame, outputStart, lumaLength * 2, reversePlanes );
			}
		}

		/// <summary>
		/// Splits the whole inputFrame into two planes from index 0, even-index bytes first and
		/// odd-index bytes second.
		/// </summary>
		public static void Deinterleave( byte[] inputFrame, byte[] outputFrame )
		{
			Binary.Deinterleave( inputFrame, 0, outputFrame, 0, inputFrame.Length, false );
		}

		/// <summary>
		/// Deinterleaves only the first inputLength bytes of inputFrame into outputFrame from index
		/// 0.
		/// </summary>
		public static void Deinterleave( byte[] inputFrame, byte[] outputFrame, int inputLength )
		{
			Binary.Deinterleave( inputFrame, 0, outputFrame, 0, inputLength, false );
		}

		/// <summary>
		/// Splits length bytes of byte pairs at inputStart into two planes of length / 2 at
		/// outputStart. The first byte of each pair goes to plane one and the second to plane two.
		/// Example: 0..9 gives 0 2 4 6 8 1 3 5 7 9, and with reversePlanes it gives 1 3 5 7 9 0 2 4
		/// 6 8.
		/// </summary>
		public static void Deinterleave( byte[] inputFrame, int inputStart, byte[] outputFrame, int outputStart, int length, bool reversePlanes )
		{
			int outputEnd = outputStart + length;
			int planeLength = length / 2;
			// The output must hold length bytes from outputStart. Otherwise an error is logged and
			// nothing is written.
			if ( outputEnd > outputFrame.Length )
			{
				Log.Error( "start + length greater than outputFrame length" );
				return;
			}

			int outputPlaneOneStart;
			int outputPlaneTwoStart;
			// reversePlanes only swaps where the two halves go in the output. The read order of
			// each pair stays the same.
			if ( reversePlanes )
			{
				outputPlaneOneStart = outputStart + planeLength;
				outputPlaneTwoStart = outputStart;
			}
			else
			{
				outputPlaneOneStart = outputStart;
				outputPlaneTwoStart = outputStart + planeLength;
			}

			// The loop advances two input bytes per step, reading both i and i + 1, so length is
			// taken to be even.
			for ( int i = inputStart; i < inputStart + length; i += 2 )
			{
				outputFrame[outputPlaneOneStart++] = inputFrame[i];
				outputFrame[outputPlaneTwoStart++] = inputFrame[i + 1];
			}
		}

		/// <summary>
		/// Deinterleaves and rotates a full frame from index 0 in both buffers, without swapping
		/// planes.
		/// </summary>
		public static void DeinterleaveTransform( byte[] inputFrame, byte[] outputFrame, int width, int height, int stride, int rotation )
		{
			Binary.DeinterleaveTransform( inputFrame, 0, outputFrame, 0, width, height, stride, rotation, false );
		}

		/// <summary>
		/// Reads interleaved byte pairs, rotates them by 90, 180 or 270 degrees, and writes the two
		/// bytes of each pair into separate planes of width * height bytes. Any other rotation,
		/// including 0, is a plain Deinterleave over the padded input span.
		/// </summary>
		public static void DeinterleaveTransform( byte[] inputFrame, int inputStart, byte[] outputFrame, int outputStart, int width, int height, int stride, int rotation, bool reversePlanes )
		{
			// This is the packed size of one output plane, one byte per pixel, independent of
			// stride.
			int lumaLength = width * height;
			// The input span in bytes, counting padding when stride is set. Only the 180 and
			// fallback paths use it.
			int totalLength = ( stride > 0 ) ? ( stride * height * 2 ) : ( lumaLength * 2 );
			// planeDiff is the padding at the end of each row. When stride is 0 it is 0.
			int planeDiff = ( stride > 0 ) ? ( stride - width ) : ( 0 );

			// The bounds check covers the two packed output planes. Example: width 3, height 2
			// needs six bytes per plane, twelve in total from outputStart.
			int outputEnd = outputStart + ( lumaLength * 2 );
			if ( outputEnd > outputFrame.Length )
			{
				Log.Error( "outputStart + calculated length needed are greater than outputFrame length" );
				return;
			}

			int outputPlaneOneStart;
			int outputPlaneTwoStart;
			// With reversePlanes, the first byte of each pair fills the second output plane.
			if ( reversePlanes )
			{
				outputPlaneOneStart = outputStart + lumaLength;
				outputPlaneTwoStart = outputStart;
			}
			else
			{
				outputPlaneOneStart = outputStart;
				outputPlaneTwoStart = outputStart + lumaLength;
			}

			// Entry i, for i >= 1, marks the byte just past row i-1's pixel pairs. Entry 0 is the
			// start of row 0.
			int rows = height + 1;
			int[] lineStarts = new int[rows];

			// Each pixel is two interleaved bytes, so a row holds twice width bytes.
			int cols = width * 2;
			for ( int i = 0; i < rows; i++ )
			{
				// The offset includes inputStart, so every later index is absolute within
				// inputFrame.
				lineStarts[i] = ( ( cols * i ) + inputStart );
				// Padding is added only from entry 2 onward, because entry 1 ends the first row
				// and no padding precedes it.
				if ( i > 1 )
				{
					lineStarts[i] = lineStarts[i] + planeDiff * ( i - 1 );
				}
			}

			// Rotation 270 takes the last pixel pair of each row first, walking each column top to
			// bottom.
			if ( rotation == 270 )
			{
				// i steps by two over the byte positions of the pairs, counting back from each row
				// end. i = 1 addresses the last pair in the row.
				for ( int i = 1; i <= cols; i += 2 )
				{
					for ( int row = 1; row < rows; row++ )
					{
						// Example: width 3, height 2, stride 3 gives lineStarts 0, 6, 12. With i =
						// 1, row 1 reads bytes 4 and 5 (pair 3) and row 2 reads bytes 10 and 11
						// (pair 6), so plane one starts 3, 6, 2, 5, 1, 4.
						outputFrame[outputPlaneOneStart++] = inputFrame[lineStarts[row] - ( i + 1 )];
						outputFrame[outputPlaneTwoStart++] = inputFrame[lineStarts[row] - ( i )];
					}
				}
			}

			else if ( rotation == 90 )
			{
				// Rotation 90 walks pair columns left to right, and within each column goes from
				// the bottom row up.
				for ( int col = 0; col < cols; col += 2 )
				{
					for ( int row = rows - 2; row >= 0; row-- )
					{
						// Example: a 3x3 frame of pairs 1..9 gives lineStarts 0, 6, 12, 18. Col 0
						// reads rows 2, 1 and 0 at bytes 12, 6 and 0, so plane one begins 7, 4, 1.
						outputFrame[outputPlaneOneStart++] = inputFrame[lineStarts[row] + col];
						outputFrame[outputPlaneTwoStart++] = inputFrame[lineStarts[row] + ( col + 1 )];
					}
				}
			}

			else if ( rotation == 180 )
			{
				// Rotation 180 walks the input span backwards one pair per step, from the last
				// byte down to inputStart. Padding bytes inside the span are read like any other.
				// Example: with reversePlanes, a 3x3 frame ending in pair 9,9 writes 9 first into
				// both output planes.
				for ( int i = inputStart + totalLength - 1; i >= inputStart; i -= 2 )
				{
					outputFrame[outputPlaneOneStart++] = inputFrame[i - 1];
					outputFrame[outputPlaneTwoStart++] = inputFrame[i];
				}
			}

			else
			{
				// The fallback passes the padded span length, so the output planes contain any
				// padding bytes as they appear in the input.
				Binary.Deinterleave( inputFrame, inputStart, outputFrame, outputStart, totalLength, reversePlanes );
			}
		}

		/// <summary>
		/// Transforms a single-byte-per-pixel plane from index 0 in both buffers.
		/// </summary>
		public static void Transform( byte[] inputFrame, byte[] outputFrame, int width, int height, int stride, int rotation )
		{
			Binary.Transform( inputFrame, 0, outputFrame, 0, width, height, stride, rotation );
		}

		/// <summary>
		/// Same as the full form, with one byte per pixel.
		/// </summary>
		public static void Transform( byte[] inputFrame, int inputStart, byte[] outputFrame, int outputStart, int width, int height, int stride, int rotation )
		{
			Binary.Transform( inputFrame, inputStart, outputFrame, outputStart, width, height, stride, rotation, 1 );
		}

		/// <summary>
		/// Rotates or copies one plane whose pixels are chunkLength bytes each, keeping the bytes
		/// inside a pixel in their original order. The output is packed with width * chunkLength
		/// bytes per row. Rotation values other than 90, 180 and 270 copy the plane without
		/// rotating, dropping any row padding.
		/// </summary>
		public static void Transform( byte[] inputFrame, int inputStart, byte[] outputFrame, int outputStart, int width, int height, int stride, int rotation, int chunkLength )
		{
			// This is the packed output size. Example: width 3, height 3, chunkLength 2 gives 18
			// bytes.
			int planeLength = ( width * height ) * chunkLength;
			// The input span in bytes including padding. Example: stride 4 with the same frame
			// gives 24.
			int totalLength = ( stride > 0 ) ? ( stride * height * chunkLength ) : ( planeLength );
			// The rotation branches write from outputStart, as the fallback copy does.
			int rotationOutputStart = outputStart;
			// Padding per row in bytes. Example: stride 4, width 3, chunkLength 2 gives 2.
			int planeDiff = ( stride > 0) ? ( ( stride - width ) * chunkLength ) : ( 0 );

			// If outputStart plus the packed plane does not fit, an error is logged and nothing is
			// written.
			int outputEnd = outputStart + planeLength;
			if ( outputEnd > outputFrame.Length )
			{
				Log.Error( "otuputStart + calculated output plane length is greater than outputFrame length" );
				return;
			}

			// As in InterleaveTransform, entry i for i >= 1 is the absolute index just past row
			// i-1's pixel bytes. Entry 0 plus planeDiff is the start of row 0.
			int rows = height + 1;
			int[] lineStarts = new int[rows];

			int cols = width * chunkLength;
			for ( int i = 0; i < rows; i++ )
			{
				// Example: width 8, stride 10, chunkLength 1, inputStart 0 gives -2, 8, 18, 28,
				// 38, 48. Index 8 ends row 0, and 18 ends row 1 after two padding bytes.
				lineStarts[i] = ( ( cols * i ) + inputStart ) + ( planeDiff * ( i - 1 ) );
			}

			// Rotation 270 takes the last pixel of each row first, walking each column from the
			// top row down.
			if ( rotation == 270 )
			{
				for ( int col = 1; col <= cols; col += chunkLength )
				{
					for ( int row = 1; row < rows; row++ )
					{
						// j counts down, so the bytes of one pixel are read lowest address first.
						// With chunkLength 2 and col 1, the reads are row end minus 2 and then row
						// end minus 1.
						for ( int j = chunkLength - 1; j >= 0; j-- )
						{
							outputFrame[rotationOutputStart++] = inputFrame[lineStarts[row] - col - j];
						}
					}
				}
			}

			else if ( rotation == 90 )
			{
				// Rotation 90 walks pixel columns left to right, taking each column from the
				// bottom row up.
				for ( int col = 0; col < cols; col += chunkLength )
				{
					for ( int row = rows - 2; row >= 0; row-- )
					{
						for ( int j = 0; j < chunkLength; j++ )
						{
							// lineStarts[row] + planeDiff is the start of that row. Example: width
							// 3, height 2, stride 3 reads indices 3 and 0 for column 0, giving
							// output 4, 1, 5, 2, 6, 3.
							outputFrame[rotationOutputStart++] = inputFrame[lineStarts[row] + planeDiff + col + j];
						}
					}
				}
			}

			else if ( rotation == 180 )
			{
				// k counts the bytes written for the current row. It is used only to detect row
				// boundaries when rows are padded.
				int k = 0;
				// Starting planeDiff bytes before the end skips the last row's padding. Each step
				// then moves back one pixel.
				for ( int i = inputStart + totalLength - planeDiff - 1; i >= inputStart; i -= chunkLength )
				{
					// The else branch is taken only when padding exists and a full row of cols
					// bytes has just been written. k == 0 lets the first pixel of each row
					// through.
					if ( planeDiff == 0 || k == 0 || k % cols != 0 )
					{
						for ( int j = chunkLength - 1; j >= 0; j-- )
						{
							outputFrame[rotationOutputStart++] = inputFrame[i - j];
							k++;
						}
					}
					else
					{
						// Combined with the loop's own minus chunkLength, this moves i back by
						// exactly planeDiff, across the previous row's padding, and writes nothing
						// this step. Example: 3x3, stride 4, chunkLength 2: after writing bytes 16
						// to 21, i moves from 15 to 13, the last pixel of row 1.
						i -= planeDiff - chunkLength;
						k = 0;
					}
				}
			}
			else
			{
				// Without padding, input and output layouts match, so one copy of the whole span
				// is enough.
				if ( planeDiff == 0 )
				{
					BitAssistant.Copy( inputFrame, inputStart, outputFrame, outputStart, totalLength );
				}
				else
				{
					// With padding, each row is copied on its own. Rows are read stride pixels
					// apart and written width pixels apart, so the output comes out packed.
					for ( int i = 0; i < height; i++ )
					{
						// Example: width 3, stride 4, chunkLength 2, outputStart 6 copies six
						// bytes from input offsets 0, 8 and 16 to output offsets 6, 12 and 18.
						BitAssistant.Copy( inputFrame, inputStart + ( stride * chunkLength * i ), outputFrame, outputStart + ( width * chunkLength * i), width * chunkLength );
					}
				}
			}
		}

		/// <summary>
		/// Runs every self-check in sequence. The first failure throws an Exception, so later
		/// checks do not run.
		/// </summary>
		public static void Test()
		{
			// Each key is the expected hex text of the encoded bytes and each value is the integer
			// it encodes. Both directions are checked: encode and compare text, then decode and
			// compare value.
			Dictionary<string, int> littleEndianTests16 = new Dictionary<string, int>();
			littleEndianTests16.Add( "ffff", 65535 );
			littleEndianTests16.Add( "0000", 0 );
			littleEndianTests16.Add( "ff00", 255 );
			littleEndianTests16.Add( "00ff", 65280 );

			Dictionary<string, int> bigEndianTests16 = new Dictionary<string, int>();
			bigEndianTests16.Add( "ffff", 65535 );
			bigEndianTests16.Add( "0000", 0 );
			bigEndianTests16.Add( "00ff", 255 );
			bigEndianTests16.Add( "ff00", 65280 );

			// Example: key ff00 with value 255 little-endian requires ToBytes16(255, true) to
			// print as ff00 and FromBytes16 of those bytes to return 255.
			foreach ( string test in littleEndianTests16.Keys )
			{
				int value = littleEndianTests16[test];
				Binary.Check( BitAssistant.GetHexString( VALMEBEX.Binary.ToBytes16( value, true ) ) == test );
				Binary.Check( VALMEBEX.Binary.FromBytes16( BitAssistant.GetHexBytes( test ), 0, true ) == value );
			}

			foreach ( string test in bigEndianTests16.Keys )
			{
				int value = bigEndianTests16[test];
				Binary.Check( BitAssistant.GetHexString( VALMEBEX.Binary.ToBytes16( value, false ) ) == test );
				Binary.Check( VALMEBEX.Binary.FromBytes16( BitAssistant.GetHexBytes( test ), 0, false ) == value );
			}

			// The 24-bit tables cover each single byte set and pairs of adjacent bytes set in both
			// orders, for example 00ffff as 16776960 little-endian and 65535 big-endian.
			Dictionary<string, int> littleEndianTests24 = new Dictionary<string, int>();
			littleEndianTests24.Add( "ffffff", 16777215 );
			littleEndianTests24.Add( "000000", 0 );
			littleEndianTests24.Add( "ffff00", 65535 );
			littleEndianTests24.Add( "00ffff", 16776960 );
			littleEndianTests24.Add( "ff0000", 255 );
			littleEndianTests24.Add( "00ff00", 65280 );
			littleEndianTests24.Add( "0000ff", 16711680 );

			Dictionary<string, int> bigEndianTests24 = new Dictionary<string, int>();
			bigEndianTests24.Add( "ffffff", 16777215 );
			bigEndianTests24.Add( "000000", 0 );
			bigEndianTests24.Add( "00ffff", 65535 );
			bigEndianTests24.Add( "ffff00", 16776960 );
			bigEndianTests24.Add( "0000ff", 255 );
			bigEndianTests24.Add( "00ff00", 65280 );
			bigEndianTests24.Add( "ff0000", 16711680 );

			foreach ( string test in littleEndianTests24.Keys )
			{
				int value = littleEndianTests24[test];
				Binary.Check( BitAssistant.GetHexString( VALMEBEX.Binary.ToBytes24( value, true ) ) == test );
				Binary.Check( VALMEBEX.Binary.FromBytes24( BitAssistant.GetHexBytes( test ), 0, true ) == value );
			}

			foreach ( string test in bigEndianTests24.Keys )
			{
				int value = bigEndianTests24[test];
				Binary.Check( BitAssistant.GetHexString( VALMEBEX.Binary.ToBytes24( value, false ) ) == test );
				Binary.Check( VALMEBEX.Binary.FromBytes24( BitAssistant.GetHexBytes( test ), 0, false ) == value );
			}

			// Values up to 4294967295 are held as long, matching the long-based 32-bit converters.
			Dictionary<string, long> littleEndianTests32 = new Dictionary<string, long>();
			littleEndianTests32.Add( "ffffffff", 4294967295 );
			littleEndianTests32.Add( "00000000", 0 );
			littleEndianTests32.Add( "ffffff00", 16777215 );
			littleEndianTests32.Add( "00ffffff", 4294967040 );
			littleEndianTests32.Add( "ffff0000", 65535 );
			littleEndianTests32.Add( "00ffff00", 16776960 );
			littleEndianTests32.Add( "0000ffff", 4294901760 );
			littleEndianTests32.Add( "ff000000", 255 );
			littleEndianTests32.Add( "00ff0000", 65280 );
			littleEndianTests32.Add( "0000ff00", 16711680 );
			littleEndianTests32.Add( "000000ff", 4278190080 );

			Dictionary<string, long> bigEndianTests32 = new Dictionary<string, long>();
			bigEndianTests32.Add( "ffffffff", 4294967295 );
			bigEndianTests32.Add( "00000000", 0 );
			bigEndianTests32.Add( "00ffffff", 16777215 );
			bigEndianTests32.Add( "ffffff00", 4294967040 );
			bigEndianTests32.Add( "0000ffff", 65535 );
			bigEndianTests32.Add( "00ffff00", 16776960 );
			bigEndianTests32.Add( "ffff0000", 4294901760 );
			bigEndianTests32.Add( "000000ff", 255 );
			bigEndianTests32.Add( "0000ff00", 65280 );
			bigEndianTests32.Add( "00ff0000", 16711680 );
			bigEndianTests32.Add( "ff000000", 4278190080 );

			foreach ( string test in littleEndianTests32.Keys )
			{
				long value = littleEndianTests32[test];
				Binary.Check( BitAssistant.GetHexString( VALMEBEX.Binary.ToBytes32( value, true ) ) == test );
				Binary.Check( VALMEBEX.Binary.FromBytes32( BitAssistant.GetHexBytes( test ), 0, true ) == value );
			}

			foreach ( string test in bigEndianTests32.Keys )
			{
				long value = bigEndianTests32[test];
				Binary.Check( BitAssistant.GetHexString( VALMEBEX.Binary.ToBytes32( value, false ) ) == test );
				Binary.Check( VALMEBEX.Binary.FromBytes32( BitAssistant.GetHexBytes( test ), 0, false ) == value );
			}

			// The 40-bit tables extend the same pattern to five bytes, with values up to
			// 1099511627775.
			Dictionary<string, long> littleEndianTests40 = new Dictionary<string, long>();
			littleEndianTests40.Add( "ffffffffff", 1099511627775 );
			littleEndianTests40.Add( "0000000000", 0 );
			littleEndianTests40.Add( "ffffffff00", 4294967295 );
			littleEndianTests40.Add( "00ffffffff", 1099511627520 );
			littleEndianTests40.Add( "ffffff0000", 16777215 );
			littleEndianTests40.Add( "00ffffff00", 4294967040 );
			littleEndianTests40.Add( "0000ffffff", 1099511562240 );
			littleEndianTests40.Add( "ffff000000", 65535 );
			littleEndianTests40.Add( "00ffff0000", 16776960 );
			littleEndianTests40.Add( "0000ffff00", 4294901760 );
			littleEndianTests40.Add( "000000ffff", 1099494850560 );
			littleEndianTests40.Add( "ff00000000", 255 );
			littleEndianTests40.Add( "00ff000000", 65280 );
			littleEndianTests40.Add( "0000ff0000", 16711680 );
			littleEndianTests40.Add( "000000ff00", 4278190080 );
			littleEndianTests40.Add( "00000000ff", 1095216660480 );

			Dictionary<string, long> bigEndianTests40 = new Dictionary<string, long>();
			bigEndianTests40.Add( "ffffffffff", 1099511627775 );
			bigEndianTests40.Add( "0000000000", 0 );
			bigEndianTests40.Add( "00ffffffff", 4294967295 );
			bigEndianTests40.Add( "ffffffff00", 1099511627520 );
			bigEndianTests40.Add( "0000ffffff", 16777215 );
			bigEndianTests40.Add( "00ffffff00", 4294967040 );
			bigEndianTests40.Add( "ffffff0000", 1099511562240 );
			bigEndianTests40.Add( "000000ffff", 65535 );
			bigEndianTests40.Add( "0000ffff00", 16776960 );
			bigEndianTests40.Add( "00ffff0000", 4294901760 );
			bigEndianTests40.Add( "ffff000000", 1099494850560 );
			bigEndianTests40.Add( "00000000ff", 255 );
			bigEndianTests40.Add( "000000ff00", 65280 );
			bigEndianTests40.Add( "0000ff0000", 16711680 );
			bigEndianTests40.Add( "00ff000000", 4278190080 );
			bigEndianTests40.Add( "ff00000000", 1095216660480 );

			foreach ( string test in littleEndianTests40.Keys )
			{
				long value = littleEndianTests40[test];
				Binary.Check( BitAssistant.GetHexString( VALMEBEX.Binary.ToBytes40( value, true ) ) == test );
				Binary.Check( VALMEBEX.Binary.FromBytes40( BitAssistant.GetHexBytes( test ), 0, true ) == value );
			}

			foreach ( string test in bigEndianTests40.Keys )
			{
				long value = bigEndianTests40[test];
				Binary.Check( BitAssistant.GetHexString( VALMEBEX.Binary.ToBytes40( value, false ) ) == test );
				Binary.Check( VALMEBEX.Binary.FromBytes40( BitAssistant.GetHexBytes( test ), 0, false ) == value );
			}

			// Runs the frame reshaping checks after the integer round trips.
			InterleaveTest();
			DeinterleaveReverseTest();
			DeinterleaveTransformTest();
			TransformTest();
		}

		/// <summary>
		/// Checks Interleave and InterleaveTransform on small frames whose expected output is
		/// written out by hand.
		/// </summary>
		private static void InterleaveTest()
		{
			// Two three-byte planes with no padding. The output must alternate 1 with b, 2 with
			// 16, and so on.
			byte[] inputFrame = new byte[] { 0x1, 0x2, 0x3, 0x4, 0x5, 0x6, 0xb, 0x16, 0x21, 0x2c, 0x37, 0x42 };
			byte[] expectedOutput = new byte[] { 0x1, 0xb, 0x2, 0x16, 0x3, 0x21, 0x4, 0x2c, 0x5, 0x37, 0x6, 0x42 }; //1/11, 2/22...
			byte[] actualOutput = new byte[expectedOutput.Length];
			Interleave( inputFrame, actualOutput );
			CheckSequenceEqual( expectedOutput, actualOutput );

			inputFrame = new byte[] { 0x0, 0x0, 0x0, 0x0, 0x0, 0x0, 0x1, 0x2, 0x3, 0x4, 0x5, 0x6, 0xb, 0x16, 0x21, 0x2c, 0x37, 0x42 };
			expectedOutput = new byte[] { 0x0, 0x0, 0x0, 0x0, 0x0, 0x0, 0xb, 0x1, 0x16, 0x2, 0x21, 0x3, 0x2c, 0x4, 0x37, 0x5, 0x42, 0x6 };
			actualOutput = new byte[expectedOutput.Length];
			actualOutput[0] = 0x0;
			actualOutput[1] = 0x0;
			actualOutput[2] = 0x0;
			actualOutput[3] = 0x0;
			actualOutput[4] = 0x0;
			actualOutput[5] = 0x0;
			// Both offsets are 6, so the first six output bytes must stay as set. reversePlanes
			// makes the second plane's byte lead each pair.
			Interleave( inputFrame, 6, actualOutput, 6, inputFrame.Length - 6, true );
			CheckSequenceEqual( expectedOutput, actualOutput );

			inputFrame = new byte[] { 0x1, 0x2, 0x3, 0x4, 0x5, 0x6, 0xb, 0x16, 0x21, 0x2c, 0x37, 0x42 };
			expectedOutput = new byte[] { 0x3, 0x21, 0x6, 0x42, 0x2, 0x16, 0x5, 0x37, 0x1, 0xb, 0x4, 0x2c };
			actualOutput = new byte[expectedOutput.Length];
			// Width 3, height 2, stride 3, rotation 270: the last column (3, 6) comes out first,
			// paired with (21, 42).
			InterleaveTransform( inputFrame, actualOutput, 3 , 2, 3, 270 );
			CheckSequenceEqual( expectedOutput, actualOutput );

			inputFrame = new byte[] { 0x1, 0x2, 0x3, 0x0, 0x0, 0x0, 0x4, 0x5, 0x6, 0x0, 0x0, 0x0, 0xb, 0x16, 0x21, 0x0, 0x0, 0x0, 0x2c, 0x37, 0x42, 0x0, 0x0, 0x0 };
			expectedOutput = new byte[] { 0x3, 0x21, 0x6, 0x42, 0x2, 0x16, 0x5, 0x37, 0x1, 0xb, 0x4, 0x2c };
			actualOutput = new byte[expectedOutput.Length];
			// Same picture with stride 6, so three padding bytes follow each row. The expected
			// output is identical to the unpadded case.
			InterleaveTransform( inputFrame, actualOutput, 3, 2, 6, 270 );
			CheckSequenceEqual( expectedOutput, actualOutput );

			inputFrame = new byte[] { 0x1, 0x2, 0x3, 0x0, 0x0, 0x0, 0x4, 0x5, 0x6, 0x0, 0x0, 0x0, 0xb, 0x16, 0x21, 0x0, 0x0, 0x0, 0x2c, 0x37, 0x42, 0x0, 0x0, 0x0 };
			expectedOutput = new byte[] { 0x21, 0x3, 0x42, 0x6, 0x16, 0x2, 0x37, 0x5, 0xb, 0x1, 0x2c, 0x4 };
			actualOutput = new byte[expectedOutput.Length];
			// reversePlanes swaps each output pair, so 21 precedes 3.
			InterleaveTransform( inputFrame, 0, actualOutput, 0, 3, 2, 6, 270, true );
			CheckSequenceEqual( expectedOutput, actualOutput );

			inputFrame = new byte[] { 0x1, 0x2, 0x3, 0x0, 0x0, 0x0, 0x4, 0x5, 0x6, 0x0, 0x0, 0x0, 0x1, 0x2, 0x3, 0x0, 0x0, 0x0, 0x4, 0x5, 0x6, 0x0, 0x0, 0x0, 0xb, 0x16, 0x21, 0x0, 0x0, 0x0, 0x2c, 0x37, 0x42, 0x0, 0x0, 0x0 };
			expectedOutput = new byte[] { 0x1, 0x2, 0x3, 0x0, 0x0, 0x0, 0x4, 0x5, 0x6, 0x0, 0x0, 0x0, 0x21, 0x3, 0x42, 0x6, 0x16, 0x2, 0x37, 0x5, 0xb, 0x1, 0x2c, 0x4 };
			actualOutput = new byte[expectedOutput.Length];
			actualOutput[0] = 0x1;
			actualOutput[1] = 0x2;
			actualOutput[2] = 0x3;
			actualOutput[3] = 0x0;
			actualOutput[4] = 0x0;
			actualOutput[5] = 0x0;
			actualOutput[6] = 0x4;
			actualOutput[7] = 0x5;
			actualOutput[8] = 0x6;
			actualOutput[9] = 0x0;
			actualOutput[10] = 0x0;
			actualOutput[11] = 0x0;
			// Input and output both start at 12. The output's first twelve bytes are prefilled to
			// match the expectation, and only the rotated pairs are written after them.
			InterleaveTransform( inputFrame, 12, actualOutput, 12, 3, 2, 6, 270, true );
			CheckSequenceEqual( expectedOutput, actualOutput );

			inputFrame = new byte[] { 0x1, 0x2, 0x3, 0x4, 0x5, 0x6, 0xb, 0x16, 0x21, 0x2c, 0x37, 0x42 };
			expectedOutput = new byte[] { 0x4, 0x2c, 0x1, 0xb, 0x5, 0x37, 0x2, 0x16, 0x6, 0x42, 0x3, 0x21 };
			actualOutput = new byte[expectedOutput.Length];
			// Rotation 90 without padding: the first column comes out bottom to top, starting with
			// 4 paired with 2c.
			InterleaveTransform( inputFrame, actualOutput, 3, 2, 3, 90 );
			CheckSequenceEqual( expectedOutput, actualOutput );

			inputFrame = new byte[] { 0x1, 0x2, 0x3, 0x0, 0x4, 0x5, 0x6, 0x0, 0xb, 0x16, 0x21, 0x0, 0x2c, 0x37, 0x42, 0x0 };
			expectedOutput = new byte[] { 0x4, 0x2c, 0x1, 0xb, 0x5, 0x37, 0x2, 0x16, 0x6, 0x42, 0x3, 0x21 };
			actualOutput = new byte[expectedOutput.Length];
			// The same rotation with one padding byte per row (stride 4) must give the same
			// output.
			InterleaveTransform( inputFrame, actualOutput, 3, 2, 4, 90 );
			CheckSequenceEqual( expectedOutput, actualOutput );

			inputFrame = new byte[] { 0x1, 0x2, 0x3, 0x0, 0x4, 0x5, 0x6, 0x0, 0xb, 0x16, 0x21, 0x0, 0x2c, 0x37, 0x42, 0x0 };
			expectedOutput = new byte[] { 0x2c, 0x4, 0xb, 0x1, 0x37, 0x5, 0x16, 0x2, 0x42, 0x6, 0x21, 0x3 };
			actualOutput = new byte[expectedOutput.Length];
			InterleaveTransform( inputFrame, 0, actualOutput, 0, 3, 2, 4, 90, true );

			inputFrame = new byte[] { 0x1, 0x2, 0x3, 0x4, 0x5, 0x6, 0xb, 0x16, 0x21, 0x2c, 0x37, 0x42 };
			expectedOutput = new byte[] { 0x6, 0x42, 0x5, 0x37, 0x4, 0x2c, 0x3, 0x21, 0x2, 0x16, 0x1, 0xb };
			actualOutput = new byte[expectedOutput.Length];
			// Rotation 180 with stride 0 reverses the pixel order, starting with the last pair, 6
			// and 42.
			InterleaveTransform( inputFrame, actualOutput, 3, 2, 0, 180 );
			CheckSequenceEqual( expectedOutput, actualOutput );

			inputFrame = new byte[] { 0x1, 0x2, 0x3, 0x4, 0x5, 0x6, 0xb, 0x16, 0x21, 0x2c, 0x37, 0x42 };
			expectedOutput = new byte[] { 0x42, 0x6, 0x37, 0x5, 0x2c, 0x4, 0x21, 0x3, 0x16, 0x2, 0xb, 0x1 };
			actualOutput = new byte[expectedOutput.Length];
			// Rotation 180 with swapped planes puts the second plane's byte first in every pair.
			InterleaveTransform( inputFrame, 0, actualOutput, 0, 3, 2, 0, 180, true );
			CheckSequenceEqual( expectedOutput, actualOutput );
		}

		/// <summary>
		/// Splits ten alternating bytes into evens then odds with the default overload.
		/// </summary>
		private static void DeinterleaveTest()
		{
			byte[] inputFrame = new byte[] { 0x0, 0x1, 0x2, 0x3, 0x4, 0x5, 0x6, 0x7, 0x8, 0x9 };	
			byte[] expectedOutput = new byte[] { 0x0, 0x2, 0x4, 0x6, 0x8, 0x1, 0x3, 0x5, 0x7, 0x9 };
			byte[] actualOutput = new byte[inputFrame.Length];

			Deinterleave( inputFrame, actualOutput );

			VALMEBEX.Binary.CheckSequenceEqual( expectedOutput, actualOutput );
		}

		/// <summary>
		/// With reversePlanes, the odd-position bytes fill the first half of the output.
		/// </summary>
		private static void DeinterleaveReverseTest()
		{
			byte[] inputFrame = new byte[] { 0x0, 0x1, 0x2, 0x3, 0x4, 0x5, 0x6, 0x7, 0x8, 0x9 };
			byte[] expectedOutput = new byte[] { 0x1, 0x3, 0x5, 0x7, 0x9, 0x0, 0x2, 0x4, 0x6, 0x8 };
			byte[] actualOutput = new byte[inputFrame.Length];

			Deinterleave( inputFrame, 0, actualOutput, 0, inputFrame.Length, true );

			VALMEBEX.Binary.CheckSequenceEqual( expectedOutput, actualOutput );
		}

		/// <summary>
		/// Checks DeinterleaveTransform for rotations 270, 90 and 180 on frames of duplicated byte
		/// pairs.
		/// </summary>
		private static void DeinterleaveTransformTest()
		{
			byte[] inputFrame = new byte[] { 0x1, 0x1, 0x2, 0x2, 0x3, 0x3, 0x4, 0x4, 0x5, 0x5, 0x6, 0x6 };
			byte[] expectedOutput = new byte[] { 0x3, 0x6, 0x2, 0x5, 0x1, 0x4, 0x3, 0x6, 0x2, 0x5, 0x1, 0x4 };
			byte[] actualOutput = new byte[expectedOutput.Length];
			// Width 3, height 2, stride 3, rotation 270 gives plane 3, 6, 2, 5, 1, 4, repeated for
			// the second plane.
			DeinterleaveTransform( inputFrame, actualOutput, 3, 2, 3, 270 );
			CheckSequenceEqual( expectedOutput, actualOutput );

			inputFrame = new byte[] { 0x0, 0x0, 0x0, 0x0, 0x0, 0x1, 0x1, 0x2, 0x2, 0x3, 0x3, 0x4, 0x4, 0x5, 0x5, 0x6, 0x6 };
			expectedOutput = new byte[] { 0x0, 0x0, 0x0, 0x0, 0x3, 0x6, 0x2, 0x5, 0x1, 0x4, 0x3, 0x6, 0x2, 0x5, 0x1, 0x4 };
			actualOutput = new byte[expectedOutput.Length];
			// inputStart 5 and outputStart 4 shift both buffers. The first four output bytes stay
			// zero.
			DeinterleaveTransform( inputFrame, 5, actualOutput, 4, 3, 2, 3, 270, false );
			CheckSequenceEqual( expectedOutput, actualOutput );

			inputFrame = new byte[] { 0x1, 0x1, 0x2, 0x2, 0x3, 0x3, 0x4, 0x4, 0x5, 0x5, 0x6, 0x6, 0x7, 0x7, 0x8, 0x8, 0x9, 0x9 };
			expectedOutput = new byte[] { 0x7, 0x4, 0x1, 0x8, 0x5, 0x2, 0x9, 0x6, 0x3, 0x7, 0x4, 0x1, 0x8, 0x5, 0x2, 0x9, 0x6, 0x3 };
			actualOutput = new byte[expectedOutput.Length];
			// A 3x3 rotation 90 takes each column bottom to top, so each plane begins 7, 4, 1.
			DeinterleaveTransform( inputFrame, actualOutput, 3, 3, 3, 90 );
			CheckSequenceEqual( expectedOutput, actualOutput );

			inputFrame = new byte[] { 0x1, 0x2, 0x2, 0x2, 0x3, 0x3, 0x4, 0x4, 0x5, 0x5, 0x6, 0x6, 0x7, 0x7, 0x8, 0x8, 0x9, 0x9 };
			expectedOutput = new byte[] { 0x9, 0x8, 0x7, 0x6, 0x5, 0x4, 0x3, 0x2, 0x2, 0x9, 0x8, 0x7, 0x6, 0x5, 0x4, 0x3, 0x2, 0x1 };
			actualOutput = new byte[expectedOutput.Length];
			// Rotation 180 with reversePlanes: the first byte of each pair fills the second half.
			// The unequal first pair (1, 2) shows this, ending the second half with 1 and the
			// first half with 2.
			DeinterleaveTransform( inputFrame, 0, actualOutput, 0, 3, 3, 3, 180, true );
			CheckSequenceEqual( expectedOutput, actualOutput );
		}

		/// <summary>
		/// Checks Transform with one and two bytes per pixel, with and without padding, at every
		/// rotation and for the copy fallback.
		/// </summary>
		private static void TransformTest()
		{
			byte[] inputFrame = new byte[] { 0x1, 0x2, 0x3, 0x4, 0x5, 0x6 };
			byte[] expectedOutput = new byte[] { 0x3, 0x6, 0x2, 0x5, 0x1, 0x4 };
			byte[] actualOutput = new byte[inputFrame.Length];
			// A 3x2 single-byte plane rotated 270 reads columns right to left, top to bottom: 3,
			// 6, 2, 5, 1, 4.
			Transform( inputFrame, actualOutput, 3, 2, 3, 270 );
			CheckSequenceEqual( expectedOutput, actualOutput );

			inputFrame = new byte[] { 0x1, 0x2, 0x3, 0x4, 0x5, 0x6 };
			expectedOutput = new byte[] { 0x4, 0x1, 0x5, 0x2, 0x6, 0x3 };
			actualOutput = new byte[expectedOutput.Length];
			Transform( inputFrame, actualOutput, 3, 2, 3, 90 );
			CheckSequenceEqual( expectedOutput, actualOutput );

			inputFrame = new byte[] { 0x1, 0x2, 0x3, 0x4, 0x5, 0x6 };
			expectedOutput = new byte[] { 0x6, 0x5, 0x4, 0x3, 0x2, 0x1 };
			actualOutput = new byte[expectedOutput.Length];
			Transform( inputFrame, actualOutput, 3, 2, 3, 180 );
			CheckSequenceEqual( expectedOutput, actualOutput );

			inputFrame = new byte[] { 0x1, 0x2, 0x3, 0x4, 0x5, 0x6 };
			expectedOutput = new byte[] { 0x2, 0x4, 0x6, 0x1, 0x3, 0x5 };
			actualOutput = new byte[expectedOutput.Length];
			// A 2x3 plane rotated 270 has lineStarts 0, 2, 4, 6, so the output is 2, 4, 6 then 1,
			// 3, 5.
			Transform( inputFrame, actualOutput, 2, 3, 2, 270 );
			CheckSequenceEqual( expectedOutput, actualOutput );

			inputFrame = new byte[] { 0x1, 0x2, 0x3, 0x4, 0x5, 0x6, 0x7, 0x8, 0x0, 0x0, 0x9, 0xa, 0xb, 0xc, 0xd, 0xe, 0xf, 0x10, 0x0, 0x0, 0x11, 0x12, 0x13, 0x14, 0x15, 0x16, 0x17, 0x18, 0x0, 0x0, 0x19, 0x1a, 0x1b, 0x1c, 0x1d, 0x1e, 0x1f, 0x20, 0x0, 0x0, 0x21, 0x22, 0x23, 0x24, 0x25, 0x26, 0x27, 0x28, 0x0, 0x0 };
			expectedOutput = new byte[] { 0x8, 0x10, 0x18, 0x20, 0x28, 0x7, 0xf, 0x17, 0x1f, 0x27, 0x6, 0xe, 0x16, 0x1e, 0x26, 0x5, 0xd, 0x15, 0x1d, 0x25, 0x4, 0xc, 0x14, 0x1c, 0x24, 0x3, 0xb, 0x13, 0x1b, 0x23, 0x2, 0xa, 0x12, 0x1a, 0x22, 0x1, 0x9, 0x11, 0x19, 0x21 };
			actualOutput = new byte[expectedOutput.Length];
			// Width 8, height 5, stride 10: the two padding bytes per row must be skipped, so each
			// output column is five pixels drawn from rows ten bytes apart.
			Transform( inputFrame, actualOutput, 8, 5, 10, 270 );
			CheckSequenceEqual( expectedOutput, actualOutput );

			inputFrame = new byte[] { 0x1, 0x2, 0x3, 0x4, 0x5, 0x6, 0x7, 0x8, 0x0, 0x0, 0x9, 0xa, 0xb, 0xc, 0xd, 0xe, 0xf, 0x10, 0x0, 0x0, 0x11, 0x12, 0x13, 0x14, 0x15, 0x16, 0x17, 0x18, 0x0, 0x0, 0x19, 0x1a, 0x1b, 0x1c, 0x1d, 0x1e, 0x1f, 0x20, 0x0, 0x0, 0x21, 0x22, 0x23, 0x24, 0x25, 0x26, 0x27, 0x28, 0x0, 0x0 };
			expectedOutput = new byte[] { 0x21, 0x19, 0x11, 0x9, 0x1, 0x22, 0x1a, 0x12, 0xa, 0x2, 0x23, 0x1b, 0x13, 0xb, 0x3, 0x24, 0x1c, 0x14, 0xc, 0x4, 0x25, 0x1d, 0x15, 0xd, 0x5, 0x26, 0x1e, 0x16, 0xe, 0x6, 0x27, 0x1f, 0x17, 0xf, 0x7, 0x28, 0x20, 0x18, 0x10, 0x8 };
			actualOutput = new byte[expectedOutput.Length];
			Transform( inputFrame, actualOutput, 8, 5, 10, 90 );
			CheckSequenceEqual( expectedOutput, actualOutput );

			inputFrame = new byte[] { 0x1, 0x2, 0x3, 0x4, 0x5, 0x6, 0x7, 0x8, 0x0, 0x0, 0x9, 0xa, 0xb, 0xc, 0xd, 0xe, 0xf, 0x10, 0x0, 0x0, 0x11, 0x12, 0x13, 0x14, 0x15, 0x16, 0x17, 0x18, 0x0, 0x0, 0x19, 0x1a, 0x1b, 0x1c, 0x1d, 0x1e, 0x1f, 0x20, 0x0, 0x0, 0x21, 0x22, 0x23, 0x24, 0x25, 0x26, 0x27, 0x28, 0x0, 0x0 };
			expectedOutput = new byte[] { 0x0, 0x0, 0x0, 0x0, 0x0, 0x21, 0x19, 0x11, 0x9, 0x1, 0x22, 0x1a, 0x12, 0xa, 0x2, 0x23, 0x1b, 0x13, 0xb, 0x3, 0x24, 0x1c, 0x14, 0xc, 0x4, 0x25, 0x1d, 0x15, 0xd, 0x5, 0x26, 0x1e, 0x16, 0xe, 0x6, 0x27, 0x1f, 0x17, 0xf, 0x7, 0x28, 0x20, 0x18, 0x10, 0x8 };
			actualOutput = new byte[expectedOutput.Length];
			// outputStart 5 leaves the first five output bytes zero, and the rotated plane follows
			// them.
			Transform( inputFrame, 0, actualOutput, 5, 8, 5, 10, 90 );
			CheckSequenceEqual( expectedOutput, actualOutput );

			inputFrame = new byte[] { 0x1, 0xb, 0x2, 0x16, 0x3, 0x21, 0x4, 0x2c, 0x5, 0x37, 0x6, 0x42, 0x7, 0x4d, 0x8, 0x58, 0x9, 0x63 };
			expectedOutput = new byte[] { 0x3, 0x21, 0x6, 0x42, 0x9, 0x63, 0x2, 0x16, 0x5, 0x37, 0x8, 0x58, 0x1, 0xb, 0x4, 0x2c, 0x7, 0x4d };
			actualOutput = new byte[expectedOutput.Length];
			// chunkLength 2 keeps each two-byte pixel intact. Rotation 270 emits (3, 21), (6, 42),
			// (9, 63) first.
			Transform( inputFrame, 0, actualOutput, 0, 3, 3, 0, 270, 2 );
			CheckSequenceEqual( expectedOutput, actualOutput );

			inputFrame = new byte[] { 0x1, 0xb, 0x2, 0x16, 0x3, 0x21, 0x0, 0x0, 0x4, 0x2c, 0x5, 0x37, 0x6, 0x42, 0x0, 0x0, 0x7, 0x4d, 0x8, 0x58, 0x9, 0x63, 0x0, 0x0 };
			expectedOutput = new byte[] { 0x3, 0x21, 0x6, 0x42, 0x9, 0x63, 0x2, 0x16, 0x5, 0x37, 0x8, 0x58, 0x1, 0xb, 0x4, 0x2c, 0x7, 0x4d };
			actualOutput = new byte[expectedOutput.Length];
			// Stride 4 adds two padding bytes per row, and the expected output matches the
			// unpadded case.
			Transform( inputFrame, 0, actualOutput, 0, 3, 3, 4, 270, 2 );
			CheckSequenceEqual( expectedOutput, actualOutput );

			inputFrame = new byte[] { 0x1, 0xb, 0x2, 0x16, 0x3, 0x21, 0x0, 0x0, 0x4, 0x2c, 0x5, 0x37, 0x6, 0x42, 0x0, 0x0, 0x7, 0x4d, 0x8, 0x58, 0x9, 0x63, 0x0, 0x0 };
			expectedOutput = new byte[] { 0x7, 0x4d, 0x4, 0x2c, 0x1, 0xb, 0x8, 0x58, 0x5, 0x37, 0x2, 0x16, 0x9, 0x63, 0x6, 0x42, 0x3, 0x21 };
			actualOutput = new byte[expectedOutput.Length];
			Transform( inputFrame, 0, actualOutput, 0, 3, 3, 4, 90, 2 );
			CheckSequenceEqual( expectedOutput, actualOutput );

			inputFrame = new byte[] { 0x1, 0xb, 0x2, 0x16, 0x3, 0x21, 0x0, 0x0, 0x4, 0x2c, 0x5, 0x37, 0x6, 0x42, 0x0, 0x0, 0x7, 0x4d, 0x8, 0x58, 0x9, 0x63, 0x0, 0x0 };
			expectedOutput = new byte[] { 0x9, 0x63, 0x8, 0x58, 0x7, 0x4d, 0x6, 0x42, 0x5, 0x37, 0x4, 0x2c, 0x3, 0x21, 0x2, 0x16, 0x1, 0xb };
			actualOutput = new byte[expectedOutput.Length];
			// Rotation 180 with padding exercises the row-skip branch, yielding pixels 9 down to 1
			// with their byte order kept.
			Transform( inputFrame, 0, actualOutput, 0, 3, 3, 4, 180, 2 );
			CheckSequenceEqual( expectedOutput, actualOutput );

			inputFrame = new byte[] { 0x1, 0xb, 0x2, 0x16, 0x3, 0x21, 0x0, 0x0, 0x4, 0x2c, 0x5, 0x37, 0x6, 0x42, 0x0, 0x0, 0x7, 0x4d, 0x8, 0x58, 0x9, 0x63, 0x0, 0x0 };
			expectedOutput = new byte[] { 0x0, 0x0, 0x0, 0x0, 0x0, 0x0, 0x1, 0xb, 0x2, 0x16, 0x3, 0x21, 0x4, 0x2c, 0x5, 0x37, 0x6, 0x42, 0x7, 0x4d, 0x8, 0x58, 0x9, 0x63 };
			actualOutput = new byte[expectedOutput.Length];
			// Rotation 0 takes the copy path. Padded rows are packed after six untouched bytes at
			// the front.
			Transform( inputFrame, 0, actualOutput, 6, 3, 3, 4, 0, 2 );
			CheckSequenceEqual( expectedOutput, actualOutput );

			inputFrame = new byte[] { 0x1, 0xb, 0x2, 0x16, 0x3, 0x21, 0x4, 0x2c, 0x5, 0x37, 0x6, 0x42, 0x7, 0x4d, 0x8, 0x58, 0x9, 0x63 };
			expectedOutput = new byte[] { 0x1, 0xb, 0x2, 0x16, 0x3, 0x21, 0x4, 0x2c, 0x5, 0x37, 0x6, 0x42, 0x7, 0x4d, 0x8, 0x58, 0x9, 0x63 };
			actualOutput = new byte[expectedOutput.Length];
			// Width equals stride here, so the copy path takes the single-copy branch and the
			// output equals the input.
			Transform( inputFrame, actualOutput, 6, 3, 6, 0 );
			CheckSequenceEqual( expectedOutput, actualOutput );
		}

		/// <summary>
		/// Throws through Check on a length mismatch or on the first differing byte, and returns
		/// normally only when both arrays match.
		/// </summary>
		private static void CheckSequenceEqual( byte[] test, byte[] actual )
		{
			// Because Check throws, a length mismatch never reaches the loop, so the loop always
			// indexes arrays of equal length.
			if ( test.Length != actual.Length )
			{
				Check( false );
			}

			for ( int i = 0; i < test.Length; i++ )
			{
				if ( test[i] != actual[i] )
				{
					Check( false );
				}
			}
		}

		/// <summary>
		/// Uses a fixed default message when no message is supplied.
		/// </summary>
		private static void Check( bool condition )
		{
			Check( condition, "Condition failed." );
		}

		/// <summary>
		/// Throws a plain Exception with message when condition is false and does nothing
		/// otherwise.
		/// </summary>
		private static void Check( bool condition, String message )
		{
			if ( !condition )
			{
				throw new Exception( message );
			}
		}
	}
}
