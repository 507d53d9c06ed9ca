/*
 * Implements the client side of a WebSocket over a TcpSocket. Open connects, sends an HTTP upgrade
 * request and reads until the blank line that ends the response, then checks the status line and
 * the Sec-WebSocket-Accept value derived from the key made in the constructor. After success,
 * Listen keeps one receive outstanding, and ProcessReceiveBuffer parses whole frames out of
 * ReceiveBuffer, reassembles fragments, answers pings and close frames, and raises the OpenArgs
 * callbacks. Outgoing frames are built and masked in Send, and the Sending flag with SendQueue
 * lets only one be sent at a time, each success starting the next. StateLock guards the Opening,
 * Closing and open flags.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;

namespace VALMEBEX
{
  /// <summary>
  /// An abstraction that represents the client side of a WebSocket; a secure, bi-directional, full-duplex connection.
  /// </summary>
  public class WebSocket : BaseWebSocket
  {


    #region Declarations


    /// <summary>
    /// Parsed once in the constructor; Open, the handshake, Secure and ServerPort all read it.
    /// </summary>
    private System.Uri RequestUri;
    private TcpSocket Socket;
    private WebSocketOpenArgs OpenArgs;
    /// <summary>
    /// Made once per instance, so every Open on the same object sends the same key.
    /// </summary>
    private string SecWebSocketKey;
    /// <summary>
    /// The value the server must echo back, checked in HandshakeReceiveSuccess.
    /// </summary>
    private string SecWebSocketAccept;
    /// <summary>
    /// True from a successful check in Open until the handshake succeeds or any open step fails.
    /// </summary>
    private bool Opening;
    /// <summary>
    /// True from sending or receiving a close frame until the socket is closed; while set, incoming
    /// data is ignored and new frames are queued instead of sent.
    /// </summary>
    private bool Closing;
    /// <summary>
    /// True while a SendAsync is in flight; further frames wait in SendQueue until SendNowSuccess
    /// takes them.
    /// </summary>
    private bool Sending;
    /// <summary>
    /// Holds received bytes not yet consumed, so a frame split across several receives is kept
    /// until complete; it can also hold frame bytes that arrived together with the handshake
    /// response.
    /// </summary>
    private ByteCollection ReceiveBuffer;
    /// <summary>
    /// Entries hold fully built, already masked frame bytes, kept in FIFO order.
    /// </summary>
    private List<WebSocketSendState> SendQueue;
    /// <summary>
    /// Set by CloseWithException so CloseComplete, which runs later, can report it.
    /// </summary>
    private Exception Exception;
    /// <summary>
    /// Collects the payloads of a fragmented message until its final continuation frame arrives.
    /// </summary>
    private ByteCollection FragmentedMessageBytes;
    /// <summary>
    /// The type of the first fragment; continuation frames carry no type of their own.
    /// </summary>
    private WebSocketFrameType FragmentedMessageType;


    #endregion


    #region Properties


    /// <summary>
    /// Gets the total amount of bytes waiting to be sent.
    /// </summary>
    public override int BufferedAmount
    {
      // Counts whole frame bytes, header and mask key included, of queued frames only; the frame
      // in flight is not counted. Example: two queued 10-byte messages each become 2 + 4 + 10 = 16
      // bytes, giving 32.
      get
      {
        lock (SendQueueLock)
        {
          int bufferedAmount = 0;
          foreach (WebSocketSendState state in SendQueue)
          {
            bufferedAmount += state.RequestBytes.Length;
          }
          return bufferedAmount;
        }
      }
    }


    /// <summary>
    /// Gets a value indicating if the connection is open.
    /// </summary>
    public override bool IsOpen
    {
      get { return this._IsOpen; }
    }
    private bool _IsOpen;


    /// <summary>
    /// Gets a value indicating if the connection is secure (wss).
    /// </summary>
    public override bool Secure
    {
      // Compares against the lower-case scheme string.
      get { return this.RequestUri.Scheme == "wss"; }
    }


    private int ServerPort
    {
      get
      {
        int serverPort = this.RequestUri.Port;
        // A non-positive port means none was known for the URL, so the scheme's default is used:
        // 443 for wss, 80 for anything else.
        if (serverPort <= 0)
        {
          serverPort = this.RequestUri.Scheme == "wss" ? 443 : 80;
        }
        return serverPort;
      }
    }


    #endregion


    #region Fields


    /// <summary>
    /// Guards Opening, Closing, Sending, _IsOpen and the queue changes made by the send and close
    /// paths.
    /// </summary>
    private object StateLock = new object();
    /// <summary>
    /// Taken only by BufferedAmount while it reads the queue.
    /// </summary>
    private object SendQueueLock = new object();
    /// <summary>
    /// CR LF CR LF, the blank line that ends the HTTP response headers.
    /// </summary>
    private byte[] HandshakeEndOfResponse = Encoding.UTF8.GetBytes("\r\n\r\n");
    /// <summary>
    /// A cryptographic generator used for the four-byte mask key of each outgoing frame.
    /// </summary>
    private System.Security.Cryptography.RandomNumberGenerator SendingRandomizer = System.Security.Cryptography.RandomNumberGenerator.Create();


    #endregion


    #region Constructors


    /// <summary>
    /// Creates an instance of the WebSocket class.
    /// </summary>
    /// <param name="requestUrl">The URL to connect to.</param>
    public WebSocket(string requestUrl)
    {
      try
      {
        this.RequestUri = new Uri(requestUrl);
      }
      catch (Exception) { }
      // A new Guid gives 16 random bytes, which base64-encode to the 24-character key sent in the
      // handshake.
      this.SecWebSocketKey = Crypto.Base64Encode(Guid.NewGuid().ToByteArray());
      // The expected accept value is base64(SHA1(key + the protocol's fixed GUID)).
      this.SecWebSocketAccept = Crypto.Base64Encode(Crypto.Sha1Hash(this.SecWebSocketKey + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11"));
    }


    #endregion


    #region Open methods


    /// <summary>
    /// Opens the connection.
    /// </summary>
    /// <param name="openArgs">The open args to use.</param>
    public override void Open(WebSocketOpenArgs openArgs)
    {
      // The check and the setting of Opening happen under one lock, so of two concurrent Open
      // calls only one proceeds; the other is told through OnFailure, not by an exception.
      lock (this.StateLock)
      {
        if (this.IsOpen)
        {
          RaiseOpenFailure(openArgs, new WebSocketOpenFailureArgs()
          {
            Exception = new Exception("Already open."),
            StatusCode = WebSocketStatusCode.NoStatus
          });
          return;
        }
        if (this.Opening)
        {
          RaiseOpenFailure(openArgs, new WebSocketOpenFailureArgs()
          {
            Exception = new Exception("Already opening."),
            StatusCode = WebSocketStatusCode.NoStatus
          });
          return;
        }
        this.Opening = true;
      }
      bool secure = this.RequestUri.Scheme == "wss";
      // Uses IPv6 when the host is an IPv6 literal and a secure socket for wss.
      this.Socket = new TcpSocket(this.RequestUri.HostNameType == UriHostNameType.IPv6, secure);
      // A fresh buffer and queue for each open attempt; the queue exists before connecting so Send
      // calls made while opening can be held.
      this.ReceiveBuffer = new ByteCollection();
      this.SendQueue = new List<WebSocketSendState>();
      this.OpenArgs = openArgs;
      // HandshakeTimeout covers the connect; on success the chain continues ConnectSuccess,
      // HandshakeSend, HandshakeSendSuccess, HandshakeReceive.
      this.Socket.ConnectAsync(new TcpConnectArgs(this.RequestUri.DnsSafeHost, ServerPort, null, openArgs.HandshakeTimeout)
      {
        OnSuccess = ConnectSuccess,
        OnFailure = ConnectFailure
      });
    }


    private void ConnectSuccess(TcpConnectSuccessArgs e)
    {
      // Runs the handshake on the socket just connected.
      this.HandshakeSend();
    }


    private void ConnectFailure(TcpConnectFailureArgs e)
    {
      lock (this.StateLock)
      {
        // Clearing Opening lets the caller retry Open.
        this.Opening = false;
        RaiseOpenFailure(this.OpenArgs, new WebSocketOpenFailureArgs()
        {
          Exception = e.Exception,
          StatusCode = WebSocketStatusCode.NoStatus
        });
      }
    }


    private void HandshakeSend()
    {
      // The request target is the path plus query string; any fragment is not sent.
      string path = this.RequestUri.AbsolutePath + this.RequestUri.Query;
      string host = this.RequestUri.DnsSafeHost;

      // Add the port to the host if other than 80. Some servers and proxies (e.g. Squid -> Varnish) choke if the HTTP Host header doesn't specifically match the URL host and port.
      if (ServerPort != 80)
      {
        host = host + ":" + ServerPort.ToString();
      }

      // Parse headers.
      var request = new WebSocketMockRequest();
      // The mock request gets the http or https form of the URL, so OnRequestCreated handlers see
      // an ordinary HTTP address.
      request.SetRequestUri(new Uri(this.RequestUri.ToString().Replace("ws://", "http://").Replace("wss://", "https://")));
      request.Method = "GET";
      if (this.OpenArgs.Headers != null)
      {
        // Assign any headers.
        foreach (string headerKey in this.OpenArgs.Headers.AllKeys)
        {
          // Caller headers are copied into the mock request so the hook below can read or change
          // them.
          request.Headers[headerKey] = this.OpenArgs.Headers[headerKey];
        }
      }

      // Raise request created event.
      if (this.OpenArgs.OnRequestCreated != null)
      {
        // Runs before the headers are serialised, so any header the handler adds or changes is
        // sent.
        this.OpenArgs.OnRequestCreated(new HttpRequestCreatedArgs()
        {
          Request = request,
          Sender = this.OpenArgs.Sender
        });
      }

      // Build headers.
      StringBuilder headers = new StringBuilder();
      foreach (string headerKey in request.Headers.AllKeys)
      {
        // Each header becomes "Name: value" followed by CR LF, placed after the fixed upgrade
        // headers.
        headers.Append(string.Format("{0}: {1}\r\n", headerKey, request.Headers[headerKey]));
      }

      // Send handshake.
      string requestString =
        "GET " + path + " HTTP/1.1\r\n" +
        "Host: " + host + "\r\n" +
        "Upgrade: websocket\r\n" +
        "Connection: Upgrade\r\n" +
        "Sec-WebSocket-Key: " + this.SecWebSocketKey + "\r\n" +
        "Sec-WebSocket-Version: 13\r\n" +
        headers.ToString() +
        "\r\n";
      // The request ends with an empty line, which tells the server the headers are complete.
      byte[] requestBytes = Encoding.UTF8.GetBytes(requestString);
      this.Socket.SendAsync(new TcpSendArgs(requestBytes, null, this.OpenArgs.HandshakeTimeout)
      {
        OnSuccess = HandshakeSendSuccess,
        OnFailure = HandshakeSendFailure
      });
    }


    private void HandshakeSendSuccess(TcpSendSuccessArgs e)
    {
      // The response is awaited only after the request has been fully sent.
      this.HandshakeReceive();
    }


    private void HandshakeSendFailure(TcpSendFailureArgs e)
    {
      lock (this.StateLock)
      {
        this.Opening = false;
        // The socket error is wrapped so its message gains context and the original stays as inner
        // exception.
        RaiseOpenFailure(this.OpenArgs, new WebSocketOpenFailureArgs()
        {
          Exception = new Exception(string.Format("Could not send handshake request. {0}", e.Exception.Message), e.Exception),
          StatusCode = WebSocketStatusCode.NoStatus
        });
      }
    }


    private void HandshakeReceive()
    {
      // Each call reads one chunk; HandshakeReceiveSuccess calls this again until the end of the
      // headers is found.
      this.Socket.ReceiveAsync(new TcpReceiveArgs(null, this.OpenArgs.HandshakeTimeout)
      {
        OnSuccess = HandshakeReceiveSuccess,
        OnFailure = HandshakeReceiveFailure
      });
    }


    private void HandshakeReceiveSuccess(TcpReceiveSuccessArgs e)
    {
      // Chunks accumulate, because the response can arrive over several receives.
      this.ReceiveBuffer.AddRange(e.Buffer);

      // The whole buffer is searched from the start on each receive; while no CR LF CR LF is
      // present the result is -1 and another receive is started.
      int handshakeEndIndex = this.IndexOf(this.HandshakeEndOfResponse, this.ReceiveBuffer.ToArray());
      if (handshakeEndIndex > -1)
      {
        // We have response data.
        byte[] responseBytes = this.ReceiveBuffer.GetRange(0, handshakeEndIndex + this.HandshakeEndOfResponse.Length);
        // Only the bytes through the terminator are removed; anything after it belongs to the
        // first frames and stays buffered.
        this.ReceiveBuffer.RemoveRange(0, handshakeEndIndex + this.HandshakeEndOfResponse.Length);
        string responseString = Encoding.UTF8.GetString(responseBytes, 0, responseBytes.Length);

        // Trailing CR and LF are trimmed first so the blank terminator adds no empty last line.
        string[] responseLines = Splitter.Split(responseString.TrimEnd('\r', '\n'), "\r\n");
        NameValueCollection responseHeaders = new NameValueCollection();
        string responseFirstLine = responseLines[0];
        if (responseLines.Length > 1)
        {
          for (int i = 1; i < responseLines.Length; i++)
          {
            var line = responseLines[i];
            // Only lines that split into exactly two parts become headers; "Upgrade: websocket"
            // gives "Upgrade" and "websocket" after trimming. NameValueCollection keys are
            // case-insensitive by default, so the lookups below match any header casing.
            string[] parts = line.Split(':');
            if (parts.Length == 2)
            {
              responseHeaders[parts[0].Trim()] = parts[1].Trim();
            }
          }
        }

        // Raise response received event.
        if (this.OpenArgs.OnResponseReceived != null)
        {
          var response = new WebSocketMockResponse();
          response.SetResponseUri(this.RequestUri);
          // The status code is the second space-separated token, so "HTTP/1.1 101 Switching
          // Protocols" gives 101.
          string[] statusParts = responseFirstLine.Split(' ');
          if (statusParts.Length > 1)
          {
            int statusCode = 0;
            if (ParseAssistant.TryParseIntegerValue(statusParts[1], out statusCode))
            {
              response.StatusCode = statusCode;
            }
          }
          foreach (string headerKey in responseHeaders.AllKeys)
          {
            // Content type and length go through the response's dedicated setters; every other
            // header is copied as is.
            switch (headerKey.ToLower())
            {
              case "content-type":
                response.SetContentType(responseHeaders[headerKey]);
                break;
              case "content-length":
                long contentLength = 0;
                if (ParseAssistant.TryParseLongValue(responseHeaders[headerKey], out contentLength))
                {
                  response.SetContentLength(contentLength);
                }
                break;
              default:
                response.Headers[headerKey] = responseHeaders[headerKey];
                break;
            }
          }
          // Raised before verification, so the handler also sees responses that are then rejected;
          // Content is the raw header bytes.
          this.OpenArgs.OnResponseReceived(new HttpResponseReceivedArgs()
          {
            Content = responseBytes,
            Response = response,
            Sender = this.OpenArgs.Sender
          });
        }

        // Verify handshake.
        if (
          responseFirstLine != "HTTP/1.1 101 Switching Protocols" ||
          responseHeaders["Upgrade"].ToLower() != "websocket" ||
          responseHeaders["Connection"].ToLower() != "upgrade" ||
          responseHeaders["Sec-WebSocket-Accept"].ToLower() != this.SecWebSocketAccept.ToLower()
          )
        {
          // Fail.
          lock (this.StateLock)
          {
            // Reached when the status line is not exactly the 101 line or the Upgrade, Connection
            // or accept values differ when compared in lower case.
            this.Opening = false;
            RaiseOpenFailure(this.OpenArgs, new WebSocketOpenFailureArgs()
            {
              Exception = new Exception(string.Format("Invalid handshake response ({0}).", responseString)),
              StatusCode = WebSocketStatusCode.NoStatus
            });
          }
          return;
        }
        else
        {
          // Success.
          lock (this.StateLock)
          {
            // The open flag is set before OnSuccess runs, so the handler can call Send and have
            // the frame go out directly.
            this._IsOpen = true;
            this.Opening = false;
            RaiseOpenSuccess(this.OpenArgs, new WebSocketOpenSuccessArgs());
            // Process any messages that may have been queued while opening.
            if (this.SendQueue.Count > 0)
            {
              // Only the first frame queued during opening is started here; SendNowSuccess sends
              // the rest one at a time, and Sending makes new Send calls queue behind them.
              WebSocketSendState state = this.SendQueue[0];
              this.SendQueue.RemoveAt(0);
              this.Sending = true;
              this.SendNow(state.SendArgs, state.RequestBytes);
            }
          }
          WebSocketStatusCode receiveStatusCode;
          Exception receiveException;
          bool receiveInitiateClose;
          // Frames that arrived with the handshake response are handled now rather than left
          // waiting for more data.
          if (this.ProcessReceiveBuffer(out receiveStatusCode, out receiveException, out receiveInitiateClose))
          {
            this.Listen();
          }
          else
          {
            // A bad frame or a close frame already in the buffer ends the connection before
            // listening starts.
            this.CloseWithException(receiveException, receiveStatusCode, receiveInitiateClose);
          }
        }
      }
      else
      {
        // More response data to come.
        HandshakeReceive();
      }
    }


    private void HandshakeReceiveFailure(TcpReceiveFailureArgs e)
    {
      lock (this.StateLock)
      {
        // Clearing Opening lets the caller retry Open.
        this.Opening = false;
        RaiseOpenFailure(this.OpenArgs, new WebSocketOpenFailureArgs()
        {
          Exception = new Exception(string.Format("Could not receive handshake response. {0}", e.Exception.Message), e.Exception),
          StatusCode = WebSocketStatusCode.NoStatus
        });
      }
    }


    #endregion


    #region Stream methods


    private void CloseWithException(Exception ex, WebSocketStatusCode statusCode, bool initiateClose)
    {
      // Stored in a field because CloseComplete gets only close-complete args and reads the
      // exception from here.
      this.Exception = ex;
      // The close reason sent to the server is the exception's message; the args' OnComplete leads
      // to OnStreamFailure.
      this.Close(new WebSocketCloseArgs()
      {
        StatusCode = statusCode,
        Reason = ex.Message,
        OnComplete = this.CloseComplete
      }, initiateClose);
    }


    private void CloseComplete(WebSocketCloseCompleteArgs e)
    {
      // Reached only through CloseWithException, so a stream failure is reported after the socket
      // is closed.
      this.RaiseStreamFailure(this.OpenArgs, new WebSocketStreamFailureArgs()
      {
        StatusCode = e.StatusCode,
        Exception = this.Exception
      });
    }


    private void Listen()
    {
      // StreamTimeout applies once open; each success calls Listen again, so one receive is
      // outstanding at a time.
      this.Socket.ReceiveAsync(new TcpReceiveArgs(null, this.OpenArgs.StreamTimeout)
      {
        OnSuccess = ListenSuccess,
        OnFailure = ListenFailure
      });
    }


    private void ListenSuccess(TcpReceiveSuccessArgs e)
    {
      // Data arriving when not open, or while closing, is dropped, and Listen is not called again,
      // which ends the receive loop.
      if (!this.IsOpen || this.Opening || this.Closing)
      {
        return;
      }
      // Appended so a frame split across receives is completed by later data.
      this.ReceiveBuffer.AddRange(e.Buffer);
      WebSocketStatusCode statusCode = WebSocketStatusCode.Normal;
      Exception exception = null;
      bool initiateClose = false;
      if (this.ProcessReceiveBuffer(out statusCode, out exception, out initiateClose))
      {
        this.Listen();
      }
      else
      {
        this.CloseWithException(exception, statusCode, initiateClose);
      }
    }


    private void ListenFailure(TcpReceiveFailureArgs e)
    {
      if (!this.IsOpen || this.Opening || this.Closing)
      {
        return;
      }
      // A receive failure closes with GoingAway and sends a close frame of our own.
      this.CloseWithException(e.Exception, WebSocketStatusCode.GoingAway, true);
    }


    /// <summary>
    /// Parses at most one frame per call and then calls itself for the next. Returns true when the
    /// buffer is used up or holds only part of a frame, keeping those bytes for the next receive;
    /// returns false when the connection must close, with statusCode, exception and initiateClose
    /// saying why.
    /// </summary>
    private bool ProcessReceiveBuffer(out WebSocketStatusCode statusCode, out Exception exception, out bool initiateClose)
    {
      statusCode = WebSocketStatusCode.Normal;
      exception = null;
      // True unless the server's own close frame is being handled.
      initiateClose = true;

      // We need at least two bytes to process.
      if (this.ReceiveBuffer.Count < 2)
      {
        // Two bytes are the smallest frame header.
        return true;
      }

      // Pull off some critical bytes.
      byte fin_opcode = this.ReceiveBuffer.Get(0);
      byte maskValue_payloadBytesCount = this.ReceiveBuffer.Get(1);

      // Define fin and type.
      bool fin = (byte)(fin_opcode & (byte)128) == (byte)128;
      // The top bit is FIN and the low four bits the opcode; a first byte of 129 gives FIN set and
      // opcode 1, Text.
      byte opcode = (byte)(fin_opcode & (byte)15);
      var frameType = this.GetFrameType(opcode);
      if (frameType == WebSocketFrameType.Unknown)
      {
        statusCode = WebSocketStatusCode.InvalidType;
        exception = new Exception(string.Format("Invalid frame type received (opcode {0}).", opcode.ToString()));
        return false;
      }

      // Verify frame is unmasked (0).
      bool mask = (byte)(maskValue_payloadBytesCount & (byte)128) == (byte)128;
      // Frames from the server must not be masked.
      if (mask)
      {
        statusCode = WebSocketStatusCode.ProtocolError;
        exception = new Exception("Masked frame received from server.");
        return false;
      }

      // Get payload length.
      long payloadLength = (byte)(maskValue_payloadBytesCount & (byte)127);

      // Determine offsets.
      int pos = 2;
      // A seven-bit length of 126 means the real length follows in 2 bytes, 127 means 8 bytes; 0
      // to 125 is the length itself.
      int extended = 0;
      if (payloadLength == 126) extended = 2;
      else if (payloadLength == 127) extended = 8;

      // Do we have all the necessary bytes?
      if (this.ReceiveBuffer.Count < extended + 2)
      {
        // Waits until the extended length bytes have arrived.
        return true;
      }

      // Calculate full payload length.
      byte[] payloadLengthBytes;
      if (extended > 0)
      {
        payloadLengthBytes = this.ReceiveBuffer.GetRange(2, extended);
        if (extended == 2)
        {
          // Both extended lengths are read in network (big-endian) byte order.
          payloadLength = BitAssistant.ToIntegerFromShortNetwork(payloadLengthBytes, 0);
        }
        else if (extended == 8)
        {
          payloadLength = BitAssistant.ToLongNetwork(payloadLengthBytes, 0);
        }
        // pos now points at the first payload byte: 2, 4 or 10.
        pos += extended;
      }

      // Verify the payload length is not negative (the most significant bit must be 0).
      if (payloadLength < 0)
      {
        // An eight-byte length with its top bit set reads as a negative long.
        statusCode = WebSocketStatusCode.ProtocolError;
        exception = new Exception(string.Format("Invalid payload length received ({0}).", payloadLength.ToString()));
        return false;
      }

      // Verify the payload doesn't exceed the maximum possible byte length (2147483647 = 2GB).
      if (payloadLength > 2147483647L)
      {
        statusCode = WebSocketStatusCode.MessageTooLarge;
        exception = new Exception(string.Format("Maximum payload size of 2GB was exceeded (actual {0} bytes).", payloadLength.ToString()));
        return false;
      }

      // Do we have the full payload?
      int payloadLengthPos = (int)payloadLength;
      // Compared as long so pos plus length cannot overflow; a 300-byte payload with a two-byte
      // extended length needs 4 + 300 = 304 buffered bytes.
      if ((long)this.ReceiveBuffer.Count < (long)pos + payloadLength)
      {
        return true;
      }

      // Obtain the payload.
      byte[] payloadBytes = this.ReceiveBuffer.GetRange(pos, payloadLengthPos);

      // Remove first frame..
      this.ReceiveBuffer.RemoveRange(0, pos + payloadLengthPos);

      // Handle not fin.
      if (!fin)
      {
        // A non-continuation fragment starts a new message and fixes its type; later continuation
        // fragments are appended.
        if (frameType != WebSocketFrameType.Continuation)
        {
          this.FragmentedMessageBytes = new ByteCollection(payloadBytes);
          this.FragmentedMessageType = frameType;
        }
        else
        {
          this.FragmentedMessageBytes.AddRange(payloadBytes);
        }
        // Nothing is raised until the final fragment arrives.
        return true;
      }

      // Messages with no defined opcodes are continuation frames.
      byte[] finalPayloadBytes;
      WebSocketFrameType finFrameType;
      if (frameType == WebSocketFrameType.Continuation)
      {
        // The final continuation completes the message, which takes the type saved from its first
        // fragment.
        this.FragmentedMessageBytes.AddRange(payloadBytes);
        finalPayloadBytes = this.FragmentedMessageBytes.ToArray();
        finFrameType = this.FragmentedMessageType;
      }
      else
      {
        finalPayloadBytes = payloadBytes;
        finFrameType = frameType;
      }

      // Handle close frames.
      if (frameType == WebSocketFrameType.Close)
      {
        lock (this.StateLock)
        {
          // Pending frames are dropped so nothing follows the close frame.
          this.SendQueue.Clear();
          if (!this.Closing)
          {
            // Respond to close.
            try
            {
              WebSocketSendArgs sendArgs = new WebSocketSendArgs();
              sendArgs.BinaryMessage = finalPayloadBytes;
              // When we did not start the close, the server's close payload is echoed back. This
              // Send runs before Closing is set, because Send queues rather than sends while
              // Closing is true.
              this.Send(sendArgs, WebSocketFrameType.Close);
            }
            catch (Exception) { }
          }
          this.Closing = true;
        }
        statusCode = WebSocketStatusCode.NoStatus;
        if (finalPayloadBytes.Length >= 2)
        {
          // The first two payload bytes are the status code in network order; bytes 3 and 232 give
          // 3 × 256 + 232 = 1000.
          short statusCodeShort = BitAssistant.ToShortNetwork(finalPayloadBytes, 0);
          try
          {
            statusCode = (WebSocketStatusCode)statusCodeShort;
          }
          catch (Exception)
          {
            statusCode = WebSocketStatusCode.NoStatus;
          }
        }
        string reasonShort = null;
        if (finalPayloadBytes.Length > 2)
        {
          try
          {
            // Any bytes after the status code are the reason text.
            reasonShort = Encoding.UTF8.GetString(finalPayloadBytes, 2, finalPayloadBytes.Length - 2);
          }
          catch (Exception)
          {
            reasonShort = "Reason was given, but not in UTF-8 format.";
          }
        }
        exception = new Exception(string.Format("Connection closed ({0}).", reasonShort));
        // The server started the close, so the caller closes the socket without sending another
        // close frame.
        initiateClose = false;
        return false;
      }

      // Handle text messages.
      if (finFrameType == WebSocketFrameType.Text)
      {
        string textMessage;
        try
        {
          // Text is raised as a string; binary payloads below are raised as bytes.
          textMessage = Encoding.UTF8.GetString(finalPayloadBytes, 0, finalPayloadBytes.Length);
        }
        catch (Exception)
        {
          statusCode = WebSocketStatusCode.InvalidData;
          exception = new Exception("Message of type text was not in UTF-8 format.");
          return false;
        }
        this.RaiseReceive(this.OpenArgs, new WebSocketReceiveArgs()
        {
          TextMessage = textMessage
        });
      }
      else if (finFrameType == WebSocketFrameType.Binary)
      {
        this.RaiseReceive(this.OpenArgs, new WebSocketReceiveArgs()
        {
          BinaryMessage = finalPayloadBytes
        });
      }
      else if (frameType == WebSocketFrameType.Ping)
      {
        // Respond with pong.
        try
        {
          // A ping is answered with a pong carrying the same payload; pong frames from the server
          // are consumed with no callback.
          this.Send(new WebSocketSendArgs()
          {
            BinaryMessage = finalPayloadBytes
          }, WebSocketFrameType.Pong);
        }
        catch (Exception) { }
      }

      // Handles the next buffered frame; the depth of recursion equals the number of complete
      // frames waiting.
      return this.ProcessReceiveBuffer(out statusCode, out exception, out initiateClose);
    }


    private WebSocketFrameType GetFrameType(byte opcode)
    {
      // Any opcode not listed gives Unknown, which ProcessReceiveBuffer rejects with InvalidType.
      if (opcode == 0) return WebSocketFrameType.Continuation;
      else if (opcode == 1) return WebSocketFrameType.Text;
      else if (opcode == 2) return WebSocketFrameType.Binary;
      else if (opcode == 8) return WebSocketFrameType.Close;
      else if (opcode == 9) return WebSocketFrameType.Ping;
      else if (opcode == 10) return WebSocketFrameType.Pong;
      return WebSocketFrameType.Unknown;
    }


    /// <summary>
    /// Sends a message to the server.
    /// </summary>
    /// <param name="sendArgs">The send args to use.</param>
    public override void Send(WebSocketSendArgs sendArgs)
    {
      if (sendArgs.TextMessage == null && sendArgs.BinaryMessage == null)
      {
        // Unlike socket errors, which go to callbacks, this is thrown to the caller.
        throw new Exception("textMessage and binaryMessage cannot both be null.");
      }
      if (sendArgs.BinaryMessage == null)
      {
        // The text is stored back into the caller's args as UTF-8 bytes; when both messages are
        // set, the binary one is sent.
        sendArgs.BinaryMessage = Encoding.UTF8.GetBytes(sendArgs.TextMessage);
        this.Send(sendArgs, WebSocketFrameType.Text);
      }
      else
      {
        this.Send(sendArgs, WebSocketFrameType.Binary);
      }
    }


    private void Send(WebSocketSendArgs sendArgs, WebSocketFrameType frameType)
    {
      // Frames are dropped when neither open nor opening; during opening they are queued below.
      if (!this.IsOpen && !this.Opening)
      {
        return;
      }
      ByteCollection requestBytes = new ByteCollection();

      // Build data frame.
      switch (frameType)
      {
        // The first byte is 128 (the FIN bit) plus the opcode: Text gives 128 + 1 = 129, Close
        // gives 128 + 8 = 136.
        case WebSocketFrameType.Continuation:
          requestBytes.Add(128);
          break;
        case WebSocketFrameType.Text:
          requestBytes.Add(129);
          break;
        case WebSocketFrameType.Binary:
          requestBytes.Add(130);
          break;
        case WebSocketFrameType.Close:
          requestBytes.Add(136);
          break;
        case WebSocketFrameType.Ping:
          requestBytes.Add(137);
          break;
        case WebSocketFrameType.Pong:
          requestBytes.Add(138);
          break;
      }
      // The mask bit, 128, is set on every client frame.
      if (sendArgs.BinaryMessage == null)
      {
        // No payload: the mask bit and a length of 0.
        requestBytes.Add(128);
      }
      else if (sendArgs.BinaryMessage.Length < 126)
      {
        // Nice, small payload - Two bytes.
        byte extended = (byte)sendArgs.BinaryMessage.Length;
        // Example: a 5-byte payload gives 128 | 5 = 133.
        requestBytes.Add((byte)(128 | extended));
      }
      else if (sendArgs.BinaryMessage.Length <= 65535)
      {
        // Kinda big payload - Four bytes.
        requestBytes.Add(254);
        byte[] extendedBytes = BitAssistant.GetShortBytesFromIntegerNetwork(sendArgs.BinaryMessage.Length);
        requestBytes.AddRange(extendedBytes);
      }
      else
      {
        // Crazy big payload - Ten bytes.
        requestBytes.Add(255);
        byte[] extendedBytes = BitAssistant.GetLongBytesNetwork(sendArgs.BinaryMessage.Length);
        requestBytes.AddRange(extendedBytes);
      }

      // Add a new masking and send it.
      byte[] maskingSource = new byte[4];
      // Each frame gets a new random mask key, written right after the length.
      this.SendingRandomizer.GetBytes(maskingSource);
      if (BitAssistant.IsLittleEndian())
      {
        // The masking is big-endian.
        BitAssistant.Reverse(maskingSource);
      }
      requestBytes.AddRange(maskingSource);
      if (sendArgs.BinaryMessage != null)
      {
        // Mask message.
        byte[] maskedMessage = new byte[sendArgs.BinaryMessage.Length];
        for (int i = 0; i < sendArgs.BinaryMessage.Length; i++)
        {
          // The key bytes cycle, so bytes 0, 4, 8 and so on use key byte 0.
          int byteMaskPos = i % 4;
          maskedMessage[i] = (byte)(sendArgs.BinaryMessage[i] ^ maskingSource[byteMaskPos]);
        }

        // Mask payload.
        requestBytes.AddRange(maskedMessage);
      }

      lock (this.StateLock)
      {
        // While opening or closing the finished frame is held; a successful handshake starts the
        // queue.
        if (!this.IsOpen || this.Opening || this.Closing)
        {
          this.SendQueue.Add(new WebSocketSendState()
          {
            SendArgs = sendArgs,
            RequestBytes = requestBytes.ToArray()
          });
          return;
        }
        // Only one frame is in flight; later frames wait in FIFO order.
        if (this.Sending)
        {
          this.SendQueue.Add(new WebSocketSendState()
          {
            SendArgs = sendArgs,
            RequestBytes = requestBytes.ToArray()
          });
          return;
        }
        else
        {
          this.Sending = true;
        }
      }

      // Sent outside the lock; completion goes to SendNowSuccess or SendNowFailure.
      this.SendNow(sendArgs, requestBytes.ToArray());
    }


    private void SendNow(WebSocketSendArgs sendArgs, byte[] requestBytes)
    {
      // Each message uses its own send timeout.
      this.Socket.SendAsync(new TcpSendArgs(requestBytes, null, sendArgs.Timeout)
      {
        OnSuccess = SendNowSuccess,
        OnFailure = SendNowFailure
      });
    }


    private void SendNowSuccess(TcpSendSuccessArgs e)
    {
      lock (this.StateLock)
      {
        // The next frame is taken under StateLock, so Send cannot start a parallel send; Sending
        // stays true while the chain continues.
        if (this.SendQueue.Count > 0)
        {
          var item = this.SendQueue[0];
          this.SendQueue.RemoveAt(0);
          this.SendNow(item.SendArgs, item.RequestBytes);
        }
        else
        {
          this.Sending = false;
        }
      }
    }


    private void SendNowFailure(TcpSendFailureArgs e)
    {
      // A failed send closes the connection with GoingAway.
      this.CloseWithException(e.Exception, WebSocketStatusCode.GoingAway, true);
    }


    #endregion


    #region Close methods


    /// <summary>
    /// Closes the connection with default arguments.
    /// </summary>
    public override void Close()
    {
      // Default args have no OnComplete, so no completion callback follows.
      this.Close(new WebSocketCloseArgs());
    }


    /// <summary>
    /// Closes the connection with the given arguments.
    /// </summary>
    /// <param name="closeArgs">The args to close gracefully with.</param>
    public override void Close(WebSocketCloseArgs closeArgs)
    {
      // The status is always Normal and the reason empty, replacing whatever the caller's args
      // held.
      closeArgs.StatusCode = WebSocketStatusCode.Normal;
      closeArgs.Reason = null;
      this.Close(closeArgs, true);
    }


    private void Close(WebSocketCloseArgs closeArgs, bool initiate)
    {
      // Starting a close sends a close frame, marks Closing, then closes the socket at once
      // through the other branch without waiting for the server's reply.
      if (initiate)
      {
        lock (this.StateLock)
        {
          if (!this.IsOpen || this.Opening || this.Closing)
          {
            // A close while not open, opening or already closing does nothing.
            return;
          }
          this.SendQueue.Clear();
          ByteCollection closeMessage = new ByteCollection();
          // The close payload is the status code in network order, then the reason as UTF-8.
          byte[] statusCodeBytes = BitAssistant.GetShortBytesNetwork((short)closeArgs.StatusCode);
          closeMessage.AddRange(statusCodeBytes);
          if (closeArgs.Reason != null)
          {
            closeMessage.AddRange(Encoding.UTF8.GetBytes(closeArgs.Reason));
          }
          // Sent before Closing is set, since Send queues frames while closing.
          this.Send(new WebSocketSendArgs()
          {
            BinaryMessage = closeMessage.ToArray()
          }, WebSocketFrameType.Close);
          this.Closing = true;
          // The lock is held again by the same thread here, which Monitor allows.
          this.Close(closeArgs, false);
        }
      }
      else
      {
        lock (this.StateLock)
        {
          // Returns when already closed, so a second close neither closes the socket again nor
          // raises OnComplete.
          if (!this.IsOpen)
          {
            return;
          }
          this.Socket.Close();
          this.Closing = false;
          this._IsOpen = false;
        }
        // OnComplete is raised outside the lock, after the state is reset.
        this.RaiseCloseComplete(closeArgs, new WebSocketCloseCompleteArgs()
        {
          StatusCode = closeArgs.StatusCode,
          Reason = closeArgs.Reason
        });
      }
    }


    #endregion


    #region Utility


    /// <summary>
    /// Returns the index in data where the first match of pattern starts, or -1; for the handshake
    /// it finds the first CR of CR LF CR LF.
    /// </summary>
    private int IndexOf(byte[] pattern, byte[] data)
    {
      int matchPos = -1;
      int checkPos = 0;
      int patPos = 0;

      // For each byte in the data array.
      for (checkPos = 0; checkPos < data.Length; checkPos++)
      {
        // Get current byte.
        byte src = data[checkPos];
        byte pat = pattern[patPos];
        if (src == pat)
        {
          // The start is remembered when the first pattern byte matches.
          if (patPos == 0)
          {
            matchPos = checkPos;
          }

          if (patPos == pattern.Length - 1)
          {
            // We got a complete match.
            return matchPos;
          }
          // Continue checking.
          patPos++;
        }
        else
        {
          // Not a match, reset pattern position and start looking at the next byte.
          patPos = 0;
        }
      }
      return -1;
    }


    #region Event Support


    /// <summary>
    /// Each Raise helper does nothing when the args or the callback is null, and calls the callback
    /// on the current thread, in some paths while StateLock is held.
    /// </summary>
    private void RaiseOpenSuccess(WebSocketOpenArgs openArgs, WebSocketOpenSuccessArgs args)
    {
      if (openArgs != null && openArgs.OnSuccess != null)
      {
        openArgs.OnSuccess(args);
      }
    }


    private void RaiseOpenFailure(WebSocketOpenArgs openArgs, WebSocketOpenFailureArgs args)
    {
      if (openArgs != null && openArgs.OnFailure != null)
      {
        openArgs.OnFailure(args);
      }
    }


    private void RaiseStreamFailure(WebSocketOpenArgs openArgs, WebSocketStreamFailureArgs args)
    {
      if (openArgs != null && openArgs.OnStreamFailure != null)
      {
        openArgs.OnStreamFailure(args);
      }
    }


    private void RaiseReceive(WebSocketOpenArgs openArgs, WebSocketReceiveArgs args)
    {
      if (openArgs != null && openArgs.OnReceive != null)
      {
        openArgs.OnReceive(args);
      }
    }


    /// <summary>
    /// Uses the close args rather than the open args, so the callback belongs to the caller of
    /// Close or to CloseWithException.
    /// </summary>
    private void RaiseCloseComplete(WebSocketCloseArgs closeArgs, WebSocketCloseCompleteArgs args)
    {
      if (closeArgs != null && closeArgs.OnComplete != null)
      {
        closeArgs.OnComplete(args);
      }
    }


    #endregion


    #endregion


  }

}
