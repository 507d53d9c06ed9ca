/*
 * Runs the default HttpTransfer against a local HttpListener that replies with the request method
 * and body. The constructor picks a free port and starts an accept loop in Serve. Serve re-arms
 * itself before handling each request, so a held /hold request does not stop the others. Dispose
 * releases any held requests and closes the listener.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace VALMEBEX.Tests.Net
{
	/// <summary>
	/// The default HttpTransfer against an HttpListener on 127.0.0.1. A request to /hold is answered
	/// only once the test releases it, like a long poll.
	/// </summary>
	public class NetHttpTests : IDisposable
	{
		private HttpListener Listener = new HttpListener();
		/// <summary>
		/// Never reset, so once it is set every later /hold request is answered at once.
		/// </summary>
		private ManualResetEvent Release = new ManualResetEvent(false);
		private string Url;

		public NetHttpTests()
		{
			Url = "http://127.0.0.1:" + FreePort() + "/";
			Listener.Prefixes.Add(Url);
			Listener.Start();
			Listener.BeginGetContext(Serve, null);
		}

		public void Dispose()
		{
			// Set before Close so that handlers waiting on /hold finish instead of waiting out
			// their 10 seconds.
			Release.Set();
			Listener.Close();
		}

		/// <summary>
		/// Binds port 0 so the system picks a free port, then frees it again. The result serves
		/// both as the listener's URL and as a port that nothing listens on.
		/// </summary>
		internal static int FreePort()
		{
			TcpListener listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		private void Serve(IAsyncResult asyncResult)
		{
			HttpListenerContext context;
			try
			{
				context = Listener.EndGetContext(asyncResult);
				// Accepting the next request before serving this one lets several requests, held
				// ones included, run side by side.
				Listener.BeginGetContext(Serve, null);
			}
			catch (Exception)
			{
				// EndGetContext throws once Dispose has closed the listener, which ends the loop.
				return;
			}
			string body = new StreamReader(context.Request.InputStream).ReadToEnd();
			if (context.Request.Url.AbsolutePath == "/hold")
			{
				Release.WaitOne(10000);
			}
			// A POST with the body hello is answered with "POST hello".
			byte[] reply = Encoding.UTF8.GetBytes(context.Request.HttpMethod + " " + body);
			context.Response.Headers["X-Test"] = "yes";
			context.Response.OutputStream.Write(reply, 0, reply.Length);
			context.Response.Close();
		}

		[Fact]
		public void PostGetsResponse()
		{
			bool created = false, received = false;
			HttpResponseArgs response = HttpTransferFactory.GetHttpTransfer().Send(new HttpRequestArgs
			{
				Url = Url,
				TextContent = "hello",
				OnRequestCreated = (e) => created = e.Request != null,
				OnResponseReceived = (e) => received = e.Content.Length > 0
			});
			Assert.Null(response.Exception);
			Assert.Equal(200, response.StatusCode);
			Assert.Equal("POST hello", response.TextContent);
			Assert.Equal("yes", response.Headers["X-Test"]);
			Assert.True(created && received);
		}

		[Fact]
		public void PostGetsResponseAsync()
		{
			HttpResponseArgs response = null;
			ManualResetEvent done = new ManualResetEvent(false);
			HttpTransferFactory.GetHttpTransfer().SendAsync(new HttpRequestArgs { Url = Url, TextContent = "hello" }, (e) => { response = e; done.Set(); });
			Assert.True(done.WaitOne(5000));
			Assert.Null(response.Exception);
			Assert.Equal("POST hello", response.TextContent);
		}

		[Fact]
		public void HeldPollsDoNotStarveOtherRequests()
		{
			HttpTransfer transfer = HttpTransferFactory.GetHttpTransfer();
			// Two requests are left held, and the third must still be answered within its 3000 ms
			// timeout. The transfer therefore needs room for at least three requests at once to
			// the same host.
			transfer.SendAsync(new HttpRequestArgs { Url = Url + "hold", TextContent = "1" }, (e) => { });
			transfer.SendAsync(new HttpRequestArgs { Url = Url + "hold", TextContent = "2" }, (e) => { });
			Thread.Sleep(300);
			HttpResponseArgs response = transfer.Send(new HttpRequestArgs { Url = Url, TextContent = "3", Timeout = 3000 });
			Assert.Null(response.Exception);
			Assert.Equal("POST 3", response.TextContent);
		}

		[Fact]
		public void BurstOfAsyncPostsAllAnswered()
		{
			// Each async POST writes its body without blocking a pool thread, or a burst starves
			// the pool that Mono's own request work runs on, and the requests time out.
			HttpTransfer transfer = HttpTransferFactory.GetHttpTransfer();
			int answered = 0, failed = 0;
			ManualResetEvent done = new ManualResetEvent(false);
			for (int i = 0; i < 200; i++)
			{
				transfer.SendAsync(new HttpRequestArgs { Url = Url, TextContent = "x", Timeout = 4000 }, (e) =>
				{
					if (e.Exception != null) Interlocked.Increment(ref failed);
					// The 200th callback sets done whether it failed or not. Failures are counted
					// separately and must be zero.
					if (Interlocked.Increment(ref answered) == 200) done.Set();
				});
			}
			Assert.True(done.WaitOne(8000));
			Assert.Equal(0, failed);
		}

		[Fact]
		public void TimeoutAndRefusalEndInFailure()
		{
			HttpTransfer transfer = HttpTransferFactory.GetHttpTransfer();
			string refusedUrl = "http://127.0.0.1:" + FreePort() + "/";
			// There are two ways to fail here. /hold outlasts the 500 ms timeout, and the freed
			// port refuses the connection.
			foreach (string url in new[] { Url + "hold", refusedUrl })
			{
				DateTime start = DateTime.UtcNow;
				HttpResponseArgs response = transfer.Send(new HttpRequestArgs { Url = url, TextContent = "x", Timeout = 500 });
				Assert.NotNull(response.Exception);

				HttpResponseArgs asyncResponse = null;
				ManualResetEvent done = new ManualResetEvent(false);
				transfer.SendAsync(new HttpRequestArgs { Url = url, TextContent = "x", Timeout = 500 }, (e) => { asyncResponse = e; done.Set(); });
				Assert.True(done.WaitOne(5000));
				Assert.NotNull(asyncResponse.Exception);
				// Both the sync and the async attempt must finish within 5 seconds of start.
				Assert.True((DateTime.UtcNow - start).TotalSeconds < 5);
			}
		}
	}
}
