/*
 * Defines JSON data classes, two interchangeable ITransport implementations for WebSocket traffic,
 * and a holder of callback delegates. WebSocketClient wraps ClientWebSocket and blocks on its
 * async calls with per-call timeouts. TcpWebSocket opens a TcpClient, optionally wraps it in
 * SslStream, performs the HTTP upgrade handshake itself and reads and writes RFC 6455 frames by
 * hand. Both transports are used as Connect, then Send and Receive, then Close or Abort, then
 * Dispose. In both, Receive appends one whole message to the caller's stream and returns false
 * once the peer closes.
 */
using System;
using System.Text;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using SOLNOTEC.BaseClass;

/// <summary>
/// Data classes like this one hold no logic: the JsonProperty string, not the property name, sets
/// the JSON key, so renaming a property keeps the wire format but editing the attribute changes it.
/// </summary>
internal sealed class ObjectSummary
{
    private int id;
    private string name;
    public ObjectSummary() { }
    [Newtonsoft.Json.JsonProperty("id")]
    public int Id { get { return id; } set { id = value; } }
    [Newtonsoft.Json.JsonProperty("name")]
    public string Name { get { return name; } set { name = value; } }
}
/// <summary>
/// Carries only a string id; WebhookConfig uses it both for its device and for each entry of its
/// event type list.
/// </summary>
internal sealed class DeviceRef
{
    private string id;
    public DeviceRef() { }
    [Newtonsoft.Json.JsonProperty("id")]
    public string Id { get { return id; } set { id = value; } }
}
/// <summary>
/// Every async ClientWebSocket call is blocked on with GetAwaiter().GetResult(), so the calling
/// thread waits and exceptions surface unwrapped rather than as AggregateException.
/// </summary>
internal sealed class WebSocketClient : ITransport, IDisposable
{
    readonly Action<string> log;
    readonly ClientWebSocket socket = new ClientWebSocket();
    /// <summary>
    /// Reused for every ReceiveAsync call, so a message larger than 8192 bytes arrives over several
    /// iterations of the Receive loop.
    /// </summary>
    readonly byte[] buffer = new byte[8192];
    public WebSocketClient(Action<string> logger){ log = logger; }
    /// <summary>
    /// Only the Open state counts as connected; Connecting, CloseReceived and every other state
    /// read as false.
    /// </summary>
    public bool IsConnected { get { return socket.State == WebSocketState.Open; } }
    public string State { get { return socket.State.ToString(); } }
    public bool IsOpen() { return IsConnected; }
    public object GetState() { return State; }
    public void Reset() { Abort(); }
    public void Connect(Uri uri, Dictionary<string, string> headers, int timeoutSeconds, CancellationToken cancellationToken)
    {
        if (log != null) log(string.Format(StringTable.Get(-770960180), uri));
        // Headers have to be set before ConnectAsync, because ClientWebSocket options are fixed
        // once connecting starts.
        foreach (var header in headers) socket.Options.SetRequestHeader(header.Key, header.Value);
        // The delegate is copied at connect time, so later changes to the global
        // ServicePointManager callback do not affect this socket.
        socket.Options.RemoteCertificateValidationCallback = System.Net.ServicePointManager.ServerCertificateValidationCallback;
        using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            // The linked source cancels on either the caller's token or the timeout, e.g.
            // timeoutSeconds 10 gives up on a connect still pending after ten seconds.
            linked.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
            socket.ConnectAsync(uri, linked.Token).GetAwaiter().GetResult();
        }
    }
    public void Send(byte[] data, int timeoutSeconds, CancellationToken cancellationToken)
    {
        if (log != null) log(string.Format(StringTable.Get(-770960233), data.Length));
        using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            linked.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
            socket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, linked.Token).GetAwaiter().GetResult();
        }
    }
    public bool Receive(MemoryStream output, CancellationToken cancellationToken, out string closeReason)
    {
        if (log != null) log(StringTable.Get(-770960263));
        closeReason = null;
        WebSocketReceiveResult result;
        // Reads fragments into output until EndOfMessage with no timeout, only the caller's token;
        // a 20000-byte message takes at least three reads, e.g. 8192, 8192 and 3616 bytes.
        do
        {
            result = socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken).GetAwaiter().GetResult();
            // A close frame ends the call with false and a formatted status and description; bytes
            // from earlier fragments of this message stay in output.
            if (result.MessageType == WebSocketMessageType.Close)
            {
                closeReason = string.Format(StringTable.Get(-770960316), result.CloseStatus, result.CloseStatusDescription);
                return false;
            }
            output.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        return true;
    }
    public void Close()
    {
        if (log != null) log(string.Format(StringTable.Get(-770960310), socket.State));
        try
        {
            // A close is only sent from Open or CloseReceived; in any other state, such as before
            // Connect or after Abort, the method returns without sending.
            if (socket.State != WebSocketState.Open && socket.State != WebSocketState.CloseReceived)
                return;
            // CloseOutputAsync sends the close frame without waiting for the peer's reply, and the
            // two-second limit keeps a stalled peer from blocking shutdown; the outer catch
            // swallows any failure.
            var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            try { socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, timeout.Token).GetAwaiter().GetResult(); }
            finally { timeout.Dispose(); }
        }
        catch { }
    }
    /// <summary>
    /// Ends the connection at once without a close frame; exceptions are ignored so it can be
    /// called in any state.
    /// </summary>
    public void Abort()
    {
        if (log != null) log(StringTable.Get(-770960359));
        try { socket.Abort(); }
        catch { }
    }
    public void Dispose()
    {
        if (log != null) log(StringTable.Get(-770959878));
        try { socket.Dispose(); }
        catch { }
    }}
internal sealed class Hub
{
    private string id;
    private List<DeviceInfo> devices;
    public Hub() { }
    [Newtonsoft.Json.JsonProperty("id")]
    public string Id { get { return id; } set { id = value; } }
    [Newtonsoft.Json.JsonProperty("devices")]
    public List<DeviceInfo> Devices { get { return devices; } set { devices = value; } }
}
/// <summary>
/// Speaks WebSocket directly over TCP. The state string is the only connection state: Connect,
/// Receive, ReadExactly, Close and Abort change it, and IsConnected compares it against one table
/// entry, so Send refuses to write until Connect has finished.
/// </summary>
internal sealed class TcpWebSocket : ITransport, IDisposable
{
    readonly Action<string> log;
    TcpClient client;
    Stream stream;
    /// <summary>
    /// Serializes whole frames, so a pong from Receive, a close from Close and a message from Send
    /// on different threads cannot interleave their bytes.
    /// </summary>
    readonly object writeLock = new object();
    /// <summary>
    /// Supplies the 16-byte handshake nonce and the four-byte mask of every outgoing frame.
    /// </summary>
    readonly RandomNumberGenerator random = RandomNumberGenerator.Create();
    /// <summary>
    /// volatile so a change made on one thread, e.g. by Abort from the cancellation callback, is
    /// seen by threads reading IsConnected.
    /// </summary>
    volatile string state = StringTable.Get(-770906999);
    public TcpWebSocket(Action<string> logger) { log = logger; }
    public bool IsConnected { get { return state == StringTable.Get(-770919025); } }
    public string State { get { return state; } }
    public bool IsOpen() { return IsConnected; }
    public object GetState() { return State; }
    public void Reset() { Abort(); }
    public void Connect(Uri uri, Dictionary<string, string> headers, int timeoutSeconds, CancellationToken cancellationToken)
    {
        if (log != null) log(string.Format(StringTable.Get(-770959935), uri));
        // An intermediate value keeps IsConnected false until the handshake succeeds.
        state = StringTable.Get(-770959953);
        var secure = uri.Scheme == StringTable.Get(-770959294);
        // Uses 443 for the secure scheme and 80 otherwise when the URI names no port; an explicit
        // port such as 8080 wins.
        var port = uri.IsDefaultPort ? (secure ? 443 : 80) : uri.Port;
        // While connecting, cancelling the token runs Abort, which disposes the stream and client
        // so a blocked connect, TLS or handshake read fails instead of hanging; the registration
        // ends with the using block.
        using (cancellationToken.Register(Abort))
        {
            client = new TcpClient(); client.NoDelay = true;
            if (!client.ConnectAsync(uri.Host, port).Wait(TimeSpan.FromSeconds(timeoutSeconds)))
                throw new IOException(string.Format(StringTable.Get(-770959970), uri.Host, port, timeoutSeconds));
            Stream networkStream = client.GetStream();
            // These timeouts cover the TLS and HTTP handshake; the read timeout is lifted later,
            // but the write timeout stays for all frames.
            networkStream.ReadTimeout = timeoutSeconds * 1000; networkStream.WriteTimeout = timeoutSeconds * 1000;
            if (secure)
            {
                // A certificate is accepted only when SslPolicyErrors reports no error, and it
                // must match the host name passed to AuthenticateAsClient.
                var secureStream = new SslStream(networkStream, false, (sender, certificate, chain, errors) => errors == SslPolicyErrors.None);
                secureStream.AuthenticateAsClient(uri.Host, null, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, false);
                networkStream = secureStream;
            }
            stream = networkStream;
            PerformHandshake(uri, port, secure, headers);
            // After the upgrade, reads block without limit because server messages come at any
            // time; only Abort or a closed connection ends such a wait.
            stream.ReadTimeout = -1;
            state = StringTable.Get(-770919025);
        }
        // Throws OperationCanceledException if the token was cancelled, even after a completed
        // handshake, in which case Abort has already torn the connection down.
        cancellationToken.ThrowIfCancellationRequested();
    }
    void PerformHandshake(Uri uri, int port, bool secure, Dictionary<string, string> headers)
    {
        if (log != null) log(StringTable.Get(-770960029) + uri.PathAndQuery);
        // 16 random bytes base64-encode to a 24-character key, new for each connect.
        var nonce = new byte[16]; random.GetBytes(nonce);
        var key = Convert.ToBase64String(nonce);
        // Host carries the port only when it is not the scheme default, e.g. host:8443 but not
        // host:443.
        var host = uri.IsDefaultPort ? uri.Host : string.Format(StringTable.Get(-770900341), uri.Host, port);
        var request = new StringBuilder();
        request.Append(StringTable.Get(-770960050) + uri.PathAndQuery + StringTable.Get(-770960077));
        request.Append(StringTable.Get(-770960083) + host + StringTable.Get(-770949807));
        request.Append(StringTable.Get(-770960112));
        request.Append(StringTable.Get(-770959627));
        request.Append(StringTable.Get(-770959639) + key + StringTable.Get(-770949807));
        request.Append(StringTable.Get(-770959677));
        foreach (var header in headers) request.Append(header.Key + StringTable.Get(-770913271) + header.Value + StringTable.Get(-770949807));
        // A blank line ends the header block; ASCII encoding turns any non-ASCII character in the
        // path or headers into '?'.
        request.Append(StringTable.Get(-770949807));
        var requestBytes = Encoding.ASCII.GetBytes(request.ToString());
        stream.Write(requestBytes, 0, requestBytes.Length); stream.Flush();
        // Empty entries are dropped, so the first element is the status line; an empty response
        // leaves it empty and fails the check below.
        var lines = ReadHttpResponse().Split(new[] { StringTable.Get(-770949807) }, StringSplitOptions.RemoveEmptyEntries);
        var statusLine = lines.Length != 0 ? lines[0] : string.Empty;
        // Either of two accepted status prefixes passes; anything else throws WebSocketException
        // quoting the status line.
        if (!statusLine.StartsWith(StringTable.Get(-770959699)) && !statusLine.StartsWith(StringTable.Get(-770959714)))
            throw new WebSocketException(StringTable.Get(-770959733) + statusLine + StringTable.Get(-770901424));
        string accept = null;
        foreach (var line in lines)
        {
            // Header names match case-insensitively after trimming; if the header repeats the last
            // value wins, and a missing header leaves accept null.
            var colon = line.IndexOf(':');
            if (colon > 0 && line.Substring(0, colon).Trim().Equals(StringTable.Get(-770959764), StringComparison.OrdinalIgnoreCase))
                accept = line.Substring(colon + 1).Trim();
        }
        using (var sha1 = SHA1.Create())
        {
            // The expected value is base64 of SHA-1 over the sent key plus a fixed table suffix,
            // so any reply not computed from this connection's key, or a null accept, is rejected.
            var expected = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + StringTable.Get(-770959807))));
            if (accept != expected) throw new WebSocketException(StringTable.Get(-770959830) + accept + StringTable.Get(-770959863) + expected + StringTable.Get(-770901424));
        }
    }
    /// <summary>
    /// Reads one byte at a time so nothing past the header terminator is consumed, leaving the
    /// first frame intact for Receive; it throws on end of stream or once 16384 characters pass
    /// without the terminator.
    /// </summary>
    string ReadHttpResponse()
    {
        if (log != null) log(StringTable.Get(-770959368));
        var response = new StringBuilder();
        while (!response.ToString().EndsWith(StringTable.Get(-770959499)))
        {
            var value = stream.ReadByte(); if (value < 0) throw new IOException(StringTable.Get(-770959418));
            response.Append((char)value); if (response.Length > 16384) throw new IOException(StringTable.Get(-770959467));
        }
        return response.ToString();
    }
    public void Send(byte[] data, int timeoutSeconds, CancellationToken cancellationToken)
    {
        if (log != null) log(string.Format(StringTable.Get(-770959490), data.Length));
        // The message goes out as one final text frame (opcode 1); timeoutSeconds plays no part
        // here, since the stream's write timeout from Connect applies instead.
        if (!IsConnected) throw new WebSocketException(StringTable.Get(-770959545));
        SendFrame(1, data);
    }
    public bool Receive(MemoryStream output, CancellationToken cancellationToken, out string closeReason)
    {
        if (log != null) log(StringTable.Get(-770959564));
        closeReason = null;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Each loop pass reads one frame: two header bytes, an optional extended length, an
            // optional mask and the payload; the token is checked only between frames, not during
            // a blocked read.
            var header = ReadExactly(2);
            // The low four bits of byte 0 are the opcode and its top bit the final flag; byte 1's
            // top bit marks masking and its low seven bits give the length.
            var opcode = header[0] & 15;
            var masked = (header[1] & 128) != 0;
            long length = header[1] & 127;
            // Length 126 means a 16-bit big-endian length follows, e.g. bytes 0x01 0x2C give 300;
            // 127 means a 64-bit big-endian length built one byte at a time.
            if (length == 126) { var extended = ReadExactly(2); length = extended[0] << 8 | extended[1]; }
            else if (length == 127) { var extended = ReadExactly(8); length = 0; for (int index = 0; index < 8; index++) length = length << 8 | extended[index]; }
            // Frames over 64 MiB (67108864 bytes) are rejected before allocating, which also keeps
            // the int cast below from overflowing.
            if (length > 67108864) throw new IOException(string.Format(StringTable.Get(-770959594), length));
            var mask = masked ? ReadExactly(4) : null;
            var payload = ReadExactly((int)length);
            // The four mask bytes repeat over the payload, so payload byte 5 is XORed with
            // mask[1].
            if (mask != null) for (int index = 0; index < payload.Length; index++) payload[index] ^= mask[index % 4];
            switch (opcode)
            {
                // Continuation, text and binary payloads all go to output; a non-final fragment
                // loops for the next frame, so output holds the whole message when true is
                // returned.
                case 0: case 1: case 2:
                    output.Write(payload, 0, payload.Length);
                    var isFinal = (header[0] & 128) != 0;
                    if (!isFinal) continue;
                    return true;
                case 8:
                    // The close code is the first two payload bytes big-endian, e.g. 0x03 0xE8
                    // gives 1000; a shorter payload yields 1005, and bytes after the code decode
                    // as a UTF-8 reason.
                    var code = payload.Length >= 2 ? payload[0] << 8 | payload[1] : 1005;
                    var reason = payload.Length > 2 ? Encoding.UTF8.GetString(payload, 2, payload.Length - 2) : string.Empty;
                    // This state is one of the two that Close accepts, so Close answers with a
                    // close frame before false reports the ended connection.
                    closeReason = string.Format(StringTable.Get(-770960316), code, reason); state = StringTable.Get(-770961156); Close(); return false;
                // A ping's payload is echoed back in a pong (opcode 10) and the loop reads the
                // next frame; a received pong is skipped.
                case 9: SendFrame(10, payload); break;
                case 10: continue;
                default: throw new IOException(string.Format(StringTable.Get(-770961176), opcode));
            }
        }
    }
    /// <summary>
    /// Loops because Stream.Read may return fewer bytes than asked; a zero return means the peer
    /// closed, and the state changes before the throw so IsConnected turns false.
    /// </summary>
    byte[] ReadExactly(int count)
    {
        var result = new byte[count]; int offset = 0;
        while (offset < count) { int read = stream.Read(result, offset, count - offset); if (read <= 0) { state = StringTable.Get(-770918896); throw new IOException(StringTable.Get(-770961207)); } offset += read; }
        return result;
    }
    void SendFrame(int opcode, byte[] payload)
    {
        if (log != null) log(string.Format(StringTable.Get(-770961258), opcode, payload.Length));
        var mask = new byte[4]; random.GetBytes(mask);
        // The header is 2 bytes below 126, 4 up to 65535 and 10 above, plus 4 mask bytes; a
        // 200-byte payload gives frame[1] = 254 (mask bit plus 126), frame[2] = 0, frame[3] = 200
        // and a 208-byte frame.
        var length = payload.Length; var headerLength = length < 126 ? 2 : length <= 65535 ? 4 : 10;
        var frame = new byte[headerLength + 4 + length];
        // The top bit marks every frame final, since this sender never fragments.
        frame[0] = (byte)(128 | opcode);
        if (length < 126) frame[1] = (byte)(128 | length);
        else if (length <= 65535) { frame[1] = 254; frame[2] = (byte)(length >> 8); frame[3] = (byte)length; }
        else { frame[1] = 255; for (int index = 0; index < 8; index++) frame[2 + index] = (byte)((long)length >> 8 * (7 - index)); }
        Array.Copy(mask, 0, frame, headerLength, 4);
        for (int index = 0; index < length; index++) frame[headerLength + 4 + index] = (byte)(payload[index] ^ mask[index % 4]);
        lock (writeLock) { stream.Write(frame, 0, frame.Length); stream.Flush(); }
    }
    /// <summary>
    /// Sends a close frame only from the connected state or the state Receive sets on a peer close,
    /// without waiting for a reply; errors are swallowed.
    /// </summary>
    public void Close()
    {
        if (log != null) log(StringTable.Get(-770961307) + state);
        try
        {
            if (stream == null || (state != StringTable.Get(-770919025) && state != StringTable.Get(-770961156))) return;
            // From connected the state moves to a closing value; after a peer close it becomes the
            // same value ReadExactly sets on end of stream.
            state = state == StringTable.Get(-770919025) ? StringTable.Get(-770961342) : StringTable.Get(-770918896);
            // Bytes 3 and 232 encode close code 3 × 256 + 232 = 1000.
            SendFrame(8, new byte[] { 3, 232 });
        }
        catch { }
    }
    /// <summary>
    /// Tears down at once without a close frame; the null checks let it run before Connect, and as
    /// the cancellation callback of Connect it makes blocked reads and writes fail.
    /// </summary>
    public void Abort()
    {
        if (log != null) log(StringTable.Get(-770961358));
        state = StringTable.Get(-770961390);
        try { stream?.Dispose(); } catch { }
        try { client?.Close(); } catch { }
    }
    /// <summary>
    /// The random generator is disposed after Abort, and the handshake and masking both need it, so
    /// this instance cannot connect again.
    /// </summary>
    public void Dispose()
    {
        if (log != null) log(StringTable.Get(-770961408));
        Abort();
        try { random.Dispose(); } catch { }
    }}
/// <summary>
/// Describes an event for one zone of a device; zoneNumber and duration are plain ints and stay 0
/// when the JSON omits them.
/// </summary>
internal sealed class ZoneEvent
{
    private string type;
    private string subType;
    private string deviceId;
    private string externalId;
    private string zoneId;
    private int zoneNumber;
    private string zoneName;
    private int duration;
    public ZoneEvent() { }
    [Newtonsoft.Json.JsonProperty("type")]
    public string Type { get { return type; } set { type = value; } }
    [Newtonsoft.Json.JsonProperty("subType")]
    public string SubType { get { return subType; } set { subType = value; } }
    [Newtonsoft.Json.JsonProperty("deviceId")]
    public string DeviceId { get { return deviceId; } set { deviceId = value; } }
    [Newtonsoft.Json.JsonProperty("externalId")]
    public string ExternalId { get { return externalId; } set { externalId = value; } }
    [Newtonsoft.Json.JsonProperty("zoneId")]
    public string ZoneId { get { return zoneId; } set { zoneId = value; } }
    [Newtonsoft.Json.JsonProperty("zoneNumber")]
    public int ZoneNumber { get { return zoneNumber; } set { zoneNumber = value; } }
    [Newtonsoft.Json.JsonProperty("zoneName")]
    public string ZoneName { get { return zoneName; } set { zoneName = value; } }
    [Newtonsoft.Json.JsonProperty("duration")]
    public int Duration { get { return duration; } set { duration = value; } }
}
internal sealed class DurationInfo
{
    private string id;
    private int duration;
    public DurationInfo() { }
    [Newtonsoft.Json.JsonProperty("id")]
    public string Id { get { return id; } set { id = value; } }
    [Newtonsoft.Json.JsonProperty("duration")]
    public int Duration { get { return duration; } set { duration = value; } }
}
/// <summary>
/// Holds the target device, an external id, a url and event types, each event type serialized as an
/// object with only an id.
/// </summary>
internal sealed class WebhookConfig
{
    private DeviceRef device;
    private string externalId;
    private string url;
    private List<DeviceRef> eventTypes;
    public WebhookConfig() { }
    [Newtonsoft.Json.JsonProperty("device")]
    public DeviceRef Device { get { return device; } set { device = value; } }
    [Newtonsoft.Json.JsonProperty("externalId")]
    public string ExternalId { get { return externalId; } set { externalId = value; } }
    [Newtonsoft.Json.JsonProperty("url")]
    public string Url { get { return url; } set { url = value; } }
    [Newtonsoft.Json.JsonProperty("eventTypes")]
    public List<DeviceRef> EventTypes { get { return eventTypes; } set { eventTypes = value; } }
}
internal sealed class ZoneState
{
    private string deviceId;
    private string zoneId;
    private int zoneNumber;
    private string status;
    public ZoneState() { }
    [Newtonsoft.Json.JsonProperty("deviceId")]
    public string DeviceId { get { return deviceId; } set { deviceId = value; } }
    [Newtonsoft.Json.JsonProperty("zoneId")]
    public string ZoneId { get { return zoneId; } set { zoneId = value; } }
    [Newtonsoft.Json.JsonProperty("zoneNumber")]
    public int ZoneNumber { get { return zoneNumber; } set { zoneNumber = value; } }
    [Newtonsoft.Json.JsonProperty("status")]
    public string Status { get { return status; } set { status = value; } }
}
internal sealed class DeviceLink
{
    private string id;
    private string url;
    private string externalId;
    public DeviceLink() { }
    [Newtonsoft.Json.JsonProperty("id")]
    public string Id { get { return id; } set { id = value; } }
    [Newtonsoft.Json.JsonProperty("url")]
    public string Url { get { return url; } set { url = value; } }
    [Newtonsoft.Json.JsonProperty("externalId")]
    public string ExternalId { get { return externalId; } set { externalId = value; } }
}
/// <summary>
/// The JSON keys on, paused and deleted differ from the property names IsOn, IsPaused and
/// IsDeleted; Zones holds the nested zone objects.
/// </summary>
internal sealed class DeviceInfo
{
    private string id;
    private string name;
    private string status;
    private bool isOn;
    private bool isPaused;
    private string serialNumber;
    private string macAddress;
    private string model;
    private bool isDeleted;
    private List<Zone> zones;
    public DeviceInfo() { }
    [Newtonsoft.Json.JsonProperty("id")]
    public string Id { get { return id; } set { id = value; } }
    [Newtonsoft.Json.JsonProperty("name")]
    public string Name { get { return name; } set { name = value; } }
    [Newtonsoft.Json.JsonProperty("status")]
    public string Status { get { return status; } set { status = value; } }
    [Newtonsoft.Json.JsonProperty("on")]
    public bool IsOn { get { return isOn; } set { isOn = value; } }
    [Newtonsoft.Json.JsonProperty("paused")]
    public bool IsPaused { get { return isPaused; } set { isPaused = value; } }
    [Newtonsoft.Json.JsonProperty("serialNumber")]
    public string SerialNumber { get { return serialNumber; } set { serialNumber = value; } }
    [Newtonsoft.Json.JsonProperty("macAddress")]
    public string MacAddress { get { return macAddress; } set { macAddress = value; } }
    [Newtonsoft.Json.JsonProperty("model")]
    public string Model { get { return model; } set { model = value; } }
    [Newtonsoft.Json.JsonProperty("deleted")]
    public bool IsDeleted { get { return isDeleted; } set { isDeleted = value; } }
    [Newtonsoft.Json.JsonProperty("zones")]
    public List<Zone> Zones { get { return zones; } set { zones = value; } }
}
internal sealed class Zone
{
    private string id;
    private int zoneNumber;
    private string name;
    private bool enabled;
    public Zone() { }
    [Newtonsoft.Json.JsonProperty("id")]
    public string Id { get { return id; } set { id = value; } }
    [Newtonsoft.Json.JsonProperty("zoneNumber")]
    public int ZoneNumber { get { return zoneNumber; } set { zoneNumber = value; } }
    [Newtonsoft.Json.JsonProperty("name")]
    public string Name { get { return name; } set { name = value; } }
    [Newtonsoft.Json.JsonProperty("enabled")]
    public bool Enabled { get { return enabled; } set { enabled = value; } }
}
namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Public callback delegates, one per event kind, each null until assigned, so whatever invokes
    /// them must check for null; Dispose does nothing here and is virtual so derived classes can
    /// release their own resources.
    /// </summary>
    public class SOLNOTECBaseActions : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onBegin;
        public Action onEnd;
        public Action<SOLNOTECBaseDevice> onAdd;
        public Action<SOLNOTECBaseDevice> onUpdate;
        public Action onInvalidIP;
        public Action onInvalidLogin;
        public Action<string> onError;
        public SOLNOTECBaseActions() { }
        public virtual void Dispose() { }
    }
}
