/*
 * Connects to a sprinkler controller through a bearer-authenticated JSON HTTP API, finds it by
 * serial number among the account's devices, and exposes each of its zones as a relay device. Link
 * must run first: it tears down any earlier session, loads the device and its zones, reads the
 * current schedule, and then either registers a local webhook listener for pushed events or starts
 * periodic polling. Pushed events, polls and user commands all go through the same apply and set
 * methods. Those methods update the shared zone dictionary and raise onUpdate or onStatus when
 * state changes. Each zone calls back into the controller to start or stop watering, and a running
 * zone keeps its own timer that marks it off if no completion arrives.
 */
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
        /// <summary>
        /// Lower bound for the poll period: startPolling uses Math.Max with pollingSeconds, so a
        /// setting of 10 still polls every 60.
        /// </summary>
        public const int minPolling = 60;
        /// <summary>
        /// Base address for all requests unless the RACHIO_API_URL environment variable is set,
        /// which Link prefers.
        /// </summary>
        public const string cBaseUrl = "https://api.rach.io/1/public/";
        /// <summary>
        /// Raised when the serial number is empty or no non-deleted device on the account matches
        /// it.
        /// </summary>
        public Action onDeviceNotFound;
        /// <summary>
        /// Raised after device-level name, standby or online state changes, or after a successful
        /// setStandby.
        /// </summary>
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
        /// <summary>
        /// Guards the zones field and its contents; readers take a copy through Zones so callbacks
        /// never run while the lock is held.
        /// </summary>
        private readonly object zoneLock = new object();
        /// <summary>
        /// Keyed by zone number (1 and up); loadDevice replaces the whole dictionary on each
        /// successful link.
        /// </summary>
        private Dictionary<int, RachioZone> zones = new Dictionary<int, RachioZone>();
        /// <summary>
        /// Id of the webhook registered with the server; while non-empty, Dispose deletes that
        /// registration.
        /// </summary>
        private string webhookId = string.Empty;
        private string webhookUrl = string.Empty;
        private int pollingInterval = minPolling;
        /// <summary>
        /// Event type names looked up in the server's event type list; the ids of matches are sent
        /// when registering.
        /// </summary>
        private static readonly string[] cRequiredWebhookEvents = new string[] { "DEVICE_STATUS", "DEVICE_STATUS_EVENT", "DEVICE_DELETED", "ZONE_STATUS", "ZONE_DELETED" };
        /// <summary>
        /// Sent as-is when none of the server's event types match the required names.
        /// </summary>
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

        /// <summary>
        /// Tags webhook registrations so removeWebhook can find ones left by earlier sessions;
        /// serial "ABC" gives "SOLNOTEC-ABC".
        /// </summary>
        public string ExternalId => "SOLNOTEC-" + SerialNumber;

        public Dictionary<int, RachioZone> Zones
        {
            get
            {
                // Returns a shallow copy, so callers can iterate while loadDevice swaps the
                // dictionary; the RachioZone objects themselves are shared.
                lock (zoneLock) return new Dictionary<int, RachioZone>(zones);
            }
        }

        public override string ToString() => !string.IsNullOrEmpty(Name) ? Name : "SOLNOTECRachio";

        /// <summary>
        /// Pushes the logger to helpers and zones that already exist; objects created later copy
        /// onConsole when they are built.
        /// </summary>
        public void setConsole(Action<string> console)
        {
            onConsole = console;
            onConsole?.Invoke("setConsole()");
            if (http != null) http.onConsole = console;
            if (webhook != null) webhook.onConsole = console;
            if (polling != null) polling.onConsole = console;
            foreach (RachioZone zone in Zones.Values) zone.onConsole = console;
        }

        /// <summary>
        /// Returns true only when the device and its zones were loaded; whether the webhook or
        /// polling started does not affect the result, and any exception returns false.
        /// </summary>
        public bool Link(string apiKey, string serialNumber, string webhookHost = "", int webhookPort = 0)
        {
            // The API key is never logged, only masked to show whether one was given.
            onConsole?.Invoke($"Link(apiKey:{(string.IsNullOrEmpty(apiKey) ? string.Empty : "*****")}, serialNumber:{serialNumber}, webhookHost:{webhookHost}, webhookPort:{webhookPort})");
            try
            {
                // Ends any previous session first, which includes deleting its remote webhook
                // while the old http client still exists.
                Dispose();
                string trimmedKey = apiKey?.Trim() ?? string.Empty;
                setSerialNumber(serialNumber?.Trim() ?? string.Empty);
                setIsLinked(false);
                // An empty or whitespace key fails before any request is made.
                if (trimmedKey == string.Empty)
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
                http.AddBearerAuthentication(trimmedKey);
                onBegin?.Invoke();
                bool loaded = loadDevice();
                if (loaded)
                {
                    // New zones are announced in ascending zone-number order.
                    foreach (RachioZone current in Zones.Values.OrderBy(a => a.Number))
                        onAdd?.Invoke(current);
                    // Reads which zone is running before the link is reported, so zones start with
                    // the right on/off state.
                    readSchedule();
                    setIsLinked(true);
                    string host = webhookHost?.Trim() ?? string.Empty;
                    // Short-circuit order: a webhook is tried only with a non-empty host and a
                    // positive port, and any failure there falls back to polling.
                    if (host == string.Empty || webhookPort <= 0 || !startWebhook(host, webhookPort))
                        startPolling();
                }
                onEnd?.Invoke();
                return loaded;
            }
            catch (Exception ex)
            {
                onException?.Invoke("Link()", ex);
            }
            return false;
        }

        /// <summary>
        /// Two requests: person/info yields the account id, then the account record lists its
        /// devices; each response is checked right after its request.
        /// </summary>
        private bool loadDevice()
        {
            onConsole?.Invoke($"loadDevice(), SerialNumber:{SerialNumber}");
            DeviceRef personRef = http.getJSON<DeviceRef>("person/info", 3);
            if (!successfulResponse("person/info"))
                return false;
            Hub person = http.getJSON<Hub>("person/" + (personRef?.Id ?? ""), 3);
            if (!successfulResponse("person"))
                return false;
            // First device that is not deleted and whose trimmed serial matches, ignoring case.
            DeviceInfo device = person?.Devices?.FirstOrDefault(a => sameController(a));
            if (device == null)
            {
                onConsole?.Invoke($"Device Not Found, Total Devices:{person?.Devices?.Count ?? 0}, SearchingFor:{SerialNumber}, SerialNumbers:" + string.Join(",", (person?.Devices ?? new List<DeviceInfo>()).Select(a => a.SerialNumber)));
                onDeviceNotFound?.Invoke();
                return false;
            }
            setDeviceId(device.Id);
            setMacAddress(device.MacAddress ?? string.Empty);
            setModel(device.Model ?? string.Empty);
            // Device state is applied before the new zones are built, so each new zone copies the
            // fresh isOnline into isAvailable below.
            applyDevice(device);
            lock (zoneLock)
            {
                zones = new Dictionary<int, RachioZone>();
                foreach (Zone zone in device.Zones ?? new List<Zone>())
                {
                    // Zone numbers below 1 are skipped, and for duplicate numbers the first zone
                    // listed wins.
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

        /// <summary>
        /// Copies name, standby and online from a device record and returns true if any of them
        /// differed; a null record returns false and changes nothing. A blank name keeps the
        /// current one. Status "OFFLINE" in any case means offline, and every other status, null
        /// included, means online. Example: IsOn false with Status "offline" gives standby true and
        /// online false.
        /// </summary>
        private bool applyDevice(DeviceInfo device)
        {
            onConsole?.Invoke($"applyDevice(), device?.name:{device?.Name}, device?.on:{device?.IsOn}, device?.status:{device?.Status}");
            if (device == null)
                return false;
            string newName = string.IsNullOrWhiteSpace(device.Name) ? Name : device.Name.Trim();
            bool newStandby = !device.IsOn;
            bool newOnline = !string.Equals(device.Status, "OFFLINE", StringComparison.OrdinalIgnoreCase);
            bool changed = newName != Name || newStandby != isStandby || newOnline != isOnline;
            setName(newName);
            setIsStandby(newStandby);
            setOnline(newOnline);
            return changed;
        }

        /// <summary>
        /// Availability of every zone follows the device's online state.
        /// </summary>
        private void setOnline(bool state)
        {
            onConsole?.Invoke($"setOnline(), state:{state}");
            setIsOnline(state);
            foreach (RachioZone zone in Zones.Values)
                zone.isAvailable = state;
        }

        /// <summary>
        /// Judges the last response held by the http client, so it must follow the request it
        /// checks. 200 and 204 pass. 401 and 403 raise onInvalidLogin. Anything else, including no
        /// response at all, raises onError. Every case except 200 and 204 returns false.
        /// </summary>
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

        /// <summary>
        /// Order matters: polling and the listener stop first so no callback runs mid-teardown, the
        /// remote webhook is deleted while http still exists, and zone timers are cancelled before
        /// http is dropped. Device fields and the zone dictionary are kept.
        /// </summary>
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

        /// <summary>
        /// Opens a local listener at /serial on the given port, removes older registrations, then
        /// registers the listener's URL with the server. Returns false if the listener cannot
        /// start, the registration is rejected, or an exception is thrown.
        /// </summary>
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
                // The listener binds every local host name on the port; the host argument only
                // goes into the URL handed to the server.
                if (!webhook.IsSupported || !webhook.Link("http://+:" + port + "/" + SerialNumber))
                {
                    onConsole?.Invoke($"Unable to start webhook at port:{port}");
                    return false;
                }
                var events = loadWebhookEvents();
                // Older registrations for this device are removed before registering, so events
                // are not delivered twice.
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
                // Kept so Dispose can delete this registration.
                webhookId = response?.Id ?? string.Empty;
                setWebhookUrl(webhookUrl);
                setUsesWebhooks(true);
                onConsole?.Invoke("Webhook Started, Id:" + webhookId + ", Url:" + webhookUrl + ", Events:[" + string.Join(", ", events) + "]");
                return true;
            }
            catch (Exception ex)
            {
                onException?.Invoke("startWebhook()", ex);
            }
            return false;
        }

        /// <summary>
        /// Returns the server ids of event types whose names appear in cRequiredWebhookEvents. If
        /// none match, or the request yields nothing, it returns the names in cDefaultWebhookEvents
        /// instead.
        /// </summary>
        private List<string> loadWebhookEvents()
        {
            onConsole?.Invoke("loadWebhookEvents()");
            var eventTypes = http.getJSON<List<ObjectSummary>>("notification/webhook_event_type", 3) ?? new List<ObjectSummary>();
            onConsole?.Invoke($"loadWebhookEvents(), All Device Events:{string.Join(",", eventTypes.Select(a => a.Name))}");
            List<string> required = eventTypes.Where(a => cRequiredWebhookEvents.Contains(a.Name)).Select(a => a.Id.ToString()).ToList();
            if (required.Count > 0)
                return required;
            onConsole?.Invoke("loadWebhookEvents(), No Matching Events Found, Using Default List.");
            return cDefaultWebhookEvents.ToList();
        }

        private void removeWebhook()
        {
            onConsole?.Invoke("removeWebhook()");
            // A null listing is treated as no webhooks.
            foreach (var hook in http.getJSON<List<DeviceLink>>("notification/" + DeviceId + "/webhook", 3) ?? new List<DeviceLink>())
            {
                // Matches both the current ExternalId form and a bare serial number.
                bool ours = hook.ExternalId == ExternalId || hook.ExternalId == SerialNumber;
                onConsole?.Invoke($"removeWebhook(), id:{hook.Id}, externalId{hook.ExternalId}, url:{hook.Url}, value:{ours}");
                if (ours)
                {
                    http.deleteNoResponse("notification/webhook/" + hook.Id, 3);
                    successfulResponse("removeWebhook()");
                }
            }
        }

        /// <summary>
        /// Parses a pushed JSON event and dispatches it by Type and SubType. Events naming another
        /// device are dropped, but events with no device id are accepted. Unknown types are
        /// ignored, and parse errors go to onException.
        /// </summary>
        private void onWebhookReceived(string content)
        {
            onConsole?.Invoke($"onWebhookReceived(), Content: {content}");
            try
            {
                ZoneEvent received = JsonConvert.DeserializeObject<ZoneEvent>(content);
                if (received == null)
                    return;
                if (!string.IsNullOrEmpty(received.DeviceId) && received.DeviceId != DeviceId)
                    return;

                string eventType = received.Type;
                if (eventType == "DEVICE_STATUS")
                {
                    setDeviceStatus(received.SubType);
                }
                else if (eventType == "ZONE_STATUS_EVENT")
                {
                    setZone(received);
                }
                else if (eventType == "ZONE_STATUS")
                {
                    // A finished or stopped zone triggers a fresh schedule read instead of
                    // trusting the event alone.
                    if (received.SubType == "ZONE_COMPLETED" || received.SubType == "ZONE_STOPPED")
                        readSchedule();
                }
                else if (eventType == "DEVICE_STATUS_EVENT")
                {
                    // Within DEVICE_STATUS_EVENT, the sub-type picks a full device re-read or a
                    // single-zone reload by zone id.
                    if (received.SubType == "ZONE_STATUS")
                        readDevice();
                    else if (received.SubType == "ZONE_DELETED")
                        loadZone(received.ZoneId);
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke("onWebhookReceived()", ex);
            }
        }

        /// <summary>
        /// ONLINE/ON and OFFLINE/OFF change the online state, and STANDBY_ON/STANDBY_OFF change
        /// standby; other sub-types return at once. Nothing is raised unless one of the two
        /// actually changed. Zones get onUpdate only when online flipped, because that is when
        /// their availability changes.
        /// </summary>
        private void setDeviceStatus(string subType)
        {
            onConsole?.Invoke($"setDeviceStatus(), subType:{subType}");
            bool newOnline = isOnline;
            bool newStandby = isStandby;
            if (subType == "ONLINE" || subType == "ON")
                newOnline = true;
            else if (subType == "OFFLINE" || subType == "OFF")
                newOnline = false;
            else if (subType == "STANDBY_ON")
                newStandby = true;
            else if (subType == "STANDBY_OFF")
                newStandby = false;
            else
                return;
            if (newOnline == isOnline && newStandby == isStandby)
                return;
            setIsStandby(newStandby);
            if (newOnline != isOnline)
            {
                setOnline(newOnline);
                foreach (RachioZone zone in Zones.Values)
                    onUpdate?.Invoke(zone);
            }
            onStatus?.Invoke();
        }

        /// <summary>
        /// Ignores events for zone numbers that are not loaded. A running event turns the zone on
        /// with its duration. A completed or stopped event turns it off and raises onUpdate only if
        /// it was on.
        /// </summary>
        private void setZone(ZoneEvent zoneEvent)
        {
            onConsole?.Invoke($"setZone(), zoneNumber:{zoneEvent.ZoneNumber}, topic:{zoneEvent.SubType}, value:{zoneEvent.Duration}");
            RachioZone zone;
            lock (zoneLock)
                zones.TryGetValue(zoneEvent.ZoneNumber, out zone);
            if (zone == null)
                return;
            var topic = zoneEvent.SubType;
            if (topic == "ZONE_RUNNING")
            {
                setZone(zone, zoneEvent.Duration);
            }
            else if (topic == "ZONE_COMPLETED" || topic == "ZONE_STOPPED")
            {
                if (!zone.SetOnWithTimer(false, 0))
                    return;
                onUpdate?.Invoke(zone);
            }
        }

        private void startPolling()
        {
            onConsole?.Invoke($"startPolling(), pollingSeconds:{pollingSeconds}");
            // The counter restarts on each start, so the first device re-read comes on the fifth
            // tick.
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
            // Pre-increment: the device is re-read on ticks 5, 10, 15 and so on, while the
            // schedule is read on every tick; at 60 seconds that is a device read every 300
            // seconds.
            if (++pollCount % 5 == 0)
                readDevice();
            readSchedule();
        }

        /// <summary>
        /// Fetches the device record, applies device state, then applies each listed zone. onStatus
        /// is raised only when device state changed.
        /// </summary>
        public void readDevice()
        {
            onConsole?.Invoke(nameof(readDevice));
            try
            {
                if (http == null || DeviceId == string.Empty)
                    return;
                DeviceInfo device = http.getJSON<DeviceInfo>("device/" + DeviceId, 3);
                if (!successfulResponse("readDevice()"))
                    return;
                // Captured before applyDevice so each zone can be told whether availability
                // flipped.
                bool wasOnline = isOnline;
                bool changed = applyDevice(device);
                foreach (Zone zone in device?.Zones ?? new List<Zone>())
                    applyZone(zone, wasOnline != isOnline);
                if (!changed)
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
                Zone zone = http.getJSON<Zone>("zone/" + zoneId, 3);
                if (!successfulResponse("loadZone()"))
                    return;
                applyZone(zone, false);
            }
            catch (Exception ex)
            {
                onException?.Invoke("loadZone()", ex);
            }
        }

        /// <summary>
        /// Copies name and enabled from a server zone record onto the matching local zone, ignoring
        /// unknown zone numbers. onUpdate is raised when something differed or availability was
        /// forced.
        /// </summary>
        private void applyZone(Zone zone, bool availabilityChanged)
        {
            if (zone == null)
                return;
            RachioZone rachioZone;
            lock (zoneLock)
                zones.TryGetValue(zone.ZoneNumber, out rachioZone);
            if (rachioZone == null)
                return;
            onConsole?.Invoke($"applyZone(), zone.zoneNumber:{zone.ZoneNumber}, zone.name:{zone.Name}, zone.enabled:{zone.Enabled}");
            // && binds tighter than ||, so a blank incoming name never counts as a change, while
            // an enabled change always does.
            bool changed = !string.IsNullOrWhiteSpace(zone.Name) && zone.Name.Trim() != rachioZone.Name || zone.Enabled != rachioZone.Enabled;
            rachioZone.SetZoneName(zone.Name);
            rachioZone.SetEnabled(zone.Enabled);
            if (!(changed || availabilityChanged))
                return;
            onUpdate?.Invoke(rachioZone);
        }

        /// <summary>
        /// Asks the server which zone is running and syncs every zone's on state to it. Number 0
        /// stands for none, since zones start at 1, and it is used whenever the schedule or its
        /// zone id is empty.
        /// </summary>
        public void readSchedule()
        {
            onConsole?.Invoke("readSchedule()");
            try
            {
                if (http == null || DeviceId == string.Empty)
                    return;
                ZoneState schedule = http.getJSON<ZoneState>("device/" + DeviceId + "/current_schedule", 3);
                if (!successfulResponse(nameof(readSchedule)))
                    return;
                int running = schedule != null && !string.IsNullOrEmpty(schedule.ZoneId) ? schedule.ZoneNumber : 0;
                onConsole?.Invoke($"readSchedule(), zoneNumber{running}, type:{schedule?.Status}");
                foreach (RachioZone zone in Zones.Values)
                {
                    bool isRunning = zone.Number == running;
                    // A zone that is already on and still running is skipped, because
                    // SetOnWithTimer(true, 0) would cancel its run timer; zones turned on here get
                    // no timer.
                    if (!isRunning || !zone.isOn)
                    {
                        if (zone.SetOnWithTimer(isRunning, 0))
                            onUpdate?.Invoke(zone);
                    }
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke("readSchedule()", ex);
            }
        }

        /// <summary>
        /// Asks the server to run one zone, then marks it running locally without waiting for an
        /// event. Unknown zones or a missing client do nothing.
        /// </summary>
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
                // Durations outside 1..maxSeconds become maxSeconds: 0 gives 10800, 600 stays 600,
                // and 20000 gives 10800.
                int duration = seconds < 1 || seconds > RachioZone.maxSeconds ? RachioZone.maxSeconds : seconds;
                http.putJSON("zone/start", new DurationInfo()
                {
                    Id = zone.ZoneId,
                    Duration = duration
                }, 3);
                if (!successfulResponse("zone/start"))
                    return;
                setZone(zone, duration);
            }
            catch (Exception ex)
            {
                onException?.Invoke("startZone()", ex);
            }
        }

        /// <summary>
        /// Stops all watering on the device and, once the server accepts, turns every zone off and
        /// cancels its timer.
        /// </summary>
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

        /// <summary>
        /// Standby true sends device/off and false sends device/on; local standby changes only
        /// after the server accepts.
        /// </summary>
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

        /// <summary>
        /// Makes one zone the only running zone: every other zone is turned off first. The running
        /// zone gets onUpdate when it turned on, or when a positive duration was given even if it
        /// was already on.
        /// </summary>
        private void setZone(RachioZone running, int seconds)
        {
            onConsole?.Invoke($"setZone(), Number:{running.Number}, value:{seconds}");
            foreach (RachioZone zone in Zones.Values)
            {
                if (zone != running && zone.SetOnWithTimer(false, 0))
                    onUpdate?.Invoke(zone);
            }
            if (running.SetOnWithTimer(true, seconds) || seconds > 0)
                onUpdate?.Invoke(running);
        }

        /// <summary>
        /// Called from a zone's own timer after it has marked itself off.
        /// </summary>
        internal void NotifyZoneUpdate(RachioZone zone)
        {
            onConsole?.Invoke($"onZoneTimedout(), Number:{zone.Number}");
            onUpdate?.Invoke(zone);
        }

        private bool sameController(DeviceInfo device) => !device.IsDeleted && string.Equals(device.SerialNumber?.Trim(), SerialNumber, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// One controller zone as a relay: closing starts this zone for RunSeconds, and opening stops
    /// all watering on the controller.
    /// </summary>
    public class RachioZone : SOLNOTECRelayDevice
    {
        /// <summary>
        /// Upper bound, in seconds, for a single run (10800 is three hours); also the default
        /// RunSeconds.
        /// </summary>
        public const int maxSeconds = 10800;
        private int zoneNumber;
        private string zoneId;
        private bool enabled;
        private SOLNOTECRachio controller;
        private int runSeconds = maxSeconds;
        private SOLNOTECTimer timer;
        private readonly object timerLock = new object();

        public RachioZone(SOLNOTECRachio controller, int number, string zoneId, string name, bool enabled)
        {
            setParent(controller);
            setNumber(number);
            setId(zoneId);
            // ID and ZoneId both hold the server's zone id.
            ID = zoneId;
            // A blank name falls back to Zone plus the number, for example Zone3.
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
            // Stops the whole controller, not just this zone.
            Controller.stopWatering();
        }

        /// <summary>
        /// Always cancels the existing timer, and starts a new one only for on with positive
        /// seconds, firing five seconds after the run should end (600 gives 605). Returns whether
        /// isOn changed; isOn itself is set outside timerLock.
        /// </summary>
        internal bool SetOnWithTimer(bool state, int seconds)
        {
            onConsole?.Invoke($"setTimer(), number:{Number}, state:{state}, seconds:{seconds}");
            lock (timerLock)
            {
                timer?.Dispose();
                timer = null;
                if (state && seconds > 0)
                    timer = new SOLNOTECTimer(zoneTimedout, seconds + 5, false, false);
            }
            bool changed = isOn != state;
            isOn = state;
            return changed;
        }

        /// <summary>
        /// Marks the zone off when its run time passes with no completion seen, and notifies the
        /// controller only if the zone was still on.
        /// </summary>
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

        /// <summary>
        /// Blank names are ignored so a missing name from the server never clears the current one.
        /// </summary>
        internal void SetZoneName(string name)
        {
            onConsole?.Invoke($"setName(), Number:{Number}, newName:{name}");
            if (string.IsNullOrWhiteSpace(name))
                return;
            Name = name.Trim();
        }

        /// <summary>
        /// Stops the pending timer without touching isOn; Dispose uses it during teardown.
        /// </summary>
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
