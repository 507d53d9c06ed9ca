namespace VALMEBEX
{
	/// <summary>
	/// Circumvent lack of ref param support in properties
	/// </summary>
	public class LongHolder
	{
		/// <summary>
		/// A mutable box, so a long can be handed to code that updates it in place where a property
		/// cannot be passed by ref.
		/// </summary>
		public long Value { get; set; }
		
		public LongHolder()
		{
		}
		
		public LongHolder(long value)
		{
			Value = value;
		}
	}
}
