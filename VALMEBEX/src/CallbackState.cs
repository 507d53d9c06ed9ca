/*
 * Pairs a one-argument callback with the state object that Execute passes to it. If there is no
 * callback, Execute does nothing.
 */
namespace VALMEBEX
{
	public class CallbackState
	{
		public SingleAction<object> Callback
		{
			get;
			set;
		}

		public object State
		{
			get;
			set;
		}

		public void Execute()
		{
			if (Callback != null)
				Callback(State);
		}

		public CallbackState(SingleAction<object> callback, object state)
		{
			Callback = callback;
			State = state;
		}
	}
}
