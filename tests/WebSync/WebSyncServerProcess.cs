/*
 * Runs the WebSync server executable under mono as a child process on a free loopback port. It
 * also gives tests blocking helpers to connect, subscribe and disconnect clients. The constructor
 * picks the port and starts the process, and Start blocks until the first output line contains
 * "listening". Stop kills the process and clears the shared Process field, so Restart brings the
 * server back on the same Port and Url. Each helper turns a callback API into a blocking call with
 * a ManualResetEventSlim and a 5-second wait, then asserts on the outcome.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using VALMEBEX.WebSync;
using Xunit;

namespace VALMEBEX.Tests.WebSync
{
    /// <summary>
    /// Starts the stand-in WebSync server (stubs/WebSyncServer) with mono on a free loopback port, and stops it.
    /// </summary>
    public sealed class WebSyncServerProcess : IDisposable
    {
        private Process Process;

        public WebSyncServerProcess()
        {
            // Port 0 asks the system for any unused port. It is read back and the listener is
            // released so the server can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Start();
        }

        public int Port { get; private set; }

        public string Url { get { return "http://127.0.0.1:" + Port + "/websync.ashx"; } }

        public void Start()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebSyncServer.exe");
            // The executable path is quoted so a base directory containing spaces stays one
            // argument.
            Process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + Port + " 5000")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            });
            // ReadLine runs on a task so the 8-second wait can give up. A null result means the
            // output closed before any line was written.
            Task<string> line = Task.Run(() => Process.StandardOutput.ReadLine());
            if (!line.Wait(8000) || line.Result == null || !line.Result.Contains("listening"))
            {
                // Stopping first means a failed start leaves no running process behind.
                Stop();
                throw new Exception("The stand-in WebSync server did not start.");
            }
        }

        public void Restart()
        {
            Stop();
            Start();
        }

        public void Stop()
        {
            // Nothing is running after a previous Stop or a failed Start, so calling Stop or
            // Dispose again is a no-op.
            if (Process == null) return;
            // InvalidOperationException from checking or killing an already-ended process is
            // swallowed so disposal still runs.
            try
            {
                if (!Process.HasExited)
                {
                    Process.Kill();
                    Process.WaitForExit(5000);
                }
            }
            catch (InvalidOperationException) { }
            Process.Dispose();
            Process = null;
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>Connects a new client (long polling unless webSockets is set) and waits for the result.</summary>
        public Client Connect(bool webSockets = false)
        {
            // The flag is inverted, so the default argument gives a long-polling client.
            var client = new Client(Url) { DisableWebSockets = !webSockets };
            var done = new ManualResetEventSlim();
            Exception error = null;
            // A failure without an exception still records one, so the Assert.Null below fails for
            // any failed connect.
            client.Connect(new ConnectArgs
            {
                OnSuccess = e => done.Set(),
                OnFailure = e => { error = e.Exception ?? new Exception("connect failed"); done.Set(); }
            });
            Assert.True(done.Wait(5000), "connect timed out");
            Assert.Null(error);
            return client;
        }

        /// <summary>Subscribes and waits for the server's answer.</summary>
        public static void Subscribe(Client client, SubscribeArgs args)
        {
            var done = new ManualResetEventSlim();
            Exception error = null;
            // These assignments replace any OnSuccess or OnFailure the caller already put on args.
            args.OnSuccess = e => done.Set();
            args.OnFailure = e => { error = e.Exception; done.Set(); };
            client.Subscribe(args);
            Assert.True(done.Wait(5000), "subscribe timed out");
            Assert.Null(error);
        }

        /// <summary>Disconnects and waits until the client is done.</summary>
        public static void Disconnect(Client client)
        {
            var done = new ManualResetEventSlim();
            client.Disconnect(new DisconnectArgs { OnComplete = e => done.Set() });
            // The wait result is not asserted, so a disconnect that never completes only costs 5
            // seconds.
            done.Wait(5000);
        }
    }
}
