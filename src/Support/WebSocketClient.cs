/*
 * Outgoing WebSocket client over System.Net.WebSockets.ClientWebSocket, implementing IWebSocketClient.
 * On top of it, the form SOLNOTECSocketIO uses: Link keeps the address, SetRequestHeader adds
 * headers, Open connects on a background thread (onOpened, or onError with the reason, a malformed
 * address included) and then hands every whole text message to onMessageReceived until the link
 * closes (onClosed). Send writes one text message; Dispose closes and raises nothing further.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Support
{
    internal class WebSocketClient : IWebSocketClient
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onOpened;
        public Action<string> onMessageReceived;
        public Action onClosed;
        public Action<string> onError;

        /// <summary>
        /// Seconds Open allows for the connection and upgrade.
        /// </summary>
        private const int OPEN_TIMEOUT = 10;

        private readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private readonly object sendLock = new object();
        private ClientWebSocket socket;
        private string address;
        private volatile bool disposed;

        public void Link(string url)
        {
            this.address = url;
        }

        public void SetRequestHeader(string name, string value)
        {
            this.headers[name] = value;
        }

        public void Open()
        {
            onConsole?.Invoke("WebSocketClient.Open() " + this.address);
            new Thread(this.run) { IsBackground = true }.Start();
        }

        public void Send(string text)
        {
            var data = Encoding.UTF8.GetBytes(text);
            this.Send(data, data.Length, this.cancel.Token);
        }

        /// <summary>
        /// Connects, then receives until the link closes. Nothing is raised once disposed.
        /// </summary>
        private void run()
        {
            try
            {
                this.Connect(new Uri(this.address), this.headers, null, OPEN_TIMEOUT, this.cancel.Token);
            }
            catch (Exception e)
            {
                if (!this.disposed) onError?.Invoke(e.GetBaseException().Message);
                return;
            }
            if (!this.disposed) onOpened?.Invoke();

            var buffer = new MemoryStream();
            string message;
            try
            {
                while (!this.disposed && this.Receive(buffer, this.cancel.Token, out message))
                    onMessageReceived?.Invoke(message);
            }
            catch (Exception e)
            {
                onConsole?.Invoke("WebSocketClient receive ended: " + e.Message);
            }
            if (!this.disposed) onClosed?.Invoke();
        }

        /// <summary>
        /// timeout is in seconds; an empty subProtocol offers none.
        /// </summary>
        public void Connect(Uri address, Dictionary<string, string> headers, string subProtocol, int timeout, CancellationToken token)
        {
            this.socket = new ClientWebSocket();
            foreach (var header in headers) this.socket.Options.SetRequestHeader(header.Key, header.Value);
            if (!string.IsNullOrEmpty(subProtocol)) this.socket.Options.AddSubProtocol(subProtocol);
            using (var limit = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                limit.CancelAfter(TimeSpan.FromSeconds(timeout));
                this.socket.ConnectAsync(address, limit.Token).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Sends count bytes as one whole text message.
        /// </summary>
        public void Send(byte[] data, int count, CancellationToken token)
        {
            this.write(data, count, true, token);
        }

        /// <summary>
        /// Sends count bytes as a part of a text message that later parts continue.
        /// </summary>
        public void SendChunk(byte[] data, int count, CancellationToken token)
        {
            this.write(data, count, false, token);
        }

        private void write(byte[] data, int count, bool last, CancellationToken token)
        {
            lock (this.sendLock)
            {
                this.socket.SendAsync(new ArraySegment<byte>(data, 0, count), WebSocketMessageType.Text, last, token).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Receives one whole message into buffer (emptied first) and gives it as UTF-8 text; false
        /// when the peer closed.
        /// </summary>
        public bool Receive(MemoryStream buffer, CancellationToken token, out string message)
        {
            message = null;
            buffer.SetLength(0);
            var chunk = new byte[8192];
            WebSocketReceiveResult result;
            do
            {
                result = this.socket.ReceiveAsync(new ArraySegment<byte>(chunk), token).GetAwaiter().GetResult();
                if (result.MessageType == WebSocketMessageType.Close) return false;
                buffer.Write(chunk, 0, result.Count);
            }
            while (!result.EndOfMessage);
            message = Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length);
            return true;
        }

        /// <summary>
        /// Sends a close frame with code, without waiting for the reply.
        /// </summary>
        public void Close(int code)
        {
            var state = this.socket?.State;
            if (state != WebSocketState.Open && state != WebSocketState.CloseReceived) return;
            lock (this.sendLock)
            {
                this.socket.CloseOutputAsync((WebSocketCloseStatus)code, string.Empty, CancellationToken.None).Wait(TimeSpan.FromSeconds(1));
            }
        }

        /// <summary>
        /// Drops the connection at once, ending a pending receive.
        /// </summary>
        public void Disconnect()
        {
            this.cancel.Cancel();
            this.socket?.Abort();
        }

        public void Dispose()
        {
            if (this.disposed) return;
            this.disposed = true;
            onConsole?.Invoke("WebSocketClient.Dispose() " + this.address);
            try
            {
                this.Close((int)WebSocketCloseStatus.NormalClosure);
            }
            catch (Exception e)
            {
                onException?.Invoke("WebSocketClient.Dispose", e);
            }
            this.Disconnect();
            this.socket?.Dispose();
        }
    }
}
