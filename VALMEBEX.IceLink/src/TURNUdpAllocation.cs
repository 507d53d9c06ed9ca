/*
 * Runs a TURN allocation over either a real UdpSocket or a VirtualUdpSocket, and it also stores
 * server sockets that this class never uses. StartReceiving begins a receive loop. On the real
 * socket a receive can finish inline, in which case its handler runs here and the loop posts the
 * next receive. On the virtual socket each receive is posted and ReceiveComplete restarts the
 * loop. Each datagram reaches onReceive with its sender's address, and SendData sends through the
 * same socket.
 */
using System;

namespace VALMEBEX.IceLink
{
    class TURNUdpAllocation : TURNAllocation
    {
        private Action3<TURNUdpAllocation, TransportAddress, byte[]> OnReceive;
        private SingleAction<UdpReceiveSuccessArgs> ReceiveSuccessEvent;
        private SingleAction<UdpReceiveFailureArgs> ReceiveFailureEvent;
        private SingleAction<UdpReceiveCompleteArgs> ReceiveCompleteEvent;
        /// <summary>
        /// This flag is set once under ReceivingLock and never cleared, so the receive loop starts
        /// at most once.
        /// </summary>
        private bool Receiving;
        /// <summary>
        /// Built on the first receive and reused for all later ones, so it carries the same three
        /// handlers each time.
        /// </summary>
        private UdpReceiveArgs ReceiveArgs;
        private object ReceivingLock = new object();

		public TURNUdpAllocation(UdpSocket serverSocket, VirtualUdpSocket virtualServerSocket, byte[] transactionId, byte[] reservation, UdpSocket socket, VirtualUdpSocket virtualSocket, TransportAddress clientAddress, string username, string realm, int lifetime, Action3<TURNUdpAllocation, TransportAddress, byte[]> onReceive, SingleAction<TransportAddress> onExpires)
            : base(transactionId, reservation, clientAddress, username, realm, lifetime, onExpires)
		{
            if (socket == null && virtualSocket == null)
            {
                throw new Exception("socket cannot be null");
            }
            if (onReceive == null)
            {
                throw new Exception("onReceive cannot be null");
            }
            // The server sockets are only stored and exposed; this class neither sends nor
            // receives on them.
            ServerSocket = serverSocket;
            VirtualServerSocket = virtualServerSocket;
            Socket = socket;
            VirtualSocket = virtualSocket;
            OnReceive = onReceive;
            ReceiveSuccessEvent = new SingleAction<UdpReceiveSuccessArgs>(ReceiveSuccess);
            ReceiveFailureEvent = new SingleAction<UdpReceiveFailureArgs>(ReceiveFailure);
            ReceiveCompleteEvent = new SingleAction<UdpReceiveCompleteArgs>(ReceiveComplete);
        }

        public UdpSocket ServerSocket
        {
            get;
            private set;
        }

        public VirtualUdpSocket VirtualServerSocket
        {
            get;
            private set;
        }

        public UdpSocket Socket
        {
            get;
            private set;
        }

        public VirtualUdpSocket VirtualSocket
        {
            get;
            private set;
        }

        ///<inheritdoc/>   
        public override string LocalIPAddress
        {
            get
            {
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
                return ((Socket != null && Socket.IsClosed) || (VirtualSocket != null && VirtualSocket.IsClosed));
            }
        }

        /// <summary>
        /// Starts receiving data.
        /// </summary>
        public void StartReceiving()
        {
            lock (ReceivingLock)
            {
                if (Receiving)
                {
                    return;
                }
                Receiving = true;
            }
            DoReceive();
        }

        private void DoReceive()
        {
            // A true from Receive means a receive finished inline and was already handled, so the
            // loop posts another at once. A false means the receive is pending or failed, or the
            // socket is closed, and the loop stops.
            while (!IsClosed && Receive())
            {
            }
        }

        private bool Receive()
        {
            try
            {
                if (ReceiveArgs == null)
                {
                    ReceiveArgs = new UdpReceiveArgs(null)
                    {
                        OnSuccess = ReceiveSuccessEvent,
                        OnFailure = ReceiveFailureEvent,
                        OnComplete = ReceiveCompleteEvent
                    };
                }
                UdpReceiveSuccessArgs successArgs = null;
                UdpReceiveFailureArgs failureArgs = null;
                UdpReceiveCompleteArgs completeArgs = null;
                if (Socket != null)
                {
                    // A true return is treated as an inline completion. A non-null successArgs
                    // goes to the success handler, and otherwise failureArgs goes to the failure
                    // handler; completeArgs is not used here. A false return leaves the outcome to
                    // the handlers in ReceiveArgs.
                    if (Socket.ReceiveAsync(ReceiveArgs, out successArgs, out failureArgs, out completeArgs))
                    {
                        if (successArgs != null)
                        {
                            ReceiveSuccessEvent.Invoke(successArgs);
                        }
                        else
                        {
                            ReceiveFailureEvent.Invoke(failureArgs);
                        }
                        return true;
                    }
                    return false;
                }
                // The virtual socket has no inline path: the receive is posted, the loop ends, and
                // the next receive starts from ReceiveComplete.
                VirtualSocket.ReceiveAsync(ReceiveArgs);
                return false;
            }
            catch (Exception ex)
            {
                if (Log.IsDebugEnabled)
                {
                    Log.Debug(string.Format("Could not receive on allocation socket. {0}", ex.Message));
                }
                // Closing the socket on a receive error makes IsClosed true, so neither DoReceive
                // nor ReceiveComplete posts another receive.
                if (Socket != null)
                {
                    Socket.Close();
                }
                else
                {
                    VirtualSocket.Close();
                }
                return false;
            }
        }

        private void ReceiveSuccess(UdpReceiveSuccessArgs e)
        {
            try
            {
                var remoteAddress = new TransportAddress(e.RemoteIPAddress, e.RemotePort);
                // Errors from building the address or from the callback are swallowed, so one bad
                // datagram does not escape into the socket's handler.
                OnReceive.Invoke(this, remoteAddress, e.Buffer);
            }
            catch
            {
            }
        }

        private void ReceiveFailure(UdpReceiveFailureArgs e)
        {
        }

        private void ReceiveComplete(UdpReceiveCompleteArgs e)
        {
            // Expiry is checked here, so an expired allocation stops receiving at the next
            // completion even if it was never closed.
            if (!IsClosed && !IsExpired)
            {
                DoReceive();
            }
        }

        /// <summary>
        /// Sends through whichever socket backs the allocation, preferring the real one. Errors
        /// come back as a false result with the exception in the out parameter, which is null on
        /// success.
        /// </summary>
        public bool SendData(byte[] data, TransportAddress remoteAddress, out Exception exception)
        {
            try
            {
                if (Socket != null)
                {
                    Socket.Send(data, remoteAddress.IPAddress, remoteAddress.Port);
                }
                else
                {
                    VirtualSocket.Send(data, remoteAddress.IPAddress, remoteAddress.Port);
                }
                exception = null;
                return true;
            }
            catch (Exception ex)
            {
                exception = ex;
                return false;
            }
        }

		/// <summary>
		/// Closes the allocation.
		/// </summary>
		public override void Close()
		{
            // Any exception from closing is swallowed, so Close never throws.
            try
		    {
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
