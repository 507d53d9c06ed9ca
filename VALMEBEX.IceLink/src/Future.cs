using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// The states of a future.
    /// </summary>
    public enum FutureState
    {
        Pending = 1,
        Resolved = 2,
        Rejected = 3,
    }

    /// <summary>
    /// The result of an operation that may still be running: it ends resolved with a value or
    /// rejected with an exception, once, and then calls the callbacks given to Then.
    /// </summary>
    public abstract class Future<T>
    {
        private readonly object _Lock = new object();
        private readonly List<Action1<T>> _OnResolve = new List<Action1<T>>();
        private readonly List<Action1<Exception>> _OnReject = new List<Action1<Exception>>();
        private T _Result;
        private Exception _Exception;

        /// <summary>
        /// The state.
        /// </summary>
        public FutureState State { get; private set; }

        /// <summary>
        /// Creates a pending future.
        /// </summary>
        protected Future()
        {
            State = FutureState.Pending;
        }

        /// <summary>
        /// Calls <paramref name="resolve" /> with the value or <paramref name="reject" /> with the
        /// exception when the future ends (at once if it has ended already).
        /// </summary>
        public Future<T> Then(Action1<T> resolve, Action1<Exception> reject)
        {
            lock (_Lock)
            {
                if (State == FutureState.Pending)
                {
                    if (resolve != null) _OnResolve.Add(resolve);
                    if (reject != null) _OnReject.Add(reject);
                    return this;
                }
            }
            if (State == FutureState.Resolved)
            {
                if (resolve != null) resolve(_Result);
            }
            else if (reject != null)
            {
                reject(_Exception);
            }
            return this;
        }

        /// <summary>
        /// Ends the future; false if it had ended already.
        /// </summary>
        protected bool Settle(FutureState state, T result, Exception exception)
        {
            Action1<T>[] onResolve;
            Action1<Exception>[] onReject;
            lock (_Lock)
            {
                if (State != FutureState.Pending)
                {
                    return false;
                }
                _Result = result;
                _Exception = exception;
                State = state;
                onResolve = _OnResolve.ToArray();
                onReject = _OnReject.ToArray();
                _OnResolve.Clear();
                _OnReject.Clear();
            }
            if (state == FutureState.Resolved)
            {
                foreach (Action1<T> callback in onResolve) callback(result);
            }
            else
            {
                foreach (Action1<Exception> callback in onReject) callback(exception);
            }
            return true;
        }
    }

    /// <summary>
    /// The side of a future that ends it.
    /// </summary>
    public class Promise<T> : Future<T>
    {
        /// <summary>
        /// Resolves the future with <paramref name="result" />; false if it had ended already.
        /// </summary>
        public bool Resolve(T result)
        {
            return Settle(FutureState.Resolved, result, null);
        }

        /// <summary>
        /// Rejects the future with <paramref name="exception" />; false if it had ended already.
        /// </summary>
        public bool Reject(Exception exception)
        {
            return Settle(FutureState.Rejected, default(T), exception);
        }
    }
}
