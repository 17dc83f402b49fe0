/*
 * Outgoing WebSocket client contract: connect with headers, subprotocol and timeout; send whole or
 * chunked data; receive into a buffer; close or disconnect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

internal interface IWebSocketClient : IDisposable
{
    void Connect(Uri address, Dictionary<string, string> headers, string subProtocol, int timeout, CancellationToken token);
    void Send(byte[] data, int count, CancellationToken token);
    void SendChunk(byte[] data, int count, CancellationToken token);
    bool Receive(MemoryStream buffer, CancellationToken token, out string message);
    void Close(int code);
    void Disconnect();
}
