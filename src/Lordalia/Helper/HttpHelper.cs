/*
 * Downloads a resource over HTTP and hands the live response stream to a caller-supplied consumer,
 * retrying failed requests with growing delays. Every request goes through
 * CreateWebRequestWithCreadetialsFromUrl, which moves user info embedded in the URL into a Basic
 * Authorization header and stamps a shared User-Agent computed once from the entry assembly. On a
 * 404 the download is attempted once more with ".deploy" appended to the path.
 * GetWithCertificateValidation wraps Get with a callback that adds an online revocation check and
 * per-element verification on top of the default TLS checks.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace Lordalia.Helper
{
    /// <summary>
    /// Provides support for downloading files via HTTP.
    /// </summary>
    public class HttpHelper
    {
        /// <summary>
        /// Computed once when the type initializes and reused for every request.
        /// </summary>
        private static readonly string _userAgent = UserAgent();
        private static string UserAgent()
            {
                // With no entry assembly the agent is the empty string.
                var entryAssembly = Assembly.GetEntryAssembly();
                if (entryAssembly != null)
                {
                    var assemblyName = entryAssembly.GetName();
                    if (assemblyName.Version.Major == 1 || assemblyName.Version.Major == 99)
                    {
                        return assemblyName.Name + "/0.0.0.0";
                    }
                    else
                    {
                        return assemblyName.Name + "/" + assemblyName.Version?.ToString();
                    }
                }

                return string.Empty;
            }

        /// <summary>
        ///     Initializes a new instance of the <see cref="HttpHelper" /> class.
        /// </summary>
        public HttpHelper()
        {
        }

        /// <summary>
        /// A timeout of zero or less keeps the request's default timeout, as in Get.
        /// </summary>
        public static void GetWithCertificateValidation(Uri url, Action<Stream> consumeResponseStream, int timeout = -1)
        {
            System.Net.Security.RemoteCertificateValidationCallback certificateValidation = (sender, certificate, chain, sslPolicyErrors) =>
            {
                // Any error already found by the default validation rejects the certificate
                // outright, so the stricter checks below only add to it.
                if (sslPolicyErrors != System.Net.Security.SslPolicyErrors.None)
                {
                    return false;
                }

                // The chain is rebuilt with online revocation checking, so a revoked or
                // unreachable revocation status makes Build fail and the certificate is rejected.
                chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;

                using (var cert2 = new X509Certificate2(certificate))
                {
                    if (chain.Build(cert2))
                    {
                        // Every element, including the root, must also pass its own Verify call.
                        foreach (var cert in chain.ChainElements)
                        {
                            if (!cert.Certificate.Verify())
                            {
                                return false;
                            }
                        }

                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            };
            Get(url: url, consumeResponseStream: consumeResponseStream, certificateValidationCallback: certificateValidation, timeout: timeout);
        }

        /// <summary>
        ///     Gets a stream of a file from a HTTP server.
        /// </summary>
        /// <param name="url">URI of the file to download.</param>
        /// <param name="consumeResponseStream">A method to call that consumes the response stream.</param>
        /// <param name="certificateValidationCallback">A callback to use for certificate validation.</param>
        /// <param name="timeout">Timeout for the request in milliseconds.</param>
        /// <param name="retryCount">Amount of retries if request fails with WebException.</param>
        /// <param name="tryDeployFileOn404">Try .deploy file if file was not found.</param>
        public static void Get(
            Uri url,
            Action<Stream> consumeResponseStream,
            System.Net.Security.RemoteCertificateValidationCallback certificateValidationCallback = null,
            int timeout = -1,
            int retryCount = 3,
            bool tryDeployFileOn404 = true)
        {
            // Retries are built from the untouched URL so each retry replaces, rather than stacks,
            // the retry query parameter.
            var originalUrl = url;
            // Runs up to retryCount + 1 attempts; with the default 3 that is four requests.
            for (var retries = 0; retries <= retryCount; retries++)
            {
                try
                {
                    var webRequestGet = CreateWebRequestWithCreadetialsFromUrl(url);
                    webRequestGet.Method = "GET";
                    if (certificateValidationCallback != null)
                    {
#pragma warning disable SYSLIB0014
                        webRequestGet.ServerCertificateValidationCallback += certificateValidationCallback;
#pragma warning restore SYSLIB0014
                    }

                    if (timeout > 0)
                    {
                        webRequestGet.Timeout = timeout;
                    }

                    // Exceptions other than WebException, including any thrown by the consumer,
                    // escape the loop without a retry.
                    using (var webResponseGet = webRequestGet.GetResponse())
                    {
                        using (var responseStream = webResponseGet.GetResponseStream())
                        {
                            consumeResponseStream.Invoke(responseStream);
                        }
                    }
                }
                catch (WebException webException)
                {
                    // A 404 first triggers a ".deploy" attempt; if that also fails, the original
                    // error falls through to the normal retry path below.
                    if (tryDeployFileOn404)
                    {
                        if (webException.Response is HttpWebResponse response && response.StatusCode == HttpStatusCode.NotFound)
                        {
                            try
                            {
                                // GetLeftPart(Path) drops any query, so "a/b.dll?retry=1" becomes
                                // "a/b.dll.deploy"; the nested call runs its own full retry loop
                                // but never chains another ".deploy".
                                Get(new Uri(url.GetLeftPart(UriPartial.Path) + ".deploy"), consumeResponseStream, certificateValidationCallback, timeout, retryCount, tryDeployFileOn404: false);
                                break;
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }

                    if (retries < retryCount)
                    {
                        // Delay grows quadratically: 0 ms after the first failure, 1000 ms after
                        // the second, 4000 ms after the third.
                        Thread.Sleep(1000 * retries * retries);
                        // The retry marker is appended as a new query or an extra parameter, e.g.
                        // "x.dll?retry=1" or "x.dll?v=2&retry=1".
                        if (string.IsNullOrEmpty(originalUrl.Query))
                        {
                            url = new Uri(originalUrl.OriginalString + "?retry=" + retries);
                        }
                        else
                        {
                            url = new Uri(originalUrl.OriginalString + "&retry=" + retries);
                        }

                        continue;
                    }

                    // After the last attempt the error is rethrown with the request path added to
                    // the message, keeping the original status and response.
                    throw new WebException(
                        string.Format(CultureInfo.InvariantCulture, "{0}: {1}", webException.Message, url.AbsolutePath),
                        webException,
                        webException.Status,
                        webException.Response);
                }

                // Reached only after a successful download, ending the loop.
                break;
            }
        }

        /// <summary>"Create a WebRequest for <paramref name="url" />,
        /// if <paramref name="url" /> contain credentials the resulting WebRequest will use them.</summary>
        /// <param name="url">The url to create WebRequest for.</param>
        /// <returns> A WebRequest.</returns>
        /// <exception cref="ArgumentNullException">
        ///     Is thrown if <paramref name="url" /> is <c>null</c>.
        /// </exception>
        public static HttpWebRequest CreateWebRequestWithCreadetialsFromUrl(Uri url)
        {
            if (url == null)
            {
                throw new ArgumentNullException("url");
            }

            // The user-info portion is stripped from the address so credentials are not sent in
            // the URL itself.
            var request = WebRequest.CreateHttp(url.OriginalString.Replace(url.UserInfo + "@", ""));

            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            request.UserAgent = _userAgent;

            if (!string.IsNullOrEmpty(url.UserInfo))
            {
                var separatorPos = url.UserInfo.IndexOf(':');
                // Credentials are only used when a colon separates a non-empty user name from the
                // password; "user" alone or ":pw" adds no header.
                if (separatorPos > 0)
                {
                    // The password is everything after the first colon, so "u:p:q" yields user "u"
                    // and password "p:q", encoded as UTF-8 then Base64.
                    var credential = Convert.ToBase64String(
                        Encoding.UTF8.GetBytes(string.Format("{0}:{1}", url.UserInfo.Substring(0, separatorPos), url.UserInfo.Substring(separatorPos + 1))));
                    request.Headers["Authorization"] = string.Format("Basic {0}", credential);
                }
            }

            return request;
        }
    }
}
