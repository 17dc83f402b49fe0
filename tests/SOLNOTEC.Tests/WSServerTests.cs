/*
 * CPLLCWSServer over a transport the test owns. A TcpListener does the host's part (accepted,
 * received, closed, and writing what the server hands out); ClientWebSocket is the client. The
 * application side echoes text as "echo:" + text and binary reversed.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// Each test gets a fresh server and listener, and Dispose stops the listener before disposing
    /// the server.
    /// </summary>
    public class WSServerTests : IDisposable
    {
        private readonly CPLLCWSServer server = new CPLLCWSServer();
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly BlockingCollection<string> seen = new BlockingCollection<string>();
        /// <summary>
        /// Gives accepted connections the ids c1, c2 and so on, in the order they are accepted.
        /// </summary>
        private int count;

        public WSServerTests()
        {
            server.onOpened = (id, target, subprotocol) => seen.Add($"opened {id} {target} {subprotocol}");
            server.onClosed = (id, why) => seen.Add($"closed {id} {why}");
            server.onMessage = (id, text) => server.Send(id, "echo:" + text);
            server.onBytes = (id, data) => server.SendBytes(id, data.Reverse().ToArray());
            listener.Start();
            // The accept loop runs on a background thread so it does not keep the test process
            // alive.
            new Thread(acceptLoop) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Stop();
            server.Dispose();
        }

        private void acceptLoop()
        {
            try
            {
                while (true)
                {
                    // Once the listener is stopped, this throws SocketException, which ends the
                    // loop.
                    var tcp = listener.AcceptTcpClient();
                    var id = "c" + Interlocked.Increment(ref count);
                    var stream = tcp.GetStream();
                    // The write callback returns true for a completed write; accepted runs before
                    // the pump starts, so the server knows the id before any received call for it.
                    server.accepted(id, bytes => { stream.Write(bytes, 0, bytes.Length); return true; }, () => tcp.Close());
                    new Thread(() => pump(id, stream)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // the listener was stopped
            }
        }

        private void pump(string id, NetworkStream stream)
        {
            var buffer = new byte[4096];
            try
            {
                int n;
                // Read returns 0 when the peer has finished; each chunk is copied because the
                // buffer is reused.
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                    server.received(id, buffer.AsSpan(0, n).ToArray());
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            // Reports closed whether the stream ended normally or failed.
            server.closed(id);
        }

        /// <summary>
        /// Each use creates a new 5-second token.
        /// </summary>
        private static CancellationToken soon => new CancellationTokenSource(5000).Token;

        /// <summary>
        /// The path and query, /room?x=1, appear as the target in the opened reports.
        /// </summary>
        private Uri uri => new Uri($"ws://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/room?x=1");

        private async Task<ClientWebSocket> connect(params string[] subprotocols)
        {
            var ws = new ClientWebSocket();
            foreach (var subprotocol in subprotocols) ws.Options.AddSubProtocol(subprotocol);
            await ws.ConnectAsync(uri, soon);
            return ws;
        }

        // Sends the parts as one message and checks the one message that comes back.
        private static async Task roundTrip(ClientWebSocket ws, WebSocketMessageType type, byte[] expected, params byte[][] parts)
        {
            // Each part goes out as a frame, and only the last one has end-of-message set.
            for (int i = 0; i < parts.Length; i++)
                await ws.SendAsync(parts[i], type, i == parts.Length - 1, soon);
            var message = new MemoryStream();
            var buffer = new byte[8192];
            ValueWebSocketReceiveResult result;
            // Receives in a loop because one message can span several frames and buffers; the
            // 70000-byte message does not fit in 8192 bytes.
            do
            {
                result = await ws.ReceiveAsync(buffer.AsMemory(), soon);
                message.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);
            Assert.Equal(type, result.MessageType);
            Assert.Equal(expected, message.ToArray());
        }

        private static byte[] utf8(string text) => Encoding.UTF8.GetBytes(text);

        private string next(int ms = 5000)
        {
            Assert.True(seen.TryTake(out var item, ms), "nothing reported in time");
            return item;
        }

        private void nothingMore()
        {
            Assert.False(seen.TryTake(out var item, 300), "also reported: " + item);
        }

        [Fact]
        public async Task UpgradesWithASubprotocolAndExchangesTextBinaryAndFragmentedMessages()
        {
            // The server lists v2 before v1 and the client offers v0, v1 and v2, yet v1 is chosen:
            // the first client offer the server supports wins, not the server's own order.
            server.SubProtocols.Add("chat.v2");
            server.SubProtocols.Add("chat.v1");
            using var ws = await connect("chat.v0", "chat.v1", "chat.v2");
            Assert.Equal("chat.v1", ws.SubProtocol);
            Assert.Equal("opened c1 /room?x=1 chat.v1", next());
            Assert.Equal(new[] { "c1" }, server.connections);

            await roundTrip(ws, WebSocketMessageType.Text, utf8("echo:hello"), utf8("hello"));
            // 300 characters need the 16-bit length form of a WebSocket frame, and 70000 bytes
            // need the 64-bit form.
            var longText = new string('t', 300);
            await roundTrip(ws, WebSocketMessageType.Text, utf8("echo:" + longText), utf8(longText));
            var data = Enumerable.Range(0, 70000).Select(i => (byte)(i * 7)).ToArray();
            await roundTrip(ws, WebSocketMessageType.Binary, data.Reverse().ToArray(), data);
            // Three text frames must arrive as one message with a single echo.
            await roundTrip(ws, WebSocketMessageType.Text, utf8("echo:fragmented"), utf8("frag"), utf8("men"), utf8("ted"));
        }

        [Fact]
        public async Task ARefusedUpgradeGetsItsStatusAndNoOpenOrClose()
        {
            async Task<HttpStatusCode> refusedStatus(string authorization)
            {
                var ws = new ClientWebSocket();
                // CollectHttpResponseDetails keeps the HTTP status readable after the handshake
                // fails.
                ws.Options.CollectHttpResponseDetails = true;
                ws.Options.SetRequestHeader("Authorization", authorization);
                await Assert.ThrowsAnyAsync<Exception>(() => ws.ConnectAsync(uri, soon));
                return ws.HttpStatusCode;
            }
            // Returning 101 accepts the upgrade and any other value becomes the response status;
            // the header is looked up as "authorization" although the client sent "Authorization".
            server.onUpgrade = (id, target, headers) => headers["authorization"] == "Bearer ok" ? 101 : 403;
            Assert.Equal(HttpStatusCode.Forbidden, await refusedStatus("Bearer no"));
            server.onUpgrade = (id, target, headers) => throw new InvalidOperationException("a faulty handler");
            // A handler that throws refuses the upgrade with 500.
            Assert.Equal(HttpStatusCode.InternalServerError, await refusedStatus("Bearer ok"));
            // A refused upgrade leaves no connection and raises neither an opened nor a closed
            // report.
            Assert.Empty(server.connections);
            nothingMore();
        }

        [Fact]
        public async Task ClosesFromEitherSide()
        {
            using var client = await connect();
            Assert.Equal("opened c1 /room?x=1 ", next());
            await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "", soon);
            Assert.Equal(WebSocketCloseStatus.NormalClosure, client.CloseStatus);
            // A close from the client is reported with its status code.
            Assert.Equal("closed c1 remote client close received with status code (1000)", next());

            using var closedByServer = await connect();
            Assert.Equal("opened c2 /room?x=1 ", next());
            // The server sends a normal-closure Close frame and reports the reason "closed by
            // application".
            server.Close("c2");
            var result = await closedByServer.ReceiveAsync(new byte[16], soon);
            Assert.Equal((WebSocketMessageType.Close, WebSocketCloseStatus.NormalClosure), (result.MessageType, result.CloseStatus));
            Assert.Equal("closed c2 closed by application", next());

            using var dropped = await connect();
            Assert.Equal("opened c3 /room?x=1 ", next());
            // Abort drops the TCP link without a Close frame, and the pump's closed call reports
            // it as "connection closed".
            dropped.Abort();
            Assert.Equal("closed c3 connection closed", next());

            // A client back under the same id: the replaced transport's later close report leaves
            // the new connection open, and only the new transport's report closes it.
            server.accepted("r", bytes => true, null);
            server.accepted("r", bytes => true, null);
            // The handshake is fed straight to received with no socket behind it; its target /r
            // appears in the report with an empty subprotocol.
            server.received("r", utf8("GET /r HTTP/1.1\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\nSec-WebSocket-Version: 13\r\n\r\n"));
            Assert.Equal("opened r /r ", next());
            server.closed("r");
            Assert.True(server.Send("r", "still open"));
            server.closed("r");
            Assert.Equal("closed r connection closed", next());
            nothingMore();
            Assert.Empty(server.connections);
        }

        [Fact]
        public async Task SilentSecondsDropsASilentClientButNotOneThatPings()
        {
            // One second of silence is the limit, but the drop only happens on a maintenance tick.
            server.SilentSeconds = 1;
            var pinging = new ClientWebSocket();
            // It pings every 200 ms and gives up if a pong is not back within a second.
            pinging.Options.KeepAliveInterval = TimeSpan.FromMilliseconds(200);
            pinging.Options.KeepAliveTimeout = TimeSpan.FromSeconds(1);
            await pinging.ConnectAsync(uri, soon);
            // Keeps a receive outstanding, which the client needs in order to read the server's
            // pongs before its keep-alive timeout.
            var pending = pinging.ReceiveAsync(new byte[16], CancellationToken.None);
            Assert.Equal("opened c1 /room?x=1 ", next());
            var silent = new ClientWebSocket();
            // A zero interval turns off pings, so this client sends nothing after connecting.
            silent.Options.KeepAliveInterval = TimeSpan.Zero;
            await silent.ConnectAsync(uri, soon);
            Assert.Equal("opened c2 /room?x=1 ", next());

            // The maintenance timer ticks every Math.Max(5, SilentSeconds / 3) = 5 s.
            Assert.StartsWith("closed c2 silence deadline", next(8000));
            // The pinging client is not dropped, because its pings count as activity.
            nothingMore();
            Assert.Equal(WebSocketState.Open, pinging.State);
            Assert.Equal(new[] { "c1" }, server.connections);
            pinging.Dispose();
            silent.Dispose();
        }
    }
}
