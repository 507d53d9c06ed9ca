/*
 * Names a string-keyed Dictionary of byte values and adds no behavior.
 */
using System.Collections.Generic;

namespace VALMEBEX
{
	public class ByteMap : Dictionary<string, byte>
	{
		public ByteMap()
		{
		}
	}
}
