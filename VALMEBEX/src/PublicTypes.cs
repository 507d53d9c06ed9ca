/*
 * Defines the argument objects for HTTP exchanges. HttpRequestArgs describes what to send and
 * carries the OnRequestCreated and OnResponseReceived callbacks; HttpRequestCreatedArgs is the
 * type OnRequestCreated takes. HttpResponseArgs holds a response and links back to its
 * HttpRequestArgs, and HttpSendStartArgs and HttpSendFinishArgs pair request content with response
 * content.
 */
using System;
using System.Runtime.Serialization;

namespace VALMEBEX
{
  [DataContract(Namespace = "fm")]
  public class HttpRequestArgs : Dynamic
  {
    private System.Collections.Specialized.NameValueCollection _Headers;

    public object Sender { get; set; }
    public HttpMethod Method { get; set; }
    public byte[] BinaryContent { get; set; }
    public String TextContent { get; set; }
    public String Url { get; set; } //URL absoluta. Usa http:// o https://.
    public System.Collections.Specialized.NameValueCollection Headers
    {
      get { return _Headers; }
      set
      {
        // A null assignment is swapped for a new empty collection, so readers of Headers do not
        // get null.
        if(value == null) { _Headers = new System.Collections.Specialized.NameValueCollection(); return; }
        _Headers = value;
      }
    }
    public int Timeout { get; set; }
    public SingleAction<HttpRequestCreatedArgs> OnRequestCreated { get; set; }
    public SingleAction<HttpResponseReceivedArgs> OnResponseReceived { get; set; }

    public HttpRequestArgs()
      : base()
    {
      // Defaults set before callers assign: Timeout 15000 and Method POST, and the header
      // collection starts empty.
      Timeout = 15000;
      Method = HttpMethod.Post;
      _Headers = new System.Collections.Specialized.NameValueCollection();
    }
  } //Class.

  [DataContract(Namespace = "fm")]
  public class HttpRequestCreatedArgs
  {
    public HttpRequestArgs RequestArgs { get; set; }
    public object Sender { get; set; }
    public System.Net.WebRequest Request { get; set; }

    public HttpRequestCreatedArgs() { }
  } //Class.

  [DataContract(Namespace = "fm")]
  public class HttpResponseArgs
  {
    public byte[] BinaryContent { get; set; }
    public String TextContent { get; set; }
    public int StatusCode { get; set; }
    /// <summary>
    /// Only this class can replace it; callers fill the collection created in the constructor.
    /// </summary>
    public System.Collections.Specialized.NameValueCollection Headers { get; private set; }
    public Exception Exception { get; set; }
    public HttpRequestArgs RequestArgs { get; set; }

    /// <summary>
    /// Private, so outside code must use the constructor taking an HttpRequestArgs, which chains
    /// here to create Headers first.
    /// </summary>
    private HttpResponseArgs()
    {
      Headers = new System.Collections.Specialized.NameValueCollection();
    }

    public HttpResponseArgs(HttpRequestArgs requestArgs)
      : this()
    {
      RequestArgs = requestArgs;
    }
  } //Class.

  [DataContract(Namespace = "fm")]
  public class HttpSendFinishArgs
  {
    /// <summary>
    /// Setters are internal: code in this assembly fills these values, and other code only reads
    /// them.
    /// </summary>
    public object Sender { get; internal set; }
    public byte[] RequestBinaryContent { get; internal set; }
    public String RequestTextContent { get; internal set; }
    public byte[] ResponseBinaryContent { get; internal set; }
    public String ResponseTextContent { get; internal set; }
    public System.Collections.Specialized.NameValueCollection ResponseHeaders { get; internal set; }

    public HttpSendFinishArgs() { }
  } //Class.

  [DataContract(Namespace = "fm")]
  public class HttpSendStartArgs
  {
    public object Sender { get; internal set; }
    public byte[] RequestBinaryContent { get; internal set; }
    public String RequestTextContent { get; internal set; }

    public HttpSendStartArgs() { }
  } //Class.
} //Namespace.
