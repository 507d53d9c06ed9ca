using System;
using System.Linq;
using System.Collections.Specialized;

namespace VALMEBEX.WebSync
{
	/// <summary>
	/// Represents a base client.
	/// </summary>
	public abstract class BaseClient : Dynamic
	{
		/// <summary>
		/// Private members.
		/// </summary>
		private string _RequestUrl;
		private string _DomainName;

		/// <summary>
		/// Static members.
		/// </summary>
		static NameValueCollection Headers = null;

		#region Constructor

		/// <summary>
		/// Initializes a new instance of BaseClient.
		/// </summary>
		protected internal BaseClient()
		{
			// Timeout is in milliseconds, so a new client waits 15 seconds by default; -1 means no
			// timeout.
			this.RequestTimeout = 15000;
			this.DomainKey = Defaults.DomainKey;
			this.DomainName = Defaults.DomainName;
			// Low mode builds fresh headers for each request instead of sharing one static
			// collection across clients.
			this.ConcurrencyMode = VALMEBEX.WebSync.ConcurrencyMode.Low;
		}

		#endregion


		#region Properties

		/// <summary>
		/// Gets or sets the WebSync server URL.
		/// </summary>
		public string RequestUrl
		{
			get
			{
				return _RequestUrl;
			}

			set
			{
				if (value == null)
				{
					throw new Exception("Request URL cannot be null.");
				}
				// Wildcards are replaced once here, so RequestUrl returns the expanded URL rather
				// than the string that was assigned.
				_RequestUrl = HttpTransfer.ReplaceWildcards(value);
			}
		}

		/// <summary>
		/// Gets or sets the WebSync server request timeout. To indicate that the request should not time out, specify -1.
		/// </summary>
		public int RequestTimeout { get; set; }
		
		/// <summary>
		/// Gets or sets the domain key.
		/// </summary>
		public Guid DomainKey { get; set; }

		/// <summary>
		/// Gets or sets the domain key.
		/// </summary>
		public string DomainKeyString
		{
			get
			{
				return DomainKey.ToString();
			}

			set
			{
				// Throws if the value is not a well-formed GUID; DomainKey keeps its old value in
				// that case.
				DomainKey = new Guid(value);
			}
		}

		/// <summary>
		/// Gets or sets the domain name.
		/// </summary>
		public string DomainName
		{
			get
			{
				return _DomainName;
			}

			set
			{
				if (value == null)
				{
					// Null falls back to the default domain, so DomainName is never null after the
					// setter runs.
					value = Defaults.DomainName;
				}
				_DomainName = SanitizeDomainName(value);
			}
		}

		/// <summary>
		/// Gets or sets whether to send message bodies as raw binary or not.
		/// By default, message bodies are sent using a modified version of Base64 encoding.
		/// This allows the largest possible payload to be sent across AJAX connections.
		/// </summary>
		public bool DisableBinary { get; set; }

		/// <summary>
		/// Gets or sets the client's concurrency mode. To allow for the most operations to execute at
		/// and hour, ConcurrencyMode.High is preferred. However, for memory constraint devices such as
		/// smart phones, tablets and so on, ConcurrencyMode.Low is better. All BaseClient implementations
		/// should adhere to this property.
		/// </summary>
		public ConcurrencyMode ConcurrencyMode { get; set; }

		#endregion


		#region Events

		/// <summary>
		/// Occurs when an unhandled exception occurs on the client.
		/// </summary>
		public event SingleAction<UnhandledExceptionArgs> OnUnhandledException;

		/// <summary>
		/// Occurs when a request message is created but before it is sent.
		/// </summary>
		public event SingleAction<MessageRequestCreatedArgs> OnRequestCreated;

		/// <summary>
		/// Occurs when a response message is received from the server but before it
		/// is processed.
		/// </summary>
		public event SingleAction<MessageResponseReceivedArgs> OnResponseReceived;

		/// <summary>
		/// Occurs when an HTTP request is created but before it is sent.
		/// </summary>
		public event SingleAction<HttpRequestCreatedArgs> OnHttpRequestCreated;

		/// <summary>
		/// Occurs when an HTTP response is received from the server but before it 
		/// is processed.
		/// </summary>
		public event SingleAction<HttpResponseReceivedArgs> OnHttpResponseReceived;

		#endregion


		#region Internal Event Methods

		/// <summary>
		/// Raise the OnRequestCreated event.
		/// </summary>
		/// <param name="e">The MessageRequestCreatedArgs.</param>
		internal void InternalOnRequestCreated(MessageRequestCreatedArgs e)
		{
			RaiseBaseEvent<MessageRequestCreatedArgs>(this.OnRequestCreated, e, "OnRequestCreated");
		}

		/// <summary>
		/// Raise the OnResponseRecieved event.
		/// </summary>
		/// <param name="e">The MessageResponseReceivedArgs.</param>
		internal void InternalOnResponseReceived(MessageResponseReceivedArgs e)
		{
			RaiseBaseEvent<MessageResponseReceivedArgs>(this.OnResponseReceived, e, "OnResponseReceived");
		}

		/// <summary>
		/// Raise the OnHttpRequestCreated event.
		/// </summary>
		/// <param name="e">The HttpRequestCreatedArgs.</param>
		internal void InternalOnHttpRequestCreated(HttpRequestCreatedArgs e)
		{
			RaiseBaseEvent<HttpRequestCreatedArgs>(this.OnHttpRequestCreated, e, "OnHttpRequestCreated");
		}

		/// <summary>
		/// Raise the OnHttpResponseReceived event.
		/// </summary>
		/// <param name="e">The HttpResponseReceivedArgs.</param>
		internal void InternalOnHttpResponseReceived(HttpResponseReceivedArgs e)
		{
			RaiseBaseEvent<HttpResponseReceivedArgs>(this.OnHttpResponseReceived, e, "OnHttpResponseReceived");
		}

		#endregion

		#region Helper Methods

		/// <summary>
		/// Creates the common headers.
		/// </summary>
		/// <returns>The common headers.</returns>
		protected NameValueCollection CreateHeaders()
		{
			NameValueCollection headers = null;
			// In High mode every client shares one static header collection built by whichever
			// client asks first. Later changes to DomainName or DomainKey, or other clients with
			// other values, are not reflected in it.
			if (this.ConcurrencyMode == VALMEBEX.WebSync.ConcurrencyMode.High)
			{
				if (Headers == null)
				{
					Headers = CreateHeadersNoCache();
				}
				headers = Headers;
			}
			else
			{
				// Low mode rebuilds the headers on each call, so they always match the current
				// DomainName and DomainKey.
				headers = CreateHeadersNoCache();
			}
			return headers;
		}

		private NameValueCollection CreateHeadersNoCache()
		{
			NameValueCollection headers = new NameValueCollection();

			// Default values are left out of the headers, so a default-configured client sends no
			// domain headers at all.
			if (DomainName != Defaults.DomainName)
			{
				headers["X-VALMEBEX-DomainName"] = this.DomainName;
			}

			if (DomainKey != Defaults.DomainKey)
			{
				headers["X-VALMEBEX-DomainKey"] = this.DomainKey.ToString();
			}
			return headers;
		}

		#endregion

		#region Static Encode/Decode Methods

		/// <summary>
		/// Sanitizes a domain name.
		/// </summary>
		/// <param name="domainName">The domain name to sanitize.</param>
		/// <returns>The sanitized domain name.</returns>
		private static string SanitizeDomainName(string domainName)
		{
			#region Remove http(s)

			// Only one scheme prefix is removed, and it is matched case-insensitively.
			if (domainName.StartsWith(Connector.HttpHeader, StringComparison.OrdinalIgnoreCase))
			{
				domainName = domainName.Substring(Connector.HttpHeader.Length);
			}
			else if (domainName.StartsWith(Connector.HttpsHeader, StringComparison.OrdinalIgnoreCase))
			{
				domainName = domainName.Substring(Connector.HttpsHeader.Length);
			}

			#endregion

			#region Remove path

			// Everything from the first slash onward is dropped, including the path and any query.
			int pos = domainName.IndexOf("/");
			if (pos != -1)
			{
				domainName = domainName.Substring(0, pos);
			}

			#endregion
		
			return domainName;
		}

		#endregion

		#region Shared Methods

		/// <summary>
		/// Raises a generic event. All public events MUST be raised by this method
		/// to ensure all exceptions are handled properly.
		/// </summary>
		/// <typeparam name="T">The event argument type.</typeparam>
		/// <param name="eventMethod">The event method.</param>
		/// <param name="args">The event arguments.</param>
		/// <param name="eventName">The event name.</param>
		private void RaiseBaseEvent<T>(SingleAction<T> eventMethod, T args, string eventName)
		{
			// With no subscribers nothing is raised and no exception path is taken.
			if (eventMethod != null)
			{
				try
				{
					eventMethod.Invoke(args);
				}
				catch (Exception err)
				{
					// A handler exception goes to OnUnhandledException first. It is rethrown
					// asynchronously only if no handler marks it Handled, so the caller of the
					// Internal* method never sees it.
					if (!RaiseUnhandledException(err))
					{
						// The context string names the failing event, for example "BaseClient ->
						// OnRequestCreated".
						AsyncException.AsyncThrow(err, string.Format("{0} -> {1}", typeof(BaseClient).Name, eventName));
					}
				}
			}
		}

		/// <summary>
		/// Raises an unhandled exception.
		/// </summary>
		/// <param name="exception">The unhandled exception.</param>
		/// <returns>True if the unhandled exception was handled, otherwise false.</returns>
		public bool RaiseUnhandledException(Exception exception)
		{
			// The delegate is copied to a local so that an unsubscribe on another thread between
			// the null check and Invoke cannot cause a null call.
			var eventMethod = this.OnUnhandledException;
			if (eventMethod != null)
			{
				UnhandledExceptionArgs e = new UnhandledExceptionArgs();
				e._Exception = exception;
				try
				{
					// If this handler throws, the error is rethrown asynchronously instead of
					// being routed back through this method, which would loop.
					eventMethod.Invoke(e);
				}
				catch (Exception err)
				{
					// can not recursively report errors
					AsyncException.AsyncThrow(err, string.Format("{0} -> OnUnhandledException", typeof(BaseClient).Name));

				}
				// Reflects whatever the handler set before it returned or threw; false unless the
				// handler sets it.
				return e.Handled;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Builds the error text for a response the client could not use. Text content wins over
		/// binary when both are present, and binary content is shown as hex.
		/// </summary>
		protected string GetInvalidResponseMessage(MessageResponseArgs responseArgs)
		{
			string message = string.Format("Invalid response received from the server with status code {0}.", responseArgs.StatusCode.ToString());
			if (responseArgs.TextContent != null)
			{
				message = string.Format("{0} Response body (text): {1}", message, responseArgs.TextContent);
			}
			else if (responseArgs.BinaryContent != null)
			{
				message = string.Format("{0} Response body (binary): {1}", message, BitAssistant.GetHexString(responseArgs.BinaryContent));
			}
			return message;
		}

		/// <summary>
		/// Same layout as GetInvalidResponseMessage, but worded for a response that carried no
		/// messages.
		/// </summary>
		protected string GetEmptyResponseMessage(MessageResponseArgs responseArgs)
		{
			string message = string.Format("Empty response received from the server with status code {0}.", responseArgs.StatusCode.ToString());
			if (responseArgs.TextContent != null)
			{
				message = string.Format("{0} Response body (text): {1}", message, responseArgs.TextContent);
			}
			else if (responseArgs.BinaryContent != null)
			{
				message = string.Format("{0} Response body (binary): {1}", message, BitAssistant.GetHexString(responseArgs.BinaryContent));
			}
			return message;
		}
		#endregion
	}
}
