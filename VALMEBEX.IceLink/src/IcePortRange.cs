namespace VALMEBEX.IceLink
{
	/// <summary>
	/// Defines the range of UDP ports to be used.
	/// </summary>
	public class IcePortRange
	{
		/// <summary>
		/// Both bounds are set only by the constructor and are not checked, so a minimum above the
		/// maximum is kept as given.
		/// </summary>
		int _Minimum;
		/// <summary>
		/// The minimum port value the stack is allowed to use.
		/// </summary>
		public int Minimum
		{
			get
			{
				return _Minimum;
			}
		}

		int _Maximum;
		/// <summary>
		/// The maximum port value the stack is allowed to use.
		/// </summary>
		public int Maximum
		{
			get
			{
				return _Maximum;
			}
		}

		///<overloads>
		/// <summary>
		/// Constructs an IcePortRange.
		/// </summary>
		///</overloads>
		/// <summary>
		/// Constructs an IcePortRange with a minimum of 49152, and a maximum of 65535.
		/// </summary>
		public IcePortRange() : this(49152)
		{
		}

		/// <summary>
		/// Constructs an IcePortRange with a maximum of 65535.
		/// </summary>
		///<param name="minimum">Minimum port value the stack is allowed to use.</param>
		public IcePortRange(int minimum) : this(minimum, 65535)
		{
		}

		/// <summary>
		/// Constructs an IcePortRange.
		/// </summary>
		///<param name="minimum">Minimum port value the stack is allowed to use.</param>
		///<param name="maximum">Maximum port value the stack is allowed to use.</param>
		public IcePortRange(int minimum, int maximum)
		{
			// The defaults give 49152 to 65535.
			_Minimum = minimum;
			_Maximum = maximum;
		}
	}
}
