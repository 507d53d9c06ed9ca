/*
 * Two payload kinds for reliable data, String and Binary, valued 1 and 2.
 */
using System;

namespace VALMEBEX.IceLink.WebRTC
{
	public enum ReliableDataType
	{
		String = 0x01,
		Binary = 0x02
	}
}
