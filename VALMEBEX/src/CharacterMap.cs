/*
 * Names a string-keyed Dictionary of char values and adds no behavior.
 */
using System.Collections.Generic;

namespace VALMEBEX
{
	public class CharacterMap : Dictionary<string, char>
	{
		public CharacterMap()
		{
		}
	}
}
