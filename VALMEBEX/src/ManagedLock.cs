/*
 * Enters and exits a private monitor; Unlock must follow Lock on the same thread.
 */
using System.Threading;

namespace VALMEBEX
{
	public class ManagedLock
	{
		private object _Lock = new object();

		public void Lock()
		{
			Monitor.Enter(_Lock);
		}

		public void Unlock()
		{
			Monitor.Exit(_Lock);
		}
	}
}
