using System;
using System.Linq;
using System.Net;
#if IOS
using CoreFoundation;
using Foundation;
using System.Net.Sockets;
#endif

#if ANDROID
using Java.Net;
using System.Net.Sockets;
#endif

namespace VALMEBEX.IceLink
{
	/// <summary>
	/// A virtual UDP socket.
	/// </summary>
	public class VirtualUdpSocket
	{
	    private bool _IsClosed;
        private VirtualAdapter VirtualAdapter;
        private bool ReceiveActive;
        private TimeoutTimer ReceiveTimer;
        private object ReceiveLock = new object();

        /// <summary>
	    /// Creates a VirtualUdpSocket.
	    /// </summary>
	    /// <param name="adapter">The adapter.</param>
        public VirtualUdpSocket(VirtualAdapter adapter)
	    {
	        VirtualAdapter = adapter;
	    }

	    /// <summary>
	    /// Bool indicating whether or not the socket is closed.
	    /// </summary>
	    public bool IsClosed
	    {
	        get { return _IsClosed; }
	    }

        /// <summary>
        /// The local port.
        /// </summary>
        public int LocalPort
        {
            get;
            private set;
        }

        /// <summary>
        /// The local IP address.
        /// </summary>
        public string LocalIPAddress
        {
            get;
            private set;
        }

        /// <summary>
        /// Binds the socket to an IP address and port.
        /// </summary>
        /// <param name="ipAddress">The IP address.</param>
        /// <param name="port">The port. If zero, a random port is used.</param>
        public void Bind(string ipAddress, int port)
        {
            if(ipAddress != VirtualAdapter.IPAddress)
			{
                throw new Exception("Cannot bind to IP address. Virtual adapter IP address must match.");
			}

            LocalIPAddress = ipAddress;
            LocalPort = port;
        }

        /// <summary>
        /// Sends data to the remote socket.
        /// </summary>
        /// <param name="buffer">The data to send.</param>
        /// <param name="ipAddress">The remote IP address.</param>
        /// <param name="port">The remote port.</param>
        /// <returns>The number of bytes sent.</returns>
        public int Send(byte[] buffer, string ipAddress, int port)
        {
            VirtualAdapter.Network.Send(new VirtualPacket { SourceIPAddress = LocalIPAddress, SourcePort = LocalPort, Payload = buffer}, ipAddress, port);
            return buffer.Length;
        }

        /// <summary>
        /// Sends data to the remote socket asynchronously.
        /// </summary>
        /// <param name="sendArgs">The UdpSendArgs to send.</param>
        public void SendAsync(UdpSendArgs sendArgs)
        {
            var thread = new ManagedThread((threadArg) =>
            {
                UdpSendArgs threadSendArgs = (UdpSendArgs)threadArg.State;

                try
                {
                    Send(threadSendArgs.Buffer, threadSendArgs.IPAddress, threadSendArgs.Port);
                    RaiseSendSuccess(threadSendArgs);
                }
	            catch (Exception ex)
				{
                    RaiseSendFailure(threadSendArgs, ex);
                }
                finally
                {
                    RaiseSendComplete(threadSendArgs);
                }
            }, true);

            thread.State = sendArgs;
            thread.IsBackground = true;
            thread.Start();
        }

        private void ReceiveTimeout(object state)
        {
            lock (ReceiveLock)
            {
                ReceiveActive = false;
            }
        }

        /// <summary>
        /// Receives data from the remote socket.
        /// </summary>
        /// <param name="timeout">A value indicating the amount of time to spend receiving. If zero, receive indefinitely.</param>
        /// <returns>The received packet. Null if timed out.</returns>
        public VirtualPacket Receive(int timeout)
        {
            lock (ReceiveLock)
            {
                if (ReceiveActive)
                {
                    return null;
                }
                ReceiveActive = true;
            }

            if(timeout > 0)
			{
                ReceiveTimer = new TimeoutTimer(ReceiveTimeout, null);
                try
                {
                    ReceiveTimer.Start(timeout);
                }
                catch (Exception ex)
                {
                    Log.Error("Could not start virtual TCP socket receive timer.", ex);
                }
			}
            
            try
            {
                while (ReceiveActive && !_IsClosed)
                {
                    VirtualPacket delivery = VirtualAdapter.GetDelivery(LocalPort);
                    if (delivery != null)
                    {
                        return delivery;
                    }
                    ManagedThread.Sleep(10);
                }
            }
            finally
            {
                if(timeout > 0)
				{
                    ReceiveTimer.Stop();
				}
                lock (ReceiveLock)
                {
                    ReceiveActive = false;
                }
            }
            
            return null;
        }

        /// <summary>
        /// Receives data from the remote socket asynchronously.
        /// </summary>
        /// <param name="receiveArgs">The UdpReceiveArgs to use.</param>
        public void ReceiveAsync(UdpReceiveArgs receiveArgs)
        {
            var thread = new ManagedThread((threadArg) =>
            {
                UdpReceiveArgs threadReceiveArgs = (UdpReceiveArgs)threadArg.State;

                try
                {
                    VirtualPacket delivery = Receive(0);
                    if (delivery == null)
                    {
                        if (_IsClosed)
                        {
                            RaiseReceiveFailure(threadReceiveArgs, new Exception("Socket closed."));
                        }
                        else
                        {
                            RaiseReceiveFailure(threadReceiveArgs, new Exception("Receive cancelled."));
                        }
                    }
                    else
                    {
                        RaiseReceiveSuccess(threadReceiveArgs, delivery.Payload, delivery.SourceIPAddress, delivery.SourcePort);
                    }
                }
                catch (Exception ex)
                {
                    RaiseReceiveFailure(threadReceiveArgs, ex);
                }
                finally
                {
                    RaiseReceiveComplete(threadReceiveArgs);
                }
            }, true);

            thread.State = receiveArgs;
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Closes the socket.
        /// </summary>
        public void Close()
        {
            _IsClosed = true;
        }

		private void RaiseSendSuccess(UdpSendArgs sendArgs)
		{
			if (sendArgs.OnSuccess != null)
			{
				var outArgs = new UdpSendSuccessArgs
				{
					DynamicProperties = sendArgs.DynamicProperties,
					Buffer = sendArgs.Buffer,
					IPAddress = sendArgs.IPAddress,
					Port = sendArgs.Port,
					State = sendArgs.State
                };
				outArgs.SetVirtualSocket(this);

				sendArgs.OnSuccess(outArgs);
			}
		}

        private void RaiseSendFailure(UdpSendArgs sendArgs, Exception exception)
        {
            if (sendArgs.OnFailure != null)
            {
                var outArgs = new UdpSendFailureArgs
                {
                    DynamicProperties = sendArgs.DynamicProperties,
                    Buffer = sendArgs.Buffer,
                    IPAddress = sendArgs.IPAddress,
                    Port = sendArgs.Port,
                    State = sendArgs.State,
                    Exception = exception
                };
                outArgs.SetVirtualSocket(this);
                
                sendArgs.OnFailure(outArgs);
            }
        }

        private void RaiseSendComplete(UdpSendArgs sendArgs)
        {
            if (sendArgs.OnComplete != null)
            {
                var outArgs = new UdpSendCompleteArgs
                {
                    DynamicProperties = sendArgs.DynamicProperties,
                    Buffer = sendArgs.Buffer,
                    IPAddress = sendArgs.IPAddress,
                    Port = sendArgs.Port,
                    State = sendArgs.State
                };
                outArgs.SetVirtualSocket(this);
                
                sendArgs.OnComplete(outArgs);
            }
        }

        private void RaiseReceiveSuccess(UdpReceiveArgs receiveArgs, byte[] buffer, string remoteIPAddress, int remotePort)
		{
			if (receiveArgs.OnSuccess != null)
			{
				var outArgs = new UdpReceiveSuccessArgs
				{
					DynamicProperties = receiveArgs.DynamicProperties,
					State = receiveArgs.State,

					Buffer = buffer,
					RemoteIPAddress = remoteIPAddress,
                    RemotePort = remotePort
                };
				outArgs.SetVirtualSocket(this);

				receiveArgs.OnSuccess(outArgs);
			}
		}

        private void RaiseReceiveFailure(UdpReceiveArgs receiveArgs, Exception exception)
        {
            if (receiveArgs.OnFailure != null)
            {
                var outArgs = new UdpReceiveFailureArgs
                {
                    DynamicProperties = receiveArgs.DynamicProperties,
                    State = receiveArgs.State,
					Exception = exception
                };
                outArgs.SetVirtualSocket(this);
                
                receiveArgs.OnFailure(outArgs);
            }
        }

        private void RaiseReceiveComplete(UdpReceiveArgs receiveArgs)
        {
            if (receiveArgs.OnComplete != null)
            {
                var outArgs = new UdpReceiveCompleteArgs
                {
                    DynamicProperties = receiveArgs.DynamicProperties,
                    State = receiveArgs.State
                };
                outArgs.SetVirtualSocket(this);
                
                receiveArgs.OnComplete(outArgs);
            }
        }
    }
}
