/*
 * Sets up a WebClient from a single SwivelClient's settings. The proxy and headers are fixed once
 * in the constructor, while timeouts and certificate checking are applied to each request in
 * GetWebRequest.
 */
using System.Net;

namespace com.cydalix.pinsafe
{
    /// <summary>
    /// WebClient that takes its proxy, extra headers, timeouts and certificate check from the
    /// SwivelClient settings.
    /// </summary>
    internal class SwivelWebClient : WebClient
    {
        private readonly SwivelClient client;

        public SwivelWebClient(SwivelClient client)
        {
            this.client = client;
            // None means no proxy at all; any value other than None or Automatic uses the
            // configured proxy address.
            switch (client.Settings.WebProxyType)
            {
                case SwivelSettings.WebProxyTypes.None:
                    Proxy = null;
                    break;
                case SwivelSettings.WebProxyTypes.Automatic:
                    Proxy = WebRequest.DefaultWebProxy;
                    break;
                default:
                    Proxy = new WebProxy(client.Settings.WebProxy);
                    break;
            }
            if (!string.IsNullOrEmpty(client.Settings.UserAgent))
            {
                Headers.Add("user-agent", client.Settings.UserAgent);
            }
            if (client.Settings.WebHeaders.Count > 0)
            {
                foreach (var webHeader in client.Settings.WebHeaders)
                {
                    Headers.Add(webHeader.Key, webHeader.Value);
                }
            }
        }

        protected override WebRequest GetWebRequest(System.Uri uri)
        {
            WebRequest request = base.GetWebRequest(uri);
            if (request == null)
            {
                return request;
            }
            // A timeout of zero or less falls back to 10000 ms, which then serves as both the
            // overall timeout and the limit on each read or write.
            int timeout = client.ConnectionTimeoutMilliseconds > 0 ? client.ConnectionTimeoutMilliseconds : 10000;
            request.Timeout = timeout;
            ((HttpWebRequest)request).ReadWriteTimeout = timeout;
            // The casts to HttpWebRequest require an HTTP or HTTPS address. When self-signed
            // certificates are allowed, the client's validator replaces the default check for this
            // request only.
            if (client.Settings.AcceptSelfSigned)
            {
                ((HttpWebRequest)request).ServerCertificateValidationCallback = client.DummyCertificateValidator;
            }
            return request;
        }
    }
}
