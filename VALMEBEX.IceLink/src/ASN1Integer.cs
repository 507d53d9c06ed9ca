/*
 * Holds an INTEGER as two's-complement bytes, most significant first, as the sign test on bytes[0]
 * shows. Value never returns null and falls back to a single zero byte. LongValue converts to and
 * from long through LongToBytes and BytesToLong, and GetContents drops redundant leading sign
 * bytes before encoding.
 */
using System;

namespace VALMEBEX.IceLink
{
	internal class ASN1Integer
		: ASN1Any
	{
		private static byte[] DefaultValue = new byte[] { 0 };
		
		public ASN1Integer()
			: base()
		{
		}

		public ASN1Integer(byte[] value)
			: base()
		{
			Value = value;
		}

		public ASN1Integer(long value)
			: this()
		{
			LongValue = value;
		}

		private byte[] _Value;
		public byte[] Value
		{
			get
			{
				return (_Value ?? DefaultValue);
			}
			set
			{
				_Value = value ?? DefaultValue;
			}
		}

		public long LongValue
		{
			get
			{
				return BytesToLong(Value);
			}
			set
			{
				Value = LongToBytes(value);
			}
		}

		public static ASN1Integer FromLongValue(long longValue)
		{
			return new ASN1Integer() { LongValue = longValue };
		}

		public override void GetProperties(out int tag, out int klass, out bool isConstructed, out bool isIndefinite)
		{
			tag = ASN1UniversalTag.Integer;
			klass = 0; //Universal
			isConstructed = false;
			isIndefinite = false;
		}

		/// <summary>
		/// DER holds the shortest form: a leading 00 or FF that only repeats the sign of the next
		/// byte is dropped (a random serial such as 00 12 34 56 is otherwise refused by readers).
		/// </summary>
		public override byte[] GetContents()
		{
			var value = Value;
			int start = 0;
			// For example, in 00 12 34 56 the byte 00 and the high bit of 12 are both clear, so
			// start becomes 1 and 12 34 56 is written. 00 80 is kept whole because 80 has its high
			// bit set, and FF FF 80 shrinks to 80.
			while (start < value.Length - 1 && (value[start] == 0x00 || value[start] == 0xFF) && (value[start] & 0x80) == (value[start + 1] & 0x80))
			{
				start++;
			}
			return start == 0 ? value : BitAssistant.SubArray(value, start);
		}

		public static new ASN1Integer ParseContents(byte[] contents)
		{
			return new ASN1Integer(contents);
		}

		private static byte[] LongToBytes(long longValue)
		{
			int numBytes = 0;
			// Picks the smallest width that holds the value. 200 exceeds sbyte.MaxValue and gets 2
			// bytes, 40000 exceeds short.MaxValue and gets 4, and -1 gets 1.
			if (longValue > int.MaxValue || longValue < int.MinValue)
			{
				numBytes = 8; //64-bit.
			}
			else if (longValue > short.MaxValue || longValue < short.MinValue)
			{
				numBytes = 4; //32-bit.
			}
			else if (longValue > sbyte.MaxValue || longValue < sbyte.MinValue)
			{
				numBytes = 2; //16-bit.
			}
			else
			{
				numBytes = 1; //8-bit.
			}
			var bytes = BitAssistant.GetLongBytesNetwork(longValue);
			return ASN1Any.Trim(bytes, numBytes, numBytes);
		}

		private static long BytesToLong(byte[] bytes)
		{
			var signByte = (byte)0;
			// A set high bit in the first byte marks a negative number, so padding to 8 bytes uses
			// FF instead of 00 to keep the sign. bytes must hold at least one byte.
			if ((bytes[0] & 0x80) == 0x80) //Sign bit is set..
			{
				signByte = (byte)0xFF;
			}
			return BitAssistant.ToLongNetwork(ASN1Any.Pad(bytes, 8, signByte), 0);
		}
	}
}
