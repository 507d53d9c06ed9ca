/*
 * Formats each log event as an RFC 5424-style syslog line and sends it over UDP to port 514 of a
 * host that is resolved on first use and then cached. The constructor captures the level, host,
 * process name and process id. DoLog builds a header, appends the message or the exception
 * details, and trims that detail so the datagram fits within 1024 bytes. It then sends the result
 * from a pooled buffer.
 */
using System;
using System.Text;
using System.Diagnostics;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A log provider that sends messages to a Syslog server.
    /// </summary>
    public class SyslogProvider : LogProvider
    {
        private UdpSocket _socket;
        private string _host;
        private string _sysLogIp;
        private int _facility;
        private string _processName;
        private int _processId;

        /// <summary>
        /// Creates a new SyslogProvider.
        /// </summary>
        /// <param name="host">The Syslog server address.</param>
        /// <param name="level">The log level.</param>
        public SyslogProvider(string host, LogLevel level)
        {
            Level = level;

            _host = host;
            _socket = new UdpSocket(false);
            // The priority is facility * 8 + severity, so an Error event gives 3 * 8 + 3 = 27,
            // written as "<27>".
            _facility = 3; // system daemons

            // The using block disposes the Process handle once its name and id have been copied.
            using (var process = Process.GetCurrentProcess())
            {
                _processName = process.ProcessName;
                _processId = process.Id;
            }
        }

        /// <summary>
        /// Logs a message.
        /// </summary>
        /// <param name="logItem">The log message.</param>
        protected override void DoLog(LogEvent logItem)
        {
            // The lock lets concurrent log calls resolve the host only once; later calls reuse the
            // cached first address.
            lock (_socket)
            {
                if (_sysLogIp == null)
                {
                    _sysLogIp = Dns.Resolve(_host).WaitForResult()[0];
                }
            }

            // log the message
            int priority = _facility * 8 + GetSeverity(logItem.LogLevel);
            var header = string.Format(
                "<{0}>1 {1} {2} {3} {4} {5} - ",
                priority,
                logItem.TimeStamp.ToUniversalTime().ToString("O"),
                Environment.MachineName,
                _processName,
                _processId,
                logItem.Tag);
            // The length is counted in UTF-8 bytes because multi-byte characters make it differ
            // from the character count.
            int headerLength = Encoding.UTF8.GetByteCount(header);
            string detail;
            if (logItem.Exception == null)
            {
                detail = logItem.Message;
            }
            else
            {
                detail = string.Format("{0}\n{1}\n{2}", logItem.Message, logItem.Exception.Message, logItem.Exception.StackTrace);
            }

            // Three bytes are reserved for the UTF-8 preamble between header and detail, so a
            // 100-byte header leaves 921 bytes for detail.
            int maxDetailLength = 1024 - headerLength - 3;
            int detailCharCount = Math.Max(0, MathAssistant.Min(detail.Length, maxDetailLength));
            int detailLength = Encoding.UTF8.GetByteCount(detail.Substring(0, detailCharCount));
            // The character cap alone can overshoot the byte budget when characters are
            // multi-byte, so one character is dropped at a time until the encoding fits.
            while (detailLength > maxDetailLength && detailCharCount > 0)
            {
                detailCharCount--;
                detailLength = Encoding.UTF8.GetByteCount(detail.Substring(0, detailCharCount));
            }
            var logBytes = DataBufferPool.Instance.Take(headerLength + detailLength + 3);
            Encoding.UTF8.GetBytes(header, 0, header.Length, logBytes.Data, logBytes.Index);
            Encoding.UTF8.GetBytes(detail, 0, detailCharCount, logBytes.Data, logBytes.Index + headerLength + 3);
            // The preamble fills the three-byte gap left after the header.
            logBytes.WriteBytes(Encoding.UTF8.GetPreamble(), headerLength);
            _socket.Send(logBytes, _sysLogIp, 514);
            logBytes.Free();
        }

        private int GetSeverity(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Fatal:
                    return 0; // emergency: system is unusable
                case LogLevel.Error:
                    return 3; // error: error conditions
                case LogLevel.Warn:
                    return 4; // warn: warning conditions
                case LogLevel.Info:
                    return 6; // informational: informational messages
                case LogLevel.Debug:
                    return 7; // debug: debug-level messages
                // Verbose shares severity 7 with Debug.
                case LogLevel.Verbose:
                    return 7; // debug: debug-level messages
                default:
                    // An unmapped level throws, so DoLog sends nothing for it.
                    throw new Exception("Invalid log level");
            }
        }
    }
}
