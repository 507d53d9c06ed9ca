/*
 * Bundles what one HttpWebRequest transfer carries from its start to its completion: the request,
 * its arguments, the callback to invoke and a timeout timer, which the constructor leaves unset.
 */
using System.Net;

namespace VALMEBEX
{
    internal class HttpWebRequestTransferState
    {
        public HttpWebRequest Request { get; set; }
        public HttpRequestArgs RequestArgs { get; set; }
        public SingleAction<HttpResponseArgs> Callback { get; set; }
        public TimeoutTimer Timer { get; set; }

        public HttpWebRequestTransferState(HttpWebRequest request, HttpRequestArgs requestArgs, SingleAction<HttpResponseArgs> callback)
        {
            Request = request;
            RequestArgs = requestArgs;
            Callback = callback;
        }
    }
}
