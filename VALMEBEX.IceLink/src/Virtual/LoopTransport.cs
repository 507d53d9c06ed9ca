/*
 * Loops every sent buffer back to this transport's own OnReceive handlers on a background thread.
 * Send only queues the buffer, and CaptureLoop drains the queue in order, pausing briefly on the
 * condition between passes. Stop clears the active flag and pulses the condition to end the loop,
 * then waits in its dispatched action until the loop sets _Stopped.
 */
using System.Collections.Generic;

namespace VALMEBEX.IceLink.Virtual
{
	internal class LoopTransport : VALMEBEX.IceLink.Transport
	{
		#region Properties

		public override bool IsClosed 
		{
			get 
			{
				return false;
			}
		}

		public override event Action1<DataBuffer> OnReceive;

		#endregion

		#region Fields

		private ManagedCondition _Condition = new ManagedCondition();
		private LinkedList<DataBuffer> _SendBuffer = new LinkedList<DataBuffer>();
		private volatile bool _Active;
		private volatile bool _Stopped;
		private ManagedThread _Thread;

		#endregion

		#region Constructors
	
		public LoopTransport() 
		{
		}

		#endregion

		#region Methods

		public void Start()
		{
			if (!_Active) 
			{
				lock (_Condition)
				{
					if (!_Active)
					{
                        // The thread is created inside the dispatched action, so _Active becomes
                        // true only once that action runs.
                        ManagedThread.Dispatch(() => {
						    _Active = true;
						    _Stopped = false;
						    _Thread = new ManagedThread(CaptureLoop);
						    _Thread.Start();
                        });
					}
				}
			}
		}

		public void Stop()
		{
			if (!_Stopped) {
                ManagedThread.Dispatch(() => {
				    lock (_Condition)
					{
					    _Active = false;
					    _Condition.Pulse();		
				    }
				    while (!_Stopped) 
					{
					    ManagedThread.Sleep(10);
				    }
                });
			}
		}

		public override void Send(DataBuffer buffer)
		{
			lock (_SendBuffer)
			{
				_SendBuffer.AddLast(buffer);
			}
		}

		private void CaptureLoop(ManagedThread thread)
		{
			while (_Active) 
			{	
				thread.LoopBegin();
				
				if (_SendBuffer.Count > 0)
				{
					// If no handler is subscribed, queued buffers stay in the list and are
					// delivered on a later pass once a handler is attached.
					var onReceive = OnReceive;
					if (onReceive != null)
					{
						do
						{
							DataBuffer next;
							lock (_SendBuffer)
							{
								next = _SendBuffer.First.Value;
								_SendBuffer.RemoveFirst();
							}
							onReceive(next);
						}
						while (_SendBuffer.Count > 0);
					}
				}

				lock (_Condition)
				{
					if (_Active)
					{
						_Condition.Halt(1);
					}
				}
				
				thread.LoopEnd();
			}
			// This flag is set only after the loop has exited, and Stop polls it.
			_Stopped = true;
		}

		#endregion
	}
}
