/*
 * Carries state for one server address through Dns.Resolve; Index picks its slot among the
 * resolved addresses.
 */
using System;

namespace VALMEBEX.IceLink
{
	internal class LinkInitializeState
	{
		public LinkInitializeState()
		{
		}

		public SingleAction<Link> Complete
		{
			get;
			set;
		}

		public string Host
		{
			get;
			set;
		}

		public int Port
		{
			get;
			set;
		}

		public int Index
		{
			get;
			set;
		}
	}
}
