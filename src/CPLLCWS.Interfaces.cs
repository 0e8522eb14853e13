/*
 * Declares the contract a WebSocket transport meets: connect with headers and a timeout, send a
 * whole byte message, receive one message into a stream, and report state, reset, close or abort.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;

internal interface IConnectionStatus
{
    bool IsOpen();
    object GetState();
    void Reset();
}

internal interface ICloseable
{
    void Close();
}

internal interface ITransport : IDisposable, IConnectionStatus, ICloseable
{
    void Connect(
        Uri url,
        Dictionary<string, string> requestHeaders,
        int connectTimeout,
        CancellationToken cancellationToken);

    void Send(byte[] message, int sendTimeout, CancellationToken cancellationToken);

    /// <summary>
    /// The out parameter carries a reason string alongside the boolean result.
    /// </summary>
    bool Receive(
        MemoryStream message,
        CancellationToken cancellationToken,
        out string lifecycleReason);

    void Abort();
}
