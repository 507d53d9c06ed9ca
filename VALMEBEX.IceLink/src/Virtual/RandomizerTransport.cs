/*
 * Wraps another transport and simulates a poor network by dropping or delaying packets on the send
 * path, the receive path, or both, as DirectionToRandomize selects. Outbound buffers go to
 * InnerTransport.Send, and inbound buffers arrive through the inner transport's OnReceive and
 * leave through this transport's OnReceive. Each delayed buffer is stamped with a release time in
 * UTC ticks and queued. Two background threads started by Start release the ready buffers from
 * each queue.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink.Virtual
{
	internal class RandomizerTransport : Transport
	{
		/// <summary>
		/// Both -1 and 0 disable the every-Nth drop rule, because ShouldDropPacket requires a value
		/// above zero.
		/// </summary>
		private int _DropNthPacket = -1;
		private int _DelayNthPacket;
		private int _DropPacketProbability;
		private int _DelayPacketProbability;
		private int _DelayPacketMaximum;
        private StreamDirection _DirectionToRandomize = StreamDirection.SendReceive;

		public int DropNthPacket 
		{
			get 
			{
				return _DropNthPacket;
			}
			set 
			{
				_DropNthPacket = MathAssistant.Max (value, -1);
			}
		}

		public int DelayNthPacket 
		{
			get 
			{
				return _DelayNthPacket;
			}
			set 
			{
				_DelayNthPacket = MathAssistant.Max (value, 0);
			}
		}

		public int DropPacketProbability
		{
			get 
			{
				return _DropPacketProbability;
			}
			set 
			{
				// Percentages are clamped to 0..100; for example, 150 is stored as 100 and -5 as
				// 0.
				_DropPacketProbability = MathAssistant.Max (MathAssistant.Min (value, 100), 0);
			}
		}

		public int DelayPacketProbability 
		{
			get
			{
				return _DelayPacketProbability;
			}
			set 
			{
				_DelayPacketProbability = MathAssistant.Max (MathAssistant.Min (value, 100), 0);
			}
		}
		
		public int DelayPacketMaximum
		{
			get 
			{
				return _DelayPacketMaximum;
			}
			set 
			{
				// The value is in milliseconds, because GetPacketDelay's result is multiplied by
				// TicksPerMillisecond; negative values are stored as 0.
				_DelayPacketMaximum = MathAssistant.Max (value, 0);
			}
		}

        public StreamDirection DirectionToRandomize
		{
			get 
			{
				return _DirectionToRandomize;
			}
			set 
			{
				_DirectionToRandomize = value;
			}
		}

		public Transport InnerTransport 
		{
			get;
			private set;
		}

		public override bool IsClosed 
		{
			get 
			{
				return false;
			}
		}

        private ManagedCondition _Condition = new ManagedCondition();
        private LinkedList<DelayedBuffer> _SendBuffer = new LinkedList<DelayedBuffer>();
        private LinkedList<DelayedBuffer> _ReceiveBuffer = new LinkedList<DelayedBuffer>();
        private volatile bool _Sending;
        private volatile bool _Receiving;
        private volatile bool _SendingStopped;
        private volatile bool _ReceivingStopped;
        private ManagedThread _Thread;
        /// <summary>
        /// The counters start at 0 and are incremented before each check, so the first packet
        /// counts as 1 for the every-Nth rules.
        /// </summary>
        private long _PacketsSent;
        private long _PacketsReceived;

		public override event Action1<DataBuffer> OnReceive;

		private Randomizer Randomizer = new Randomizer ();

		public RandomizerTransport(Transport innerTransport) 
		{
            this.InnerTransport = innerTransport;
            // Routes every inbound buffer from the inner transport through Receive, so
            // receive-side dropping and delaying happen here.
            innerTransport.OnReceive += Receive;
		}

        public void Start()
        {
            if (!_Sending && !_Receiving)
            {
                lock (_Condition)
                {
                    if (!_Sending && !_Receiving)
                    {
                        ManagedThread.Dispatch(() => {
                           _Sending = true;
                           _SendingStopped = false;
                           _Thread = new ManagedThread(SenderLoop);
                           _Thread.Start();
                        });

                        ManagedThread.Dispatch(() =>
                        {
                            _Receiving = true;
                            _ReceivingStopped = false;
                            _Thread = new ManagedThread(ReceiverLoop);
                            _Thread.Start();
                        });
                    }
                }
            }
        }

        public void Stop()
        {
            if (!_SendingStopped)
            {
                ManagedThread.Dispatch(() => {
                    lock (_Condition)
                    {
                        // Clearing both flags and pulsing the condition lets each loop finish its
                        // current pass and exit, after which the loop sets its stopped flag.
                        _Sending = false;
                        _Receiving = false;
                        _Condition.Pulse();
                    }
                    while (!_SendingStopped && !_ReceivingStopped)
                    {
                        ManagedThread.Sleep(10);
                    }
                });
            }
        }

        public void Receive(DataBuffer buffer) 
        {
            // The count rises even when no handler is attached, and in that case the buffer is not
            // delivered at all.
            _PacketsReceived++;
            var onReceive = this.OnReceive;
            if (onReceive != null)
            {
                if (DirectionToRandomize == StreamDirection.ReceiveOnly || DirectionToRandomize == StreamDirection.SendReceive)
                {
                    if (!ShouldDropPacket(_PacketsReceived))
                    {
                        var now = DateTime.UtcNow.Ticks;

                        if (!ShouldDelayPacket(_PacketsReceived))
                        {
                            onReceive(buffer);
                        }
                        else
                        {
                            lock (_ReceiveBuffer)
                            {
                                // The release time is now plus the delay converted to ticks; for
                                // example, a 20 ms delay adds 20 times TicksPerMillisecond.
                                // ReceiverLoop delivers the buffer once that time has passed.
                                _ReceiveBuffer.AddLast(new DelayedBuffer(buffer, now + (GetPacketDelay() * VALMEBEX.IceLink.Constants.TicksPerMillisecond)));
                            }
                        }
                    }
                }
                else
                {
                    // Receive-side randomizing is off for this direction, so the buffer passes
                    // straight through.
                    onReceive(buffer);
                }
            }
        }

        public override void Send(DataBuffer buffer)
        {
            _PacketsSent++;

            if (DirectionToRandomize == StreamDirection.SendOnly || DirectionToRandomize == StreamDirection.SendReceive)
            {
                if (!ShouldDropPacket(_PacketsSent))
                {
                    var now = DateTime.UtcNow.Ticks;

                    if (!ShouldDelayPacket(_PacketsSent))
                    {
                        InnerTransport.Send(buffer);
                    }
                    else
                    {
                        lock (_SendBuffer)
                        {
                            _SendBuffer.AddLast(new DelayedBuffer(buffer, now + (GetPacketDelay() * VALMEBEX.IceLink.Constants.TicksPerMillisecond)));
                        }
                    }
                }
                else
                {
                    // A dropped outbound packet is only logged; nothing is queued.
                    Log.Debug("Randomizer dropping packet.");
                }
            }
            else
            {
                // When the direction excludes sending, buffers go straight to the inner transport.
                InnerTransport.Send(buffer);
            }
        }

        private bool ShouldDropPacket(long packetCount)
        {
            // A nonzero probability takes precedence, and the every-Nth rule is then never
            // consulted. With DropNthPacket set to 3 and no probability, packets 3, 6, 9 and so on
            // are dropped.
            if (DropPacketProbability > 0)
            {
                int p = Randomizer.Next(0, 100);
                // The packet is dropped when the probability exceeds the drawn number, so a larger
                // probability drops more often and 0 never reaches this branch.
                return DropPacketProbability > p;
            }
            else if (DropNthPacket > 0 && packetCount % DropNthPacket == 0)
            {
                return true;
            }
            return false;
        }

        private bool ShouldDelayPacket(long packetCount)
        {

            // This uses the same precedence as ShouldDropPacket: with a nonzero probability, the
            // DelayNthPacket rule is ignored.
            if (DelayPacketProbability > 0) 
            {
				int p = Randomizer.Next (0, 100);
				return DelayPacketProbability > p;
			} 
			else if (DelayNthPacket > 0 && packetCount % DelayNthPacket == 0) 
			{
                // if you have specified NTH, delay by the packet total maximum.
                return true;
            }
            return false;
        }

        private int GetPacketDelay()
        {
            
            // Whenever DelayNthPacket is set, every delay is exactly the maximum, even for packets
            // chosen by probability. Otherwise the delay is 1 plus a random draw bounded by the
            // maximum, so it is never 0.
            if (DelayNthPacket > 0) 
			{
				return _DelayPacketMaximum;
			} 

			return 1 + Randomizer.Next (0, _DelayPacketMaximum);
        }

		private void SenderLoop(ManagedThread thread)
		{
			while (_Sending) 
			{	
				thread.LoopBegin();

                if (_SendBuffer.Count > 0)
                {
                    lock (_SendBuffer)
                    {
                        // Buffers are released strictly from the head in queue order, and the pass
                        // stops at the first one not yet due. As a result, a buffer with a short
                        // delay waits behind an earlier one with a longer delay.
                        for (int i = 0; i < _SendBuffer.Count; i++)
                        {
                            var now = DateTime.UtcNow.Ticks;
                            if (!_SendBuffer.First.Value.IsReady(now))
                            {
                                //not ready to play this packet yet
                                break;
                            }

                            // The inner send runs while the queue lock is held, so a Send call
                            // that delays a packet blocks until this pass finishes.
                            InnerTransport.Send(_SendBuffer.First.Value.Buffer);
                            _SendBuffer.RemoveFirst();
                        }
                    }
				}

				lock (_Condition)
				{
					if (_Sending)
					{
						_Condition.Halt(1);
					}
				}
				
				thread.LoopEnd();
			}
			_SendingStopped = true;
		}

        private void ReceiverLoop(ManagedThread thread)
        {
            while (_Receiving)
            {
                thread.LoopBegin();

                if (_ReceiveBuffer.Count > 0)
                {
                    var onReceive = OnReceive;
                    // If no handler is attached, delayed inbound buffers stay queued until one is.
                    if (onReceive != null)
                    {
                        lock (_ReceiveBuffer)
                        {
                            for (int i = 0; i < _ReceiveBuffer.Count; i++)
                            {
                                var now = DateTime.UtcNow.Ticks;
                                if (!_ReceiveBuffer.First.Value.IsReady(now))
                                {
                                    //not ready to play this packet yet
                                    break;
                                }

                                // This follows the same head-of-queue ordering as SenderLoop. The
                                // handler runs while the receive-queue lock is held, so a Receive
                                // call that delays a packet waits for it.
                                onReceive(_ReceiveBuffer.First.Value.Buffer);
                                _ReceiveBuffer.RemoveFirst();
                            }
                        }
                    }
                }

                lock (_Condition)
                {
                    if (_Receiving)
                    {
                        _Condition.Halt(1);
                    }
                }

                thread.LoopEnd();
            }
            _ReceivingStopped = true;
        }
	}
}
