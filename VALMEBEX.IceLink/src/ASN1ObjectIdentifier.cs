/*
 * Converts an object identifier between its numeric components and its packed contents.
 * GetContents checks the first two components, merges them into one byte and writes each later
 * component through Encode128Long. ParseContents splits the first byte back into two components
 * and decodes the rest with Length128 and Decode128Long.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.IceLink
{
	internal class ASN1ObjectIdentifier
		: ASN1Any
	{
		public ASN1ObjectIdentifier()
			: base()
		{
		}

		public ASN1ObjectIdentifier(long[] values)
			: this()
		{
			Values = values;
		}

		public long[] Values
		{
			get;
			set;
		}

		public static bool AreEqual(long[] values1, long[] values2)
		{
			// If exactly one array is null the result is false, and if both are null it is true.
			// Otherwise the lengths must match and then each component must match.
			if ((values1 == null) != (values2 == null))
			{
				return false;
			}
			if (values1 == null)
			{
				return true;
			}
			if (values1.Length != values2.Length)
			{
				return false;
			}
			for (var i = 0; i < values1.Length; i++)
			{
				if (values1[i] != values2[i])
				{
					return false;
				}
			}
			return true;
		}

		public override void GetProperties(out int tag, out int klass, out bool isConstructed, out bool isIndefinite)
		{
			tag = ASN1UniversalTag.ObjectIdentifier;
			klass = 0; //Universal
			isConstructed = false;
			isIndefinite = false;
		}

		public override byte[] GetContents()
		{
			if (Values.Length < 2)
			{
				Log.Error("Object identifiers must have at least two values.");
				return null;
			}

			var v0 = Values[0];
			if (v0 < 0 || v0 > 2)
			{
				Log.Error("The first value in an object identifier is limited to values 0, 1, and 2.");
				return null;
			}

			var v1 = Values[1];
			if (v0 == 0 || v0 == 1)
			{
				if (v1 < 0 || v1 > 39)
				{
					Log.Error("The second value in an object identifier is limited to the range 0 to 39 when the first value is 0 or 1.");
					return null;
				}
			}

			var bytes = new ByteCollection();
			// For 1.2.840, 40*1+2 gives a first byte of 42, and 840 follows in the form
			// Encode128Long writes.
			bytes.Add((byte)(40 * v0 + v1));
			for (var i = 2; i < Values.Length; i++)
			{
				bytes.AddRange(ASN1Any.Encode128Long(Values[i]));
			}
			return bytes.ToArray();
		}

		public static new ASN1ObjectIdentifier ParseContents(byte[] contents)
		{
			// Contents must hold at least one byte. A first byte of 42 falls in 40..79, so v0 is 1
			// and v1 is 2; a first byte of 80 or more gives v0 2 and puts the remainder in v1.
			var b0 = contents[0];
			var v0 = 0;
			if (b0 >= 40 && b0 < 80)
			{
				v0 = 1;
			}
			else if (b0 >= 80)
			{
				v0 = 2;
			}
			var v1 = b0 - (40 * v0);
			var index = 1;
			var len = 2;
			// The first pass only counts components to size the array. A zero length from
			// Length128 rejects the whole identifier with null.
			while (index < contents.Length)
			{
				var n = ASN1Any.Length128(contents, index);
				if (n == 0)
				{
					return null;
				}

				len++;
				index += n;
			}

			var v = new long[len];
			v[0] = v0;
			v[1] = v1;
			index = 1;
			for (var i = 2; i < len; i++)
			{
				var n = ASN1Any.Length128(contents, index);
				v[i] = ASN1Any.Decode128Long(contents, index, n);
				index += n;
			}

			return new ASN1ObjectIdentifier(v);
		}
	}
}
