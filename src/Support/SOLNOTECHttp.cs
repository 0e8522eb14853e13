/*
 * Handles HTTP in both directions. SOLNOTECHttp sends JSON requests, resolved against the base URL
 * set by Link, and turns successful bodies into objects. SOLNOTECHttpCws runs a background thread
 * that answers each posted request and passes its body on. Link must come before any request,
 * since every path is resolved against baseUrl. Requests block the caller until the body is read
 * or the per-call timeout in seconds cancels them, and failures go to onException and yield null
 * or default.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// JSON over HTTP to one base URL. Response holds the last response, or null when the request failed.
    /// </summary>
    public class SOLNOTECHttp : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        private readonly HttpClient client;
        private Uri baseUrl;

        public SOLNOTECHttp(bool allowDeviceCertificate)
        {
            HttpClientHandler handler = new HttpClientHandler();
            // With this set, every server certificate is accepted, whatever its errors.
            if (allowDeviceCertificate) handler.ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) => true;
            // The client itself never times out; each request's own cancellation source sets the
            // limit.
            client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        }

        public HttpResponseMessage Response { get; private set; }

        /// <summary>A port above zero replaces the URL's port; a user agent is sent when given.</summary>
        public void Link(string url, int port, string userAgent)
        {
            onConsole?.Invoke($"SOLNOTECHttp.Link(url:{url}, port:{port})");
            UriBuilder builder = new UriBuilder(url);
            if (port > 0) builder.Port = port;
            baseUrl = builder.Uri;
            // Each call adds the value again, so linking twice with a user agent sends it twice.
            if (!string.IsNullOrEmpty(userAgent)) client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", userAgent);
        }

        public void AddBearerAuthentication(string token)
        {
            // Setting the authorization header replaces any earlier token.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        public T getJSON<T>(string path, int seconds) => parse<T>(send(HttpMethod.Get, path, null, seconds));

        public T postJSON<T>(string path, object body, int seconds) => parse<T>(send(HttpMethod.Post, path, body, seconds));

        public void putJSON(string path, object body, int seconds) => send(HttpMethod.Put, path, body, seconds);

        public void deleteNoResponse(string path, int seconds) => send(HttpMethod.Delete, path, null, seconds);

        /// <summary>
        /// Empty content from a failure or a bodiless reply gives default(T), which is null for
        /// classes and 0 for numbers.
        /// </summary>
        private static T parse<T>(string content) => string.IsNullOrEmpty(content) ? default(T) : JsonConvert.DeserializeObject<T>(content);

        /// <summary>Returns the content of a successful response, else null.</summary>
        private string send(HttpMethod method, string path, object body, int seconds)
        {
            onConsole?.Invoke($"SOLNOTECHttp: {method} {path}");
            try
            {
                // The path is resolved relative to the base, so base ".../1/public/" with
                // "person/info" gives ".../1/public/person/info". Without the trailing slash, the
                // last segment of the base would be replaced instead.
                using (HttpRequestMessage request = new HttpRequestMessage(method, new Uri(baseUrl, path)))
                using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(seconds)))
                {
                    if (body != null) request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                    HttpResponseMessage response = client.SendAsync(request, timeout.Token).GetAwaiter().GetResult();
                    string content = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    // The response is kept even on an error status, so a caller can read the
                    // status code, which the return value alone does not show.
                    Response = response;
                    onConsole?.Invoke($"SOLNOTECHttp: {method} {path}: {(int)response.StatusCode} {content}");
                    // A non-2xx reply gives null even when it has a body.
                    return response.IsSuccessStatusCode ? content : null;
                }
            }
            catch (Exception e)
            {
                // A timeout surfaces here as a cancellation exception and is handled like any
                // other failure.
                Response = null;
                onException?.Invoke($"SOLNOTECHttp: {method} {path}", e);
            }
            return null;
        }

        public void Dispose()
        {
            client.Dispose();
        }
    }

    /// <summary>
    /// Listens for HTTP posts at one URL and hands each body to onReceived. A URL that is already taken raises
    /// onDuplicate.
    /// </summary>
    public class SOLNOTECHttpCws : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<string> onReceived;
        public Action onDuplicate;
        public bool RemoveCRLF;
        private HttpListener listener;

        public bool IsSupported => HttpListener.IsSupported;

        public bool Link(string url)
        {
            onConsole?.Invoke($"SOLNOTECHttpCws.Link(url:{url})");
            HttpListener current = new HttpListener();
            // HttpListener prefixes must end in "/", so one is appended if missing.
            current.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
            try
            {
                current.Start();
            }
            catch (HttpListenerException e)
            {
                onConsole?.Invoke($"SOLNOTECHttpCws.Link: {e.Message}");
                current.Close();
                onDuplicate?.Invoke();
                return false;
            }
            listener = current;
            // The thread holds this listener rather than the field, so it ends once that listener
            // is closed, even after a new Link.
            new Thread(() => receive(current)) { IsBackground = true, Name = "SOLNOTECHttpCws" }.Start();
            return true;
        }

        private void receive(HttpListener current)
        {
            while (current.IsListening)
            {
                try
                {
                    HttpListenerContext context = current.GetContext();
                    string content;
                    using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) content = reader.ReadToEnd();
                    // The reply of 204 is sent before the body is handed on, so the sender never
                    // waits on onReceived.
                    context.Response.StatusCode = (int)HttpStatusCode.NoContent;
                    context.Response.Close();
                    // This removes every CR and LF, including any inside the body.
                    if (RemoveCRLF) content = content.Replace("\r", string.Empty).Replace("\n", string.Empty);
                    onReceived?.Invoke(content);
                }
                catch (Exception e)
                {
                    // Closing the listener makes GetContext throw; that exception is not reported
                    // once listening has stopped.
                    if (current.IsListening) onException?.Invoke("SOLNOTECHttpCws", e);
                }
            }
        }

        public void Dispose()
        {
            listener?.Close();
            listener = null;
        }
    }
}
