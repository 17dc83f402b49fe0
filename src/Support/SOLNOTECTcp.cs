/*
 * TCP client link. Link resolves the host, connects within connectTimeout seconds and starts a
 * receive thread that hands each chunk read to onRx until the link closes. A host that is neither
 * an address nor a name that resolves goes to onInvalidAddress. autoReconnect is only stored:
 * nothing reconnects.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECTcp : IDisposable
    {
        public bool autoReconnect;
        public bool traceRx;
        /// <summary>
        /// Seconds Link waits for the connection.
        /// </summary>
        public int connectTimeout = 5;
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<byte[]> onRx;
        public Action<Exception> onInvalidAddress;

        private readonly object _lock = new object();
        private TcpClient _client;
        private NetworkStream _stream;

        /// <summary>
        /// True from a successful Link until UnLink or the receive thread sees the link close.
        /// </summary>
        public bool isConnected => _stream != null;

        /// <summary>
        /// Drops any current link first. The one caller passes wait true; Link always waits for the
        /// outcome and returns true once connected.
        /// </summary>
        public bool Link(string host, int port, bool wait)
        {
            UnLink();
            IPAddress[] addresses;
            try
            {
                if (string.IsNullOrWhiteSpace(host))
                    throw new ArgumentException("No host given");
                addresses = Dns.GetHostAddresses(host);
            }
            catch (Exception e)
            {
                onInvalidAddress?.Invoke(e);
                return false;
            }
            TcpClient client = new TcpClient();
            try
            {
                if (!client.ConnectAsync(addresses, port).Wait(TimeSpan.FromSeconds(connectTimeout)))
                {
                    onConsole?.Invoke($"No connection within {connectTimeout}s");
                    client.Dispose();
                    return false;
                }
            }
            catch (Exception e)
            {
                onException?.Invoke("Link", e.GetBaseException());
                client.Dispose();
                return false;
            }
            NetworkStream stream = client.GetStream();
            lock (_lock)
            {
                _client = client;
                _stream = stream;
            }
            onConsole?.Invoke("Linked");
            new Thread(() => receive(stream)) { IsBackground = true }.Start();
            return true;
        }

        /// <summary>
        /// Reads until the far end closes or the link is dropped; errors after UnLink are not
        /// reported.
        /// </summary>
        private void receive(NetworkStream stream)
        {
            byte[] buffer = new byte[4096];
            try
            {
                int n;
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    byte[] chunk = new byte[n];
                    Array.Copy(buffer, chunk, n);
                    if (traceRx)
                        onConsole?.Invoke("Rx " + BitConverter.ToString(chunk));
                    onRx?.Invoke(chunk);
                }
                if (_stream == stream)
                    onConsole?.Invoke("Closed by the far end");
            }
            catch (Exception e)
            {
                if (_stream == stream)
                    onException?.Invoke("Receive", e);
            }
            lock (_lock)
            {
                if (_stream == stream)
                    _stream = null;
            }
        }

        public bool TxSend(byte[] data)
        {
            NetworkStream stream = _stream;
            if (stream == null)
                return false;
            try
            {
                stream.Write(data, 0, data.Length);
                return true;
            }
            catch (Exception e)
            {
                onException?.Invoke("TxSend", e);
                return false;
            }
        }

        public void UnLink()
        {
            TcpClient client;
            lock (_lock)
            {
                client = _client;
                _client = null;
                _stream = null;
            }
            if (client == null)
                return;
            onConsole?.Invoke("UnLink");
            client.Close();
        }

        public void Dispose()
        {
            UnLink();
        }
    }
}
