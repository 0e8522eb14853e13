namespace SOLNOTEC.Devices
{
    using SOLNOTEC.BaseClass;
    using SOLNOTEC.Support;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using Newtonsoft.Json;

    public partial class SOLNOTECRachio : SOLNOTECBaseActions
    {
        public const int minPolling = 60;
        public const string cBaseUrl = "https://api.rach.io/1/public/";
        public Action onDeviceNotFound;
        public Action onStatus;
        private string serial = string.Empty;
        private string deviceId = string.Empty;
        private string deviceName = string.Empty;
        private string model = string.Empty;
        private string macAddress = string.Empty;
        private bool online;
        private bool standby;
        private bool linked;
        private bool webhooks;
        private SOLNOTECHttp http;
        private SOLNOTECHttpCws webhook;
        private SOLNOTECPolling polling;
        private int pollCount;
        private readonly object zoneLock = new object();
        private Dictionary<int, RachioZone> zones = new Dictionary<int, RachioZone>();
        private string webhookId = string.Empty;
        private string webhookUrl = string.Empty;
        private int pollingInterval = minPolling;
        private static readonly string[] cRequiredWebhookEvents = new string[] { "DEVICE_STATUS", "DEVICE_STATUS_EVENT", "DEVICE_DELETED", "ZONE_STATUS", "ZONE_DELETED" };
        private static readonly string[] cDefaultWebhookEvents = new string[] { "DEVICE_STATUS", "DEVICE_STATUS_EVENT", "DEVICE_DELETED", "ZONE_STATUS", "ZONE_DELETED" };

        public string SerialNumber => serial;

        private void setSerialNumber(string b) => serial = b;

        public string DeviceId => deviceId;

        private void setDeviceId(string b) => deviceId = b;

        public string Name => deviceName;

        private void setName(string b) => deviceName = b;

        public string Model => model;

        private void setModel(string b) => model = b;

        public string MacAddress => macAddress;

        private void setMacAddress(string b) => macAddress = b;

        public bool isOnline => online;

        private void setIsOnline(bool b) => online = b;

        public bool isStandby => standby;

        private void setIsStandby(bool b) => standby = b;

        public bool isLinked => linked;

        private void setIsLinked(bool b) => linked = b;

        public bool usesWebhooks => webhooks;

        private void setUsesWebhooks(bool b) => webhooks = b;

        public string WebhookUrl => webhookUrl;

        private void setWebhookUrl(string b) => webhookUrl = b;

        public int pollingSeconds
        {
            get => pollingInterval;
            set => pollingInterval = value;
        }

        public string ExternalId => "SOLNOTEC-" + SerialNumber;

        public Dictionary<int, RachioZone> Zones
        {
            get
            {
                lock (zoneLock) return new Dictionary<int, RachioZone>(zones);
            }
        }

        public override string ToString() => !string.IsNullOrEmpty(Name) ? Name : "SOLNOTECRachio";

        public void setConsole(Action<string> console)
        {
            onConsole = console;
            onConsole?.Invoke("setConsole()");
            if (http != null) http.onConsole = console;
            if (webhook != null) webhook.onConsole = console;
            if (polling != null) polling.onConsole = console;
            foreach (RachioZone b in Zones.Values) b.onConsole = console;
        }

        public bool Link(string apiKey, string serialNumber, string webhookHost = "", int webhookPort = 0)
        {
            onConsole?.Invoke($"Link(apiKey:{(string.IsNullOrEmpty(apiKey) ? string.Empty : "*****")}, serialNumber:{serialNumber}, webhookHost:{webhookHost}, webhookPort:{webhookPort})");
            try
            {
                Dispose();
                string empty1 = apiKey?.Trim() ?? string.Empty;
                setSerialNumber(serialNumber?.Trim() ?? string.Empty);
                setIsLinked(false);
                if (empty1 == string.Empty)
                {
                    onInvalidLogin?.Invoke();
                    return false;
                }
                if (SerialNumber == string.Empty)
                {
                    onDeviceNotFound?.Invoke();
                    return false;
                }
                http = new SOLNOTECHttp(false);
                http.onConsole = onConsole;
                http.onException = onException;
                http.Link(Environment.GetEnvironmentVariable("RACHIO_API_URL") ?? cBaseUrl, 0, string.Empty);
                http.AddBearerAuthentication(empty1);
                onBegin?.Invoke();
                bool flag = loadDevice();
                if (flag)
                {
                    foreach (RachioZone current in Zones.Values.OrderBy(a => a.Number))
                        onAdd?.Invoke(current);
                    readSchedule();
                    setIsLinked(true);
                    string str = webhookHost?.Trim() ?? string.Empty;
                    if (str == string.Empty || webhookPort <= 0 || !startWebhook(str, webhookPort))
                        startPolling();
                }
                onEnd?.Invoke();
                return flag;
            }
            catch (Exception ex)
            {
                onException?.Invoke("Link()", ex);
            }
            return false;
        }

        private bool loadDevice()
        {
            onConsole?.Invoke($"loadDevice(), SerialNumber:{SerialNumber}");
            DeviceRef jsonA = http.getJSON<DeviceRef>("person/info", 3);
            if (!successfulResponse("person/info"))
                return false;
            Hub jsonB = http.getJSON<Hub>("person/" + (jsonA?.Id ?? ""), 3);
            if (!successfulResponse("person"))
                return false;
            DeviceInfo attachment = jsonB?.Devices?.FirstOrDefault(a => sameController(a));
            if (attachment == null)
            {
                onConsole?.Invoke($"Device Not Found, Total Devices:{jsonB?.Devices?.Count ?? 0}, SearchingFor:{SerialNumber}, SerialNumbers:" + string.Join(",", (jsonB?.Devices ?? new List<DeviceInfo>()).Select(a => a.SerialNumber)));
                onDeviceNotFound?.Invoke();
                return false;
            }
            setDeviceId(attachment.Id);
            setMacAddress(attachment.MacAddress ?? string.Empty);
            setModel(attachment.Model ?? string.Empty);
            applyDevice(attachment);
            lock (zoneLock)
            {
                zones = new Dictionary<int, RachioZone>();
                foreach (Zone zone in attachment.Zones ?? new List<Zone>())
                {
                    if (zone.ZoneNumber >= 1 && !zones.ContainsKey(zone.ZoneNumber))
                    {
                        RachioZone rachioZone = new RachioZone(this, zone.ZoneNumber, zone.Id, zone.Name, zone.Enabled);
                        rachioZone.onConsole = onConsole;
                        rachioZone.onException = onException;
                        rachioZone.isAvailable = isOnline;
                        zones[zone.ZoneNumber] = rachioZone;
                        onConsole?.Invoke($"Found Zone:{rachioZone}");
                    }
                }
            }
            onConsole?.Invoke($"loadDevice(), Name:{Name}, DeviceId:{DeviceId}, Active:{!isStandby}, Online:{isOnline}, Zones:{zones.Count}");
            return true;
        }

        private bool applyDevice(DeviceInfo device)
        {
            onConsole?.Invoke($"applyDevice(), device?.name:{device?.Name}, device?.on:{device?.IsOn}, device?.status:{device?.Status}");
            if (device == null)
                return false;
            string str = string.IsNullOrWhiteSpace(device.Name) ? Name : device.Name.Trim();
            bool flag1 = !device.IsOn;
            bool flag2 = !string.Equals(device.Status, "OFFLINE", StringComparison.OrdinalIgnoreCase);
            bool flag3 = str != Name || flag1 != isStandby || flag2 != isOnline;
            setName(str);
            setIsStandby(flag1);
            setOnline(flag2);
            return flag3;
        }

        private void setOnline(bool state)
        {
            onConsole?.Invoke($"setOnline(), state:{state}");
            setIsOnline(state);
            foreach (RachioZone b in Zones.Values)
                b.isAvailable = state;
        }

        private bool successfulResponse(string name)
        {
            var status = http?.Response?.StatusCode;
            onConsole?.Invoke($"successfulResponse(), name:{name}, statusCode:{status}");
            switch (status)
            {
                case HttpStatusCode.OK:
                case HttpStatusCode.NoContent:
                    return true;
                case HttpStatusCode.Unauthorized:
                case HttpStatusCode.Forbidden:
                    onInvalidLogin?.Invoke();
                    break;
                default:
                    onError?.Invoke($"{name}, invalid http status response:{status?.ToString()} code:{(int?)status}");
                    break;
            }
            return false;
        }

        public override void Dispose()
        {
            onConsole?.Invoke(nameof(Dispose));
            try
            {
                polling?.Dispose();
                polling = null;
                webhook?.Dispose();
                webhook = null;
                if (webhookId != string.Empty && http != null)
                    http.deleteNoResponse("notification/webhook/" + webhookId, 1);
                webhookId = string.Empty;
                setUsesWebhooks(false);
                setWebhookUrl(string.Empty);
                foreach (RachioZone zone in Zones.Values)
                    zone.CancelTimer();
                http?.Dispose();
                http = null;
                setIsLinked(false);
            }
            catch (Exception ex)
            {
                onException?.Invoke(nameof(Dispose), ex);
            }
        }

        private bool startWebhook(string host, int port)
        {
            onConsole?.Invoke($"startWebhook(host:{host}, port:{port})");
            try
            {
                webhook = new SOLNOTECHttpCws();
                webhook.onConsole = onConsole;
                webhook.onException = onException;
                webhook.onReceived = onWebhookReceived;
                webhook.onDuplicate = () => webhookDuplicate(port);
                webhook.RemoveCRLF = true;
                if (!webhook.IsSupported || !webhook.Link("http://+:" + port + "/" + SerialNumber))
                {
                    onConsole?.Invoke($"Unable to start webhook at port:{port}");
                    return false;
                }
                var events = loadWebhookEvents();
                removeWebhook();
                var webhookUrl = "http://" + host + ":" + port + "/" + SerialNumber;
                var response = http.postJSON<DeviceLink>("notification/webhook", new WebhookConfig()
                {
                    Device = new DeviceRef() { Id = DeviceId },
                    ExternalId = ExternalId,
                    Url = webhookUrl,
                    EventTypes = events.Select(a => new DeviceRef() { Id = a }).ToList()
                }, 3);
                if (!successfulResponse("notification/webhook"))
                    return false;
                webhookId = response?.Id ?? string.Empty;
                setWebhookUrl(webhookUrl);
                setUsesWebhooks(true);
                onConsole?.Invoke("Webhook Started, Id:" + webhookId + ", Url:" + webhookUrl + ", Events:[" + string.Join(", ", (IEnumerable<string>)events) + "]");
                return true;
            }
            catch (Exception ex)
            {
                onException?.Invoke("startWebhook()", ex);
            }
            return false;
        }

        private List<string> loadWebhookEvents()
        {
            onConsole?.Invoke("loadWebhookEvents()");
            var nList1 = http.getJSON<List<ObjectSummary>>("notification/webhook_event_type", 3) ?? new List<ObjectSummary>();
            onConsole?.Invoke($"loadWebhookEvents(), All Device Events:{string.Join(",", nList1.Select(a => a.Name))}");
            List<string> nList2 = nList1.Where(a => cRequiredWebhookEvents.Contains(a.Name)).Select(a => a.Id.ToString()).ToList();
            if (nList2.Count > 0)
                return nList2;
            onConsole?.Invoke("loadWebhookEvents(), No Matching Events Found, Using Default List.");
            return cDefaultWebhookEvents.ToList();
        }

        private void removeWebhook()
        {
            onConsole?.Invoke("removeWebhook()");
            foreach (var nList in http.getJSON<List<DeviceLink>>("notification/" + DeviceId + "/webhook", 3) ?? new List<DeviceLink>())
            {
                bool flag = nList.ExternalId == ExternalId || nList.ExternalId == SerialNumber;
                onConsole?.Invoke($"removeWebhook(), id:{nList.Id}, externalId{nList.ExternalId}, url:{nList.Url}, value:{flag}");
                if (flag)
                {
                    http.deleteNoResponse("notification/webhook/" + nList.Id, 3);
                    successfulResponse("removeWebhook()");
                }
            }
        }

        private void onWebhookReceived(string content)
        {
            onConsole?.Invoke($"onWebhookReceived(), Content: {content}");
            try
            {
                ZoneEvent jsonObject = JsonConvert.DeserializeObject<ZoneEvent>(content);
                if (jsonObject == null)
                    return;
                if (!string.IsNullOrEmpty(jsonObject.DeviceId) && jsonObject.DeviceId != DeviceId)
                    return;

                string eventType = jsonObject.Type;
                if (eventType == "DEVICE_STATUS")
                {
                    setDeviceStatus(jsonObject.SubType);
                }
                else if (eventType == "ZONE_STATUS_EVENT")
                {
                    setZone(jsonObject);
                }
                else if (eventType == "ZONE_STATUS")
                {
                    if (jsonObject.SubType == "ZONE_COMPLETED" || jsonObject.SubType == "ZONE_STOPPED")
                        readSchedule();
                }
                else if (eventType == "DEVICE_STATUS_EVENT")
                {
                    if (jsonObject.SubType == "ZONE_STATUS")
                        readDevice();
                    else if (jsonObject.SubType == "ZONE_DELETED")
                        loadZone(jsonObject.ZoneId);
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke("onWebhookReceived()", ex);
            }
        }

        private void setDeviceStatus(string subType)
        {
            onConsole?.Invoke($"setDeviceStatus(), subType:{subType}");
            bool flag1 = isOnline;
            bool flag2 = isStandby;
            if (subType == "ONLINE" || subType == "ON")
                flag1 = true;
            else if (subType == "OFFLINE" || subType == "OFF")
                flag1 = false;
            else if (subType == "STANDBY_ON")
                flag2 = true;
            else if (subType == "STANDBY_OFF")
                flag2 = false;
            else
                return;
            if (flag1 == isOnline && flag2 == isStandby)
                return;
            setIsStandby(flag2);
            if (flag1 != isOnline)
            {
                setOnline(flag1);
                foreach (RachioZone zone in Zones.Values)
                    onUpdate?.Invoke(zone);
            }
            onStatus?.Invoke();
        }

        private void setZone(ZoneEvent b)
        {
            onConsole?.Invoke($"setZone(), zoneNumber:{b.ZoneNumber}, topic:{b.SubType}, value:{b.Duration}");
            RachioZone h;
            lock (zoneLock)
                zones.TryGetValue(b.ZoneNumber, out h);
            if (h == null)
                return;
            var topic = b.SubType;
            if (topic == "ZONE_RUNNING")
            {
                setZone(h, b.Duration);
            }
            else if (topic == "ZONE_COMPLETED" || topic == "ZONE_STOPPED")
            {
                if (!h.SetOnWithTimer(false, 0))
                    return;
                onUpdate?.Invoke(h);
            }
        }

        private void startPolling()
        {
            onConsole?.Invoke($"startPolling(), pollingSeconds:{pollingSeconds}");
            pollCount = 0;
            polling = new SOLNOTECPolling();
            polling.onConsole = onConsole;
            polling.onException = onException;
            polling.onTimedout = poll;
            polling.Start(Math.Max(minPolling, pollingSeconds));
        }

        private void poll()
        {
            onConsole?.Invoke($"poll(), pollCount:{pollCount}");
            int num = pollCount + 1;
            pollCount = num;
            if (num % 5 == 0)
                readDevice();
            readSchedule();
        }

        public void readDevice()
        {
            onConsole?.Invoke(nameof(readDevice));
            try
            {
                if (http == null || DeviceId == string.Empty)
                    return;
                DeviceInfo jsonA = http.getJSON<DeviceInfo>("device/" + DeviceId, 3);
                if (!successfulResponse("readDevice()"))
                    return;
                bool flag1 = isOnline;
                bool flag2 = applyDevice(jsonA);
                foreach (Zone zone in jsonA?.Zones ?? new List<Zone>())
                    applyZone(zone, flag1 != isOnline);
                if (!flag2)
                    return;
                onStatus?.Invoke();
            }
            catch (Exception ex)
            {
                onException?.Invoke(nameof(readDevice), ex);
            }
        }

        private void loadZone(string zoneId)
        {
            onConsole?.Invoke($"loadZone(), zoneId:{zoneId}");
            try
            {
                if (http == null || string.IsNullOrEmpty(zoneId))
                    return;
                Zone zoneWebhook = http.getJSON<Zone>("zone/" + zoneId, 3);
                if (!successfulResponse("loadZone()"))
                    return;
                applyZone(zoneWebhook, false);
            }
            catch (Exception ex)
            {
                onException?.Invoke("loadZone()", ex);
            }
        }

        private void applyZone(Zone b, bool g)
        {
            if (b == null)
                return;
            RachioZone h;
            lock (zoneLock)
                zones.TryGetValue(b.ZoneNumber, out h);
            if (h == null)
                return;
            onConsole?.Invoke($"applyZone(), b.zoneNumber:{b.ZoneNumber}, b.name:{b.Name}, b.enabled:{b.Enabled}");
            bool flag = !string.IsNullOrWhiteSpace(b.Name) && b.Name.Trim() != h.Name || b.Enabled != h.Enabled;
            h.SetZoneName(b.Name);
            h.SetEnabled(b.Enabled);
            if (!(flag | g))
                return;
            onUpdate?.Invoke(h);
        }

        public void readSchedule()
        {
            onConsole?.Invoke("readSchedule()");
            try
            {
                if (http == null || DeviceId == string.Empty)
                    return;
                ZoneState jsonA = http.getJSON<ZoneState>("device/" + DeviceId + "/current_schedule", 3);
                if (!successfulResponse(nameof(readSchedule)))
                    return;
                int num = jsonA != null && !string.IsNullOrEmpty(jsonA.ZoneId) ? jsonA.ZoneNumber : 0;
                onConsole?.Invoke($"readSchedule(), zoneNumber{num}, type:{jsonA?.Status}");
                foreach (RachioZone zone in Zones.Values)
                {
                    bool flag = zone.Number == num;
                    if (!flag || !zone.isOn)
                    {
                        if (zone.SetOnWithTimer(flag, 0))
                            onUpdate?.Invoke(zone);
                    }
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke("readSchedule()", ex);
            }
        }

        public void startZone(int number, int seconds)
        {
            onConsole?.Invoke($"startZone(), number:{number}, seconds:{seconds}");
            try
            {
                RachioZone zone;
                lock (zoneLock)
                    zones.TryGetValue(number, out zone);
                if (zone == null || http == null)
                    return;
                int num = seconds < 1 || seconds > 10800 ? 10800 : seconds;
                http.putJSON("zone/start", new DurationInfo()
                {
                    Id = zone.ZoneId,
                    Duration = num
                }, 3);
                if (!successfulResponse("zone/start"))
                    return;
                setZone(zone, num);
            }
            catch (Exception ex)
            {
                onException?.Invoke("startZone()", ex);
            }
        }

        public void stopWatering()
        {
            onConsole?.Invoke("stopWatering()");
            try
            {
                if (http == null || DeviceId == string.Empty)
                    return;
                http.putJSON("device/stop_water", new DeviceRef()
                {
                    Id = DeviceId
                }, 3);
                if (!successfulResponse("device/stop_water"))
                    return;
                foreach (RachioZone zone in Zones.Values)
                {
                    if (zone.SetOnWithTimer(false, 0))
                        onUpdate?.Invoke(zone);
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke("stopWatering()", ex);
            }
        }

        public void setStandby(bool standby)
        {
            onConsole?.Invoke($"setStandby(), standby:{standby}");
            try
            {
                if (http == null || DeviceId == string.Empty)
                    return;
                http.putJSON(standby ? "device/off" : "device/on", new DeviceRef()
                {
                    Id = DeviceId
                }, 3);
                if (!successfulResponse(standby ? "device/off" : "device/on"))
                    return;
                setIsStandby(standby);
                onStatus?.Invoke();
            }
            catch (Exception ex)
            {
                onException?.Invoke("setStandby()", ex);
            }
        }

        private void setZone(RachioZone b, int g)
        {
            onConsole?.Invoke($"setZone(), Number:{b.Number}, value:{g}");
            foreach (RachioZone zone in Zones.Values)
            {
                if (zone != b && zone.SetOnWithTimer(false, 0))
                    onUpdate?.Invoke(zone);
            }
            if (b.SetOnWithTimer(true, g) || g > 0)
                onUpdate?.Invoke(b);
        }

        internal void NotifyZoneUpdate(RachioZone b)
        {
            onConsole?.Invoke($"onZoneTimedout(), Number:{b.Number}");
            onUpdate?.Invoke(b);
        }

        private bool sameController(DeviceInfo b) => !b.IsDeleted && string.Equals(b.SerialNumber?.Trim(), SerialNumber, StringComparison.OrdinalIgnoreCase);
    }

    public class RachioZone : SOLNOTECRelayDevice
    {
        public const int maxSeconds = 10800;
        private int zoneNumber;
        private string zoneId;
        private bool enabled;
        private SOLNOTECRachio controller;
        private int runSeconds = 10800;
        private SOLNOTECTimer timer;
        private readonly object timerLock = new object();

        public RachioZone(SOLNOTECRachio controller, int number, string zoneId, string name, bool enabled)
        {
            setParent(controller);
            setNumber(number);
            setId(zoneId);
            ID = zoneId;
            Name = string.IsNullOrWhiteSpace(name) ? $"Zone{number}" : name.Trim();
            SetEnabled(enabled);
            Manufacturer = "SOLNOTECRachio";
            hasTransition = false;
        }

        public int Number => zoneNumber;

        private void setNumber(int b) => zoneNumber = b;

        public string ZoneId => zoneId;

        private void setId(string b) => zoneId = b;

        public bool Enabled => enabled;

        internal void SetEnabled(bool b) => enabled = b;

        public int RunSeconds
        {
            get => runSeconds;
            set => runSeconds = value;
        }

        public SOLNOTECRachio Controller => controller;

        private void setParent(SOLNOTECRachio b) => controller = b;

        public override string ToString() => $"[Zone:{Number}, Name:{Name}, Enabled:{Enabled}, isOn:{isOn}]";

        public override void setClose()
        {
            onConsole?.Invoke($"setClose(), number:{Number}, RunSeconds:{RunSeconds}");
            Controller.startZone(Number, RunSeconds);
        }

        public override void setOpen()
        {
            onConsole?.Invoke($"setOpen(), number:{Number}");
            Controller.stopWatering();
        }

        internal bool SetOnWithTimer(bool b, int g)
        {
            onConsole?.Invoke($"setTimer(), number:{Number}, state:{b}, seconds:{g}");
            lock (timerLock)
            {
                timer?.Dispose();
                timer = null;
                if (b && g > 0)
                    timer = new SOLNOTECTimer(zoneTimedout, g + 5, false, false);
            }
            bool flag = isOn != b;
            isOn = b;
            return flag;
        }

        private void zoneTimedout()
        {
            onConsole?.Invoke($"zoneTimedout(), number:{Number}");
            try
            {
                if (!SetOnWithTimer(false, 0))
                    return;
                Controller.NotifyZoneUpdate(this);
            }
            catch (Exception ex)
            {
                onException?.Invoke(nameof(zoneTimedout), ex);
            }
        }

        internal void SetZoneName(string b)
        {
            onConsole?.Invoke($"setName(), Number:{Number}, newName:{b}");
            if (string.IsNullOrWhiteSpace(b))
                return;
            Name = b.Trim();
        }

        internal void CancelTimer()
        {
            lock (timerLock)
            {
                timer?.Dispose();
                timer = null;
            }
        }
    }
}
