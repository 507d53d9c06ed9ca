/*
 * Encodes a SET OF T in sorted order. GetContents encodes every element in full, sorts the
 * encodings with CompareByteArrays and concatenates them, so the output does not depend on the
 * order of Values.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VALMEBEX.IceLink
{
	internal class ASN1SetOf<T>
		: ASN1ArrayOf<T>
		where T : ASN1Any
	{
		public ASN1SetOf()
			: base()
		{
		}

		public ASN1SetOf(T[] values)
			: this()
		{
			Values = values;
		}

		public override void GetProperties(out int tag, out int klass, out bool isConstructed, out bool isIndefinite)
		{
			tag = ASN1UniversalTag.Set;
			klass = 0; //Universal
			isConstructed = true;
			isIndefinite = false;
		}

		public override byte[] GetContents()
		{
			var encodedValues = new List<byte[]>();
			foreach (var value in Values)
			{
				encodedValues.Add(value.GetBytes());
			}
			Sort.QuickSort<byte[]>(encodedValues, CompareByteArrays);

			var bytes = new ByteCollection();
			foreach (var encodedValue in encodedValues)
			{
				bytes.AddRange(encodedValue);
			}

			return bytes.ToArray();
		}

		private CompareResult CompareByteArrays(byte[] byteArray1, byte[] byteArray2)
		{
			if (byteArray1 == null)
			{
				return CompareResult.Negative;
			}
			if (byteArray2 == null)
			{
				return CompareResult.Positive;
			}

			// Bytes are compared one by one as unsigned values, and the first difference decides,
			// so 02 01 05 sorts before 04 01 AA.
			for (var i = 0; i < MathAssistant.Min(byteArray1.Length, byteArray2.Length); i++)
			{
				var byte1 = byteArray1[i];
				var byte2 = byteArray2[i];

				if (byte1 < byte2)
				{
					return CompareResult.Negative;
				}
				else if (byte1 > byte2)
				{
					return CompareResult.Positive;
				}
			}

			// When one array is a prefix of the other, the shorter comes first, so 30 00 sorts
			// before 30 00 01. Arrays with equal length and equal bytes give Equal.
			if (byteArray1.Length < byteArray2.Length)
			{
				return CompareResult.Negative;
			}
			else if (byteArray1.Length > byteArray2.Length)
			{
				return CompareResult.Positive;
			}
			else
			{
				return CompareResult.Equal;
			}
		}
	}
}
