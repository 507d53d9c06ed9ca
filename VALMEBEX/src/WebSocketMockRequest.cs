using System;
using System.Net;

namespace VALMEBEX
{
    /// <summary>
    /// The WebSocket handshake request as a WebRequest, so that OnRequestCreated handlers can read
    /// and change its headers before it is written to the socket. It is never sent itself.
    /// </summary>
    public class WebSocketMockRequest : WebRequest
    {
        private Uri _RequestUri;
        private string _Method;
        private WebHeaderCollection _Headers = new WebHeaderCollection();

        public void SetRequestUri(Uri requestUri)
        {
            _RequestUri = requestUri;
        }

        public override Uri RequestUri
        {
            get { return _RequestUri; }
        }

        public override string Method
        {
            get { return _Method; }
            set { _Method = value; }
        }

        public override WebHeaderCollection Headers
        {
            get { return _Headers; }
            set { _Headers = value; }
        }
    }
}
