using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace VALMEBEX
{
	/// <summary>
	/// A UDP socket with the asynchronous calls of the Udp*Args classes. Once receiving has started,
	/// packets that arrive while no receive is pending wait in a queue of at most MaxQueuedPackets
	/// (the oldest are discarded first), so a receive can complete synchronously.
	/// </summary>
	public class UdpSocket
	{
		private const int ReceiveBufferSize = 65536;

		private class Packet
		{
			public byte[] Buffer;
			public IPEndPoint RemoteEndPoint;
		}

		private Socket _Socket;
		private bool _IsClosed;
		private bool _Receiving;
		private byte[] _ReceiveBuffer = new byte[ReceiveBufferSize];
		private Queue<Packet> _Queue = new Queue<Packet>();
		private UdpReceiveArgs _PendingReceiveArgs;
		private int _DiscardedPacketCount;
		private object _ReceiveLock = new object();

		/// <summary>
		/// Creates a UDP socket.
		/// </summary>
		/// <param name="ipv6">Whether the socket uses IPv6.</param>
		public UdpSocket(bool ipv6)
		{
			IPv6 = ipv6;
			_Socket = new Socket(ipv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
		}

		/// <summary>
		/// Gets whether the socket uses IPv6.
		/// </summary>
		public bool IPv6 { get; private set; }

		/// <summary>
		/// Gets or sets the largest number of received packets kept while no receive is pending.
		/// Zero or less keeps them all.
		/// </summary>
		public int MaxQueuedPackets { get; set; }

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
				IPEndPoint endPoint = GetLocalEndPoint();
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
				IPEndPoint endPoint = GetLocalEndPoint();
				return (endPoint == null) ? 0 : endPoint.Port;
			}
		}

		/// <summary>
		/// Binds the socket to a local IP address and port.
		/// </summary>
		/// <param name="ipAddress">The IP address.</param>
		/// <param name="port">The port. If zero, a free port is used.</param>
		/// <param name="addressInUse">Set when the address is already in use.</param>
		/// <returns>Whether the socket was bound.</returns>
		public bool Bind(string ipAddress, int port, out bool addressInUse)
		{
			addressInUse = false;
			try
			{
				// Mono turns SO_REUSEADDR on by default, which lets two UDP sockets share a port.
				_Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
				_Socket.Bind(new IPEndPoint(IPAddress.Parse(ipAddress), port));
				return true;
			}
			catch (SocketException ex)
			{
				if (ex.SocketErrorCode == SocketError.AddressAlreadyInUse)
				{
					addressInUse = true;
					return false;
				}
				throw;
			}
		}

		/// <summary>
		/// Sends a packet.
		/// </summary>
		/// <returns>The number of bytes sent.</returns>
		public int Send(byte[] buffer, string ipAddress, int port)
		{
			return _Socket.SendTo(buffer, new IPEndPoint(IPAddress.Parse(ipAddress), port));
		}

		/// <summary>
		/// Sends a packet asynchronously.
		/// </summary>
		/// <param name="sendArgs">The UdpSendArgs to use.</param>
		public void SendAsync(UdpSendArgs sendArgs)
		{
			try
			{
				_Socket.BeginSendTo(sendArgs.Buffer, 0, sendArgs.Buffer.Length, SocketFlags.None, new IPEndPoint(IPAddress.Parse(sendArgs.IPAddress), sendArgs.Port), (asyncResult) =>
				{
					Exception exception = null;
					try
					{
						_Socket.EndSendTo(asyncResult);
					}
					catch (Exception ex)
					{
						exception = ex;
					}
					SendDone(sendArgs, exception);
				}, null);
			}
			catch (Exception ex)
			{
				SendDone(sendArgs, ex);
			}
		}

		private void SendDone(UdpSendArgs sendArgs, Exception exception)
		{
			try
			{
				try
				{
					if (exception == null)
					{
						try
						{
							if (sendArgs.OnSuccess != null)
							{
								sendArgs.OnSuccess(new UdpSendSuccessArgs
								{
									DynamicProperties = sendArgs.DynamicProperties,
									State = sendArgs.State,
									Socket = this,
									Buffer = sendArgs.Buffer,
									IPAddress = sendArgs.IPAddress,
									Port = sendArgs.Port
								});
							}
						}
						catch (Exception ex)
						{
							exception = ex;
						}
					}
					if (exception != null && sendArgs.OnFailure != null)
					{
						sendArgs.OnFailure(new UdpSendFailureArgs
						{
							DynamicProperties = sendArgs.DynamicProperties,
							State = sendArgs.State,
							Socket = this,
							Buffer = sendArgs.Buffer,
							IPAddress = sendArgs.IPAddress,
							Port = sendArgs.Port,
							Exception = exception
						});
					}
				}
				finally
				{
					if (sendArgs.OnComplete != null)
					{
						sendArgs.OnComplete(new UdpSendCompleteArgs
						{
							DynamicProperties = sendArgs.DynamicProperties,
							State = sendArgs.State,
							Socket = this,
							Buffer = sendArgs.Buffer,
							IPAddress = sendArgs.IPAddress,
							Port = sendArgs.Port
						});
					}
				}
			}
			catch (Exception ex)
			{
				Log.Error("Unhandled exception in a UDP socket send handler.", ex);
			}
		}

		/// <summary>
		/// Receives the next packet. If one is queued (or the socket is closed), the call completes
		/// synchronously: it returns true with the success (or failure) and complete args set, and
		/// raises no handlers. Otherwise it returns false, and the handlers of the args are raised
		/// when a packet arrives. An unbound socket is bound to any address first.
		/// </summary>
		public bool ReceiveAsync(UdpReceiveArgs receiveArgs, out UdpReceiveSuccessArgs successArgs, out UdpReceiveFailureArgs failureArgs, out UdpReceiveCompleteArgs completeArgs)
		{
			successArgs = null;
			failureArgs = null;
			completeArgs = null;
			bool start = false;
			lock (_ReceiveLock)
			{
				if (_Queue.Count > 0 || _IsClosed)
				{
					if (_Queue.Count > 0)
					{
						successArgs = CreateReceiveSuccessArgs(receiveArgs, _Queue.Dequeue());
					}
					else
					{
						failureArgs = CreateReceiveFailureArgs(receiveArgs, new Exception("Socket closed."));
					}
					completeArgs = CreateReceiveCompleteArgs(receiveArgs);
					return true;
				}
				_PendingReceiveArgs = receiveArgs;
				if (!_Receiving)
				{
					_Receiving = true;
					start = true;
				}
			}
			if (start)
			{
				if (!_Socket.IsBound)
				{
					_Socket.Bind(new IPEndPoint(IPv6 ? IPAddress.IPv6Any : IPAddress.Any, 0));
				}
				BeginReceive();
			}
			return false;
		}

		private void BeginReceive()
		{
			EndPoint remoteEndPoint = new IPEndPoint(IPv6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
			try
			{
				_Socket.BeginReceiveFrom(_ReceiveBuffer, 0, _ReceiveBuffer.Length, SocketFlags.None, ref remoteEndPoint, ReceiveCallback, null);
			}
			catch (Exception ex)
			{
				ReceiveError(ex);
			}
		}

		private void ReceiveCallback(IAsyncResult asyncResult)
		{
			EndPoint remoteEndPoint = new IPEndPoint(IPv6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
			Packet packet;
			try
			{
				int length = _Socket.EndReceiveFrom(asyncResult, ref remoteEndPoint);
				packet = new Packet { Buffer = new byte[length], RemoteEndPoint = (IPEndPoint)remoteEndPoint };
				Array.Copy(_ReceiveBuffer, 0, packet.Buffer, 0, length);
			}
			catch (SocketException ex)
			{
				if (!_IsClosed && ex.SocketErrorCode == SocketError.ConnectionReset)
				{
					// An ICMP port unreachable for an earlier send (Windows); keep receiving.
					BeginReceive();
					return;
				}
				ReceiveError(ex);
				return;
			}
			catch (Exception ex)
			{
				ReceiveError(ex);
				return;
			}

			UdpReceiveArgs receiveArgs;
			lock (_ReceiveLock)
			{
				receiveArgs = _PendingReceiveArgs;
				_PendingReceiveArgs = null;
				if (receiveArgs == null)
				{
					_Queue.Enqueue(packet);
					while (MaxQueuedPackets > 0 && _Queue.Count > MaxQueuedPackets)
					{
						_Queue.Dequeue();
						_DiscardedPacketCount++;
					}
				}
			}
			BeginReceive();

			if (receiveArgs != null)
			{
				UdpReceiveSuccessArgs successArgs;
				lock (_ReceiveLock)
				{
					successArgs = CreateReceiveSuccessArgs(receiveArgs, packet);
				}
				RaiseReceive(receiveArgs, successArgs, null);
			}
		}

		private void ReceiveError(Exception exception)
		{
			UdpReceiveArgs receiveArgs;
			lock (_ReceiveLock)
			{
				receiveArgs = _PendingReceiveArgs;
				_PendingReceiveArgs = null;
				// The next ReceiveAsync starts receiving again.
				_Receiving = false;
			}
			if (receiveArgs != null)
			{
				RaiseReceive(receiveArgs, null, CreateReceiveFailureArgs(receiveArgs, _IsClosed ? new Exception("Socket closed.") : exception));
			}
		}

		private void RaiseReceive(UdpReceiveArgs receiveArgs, UdpReceiveSuccessArgs successArgs, UdpReceiveFailureArgs failureArgs)
		{
			try
			{
				try
				{
					if (successArgs != null)
					{
						if (receiveArgs.OnSuccess != null)
						{
							receiveArgs.OnSuccess(successArgs);
						}
					}
					else if (receiveArgs.OnFailure != null)
					{
						receiveArgs.OnFailure(failureArgs);
					}
				}
				finally
				{
					if (receiveArgs.OnComplete != null)
					{
						receiveArgs.OnComplete(CreateReceiveCompleteArgs(receiveArgs));
					}
				}
			}
			catch (Exception ex)
			{
				Log.Error("Unhandled exception in a UDP socket receive handler.", ex);
			}
		}

		private UdpReceiveSuccessArgs CreateReceiveSuccessArgs(UdpReceiveArgs receiveArgs, Packet packet)
		{
			// Reports the packets discarded since the last packet was handed out.
			int discardedPacketCount = _DiscardedPacketCount;
			_DiscardedPacketCount = 0;
			return new UdpReceiveSuccessArgs
			{
				DynamicProperties = receiveArgs.DynamicProperties,
				State = receiveArgs.State,
				Socket = this,
				Buffer = packet.Buffer,
				RemoteIPAddress = packet.RemoteEndPoint.Address.ToString(),
				RemotePort = packet.RemoteEndPoint.Port,
				DiscardedPacketCount = discardedPacketCount
			};
		}

		private UdpReceiveFailureArgs CreateReceiveFailureArgs(UdpReceiveArgs receiveArgs, Exception exception)
		{
			return new UdpReceiveFailureArgs
			{
				DynamicProperties = receiveArgs.DynamicProperties,
				State = receiveArgs.State,
				Socket = this,
				Exception = exception
			};
		}

		private UdpReceiveCompleteArgs CreateReceiveCompleteArgs(UdpReceiveArgs receiveArgs)
		{
			return new UdpReceiveCompleteArgs
			{
				DynamicProperties = receiveArgs.DynamicProperties,
				State = receiveArgs.State,
				Socket = this
			};
		}

		/// <summary>
		/// Closes the socket. A pending receive ends in its failure handler.
		/// </summary>
		public void Close()
		{
			UdpReceiveArgs receiveArgs;
			lock (_ReceiveLock)
			{
				if (_IsClosed)
				{
					return;
				}
				_IsClosed = true;
				receiveArgs = _PendingReceiveArgs;
				_PendingReceiveArgs = null;
				_Queue.Clear();
			}
			try
			{
				_Socket.Close();
			}
			catch (Exception) { }
			if (receiveArgs != null)
			{
				RaiseReceive(receiveArgs, null, CreateReceiveFailureArgs(receiveArgs, new Exception("Socket closed.")));
			}
		}

		private IPEndPoint GetLocalEndPoint()
		{
			try
			{
				return (IPEndPoint)_Socket.LocalEndPoint;
			}
			catch (Exception)
			{
				return null;
			}
		}
	}
}
