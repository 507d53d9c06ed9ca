/*
 * Waits on and signals this instance's own monitor. Callers must already hold that monitor, as
 * Monitor requires, or these calls throw.
 */
using System.Threading;

namespace VALMEBEX
{
	public class ManagedCondition
	{
		public void Halt()
		{
			Monitor.Wait(this);
		}

		public void Halt(int millisecondsTimeout)
		{
			Monitor.Wait(this, millisecondsTimeout);
		}

		public void Pulse()
		{
			Monitor.Pulse(this);
		}

		public void PulseAll()
		{
			Monitor.PulseAll(this);
		}
	}
}
