/*
 * Holds an ordered list of elements. GetContents concatenates each non-null element's full
 * encoding in Values order. ParseContents walks the contents with ASN1Any.ParseBytes, advancing by
 * each element's reported size until the end.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VALMEBEX.IceLink
{
	internal class ASN1Sequence
		: ASN1Array
	{
		public ASN1Sequence()
			: this(new ASN1Any[] { })
		{
		}

		public ASN1Sequence(params ASN1Any[] values)
			: base()
		{
			Values = values;
		}

		public override void GetProperties(out int tag, out int klass, out bool isConstructed, out bool isIndefinite)
		{
			tag = ASN1UniversalTag.Sequence;
			klass = 0; //Universal
			isConstructed = true;
			isIndefinite = false;
		}

		public override byte[] GetContents()
		{
			var bytes = new ByteCollection();

			foreach (var value in Values)
			{
				if (value != null)
				{
					bytes.AddRange(value.GetBytes());
				}
			}

			return bytes.ToArray();
		}

		public static new ASN1Sequence ParseContents(byte[] contents)
		{
			var i = 0;
			var values = new List<ASN1Any>();
			while (i < contents.Length)
			{
				var size = 0;
				var value = ASN1Any.ParseBytes(contents, i, out size);
				// A single unparsable element makes the whole sequence null rather than a partial
				// list.
				if (value == null)
				{
					return null;
				}
				values.Add(value);
				i += size;
			}
			return new ASN1Sequence(values.ToArray());
		}
	}
}
