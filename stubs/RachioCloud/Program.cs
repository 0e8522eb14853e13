// Stand-in for the Rachio cloud (a server that commands irrigation controllers, not rebuilt): it serves, under
// /1/public/, the calls that SOLNOTECRachio makes, from an account file (API key, person, controllers and zones),
// keeps what the calls change (running zone, standby, webhooks), ends a run when its duration passes and posts
// the webhook events that the driver reads. It prints each request.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace RachioCloud
{
    public class Cloud : IDisposable
    {
        private static readonly string[] eventTypes = { "DEVICE_STATUS", "RAIN_DELAY", "SCHEDULE_STATUS", "ZONE_STATUS", "DEVICE_STATUS_EVENT", "DEVICE_DELETED", "ZONE_DELETED" };
        private static readonly string[] literals = { "info", "start", "stop_water", "on", "off", "current_schedule", "webhook_event_type", "webhook" };
        public Action<string> onRequest;
        private readonly JObject account;
        private readonly HttpListener listener = new HttpListener();
        private readonly HttpClient poster = new HttpClient();
        /// <summary>
        /// Webhooks are kept only in memory and are lost when this process ends, whereas the real
        /// service keeps them registered.
        /// </summary>
        private readonly List<JObject> webhooks = new List<JObject>();
        private readonly Dictionary<string, Run> runs = new Dictionary<string, Run>();
        private readonly object sync = new object();
        private int nextWebhook;

        private class Run
        {
            public JObject Zone;
            public int Duration;
            public Timer Timer;
        }

        public Cloud(string accountFile, int port)
        {
            account = JObject.Parse(File.ReadAllText(accountFile));
            // This listens over plain HTTP on the loopback address only, while the real service is
            // reached over HTTPS.
            listener.Prefixes.Add($"http://127.0.0.1:{port}/1/public/");
            listener.Start();
            new Thread(serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8088;
            using (Cloud cloud = new Cloud(args.Length > 1 ? args[1] : "account.json", port))
            {
                cloud.onRequest = Console.WriteLine;
                Console.WriteLine($"Rachio cloud stand-in on http://127.0.0.1:{port}/1/public/");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        private void serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => handle(context));
            }
        }

        private void handle(HttpListenerContext context)
        {
            string body;
            using (StreamReader reader = new StreamReader(context.Request.InputStream)) body = reader.ReadToEnd();
            string method = context.Request.HttpMethod;
            string path = context.Request.Url.AbsolutePath.Substring("/1/public/".Length).TrimEnd('/');
            onRequest?.Invoke($"{method} {path} {body}".TrimEnd());
            int status = 200;
            JToken answer = null;
            try
            {
                if (context.Request.Headers["Authorization"] != "Bearer " + (string)account["apiKey"]) status = 401;
                else lock (sync) answer = route(method, path.Split('/'), body == string.Empty ? null : JObject.Parse(body), ref status);
            }
            catch (Exception e)
            {
                status = 400;
                answer = new JObject { ["error"] = e.Message };
            }
            context.Response.StatusCode = status;
            byte[] content = Encoding.UTF8.GetBytes(answer?.ToString() ?? string.Empty);
            if (answer != null) context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(content, 0, content.Length);
            context.Response.Close();
        }

        private JToken route(string method, string[] path, JObject body, ref int status)
        {
            string route = method + " " + string.Join("/", path.Select((a, i) => i == 0 || literals.Contains(a) ? a : "{}"));
            JObject device = null;
            switch (route)
            {
                case "GET person/info":
                    return new JObject { ["id"] = account["person"]["id"] };
                case "GET person/{}":
                    if (path[1] != (string)account["person"]["id"]) break;
                    JObject person = (JObject)account["person"].DeepClone();
                    person["devices"] = account["devices"];
                    return person;
                case "GET device/{}":
                    return findDevice(path[1]);
                case "GET device/{}/current_schedule":
                    if ((device = findDevice(path[1])) == null) break;
                    if (!runs.TryGetValue(path[1], out Run run)) return new JObject();
                    return new JObject { ["deviceId"] = path[1], ["zoneId"] = run.Zone["id"], ["zoneNumber"] = run.Zone["zoneNumber"], ["duration"] = run.Duration, ["status"] = "PROCESSING" };
                case "GET zone/{}":
                    return findZone(path[1], out device);
                case "PUT zone/start":
                    JObject zone = findZone((string)body["id"], out device);
                    if (zone == null) break;
                    stop(device, "ZONE_STOPPED");
                    run = new Run { Zone = zone, Duration = (int)body["duration"] };
                    run.Timer = new Timer(_ => { lock (sync) if (runs.TryGetValue((string)device["id"], out Run current) && current == run) stop(device, "ZONE_COMPLETED"); }, null, run.Duration * 1000, Timeout.Infinite);
                    runs[(string)device["id"]] = run;
                    post(device, "ZONE_STATUS", "ZONE_STATUS_EVENT", "ZONE_RUNNING", run);
                    status = 204;
                    return null;
                case "PUT device/stop_water":
                    if ((device = findDevice((string)body["id"])) == null) break;
                    stop(device, "ZONE_STOPPED");
                    status = 204;
                    return null;
                case "PUT device/on":
                case "PUT device/off":
                    if ((device = findDevice((string)body["id"])) == null) break;
                    device["on"] = path[1] == "on";
                    post(device, "DEVICE_STATUS", "DEVICE_STATUS", path[1] == "on" ? "STANDBY_OFF" : "STANDBY_ON", null);
                    status = 204;
                    return null;
                case "GET notification/webhook_event_type":
                    return new JArray(eventTypes.Select((a, i) => new JObject { ["id"] = i + 1, ["name"] = a }));
                case "GET notification/{}/webhook":
                    return new JArray(webhooks.Where(a => (string)a["device"]["id"] == path[1]));
                case "POST notification/webhook":
                    if (findDevice((string)body["device"]?["id"]) == null) break;
                    body["id"] = "webhook-" + ++nextWebhook;
                    webhooks.Add(body);
                    return new JObject { ["id"] = body["id"], ["url"] = body["url"], ["externalId"] = body["externalId"] };
                case "DELETE notification/webhook/{}":
                    if (webhooks.RemoveAll(a => (string)a["id"] == path[2]) == 0) break;
                    status = 204;
                    return null;
            }
            status = 404;
            return null;
        }

        private JObject findDevice(string id) => account["devices"].Cast<JObject>().FirstOrDefault(a => (string)a["id"] == id);

        private JObject findZone(string id, out JObject device)
        {
            device = account["devices"].Cast<JObject>().FirstOrDefault(a => a["zones"].Any(b => (string)b["id"] == id));
            return (JObject)device?["zones"].First(a => (string)a["id"] == id);
        }

        private void stop(JObject device, string subType)
        {
            if (!runs.Remove((string)device["id"], out Run run)) return;
            run.Timer.Dispose();
            post(device, "ZONE_STATUS", "ZONE_STATUS_EVENT", subType, run);
        }

        /// <summary>Posts an event to each webhook of the device that asked for its event type.</summary>
        private void post(JObject device, string eventType, string type, string subType, Run run)
        {
            string typeId = (Array.IndexOf(eventTypes, eventType) + 1).ToString();
            foreach (JObject webhook in webhooks.Where(a => (string)a["device"]["id"] == (string)device["id"] && a["eventTypes"].Any(b => (string)b["id"] == typeId)))
            {
                JObject payload = new JObject { ["type"] = type, ["subType"] = subType, ["deviceId"] = device["id"], ["externalId"] = webhook["externalId"] };
                if (run != null)
                {
                    payload["zoneId"] = run.Zone["id"];
                    payload["zoneNumber"] = run.Zone["zoneNumber"];
                    payload["zoneName"] = run.Zone["name"];
                    payload["duration"] = run.Duration;
                }
                onRequest?.Invoke($"POST {webhook["url"]} {payload.ToString(Newtonsoft.Json.Formatting.None)}");
                poster.PostAsync((string)webhook["url"], new StringContent(payload.ToString(), Encoding.UTF8, "application/json"))
                    .ContinueWith(a => { if (a.IsFaulted) onRequest?.Invoke($"POST {webhook["url"]} failed: {a.Exception.InnerException?.Message}"); });
            }
        }

        public void Dispose()
        {
            listener.Close();
            poster.Dispose();
        }
    }
}
