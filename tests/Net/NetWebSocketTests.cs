/*
 * Tests the default WebSocketTransfer and the WebSocket class against a hand-written server on a
 * loopback TcpListener. Each server thread accepts one connection and answers the handshake using
 * ReadHandshake. It then either echoes frames in Serve or runs test-specific steps through
 * StartRawServer. Frames are read only in their short form, a 7-bit length followed by a 4-byte
 * mask, which is enough for the small payloads used. Serve records opcodes in LastOpcodes and sets
 * Closed when a close frame arrives.
 */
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
			// A background thread keeps a server that is still sleeping, or blocked in Accept,
			// from holding the test process open.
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
					string accept = ReadHandshake(stream);
					if (handshake == null)
					{
						// Holding the connection open without replying lets the client's handshake
						// timeout fire.
						Thread.Sleep(10000);
						return;
					}
					Write(stream, Encoding.UTF8.GetBytes(string.Format(handshake, accept)));
					while (true)
					{
						// The opcode is the low four bits of the first byte. ReadByte returns -1
						// at end of stream, and -1 & 15 is 15, which marks the end.
						int opcode = stream.ReadByte() & 15;
						if (opcode == 15)
						{
							// The connection ended.
							return;
						}
						// Masking off the top bit leaves the 7-bit payload length. Client frames
						// carry a mask, so four mask bytes follow.
						int length = stream.ReadByte() & 127;
						byte[] mask = Read(stream, 4);
						byte[] payload = Read(stream, length);
						for (int i = 0; i < length; i++)
						{
							payload[i] ^= mask[i % 4];
						}
						// A text frame followed by a close frame yields "18", which is what
						// OpenSendReceiveClose expects.
						LastOpcodes += opcode;
						if (opcode == 8)
						{
							Closed.Set();
							return;
						}
						byte[] reply = Encoding.UTF8.GetBytes("echo:" + Encoding.UTF8.GetString(payload));
						// 129 is a final text frame header. The length byte is unmasked, as server
						// frames are, and it only fits replies under 126 bytes.
						Write(stream, new byte[] { 129, (byte)reply.Length });
						Write(stream, reply);
					}
				}
			}
			catch (Exception) { }
		}

		/// <summary>
		/// Reads the handshake request and returns the Sec-WebSocket-Accept value for its key.
		/// </summary>
		private static string ReadHandshake(NetworkStream stream)
		{
			string request = "";
			// Reads one byte at a time, so nothing after the blank line that ends the headers is
			// consumed.
			while (!request.EndsWith("\r\n\r\n"))
			{
				request += (char)stream.ReadByte();
			}
			string key = null;
			foreach (string line in request.Split(new[] { "\r\n" }, StringSplitOptions.None))
			{
				if (line.StartsWith("Sec-WebSocket-Key: "))
				{
					// 19 is the length of "Sec-WebSocket-Key: ", the trailing space included.
					key = line.Substring(19);
				}
			}
			// The accept value is the base64 SHA-1 of the key joined to the fixed GUID from RFC
			// 6455.
			return Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
		}

		/// <summary>
		/// Serves one connection: reads the handshake request, then runs steps with the stream and
		/// the accepting handshake reply.
		/// </summary>
		private void StartRawServer(Action<NetworkStream, string> steps)
		{
			new Thread(() =>
			{
				try
				{
					using (TcpClient client = Listener.AcceptTcpClient())
					{
						NetworkStream stream = client.GetStream();
						// The steps receive the accepting reply instead of it being sent for them,
						// so they decide when it goes out and what follows it in the same write.
						steps(stream, string.Format(Accepted, ReadHandshake(stream)));
					}
				}
				catch (Exception) { }
			}) { IsBackground = true }.Start();
		}

		/// <summary>
		/// Reads one small masked frame from the client and returns its unmasked payload.
		/// </summary>
		private static byte[] ReadClientFrame(NetworkStream stream)
		{
			stream.ReadByte();
			int length = stream.ReadByte() & 127;
			byte[] mask = Read(stream, 4);
			byte[] payload = Read(stream, length);
			for (int i = 0; i < length; i++)
			{
				payload[i] ^= mask[i % 4];
			}
			return payload;
		}

		private static byte[] Read(NetworkStream stream, int length)
		{
			byte[] buffer = new byte[length];
			// Read may return fewer bytes than asked, so this loops until the buffer is full.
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
			// The server echoes the text, and its reply frame becomes the response to this
			// request.
			transfer.SendAsync(new HttpRequestArgs { TextContent = "hello" }, (e) => { response = e; done.Set(); });
			Assert.True(done.WaitOne(5000));
			Assert.Null(response.Exception);
			Assert.Equal("echo:hello", response.TextContent);

			// Shutdown must send a close frame, for which the server records opcode 8 and sets
			// Closed.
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
				// Half a second is far below the silent server's 10-second sleep, so that case
				// fails by handshake timeout.
				transfer.HandshakeTimeout = 500;
				WebSocketOpenFailureArgs failure = null;
				ManualResetEvent done = new ManualResetEvent(false);
				transfer.OnOpenFailure = (e) => { failure = e; done.Set(); };
				transfer.Open(new NameValueCollection());
				Assert.True(done.WaitOne(5000), url);
				Assert.NotNull(failure.Exception);
			}
		}

		[Fact]
		public void FramesSentWithTheHandshakeAreReadAndACloseIsEchoedIntact()
		{
			byte[] echoed = null;
			ManualResetEvent serverDone = new ManualResetEvent(false);
			StartRawServer((stream, handshake) =>
			{
				// The handshake reply, a text frame "hi" and a close frame (1000, "bye") in one write.
				byte[] reply = Encoding.UTF8.GetBytes(handshake);
				byte[] frames = new byte[] { 129, 2, (byte)'h', (byte)'i', 136, 5, 3, 232, (byte)'b', (byte)'y', (byte)'e' };
				// A single write puts the frames in the same read as the handshake reply, so the
				// client must keep the bytes that follow the headers.
				byte[] all = new byte[reply.Length + frames.Length];
				reply.CopyTo(all, 0);
				frames.CopyTo(all, reply.Length);
				Write(stream, all);
				echoed = ReadClientFrame(stream);
				serverDone.Set();
			});
			string text = null;
			WebSocketStreamFailureArgs failure = null;
			ManualResetEvent closed = new ManualResetEvent(false);
			WebSocket socket = new WebSocket(Url.Replace("http://", "ws://"));
			socket.Open(new WebSocketOpenArgs
			{
				HandshakeTimeout = 5000,
				OnReceive = (e) => text = e.TextMessage,
				OnStreamFailure = (e) => { failure = e; closed.Set(); }
			});
			// The close frame ends the stream through OnStreamFailure. Status 1000 maps to Normal,
			// and the reason appears in the message.
			Assert.True(closed.WaitOne(5000), "the frames that came with the handshake were not read");
			Assert.Equal("hi", text);
			Assert.Equal(WebSocketStatusCode.Normal, failure.StatusCode);
			Assert.Equal("Connection closed (bye).", failure.Exception.Message);
			Assert.True(serverDone.WaitOne(5000));
			// The client answers a close with a frame carrying the same status and reason bytes.
			Assert.Equal(new byte[] { 3, 232, (byte)'b', (byte)'y', (byte)'e' }, echoed);
		}

		[Fact]
		public void ASendWhileOpeningReachesTheServerOnce()
		{
			string received = "";
			ManualResetEvent serverDone = new ManualResetEvent(false);
			StartRawServer((stream, handshake) =>
			{
				// Answers late, so the first send happens while the socket is still opening.
				Thread.Sleep(500);
				Write(stream, Encoding.UTF8.GetBytes(handshake));
				received += Encoding.UTF8.GetString(ReadClientFrame(stream)) + ",";
				Write(stream, new byte[] { 129, 3, (byte)'a', (byte)'c', (byte)'k' });
				// If the early message had been sent again it would be read here, giving
				// "early,early" instead.
				received += Encoding.UTF8.GetString(ReadClientFrame(stream));
				serverDone.Set();
			});
			ManualResetEvent acked = new ManualResetEvent(false);
			WebSocket socket = new WebSocket(Url.Replace("http://", "ws://"));
			socket.Open(new WebSocketOpenArgs
			{
				HandshakeTimeout = 5000,
				OnReceive = (e) => acked.Set()
			});
			socket.Send(new WebSocketSendArgs { TextMessage = "early" });
			// The second send waits until the server has the first, so a repeat of it would come next.
			Assert.True(acked.WaitOne(5000), "the send while opening did not reach the server");
			socket.Send(new WebSocketSendArgs { TextMessage = "late" });
			Assert.True(serverDone.WaitOne(5000), "the server got: " + received);
			Assert.Equal("early,late", received);
			socket.Close();
		}
	}
}
