/*
 * Defines the common send pipeline for HTTP transports: subclasses supply the actual binary and
 * text transfers, both blocking and asynchronous, and the base class wraps each one with start and
 * finish notifications. A request goes through StartRequest, which raises the static OnSendStart
 * event, and then to the binary or text variant depending on whether BinaryContent is set. The
 * result, or a response carrying any thrown exception, goes through FinishRequest, which rewrites
 * certain exceptions and raises OnSendFinish. The asynchronous path parks the caller's callback on
 * the request itself and recovers it in SendAsyncCallback. Static helpers build query strings and
 * replace '*' in URLs.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace VALMEBEX
{
    public abstract class HttpTransfer
    {
        /// <summary>
        /// Backing delegates for the static events, shared by every instance and changed only
        /// through the retry loops in the accessors below.
        /// </summary>
        private static SingleAction<HttpSendStartArgs> _OnSendStart;
        private static SingleAction<HttpSendFinishArgs> _OnSendFinish;
        /// <summary>
        /// Key under which SendAsync stores the caller's callback on the request, so that
        /// SendAsyncCallback can find it again.
        /// </summary>
        private string HttpTransferCallbackKey = "fm.httpTransfer.callback";

        public static event SingleAction<HttpSendStartArgs> OnSendStart {
            // Subscribes without a lock: it reads the current delegate, builds the combined one,
            // and retries if another thread replaced the field in between, so concurrent
            // subscriptions are not lost.
            add {
                SingleAction<HttpSendStartArgs> initialValue;
                SingleAction<HttpSendStartArgs> combined;
                do {
                    initialValue = _OnSendStart;
                    combined = initialValue + value;
                }
                while (Interlocked.CompareExchange(ref _OnSendStart, combined, initialValue) != initialValue);
            }
            // Same retry loop for unsubscribing; removing a handler that was never added leaves
            // the delegate unchanged.
            remove {
                SingleAction<HttpSendStartArgs> initialValue;
                SingleAction<HttpSendStartArgs> removed;
                do {
                    initialValue = _OnSendStart;
                    removed = initialValue - value;
                }
                while (Interlocked.CompareExchange(ref _OnSendStart, removed, initialValue) != initialValue);
            }
        }

        public static event SingleAction<HttpSendFinishArgs> OnSendFinish {
            add {
                SingleAction<HttpSendFinishArgs> initialValue;
                SingleAction<HttpSendFinishArgs> combined;
                do {
                    initialValue = _OnSendFinish;
                    combined = initialValue + value;
                }
                while (Interlocked.CompareExchange(ref _OnSendFinish, combined, initialValue) != initialValue);
            }
            remove {
                SingleAction<HttpSendFinishArgs> initialValue;
                SingleAction<HttpSendFinishArgs> removed;
                do {
                    initialValue = _OnSendFinish;
                    removed = initialValue - value;
                }
                while (Interlocked.CompareExchange(ref _OnSendFinish, removed, initialValue) != initialValue);
            }
        }

        /// <summary>
        /// Sends a request and waits for a response.
        /// </summary>
        public HttpResponseArgs Send(HttpRequestArgs requestArgs)
        {
            // Raises OnSendStart before the transport runs, so listeners see the request even if
            // sending then throws.
            StartRequest(requestArgs);

            HttpResponseArgs responseArgs;
            try {
                // Binary content takes precedence: text is sent only when BinaryContent is null.
                if (requestArgs.BinaryContent != null) {
                    responseArgs = SendBinary(requestArgs);
                }
                else {
                    responseArgs = SendText(requestArgs);
                }
            }
            catch (Exception ex) {
                // A failure does not propagate; the caller gets a response tied to the request
                // with Exception set, and FinishRequest still runs on it.
                responseArgs = new HttpResponseArgs(requestArgs);
                responseArgs.Exception = ex;
            }

            FinishRequest(responseArgs);

            return responseArgs;
        }

        /// <summary>
        /// Sends a request and calls back when it has a response.
        /// </summary>
        public void SendAsync(HttpRequestArgs requestArgs, SingleAction<HttpResponseArgs> callback)
        {
            StartRequest(requestArgs);

            // The caller's callback travels on the request to SendAsyncCallback, while the
            // transport is given SendAsyncCallback itself, so FinishRequest runs before the caller
            // sees the result.
            requestArgs.SetDynamicValue(HttpTransferCallbackKey, callback);

            try {
                if (requestArgs.BinaryContent != null) {
                    SendBinaryAsync(requestArgs, new SingleAction<HttpResponseArgs>(SendAsyncCallback));
                }
                else {
                    SendTextAsync(requestArgs, new SingleAction<HttpResponseArgs>(SendAsyncCallback));
                }
            }
            catch (Exception ex) {
                // If starting the transfer throws, the caller's callback is invoked at once on
                // this thread with a response carrying the exception.
                callback(new HttpResponseArgs(requestArgs) { Exception = ex });
            }
        }

        private void SendAsyncCallback(HttpResponseArgs responseArgs)
        {
            // Relies on the transport passing back a response whose RequestArgs is the same
            // request object that SendAsync tagged.
            SingleAction<HttpResponseArgs> callback = (SingleAction<HttpResponseArgs>)responseArgs.RequestArgs.GetDynamicValue(HttpTransferCallbackKey);
            // Removes the key so that the request no longer holds the callback once it has been
            // used.
            responseArgs.RequestArgs.UnsetDynamicValue(HttpTransferCallbackKey);

            FinishRequest(responseArgs);

            callback(responseArgs);
        }

        private void StartRequest(HttpRequestArgs requestArgs)
        {
            RaiseOnSendStart(requestArgs);
        }

        private void FinishRequest(HttpResponseArgs responseArgs)
        {
            if (responseArgs.Exception != null) {
                WebException webEx = responseArgs.Exception as WebException;
                if (webEx != null) {
                    // Any failure while reading the error body is swallowed, and the original
                    // exception is kept.
                    try {
                        // When a WebException carries a server response, its body is read; a
                        // non-empty body becomes the message of a new WebException that keeps the
                        // original as its inner exception, along with its status and response.
                        if (webEx.Response != null) {
                            using (Stream responseStream = webEx.Response.GetResponseStream()) {
                                using (StreamReader reader = new StreamReader(responseStream)) {
                                    string message = reader.ReadToEnd();
                                    if (!string.IsNullOrEmpty(message)) {
                                        responseArgs.Exception = new WebException(message, webEx, webEx.Status, webEx.Response);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception) { }
                }
                else {
                    System.Security.SecurityException securityEx = responseArgs.Exception as System.Security.SecurityException;
                    if (securityEx != null) {
                        try {
                            // A SecurityException is replaced by a general exception whose message
                            // puts a cross-domain hint before the original message, with the
                            // original kept as the inner exception.
                            responseArgs.Exception = new Exception(string.Format("Security error (possible cross-domain restrictions). {0}", securityEx.Message), securityEx);
                        }
                        catch (Exception) {
                            responseArgs.Exception = securityEx;
                        }
                    }
                }
            }

            // Raised for every completed request, whether it succeeded or failed, after the
            // exception has been rewritten.
            RaiseOnSendFinish(responseArgs);
        }

        private void RaiseOnSendStart(HttpRequestArgs requestArgs)
        {
            // Copies the delegate to a local so that a concurrent unsubscribe cannot clear the
            // field between the null check and the call.
            SingleAction<HttpSendStartArgs> onSendStart = _OnSendStart;
            if (onSendStart != null) {
                onSendStart(new HttpSendStartArgs() {
                    Sender = requestArgs.Sender,
                    RequestBinaryContent = requestArgs.BinaryContent,
                    RequestTextContent = requestArgs.TextContent
                });
            }
        }

        private void RaiseOnSendFinish(HttpResponseArgs responseArgs)
        {
            SingleAction<HttpSendFinishArgs> onSendFinish = _OnSendFinish;
            if (onSendFinish != null) {
                onSendFinish(new HttpSendFinishArgs() {
                    Sender = responseArgs.RequestArgs.Sender,
                    RequestBinaryContent = responseArgs.RequestArgs.BinaryContent,
                    RequestTextContent = responseArgs.RequestArgs.TextContent,
                    ResponseBinaryContent = responseArgs.BinaryContent,
                    ResponseTextContent = responseArgs.TextContent,
                    ResponseHeaders = responseArgs.Headers
                });
            }
        }

        /// <summary>
        /// Adds a query string to the end of a URL.
        /// </summary>
        public static string AddQueryToUrl(string url, string key)
        {
            return AddQueryToUrl(url, key, null);
        }

        /// <summary>
        /// Adds a query string to the end of a URL.
        /// </summary>
        public static string AddQueryToUrl(string url, string key, string value)
        {
            // A null or empty key leaves the URL unchanged; a null value becomes empty, so the
            // pair is still written as "key=".
            if (string.IsNullOrEmpty(key)) {
                return url;
            }

            if (value == null) {
                value = string.Empty;
            }

            key = Uri.EscapeDataString(key);
            value = Uri.EscapeDataString(value);

            // Both parts are percent-encoded and joined with '?' if the URL has none yet,
            // otherwise with '&': ("/p", "a b", "1") gives "/p?a%20b=1", and a further call on
            // that result with ("c", null) appends "&c=".
            return url
                + (url.IndexOf("?", StringComparison.OrdinalIgnoreCase) == -1 ? "?" : "&")
                + key + "=" + value;
        }

        /// <summary>
        /// Pool of characters that are substituted for '*' in URLs; the setter replaces it for all
        /// callers.
        /// </summary>
        private static string _WildcardCharacters = "abcdefghijklmnopqrstuvwxyz";

        public static string WildcardCharacters {
            get {
                return _WildcardCharacters;
            }
            set {
                _WildcardCharacters = value;
            }
        }

        public static string GetRandomWildcardCharacter()
        {
            string wildcardCharacters = WildcardCharacters;
            Randomizer randomizer = new Randomizer();
            // Picks one character from the pool, at the index the randomizer returns for the
            // pool's length.
            int index = randomizer.Next(wildcardCharacters.Length);
            return wildcardCharacters.Substring(index, 1);
        }

        public static string ReplaceWildcards(string url)
        {
            // The character is chosen once per call, so every '*' in the URL becomes the same
            // character: "a*b*" turns into something like "axbx".
            return url.Replace("*", GetRandomWildcardCharacter());
        }

        public abstract HttpResponseArgs SendBinary(HttpRequestArgs requestArgs);
        public abstract HttpResponseArgs SendText(HttpRequestArgs requestArgs);
        /// <summary>
        /// Implementations must call the callback with a response whose RequestArgs is the request
        /// passed in, because SendAsyncCallback looks up the caller's callback there.
        /// </summary>
        public abstract void SendBinaryAsync(HttpRequestArgs requestArgs, SingleAction<HttpResponseArgs> callback);
        public abstract void SendTextAsync(HttpRequestArgs requestArgs, SingleAction<HttpResponseArgs> callback);
        public abstract void Shutdown();
    }
}
