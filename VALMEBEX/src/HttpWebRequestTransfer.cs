/*
 * Sends HTTP requests through HttpWebRequest, either blocking or with a callback, with the body as
 * UTF-8 text or as raw bytes. CreateRequest builds each request, copies its headers and adds it to
 * ActiveRequests so Shutdown can abort it. Both paths remove it again when they finish. The async
 * path chains BeginGetRequestStream, BeginWrite, BeginGetResponse and CopyToAsync, and each of its
 * ends, on success or error, goes through Finish. Finish stops the timeout timer, turns any error
 * into response args that carry the exception, and calls the callback. CreateResponseArgs turns a
 * response into HttpResponseArgs and raises OnResponseReceived.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace VALMEBEX
{
    /// <summary>
    /// The default <see cref="HttpTransfer"/>, built on System.Net.HttpWebRequest.
    /// </summary>
    /// <remarks>
    /// A long poll holds its connection for up to about 40 seconds, so the connection limit of each
    /// host that a request goes to is raised to ConnectionLimit: the default of 2 per host would make
    /// the other requests of a client wait behind the poll. An HTTP error status ends in the
    /// exception of the response (a WebException that carries the response).
    /// </remarks>
    public class HttpWebRequestTransfer : HttpTransfer
    {
        /// <summary>
        /// The limit is only ever raised: a ServicePoint whose limit is already above 64 keeps it.
        /// </summary>
        private const int ConnectionLimit = 64;

        /// <summary>
        /// Guarded by locking the list itself. Requests are added in CreateRequest and removed in
        /// Send's finally block or in Finish.
        /// </summary>
        private List<HttpWebRequest> ActiveRequests = new List<HttpWebRequest>();

        /// <summary>
        /// Gets the code of this platform, sent by clients as the "src" query value.
        /// </summary>
        public static string GetPlatformCode()
        {
            return "dotnet";
        }

        public override HttpResponseArgs SendBinary(HttpRequestArgs requestArgs)
        {
            return Send(requestArgs, true);
        }

        public override HttpResponseArgs SendText(HttpRequestArgs requestArgs)
        {
            return Send(requestArgs, false);
        }

        public override void SendBinaryAsync(HttpRequestArgs requestArgs, SingleAction<HttpResponseArgs> callback)
        {
            SendAsync(requestArgs, true, callback);
        }

        public override void SendTextAsync(HttpRequestArgs requestArgs, SingleAction<HttpResponseArgs> callback)
        {
            SendAsync(requestArgs, false, callback);
        }

        /// <summary>
        /// Aborts the requests in flight; each ends in its failure path.
        /// </summary>
        public override void Shutdown()
        {
            HttpWebRequest[] requests;
            lock (ActiveRequests)
            {
                // The list is copied so the aborts run without holding the lock and without
                // iterating a list that RemoveRequest changes as each aborted request ends.
                requests = ActiveRequests.ToArray();
            }
            foreach (HttpWebRequest request in requests)
            {
                request.Abort();
            }
        }

        private HttpResponseArgs Send(HttpRequestArgs requestArgs, bool binary)
        {
            // GET and HEAD give null content, so no request stream is opened.
            byte[] content = GetContent(requestArgs, binary);
            HttpWebRequest request = CreateRequest(requestArgs, content);
            try
            {
                if (content != null)
                {
                    using (Stream requestStream = request.GetRequestStream())
                    {
                        requestStream.Write(content, 0, content.Length);
                    }
                }
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    using (Stream responseStream = response.GetResponseStream())
                    {
                        return CreateResponseArgs(requestArgs, response, ReadAll(responseStream), binary);
                    }
                }
            }
            finally
            {
                // Runs both on success and when an exception is thrown, so the request always
                // leaves ActiveRequests. The exception itself is not caught here and reaches the
                // caller, unlike on the async path.
                RemoveRequest(request);
            }
        }

        private void SendAsync(HttpRequestArgs requestArgs, bool binary, SingleAction<HttpResponseArgs> callback)
        {
            byte[] content = GetContent(requestArgs, binary);
            HttpWebRequest request = CreateRequest(requestArgs, content);
            HttpWebRequestTransferState state = new HttpWebRequestTransferState(request, requestArgs, callback);
            // A Timeout of zero or less starts no timer, so the request may wait without limit.
            if (requestArgs.Timeout > 0)
            {
                // BeginGetResponse ignores HttpWebRequest.Timeout, so a timer aborts the request.
                state.Timer = new TimeoutTimer(new SingleAction<object>(RequestTimeout), state);
                state.Timer.Start(requestArgs.Timeout);
            }
            try
            {
                if (content == null)
                {
                    // An object array carries the state and the binary flag together to
                    // ResponseCallback through AsyncState.
                    request.BeginGetResponse(ResponseCallback, new object[] { state, binary });
                    return;
                }
                request.BeginGetRequestStream((asyncResult) =>
                {
                    try
                    {
                        // Written asynchronously too: a blocking Write on this pool thread waits for
                        // Mono's own pool work, so a burst of requests starves the pool.
                        Stream requestStream = request.EndGetRequestStream(asyncResult);
                        requestStream.BeginWrite(content, 0, content.Length, (writeResult) =>
                        {
                            try
                            {
                                requestStream.EndWrite(writeResult);
                                requestStream.Close();
                                request.BeginGetResponse(ResponseCallback, new object[] { state, binary });
                            }
                            catch (Exception ex)
                            {
                                Finish(state, null, ex);
                            }
                        }, null);
                    }
                    catch (Exception ex)
                    {
                        Finish(state, null, ex);
                    }
                }, null);
            }
            catch (Exception ex)
            {
                // An exception thrown while starting either begin call is reported through the
                // callback, not thrown to the caller.
                Finish(state, null, ex);
            }
        }

        private void ResponseCallback(IAsyncResult asyncResult)
        {
            object[] asyncState = (object[])asyncResult.AsyncState;
            HttpWebRequestTransferState state = (HttpWebRequestTransferState)asyncState[0];
            HttpWebResponse response = null;
            try
            {
                response = (HttpWebResponse)state.Request.EndGetResponse(asyncResult);
                MemoryStream content = new MemoryStream();
                // Read asynchronously, for the same reason that the request body is written so.
                response.GetResponseStream().CopyToAsync(content).ContinueWith((copy) =>
                {
                    HttpResponseArgs responseArgs = null;
                    // Task.Exception is an AggregateException, and its inner exception is the one
                    // that is reported.
                    Exception exception = (copy.Exception == null) ? null : copy.Exception.InnerException;
                    try
                    {
                        if (exception == null)
                        {
                            responseArgs = CreateResponseArgs(state.RequestArgs, response, content.ToArray(), (bool)asyncState[1]);
                        }
                    }
                    catch (Exception ex)
                    {
                        exception = ex;
                    }
                    // The response is closed whether the copy or CreateResponseArgs failed or not,
                    // and before the callback runs.
                    response.Close();
                    Finish(state, responseArgs, exception);
                }, System.Threading.Tasks.TaskScheduler.Default);
            }
            catch (Exception ex)
            {
                // The response is still null when EndGetResponse itself threw, which is how an
                // HTTP error status or an abort arrives here.
                if (response != null)
                {
                    response.Close();
                }
                Finish(state, null, ex);
            }
        }

        private void RequestTimeout(object timerState)
        {
            // The aborted request ends in Finish, which reports the timeout.
            ((HttpWebRequestTransferState)timerState).Request.Abort();
        }

        private void Finish(HttpWebRequestTransferState state, HttpResponseArgs responseArgs, Exception exception)
        {
            RemoveRequest(state.Request);
            // When a timer was set, its Stop returns false and there is an error, the error is
            // wrapped in a WebException with status Timeout. For example, with a Timeout of 30000
            // the timer aborts the request, and the abort's exception becomes the inner exception
            // of "The request timed out after 30000 ms.".
            if (state.Timer != null && !state.Timer.Stop() && exception != null)
            {
                exception = new WebException(string.Format("The request timed out after {0} ms.", state.RequestArgs.Timeout), exception, WebExceptionStatus.Timeout, null);
            }
            // On any error, response args that were partly built are dropped; the callback gets a
            // new HttpResponseArgs on which only Exception is set here.
            if (exception != null)
            {
                responseArgs = new HttpResponseArgs(state.RequestArgs);
                responseArgs.Exception = exception;
            }
            try
            {
                // Exceptions thrown by the caller's callback are logged and swallowed, so they
                // never unwind into the begin/end chain or the pool thread.
                state.Callback(responseArgs);
            }
            catch (Exception ex)
            {
                Log.Error("Unhandled exception in an HTTP response callback.", ex);
            }
        }

        private byte[] GetContent(HttpRequestArgs requestArgs, bool binary)
        {
            if (requestArgs.Method == HttpMethod.Get || requestArgs.Method == HttpMethod.Head)
            {
                return null;
            }
            if (binary)
            {
                return requestArgs.BinaryContent;
            }
            // A null TextContent sends an empty body. A null BinaryContent, by contrast, gives
            // null content and no body at all.
            return Encoding.UTF8.GetBytes(requestArgs.TextContent ?? string.Empty);
        }

        private HttpWebRequest CreateRequest(HttpRequestArgs requestArgs, byte[] content)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(requestArgs.Url);
            // The enum name is upper-cased, so for example Post becomes POST.
            request.Method = requestArgs.Method.ToString().ToUpperInvariant();
            // Zero or less waits without limit.
            request.Timeout = (requestArgs.Timeout > 0) ? requestArgs.Timeout : -1;
            // The same limit applies to each read and write on the request and response streams.
            request.ReadWriteTimeout = request.Timeout;
            if (request.ServicePoint.ConnectionLimit < ConnectionLimit)
            {
                request.ServicePoint.ConnectionLimit = ConnectionLimit;
            }
            // The body is sent without first waiting for a 100 Continue reply.
            request.ServicePoint.Expect100Continue = false;
            foreach (string key in requestArgs.Headers.AllKeys)
            {
                string value = requestArgs.Headers[key];
                // Restricted headers go through their properties.
                switch (key.ToLowerInvariant())
                {
                    case "content-type":
                        request.ContentType = value;
                        break;
                    case "accept":
                        request.Accept = value;
                        break;
                    case "user-agent":
                        request.UserAgent = value;
                        break;
                    case "referer":
                        request.Referer = value;
                        break;
                    // These headers are dropped because HttpWebRequest sets them itself, from
                    // ContentLength, from the URL and from its own connection handling.
                    case "content-length":
                    case "host":
                    case "connection":
                        break;
                    default:
                        request.Headers[key] = value;
                        break;
                }
            }
            if (content != null)
            {
                request.ContentLength = content.Length;
            }
            lock (ActiveRequests)
            {
                ActiveRequests.Add(request);
            }
            // The handler sees the request after it is registered and before any body is written,
            // so it can still change the request.
            if (requestArgs.OnRequestCreated != null)
            {
                requestArgs.OnRequestCreated(new HttpRequestCreatedArgs()
                {
                    RequestArgs = requestArgs,
                    Sender = requestArgs.Sender,
                    Request = request
                });
            }
            return request;
        }

        private void RemoveRequest(HttpWebRequest request)
        {
            lock (ActiveRequests)
            {
                ActiveRequests.Remove(request);
            }
        }

        private HttpResponseArgs CreateResponseArgs(HttpRequestArgs requestArgs, HttpWebResponse response, byte[] content, bool binary)
        {
            HttpResponseArgs responseArgs = new HttpResponseArgs(requestArgs);
            responseArgs.StatusCode = (int)response.StatusCode;
            foreach (string key in response.Headers.AllKeys)
            {
                responseArgs.Headers[key] = response.Headers[key];
            }
            if (binary)
            {
                responseArgs.BinaryContent = content;
            }
            else
            {
                // Text is always decoded as UTF-8, whatever charset the response headers name.
                responseArgs.TextContent = Encoding.UTF8.GetString(content);
            }
            // The handler gets the raw bytes even for text responses. On the async path the
            // response is still open at this point and is closed later by the caller of this
            // method.
            if (requestArgs.OnResponseReceived != null)
            {
                requestArgs.OnResponseReceived(new HttpResponseReceivedArgs()
                {
                    RequestArgs = requestArgs,
                    Sender = requestArgs.Sender,
                    Response = response,
                    Content = content
                });
            }
            return responseArgs;
        }

        /// <summary>
        /// Used only by the blocking Send path; the async path copies the stream with CopyToAsync
        /// instead.
        /// </summary>
        private static byte[] ReadAll(Stream stream)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                stream.CopyTo(memoryStream);
                return memoryStream.ToArray();
            }
        }
    }
}
