/*
 * SOLNOTECSocketIO against the real socket.io server in stubs/socketio (node server.js), which
 * these tests start once on a free port with the token "secret".
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// A class fixture: xUnit creates it once for SocketIOTests and disposes it after the last
    /// test, so all tests share one node server.
    /// </summary>
    public sealed class SocketIOServer : IDisposable
    {
        public readonly int port;
        private readonly Process node;

        public SocketIOServer()
        {
            // The repository root: SOLNOTEC_ROOT, else the first folder above the test assembly that
            // holds the stand-in.
            var root = new DirectoryInfo(Environment.GetEnvironmentVariable("SOLNOTEC_ROOT") ?? AppContext.BaseDirectory);
            while (root != null && !File.Exists(Path.Combine(root.FullName, "stubs", "socketio", "server.js"))) root = root.Parent;
            if (root == null) throw new InvalidOperationException("stubs/socketio/server.js not found above " + AppContext.BaseDirectory);
            // Standard output is redirected so the "listening <port>" line can be read.
            var start = new ProcessStartInfo("node") { WorkingDirectory = Path.Combine(root.FullName, "stubs", "socketio"), RedirectStandardOutput = true };
            // ArgumentList passes each argument separately, so none of them needs quoting; port 0
            // lets the server choose a free port.
            foreach (var arg in new[] { "server.js", "0", "secret" }) start.ArgumentList.Add(arg);
            node = Process.Start(start);
            // Blocks until node writes its first line; a missing line, or one without the
            // listening prefix, means the server did not start.
            var line = node.StandardOutput.ReadLine();
            if (line == null || !line.StartsWith("listening ")) throw new InvalidOperationException("the socket.io stand-in did not start (npm ci in stubs/socketio?)");
            port = int.Parse(line.Substring("listening ".Length));
        }

        public void Dispose()
        {
            // Kill(true) ends node together with any child processes it started.
            node.Kill(true);
            node.Dispose();
        }
    }

    public class SocketIOTests : IClassFixture<SocketIOServer>
    {
        private readonly SocketIOServer server;
        /// <summary>
        /// Every callback appends one line here, so each test reads the reports in the order they
        /// arrived, whatever thread raised them.
        /// </summary>
        private readonly BlockingCollection<string> seen = new BlockingCollection<string>();

        public SocketIOTests(SocketIOServer server)
        {
            this.server = server;
        }

        /// <summary>
        /// All callbacks are set before Open, so reports raised while opening still reach seen.
        /// </summary>
        private SOLNOTECSocketIO open(int eio, string token)
        {
            var io = new SOLNOTECSocketIO { engineIO = eio };
            io.onReady = () => seen.Add("ready");
            io.onEvent = (name, args) => seen.Add(name + " " + args.ToString(Formatting.None));
            io.onNamespaceEvent = (nsp, name, args) => seen.Add(nsp + " " + name + " " + args.ToString(Formatting.None));
            io.onJoined = nsp => seen.Add("joined " + nsp);
            io.onRefused = why => seen.Add("refused " + why);
            io.onClosed = why => seen.Add("closed " + why);
            io.onException = (where, e) => seen.Add("exception " + where + " " + e.Message);
            io.Link("http://127.0.0.1:" + server.port, token);
            io.Open();
            return io;
        }

        private string next()
        {
            // Waits up to 5 s for the next report and fails the test if none comes.
            Assert.True(seen.TryTake(out var item, 5000), "nothing reported within 5 s");
            return item;
        }

        private void nothingMore()
        {
            // Fails if any further report arrives within 300 ms.
            Assert.False(seen.TryTake(out var item, 300), "also reported: " + item);
        }

        [Theory]
        [InlineData(4)]
        [InlineData(3)]
        public void LinksEmitsWithAndWithoutAckAndJoinsANamespace(int eio)
        {
            using var io = open(eio, "secret");
            Assert.Equal("ready", next());
            Assert.True(io.isReady);

            // The echo comes back as an event carrying the same arguments, as a JSON array.
            Assert.True(io.Emit("echo", 1, "two"));
            Assert.Equal("echo [1,\"two\"]", next());

            // The ack callback receives the server's reply arguments, here "ok" followed by the 5
            // that was sent.
            Assert.True(io.EmitTo("/", "ask", args => seen.Add("ack " + args.ToString(Formatting.None)), 5));
            Assert.Equal("ack [\"ok\",5]", next());

            // Joining "chat" reports the namespace as "/chat" and then receives its welcome event
            // on that namespace.
            Assert.True(io.Join("chat"));
            Assert.Equal("joined /chat", next());
            Assert.Equal("/chat welcome [\"/chat\"]", next());
        }

        [Theory]
        [InlineData(4)]
        [InlineData(3)]
        public void AWrongTokenIsRefusedThenClosedOnce(int eio)
        {
            using var io = open(eio, "wrong");
            // A wrong token gives exactly one refused report and then one closed report, in that
            // order.
            Assert.Equal("refused not authorized", next());
            Assert.Equal("closed namespace refused: not authorized", next());
            nothingMore();
            Assert.False(io.isReady);
            // Emit returns false while the link is not ready.
            Assert.False(io.Emit("echo", 1));

            using var malformed = new SOLNOTECSocketIO { engineIO = eio };
            malformed.onClosed = why => seen.Add("closed " + why);
            // Only onClosed is set here; the bad URI shows up as a closed report whose reason
            // starts with "refused Invalid URI".
            malformed.Link("http://[::1");
            malformed.Open();
            Assert.StartsWith("closed refused Invalid URI", next());
            nothingMore();
        }

        [Fact]
        public void AServerDisconnectIsReportedOnce()
        {
            using var io = open(4, "secret");
            Assert.Equal("ready", next());
            // Emitting bye is expected to end in a single server-disconnect report, after which
            // the link is no longer ready.
            Assert.True(io.Emit("bye"));
            Assert.Equal("closed server disconnect", next());
            nothingMore();
            Assert.False(io.isReady);
        }
    }
}
