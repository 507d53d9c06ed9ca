using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;

namespace VALMEBEX
{
	/// <summary>
	/// A TCP socket with the asynchronous calls of the Tcp*Args classes. A secure socket runs TLS
	/// (SslStream) over the connection once it is connected.
	/// </summary>
	/// <remarks>
	/// A connect or receive that times out closes the socket, since the pending operation cannot be
	/// cancelled otherwise. SendAsync writes the data at once (bounded by the send timeout) and raises
	/// its handlers on the thread pool, so a Close that follows it does not cut the data off.
	/// </remarks>
	public class TcpSocket
	{
		private const int ReceiveBufferSize = 65536;
		private const int ListenBacklog = 100;

		private Socket _Socket;
		private Stream _Stream;
		private bool _Secure;
		private bool _IsClosed;
		private bool _Listening;
		private object _SendLock = new object();
		private object _StateLock = new object();

		/// <summary>
		/// Creates a TCP socket.
		/// </summary>
		/// <param name="ipv6">Whether the socket uses IPv6.</param>
		/// <param name="secure">Whether the connection is secured with TLS after connecting.</param>
		public TcpSocket(bool ipv6, bool secure)
		{
			IPv6 = ipv6;
			_Secure = secure;
			_Socket = new Socket(ipv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			_Socket.NoDelay = true;
		}

		private TcpSocket(Socket acceptedSocket, bool ipv6)
		{
			IPv6 = ipv6;
			_Socket = acceptedSocket;
			_Socket.NoDelay = true;
			_Stream = new NetworkStream(acceptedSocket, false);
		}

		/// <summary>
		/// Gets whether the socket uses IPv6.
		/// </summary>
		public bool IPv6 { get; private set; }

		/// <summary>
		/// Gets whether the socket is closed.
		/// </summary>
		public bool IsClosed
		{
			get { return _IsClosed; }
		}

		/// <summary>
		/// Gets the local IP address, or null if the socket is not bound.
		/// </summary>
		public string LocalIPAddress
		{
			get
			{
				IPEndPoint endPoint = GetEndPoint(true);
				return (endPoint == null) ? null : endPoint.Address.ToString();
			}
		}

		/// <summary>
		/// Gets the local port, or 0 if the socket is not bound.
		/// </summary>
		public int LocalPort
		{
			get
			{
				IPEndPoint endPoint = GetEndPoint(true);
				return (endPoint == null) ? 0 : endPoint.Port;
			}
		}

		/// <summary>
		/// Gets the remote IP address, or null if the socket is not connected.
		/// </summary>
		public string RemoteIPAddress
		{
			get
			{
				IPEndPoint endPoint = GetEndPoint(false);
				return (endPoint == null) ? null : endPoint.Address.ToString();
			}
		}

		/// <summary>
		/// Gets the remote port, or 0 if the socket is not connected.
		/// </summary>
		public int RemotePort
		{
			get
			{
				IPEndPoint endPoint = GetEndPoint(false);
				return (endPoint == null) ? 0 : endPoint.Port;
			}
		}

		/// <summary>
		/// Accepts an incoming connection on the bound socket asynchronously. The first call starts
		/// listening.
		/// </summary>
		/// <param name="acceptArgs">The TcpAcceptArgs to use.</param>
		public void AcceptAsync(TcpAcceptArgs acceptArgs)
		{
			try
			{
				lock (_StateLock)
				{
					if (!_Listening)
					{
						_Socket.Listen(ListenBacklog);
						_Listening = true;
					}
				}
				_Socket.BeginAccept(AcceptCallback, acceptArgs);
			}
			catch (Exception ex)
			{
				Raise(ex, null, (e) => RaiseAcceptFailure(acceptArgs, e), () => RaiseAcceptComplete(acceptArgs));
			}
		}

		private void AcceptCallback(IAsyncResult asyncResult)
		{
			TcpAcceptArgs acceptArgs = (TcpAcceptArgs)asyncResult.AsyncState;
			Raise(null, () => RaiseAcceptSuccess(acceptArgs, new TcpSocket(_Socket.EndAccept(asyncResult), IPv6)), (e) => RaiseAcceptFailure(acceptArgs, e), () => RaiseAcceptComplete(acceptArgs));
		}

		/// <summary>
		/// Connects to a remote host asynchronously. The IP address of the args may also be a host
		/// name. A secure socket then authenticates the server with TLS under the same timeout.
		/// </summary>
		/// <param name="connectArgs">The TcpConnectArgs to use.</param>
		public void ConnectAsync(TcpConnectArgs connectArgs)
		{
			TimeoutTimer timer = null;
			if (connectArgs.WillTimeout)
			{
				timer = new TimeoutTimer((state) =>
				{
					Close();
					Raise(new Exception(string.Format("Connect to {0}:{1} timed out.", connectArgs.IPAddress, connectArgs.Port)), null, (e) => RaiseConnectFailure(connectArgs, e, true), () => RaiseConnectComplete(connectArgs));
				}, null);
				timer.Start(connectArgs.Timeout);
			}
			try
			{
				_Socket.BeginConnect(connectArgs.IPAddress, connectArgs.Port, (asyncResult) =>
				{
					try
					{
						_Socket.EndConnect(asyncResult);
						if (!_Secure)
						{
							_Stream = new NetworkStream(_Socket, false);
							ConnectDone(connectArgs, timer, null);
							return;
						}
						SslStream sslStream = new SslStream(new NetworkStream(_Socket, false), false);
						sslStream.BeginAuthenticateAsClient(connectArgs.IPAddress, (authResult) =>
						{
							try
							{
								sslStream.EndAuthenticateAsClient(authResult);
								_Stream = sslStream;
								ConnectDone(connectArgs, timer, null);
							}
							catch (Exception ex)
							{
								ConnectDone(connectArgs, timer, ex);
							}
						}, null);
					}
					catch (Exception ex)
					{
						ConnectDone(connectArgs, timer, ex);
					}
				}, null);
			}
			catch (Exception ex)
			{
				ConnectDone(connectArgs, timer, ex);
			}
		}

		private void ConnectDone(TcpConnectArgs connectArgs, TimeoutTimer timer, Exception exception)
		{
			if (timer != null && !timer.Stop())
			{
				// The timeout has already been reported.
				return;
			}
			Raise(exception, () => RaiseConnectSuccess(connectArgs), (e) => RaiseConnectFailure(connectArgs, e, false), () => RaiseConnectComplete(connectArgs));
		}

		/// <summary>
		/// Sends data to the remote host.
		/// </summary>
		/// <param name="buffer">The data to send.</param>
		public void Send(byte[] buffer)
		{
			lock (_SendLock)
			{
				GetStream().Write(buffer, 0, buffer.Length);
			}
		}

		/// <summary>
		/// Sends data to the remote host, then raises the handlers of the args on the thread pool.
		/// </summary>
		/// <param name="sendArgs">The TcpSendArgs to use.</param>
		public void SendAsync(TcpSendArgs sendArgs)
		{
			Exception exception = null;
			try
			{
				lock (_SendLock)
				{
					_Socket.SendTimeout = sendArgs.WillTimeout ? sendArgs.Timeout : 0;
					GetStream().Write(sendArgs.Buffer, 0, sendArgs.Buffer.Length);
				}
			}
			catch (Exception ex)
			{
				exception = ex;
			}
			bool timedOut = exception != null && IsTimeout(exception);
			ThreadPool.QueueUserWorkItem((state) =>
			{
				Raise(exception, () => RaiseSendSuccess(sendArgs), (e) => RaiseSendFailure(sendArgs, e, timedOut), () => RaiseSendComplete(sendArgs));
			});
		}

		/// <summary>
		/// Receives the next data from the remote host asynchronously. A read of zero bytes (the
		/// remote host closed the connection) is a failure.
		/// </summary>
		/// <param name="receiveArgs">The TcpReceiveArgs to use.</param>
		public void ReceiveAsync(TcpReceiveArgs receiveArgs)
		{
			byte[] buffer = new byte[ReceiveBufferSize];
			TimeoutTimer timer = null;
			if (receiveArgs.WillTimeout)
			{
				timer = new TimeoutTimer((state) =>
				{
					Close();
					Raise(new Exception("Receive timed out."), null, (e) => RaiseReceiveFailure(receiveArgs, e, true), () => RaiseReceiveComplete(receiveArgs));
				}, null);
				timer.Start(receiveArgs.Timeout);
			}
			try
			{
				Stream stream = GetStream();
				stream.BeginRead(buffer, 0, buffer.Length, (asyncResult) =>
				{
					int length = 0;
					Exception exception = null;
					try
					{
						length = stream.EndRead(asyncResult);
						if (length == 0)
						{
							exception = new Exception("Connection closed by the remote host.");
						}
					}
					catch (Exception ex)
					{
						exception = ex;
					}
					ReceiveDone(receiveArgs, timer, buffer, length, exception);
				}, null);
			}
			catch (Exception ex)
			{
				ReceiveDone(receiveArgs, timer, buffer, 0, ex);
			}
		}

		private void ReceiveDone(TcpReceiveArgs receiveArgs, TimeoutTimer timer, byte[] buffer, int length, Exception exception)
		{
			if (timer != null && !timer.Stop())
			{
				// The timeout has already been reported.
				return;
			}
			Raise(exception, () =>
			{
				byte[] data = new byte[length];
				Array.Copy(buffer, 0, data, 0, length);
				RaiseReceiveSuccess(receiveArgs, data);
			}, (e) => RaiseReceiveFailure(receiveArgs, e, false), () => RaiseReceiveComplete(receiveArgs));
		}

		/// <summary>
		/// Closes the socket. Pending operations end in their failure handlers.
		/// </summary>
		public void Close()
		{
			lock (_StateLock)
			{
				if (_IsClosed)
				{
					return;
				}
				_IsClosed = true;
			}
			try
			{
				if (_Stream != null)
				{
					_Stream.Close();
				}
			}
			catch (Exception) { }
			try
			{
				_Socket.Close();
			}
			catch (Exception) { }
		}

		private Stream GetStream()
		{
			Stream stream = _Stream;
			if (_IsClosed)
			{
				throw new Exception("Socket closed.");
			}
			if (stream == null)
			{
				throw new Exception("Socket is not connected.");
			}
			return stream;
		}

		private IPEndPoint GetEndPoint(bool local)
		{
			try
			{
				return (IPEndPoint)(local ? _Socket.LocalEndPoint : _Socket.RemoteEndPoint);
			}
			catch (Exception)
			{
				return null;
			}
		}

		private static bool IsTimeout(Exception exception)
		{
			SocketException socketException = (exception as SocketException) ?? (exception.InnerException as SocketException);
			return socketException != null && (socketException.SocketErrorCode == SocketError.TimedOut || socketException.SocketErrorCode == SocketError.WouldBlock);
		}

		/// <summary>
		/// Raises the success handler when there is no exception, the failure handler when there is
		/// one or the success handler throws, then the complete handler. The handlers run on I/O and
		/// pool threads, where an exception would end the process, so it is logged instead.
		/// </summary>
		private static void Raise(Exception exception, EmptyAction success, SingleAction<Exception> failure, EmptyAction complete)
		{
			try
			{
				try
				{
					if (exception == null)
					{
						try
						{
							success();
						}
						catch (Exception ex)
						{
							exception = ex;
						}
					}
					if (exception != null)
					{
						failure(exception);
					}
				}
				finally
				{
					complete();
				}
			}
			catch (Exception ex)
			{
				Log.Error("Unhandled exception in a TCP socket handler.", ex);
			}
		}

		private void RaiseAcceptSuccess(TcpAcceptArgs acceptArgs, TcpSocket acceptSocket)
		{
			if (acceptArgs.OnSuccess != null)
			{
				acceptArgs.OnSuccess(new TcpAcceptSuccessArgs
				{
					DynamicProperties = acceptArgs.DynamicProperties,
					State = acceptArgs.State,
					Socket = this,
					AcceptSocket = acceptSocket
				});
			}
		}

		private void RaiseAcceptFailure(TcpAcceptArgs acceptArgs, Exception exception)
		{
			if (acceptArgs.OnFailure != null)
			{
				acceptArgs.OnFailure(new TcpAcceptFailureArgs
				{
					DynamicProperties = acceptArgs.DynamicProperties,
					State = acceptArgs.State,
					Socket = this,
					Exception = exception
				});
			}
		}

		private void RaiseAcceptComplete(TcpAcceptArgs acceptArgs)
		{
			if (acceptArgs.OnComplete != null)
			{
				acceptArgs.OnComplete(new TcpAcceptCompleteArgs
				{
					DynamicProperties = acceptArgs.DynamicProperties,
					State = acceptArgs.State,
					Socket = this
				});
			}
		}

		private void RaiseConnectSuccess(TcpConnectArgs connectArgs)
		{
			if (connectArgs.OnSuccess != null)
			{
				connectArgs.OnSuccess(new TcpConnectSuccessArgs
				{
					DynamicProperties = connectArgs.DynamicProperties,
					State = connectArgs.State,
					Socket = this,
					Timeout = connectArgs.Timeout
				});
			}
		}

		private void RaiseConnectFailure(TcpConnectArgs connectArgs, Exception exception, bool timedOut)
		{
			if (connectArgs.OnFailure != null)
			{
				connectArgs.OnFailure(new TcpConnectFailureArgs
				{
					DynamicProperties = connectArgs.DynamicProperties,
					State = connectArgs.State,
					Socket = this,
					Timeout = connectArgs.Timeout,
					Exception = exception,
					TimedOut = timedOut
				});
			}
		}

		private void RaiseConnectComplete(TcpConnectArgs connectArgs)
		{
			if (connectArgs.OnComplete != null)
			{
				connectArgs.OnComplete(new TcpConnectCompleteArgs
				{
					DynamicProperties = connectArgs.DynamicProperties,
					State = connectArgs.State,
					Socket = this,
					Timeout = connectArgs.Timeout
				});
			}
		}

		private void RaiseSendSuccess(TcpSendArgs sendArgs)
		{
			if (sendArgs.OnSuccess != null)
			{
				sendArgs.OnSuccess(new TcpSendSuccessArgs
				{
					DynamicProperties = sendArgs.DynamicProperties,
					State = sendArgs.State,
					Socket = this,
					Timeout = sendArgs.Timeout,
					Buffer = sendArgs.Buffer
				});
			}
		}

		private void RaiseSendFailure(TcpSendArgs sendArgs, Exception exception, bool timedOut)
		{
			if (sendArgs.OnFailure != null)
			{
				sendArgs.OnFailure(new TcpSendFailureArgs
				{
					DynamicProperties = sendArgs.DynamicProperties,
					State = sendArgs.State,
					Socket = this,
					Timeout = sendArgs.Timeout,
					Buffer = sendArgs.Buffer,
					Exception = exception,
					TimedOut = timedOut
				});
			}
		}

		private void RaiseSendComplete(TcpSendArgs sendArgs)
		{
			if (sendArgs.OnComplete != null)
			{
				sendArgs.OnComplete(new TcpSendCompleteArgs
				{
					DynamicProperties = sendArgs.DynamicProperties,
					State = sendArgs.State,
					Socket = this,
					Timeout = sendArgs.Timeout,
					Buffer = sendArgs.Buffer
				});
			}
		}

		private void RaiseReceiveSuccess(TcpReceiveArgs receiveArgs, byte[] buffer)
		{
			if (receiveArgs.OnSuccess != null)
			{
				receiveArgs.OnSuccess(new TcpReceiveSuccessArgs
				{
					DynamicProperties = receiveArgs.DynamicProperties,
					State = receiveArgs.State,
					Socket = this,
					Timeout = receiveArgs.Timeout,
					Buffer = buffer
				});
			}
		}

		private void RaiseReceiveFailure(TcpReceiveArgs receiveArgs, Exception exception, bool timedOut)
		{
			if (receiveArgs.OnFailure != null)
			{
				receiveArgs.OnFailure(new TcpReceiveFailureArgs
				{
					DynamicProperties = receiveArgs.DynamicProperties,
					State = receiveArgs.State,
					Socket = this,
					Timeout = receiveArgs.Timeout,
					Exception = exception,
					TimedOut = timedOut
				});
			}
		}

		private void RaiseReceiveComplete(TcpReceiveArgs receiveArgs)
		{
			if (receiveArgs.OnComplete != null)
			{
				receiveArgs.OnComplete(new TcpReceiveCompleteArgs
				{
					DynamicProperties = receiveArgs.DynamicProperties,
					State = receiveArgs.State,
					Socket = this,
					Timeout = receiveArgs.Timeout
				});
			}
		}
	}
}
