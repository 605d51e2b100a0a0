/*
 * Sends blocking HTTP posts to one base URL. The constructor builds a single handler. Link
 * replaces the HttpClient over that handler, and it must come before AddAcceptHeader or
 * postString. postString blocks until a reply comes, stores it in Response and returns its body
 * text. Because each client is made without owning the handler, re-linking keeps the handler and
 * its cookies, and only Dispose releases the handler.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Blocking HTTP client for one base URL; the last reply is kept in Response.
    /// </summary>
    public class SOLNOTECHttp : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        /// <summary>
        /// Shared by every client that Link creates; its cookie and redirect choices are fixed at
        /// construction.
        /// </summary>
        private readonly HttpClientHandler handler;
        private HttpClient client;
        private string contentType = "text/plain";

        /// <summary>
        /// The reply to the last request, or null when none came.
        /// </summary>
        public HttpResponseMessage Response { get; private set; }

        public SOLNOTECHttp(bool useCookies, bool allowRedirects)
        {
            handler = new HttpClientHandler { UseCookies = useCookies, AllowAutoRedirect = allowRedirects };
        }

        public void Link(string baseUrl, int timeoutSeconds, string contentType)
        {
            onConsole?.Invoke("SOLNOTECHttp link " + baseUrl);
            // The old client is disposed before the new one is made. Accept headers added to the
            // old client are lost, so AddAcceptHeader must be called again after each Link.
            client?.Dispose();
            client = new HttpClient(handler, false) { BaseAddress = new Uri(baseUrl), Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
            this.contentType = contentType;
        }

        public void AddAcceptHeader(string mediaType)
        {
            // Throws NullReferenceException if Link has not run yet. The header applies only to
            // the current client.
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(mediaType));
        }

        /// <summary>
        /// Posts the body and returns the reply's body, whatever its status; null when no reply
        /// came.
        /// </summary>
        public string postString(string path, string body, Dictionary<string, string> headers, string contentType)
        {
            onConsole?.Invoke("SOLNOTECHttp post " + path);
            // Cleared first, so a failed request leaves null rather than the previous reply.
            Response = null;
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Post, path)
                {
                    Content = new StringContent(body ?? string.Empty, Encoding.UTF8, contentType ?? this.contentType)
                };
                if (headers != null)
                    foreach (var header in headers) request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                // Blocks the caller until the reply or the Link timeout. An error status does not
                // throw, so the body of an error reply is returned as well.
                Response = client.SendAsync(request).GetAwaiter().GetResult();
                return Response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                // Any failure, including a timeout or a missing Link, is reported here and gives
                // null.
                onException?.Invoke("SOLNOTECHttp post " + path, ex);
                return null;
            }
        }

        public void Dispose()
        {
            client?.Dispose();
            // Disposed here and nowhere else, since no client owns the handler.
            handler.Dispose();
        }
    }
}
