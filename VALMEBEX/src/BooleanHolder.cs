/*
 * Wraps one bool in a mutable object that callers can share.
 */
namespace VALMEBEX
{
	public class BooleanHolder
	{
		public bool Value
		{
			get;
			set;
		}

		public BooleanHolder()
		{
		}

		public BooleanHolder(bool value)
		{
			Value = value;
		}
	}
}
