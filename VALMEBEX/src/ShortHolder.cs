namespace VALMEBEX
{
	/// <summary>
	/// Circumvent lack of ref param support in properties
	/// </summary>
	public class ShortHolder
	{
		/// <summary>
		/// A mutable box, so a short can be handed to code that updates it in place where a
		/// property cannot be passed by ref.
		/// </summary>
		public short Value { get; set; }
		
		public ShortHolder()
		{
		}
		
		public ShortHolder(short value)
		{
			Value = value;
		}
	}
}
