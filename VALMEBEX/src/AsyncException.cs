using System;
using System.Threading;

namespace VALMEBEX
{
	/// <summary>
	/// An exception from a caller's event handler, thrown again on a thread of its own so that the
	/// code that raised the event goes on.
	/// </summary>
	public class AsyncException : Exception
	{
		public AsyncException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		/// <summary>
		/// Logs the exception, then throws it, wrapped with the name of its source, on a thread
		/// pool thread, where it reaches the application's unhandled exception handling.
		/// </summary>
		public static void AsyncThrow(Exception exception, string source)
		{
			string message = string.Format("Unhandled exception in {0}.", source);
			Log.Error(message, exception);
			ThreadPool.QueueUserWorkItem((state) =>
			{
				throw new AsyncException(message, exception);
			});
		}
	}
}
