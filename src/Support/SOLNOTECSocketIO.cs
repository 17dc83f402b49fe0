/*
 * Speaks a small Socket.IO-style text protocol over one WebSocketClient at a time. Link builds the
 * URL and a fresh socket whose callbacks are bound to that socket, optional headers are added, and
 * Open starts the handshake. Incoming text goes through OnTransportMessage, which answers the
 * handshake and pings and passes '4' frames to OnPacket; OnPacket raises the ready, event, ack,
 * join and refusal callbacks. The timers, the pending-ack table and the ready/opened/closed flags
 * are shared state guarded by sync, and every socket callback is ignored unless its socket is
 * still the current one. Shutdown and Teardown end a link once and report it through onClosed,
 * while Close ends it without reporting.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Minimal Socket.IO client over a WebSocketClient. Event-based Emit/On
    /// only. Auth travels both as an Authorization header and, for
    /// engineIO 4, in the CONNECT packet body.
    /// </summary>
    public class SOLNOTECSocketIO : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onReady;
        /// <summary>
        /// Default-namespace events arrive here with the event name and the remaining array items;
        /// events on any other namespace go to onNamespaceEvent with the namespace first.
        /// </summary>
        public Action<string, JArray> onEvent;
        public Action<string, string, JArray> onNamespaceEvent;
        public Action<string> onJoined;
        /// <summary>
        /// Receives the server's refusal text; the link is shut down right after this call.
        /// </summary>
        public Action<string> onRefused;
        /// <summary>
        /// Raised at most once per link, from Teardown, with the reason; Close and Dispose never
        /// raise it.
        /// </summary>
        public Action<string> onClosed;

        /// <summary>
        /// Guards every field below; onReady, onEvent, onClosed and the other event callbacks are
        /// always raised after leaving it.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// The current socket; callbacks from any other instance are stale and are dropped by the
        /// ReferenceEquals checks.
        /// </summary>
        private WebSocketClient socket;
        /// <summary>
        /// Restarted on every handshake, ping and pong; if it fires, the link is shut down with the
        /// reason "ping timeout".
        /// </summary>
        private SOLNOTECTimer pingTimer;
        /// <summary>
        /// Only started for protocol 3, where this client sends its own '2' pings.
        /// </summary>
        private SOLNOTECTimer heartbeatTimer;
        /// <summary>
        /// Ack callbacks keyed by the id written into the outgoing frame. An entry is removed when
        /// its '3' reply arrives, and the whole table is cleared on Link, Close and Teardown, so
        /// callbacks still waiting at that point are never called.
        /// </summary>
        private readonly Dictionary<int, Action<JArray>> acks = new Dictionary<int, Action<JArray>>();
        private string authToken = string.Empty;
        /// <summary>
        /// Seconds allowed without activity; at handshake it becomes pingInterval plus pingTimeout,
        /// e.g. 25000 + 20000 ms = 45 s, which is also this default.
        /// </summary>
        private double pingTimeout = 45.0;
        /// <summary>
        /// Snapshot of engineIO taken at Link; changing engineIO afterwards only affects the next
        /// Link.
        /// </summary>
        private int protocol = 4;
        /// <summary>
        /// Restarts at 0 on each Link, so ack ids are unique only within one link.
        /// </summary>
        private int nextAck;
        private bool ready;
        private bool closed;
        /// <summary>
        /// Set when the socket reports open. Before that, an error counts as a refused connection
        /// and shuts the link down; after it, errors are left to the close event.
        /// </summary>
        private bool opened;
        private int engineIOVersion = 4;

        public SOLNOTECSocketIO() { }

        /// <summary>
        /// 4 (default) or 3; a 3 upgrade GET also gets ?EIO=3
        /// </summary>
        public int engineIO
        {
            get { return engineIOVersion; }
            // Link treats any value other than 3 as 4.
            set { engineIOVersion = value; }
        }

        /// <summary>
        /// True once the socket is namespace-CONNECTED
        /// </summary>
        public bool isReady
        {
            get { return ready; }
        }

        /// <summary>
        /// Connect - auth token optional
        /// </summary>
        public void Link(string url, string token = "")
        {
            onConsole?.Invoke(string.Format("SOLNOTECSocketIO.Link({0}) eio {1}", url, engineIO));

            // Close runs first, so the previous socket and timers are released without raising
            // onClosed before any state is reset.
            Close();

            lock (this.sync)
            {
                var uri = (url ?? string.Empty).Replace("https://", "wss://").Replace("http://", "ws://").TrimEnd('/');
                if (!uri.Contains("/socket.io")) uri += "/socket.io";
                uri += string.Format("{0}EIO={1}&transport=websocket", uri.Contains("?") ? "&" : "/?", engineIO == 3 ? 3 : 4);

                this.authToken = token ?? string.Empty;
                this.ready = false;
                this.closed = false;
                this.opened = false;
                this.pingTimeout = 45.0;
                this.protocol = engineIO == 3 ? 3 : 4;
                this.nextAck = 0;
                this.acks.Clear();

                var ws = new WebSocketClient();
                ws.onConsole = onConsole;
                ws.onException = onException;
                // Each handler captures this ws, so once a later Link replaces the socket, the old
                // socket's events fail the identity checks.
                ws.onOpened = () => this.OnSocketOpened(ws);
                ws.onMessageReceived = m => this.OnTransportMessage(ws, m);
                ws.onClosed = () => this.OnSocketClosed(ws);
                ws.onError = e => this.OnSocketError(ws, e);
                if (this.authToken.Length > 0) ws.SetRequestHeader("Authorization", "Bearer " + this.authToken);

                ws.Link(uri);
                // The socket is stored inside the lock, so any of its callbacks that take the lock
                // wait until this assignment and then see it as current.
                this.socket = ws;
            }
        }

        /// <summary>
        /// Adds a header to the current socket and does nothing before Link or after Close; call it
        /// between Link and Open.
        /// </summary>
        public void SetRequestHeader(string name, string value)
        {
            onConsole?.Invoke("SOLNOTECSocketIO.SetRequestHeader " + name);
            lock (this.sync)
            {
                var ws = this.socket;
                if (ws == null) return;
                ws.SetRequestHeader(name, value);
            }
        }

        /// <summary>
        /// Begin the websocket handshake - set required headers first
        /// </summary>
        public void Open()
        {
            onConsole?.Invoke("SOLNOTECSocketIO.Open()");
            lock (this.sync)
            {
                var ws = this.socket;
                if (ws == null) return;
                ws.Open();
            }
        }

        /// <summary>
        /// Close - no onClosed
        /// </summary>
        public void Close()
        {
            // Fields are swapped out under the lock, and the timers and socket are disposed
            // outside it. Setting closed makes any racing Teardown return early. Detaching
            // onClosed and onError before Dispose means no onClosed is raised.
            onConsole?.Invoke("SOLNOTECSocketIO.Close()");
            WebSocketClient oldSocket;
            SOLNOTECTimer oldPingTimer;
            SOLNOTECTimer oldHeartbeatTimer;
            lock (this.sync)
            {
                oldSocket = this.socket;
                oldPingTimer = this.pingTimer;
                oldHeartbeatTimer = this.heartbeatTimer;
                this.socket = null;
                this.pingTimer = null;
                this.heartbeatTimer = null;
                this.ready = false;
                this.closed = true;
                this.acks.Clear();
            }
            if (oldPingTimer != null) oldPingTimer.Dispose();
            if (oldHeartbeatTimer != null) oldHeartbeatTimer.Dispose();

            if (oldSocket == null) return;
            oldSocket.onClosed = null;
            oldSocket.onError = null;
            try
            {
                oldSocket.Dispose();
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECSocketIO.Close()", e);
            }
        }

        public void Dispose()
        {
            onConsole?.Invoke("SOLNOTECSocketIO.Dispose()");
            // onClosed is cleared before Close, so nothing is reported after Dispose, even from a
            // teardown racing with Close.
            this.onClosed = null;
            this.Close();
        }

        /// <summary>
        /// Emit a "/" (default-namespace) event: payload = event name
        /// followed by the values
        /// </summary>
        public bool Emit(string name, params object[] args)
        {
            onConsole?.Invoke("SOLNOTECSocketIO.Emit(" + name);
            // Default namespace, no ack callback.
            return this.EmitTo("/", name, null, args);
        }

        /// <summary>
        /// Emit an event on a namespace - false when not connected
        /// </summary>
        public bool EmitTo(string nsp, string name, Action<JArray> ack, params object[] args)
        {
            onConsole?.Invoke(string.Format("SOLNOTECSocketIO.EmitTo({0}, {1}, {2})", nsp, name, ack != null));
            try
            {
                WebSocketClient ws;
                int ackId = -1;
                lock (this.sync)
                {
                    // Only a ready socket is used. The ack id is taken and registered under the
                    // same lock, so ids stay unique and the entry exists before any reply can
                    // arrive.
                    ws = this.ready ? this.socket : null;
                    if (ws != null && ack != null)
                    {
                        ackId = this.nextAck++;
                        this.acks[ackId] = ack;
                    }
                }
                if (ws == null) return false;

                var payload = new JArray { name };
                if (args != null)
                {
                    foreach (var arg in args)
                    {
                        // Null arguments are written as JSON null explicitly; other values go
                        // through JToken.FromObject.
                        payload.Add(arg == null ? new JValue((object)null) : JToken.FromObject(arg));
                    }
                }
                // Example: nsp "events", name "set", ack id 0 and argument 5 give the text
                // 42/events,0["set",5]; on "/" with no ack the text is 42["set",5].
                ws.Send("42" + NamespacePrefix(nsp) + (ackId >= 0 ? ackId.ToString() : string.Empty) + payload.ToString(Formatting.None));
                return true;
            }
            catch (Exception e)
            {
                onException?.Invoke("Emit", e);
            }
            return false;
        }

        /// <summary>
        /// CONNECT a namespace - "/events" etc
        /// </summary>
        public bool Join(string nsp)
        {
            onConsole?.Invoke("SOLNOTECSocketIO.Join(" + nsp);
            WebSocketClient ws;
            lock (this.sync)
            {
                ws = this.ready ? this.socket : null;
            }
            // Returns false when not ready, and for the default namespace, which is already
            // connected once ready is set. A send failure is only reported through onException, so
            // true means the frame was attempted.
            if (ws == null || string.IsNullOrEmpty(nsp) || nsp == "/") return false;
            // Example: "events" sends "40/events,".
            this.Send(ws, "40" + NamespacePrefix(nsp));
            return true;
        }

        private static string NamespacePrefix(string nsp)
        {
            // "events" and "/events" both give "/events,"; null, empty and "/" give empty text, so
            // the default namespace never carries a prefix.
            if (string.IsNullOrEmpty(nsp) || nsp == "/") return string.Empty;
            return (nsp.StartsWith("/") ? string.Empty : "/") + nsp + ",";
        }

        private void Send(WebSocketClient ws, string text)
        {
            // Send errors go to onException rather than out to timer callbacks or handlers; a null
            // socket is ignored.
            try
            {
                if (ws != null) ws.Send(text);
            }
            catch (Exception e)
            {
                onException?.Invoke("send", e);
            }
        }

        /// <summary>
        /// Builds a new timeout timer and installs it in place of the old one, which is then
        /// disposed, so each call restarts the countdown from pingTimeout seconds. If ws is no
        /// longer current or the link is closed, the new timer is disposed instead, so a stale
        /// socket never arms a timer. Disposal happens outside the lock.
        /// </summary>
        private void ResetPingTimeout(WebSocketClient ws)
        {
            var timer = new SOLNOTECTimer((_o) =>
            {
                onConsole?.Invoke("SOLNOTECSocketIO.pingTimeout()");
                this.Shutdown(ws, "ping timeout");
            }, this.pingTimeout, false, false);
            timer.onException = this.onException;

            SOLNOTECTimer toDispose;
            lock (this.sync)
            {
                if (!object.ReferenceEquals(ws, this.socket) || this.closed)
                {
                    toDispose = timer;
                }
                else
                {
                    toDispose = this.pingTimer;
                    this.pingTimer = timer;
                }
            }
            if (toDispose != null) toDispose.Dispose();
        }

        /// <summary>
        /// Protocol 3 keep-alive. Each tick sends '2' and restarts the ping timeout. The timer is
        /// installed or discarded under the same current-socket check as ResetPingTimeout.
        /// </summary>
        private void StartHeartbeat(WebSocketClient ws, double seconds)
        {
            onConsole?.Invoke(string.Format("SOLNOTECSocketIO.startHeartbeat({0}s)", seconds));
            var timer = new SOLNOTECTimer((_o) =>
            {
                onConsole?.Invoke("SOLNOTECSocketIO.heartbeat()");
                this.Send(ws, "2");
                this.ResetPingTimeout(ws);
            }, seconds, true, false);
            timer.onException = this.onException;

            SOLNOTECTimer toDispose;
            lock (this.sync)
            {
                if (!object.ReferenceEquals(ws, this.socket) || this.closed)
                {
                    toDispose = timer;
                }
                else
                {
                    toDispose = this.heartbeatTimer;
                    this.heartbeatTimer = timer;
                }
            }
            if (toDispose != null) toDispose.Dispose();
        }

        private void SendKeepAlive(WebSocketClient ws)
        {
            lock (this.sync)
            {
                if (!object.ReferenceEquals(ws, this.socket) || this.closed) return;
            }
            this.Send(ws, "1");
        }

        /// <summary>
        /// Starts the first ping timeout, so if the server never sends the handshake, the link ends
        /// after the 45 s set by Link.
        /// </summary>
        private void OnSocketOpened(WebSocketClient ws)
        {
            onConsole?.Invoke("SOLNOTECSocketIO.opened");
            lock (this.sync)
            {
                if (!object.ReferenceEquals(ws, this.socket)) return;
                this.opened = true;
            }
            this.ResetPingTimeout(ws);
        }

        /// <summary>
        /// An error before open means the connection never came up and is shut down as "refused
        /// ..."; after open, nothing is done here.
        /// </summary>
        private void OnSocketError(WebSocketClient ws, string error)
        {
            onConsole?.Invoke("SOLNOTECSocketIO.teardown: refused " + error);
            bool wasOpened;
            lock (this.sync)
            {
                wasOpened = this.opened;
            }
            if (!wasOpened)
            {
                Shutdown(ws, "refused " + error);
            }
        }

        private void OnSocketClosed(WebSocketClient ws)
        {
            onConsole?.Invoke("SOLNOTECSocketIO.teardown: disconnecting");
            Shutdown(ws, "disconnecting");
        }

        /// <summary>
        /// Stale sockets are ignored. Handlers are detached first so that disposing cannot re-enter
        /// through onClosed or onError. Teardown then reports the reason before the socket is
        /// disposed.
        /// </summary>
        private void Shutdown(WebSocketClient ws, string reason)
        {
            onConsole?.Invoke("SOLNOTECSocketIO.shutdown(" + reason);
            lock (this.sync)
            {
                if (!object.ReferenceEquals(ws, this.socket)) return;
            }
            ws.onClosed = null;
            ws.onError = null;
            this.Teardown(ws, reason);
            try
            {
                ws.Dispose();
            }
            catch (Exception e)
            {
                onException?.Invoke("shutdown.Dispose", e);
            }
        }

        /// <summary>
        /// The closed flag makes this run once per link. The first caller clears state and timers
        /// and raises onClosed; later callers, and calls after Close has run, return early.
        /// </summary>
        private void Teardown(WebSocketClient ws, string reason)
        {
            onConsole?.Invoke("SOLNOTECSocketIO.teardown(" + reason);
            SOLNOTECTimer oldPingTimer;
            SOLNOTECTimer oldHeartbeatTimer;

            lock (sync)
            {
                if (!object.ReferenceEquals(ws, socket) || closed) return;
                closed = true;
                ready = false;
                oldPingTimer = this.pingTimer;
                oldHeartbeatTimer = this.heartbeatTimer;
                this.pingTimer = null;
                this.heartbeatTimer = null;
                acks.Clear();
            }

            if (oldPingTimer != null) oldPingTimer.Dispose();
            if (oldHeartbeatTimer != null) oldHeartbeatTimer.Dispose();
            try
            {
                if (onClosed != null) onClosed(reason);
            }
            catch (Exception e)
            {
                onException?.Invoke("onClosed", e);
            }
        }

        // Parse one transport message
        private void OnTransportMessage(WebSocketClient ws, string message)
        {
            try
            {
                lock (sync)
                {
                    if (!object.ReferenceEquals(ws, socket) || closed) return;
                }
                if (string.IsNullOrEmpty(message)) return;

                // The first character is the transport type: 0 handshake, 1 close, 2 ping, 3 pong,
                // 4 packet; any other leading character is ignored.
                var type = message[0];
                switch (type)
                {
                    case '0':
                        var handshake = JObject.Parse(message.Substring(1));
                        // A missing pingInterval or pingTimeout defaults to 25000 or 20000 ms.
                        var pingIntervalMs = ((long?)handshake["pingInterval"]).GetValueOrDefault(25000L);
                        var pingTimeoutMs = ((long?)handshake["pingTimeout"]).GetValueOrDefault(20000L);
                        this.pingTimeout = (pingIntervalMs + pingTimeoutMs) / 1000.0;
                        this.onConsole?.Invoke(string.Format("SOLNOTECSocketIO handshake: pingInterval={0}s ", this.pingTimeout));

                        if (this.protocol == 3)
                        {
                            // The client pings every pingInterval seconds, at least 1; e.g. 25000
                            // ms gives 25 s.
                            StartHeartbeat(ws, Math.Max(1.0, pingIntervalMs / 1000.0));
                        }
                        else
                        {
                            // Protocol 4 replies with '40' plus {"token":...} when a token was
                            // given, otherwise with a bare '40'.
                            var auth = this.authToken.Length > 0 ? new JObject { ["token"] = this.authToken }.ToString(Formatting.None) : string.Empty;
                            this.Send(ws, "40" + auth);
                        }
                        this.ResetPingTimeout(ws);
                        break;
                    case '1':
                        this.Shutdown(ws, "closed by server");
                        break;
                    case '2':
                        // A server ping is answered with '3' and counts as activity.
                        this.Send(ws, "3");
                        this.ResetPingTimeout(ws);
                        break;
                    case '3':
                        this.ResetPingTimeout(ws);
                        break;
                    case '4':
                        this.OnPacket(ws, message.Substring(1));
                        break;
                }
            }
            catch (Exception e)
            {
                // Parse failures, including bad handshake JSON, are reported here and never thrown
                // back to the socket.
                this.onException?.Invoke("OnTransportMessage", e);
            }
        }

        // Handle one Socket.IO packet
        private void OnPacket(WebSocketClient ws, string packet)
        {
            // packet is the text after the transport '4'; its first character is the packet type.
            if (packet.Length == 0) return;
            var type = packet[0];
            var body = packet.Substring(1);

            var nsp = "/";
            // Example: "2/events,3["x"]" gives type 2, namespace "/events", ack id 3 and JSON
            // ["x"]. A namespace with no comma takes the rest of the text and leaves no payload.
            if (body.StartsWith("/"))
            {
                var comma = body.IndexOf(',');
                nsp = comma < 0 ? body : body.Substring(0, comma);
                body = comma < 0 ? string.Empty : body.Substring(comma + 1);
            }

            var digits = 0;
            while (digits < body.Length && char.IsDigit(body[digits])) digits++;
            // At most nine digits are read as the ack id, so it always fits in an int; with no
            // digits, or ten or more, the id is -1.
            var ackId = (digits > 0 && digits < 10) ? int.Parse(body.Substring(0, digits)) : -1;
            var json = body.Substring(digits);

            switch (type)
            {
                case '0':
                    // CONNECT on a named namespace reports onJoined; on "/" it sets ready, which
                    // Emit and Join wait for.
                    if (nsp != "/")
                    {
                        this.onConsole?.Invoke("SOLNOTECSocketIO namespace connected: " + nsp);
                        try { if (this.onJoined != null) this.onJoined(nsp); }
                        catch (Exception e) { this.onException?.Invoke("onJoined", e); }
                    }
                    else
                    {
                        lock (sync)
                        {
                            if (!object.ReferenceEquals(ws, socket) || closed) break;
                            ready = true;
                        }
                        this.onConsole?.Invoke("SOLNOTECSocketIO connected");
                        try { if (this.onReady != null) this.onReady(); }
                        catch (Exception e) { this.onException?.Invoke("onReady", e); }
                    }
                    break;

                case '1':
                    // A disconnect of any namespace, including a named one, shuts down the whole
                    // link.
                    Shutdown(ws, nsp == "/" ? "server disconnect" : ("server disconnected namespace " + nsp));
                    break;

                case '2':
                    // Payloads that are not arrays, and empty arrays, are ignored.
                    if (!json.StartsWith("[")) break;
                    var parts = JArray.Parse(json);
                    if (parts.Count == 0) break;
                    // A non-string event name is passed as its compact JSON text, e.g. 7 becomes
                    // "7". The name is removed, so handlers get only the arguments.
                    var eventName = parts[0].Type == JTokenType.String ? (string)parts[0] : parts[0].ToString(Formatting.None);
                    parts.RemoveAt(0);
                    try
                    {
                        if (nsp == "/")
                        {
                            if (this.onEvent != null) this.onEvent(eventName, parts);
                        }
                        else
                        {
                            if (this.onNamespaceEvent != null) this.onNamespaceEvent(nsp, eventName, parts);
                        }
                    }
                    catch (Exception e)
                    {
                        this.onException?.Invoke("event handler " + nsp + ":" + eventName, e);
                    }
                    break;

                case '3':
                    Action<JArray> callback;
                    lock (sync)
                    {
                        // An unknown id, including -1 when no id was sent, is ignored. The entry
                        // is removed so each ack fires once.
                        if (!this.acks.TryGetValue(ackId, out callback)) break;
                        this.acks.Remove(ackId);
                    }
                    // A body that is not an array gives the callback an empty array.
                    var args = json.StartsWith("[") ? JArray.Parse(json) : new JArray();
                    try
                    {
                        callback(args);
                    }
                    catch (Exception e)
                    {
                        this.onException?.Invoke(string.Format("ack {0}", ackId), e);
                    }
                    break;

                case '4':
                    var refusal = json;
                    try
                    {
                        var payload = JToken.Parse(json);
                        // The refusal text is the object's message field, or a plain JSON string,
                        // or else the raw text; invalid JSON also keeps the raw text.
                        refusal = payload.Type == JTokenType.Object ? ((string)payload["message"] ?? json) : payload.Type == JTokenType.String ? (string)payload : json;
                    }
                    catch
                    {
                    }
                    this.onConsole?.Invoke("SOLNOTECSocketIO namespace connect refused: " + nsp + " - " + refusal);
                    try { if (this.onRefused != null) this.onRefused(refusal); }
                    catch (Exception e) { this.onException?.Invoke("onRefused", e); }

                    // Refusal of any namespace also ends the link, after onRefused.
                    this.Shutdown(ws, "namespace refused: " + refusal);
                    break;
            }
        }
    }
}
