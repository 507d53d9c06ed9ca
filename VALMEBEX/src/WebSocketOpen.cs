namespace VALMEBEX
{
using System;
using System.Collections.Specialized;
using System.Net.Sockets;
using System.Security.Cryptography;

/// <summary>
/// Defines the arguments used in a WebSocket Open call.
/// </summary>
public class WebSocketOpenArgs : Dynamic
{
	/// <summary>
	/// Gets or sets the custom headers, which will be added into the HTTP request sent to a WebSocket server when
	/// initiating the WebSocket connection.
	/// </summary>
	/// <value>The headers to be passed into HttpAsync requests.</value>
	public NameValueCollection Headers { get; set; }

	/// <summary>
	/// Gets or sets the success handler, which will be called once the open call has succeeded.
	/// </summary>
	/// <value>The on success handler.</value>
	public SingleAction<WebSocketOpenSuccessArgs> OnSuccess { get; set; }

	/// <summary>
	/// Gets or sets the failure delegate, which will be called once the open call fails.
	/// </summary>
	/// <value>The on failure.</value>
	public SingleAction<WebSocketOpenFailureArgs> OnFailure { get; set; }

	/// <summary>
	/// Gets or sets the stream failure handler, which will be called if the WebSocket encounters a failure after
	/// the WebSocket connection has been established.
	/// </summary>
	/// <value>The on stream failure.</value>
	public SingleAction<WebSocketStreamFailureArgs> OnStreamFailure { get; set; }

	/// <summary>
	/// Gets or sets the request created handler, which will be called after the HTTP handshake request has been created,
	/// but before it is sent to the WebSocket server. Use this function to modify the request as required.
	/// </summary>
	/// <value>The on request created.</value>
	public SingleAction<HttpRequestCreatedArgs> OnRequestCreated { get; set; }

	/// <summary>
	/// Gets or sets the response received handler, which will be called after the HTTP response has been received from
	/// the WebSocket server.
	/// </summary>
	/// <value>The on response received.</value>
	public SingleAction<HttpResponseReceivedArgs> OnResponseReceived { get; set; }

	/// <summary>
	/// Gets or sets the receive message handler, which will be called when a message request arrives from the WebSocket server.
	/// </summary>
	/// <value>The on receive.</value>
	public SingleAction<WebSocketReceiveArgs> OnReceive { get; set; }

	/// <summary>
	/// Gets or sets the HTTP handshake timeout.
	/// </summary>
	/// <value>The handshake timeout.</value>
	/// <remarks>
	/// The WebSocket will make syncrhonous HTTP requests to the WebSocket server during its initial handshake
	/// connection. If the HTTP handshake request does not complete withn the specified period, an exception will
	/// be thrown. This timeout value does not include the sending or receiving of any messages across the open
	/// WebSocket - these are completed and timed separately - it only applies to HTTP requests relating to the
	/// initial WebSocket connection.
	/// </remarks>
	public int HandshakeTimeout { get; set; }

	/// <summary>
	/// Gets or sets the WebSocket stream timeout.
	/// </summary>
	/// <value>The stream timeout.</value>
	/// <remarks>
	/// After the WebSocket connection has been established, it regularly checks for new messages. The timeout
	/// value provided here is the amount of time the WebSocket will wait before performing its own Ping func call
	/// to the server - at which point no messages will have been sent or received from the WebSocket for consecutively
	/// longer than the timeout value specified in this property. If the WebSocket server does not respond to a Ping
	/// within the same timeout length, the WebSocket will assume the connection has been closed and will perform the
	/// appropriate action in its WebSocket abstract socket.
	/// </remarks>
	public int StreamTimeout { get; set; }

	/// <summary>
	/// Gets or sets the sender.
	/// </summary>
	/// <value>The sender state.</value>
	public object Sender { get; set; }

	/// <summary>
	/// Initializes a new instance of the <see cref="VALMEBEX.WebSocketOpenArgs"/> class.
	/// </summary>
	public WebSocketOpenArgs()
	{
		// The defaults are in milliseconds: the handshake is allowed 15000 ms, which is 15
		// seconds.
		HandshakeTimeout = 15000;
		// A stream that stays silent for 40000 ms, or 40 seconds, triggers a ping. Per the
		// remarks, the server then has the same 40 seconds to reply before the connection is
		// treated as closed, so at most about 80 seconds pass before it is treated as closed.
		StreamTimeout = 40000;
	}
}

/// <summary>
/// Defines the arguments that are returned to the success handler of a WebSocket Open call.
/// </summary>
public class WebSocketOpenSuccessArgs : Dynamic
{
	/// <summary>
	/// Gets or sets the open arguments.
	/// </summary>
	/// <value>The open arguments.</value>
	public WebSocketOpenArgs OpenArgs { get; set; }
}

/// <summary>
/// Defines the arguments that are returned to the failure handler of a WebSocket Open call.
/// </summary>
public class WebSocketOpenFailureArgs : Dynamic
{
	/// <summary>
	/// Gets or sets the open arguments.
	/// </summary>
	/// <value>The open arguments.</value>
	public WebSocketOpenArgs OpenArgs { get; set; }

	/// <summary>
	/// Gets or sets the exception.
	/// </summary>
	/// <value>The Exception that describes the failure.</value>
	public Exception Exception { get; set; }

	/// <summary>
	/// Gets or sets the status code.
	/// </summary>
	/// <value>The status code.</value>
	public WebSocketStatusCode StatusCode { get; set; }
}

/// <summary>
/// Defines the arguments that are returned to the handlers assigned to a WebSocket, including:
/// OnStreamFailure, and OnReceiveMessage.
/// </summary>
public class WebSocketReceiveArgs : Dynamic
{
	/// <summary>
	/// Gets or sets the open WebSocket arguments.
	/// </summary>
	/// <value>The open arguments.</value>
	public WebSocketOpenArgs OpenArgs { get; set; }

	/// <summary>
	/// Gets or sets the text value of the WebSocket message.
	/// </summary>
	/// <value>The text message.</value>
	/// <remarks>
	/// If the WebSocket message is a text message (i.e., this property is not null), then the WebSocket
	/// BinaryMessage will be null.
	/// </remarks>
	public string TextMessage { get; set; }

	/// <summary>
	/// Gets or sets the binary message.
	/// </summary>
	/// <value>The binary message.</value>
	/// <remarks>
	/// If the WebSocket message is a byte array message (i.e., this property is not null), then the WebSocket
	/// TextMessage will be null.
	/// </remarks>
	public byte[] BinaryMessage { get; set; }

	/// <summary>
	/// Gets a value indicating whether this <see cref="VALMEBEX.WebSocketReceiveArgs"/> is of the text variety.
	/// </summary>
	/// <value><c>true</c> if this instance is text; otherwise, <c>false</c>.</value>
	public bool IsText
	{
		// The message kind is taken only from whether the text is non-null. An empty string still
		// counts as text, and BinaryMessage is not examined.
		get { return TextMessage != null; }
	}
}

/// <summary>
/// Defines the arguments that are sent to the WebSocket Send call.
/// </summary>
public class WebSocketSendArgs : Dynamic
{
	/// <summary>
	/// Gets or sets the text message to send through the WebSocket.
	/// </summary>
	/// <value>The text message.</value>
	/// <remarks>
	/// If the WebSocket message being sent is a text message (i.e., this property is not null), then the WebSocket
	/// BinaryMessage to send must be null.
	/// </remarks>
	public string TextMessage { get; set; }

	/// <summary>
	/// Gets or sets the binary message to send through the WebSocket.
	/// </summary>
	/// <value>The binary message.</value>
	/// <remarks>
	/// If the WebSocket message being sent is a byte array message (i.e., this property is not null), then the WebSocket
	/// TextMessage to send must be null in the send request.
	/// </remarks>
	public byte[] BinaryMessage { get; set; }

	/// <summary>
	/// Gets the send timeout, in milliseconds.
	/// This timeout is the amount of time the WebSocket will wait before assuming that an error
	/// has occurred when attempting to send data to the WebSocket server, in which case the WebSocket
	/// will attempt to close. If this timeout period is exceeded, then the appropriate stream failure
	/// callbacks will be called and finally the WebSocket will be closed. The default value of this timeout is 15000
	/// milliseconds.
	/// </summary>
	/// <value>The send timeout.</value>
	public int Timeout { get; set; }

	/// <summary>
	/// Gets a value indicating whether this <see cref="VALMEBEX.WebSocketSendArgs"/> is the text type.
	/// </summary>
	/// <value><c>true</c> if this instance is text; otherwise, <c>false</c>.</value>
	internal bool IsText
	{
		// Text takes precedence. When both TextMessage and BinaryMessage are set, this reports
		// text whatever the binary field holds, and an empty string still counts as text.
		get { return TextMessage != null; }
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="VALMEBEX.WebSocketSendArgs"/> class.
	/// </summary>
	public WebSocketSendArgs()
	{
		// This sets the 15000 ms default stated in the summary. Changing the value here makes that
		// summary wrong.
		Timeout = 15000;
	}
}

/// <summary>
/// Defines the arguments that are returned to the delegate attached to the OnStreamFailure variable in the WebSocketOpenArgs
/// when a WebSocket stream fails.
/// </summary>
public class WebSocketStreamFailureArgs : Dynamic
{
	/// <summary>
	/// Gets or sets the open WebSocket arguments.
	/// </summary>
	/// <value>The open arguments.</value>
	public WebSocketOpenArgs OpenArgs { get; set; }

	/// <summary>
	/// Gets or sets the exception.
	/// </summary>
	/// <value>The Exception that describes the stream failure.</value>
	public Exception Exception { get; set; }

	/// <summary>
	/// Gets or sets the status code.
	/// </summary>
	/// <value>The status code.</value>
	public WebSocketStatusCode StatusCode { get; set; }
}

/// <summary>
/// Defines the base operations of a WebSocket.
/// </summary>
public abstract class BaseWebSocket : Dynamic
{
	/// <summary>
	/// Gets a value indicating whether this <see cref="VALMEBEX.WebSocket"/> is open.
	/// </summary>
	/// <value><c>true</c> if open; otherwise, <c>false</c>.</value>
	public abstract bool IsOpen { get; }

	/// <summary>
	/// Gets a value indicating whether this <see cref="VALMEBEX.WebSocket"/> is secure.
	/// </summary>
	/// <value><c>true</c> if secure; otherwise, <c>false</c>.</value>
	public abstract bool Secure { get; }

	/// <summary>
	/// Gets the buffered amount. This is the number of bytes that will be sent in the
	/// WebSocket send buffer before flushing the stream.
	/// </summary>
	/// <value>The buffered amount.</value>
	public abstract int BufferedAmount { get; }

	/// <summary>
	/// Open the specified WebSocket stream, using the provided set of arguments.
	/// </summary>
	/// <param name="openArgs">Open arguments.</param>
	public abstract void Open(WebSocketOpenArgs openArgs);

	/// <summary>
	/// Sends the specified data through the WebSocket.
	/// </summary>
	/// <param name="sendArgs">Send arguments.</param>
	public abstract void Send(WebSocketSendArgs sendArgs);

	/// <summary>
	/// Close the currently open WebSocket.
	/// </summary>
	public abstract void Close();

	/// <summary>
	/// Close the currently open WebSocket using the specified closeArgs.
	/// </summary>
	/// <param name="closeArgs">Arguments that define the WebSocket close handshake parameters.</param>
	public abstract void Close(WebSocketCloseArgs closeArgs);
}
}
