using System;

namespace VALMEBEX.IceLink
{
	/// <summary>
	/// A managed datagram socket.
	/// </summary>
	public abstract class DatagramSocket :
		ManagedSocket
	{
		private static ILog _log = Log.GetLogger(typeof(DatagramSocket));

		/// <summary>
		/// Returns the size of the operating system's send buffer.
		/// </summary>
		public abstract int SendBufferSize { get; }

		/// <summary>
		/// Returns the size of the operating system's receive buffer.
		/// </summary>
		public abstract int ReceiveBufferSize { get; }

		/// <summary>
		/// Sends the specified bytes to the specified IP address and port.
		/// </summary>
		/// <param name="buffer">The argument.</param>
		/// <param name="ipAddress">The IP address.</param>
		/// <param name="port">The port.</param>
		/// <returns></returns>
		public abstract Error Send(DataBuffer buffer, string ipAddress, int port);

		/// <summary>
		/// Receives up to the operating system's receive buffer size in bytes asynchronously.
		/// May call the same action multiple times if the action is unable to complete
		/// synchronously. Even if you are only interested in the first call, you should
		/// always call Destroy to stop call cycle, unless you reissue another ReceiveAsync call.
		/// Only the most recently set action will be called.
		/// </summary>
		/// <param name="onSuccess">The success callback.</param>
		/// <param name="onFailure">The failure callback.</param>
		public abstract void ReceiveAsync(Action3<DataBuffer, string, int> onSuccess, Action1<Exception> onFailure);

		/// <summary>
		/// Gets or sets the maximum number of packets to queue up when asynchronous reads are in progress.
		/// Applies only to managed datagram sockets.
		/// </summary>
		public abstract int MaxQueuedPackets { get; set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="DatagramSocket" /> class.
		/// </summary>
		protected DatagramSocket()
		{
		}

		/// <summary>
		/// Raises receive success.
		/// </summary>
		/// <param name="callback">The callback.</param>
		/// <param name="buffer">The buffer.</param>
		/// <param name="ipAddress">The IP address.</param>
		/// <param name="port">The port.</param>
		protected virtual void RaiseReceiveSuccess(Action3<DataBuffer, string, int> callback, DataBuffer buffer, string ipAddress, int port)
		{
			// This method is virtual so a subclass can change how a received packet is delivered.
			try
			{
				if (callback != null)
				{
					// The callback is user code; any exception it throws is logged here and not
					// passed back to the receive loop that raised it.
					callback(buffer, ipAddress, port);
				}
			}
			catch (Exception ex)
			{
				// Swallowing the exception keeps one bad callback from ending the receive cycle.
				_log.Error("An unexpected exception was thrown while raising receive success.", ex);
			}
		}

		/// <summary>
		/// Raises receive failure.
		/// </summary>
		/// <param name="callback">The callback.</param>
		/// <param name="exception">The exception.</param>
		protected void RaiseReceiveFailure(Action1<Exception> callback, Exception exception)
		{
			try
			{
				if (callback != null)
				{
					// A null failure callback is skipped, and an exception from the callback is
					// only logged.
					callback(exception);
				}
			}
			catch (Exception ex)
			{
				_log.Error("An unexpected exception was thrown while raising receive failure.", ex);
			}
		}
	}
}
