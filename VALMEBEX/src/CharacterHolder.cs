/*
 * Wraps one char in a mutable object that callers can share.
 */
namespace VALMEBEX
{
	public class CharacterHolder
	{
		public char Value
		{
			get;
			set;
		}

		public CharacterHolder()
		{
		}

		public CharacterHolder(char value)
		{
			Value = value;
		}
	}
}
