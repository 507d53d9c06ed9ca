namespace VALMEBEX
{
using System.Threading;

public partial class ManagedThread
{
	/// <summary>
	/// Runs <paramref name="action" /> on a thread-pool thread, so the caller does not wait for it.
	/// </summary>
	public static void Dispatch(EmptyAction action)
	{
		ThreadPool.QueueUserWorkItem(state => action());
	}
}
}
