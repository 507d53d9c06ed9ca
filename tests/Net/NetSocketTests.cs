/*
 * Exercises the library's TcpSocket and UdpSocket on the loopback address, against plain .NET
 * sockets or against each other. Async calls report through OnSuccess, OnFailure and OnComplete
 * callbacks, and the tests block on a ManualResetEvent for up to 5 seconds. A UDP receive returns
 * true and fills its out arguments when a result is ready at once. It returns false when the
 * result will come through the callbacks.
 */
using System;
using System.Text;
using System.Threading;
using Xunit;

namespace VALMEBEX.Tests.Net
{
	public class NetSocketTests
	{
		[Fact]
		public void TcpConnectSendReceive()
		{
			System.Net.Sockets.TcpListener listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
			listener.Start();
			TcpSocket client = new TcpSocket(false, false);
			ManualResetEvent connectDone = new ManualResetEvent(false);
			client.ConnectAsync(new TcpConnectArgs("127.0.0.1", ((System.Net.IPEndPoint)listener.LocalEndpoint).Port, null, 2000) { OnSuccess = (e) => connectDone.Set() });
			// The OS completes the connection through the listener's backlog, so accepting after
			// ConnectAsync on the same thread does not deadlock.
			System.Net.Sockets.Socket accepted = listener.AcceptSocket();
			Assert.True(connectDone.WaitOne(5000));
			// The accepted socket's remote port is the client's ephemeral port, so LocalPort must
			// report the port that was actually bound.
			Assert.Equal(client.LocalPort, ((System.Net.IPEndPoint)accepted.RemoteEndPoint).Port);

			ManualResetEvent sent = new ManualResetEvent(false);
			client.SendAsync(new TcpSendArgs(Encoding.UTF8.GetBytes("ping"), null, 2000) { OnSuccess = (e) => sent.Set() });
			byte[] buffer = new byte[4];
			// A receive timeout makes a missing send fail the test instead of hanging it.
			accepted.ReceiveTimeout = 5000;
			Assert.Equal("ping", Encoding.UTF8.GetString(buffer, 0, accepted.Receive(buffer)));
			Assert.True(sent.WaitOne(5000));
			accepted.Send(Encoding.UTF8.GetBytes("pong"));
			Assert.Equal("pong", Receive(client));

			client.Close();
			accepted.Close();
			listener.Stop();
		}

		private static string Receive(TcpSocket socket)
		{
			string text = null;
			ManualResetEvent done = new ManualResetEvent(false);
			// done is set on completion whatever the outcome, so a failed receive returns null and
			// the caller's comparison fails.
			socket.ReceiveAsync(new TcpReceiveArgs(null, 2000) { OnSuccess = (e) => text = Encoding.UTF8.GetString(e.Buffer), OnComplete = (e) => done.Set() });
			Assert.True(done.WaitOne(5000));
			return text;
		}

		[Fact]
		public void TcpRefusalAndReceiveTimeoutEndInFailure()
		{
			TcpSocket client = new TcpSocket(false, false);
			TcpConnectFailureArgs connectFailure = null;
			ManualResetEvent done = new ManualResetEvent(false);
			// Nothing listens on a freshly freed port, so the connection is refused and the
			// failure must not be reported as a timeout.
			client.ConnectAsync(new TcpConnectArgs("127.0.0.1", NetHttpTests.FreePort(), null, 2000) { OnFailure = (e) => connectFailure = e, OnComplete = (e) => done.Set() });
			Assert.True(done.WaitOne(5000));
			Assert.NotNull(connectFailure.Exception);
			Assert.False(connectFailure.TimedOut);

			// A server that accepts and never sends.
			System.Net.Sockets.TcpListener listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
			listener.Start();
			client = new TcpSocket(false, false);
			done.Reset();
			// The backlog completes this connection even though AcceptSocket is never called, so
			// the client connects but no data ever arrives.
			client.ConnectAsync(new TcpConnectArgs("127.0.0.1", ((System.Net.IPEndPoint)listener.LocalEndpoint).Port, null, 2000) { OnComplete = (e) => done.Set() });
			Assert.True(done.WaitOne(5000));
			TcpReceiveFailureArgs receiveFailure = null;
			done.Reset();
			// With a 300 ms limit the receive times out, and the socket ends up closed.
			client.ReceiveAsync(new TcpReceiveArgs(null, 300) { OnFailure = (e) => receiveFailure = e, OnComplete = (e) => done.Set() });
			Assert.True(done.WaitOne(5000));
			Assert.True(receiveFailure.TimedOut);
			Assert.True(client.IsClosed);
			listener.Stop();
		}

		[Fact]
		public void UdpSendReceive()
		{
			bool inUse;
			UdpSocket a = new UdpSocket(false);
			UdpSocket b = new UdpSocket(false);
			// Binding port 0 leaves the choice to the system. LocalPort then gives the port that
			// is used below.
			Assert.True(a.Bind("127.0.0.1", 0, out inUse) && b.Bind("127.0.0.1", 0, out inUse));

			UdpReceiveSuccessArgs received = null, syncSuccess;
			UdpReceiveFailureArgs syncFailure;
			UdpReceiveCompleteArgs syncComplete;
			ManualResetEvent done = new ManualResetEvent(false);
			UdpReceiveArgs receiveArgs = new UdpReceiveArgs(null) { OnSuccess = (e) => { received = e; done.Set(); } };
			// False, because nothing is queued yet, so the result arrives through OnSuccess.
			Assert.False(b.ReceiveAsync(receiveArgs, out syncSuccess, out syncFailure, out syncComplete));
			a.SendAsync(new UdpSendArgs(Encoding.UTF8.GetBytes("hi"), "127.0.0.1", b.LocalPort, null));
			Assert.True(done.WaitOne(5000));
			Assert.Equal("hi", Encoding.UTF8.GetString(received.Buffer));
			Assert.Equal(a.LocalPort, received.RemotePort);
			a.Close();
			b.Close();
		}

		[Fact]
		public void UdpQueueDiscardsOldestAndBindReportsAddressInUse()
		{
			bool inUse;
			UdpSocket a = new UdpSocket(false);
			UdpSocket b = new UdpSocket(false) { MaxQueuedPackets = 2 };
			Assert.True(a.Bind("127.0.0.1", 0, out inUse) && b.Bind("127.0.0.1", 0, out inUse));
			// A third socket on b's port fails to bind and reports the address as in use.
			Assert.False(new UdpSocket(false).Bind("127.0.0.1", b.LocalPort, out inUse));
			Assert.True(inUse);

			UdpReceiveSuccessArgs success;
			UdpReceiveFailureArgs failure;
			UdpReceiveCompleteArgs complete;
			ManualResetEvent done = new ManualResetEvent(false);
			Assert.False(b.ReceiveAsync(new UdpReceiveArgs(null) { OnComplete = (e) => done.Set() }, out success, out failure, out complete));
			// With one receive pending and room for two queued packets, four datagrams overflow
			// the queue by one.
			foreach (string text in new[] { "0", "1", "2", "3" })
			{
				a.Send(Encoding.UTF8.GetBytes(text), "127.0.0.1", b.LocalPort);
			}
			Assert.True(done.WaitOne(5000));
			Thread.Sleep(300);
			// "0" went to the pending receive; "1" was discarded from the queue of two.
			Assert.True(b.ReceiveAsync(new UdpReceiveArgs(null), out success, out failure, out complete));
			Assert.Equal("2", Encoding.UTF8.GetString(success.Buffer));
			Assert.Equal(1, success.DiscardedPacketCount);

			b.Close();
			// After Close the receive completes at once with a failure rather than waiting.
			Assert.True(b.ReceiveAsync(new UdpReceiveArgs(null), out success, out failure, out complete));
			Assert.NotNull(failure.Exception);
			a.Close();
		}
	}
}
