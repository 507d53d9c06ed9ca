/*
 * Runs a TURN server as a child process for the loopback tests. The constructor picks a free UDP
 * port, creates a private temp folder for the server's files and starts the process with long-term
 * credentials. It then waits until a STUN binding request is answered. Tests read the server log
 * through ReadLog. Dispose kills the process and deletes the folder; the constructor calls Dispose
 * itself and throws if the server never answers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace VALMEBEX.Tests.Turn
{
    /// <summary>
    /// Debian's coturn (apt package "coturn"), started on 127.0.0.1 at a free port with one
    /// long-term-credential user, loopback peers allowed, no TLS and no CLI, its database, log and
    /// pid file in a private temp folder. Stopped (by its own process id) when disposed.
    /// </summary>
    public sealed class LocalTurnServer : IDisposable
    {
        /// <summary>
        /// Given to the server through --user and --realm, and used by the tests as relay
        /// credentials.
        /// </summary>
        public const string Username = "peer";
        public const string Password = "relay-secret";
        public const string Realm = "turn.test";

        private readonly Process process;
        private readonly string folder;

        public int Port { get; private set; }

        public string Address { get { return "127.0.0.1:" + Port; } }

        public string LogFile { get { return Path.Combine(folder, "turn.log"); } }

        public LocalTurnServer()
        {
            folder = Path.Combine(Path.GetTempPath(), "turn-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Binding port 0 lets the OS pick a free port; the socket is closed again before the
            // server starts so the server can bind that same port.
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                Port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            }
            string arguments = string.Join(" ", new[]
            {
                "-n", "--listening-ip=127.0.0.1", "--relay-ip=127.0.0.1", "--listening-port=" + Port,
                "--allow-loopback-peers", "--no-cli", "--no-tls", "--no-dtls", "--no-tcp-relay", "--no-rfc5780",
                "--lt-cred-mech", "--user=" + Username + ":" + Password, "--realm=" + Realm, "--log-binding", "--verbose",
                "--db=" + Path.Combine(folder, "turndb"), "--pidfile=" + Path.Combine(folder, "turn.pid"),
                "--log-file=" + LogFile, "--simple-log", "--no-stdout-log"
            });
            process = Process.Start(new ProcessStartInfo("turnserver", arguments) { UseShellExecute = false });
            if (!Ready())
            {
                Dispose();
                throw new InvalidOperationException("coturn did not answer on " + Address + " (is the coturn package installed?)");
            }
        }

        /// <summary>
        /// Waits (up to 5 s) until the server answers a plain STUN binding request.
        /// </summary>
        private bool Ready()
        {
            var request = new byte[20];
            // A 20-byte STUN header: message type 0x0001 (binding request) in bytes 0-1, a body
            // length of 0, and the RFC 5389 magic cookie in bytes 4-7.
            request[1] = 0x01;
            new byte[] { 0x21, 0x12, 0xA4, 0x42 }.CopyTo(request, 4);
            using (var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                client.Client.ReceiveTimeout = 100;
                // At most 50 tries with a 100 ms receive timeout each, about 5 s, stopping early
                // once the process has exited.
                for (int i = 0; i < 50 && !process.HasExited; i++)
                {
                    client.Send(request, request.Length, new IPEndPoint(IPAddress.Loopback, Port));
                    try
                    {
                        var from = new IPEndPoint(IPAddress.Any, 0);
                        // Any reply of at least a STUN header's 20 bytes counts as ready; a
                        // receive timeout throws SocketException, which is swallowed so the
                        // request is sent again.
                        if (client.Receive(ref from).Length >= 20)
                        {
                            return true;
                        }
                    }
                    catch (SocketException)
                    {
                    }
                }
            }
            return false;
        }

        public string ReadLog()
        {
            // ReadWrite sharing lets the log be opened while the server still holds it open for
            // writing.
            using (var stream = new System.IO.FileStream(LogFile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        public void Dispose()
        {
            try
            {
                // InvalidOperationException from the process calls is ignored so the folder is
                // still removed.
                if (!process.HasExited)
                {
                    process.Kill();
                    process.WaitForExit(5000);
                }
            }
            catch (InvalidOperationException)
            {
            }
            try
            {
                // Deletes the folder and everything in it; an IOException, such as a file still
                // held open, leaves it behind instead of failing Dispose.
                Directory.Delete(folder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
