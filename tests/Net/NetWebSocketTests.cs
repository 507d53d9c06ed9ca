using System;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace VALMEBEX.Tests.Net
{
	/// <summary>
	/// The default WebSocketTransfer against a minimal RFC 6455 server on 127.0.0.1: it answers the
	/// handshake (or refuses it, or stays silent), echoes a text frame as "echo:" + text, and
	/// records the opcode of the frames it gets.
	/// </summary>
	public class NetWebSocketTests : IDisposable
	{
		private const string Accepted = "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {0}\r\n\r\n";
		private TcpListener Listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
		private string LastOpcodes = "";
		private ManualResetEvent Closed = new ManualResetEvent(false);

		public NetWebSocketTests()
		{
			Listener.Start();
		}

		/// <summary>
		/// Serves one connection; a null handshake never answers.
		/// </summary>
		private void StartServer(string handshake)
		{
			new Thread(() => Serve(handshake)) { IsBackground = true }.Start();
		}

		public void Dispose()
		{
			Listener.Stop();
		}

		private string Url
		{
			get { return "http://127.0.0.1:" + ((IPEndPoint)Listener.LocalEndpoint).Port + "/ws?token=1"; }
		}

		private void Serve(string handshake)
		{
			try
			{
				using (TcpClient client = Listener.AcceptTcpClient())
				{
					NetworkStream stream = client.GetStream();
					string request = "";
					while (!request.EndsWith("\r\n\r\n"))
					{
						request += (char)stream.ReadByte();
					}
					string key = null;
					foreach (string line in request.Split(new[] { "\r\n" }, StringSplitOptions.None))
					{
						if (line.StartsWith("Sec-WebSocket-Key: "))
						{
							key = line.Substring(19);
						}
					}
					if (handshake == null)
					{
						Thread.Sleep(10000);
						return;
					}
					string accept = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
					Write(stream, Encoding.UTF8.GetBytes(string.Format(handshake, accept)));
					while (true)
					{
						int opcode = stream.ReadByte() & 15;
						if (opcode == 15)
						{
							// The connection ended.
							return;
						}
						int length = stream.ReadByte() & 127;
						byte[] mask = Read(stream, 4);
						byte[] payload = Read(stream, length);
						for (int i = 0; i < length; i++)
						{
							payload[i] ^= mask[i % 4];
						}
						LastOpcodes += opcode;
						if (opcode == 8)
						{
							Closed.Set();
							return;
						}
						byte[] reply = Encoding.UTF8.GetBytes("echo:" + Encoding.UTF8.GetString(payload));
						Write(stream, new byte[] { 129, (byte)reply.Length });
						Write(stream, reply);
					}
				}
			}
			catch (Exception) { }
		}

		private static byte[] Read(NetworkStream stream, int length)
		{
			byte[] buffer = new byte[length];
			for (int offset = 0; offset < length; )
			{
				offset += stream.Read(buffer, offset, length - offset);
			}
			return buffer;
		}

		private static void Write(NetworkStream stream, byte[] bytes)
		{
			stream.Write(bytes, 0, bytes.Length);
		}

		[Fact]
		public void OpenSendReceiveClose()
		{
			StartServer(Accepted);
			WebSocketTransfer transfer = WebSocketTransferFactory.GetWebSocketTransfer(Url);
			ManualResetEvent opened = new ManualResetEvent(false);
			transfer.OnOpenSuccess = (e) => opened.Set();
			transfer.Open(new NameValueCollection());
			Assert.True(opened.WaitOne(5000));

			HttpResponseArgs response = null;
			ManualResetEvent done = new ManualResetEvent(false);
			transfer.SendAsync(new HttpRequestArgs { TextContent = "hello" }, (e) => { response = e; done.Set(); });
			Assert.True(done.WaitOne(5000));
			Assert.Null(response.Exception);
			Assert.Equal("echo:hello", response.TextContent);

			transfer.Shutdown();
			Assert.True(Closed.WaitOne(5000));
			Assert.Equal("18", LastOpcodes);
		}

		[Fact]
		public void RefusedSilentOrMissingServerRaisesOpenFailure()
		{
			// A 403 reply, no reply at all (handshake timeout), and no server.
			foreach (string handshake in new[] { "HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\n\r\n", null, "refused" })
			{
				string url = Url;
				if (handshake == "refused")
				{
					url = "http://127.0.0.1:" + NetHttpTests.FreePort() + "/ws";
				}
				else
				{
					StartServer(handshake);
				}
				WebSocketTransfer transfer = WebSocketTransferFactory.GetWebSocketTransfer(url);
				transfer.HandshakeTimeout = 500;
				WebSocketOpenFailureArgs failure = null;
				ManualResetEvent done = new ManualResetEvent(false);
				transfer.OnOpenFailure = (e) => { failure = e; done.Set(); };
				transfer.Open(new NameValueCollection());
				Assert.True(done.WaitOne(5000), url);
				Assert.NotNull(failure.Exception);
			}
		}
	}
}
