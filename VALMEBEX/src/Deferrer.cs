using System.Collections.Generic;
using System.Threading;

namespace VALMEBEX
{
	/// <summary>
	/// Calls back once with its state after a delay, on a thread pool thread.
	/// </summary>
	public static class Deferrer
	{
		// Pending timers are held here so that none is collected before it fires.
		private static HashSet<Timer> _Timers = new HashSet<Timer>();

		public static void Defer(SingleAction<object> callback, int timeout, object state)
		{
			lock (_Timers)
			{
				Timer timer = null;
				timer = new Timer((unused) =>
				{
					lock (_Timers)
					{
						_Timers.Remove(timer);
					}
					timer.Dispose();
					callback(state);
				}, null, Timeout.Infinite, Timeout.Infinite);
				_Timers.Add(timer);
				timer.Change(timeout < 0 ? 0 : timeout, Timeout.Infinite);
			}
		}
	}
}
