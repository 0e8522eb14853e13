using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Collections.Generic;
using Crestron.SimplSharp;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// WebSocket client that connects with retries, runs a dedicated receive
    /// loop for the lifetime of each connection and reports lifecycle events,
    /// messages and failures through callbacks.
    /// </summary>
    public partial class CPLLCWS : IDisposable
    {
        /// <summary>Invoked after the connection has been established.</summary>
        public Action onOpened;

        /// <summary>Invoked with a concise, user-presentable connection failure reason.</summary>
        public Action<string> onError;

        /// <summary>Invoked after the connection has closed.</summary>
        public Action onClosed;

        /// <summary>Invoked on the receive thread with each complete UTF-8 text message.</summary>
        public Action<string> onMessageReceived;

        /// <summary>Invoked with a description and the exception when an operation fails.</summary>
        public Action<string, Exception> onException;

        /// <summary>Invoked with lifecycle diagnostics.</summary>
        public Action<string> onConsole;

        /// <summary>
        /// Holds one connection lifecycle. Each Open creates a fresh instance, so a stale worker
        /// can compare it with _session by reference and leave a newer lifecycle untouched.
        /// </summary>
        private sealed class ConnectionState
        {
            public ITransport Transport;
            public readonly CancellationTokenSource Cancellation = new CancellationTokenSource();
            /// <summary>
            /// Set to 1 by Interlocked.Exchange. Whichever of Close, Dispose or the worker's
            /// finally gets there first decides whether onClosed runs, and it runs at most once.
            /// </summary>
            public int CloseFlag;
        }

        private bool _connected;
        private int _connectTimeout = 10;
        private int _sendTimeout = 10;
        private int _maxRetryDelay = 30;
        private bool useOwnClient = false;
        private string _url;

        private readonly object _sync = new object();
        /// <summary>
        /// This lock serialises sends, and Close also takes it so a close frame never interleaves
        /// with a write in progress.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        private readonly Dictionary<string, string> _requestHeaders =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Non-null from Open until the lifecycle ends or Close/Dispose detaches it. Open refuses
        /// to start while it is set.
        /// </summary>
        private ConnectionState _session;
        private Thread _receiveThread;
        private SOLNOTECTimer _reconnectTimer;
        private volatile bool _disposed;

        /// <summary>
        /// Indicates whether the current client has connected and the receive
        /// loop has been started. This is false while a connection attempt is
        /// still in progress.
        /// </summary>
        public bool Connected
        {
            get { return _connected; }
            set { _connected = value; }
        }

        /// <summary>
        /// The timeout, in seconds, that each connection attempt is allowed.
        /// Assigning zero or a negative value selects the ten-second default.
        /// </summary>
        public int ConnectTimeout
        {
            get { return _connectTimeout; }
            set { _connectTimeout = value; }
        }

        /// <summary>
        /// The timeout, in seconds, that each outgoing WebSocket write is allowed.
        /// Assigning zero or a negative value selects the ten-second default.
        /// </summary>
        public int SendTimeout
        {
            get { return _sendTimeout; }
            set { _sendTimeout = value; }
        }

        /// <summary>
        /// The maximum delay, in seconds, between reconnection attempts after a failed connection attempt.
        /// Assigning zero or a negative value selects the thirty-second default.
        /// </summary>
        public int MaxRetryDelay
        {
            get { return _maxRetryDelay; }
            set { _maxRetryDelay = value; }
        }

        /// <summary>
        /// Selects which of the two WebSocket transports is used for connections.
        /// </summary>
        public bool UseOwnClient
        {
            get { return useOwnClient; }
            set { useOwnClient = value; }
        }

        /// <summary>Set a custom HTTP header that will be sent in the handshake.</summary>
        /// <param name="name">Name of the HTTP header.</param>
        /// <param name="value">Value of the HTTP header (pass empty to remove).</param>
        public void SetRequestHeader(string name, string value)
        {
            onConsole?.Invoke($"Setting custom request header: {name}");

            if (string.IsNullOrEmpty(name))
                return;

            lock (_sync)
            {
                if (string.IsNullOrEmpty(value))
                    _requestHeaders.Remove(name);
                else
                    _requestHeaders[name] = value;
            }
        }

        /// <summary>Remove any custom HTTP headers.</summary>
        public void ClearRequestHeaders()
        {
            onConsole?.Invoke("Clearing custom request headers.");
            lock (_sync)
            {
                _requestHeaders.Clear();
            }
        }

        /// <summary>
        /// Records the destination for subsequent connection attempts. This
        /// method does not open or prepare any network resources.
        /// </summary>
        /// <param name="url">An absolute ws:// or wss:// URL.</param>
        /// <returns>True when the destination is syntactically acceptable.</returns>
        public bool Link(string url)
        {
            try
            {
                onConsole?.Invoke("Linked with URL: " + url);

                Uri parsed = new Uri(url);
                if (parsed.Scheme != "ws" && parsed.Scheme != "wss")
                    throw new ArgumentException("The URL must use the ws:// or wss:// scheme, not '" + parsed.Scheme + "'.");

                _url = url;
                return true;
            }
            catch (Exception ex)
            {
                NotifyException("Unable to configure WebSocket URL.", ex);
            }

            return false;
        }

        /// <summary>
        /// Starts the asynchronous connection and receive-loop lifecycle if the
        /// client is not already connecting, connected, or closing.
        /// </summary>
        public void Open()
        {
            if (_disposed)
            {
                onConsole?.Invoke("Open request ignored because this instance has been disposed.");
                return;
            }

            if (string.IsNullOrEmpty(_url))
            {
                NotifyException("Unable to start WebSocket connection.", new InvalidOperationException("Call Link with a valid ws:// or wss:// URL before Open."));
                return;
            }

            lock (_sync)
            {
                if (_session != null)
                {
                    onConsole?.Invoke("Open request ignored because a connection lifecycle is already active.");
                    return;
                }

                ConnectionState session = new ConnectionState();
                // The session is captured by the lambda, so the worker keeps its own session even
                // after Close clears or replaces _session.
                Thread thread = new Thread(() => ConnectAndRunLoop(session))
                {
                    IsBackground = true,
                    Name = "CPLLCWS client"
                };

                // Publish both references under the lock so Close/Dispose can
                // stop a connection even before the worker has created its client.
                _session = session;
                _receiveThread = thread;
                thread.Start();
            }
        }

        private void ConnectAndRunLoop(ConnectionState session)
        {
            int attempt = 0;
            ITransport client = null;
            bool opened = false;

            try
            {
                Uri destination = new Uri(_url);
                if (destination.Scheme == "wss" && !UseOwnClient)
                {
                    // This process-wide callback affects every HTTPS/WSS request in the AppDomain.
                    // It is set only for the framework client over wss.
                    ServicePointManager.ServerCertificateValidationCallback = AllowDeviceCertificate;
                }

                while (true)
                {
                    // Checked before each attempt, so a Close during the retry wait or the connect
                    // stops further attempts.
                    if (session.Cancellation.IsCancellationRequested)
                        return;

                    attempt++;
                    onConsole?.Invoke($"Connection attempt {attempt} to {_url} using own client: {UseOwnClient}.");
                    ITransport candidate = UseOwnClient ? new TcpWebSocket(onConsole) : new WebSocketClient(onConsole);
                    Dictionary<string, string> headers;

                    lock (_sync)
                    {
                        // The candidate is published before Connect so that Close can abort a
                        // handshake that is still in progress.
                        session.Transport = candidate;
                        // The headers are copied under the lock, so a later SetRequestHeader
                        // cannot change this attempt mid-handshake.
                        headers = new Dictionary<string, string>(_requestHeaders, StringComparer.OrdinalIgnoreCase);
                    }

                    try
                    {
                        candidate.Connect(destination, headers, ConnectTimeout > 0 ? ConnectTimeout : 10, session.Cancellation.Token);
                        break;
                    }
                    catch (Exception ex) when (IsExpectedConnectionFailure(ex) && !session.Cancellation.IsCancellationRequested)
                    {
                        DetachClient(session, candidate);

                        // Linear backoff with a cap: attempts 1, 2 and 3 wait 2, 4 and 6 seconds,
                        // and attempt 20 would wait 40 but is capped at 30 by default.
                        int retryDelay = Math.Min(attempt * 2, MaxRetryDelay > 0 ? MaxRetryDelay : 30);
                        string reason = DescribeFailure(ex);
                        onConsole?.Invoke($"Connection attempt {attempt} failed: {reason}. Retrying in {retryDelay} second(s).");
                        NotifyError(reason);

                        // WaitOne returns true when the token is cancelled, which cuts the wait
                        // short and ends the lifecycle.
                        if (session.Cancellation.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(retryDelay)))
                            return;
                    }
                }

                // Connect may have succeeded after Close had already cancelled, so in that case
                // the loop is not started.
                if (session.Cancellation.IsCancellationRequested)
                    return;

                opened = true;
                Connected = true;
                onConsole?.Invoke("WebSocket connected. Starting receive loop.");
                InvokeExceptionSafely(onOpened, "onOpened callback failed.");

                RunReceiveLoop(session);
                return;
            }
            catch (OperationCanceledException) when (session.Cancellation.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                if (!session.Cancellation.IsCancellationRequested)
                    NotifyException(opened ? "WebSocket receive loop failed." : "Unable to start WebSocket connection.", ex);
            }
            finally
            {
                // The finally block only clears the shared fields if they still point at this
                // session. Close may already have detached them, and Open may have started a new
                // session.
                lock (_sync)
                {
                    client = session.Transport;
                    session.Transport = null;
                    if (ReferenceEquals(_session, session))
                    {
                        _session = null;
                        _receiveThread = null;
                        Connected = false;
                    }
                }

                try { if (client != null) client.Dispose(); }
                catch { }
                try { session.Cancellation.Dispose(); } catch { }
                onConsole?.Invoke("WebSocket connection lifecycle ended.");

                // onClosed is raised only for lifecycles that reached open, so connect failures
                // report through onError and onException alone.
                if (opened)
                    RaiseClosed(session);
            }
        }

        /// <summary>
        /// Only these exception types count as connection failures that can be retried.
        /// </summary>
        private static bool IsExpectedConnectionFailure(Exception exception)
        {
            return exception is WebSocketException ||
                   exception is OperationCanceledException ||
                   exception is WebException ||
                   exception is IOException ||
                   exception is SocketException ||
                   exception is AuthenticationException ||
                   exception is AggregateException;
        }

        /// <summary>
        /// The messages of the whole inner-exception chain are joined, e.g. "A. Inner: B. Inner:
        /// C".
        /// </summary>
        private static string DescribeFailure(Exception exception)
        {
            StringBuilder reason = new StringBuilder(exception.Message);
            Exception inner = exception.InnerException;
            while (inner != null)
            {
                reason.Append(" Inner: " + inner.Message);
                inner = inner.InnerException;
            }

            return reason.ToString();
        }

        /// <summary>
        /// Sends one UTF-8 text message over the active connection. Concurrent
        /// senders are serialised. When no connection is active, a new one is
        /// started and the message is dropped.
        /// </summary>
        public void Send(string message)
        {
            ITransport client;
            ConnectionState session;
            lock (_sync)
            {
                session = _session;
                client = session == null ? null : session.Transport;
            }

            // A null message is sent as an empty payload.
            byte[] payload = Encoding.UTF8.GetBytes(message ?? string.Empty);
            onConsole?.Invoke($"WebSocket Send requested. Valid Host: {(client == null ? false : client.IsOpen())}, Message: {message}");
            if (client == null || !client.IsOpen())
            {
                onConsole?.Invoke("Received a request to send data but the client is not connected!");
                // When nothing is active, the message is dropped and a connection is started
                // instead. This does not happen while a lifecycle is still connecting, because the
                // session is non-null then.
                if (session == null && !_disposed && !string.IsNullOrEmpty(_url))
                    Open();
                return;
            }

            _sendLock.Wait();
            try
            {
                // The send uses the session token, so Close cancels a blocked send.
                client.Send(payload, SendTimeout > 0 ? SendTimeout : 10, session.Cancellation.Token);
            }
            catch (OperationCanceledException)
            {
                onConsole?.Invoke("Send request was cancelled before it could be queued for execution!");
            }
            catch (Exception ex) when (ex is ObjectDisposedException || ex is IOException || ex is WebSocketException)
            {
                onConsole?.Invoke("Error sending message over the WebSocket: " + ex.Message);
            }
            catch (Exception ex)
            {
                NotifyException("Error sending message.", ex);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        private void RunReceiveLoop(ConnectionState session)
        {
            ITransport client;
            lock (_sync)
            {
                client = session.Transport;
            }

            if (client == null)
                return;

            try
            {
                while (!session.Cancellation.IsCancellationRequested && client.IsOpen())
                {
                    using (MemoryStream message = new MemoryStream())
                    {
                        string lifecycleReason;
                        // A false result means the peer closed or the transport ended. The reason
                        // is logged and the loop exits normally, without calling onError.
                        if (!client.Receive(message, session.Cancellation.Token, out lifecycleReason))
                        {
                            onConsole?.Invoke("Receive loop ended: " + lifecycleReason);
                            client.Close();
                            return;
                        }

                        // GetBuffer avoids a copy, and only the first Length bytes are valid.
                        string text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                        try
                        {
                            if (onMessageReceived != null) onMessageReceived.Invoke(text);
                        }
                        catch (Exception callbackException)
                        {
                            NotifyException("onMessageReceived callback failed.", callbackException);
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (session.Cancellation.IsCancellationRequested)
            {
            }
            catch (ObjectDisposedException) when (session.Cancellation.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            when (
                ex is WebSocketException ||
                ex is IOException ||
                ex is ObjectDisposedException ||
                ex is SocketException
            )
            {
                // Cancellation is checked again because a close can race with the IO error.
                if (session.Cancellation.IsCancellationRequested)
                    return;

                string reason = DescribeFailure(ex);
                onConsole?.Invoke("Library operation failed: " + reason + ". State: " + client.GetState() + ". Attempting to establish new connection.");

                // A lost connection is closed and opened again a second later, as Close(reset: true) does.
                NotifyError("WebSocket connection lost: " + reason);
                Close(true);
            }
        }

        /// <summary>
        /// Closes the active connection, stops its receive thread and releases
        /// its client. It does not clear callback assignments.
        /// </summary>
        /// <param name="reset">True arms a timer that opens the connection again.</param>
        public void Close(bool reset = false)
        {
            onConsole?.Invoke($"Closing WebSocket connection (reset: {reset}).");

            try
            {
                ConnectionState session;
                Thread thread;
                lock (_sync)
                {
                    // Both fields are detached under the lock, so the worker's finally will not
                    // clear them again and a new Open can start right away.
                    session = _session;
                    thread = _receiveThread;
                    _session = null;
                    _receiveThread = null;
                }

                if (session != null)
                {
                    CloseAndShutdown(session, thread);
                    Connected = false;

                    // onClosed is raised outside the lock so a callback may
                    // close or reset the object; RaiseClosed raises it at most
                    // once per connection.
                    RaiseClosed(session);
                }

                if (reset && !_disposed)
                {
                    lock (_sync)
                    {
                        if (_reconnectTimer != null) _reconnectTimer.Dispose();
                        // One-shot timer with a value of 1 that calls Open again. Any earlier
                        // pending timer is disposed first so only one reconnect is pending.
                        _reconnectTimer = new SOLNOTECTimer(WebsocketTimerElapsed, 1, false, false);
                    }
                }
            }
            catch (Exception ex)
            {
                NotifyException("Error closing the WebSocket clients.", ex);
            }
        }

        private void CloseAndShutdown(ConnectionState session, Thread thread)
        {
            ITransport client;
            lock (_sync)
            {
                client = session.Transport;
            }

            // A graceful close is attempted only if the send lock is free within 2 seconds, so a
            // stuck send cannot block Close.
            if (client != null && client.IsOpen() && _sendLock.Wait(TimeSpan.FromSeconds(2)))
            {
                try { client.Close(); }
                finally { _sendLock.Release(); }
            }

            // Cancel and Abort come after the graceful close and unblock a pending Receive or
            // Connect.
            try { session.Cancellation.Cancel(); } catch { }
            try { if (client != null) client.Abort(); } catch { }

            // The join is skipped when called on the worker thread itself, for example from a
            // callback, to avoid deadlocking on self-join.
            if (thread != null &&
                !ReferenceEquals(thread, Thread.CurrentThread) &&
                !thread.Join(TimeSpan.FromSeconds(3)))
            {
                onConsole?.Invoke("Receive loop did not terminate within the allotted period.");
            }
        }

        /// <summary>
        /// The transport field is cleared only if it still holds this client, so a newer candidate
        /// is never cleared.
        /// </summary>
        private void DetachClient(ConnectionState session, ITransport client)
        {
            lock (_sync)
            {
                if (ReferenceEquals(session.Transport, client))
                    session.Transport = null;
            }

            try { client.Dispose(); }
            catch { }
        }

        private void RaiseClosed(ConnectionState session)
        {
            // Only the first caller for a given session passes this check.
            if (Interlocked.Exchange(ref session.CloseFlag, 1) != 0)
                return;

            InvokeExceptionSafely(onClosed, "onClosed callback failed.");
        }

        private void NotifyError(string reason)
        {
            try { if (onError != null) onError.Invoke(reason); }
            catch (Exception ex) { NotifyException("onError callback failed.", ex); }
        }

        private void InvokeExceptionSafely(Action callback, string message)
        {
            if (callback == null)
                return;

            try
            {
                callback.Invoke();
            }
            catch (Exception ex)
            {
                NotifyException(message, ex);
            }
        }

        /// <summary>Idempotently marks this object terminal and closes its threads and sockets.</summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;
            onConsole?.Invoke("Disposing WebSocket client object.");

            try
            {
                ConnectionState session;
                Thread thread;
                lock (_sync)
                {
                    if (_reconnectTimer != null) _reconnectTimer.Dispose();
                    _reconnectTimer = null;
                    session = _session;
                    thread = _receiveThread;
                    _session = null;
                    _receiveThread = null;
                }

                if (session != null)
                {
                    // Mark the connection closed so onClosed is not raised
                    // during disposal.
                    Interlocked.Exchange(ref session.CloseFlag, 1);
                    CloseAndShutdown(session, thread);
                }
                Connected = false;
            }
            catch (Exception ex)
            {
                NotifyException("Disposing WebSocket client object.", ex);
            }
        }

        private void NotifyException(string message, Exception exception)
        {
            // Unlike the other callbacks, exceptions from onException propagate to the caller.
            if (onException != null)
                onException(message, exception);
        }

        private void WebsocketTimerElapsed()
        {
            onConsole?.Invoke("Invoked by Websocket Reconnection Timer.");

            if (!_disposed)
            {
                Open();
            }
        }
    }
}
