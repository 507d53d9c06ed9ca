/*
 * Holds a SET of mixed elements. GetContents refuses an empty set, copies Values into a list,
 * sorts the copy by tag with SortValues and then concatenates each non-null element's encoding.
 * ParseContents reads elements in wire order, in the same way as ASN1Sequence.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VALMEBEX.IceLink
{
	internal class ASN1Set
		: ASN1Array
	{
		public ASN1Set()
			: base()
		{
		}

		public ASN1Set(ASN1Any[] values)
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
			// An empty set logs an error and returns null instead of contents.
			if (Values.Length == 0)
			{
				Log.Error("Set must contain at least one value.");
				return null;
			}

			// Sorting a copy leaves the caller's Values array in its original order.
			var sortedValues = new List<ASN1Any>();
			foreach (var value in Values)
			{
				sortedValues.Add(value);
			}
			Sort.QuickSort<ASN1Any>(sortedValues, SortValues);

			var bytes = new ByteCollection();
			foreach (var value in sortedValues)
			{
				if (value != null)
				{
					bytes.AddRange(value.GetBytes());
				}
			}

			return bytes.ToArray();
		}

		private static CompareResult SortValues(ASN1Any value1, ASN1Any value2)
		{
			// Nulls compare lower, so they sort first and are then skipped. Non-null values are
			// compared by tag number alone, so INTEGER (2) sorts before OCTET STRING (4), and two
			// elements with the same tag compare as Equal.
			if (value1 == null)
			{
				return CompareResult.Negative;
			}
			if (value2 == null)
			{
				return CompareResult.Positive;
			}

			var tag1 = GetTag(value1);
			var tag2 = GetTag(value2);

			if (tag1 < tag2)
			{
				return CompareResult.Negative;
			}
			else if (tag1 > tag2)
			{
				return CompareResult.Positive;
			}
			else
			{
				return CompareResult.Equal;
			}
		}

		private static int GetTag(ASN1Any value)
		{
			var tag = 0;
			var klass = 0;
			var isConstructed = false;
			var isIndefinite = false;
			value.GetProperties(out tag, out klass, out isConstructed, out isIndefinite);
			return tag;
		}

		public static new ASN1Set ParseContents(byte[] contents)
		{
			var i = 0;
			var values = new List<ASN1Any>();
			while (i < contents.Length)
			{
				var size = 0;
				var value = ASN1Any.ParseBytes(contents, i, out size);
				if (value == null)
				{
					return null;
				}
				values.Add(value);
				i += size;
			}
			return new ASN1Set(values.ToArray());
		}
	}
}
