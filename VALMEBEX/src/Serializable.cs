namespace VALMEBEX
{
	/// <summary>
	/// Base of the classes that are sent as JSON; IsDirty tells that a value changed since it was last serialized.
	/// </summary>
	public abstract class Serializable
	{
		public bool IsDirty
		{
			get;
			set;
		}
	}
}
