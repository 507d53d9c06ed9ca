using System;
using System.Threading.Tasks;

namespace VALMEBEX.IceLink
{
	/// <summary>
	/// Within the framework, you can use a Future as a Task, and vice-versa.
	/// </summary>
	public static class FutureExtensions
	{
		/// <summary>
		/// Converts the future to a task.
		/// </summary>
		/// <remarks>
		/// By default, the TaskCreationOptions are None.
		/// </remarks>
		/// <param name="future">The future.</param>
		/// <returns></returns>
		public static Task<T> AsTask<T>(this Future<T> future) where T : class
		{
			var tcs = new TaskCompletionSource<T>();

			// The task finishes only when the future settles; if the future never resolves or
			// rejects, the task stays pending.
			future.Then(result =>
			{
				tcs.SetResult(result);
			},
			ex =>
			{
				tcs.SetException(ex);
			});

			return tcs.Task;
		}

		/// <summary>
		/// Converts the future to a task.
		/// </summary>
		/// <param name="future">The future.</param>
		/// <param name="creationOptions">The creation options.</param>
		/// <returns></returns>
		public static Task<T> AsTask<T>(this Future<T> future, TaskCreationOptions creationOptions) where T : class
		{
			// These options control how continuations on the returned task run, for example
			// TaskCreationOptions.RunContinuationsAsynchronously.
			var tcs = new TaskCompletionSource<T>(creationOptions);

			future.Then(result =>
			{
				tcs.SetResult(result);
			},
			ex =>
			{
				tcs.SetException(ex);
			});

			return tcs.Task;
		}

		/// <summary>
		/// Converts the task to a promise.
		/// </summary>
		/// <param name="task">The task.</param>
		/// <returns></returns>
		public static Promise<T> AsPromise<T>(this Task<T> task) where T : class
		{
			Promise<T> p = new Promise<T>();
			task.ContinueWith(t =>
			{
				// A canceled task has no Exception, so it is checked for separately before
				// reading Result.
				if (!t.IsCanceled && t.Exception == null)
				{
					p.Resolve(t.Result);
				}
				else
				{
					// The promise is rejected with the task's AggregateException, not the inner
					// exception.
					p.Reject((Exception)t.Exception ?? new TaskCanceledException(t));
				}
			});
			return p;
		}

		/// <summary>
		/// Converts the task to a promise.
		/// </summary>
		/// <param name="task">The task.</param>
		/// <returns></returns>
		public static Promise<Unit<T>> AsPromisePrimitive<T>(this Task<T> task) where T : struct
		{
			Promise<Unit<T>> p = new Promise<Unit<T>>();
			task.ContinueWith(t =>
			{
				if (!t.IsCanceled && t.Exception == null)
				{
					// Value-type results are boxed in a Unit so they can pass through a promise
					// that needs a reference type.
					p.Resolve(new Unit<T>(t.Result));
				}
				else
				{
					p.Reject((Exception)t.Exception ?? new TaskCanceledException(t));
				}
			});
			return p;
		}

		/// <summary>
		/// Converts the task to a promise.
		/// </summary>
		/// <param name="task">The task.</param>
		/// <returns></returns>
		public static Promise<object> AsPromise(this Task task)
		{
			Promise<object> p = new Promise<object>();
			task.ContinueWith(t =>
			{
				if (!t.IsCanceled && t.Exception == null)
				{
					// A plain Task has no result, so the promise resolves with null.
					p.Resolve(null);
				}
				else
				{
					p.Reject((Exception)t.Exception ?? new TaskCanceledException(t));
				}
			});
			return p;
		}
	}
}
