/*
 * Runs a TURN allocation over either a real TcpSocket or a VirtualTcpSocket, and uses the real one
 * whenever it is non-null. StartAccepting begins a loop that posts an accept with one reused
 * TcpAcceptArgs and passes each accepted socket to onAccept. AcceptComplete posts the next accept
 * while the socket is open and the allocation has not expired.
 */
using System;

namespace VALMEBEX.IceLink
{
    class TURNTcpAllocation : TURNAllocation
    {
        private SingleAction<TURNSocketAcceptedArgs> OnAccept;
        private SingleAction<TcpAcceptSuccessArgs> AcceptSuccessEvent;
        private SingleAction<TcpAcceptFailureArgs> AcceptFailureEvent;
        private SingleAction<TcpAcceptCompleteArgs> AcceptCompleteEvent;
        /// <summary>
        /// This flag is set once under AcceptingLock and never cleared, so the accept loop can
        /// start only once per allocation.
        /// </summary>
        private bool Accepting;
        /// <summary>
        /// Built on the first accept and reused for every later one, so it carries the same three
        /// handlers each time.
        /// </summary>
        private TcpAcceptArgs AcceptArgs;
        private object AcceptingLock = new object();

		public TURNTcpAllocation(byte[] transactionId, TcpSocket socket, VirtualTcpSocket virtualSocket, TransportAddress clientAddress, string username, string realm, int lifetime, SingleAction<TURNSocketAcceptedArgs> onAccept, SingleAction<TransportAddress> onExpires)
            : base(transactionId, null, clientAddress, username, realm, lifetime, onExpires)
		{
            if (socket == null && virtualSocket == null)
            {
                throw new Exception("socket cannot be null");
            }
            if (onAccept == null)
            {
                throw new Exception("onAccept cannot be null");
            }
            Socket = socket;
            VirtualSocket = virtualSocket;
            OnAccept = onAccept;
            AcceptSuccessEvent = new SingleAction<TcpAcceptSuccessArgs>(AcceptSuccess);
            AcceptFailureEvent = new SingleAction<TcpAcceptFailureArgs>(AcceptFailure);
            AcceptCompleteEvent = new SingleAction<TcpAcceptCompleteArgs>(AcceptComplete);
		}

        public TcpSocket Socket
        {
            get;
            private set;
        }

        public VirtualTcpSocket VirtualSocket
        {
            get;
            private set;
        }

		///<inheritdoc/>
		public override string LocalIPAddress
		{
			get
			{
                // The constructor ensures at least one socket is set, so the virtual socket is
                // read only when the real one is null.
                return (Socket != null) ? Socket.LocalIPAddress : VirtualSocket.LocalIPAddress;
			}
		}

		///<inheritdoc/>
		public override int LocalPort
		{
			get
			{
                return (Socket != null) ? Socket.LocalPort : VirtualSocket.LocalPort;
			}
		}

        public bool IsClosed
        {
            get
            {
                // True if whichever socket is set reports closed; each side is null-checked
                // because only one may exist.
                return ((Socket != null && Socket.IsClosed) || (VirtualSocket != null && VirtualSocket.IsClosed));
            }
        }

		/// <summary>
		/// Connects to a destination.
		/// </summary>
		/// <param name="connectArgs">The connect arguments.</param>
		public void Connect(TcpConnectArgs connectArgs)
        {
            Socket.ConnectAsync(connectArgs);
        }

        /// <summary>
        /// Starts accepting new connections.
        /// </summary>
        public void StartAccepting()
        {
            lock (AcceptingLock)
            {
                // A second call returns at once, so concurrent callers cannot start overlapping
                // accept loops.
                if (Accepting)
                {
                    return;
                }
                Accepting = true;
            }
            DoAccept();
        }

        private void DoAccept()
        {
            if (!IsClosed)
            {
                Accept();
            }
        }

        private void Accept()
        {
            try
            {
                if (AcceptArgs == null)
                {
                    AcceptArgs = new TcpAcceptArgs(null)
                    {
                        OnSuccess = AcceptSuccessEvent,
                        OnFailure = AcceptFailureEvent,
                        OnComplete = AcceptCompleteEvent
                    };
                }
                if (Socket != null)
                {
                    Socket.AcceptAsync(AcceptArgs);
                }
                else
                {
                    VirtualSocket.AcceptAsync(AcceptArgs);
                }
            }
            catch (Exception ex)
            {
                if (Log.IsDebugEnabled)
                {
                    Log.Debug(string.Format("Could not accept on allocation socket. {0}", ex.Message));
                }
                // Closing the socket makes IsClosed true, which stops both DoAccept and
                // AcceptComplete from posting further accepts.
                if (Socket != null)
                {
                    Socket.Close();
                }
                else
                {
                    VirtualSocket.Close();
                }
            }
        }

        private void AcceptSuccess(TcpAcceptSuccessArgs e)
        {
            try
            {
                // Exceptions from building the args or from the callback are swallowed, so one bad
                // accept does not escape into the socket's handler.
                OnAccept.Invoke(new TURNSocketAcceptedArgs(this, e.AcceptSocket, e.GetVirtualAcceptSocket()));
            }
            catch
            {
            }
        }

        private void AcceptFailure(TcpAcceptFailureArgs e)
        {
        }

        private void AcceptComplete(TcpAcceptCompleteArgs e)
        {
            // Expiry is checked here, so an expired allocation stops accepting after its current
            // accept completes, even if Close was never called.
            if (!IsClosed && !IsExpired)
            {
                DoAccept();
            }
        }

		/// <summary>
		/// Closes the allocation.
		/// </summary>
		public override void Close()
		{
            try
		    {
                // Closes whichever socket backs the allocation and swallows any exception, so
                // Close never throws.
                if (Socket != null)
                {
                    Socket.Close();
                }
                else
                {
                    VirtualSocket.Close();
                }
		    }
		    catch
		    {
		    }
		}
    }
}
