/*
 * Wraps the framework's manual and auto reset events behind matching Reset, Set and timed WaitOne
 * calls. A manual event stays signaled for every waiter until Reset, while an auto event releases
 * one waiter and clears itself.
 */
using System.Threading;

namespace VALMEBEX
{
    /// <summary>
    /// Manual reset handle
    /// </summary>
    public class ManagedManualResetEvent
    {
        private ManualResetEvent _event;

        public ManagedManualResetEvent(bool initialState)
        {
            _event = new ManualResetEvent(initialState);
        }

        public void Reset()
        {
            _event.Reset();
        }

        public void Set()
        {
            _event.Set();
        }

        /// <summary>
        /// Returns true if signaled within the timeout, false if it expired; -1 waits without
        /// limit.
        /// </summary>
        public bool WaitOne(int milSecTimeout)
        {
            return _event.WaitOne(milSecTimeout);
        }
    }

    /// <summary>
    /// auto reset handle
    /// </summary>
    public class ManagedAutoResetEvent
    {
        private AutoResetEvent _event;

        public ManagedAutoResetEvent(bool initialState)
        {
            _event = new AutoResetEvent(initialState);
        }

        public void Reset()
        {
            _event.Reset();
        }

        public void Set()
        {
            _event.Set();
        }

        /// <summary>
        /// A successful wait consumes the signal, so the next waiter blocks until another Set.
        /// </summary>
        public bool WaitOne(int milSecTimeout)
        {
            return _event.WaitOne(milSecTimeout);
        }
    }
}
