/*
 * Wraps a WebSocket as an asynchronous-only message transfer. It forwards open and stream events
 * to the handlers inherited from the base class, and serializes each outgoing batch as JSON text
 * or binary. Each incoming frame is decoded and handed to the callback of the latest send. Open
 * must run before sending. Only one request is held at a time, so a new send replaces the callback
 * that later frames reach.
 */
using System;
using System.Collections.Specialized;

namespace VALMEBEX.WebSync
{
  /// <summary>
  /// Implements the <see cref="MessageTransfer" /> mechanism to send messages through the WebSocket protocol.
  /// </summary>
  /// <remarks>
  /// This class is the main interface between WebSync services and the WebSocket protocol.
  /// </remarks>
  public class WebSocketTransfer : SocketMessageTransfer
  {
    private WebSocket WebSocket { get; set; }
    private WebSocketRequest ActiveRequest;

    public WebSocketTransfer(string requestUrl) : base()
    {
      requestUrl = requestUrl.Replace("https://", "wss://");
      requestUrl = requestUrl.Replace("http://", "ws://");
      WebSocket = new WebSocket(requestUrl);
    }

    public override void Open(NameValueCollection headers)
    {
      // StreamTimeout is not set here, so the 40000 default from WebSocketOpenArgs applies.
      WebSocket.Open(new WebSocketOpenArgs
      {
        HandshakeTimeout = HandshakeTimeout,
        Headers = headers,
        OnSuccess = ConnectSuccess,
        OnFailure = ConnectFailure,
        OnStreamFailure = StreamFailure,
        OnRequestCreated = OnRequestCreated,
        OnResponseReceived = OnResponseReceived,
        OnReceive = Receive,
        Sender = Sender
      });
    }

    /// <summary>
    /// Each forwarding method calls its base-class handler only when one is assigned.
    /// </summary>
    private void ConnectSuccess(WebSocketOpenSuccessArgs e)
    {
      if (OnOpenSuccess != null)
      {
        OnOpenSuccess(e);
      }
    }

    private void ConnectFailure(WebSocketOpenFailureArgs e)
    {
      if (OnOpenFailure != null)
      {
        OnOpenFailure(e);
      }
    }

    private void StreamFailure(WebSocketStreamFailureArgs e)
    {
      if (OnStreamFailure != null)
      {
        OnStreamFailure(e);
      }
    }

    private void Receive(WebSocketReceiveArgs e)
    {
      Message[] messages;
      // A frame counts as text when TextMessage is non-null; otherwise it is decoded from
      // BinaryMessage.
      if (e.IsText)
      {
        messages = Message.FromJsonMultiple(e.TextMessage);
      }
      else
      {
        messages = Message.FromBinaryMultiple(e.BinaryMessage);
      }

      // The reply goes to the request stored by the most recent send, and the headers are an empty
      // collection.
      var callback = ActiveRequest.Callback;
      callback(new MessageResponseArgs(ActiveRequest.Args)
      {
        Headers = new NameValueCollection(),
        Messages = messages
      });
    }

    public override MessageResponseArgs SendMessages(MessageRequestArgs requestArgs)
    {
      // Only the asynchronous path is supported, so callers must use SendMessagesAsync.
      throw new Exception("Synchronous WebSockets are not supported.");
    }

    public override void SendMessagesAsync(MessageRequestArgs requestArgs, SingleAction<MessageResponseArgs> callback)
    {
      var webSocketRequest = new WebSocketRequest
      {
        Args = requestArgs,
        Callback = callback
      };

      var webSocketMessageArgs = new WebSocketSendArgs
      {
        Timeout = webSocketRequest.Args.Timeout,
      };
      // Binary is set when IsBinary is true; otherwise JSON text is set.
      if (webSocketRequest.Args.IsBinary)
      {
        webSocketMessageArgs.BinaryMessage = Message.ToBinaryMultiple(webSocketRequest.Args.Messages);
      }
      else
      {
        webSocketMessageArgs.TextMessage = Message.ToJsonMultiple(webSocketRequest.Args.Messages);
      }

      // The request is stored before Send, so that a reply arriving straight away finds its
      // callback.
      ActiveRequest = webSocketRequest;
      WebSocket.Send(webSocketMessageArgs);
    }

    public override void Shutdown()
    {
      WebSocket.Close();
    }
  }
}
