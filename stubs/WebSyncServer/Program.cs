// Stand-in for the messaging server that the WebSync client talks to; the real server is not part of
// this repository and cannot be had here. This file starts it: it listens on 127.0.0.1 at the port
// given on the command line and serves each connection on its own thread (see Connection.cs, Hub.cs).
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace WebSyncServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port, timeout = 25000;
            if (args.Length < 1 || !int.TryParse(args[0], out port) || (args.Length > 1 && !int.TryParse(args[1], out timeout)))
            {
                Console.Error.WriteLine("Usage: mono WebSyncServer.exe <port> [pollTimeoutMs]");
                return 1;
            }
            var hub = new Hub(timeout);
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            Console.WriteLine("WebSync stand-in server listening on http://127.0.0.1:{0}/", port);
            while (true)
            {
                TcpClient tcp = listener.AcceptTcpClient();
                new Thread(() => new Connection(tcp, hub).Run()) { IsBackground = true }.Start();
            }
        }
    }
}
