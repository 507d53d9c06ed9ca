using System;

namespace VALMEBEX.WebSync
{
  /// <summary>
  /// Implements the <see cref="MessageTransfer"/> mechanism to send messages through the HTTP protocol.
  /// </summary>
  /// <remarks>
  /// This class is the main interface between WebSync services and the HTTP protocol. 
  /// It makes heavy use of <see cref="HttpTransfer"/>, <see cref="HttpRequestArgs"/>, and <see cref="HttpResponseArgs"/>
  /// to handle the HTTP-specific protocols.
  /// </remarks>
  public class HttpWebRequestTransfer : MessageTransfer
  {
    /// <summary>
    /// Wraps request arguments in a way that can be understood by <see cref="HttpTransfer"/>.
    /// </summary>
    /// <param name="requestArgs">The message request arguments.</param>
    /// <returns>The HTTP request arguments.</returns>
    private HttpRequestArgs MessageToHttpRequest(MessageRequestArgs requestArgs)
    {
      // Always POST; every request field and dynamic property is carried over from the message
      // request unchanged.
      var httpRequestArgs = new HttpRequestArgs
      {
        Method = HttpMethod.Post,
        OnRequestCreated = requestArgs.OnHttpRequestCreated,
        OnResponseReceived = requestArgs.OnHttpResponseReceived,
        Sender = requestArgs.Sender,
        Timeout = requestArgs.Timeout,
        Url = requestArgs.Url,
        DynamicProperties = requestArgs.DynamicProperties
      };
      // Stores the original message request so HttpToMessageResponse can rebuild a
      // MessageResponseArgs from whatever response comes back, including on the async path.
      httpRequestArgs.SetDynamicValue(RequestArgsKey, requestArgs);

      // Caller headers are copied first, so any Content-Type they set is overwritten below.
      foreach (var key in requestArgs.Headers.AllKeys)
      {
        httpRequestArgs.Headers[key] = requestArgs.Headers[key];
      }
      // JSON text is always built, even for binary requests, so text content is never left unset.
      httpRequestArgs.TextContent = Message.ToJsonMultiple(requestArgs.Messages);
      httpRequestArgs.Headers["Content-Type"] = "application/json";

      // For binary requests both bodies are set and the header switches to octet-stream; which
      // body is actually sent is up to HttpTransfer.
      if (requestArgs.IsBinary)
      {
        httpRequestArgs.BinaryContent = Message.ToBinaryMultiple(requestArgs.Messages);
        httpRequestArgs.Headers["Content-Type"] = "application/octet-stream";
      }

      return httpRequestArgs;
    }

    /// <summary>
    /// Unwraps response arguments in a way that can be understood by WebSync.
    /// </summary>
    /// <param name="httpResponseArgs">The HTTP response arguments.</param>
    /// <returns>The message response arguments.</returns>
    private MessageResponseArgs HttpToMessageResponse(HttpResponseArgs httpResponseArgs)
    {
      // Recovers the request stored under RequestArgsKey; this cast fails if the response did not
      // come from MessageToHttpRequest.
      var requestArgs = (MessageRequestArgs)httpResponseArgs.RequestArgs.GetDynamicValue(RequestArgsKey);
      var messageResponseArgs = new MessageResponseArgs(requestArgs)
      {
        Exception = httpResponseArgs.Exception,
        Headers = httpResponseArgs.Headers,
      };

      // Text takes priority over binary; if neither is present, Messages is left unset on the
      // response.
      if (!string.IsNullOrEmpty(httpResponseArgs.TextContent))
      {
        messageResponseArgs.Messages = Message.FromJsonMultiple(httpResponseArgs.TextContent);
      }
      else if (httpResponseArgs.BinaryContent != null)
      {
        messageResponseArgs.Messages = Message.FromBinaryMultiple(httpResponseArgs.BinaryContent);
      }

      return messageResponseArgs;
    }

    /// <summary>
    /// Handles sending messages synchronously.
    /// </summary>
    /// <param name="requestArgs">The message request arguments.</param>
    /// <returns>The message response arguments.</returns>
    public override MessageResponseArgs SendMessages(MessageRequestArgs requestArgs)
    {
      var httpRequestArgs = MessageToHttpRequest(requestArgs);
      var httpResponseArgs = HttpTransfer.Send(httpRequestArgs);
      return HttpToMessageResponse(httpResponseArgs);
    }

    /// <summary>
    /// The callback key.
    /// </summary>
    private string CallbackKey = "fm.websync.httpWebRequestTransfer.callback";

    /// <summary>
    /// Handles sending messages asynchronously.
    /// </summary>
    /// <param name="requestArgs">The message request arguments.</param>
    /// <param name="callback">The callback.</param>
    public override void SendMessagesAsync(MessageRequestArgs requestArgs, SingleAction<MessageResponseArgs> callback)
    {
      var httpRequestArgs = MessageToHttpRequest(requestArgs);
      // The caller's callback travels with the request, so one shared completion method can serve
      // many concurrent sends.
      httpRequestArgs.SetDynamicValue(CallbackKey, callback);
      HttpTransfer.SendAsync(httpRequestArgs, SendMessagesAsyncCallback);
    }

    /// <summary>
    /// Handles receiving the async response.
    /// </summary>
    /// <param name="httpResponseArgs">The HTTP response arguments.</param>
    private void SendMessagesAsyncCallback(HttpResponseArgs httpResponseArgs)
    {
      // Retrieves the callback stored by SendMessagesAsync under CallbackKey.
      var callback = (SingleAction<MessageResponseArgs>)httpResponseArgs.RequestArgs.GetDynamicValue(CallbackKey);
      callback(HttpToMessageResponse(httpResponseArgs));
    }

    /// <summary>
    /// The request args key.
    /// </summary>
    private string RequestArgsKey = "fm.websync.httpWebRequestTransfer.requestArgs";

    /// <summary>
    /// Gets the message transfer mechanism.
    /// </summary>
    private HttpTransfer HttpTransfer = HttpTransferFactory.GetHttpTransfer();

    /// <summary>
    /// Handles shutting down the HTTP transfer.
    /// </summary>
    public override void Shutdown()
    {
      // Quietly try to shut down the transfer.
      try
      {
        // Failures during shutdown are swallowed so that shutting down never throws.
        HttpTransfer.Shutdown();
      }
      catch (Exception) { }
    }
  }
}
