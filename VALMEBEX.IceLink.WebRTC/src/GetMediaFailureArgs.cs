/*
 * Arguments for the failure callback, carrying an exception set only within this assembly.
 */
using System;

namespace VALMEBEX.IceLink.WebRTC
{
	public class GetMediaFailureArgs : BaseMediaArgs
	{
		public GetMediaFailureArgs()
		{
			// DO NOTHING.
		}

		public System.Exception Exception
		{
			get;
			internal set;
		}
	}
}
