/*
 * Runs the server side of WebSocket connections over a transport it does not own. The host reports
 * accepted, received and closed, and the server writes back through each connection's send
 * delegate. Bytes gather in a per-connection inbox until the HTTP upgrade completes. After that
 * the same inbox is cut into frames, and their payloads are reassembled into messages for
 * onMessage or onBytes. Connections sit in an id-keyed dictionary under _clientsLock, and each has
 * its own read and write locks. An optional timer pings quiet clients and drops silent ones, and
 * all teardown passes through shutdown so onClosed fires at most once.
 */
using Crestron.SimplSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class CPLLCWSServer : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        /// <summary>
        /// Called once per upgrade request with the connection id, the request target and
        /// case-insensitive headers. Returning 101 accepts the upgrade, any other number becomes
        /// the HTTP status of the refusal, and a throw is answered with 500.
        /// </summary>
        public Func<string, string, Dictionary<string, string>, int> onUpgrade;
        /// <summary>
        /// Raised after the 101 reply is written, with the id, the request target and the chosen
        /// subprotocol, which is empty when none matched.
        /// </summary>
        public Action<string, string, string> onOpened;
        public Action<string, string> onMessage;
        public Action<string, byte[]> onBytes;
        /// <summary>
        /// Raised at most once per connection, and only for a connection that finished its upgrade.
        /// </summary>
        public Action<string, string> onClosed;

        private const int OPCODE_CONTINUATION = 0x0;
        private const int OPCODE_TEXT = 0x1;
        private const int OPCODE_BINARY = 0x2;
        private const int OPCODE_CLOSE = 0x8;
        private const int OPCODE_PING = 0x9;
        private const int OPCODE_PONG = 0xA;
        private const int CLOSE_NORMAL = 1000;
        private const int CLOSE_NO_STATUS_RECEIVED = 1005;
        /// <summary>
        /// Cap on buffered bytes while no blank line ending the request headers has been seen.
        /// </summary>
        private const int MAX_HEADER_BYTES = 16384;
        private const string BAD_REQUEST = "Bad Request";
        private const string HDR_KEY = "Sec-WebSocket-Key";
        /// <summary>
        /// Fixed GUID the WebSocket handshake appends to the client's key before hashing.
        /// </summary>
        private const string WS_MAGIC = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        private static readonly byte[] CRLF_CRLF = { 13, 10, 13, 10 };

        /// <summary>
        /// Zero or less turns off pinging and silence drops; the value is read again on every timer
        /// tick.
        /// </summary>
        private int _SilentSeconds = 0;
        /// <summary>
        /// Subprotocols this server will agree to, matched case-insensitively against the client's
        /// offer.
        /// </summary>
        public List<string> SubProtocols { get; } = new List<string>();
        public int SilentSeconds { get => _SilentSeconds; set => _SilentSeconds = value; }
        /// <summary>
        /// Upper bound in bytes for a single frame's payload and, separately, for a reassembled
        /// message; the default is 1 MiB.
        /// </summary>
        public int MaxMessage { get; set; } = 1024 * 1024;
        /// <summary>
        /// Returns a new list of ids whose upgrade has completed, so callers can iterate it without
        /// holding the lock.
        /// </summary>
        public List<string> connections
        {
            get
            {
                List<string> ids = new List<string>();
                lock (_clientsLock)
                {
                    foreach (Connection client in _clients.Values)
                        if (client.IsOpen)
                            ids.Add(client.Id);
                }
                return ids;
            }
        }

        /// <summary>
        /// Created on the first accepted connection when SilentSeconds is positive, and released
        /// only by Dispose.
        /// </summary>
        private SOLNOTECTimer _maintenance;
        /// <summary>
        /// Once set, accepted ignores new connections.
        /// </summary>
        private volatile bool _disposed = false;
        private readonly object _clientsLock = new object();
        private readonly Dictionary<string, Connection> _clients = new Dictionary<string, Connection>();

        public CPLLCWSServer()
        {
        }

        #region Control API
        /// <summary>
        /// Registers a transport connection before any bytes arrive. A second accept with the same
        /// id replaces the entry and then shuts the old connection down outside the lock. That
        /// raises onClosed for the old connection if it was open, but does not call its drop
        /// delegate; the close that the old transport reports later is then ignored.
        /// Connections without an id or send delegate, and any arriving after Dispose,
        /// are ignored.
        /// </summary>
        public void accepted(string id, Func<byte[], bool> send, Action drop)
        {
            onConsole?.Invoke("CPLLCWSServer.accepted() - " + id);
            if (_disposed || String.IsNullOrEmpty(id) || send == null)
                return;

            Connection stale;
            Connection incoming = new Connection { Id = id, Transmit = send, OnDrop = drop };
            lock (_clientsLock)
            {
                _clients.TryGetValue(id, out stale);
                if (stale != null)
                    incoming.staleCloses = stale.staleCloses + 1;
                _clients[id] = incoming;
                // The second timer argument is Math.Max(5, SilentSeconds / 3): 60 gives 20, and 9
                // gives 5.
                if (_maintenance == null && SilentSeconds > 0)
                    _maintenance = new SOLNOTECTimer(this.maintenanceTimer, Math.Max(5, SilentSeconds / 3), true, false);
            }

            if (stale != null)
                shutdown(stale, "replaced by reconnect");
        }

        /// <summary>
        /// Entry point for inbound transport bytes. Under the connection's read lock the bytes are
        /// appended, the handshake is attempted while the connection is not yet open, and then
        /// every whole frame in the inbox is processed. A partial frame stays buffered for the next
        /// call.
        /// </summary>
        public void received(string id, byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
                return;

            Connection client = find(id);
            if (client == null || client.IsClosed)
                return;

            try
            {
                lock (client.readLock)
                {
                    // Any bytes count as activity, pongs included, so the liveness check sees
                    // answered pings.
                    Interlocked.Exchange(ref client.LastActivityTicks, DateTime.UtcNow.Ticks);
                    // Appending at the end keeps any unconsumed partial frame ahead of the new
                    // bytes.
                    client.inbox.Seek(0, SeekOrigin.End);
                    client.inbox.Write(bytes, 0, bytes.Length);

                    if (!client.IsOpen && !tryHandshake(client))
                        return;

                    // processFrame returns false when the inbox lacks a whole frame or the
                    // connection was failed, which ends the loop.
                    while (client.IsOpen && !client.IsClosed && processFrame(client))
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke("CPLLCWSServer.received() - Transport pump failed for " + id, ex);
                // Any exception not caught lower down tears the connection down and calls its drop
                // delegate.
                fail(client, "transport error - " + ex.Message);
            }
        }

        /// <summary>
        /// Called by the transport after its side is gone. It removes the entry and raises onClosed
        /// if the connection was open, without calling the drop delegate.
        /// </summary>
        public void closed(string id, string why = "connection closed")
        {
            onConsole?.Invoke("CPLLCWSServer.closed() - Transport reported a closed connection - " + id + " - " + why);
            Connection client;
            lock (_clientsLock)
            {
                if (!_clients.TryGetValue(id, out client))
                    return;
                // A report from a transport that a reconnect replaced leaves the new entry alone.
                if (client.staleCloses > 0)
                {
                    client.staleCloses--;
                    return;
                }
                _clients.Remove(id);
            }

            shutdown(client, why);
        }
        #endregion

        #region Application sends
        /// <summary>
        /// Returns false for unknown, not yet upgraded or closed ids, and null text is sent as an
        /// empty text frame. The result is the transport delegate's verdict, and a false result
        /// does not close the connection.
        /// </summary>
        public bool Send(string id, string text)
        {
            onConsole?.Invoke("CPLLCWSServer.Send() - id (" + id + ") - Sending text message - " + text);
            Connection client = find(id);
            if (client == null || !client.IsOpen || client.IsClosed)
                return false;

            byte[] payload = Encoding.UTF8.GetBytes(text ?? String.Empty);
            return send(client, OPCODE_TEXT, payload);
        }

        /// <summary>
        /// Same rules as Send, but the data goes out as one binary frame; null data is sent empty.
        /// </summary>
        public bool SendBytes(string id, byte[] data)
        {
            onConsole?.Invoke(String.Format("CPLLCWSServer.SendBytes() - id ({0}) - length ({1})", id, data == null ? 0 : data.Length));
            Connection client = find(id);
            if (client == null || !client.IsOpen || client.IsClosed)
                return false;

            return send(client, OPCODE_BINARY, data ?? new byte[0]);
        }

        /// <summary>
        /// When the connection is open, sends close code 1000 as two big-endian bytes (0x03, 0xE8).
        /// It then tears down at once without waiting for the client's close reply.
        /// </summary>
        public void Close(string id)
        {
            onConsole?.Invoke("CPLLCWSServer.Close() - id - Closing connection - " + id);
            Connection client = find(id);
            if (client == null)
                return;

            if (client.IsOpen && !client.IsClosed)
                send(client, OPCODE_CLOSE, new byte[] { (byte)(CLOSE_NORMAL >> 8), (byte)(CLOSE_NORMAL & 0xFF) });

            fail(client, "closed by application");
        }
        #endregion

        #region Handshake and frame engine
        /// <summary>
        /// Tries to complete the HTTP upgrade from the buffered bytes and returns true only when
        /// the connection is now open. A false result means either more header bytes are needed or
        /// the request was rejected and the connection failed.
        /// </summary>
        private bool tryHandshake(Connection client)
        {
            byte[] whole = client.inbox.ToArray();
            int terminator = index(whole, CRLF_CRLF);
            if (terminator < 0)
            {
                if (whole.Length > MAX_HEADER_BYTES)
                    reject(client, 400, BAD_REQUEST, "Upgrade request headers exceeded the accepted size.");
                return false;
            }

            // The header block is decoded as ASCII up to the blank line; lines[0] is the request
            // line, e.g. GET /path HTTP/1.1.
            string[] lines = Encoding.ASCII.GetString(whole, 0, terminator).Split(new string[] { "\r\n" }, StringSplitOptions.None);
            string[] requestLine = lines[0].Split(' ');

            onConsole?.Invoke("CPLLCWSServer.tryHandshake() - HTTP GET request (" + client.Id + ") - " + lines[0] + "\x1B[m");

            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon <= 0)
                    continue;
                string name = lines[i].Substring(0, colon).Trim();
                string value = lines[i].Substring(colon + 1).Trim();
                // Repeated header names are joined with commas, so two Sec-WebSocket-Protocol
                // lines merge into one list.
                headers[name] = headers.ContainsKey(name) ? headers[name] + "," + value : value;
            }

            string key;
            headers.TryGetValue(HDR_KEY, out key);
            string conn;
            headers.TryGetValue("Connection", out conn);
            // The Connection check is a substring test, so a value such as keep-alive, Upgrade
            // passes.
            if (requestLine.Length < 3 || requestLine[0] != "GET" || String.IsNullOrEmpty(key) || conn == null || conn.IndexOf("Upgrade", StringComparison.OrdinalIgnoreCase) < 0)
            {
                reject(client, 400, BAD_REQUEST, "The request was not a valid websocket upgrade.");
                return false;
            }

            // The path is the request target, which is the second token of the request line.
            client.Path = requestLine[1];

            int decision = 101;
            if (onUpgrade != null)
            {
                try { decision = onUpgrade(client.Id, client.Path, headers); }
                catch (Exception ex) { onException?.Invoke("CPLLCWSServer.tryHandshake() - onUpgrade handler threw", ex); decision = 500; }
            }
            if (decision != 101)
            {
                reject(client, decision, reason(decision), String.Format("Upgrade refused by application with HTTP status ({0}).", decision));
                return false;
            }

            // Walks the client's offer in the client's own order and takes the first entry present
            // in SubProtocols. With no match, the reply omits the subprotocol header.
            String selected = "";
            String clientList;
            if (headers.TryGetValue("Sec-WebSocket-Protocol", out clientList))
                foreach (string candidate in clientList.Split(','))
                {
                    string wanted = candidate.Trim();
                    if (SubProtocols.Exists(delegate(string p) { return p.Equals(wanted, StringComparison.OrdinalIgnoreCase); }))
                    {
                        selected = wanted;
                        break;
                    }
                }

            // The accept value is the base64 of CPLLCSHA1.compute over the client key followed by
            // WS_MAGIC.
            string accept = Convert.ToBase64String(CPLLCSHA1.compute(Encoding.ASCII.GetBytes(key + WS_MAGIC)));
            StringBuilder reply = new StringBuilder("HTTP/1.1 101 Switching Protocols\r\n");
            reply.Append("Upgrade: websocket\r\n");
            reply.Append("Connection: Upgrade\r\n");
            reply.Append("Sec-WebSocket-Accept: " + accept + "\r\n");
            if (selected != string.Empty) reply.Append("Sec-WebSocket-Protocol: " + selected + "\r\n");
            reply.Append("\r\n");

            if (!send(client, Encoding.ASCII.GetBytes(reply.ToString())))
            {
                fail(client, "unable to write handshake response");
                return false;
            }

            // Bytes after the blank line may already be the first frames, so they become the new
            // inbox and the frame loop in received handles them at once. For example, 200 buffered
            // bytes with the terminator at 150 leave 46 bytes.
            int leftover = whole.Length - (terminator + 4);
            client.inbox = new MemoryStream();
            if (leftover > 0)
                client.inbox.Write(whole, terminator + 4, leftover);

            // Shares this lock with shutdown. If the connection was shut down during the handshake
            // it must not be marked open, or onOpened would fire with no onClosed to follow.
            lock (client)
            {
                if (client.IsClosed)
                    return false;
                client.IsOpen = true;
            }
            onConsole?.Invoke("CPLLCWSServer.tryHandshake() - Connection negotiated (" + client.Id + ") path (" + client.Path + ") subprotocol (" + selected + ")");
            try { onOpened?.Invoke(client.Id, client.Path, selected); }
            catch (Exception ex) { onException?.Invoke("CPLLCWSServer.tryHandshake() - onOpened handler threw", ex); }
            return true;
        }

        /// <summary>
        /// Writes a minimal HTTP error reply with no body and then fails the connection; a 401 also
        /// advertises Bearer authentication.
        /// </summary>
        private void reject(Connection client, int status, string text, string log)
        {
            onConsole?.Invoke(String.Format("CPLLCWSServer.reject() - HTTP status code ({1}) - ({0}) - {2}", client.Id, status, log));
            StringBuilder sb = new StringBuilder();
            sb.Append(String.Format("HTTP/1.1 {0} {1}\r\n", status, text));
            if (status == 401)
                sb.Append("WWW-Authenticate: Bearer\r\n");
            sb.Append("Connection: close\r\n");
            sb.Append("Content-Length: 0\r\n");
            sb.Append("\r\n");
            send(client, Encoding.ASCII.GetBytes(sb.ToString()));
            fail(client, log);
        }

        /// <summary>
        /// Maps refusal statuses to reason phrases; any unlisted code, such as 429, is sent with
        /// Internal Server Error as its text.
        /// </summary>
        private static string reason(int status)
        {
            switch (status)
            {
                case 400: return BAD_REQUEST;
                case 401: return "Unauthorized";
                case 403: return "Forbidden";
                case 404: return "Not Found";
                default: return "Internal Server Error";
            }
        }

        /// <summary>
        /// Naive byte search that returns the first offset of pattern, or -1 when the pattern is
        /// absent or the buffer is shorter than it.
        /// </summary>
        private static int index(byte[] buffer, byte[] pattern)
        {
            for (int i = 0; i <= buffer.Length - pattern.Length; i++)
            {
                bool match = true;
                for (int j = 0; j < pattern.Length && match; j++)
                    match = buffer[i + j] == pattern[j];
                if (match)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Decodes one frame from the front of the inbox. It returns false when bytes are missing
        /// or the connection was failed, and true when a frame was consumed and another may follow.
        /// Data frames append to the message in progress. Control frames are answered in place and
        /// return before reassembly, so they may arrive between fragments.
        /// </summary>
        private bool processFrame(Connection client)
        {
            // GetBuffer exposes the backing array, which can be longer than the data, so the
            // length is taken from the stream.
            byte[] buffer = client.inbox.GetBuffer();
            int available = (int)client.inbox.Length;
            if (available < 2)
                return false;

            bool fin = (buffer[0] & 0x80) != 0;
            int opcode = buffer[0] & 0x0F;
            bool masked = (buffer[1] & 0x80) != 0;
            long length = buffer[1] & 0x7F;
            int position = 2;

            // A value of 126 means a 16-bit big-endian length follows: bytes 0x01 0x2C give 300,
            // and the payload starts at 4, or at 8 when masked.
            if (length == 126)
            {
                if (available < 4)
                    return false;
                length = (buffer[2] << 8) | buffer[3];
                position = 4;
            }
            else if (length == 127)
            {
                if (available < 10)
                    return false;
                // Eight big-endian bytes build the 64-bit length; a set top bit yields a negative
                // value, which the range check below catches.
                length = 0;
                for (int i = 0; i < 8; i++)
                    length = (length << 8) | buffer[2 + i];
                position = 10;
            }

            // Checked before waiting for the payload, so an oversized frame is refused without
            // being buffered.
            if (length < 0 || length > MaxMessage)
            {
                fail(client, String.Format("frame length ({0}) exceeded the configured maximum", length));
                return false;
            }

            int maskOffset = position;
            if (masked)
                position += 4;

            // The whole frame is not yet buffered; the header is decoded again on the next call.
            if (available < position + length)
                return false;

            byte[] payload = new byte[length];
            System.Buffer.BlockCopy(buffer, position, payload, 0, (int)length);
            // Client frames carry a 4-byte key that is XORed over the payload in turn: byte i uses
            // key byte i % 4.
            if (masked)
                for (int i = 0; i < payload.Length; i++)
                    payload[i] ^= buffer[maskOffset + (i % 4)];

            int nextFrame = position + (int)length;
            // Leftover bytes, the start of the next frame, move to a fresh inbox.
            MemoryStream others = new MemoryStream();
            if (available > nextFrame)
                others.Write(buffer, nextFrame, available - nextFrame);
            client.inbox = others;

            switch (opcode)
            {
                // A new text or binary frame starts a new message and drops any unfinished one;
                // its opcode is kept for continuations.
                case OPCODE_TEXT:
                case OPCODE_BINARY:
                    client.Opcode = opcode;
                    client.payload = new MemoryStream();
                    break;

                // Continuation data joins the current message under the opcode saved from its
                // first frame.
                case OPCODE_CONTINUATION:
                    break;

                case OPCODE_CLOSE:
                    // The status is the first two payload bytes read big-endian, or 1005 when
                    // absent; those same two bytes are echoed before failing.
                    int code = payload.Length >= 2 ? (payload[0] << 8) | payload[1] : CLOSE_NO_STATUS_RECEIVED;
                    send(client, OPCODE_CLOSE, payload.Length >= 2 ? new byte[] { payload[0], payload[1] } : new byte[0]);
                    fail(client, String.Format("remote client close received with status code ({0})", code));
                    return false;

                case OPCODE_PING:
                    // The pong echoes the ping payload unchanged.
                    send(client, OPCODE_PONG, payload);
                    return true;

                case OPCODE_PONG:
                    return true;

                default:
                    fail(client, String.Format("unsupported frame opcode ({0:X})", opcode));
                    return false;
            }

            // The total is checked before appending. With the 1 MiB limit and 1,000,000 bytes
            // already held, a further 60,000-byte fragment is refused.
            if (client.payload.Length + payload.Length > MaxMessage)
            {
                fail(client, "reassembled message exceeded the configured maximum");
                return false;
            }
            client.payload.Write(payload, 0, payload.Length);
            if (fin)
                complete(client);

            return true;
        }

        /// <summary>
        /// Resets the buffer so the next message starts empty, then hands the finished message to
        /// onBytes if binary, or to onMessage as UTF-8 text otherwise. Handler exceptions are
        /// logged and do not fail the connection.
        /// </summary>
        private void complete(Connection client)
        {
            byte[] message = client.payload.ToArray();
            int opcode = client.Opcode;
            client.payload = new MemoryStream();
            try
            {
                if (opcode == OPCODE_BINARY)
                    onBytes?.Invoke(client.Id, message);
                else
                {
                    string text = Encoding.UTF8.GetString(message);
                    onConsole?.Invoke("CPLLCWSServer.complete() - received text frame - id (" + client.Id + ") text (" + text);
                    onMessage?.Invoke(client.Id, text);
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke("CPLLCWSServer.complete()", ex);
            }
        }
        #endregion

        #region Transport primitives
        /// <summary>
        /// Builds one unmasked final frame, with the FIN bit 0x80 plus the opcode. Lengths under
        /// 126 fit the second byte, lengths up to 65535 use 126 and two bytes, and larger ones use
        /// 127 and eight bytes. For example, 70000 bytes gives a 10-byte header.
        /// </summary>
        private bool send(Connection client, int opcode, byte[] payload)
        {
            int length = payload.Length;
            int headerBytes = length < 126 ? 2 : (length <= 0xFFFF ? 4 : 10);
            byte[] frame = new byte[headerBytes + length];
            frame[0] = (byte)(0x80 | opcode);
            if (length < 126)
            {
                frame[1] = (byte)length;
            }
            else if (length <= 0xFFFF)
            {
                frame[1] = 126;
                frame[2] = (byte)(length >> 8);
                frame[3] = (byte)length;
            }
            else
            {
                frame[1] = 127;
                for (int i = 0; i < 8; i++)
                    frame[2 + i] = (byte)((long)length >> (8 * (7 - i)));
            }
            System.Buffer.BlockCopy(payload, 0, frame, headerBytes, length);
            return send(client, frame);
        }

        /// <summary>
        /// Every write, framed or raw handshake text, goes through the write lock so concurrent
        /// senders never interleave bytes. It returns the transport's result and turns a throw into
        /// false, and it does not close anything itself.
        /// </summary>
        private bool send(Connection client, byte[] data)
        {
            lock (client.writeLock)
            {
                try
                {
                    if (client.Transmit(data))
                        return true;

                    onConsole?.Invoke("CPLLCWSServer.send() - Send delegate returned false - Closing the client connection (" + client.Id + ")");
                    return false;
                }
                catch (Exception ex)
                {
                    onConsole?.Invoke("CPLLCWSServer.send() - Send delegate threw - Closing the client connection (" + client.Id + ") - " + ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Lookup only; the returned connection may be closed concurrently, so callers recheck its
        /// flags.
        /// </summary>
        private Connection find(string id)
        {
            if (id == null)
                return null;
            Connection client;
            lock (_clientsLock)
                _clients.TryGetValue(id, out client);
            return client;
        }

        /// <summary>
        /// Full teardown. It removes the dictionary entry only if the entry still points to this
        /// object, since a reconnect may have reused the id. It then shuts down and asks the
        /// transport to drop.
        /// </summary>
        private void fail(Connection client, string why)
        {
            onConsole?.Invoke("CPLLCWSServer.fail() - Failing client (" + client.Id + ") - " + why);
            lock (_clientsLock)
            {
                Connection owned;
                if (_clients.TryGetValue(client.Id, out owned) && owned == client)
                    _clients.Remove(client.Id);
            }
            shutdown(client, why);
            try { client.OnDrop?.Invoke(); } catch { }
        }

        /// <summary>
        /// Marks the connection closed and raises onClosed only for a connection that had opened.
        /// closeSignaled makes that happen once even when several threads race here.
        /// </summary>
        private void shutdown(Connection client, string why)
        {
            onConsole?.Invoke("CPLLCWSServer.shutdown() - Shutdown client (" + client.Id + ") because - " + why);
            lock (client)
            {
                client.IsClosed = true;
                if (!client.IsOpen)
                    return;
                client.IsOpen = false;
            }

            if (Interlocked.Exchange(ref client.closeSignaled, 1) != 0)
                return;

            onConsole?.Invoke("CPLLCWSServer.shutdown() - Client (" + client.Id + ") is closed because - " + why);
            try { onClosed?.Invoke(client.Id, why); }
            catch (Exception ex) { onException?.Invoke("CPLLCWSServer.shutdown()", ex); }
        }
        #endregion

        #region Liveness
        /// <summary>
        /// Timer callback that works on a snapshot, so sends and callbacks run outside
        /// _clientsLock. Pending upgrades get Math.Min(deadline, 30) seconds. Open connections are
        /// pinged once silent for Math.Max(5, deadline / 3) seconds and failed at the deadline.
        /// With SilentSeconds at 60, a quiet client is pinged on every tick from 20 s and dropped
        /// at 60 s unless bytes arrive.
        /// </summary>
        private void maintenanceTimer()
        {
            onConsole?.Invoke("CPLLCWSServer.maintenanceTimer()");
            int deadline = SilentSeconds;
            if (deadline <= 0)
                return;

            List<Connection> snapshot;
            lock (_clientsLock)
                snapshot = new List<Connection>(_clients.Values);

            foreach (Connection client in snapshot)
            {
                try
                {
                    if (client.IsClosed)
                        continue;
                    // Whole seconds since the last inbound bytes, read atomically because received
                    // writes this 64-bit value from other threads.
                    long secondsSilent = (DateTime.UtcNow.Ticks - Interlocked.Read(ref client.LastActivityTicks)) / TimeSpan.TicksPerSecond;

                    if (!client.IsOpen)
                    {
                        if (secondsSilent >= Math.Min(deadline, 30))
                            fail(client, String.Format("websocket upgrade was not received within ({0}) seconds", secondsSilent));
                        continue;
                    }

                    if (secondsSilent >= deadline)
                    {
                        onConsole?.Invoke(String.Format("CPLLCWSServer.maintenanceTimer() - Silence deadline exceeded for device (" + "{0}" + ") so dropping - Count of silence seconds - (" + "{1}" + ")", client.Id, secondsSilent));
                        fail(client, String.Format("silence deadline ({0}s) exceeded", secondsSilent));
                    }
                    else if (secondsSilent >= Math.Max(5, deadline / 3))
                        send(client, OPCODE_PING, new byte[0]);
                }
                catch (Exception ex)
                {
                    onConsole?.Invoke("CPLLCWSServer.maintenanceTimer() - Caught an exception - " + ex.Message);
                }
            }
        }
        #endregion

        #region Cleanup
        /// <summary>
        /// Idempotent. It stops the timer and empties the dictionary under the lock, then outside
        /// the lock shuts each connection down and calls its drop delegate.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            onConsole?.Invoke("CPLLCWSServer.Dispose()");

            List<Connection> active;
            lock (_clientsLock)
            {
                active = new List<Connection>(_clients.Values);
                _clients.Clear();
                _maintenance?.Dispose();
                _maintenance = null;
            }

            foreach (Connection client in active)
            {
                shutdown(client, "server stopped");
                try { client.OnDrop?.Invoke(); } catch { }
            }
        }
        #endregion

        /// <summary>
        /// Per-connection state. IsOpen and IsClosed are volatile because the timer, senders and
        /// the read pump check them without locks.
        /// </summary>
        private sealed class Connection
        {
            public string Id;
            public Func<byte[], bool> Transmit;
            public Action OnDrop;
            public int Opcode;
            public volatile bool IsOpen;
            public volatile bool IsClosed;
            /// <summary>
            /// Set to 1 by the first Interlocked.Exchange in shutdown.
            /// </summary>
            public int closeSignaled;
            /// <summary>
            /// Close reports still owed by the transports this entry replaced under the same id.
            /// </summary>
            public int staleCloses;
            public readonly object readLock = new object();
            public readonly object writeLock = new object();
            /// <summary>
            /// Raw inbound bytes: the HTTP request before the upgrade, and undecoded frames after
            /// it.
            /// </summary>
            public MemoryStream inbox = new MemoryStream();
            /// <summary>
            /// Payload of the message currently being reassembled.
            /// </summary>
            public MemoryStream payload = new MemoryStream();
            public string Path = String.Empty;
            public long LastActivityTicks = DateTime.UtcNow.Ticks;
        }
    }
}
