using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// The cloud's base URL is a process-wide setting and the flag files are shared: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// Starts the Rachio cloud stand-in on 127.0.0.1 with the sample account, points the driver at it and records
    /// each request it takes and each webhook it posts.
    /// </summary>
    public sealed class Cloud : IDisposable
    {
        public const string Key = "stand-in-api-key";
        public readonly int Port = freePort();
        public readonly List<string> Requests = new List<string>();
        private readonly RachioCloud.Cloud cloud;
        private readonly HttpClient app = new HttpClient();

        public Cloud()
        {
            cloud = new RachioCloud.Cloud("account.json", Port) { onRequest = a => { lock (Requests) Requests.Add(a); } };
            Environment.SetEnvironmentVariable("RACHIO_API_URL", $"http://127.0.0.1:{Port}/1/public/");
            app.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Key);
        }

        public static int freePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>A call made elsewhere, as the Rachio app would make it.</summary>
        public string call(string method, string path, string body = null)
        {
            HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), $"http://127.0.0.1:{Port}/1/public/{path}");
            if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            return app.SendAsync(request).Result.Content.ReadAsStringAsync().Result;
        }

        public bool took(string request)
        {
            lock (Requests) return Requests.Contains(request);
        }

        public static bool waitFor(Func<bool> condition, int seconds = 10)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public void Dispose()
        {
            cloud.Dispose();
            app.Dispose();
        }
    }
}
