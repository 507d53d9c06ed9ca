// Stand-in for the messaging server that the WebSync client talks to; the real server is not part of
// this repository and cannot be had here. This file is its HTTP/1.1 and WebSocket (RFC 6455) server
// side, written on a plain TCP connection: POST bodies go to the Hub, and so do WebSocket text frames.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace WebSyncServer
{
    internal class Connection
    {
        private readonly TcpClient Tcp;
        private readonly Hub Hub;
        private Stream Out;
        private BufferedStream In;
        private readonly object WriteLock = new object();
        private volatile bool Closed;

        public Connection(TcpClient tcp, Hub hub)
        {
            Tcp = tcp;
            Hub = hub;
        }

        public void Run()
        {
            try
            {
                // Without it, a reply written as head then body waits out the peer's delayed ACK (about 40 ms).
                Tcp.NoDelay = true;
                Out = Tcp.GetStream();
                In = new BufferedStream(Out);
                while (HandleRequest()) { }
            }
            catch (Exception) { }
            finally
            {
                Closed = true;
                Hub.Wake();
                Tcp.Close();
            }
        }

        private bool HandleRequest()
        {
            string head = ReadHead();
            if (head == null) return false;
            string[] lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] start = lines[0].Split(' ');
            if (start.Length < 3) return false;
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon > 0) headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
            }
            if (Header(headers, "Upgrade").Equals("websocket", StringComparison.OrdinalIgnoreCase))
            {
                RunWebSocket(Header(headers, "Sec-WebSocket-Key"));
                return false;
            }
            if (Header(headers, "Expect").StartsWith("100", StringComparison.Ordinal)) Write("HTTP/1.1 100 Continue\r\n\r\n");
            byte[] body = ReadBody(headers);
            bool keepAlive = !Header(headers, "Connection").Equals("close", StringComparison.OrdinalIgnoreCase);
            if (start[0] != "POST")
            {
                Reply(405, "text/plain", "Messages are sent with POST.", keepAlive);
            }
            else if (Header(headers, "Content-Type").IndexOf("octet-stream", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Reply(415, "text/plain", "Binary batches are not served; send JSON.", keepAlive);
            }
            else
            {
                string reply;
                try
                {
                    reply = Hub.Handle(Encoding.UTF8.GetString(body), () => Closed);
                }
                catch (Exception ex)
                {
                    Reply(400, "text/plain", "Invalid request: " + ex.Message, keepAlive);
                    return keepAlive;
                }
                Reply(200, "application/json", reply, keepAlive);
            }
            return keepAlive;
        }

        private static string Header(Dictionary<string, string> headers, string name)
        {
            string value;
            return headers.TryGetValue(name, out value) ? value : string.Empty;
        }

        private string ReadHead()
        {
            var head = new StringBuilder();
            while (true)
            {
                int b = In.ReadByte();
                if (b < 0) return null;
                head.Append((char)b);
                if (head.Length >= 4 && b == '\n' && head[head.Length - 2] == '\r' && head[head.Length - 3] == '\n' && head[head.Length - 4] == '\r')
                {
                    return head.ToString(0, head.Length - 4);
                }
                if (head.Length > 65536) return null;
            }
        }

        private byte[] ReadBody(Dictionary<string, string> headers)
        {
            if (Header(headers, "Transfer-Encoding").Equals("chunked", StringComparison.OrdinalIgnoreCase))
            {
                var body = new MemoryStream();
                while (true)
                {
                    string sizeLine = ReadLine();
                    int semi = sizeLine.IndexOf(';');
                    int size = Convert.ToInt32(semi >= 0 ? sizeLine.Substring(0, semi) : sizeLine, 16);
                    if (size == 0)
                    {
                        while (ReadLine().Length > 0) { }
                        return body.ToArray();
                    }
                    byte[] chunk = ReadExactly(size);
                    body.Write(chunk, 0, chunk.Length);
                    ReadLine();
                }
            }
            int length;
            return int.TryParse(Header(headers, "Content-Length"), out length) ? ReadExactly(length) : new byte[0];
        }

        private string ReadLine()
        {
            var line = new StringBuilder();
            int b;
            while ((b = In.ReadByte()) >= 0 && b != '\n')
            {
                if (b != '\r') line.Append((char)b);
            }
            if (b < 0) throw new EndOfStreamException();
            return line.ToString();
        }

        private byte[] ReadExactly(long length)
        {
            var buffer = new byte[length];
            int offset = 0;
            while (offset < length)
            {
                int read = In.Read(buffer, offset, (int)length - offset);
                if (read <= 0) throw new EndOfStreamException();
                offset += read;
            }
            return buffer;
        }

        private void Write(string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            lock (WriteLock) { Out.Write(bytes, 0, bytes.Length); }
        }

        private void Reply(int status, string contentType, string body, bool keepAlive)
        {
            byte[] content = Encoding.UTF8.GetBytes(body);
            string reason = status == 200 ? "OK" : status == 400 ? "Bad Request" : status == 405 ? "Method Not Allowed" : "Unsupported Media Type";
            string head = string.Format("HTTP/1.1 {0} {1}\r\nContent-Type: {2}; charset=utf-8\r\nContent-Length: {3}\r\nCache-Control: no-cache\r\nConnection: {4}\r\n\r\n",
                status, reason, contentType, content.Length, keepAlive ? "keep-alive" : "close");
            byte[] headBytes = Encoding.ASCII.GetBytes(head);
            lock (WriteLock)
            {
                Out.Write(headBytes, 0, headBytes.Length);
                Out.Write(content, 0, content.Length);
            }
        }

        // WebSocket: the client sends JSON arrays in text frames (one /meta/connect at a time); each gets
        // one text frame back, answered on its own thread so that pings and close frames are still read.
        private void RunWebSocket(string key)
        {
            string accept;
            using (var sha1 = SHA1.Create())
            {
                accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            }
            Write("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            var message = new MemoryStream();
            int messageOpcode = 0;
            while (true)
            {
                byte[] head = ReadExactly(2);
                bool fin = (head[0] & 0x80) != 0;
                int opcode = head[0] & 0x0F;
                long length = head[1] & 0x7F;
                if (length == 126) { byte[] lengthBytes = ReadExactly(2); length = (lengthBytes[0] << 8) | lengthBytes[1]; }
                else if (length == 127) { byte[] lengthBytes = ReadExactly(8); length = 0; for (int i = 0; i < 8; i++) length = (length << 8) | lengthBytes[i]; }
                byte[] mask = (head[1] & 0x80) != 0 ? ReadExactly(4) : null;
                byte[] payload = ReadExactly(length);
                if (mask != null) for (int i = 0; i < payload.Length; i++) payload[i] ^= mask[i % 4];
                if (opcode == 0x8)
                {
                    SendFrame(0x8, payload.Length >= 2 ? new[] { payload[0], payload[1] } : new byte[0]);
                    return;
                }
                if (opcode == 0x9) { SendFrame(0xA, payload); continue; }
                if (opcode == 0xA) continue;
                if (opcode != 0) messageOpcode = opcode;
                message.Write(payload, 0, payload.Length);
                if (!fin) continue;
                byte[] data = message.ToArray();
                message = new MemoryStream();
                if (messageOpcode != 0x1)
                {
                    SendFrame(0x1, Encoding.UTF8.GetBytes("[{\"successful\":false,\"error\":\"Binary batches are not served; send JSON.\"}]"));
                    continue;
                }
                string text = Encoding.UTF8.GetString(data);
                new Thread(() =>
                {
                    try
                    {
                        string reply = Hub.Handle(text, () => Closed);
                        if (!Closed) SendFrame(0x1, Encoding.UTF8.GetBytes(reply));
                    }
                    catch (Exception) { }
                }) { IsBackground = true }.Start();
            }
        }

        private void SendFrame(int opcode, byte[] payload)
        {
            var frame = new MemoryStream();
            frame.WriteByte((byte)(0x80 | opcode));
            if (payload.Length < 126) frame.WriteByte((byte)payload.Length);
            else if (payload.Length <= 0xFFFF) { frame.WriteByte(126); frame.WriteByte((byte)(payload.Length >> 8)); frame.WriteByte((byte)payload.Length); }
            else { frame.WriteByte(127); for (int i = 7; i >= 0; i--) frame.WriteByte((byte)((long)payload.Length >> (8 * i))); }
            frame.Write(payload, 0, payload.Length);
            byte[] bytes = frame.ToArray();
            lock (WriteLock) { Out.Write(bytes, 0, bytes.Length); }
        }
    }
}
