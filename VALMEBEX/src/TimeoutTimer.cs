using System.Threading;

namespace VALMEBEX
{
	/// <summary>
	/// Calls back once with its state when the time given to Start has passed, unless Stop comes first.
	/// </summary>
	public class TimeoutTimer
	{
		private SingleAction<object> _Callback;
		private object _State;
		private Timer _Timer;
		private object _Lock = new object();
		private bool _Pending;

		public TimeoutTimer(SingleAction<object> callback, object state)
		{
			_Callback = callback;
			_State = state;
		}

		public void Start(int timeout)
		{
			lock (_Lock)
			{
				if (_Timer != null)
				{
					_Timer.Dispose();
				}
				_Pending = true;
				_Timer = new Timer(Fire, null, timeout < 0 ? 0 : timeout, Timeout.Infinite);
			}
		}

		/// <summary>
		/// Returns true where the timer was stopped before it fired.
		/// </summary>
		public bool Stop()
		{
			lock (_Lock)
			{
				if (_Timer != null)
				{
					_Timer.Dispose();
					_Timer = null;
				}
				bool stopped = _Pending;
				_Pending = false;
				return stopped;
			}
		}

		private void Fire(object unused)
		{
			lock (_Lock)
			{
				if (!_Pending)
				{
					return;
				}
				_Pending = false;
				if (_Timer != null)
				{
					_Timer.Dispose();
					_Timer = null;
				}
			}
			if (_Callback != null)
			{
				_Callback(_State);
			}
		}
	}
}
