using System;
using System.Linq;
using System.Threading;
#if CORE
using Windows.Networking;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;
#elif SILVERLIGHT
using System.Net;
using System.Net.Sockets;
#elif COCOA
using CoreFoundation;
using Foundation;
using System.Net;
using System.Net.Sockets;
#elif ANDROID
using Android.OS;
using Android.Content;
using Java.Net;
using System.Net.Sockets;
#else
using System.Net;
using System.Net.Sockets;
#endif

namespace VALMEBEX.IceLink
{
	/// <summary>
	/// A virtual TCP socket.
	/// </summary>
	public class VirtualTcpSocket
	{
	    private bool _IsClosed;
        private VirtualAdapter VirtualAdapter;
        private bool ReceiveActive;
	    private TimeoutTimer ReceiveTimer;
        private object ReceiveLock = new object();

	    /// <summary>
	    /// Creates a VirtualTcpSocket.
	    /// </summary>
	    /// <param name="adapter">The adapter.</param>
	    public VirtualTcpSocket(VirtualAdapter adapter)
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
        /// The remote port.
        /// </summary>
        public int RemotePort
        {
            get;
            private set;
        }

        /// <summary>
        /// The remote IP address.
        /// </summary>
        public string RemoteIPAddress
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
        /// Accepts an incoming connection.
        /// </summary>
        /// <returns>The accepted TCP socket.</returns>
        public VirtualTcpSocket Accept()
        {
            return null;
        }

        /// <summary>
        /// Accepts an incoming connection asynchronously from the listener.
        /// </summary>
        /// <param name="acceptArgs">The TcpAcceptArgs to use.</param>
        public void AcceptAsync(TcpAcceptArgs acceptArgs)
        {
            var thread = new ManagedThread((threadArg) =>
            {
                TcpAcceptArgs threadAcceptArgs = (TcpAcceptArgs)threadArg.State;

                try
                {
                    VirtualTcpSocket acceptSocket = Accept();
                    RaiseAcceptSuccess(threadAcceptArgs, acceptSocket);
                }
                catch(Exception ex)
                {
                    RaiseAcceptFailure(threadAcceptArgs, ex);
                }
                finally
                {
                    RaiseAcceptComplete(threadAcceptArgs);
                }
            }, true);

            thread.State = acceptArgs;
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Connects to a remote socket.
        /// </summary>
        /// <param name="ipAddress">The remote IP address.</param>
        /// <param name="port">The remote port.</param>
        public void Connect(string ipAddress, int port)
        {
            RemoteIPAddress = ipAddress;
            RemotePort = port;
        }

        /// <summary>
        /// Connects to a remote socket asynchronously.
        /// </summary>
        /// <param name="connectArgs">The TcpConnectArgs to use.</param>
        public void ConnectAsync(TcpConnectArgs connectArgs)
        {
            var thread = new ManagedThread((threadArg) =>
            {
                TcpConnectArgs threadSendArgs = (TcpConnectArgs)threadArg.State;

                try
                {
                    Connect(threadSendArgs.IPAddress, threadSendArgs.Port);
                    RaiseConnectSuccess(threadSendArgs);
                }
                catch (Exception ex)
                {
                    RaiseConnectFailure(threadSendArgs, ex);
                }
                finally
                {
                    RaiseConnectComplete(threadSendArgs);
                }
            }, true);

            thread.State = connectArgs;
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Sends data to the remote socket.
        /// </summary>
        /// <param name="buffer">The data to send.</param>
        public void Send(byte[] buffer)
        {
            VirtualAdapter.Network.Send(new VirtualPacket { SourceIPAddress = LocalIPAddress, SourcePort = LocalPort, Payload = buffer}, RemoteIPAddress, RemotePort);
        }

        /// <summary>
        /// Sends data to the remote socket asynchronously.
        /// </summary>
        /// <param name="sendArgs">The TcpSendArgs to send.</param>
        public void SendAsync(TcpSendArgs sendArgs)
        {
            var thread = new ManagedThread((threadArg) =>
            {
                TcpSendArgs threadSendArgs = (TcpSendArgs)threadArg.State;

                try
                {
                    Send(threadSendArgs.Buffer);
                    RaiseSendSuccess(threadSendArgs);
                }
                catch (Exception ex)
                {
                    RaiseSendFailure(threadSendArgs, ex, false);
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
        /// <param name="receiveArgs">The TcpReceiveArgs to use.</param>
        public void ReceiveAsync(TcpReceiveArgs receiveArgs)
        {
            var thread = new ManagedThread((threadArg) =>
            {
                TcpReceiveArgs threadReceiveArgs = (TcpReceiveArgs)threadArg.State;

                try
                {
                    VirtualPacket delivery = Receive(threadReceiveArgs.Timeout);
                    if(delivery == null)
                    {
                        if(_IsClosed)
                        {
                            RaiseReceiveFailure(threadReceiveArgs, new Exception("Socket closed."), false);
                        }
                        else if (threadReceiveArgs.Timeout > 0)
                        {
                            RaiseReceiveFailure(threadReceiveArgs, new Exception("Receive timed out."), true);
                        }
                        else
                        {
                            RaiseReceiveFailure(threadReceiveArgs, new Exception("Receive cancelled."), false);
                        }
                    }
                    else
                    {
                        RaiseReceiveSuccess(threadReceiveArgs, delivery.Payload);
                    }
                }
                catch (Exception ex)
                {
                    RaiseReceiveFailure(threadReceiveArgs, ex, false);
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

		private void RaiseAcceptSuccess(TcpAcceptArgs acceptArgs, VirtualTcpSocket acceptSocket)
		{
			if (acceptArgs.OnSuccess != null)
			{
				var outArgs = new TcpAcceptSuccessArgs
				{
					DynamicProperties = acceptArgs.DynamicProperties,
					State = acceptArgs.State
                };
				outArgs.SetVirtualSocket(this);
                outArgs.SetVirtualAcceptSocket(acceptSocket);

				acceptArgs.OnSuccess(outArgs);
			}
		}

        private void RaiseAcceptFailure(TcpAcceptArgs acceptArgs, Exception exception)
        {
            if (acceptArgs.OnFailure != null)
            {
                var outArgs = new TcpAcceptFailureArgs
                {
                    DynamicProperties = acceptArgs.DynamicProperties,
                    State = acceptArgs.State,
                    Exception = exception
                };
                outArgs.SetVirtualSocket(this);
                
                acceptArgs.OnFailure(outArgs);
            }
        }

        private void RaiseAcceptComplete(TcpAcceptArgs acceptArgs)
        {
            if (acceptArgs.OnComplete != null)
            {
                var outArgs = new TcpAcceptCompleteArgs
                {
                    DynamicProperties = acceptArgs.DynamicProperties,
                    State = acceptArgs.State
                };
                outArgs.SetVirtualSocket(this);
                
                acceptArgs.OnComplete(outArgs);
            }
        }

        private void RaiseConnectSuccess(TcpConnectArgs connectArgs)
		{
			if (connectArgs.OnSuccess != null)
			{
				var outArgs = new TcpConnectSuccessArgs
				{
					DynamicProperties = connectArgs.DynamicProperties,
					State = connectArgs.State
                };
				outArgs.SetVirtualSocket(this);

				connectArgs.OnSuccess(outArgs);
			}
		}

        private void RaiseConnectFailure(TcpConnectArgs connectArgs, Exception exception)
        {
            if (connectArgs.OnFailure != null)
            {
                var outArgs = new TcpConnectFailureArgs
                {
                    DynamicProperties = connectArgs.DynamicProperties,
                    State = connectArgs.State,
                    Exception = exception
                };
                outArgs.SetVirtualSocket(this);
                
                connectArgs.OnFailure(outArgs);
            }
        }

        private void RaiseConnectComplete(TcpConnectArgs connectArgs)
        {
            if (connectArgs.OnComplete != null)
            {
                var outArgs = new TcpConnectCompleteArgs
                {
                    DynamicProperties = connectArgs.DynamicProperties,
                    State = connectArgs.State
                };
                outArgs.SetVirtualSocket(this);
                
                connectArgs.OnComplete(outArgs);
            }
        }

        private void RaiseSendSuccess(TcpSendArgs sendArgs)
		{
			if (sendArgs.OnSuccess != null)
			{
				var outArgs = new TcpSendSuccessArgs
				{
					DynamicProperties = sendArgs.DynamicProperties,
					State = sendArgs.State,
					Timeout = sendArgs.Timeout,
					Buffer = sendArgs.Buffer
                };
				outArgs.SetVirtualSocket(this);

				sendArgs.OnSuccess(outArgs);
			}
		}

        private void RaiseSendFailure(TcpSendArgs sendArgs, Exception exception, bool timedOut)
        {
            if (sendArgs.OnFailure != null)
            {
                var outArgs = new TcpSendFailureArgs
                {
                    DynamicProperties = sendArgs.DynamicProperties,
                    State = sendArgs.State,
                    Timeout = sendArgs.Timeout,
                    Buffer = sendArgs.Buffer,
                    Exception = exception,
                    TimedOut = timedOut
                };
                outArgs.SetVirtualSocket(this);
                
                sendArgs.OnFailure(outArgs);
            }
        }

        private void RaiseSendComplete(TcpSendArgs sendArgs)
        {
            if (sendArgs.OnComplete != null)
            {
                var outArgs = new TcpSendCompleteArgs
                {
                    DynamicProperties = sendArgs.DynamicProperties,
                    State = sendArgs.State,
                    Timeout = sendArgs.Timeout,
                    Buffer = sendArgs.Buffer
                };
                outArgs.SetVirtualSocket(this);
                
                sendArgs.OnComplete(outArgs);
            }
        }
        
		private void RaiseReceiveSuccess(TcpReceiveArgs receiveArgs, byte[] buffer)
		{
			if (receiveArgs.OnSuccess != null)
			{
				var outArgs = new TcpReceiveSuccessArgs
				{
					DynamicProperties = receiveArgs.DynamicProperties,
					State = receiveArgs.State,
					Timeout = receiveArgs.Timeout,

					Buffer = buffer
                };
				outArgs.SetVirtualSocket(this);

				receiveArgs.OnSuccess(outArgs);
			}
		}

        private void RaiseReceiveFailure(TcpReceiveArgs receiveArgs, Exception exception, bool timedOut)
        {
            if (receiveArgs.OnFailure != null)
            {
                var outArgs = new TcpReceiveFailureArgs
                {
                    DynamicProperties = receiveArgs.DynamicProperties,
                    State = receiveArgs.State,
                    Timeout = receiveArgs.Timeout,
					Exception = exception,
					TimedOut = timedOut
                };
                outArgs.SetVirtualSocket(this);
                
                receiveArgs.OnFailure(outArgs);
            }
        }

        private void RaiseReceiveComplete(TcpReceiveArgs receiveArgs)
        {
            if (receiveArgs.OnComplete != null)
            {
                var outArgs = new TcpReceiveCompleteArgs
                {
                    DynamicProperties = receiveArgs.DynamicProperties,
                    State = receiveArgs.State,
                    Timeout = receiveArgs.Timeout
                };
                outArgs.SetVirtualSocket(this);
                
                receiveArgs.OnComplete(outArgs);
            }
        }
    }
}
