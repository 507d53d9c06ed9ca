/*
 * Lets any element be written under another tag. The header takes its tag and class from this
 * wrapper, while the constructed and indefinite flags and the contents bytes come straight from
 * the wrapped value.
 */
namespace VALMEBEX.IceLink
{
	internal class ASN1Implicit<T>
		: ASN1Any
		where T : ASN1Any
	{
		public ASN1Implicit()
			: base()
		{
		}

		public ASN1Implicit(int tag, int klass, T value)
			: this()
		{
			Tag = tag;
			Klass = klass;
			Value = value;
		}

		/// <summary>
		/// Gives a value a context-specific tag in place of its own.
		/// </summary>
		public static ASN1Implicit<T> Wrap(int tag, T value)
		{
			return new ASN1Implicit<T>(tag, ASN1Class.ContextSpecific, value);
		}

		public int Tag
		{
			get;
			set;
		}

		public int Klass
		{
			get;
			set;
		}

		public T Value
		{
			get;
			set;
		}

		public override void GetProperties(out int tag, out int klass, out bool isConstructed, out bool isIndefinite)
		{
			// The inner call fills all four outputs first so its flags are kept; the next two
			// lines then replace only the tag and the class.
			Value.GetProperties(out tag, out klass, out isConstructed, out isIndefinite);
			tag = Tag;
			klass = Klass;
		}

		public override byte[] GetContents()
		{
			return Value.GetContents();
		}
	}
}
