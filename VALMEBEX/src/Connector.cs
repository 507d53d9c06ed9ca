namespace VALMEBEX
{
	/// <summary>
	/// The scheme prefixes of HTTP and HTTPS URLs.
	/// </summary>
	public static class Connector
	{
		public const string HttpHeader = "http://";

		public const string HttpsHeader = "https://";
	}
}
