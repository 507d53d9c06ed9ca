/*
 * Carries handshake response values as a WebResponse: the Set methods and the setters store values
 * in private fields that the overridden getters return, and StatusCode is a plain auto-property.
 * Nothing is fetched or parsed here.
 */
using System;
using System.Net;

namespace VALMEBEX
{
    /// <summary>
    /// The WebSocket handshake response as a WebResponse, for OnResponseReceived handlers.
    /// </summary>
    public class WebSocketMockResponse : WebResponse
    {
        private Uri _ResponseUri;
        private string _ContentType;
        /// <summary>
        /// Stays 0 until SetContentLength or the ContentLength setter stores a value.
        /// </summary>
        private long _ContentLength;
        private WebHeaderCollection _Headers = new WebHeaderCollection();

        /// <summary>
        /// Gets or sets the HTTP status code of the response.
        /// </summary>
        public int StatusCode { get; set; }

        /// <summary>
        /// ResponseUri overrides only a getter, so this method is the one way to set it.
        /// </summary>
        public void SetResponseUri(Uri responseUri)
        {
            _ResponseUri = responseUri;
        }

        public void SetContentType(string contentType)
        {
            _ContentType = contentType;
        }

        public void SetContentLength(long contentLength)
        {
            _ContentLength = contentLength;
        }

        public override Uri ResponseUri
        {
            get { return _ResponseUri; }
        }

        public override string ContentType
        {
            get { return _ContentType; }
            set { _ContentType = value; }
        }

        public override long ContentLength
        {
            get { return _ContentLength; }
            set { _ContentLength = value; }
        }

        /// <summary>
        /// With no setter, callers edit the single collection created with the field rather than
        /// replace it.
        /// </summary>
        public override WebHeaderCollection Headers
        {
            get { return _Headers; }
        }
    }
}
