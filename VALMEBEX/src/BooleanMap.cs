/*
 * Names a string-keyed Dictionary of bool values and adds no behavior.
 */
using System.Collections.Generic;

namespace VALMEBEX
{
	public class BooleanMap : Dictionary<string, bool>
	{
		public BooleanMap()
		{
		}
	}
}
