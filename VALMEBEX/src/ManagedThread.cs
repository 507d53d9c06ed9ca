namespace VALMEBEX
{
using System.Threading;

/// <summary>
/// Wrapper for .NET threads. Core thread management is handled here.
/// Maintains a threadLoop and threadState. Threads will not be started
/// until Start() is called.
/// Uses .NET Thread
/// </summary>
public partial class ManagedThread
{
	/// <summary>
	/// The SingleAction to execute. When this SingleAction returns the thread is considered dead.
	/// The argument is the ManagedThread.
	/// </summary>
	private SingleAction<ManagedThread> Loop;
	
	public object State { get; set; }
	
	//Instance of a .NET Thread. Created in the constructor when shortLived is false.
	//When null then Start will use a .NET ThreadPool thread.
	private Thread Thread = null;
	/// <summary>
	/// A pooled thread reports background because the pool's threads are background; setting the
	/// flag then has no effect.
	/// </summary>
	public bool IsBackground
	{
		get
		{
			// Thread is null for short-lived instances, so the pool's background status is
			// reported instead.
			return Thread == null ? true : Thread.IsBackground;
		}
		set
		{
			// Ignored when no dedicated thread exists, since pooled threads cannot be configured
			// here.
			if (Thread != null) Thread.IsBackground = value;
		}
	}
	
	/// <summary>
	/// Capable of generating long-lived threads
	/// </summary>
	/// <param name="loop">SingleAction to call</param>
	public ManagedThread(SingleAction<ManagedThread> loop)
		: this(loop, false)
	{ 
	}
	
	/// <summary>
	/// Generates threads in a way that suits the performance profile for short-lived threads
	/// Short-lived threads will not configure the IsBackground property.
	/// </summary>
	/// <param name="loop">SingleAction to call</param>
	/// <param name="shortLived">False to configure a .NET Thread. Use a long-lived thread (shortLived = false) for threads meant to run until termination.</param>
	public ManagedThread(SingleAction<ManagedThread> loop, bool shortLived)
	{
		//Configure whatever we need. Here we configure our loop.
		this.Loop = loop;
		//Only create thread if this is a long lived thread. Short-lived work uses the thread pool when starting.
		if (shortLived == false) this.Thread = new Thread(new ThreadStart(ThreadCallback));
	}
	
	//The callback provided to .NET to execute a loop.
	private void ThreadCallback() {
		//Call the configured loop
		Loop.Invoke(this);
	}
	
	//The callback used with a ThreadPool
	private void ThreadCallbackWithState(object unused) {
		//Call the configured loop
		Loop.Invoke(this);
	}
	
	/// <summary>
	/// Start the thread
	/// </summary>
	public void Start()
	{
		//If this is a long-lived thread, we need to start a .NET thread
		if (Thread != null) {
			// A dedicated thread can be started once only; a second call on the same instance
			// makes the framework throw.
			Thread.Start();
			// Returning here keeps long-lived work off the pool, so it never holds a pooled thread
			// for its whole run.
			return;
		}
		//Otherwise we use the ThreadPool
		ThreadPool.QueueUserWorkItem(new WaitCallback(ThreadCallbackWithState));
	}
	
	/// <summary>
	/// Intentionally empty hooks; callers may wrap each pass of their loop with them.
	/// </summary>
	public void LoopBegin()
	{
	}
	
	public void LoopEnd()
	{
	}
	
	public static void Sleep(int millisecondsTimeout)
	{
		Thread.Sleep(millisecondsTimeout);
	}
	
	/// <summary>
	/// Get a unique ID to best describe the current application thread for debugging.
	/// </summary>
	public static string CurrentThreadId()
	{
		// Managed thread IDs are unique only among live threads and may be reused once a thread
		// ends, so they suit debug logs, not keys.
		return Thread.CurrentThread.ManagedThreadId.ToString();
	}
}
}
