using System;
using System.Runtime.CompilerServices;

// The WebSync client sets the exception through the internal field.
[assembly: InternalsVisibleTo("VALMEBEX.WebSync")]

namespace VALMEBEX
{
	/// <summary>
	/// Passed to OnUnhandledException handlers; a handler sets Handled to keep the exception from
	/// being thrown again asynchronously.
	/// </summary>
	public class UnhandledExceptionArgs
	{
		internal Exception _Exception;

		public Exception Exception
		{
			get { return _Exception; }
			set { _Exception = value; }
		}

		public bool Handled
		{
			get;
			set;
		}
	}
}
