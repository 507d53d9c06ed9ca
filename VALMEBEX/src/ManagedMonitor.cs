using System;
using System.Threading;

namespace VALMEBEX
{
    /// <summary>
    /// Monitor class.
    /// Notice: this wrapper object is just used in order to aim to easy call.
    /// If you free a wrapper object, still need to lock this wrapped object. 
    /// Please refer to MSDN.
    /// </summary>
    public class ManagedMonitor
    {

        /// <summary>
        /// Releases the lock on an object and blocks the current thread until it reacquires the lock.
        /// </summary>
        /// <param name="obj">Monitor object</param>
        public static void Wait(Object obj)
        {
            // The caller must hold the lock on obj, or SynchronizationLockException is thrown. The
            // lock is released while waiting and held again on return.
            Monitor.Wait(obj);
        }

        /// <summary>
        /// Releases the lock on an object and blocks the current thread until it reacquires the lock.
        /// If the specified time-out interval elapses, the thread enters the ready queue.
        /// </summary>
        /// <param name="obj">Monitor object</param>
        /// <param name="millisecondsTimeout">the number of milliseconds to wait before the thread enters the ready queue.</param>
        public static void Wait(Object obj, Int32 millisecondsTimeout)
        {
            // Returns once the lock is reacquired, whether pulsed or timed out.
            Monitor.Wait(obj, millisecondsTimeout);
        }

        /// <summary>
        /// Notifies a thread in the waiting queue of a change in the locked object's state.
        /// </summary>
        /// <param name="obj">Monitor object</param>
        public static void Pulse(Object obj)
        {
            // The lock must be held here too. A pulse sent when no thread is waiting is lost.
            Monitor.Pulse(obj);
        }

        /// <summary>
        /// Notifies all waiting threads of a change in the object's state.
        /// </summary>
        /// <param name="obj">Monitor object</param>
        public static void PulseAll(Object obj)
        {
            Monitor.PulseAll(obj);
        }

    }
}
