/*
 * Supplies HttpTransfer instances through a replaceable creation delegate, and falls back to
 * HttpWebRequestTransfer when no delegate is set or the delegate returns null.
 */
namespace VALMEBEX
{
    public class HttpTransferFactory
    {
        public static EmptyFunction<HttpTransfer> CreateHttpTransfer { get; set; }

        public static HttpTransfer GetHttpTransfer()
        {
            if (CreateHttpTransfer == null) {
                // Installs the default on first use, so later reads of CreateHttpTransfer return
                // it.
                CreateHttpTransfer = new EmptyFunction<HttpTransfer>(DefaultCreateHttpTransfer);
            }

            HttpTransfer httpTransfer = CreateHttpTransfer();
            if (httpTransfer == null) {
                httpTransfer = DefaultCreateHttpTransfer();
            }

            return httpTransfer;
        }

        internal static HttpTransfer DefaultCreateHttpTransfer()
        {
            return new HttpWebRequestTransfer();
        }
    }
}
