/*
 * Encodes a SEQUENCE OF T with the Sequence tag and the constructed flag. GetContents appends each
 * element's complete encoding in array order without sorting, and each element must be non-null
 * because GetBytes is called on it directly.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VALMEBEX.IceLink
{
	internal class ASN1SequenceOf<T>
		: ASN1ArrayOf<T>
		where T : ASN1Any
	{
		public ASN1SequenceOf()
			: base()
		{
		}

		public ASN1SequenceOf(T[] values)
			: this()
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
				bytes.AddRange(value.GetBytes());
			}

			return bytes.ToArray();
		}
	}
}
