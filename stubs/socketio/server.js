/*
 * Stand-in for the Socket.IO server that SOLNOTECSocketIO talks to, made with the real socket.io
 * package. Listens on 127.0.0.1.
 *   node server.js <port> [token]     (or env SOCKETIO_PORT, SOCKETIO_TOKEN; port 0 takes a free one)
 * Prints "listening <port>" once it listens. Takes engine.io 4 and 3 (allowEIO3) clients.
 * - a connection whose token (auth.token, else the Authorization: Bearer header) is not <token>
 *   (default "secret") is refused with "not authorized", on "/" and on "/chat"
 * - "echo" is sent back to the sender with the same arguments
 * - "ask" with an ack is answered through the ack with "ok" and the same arguments
 * - "bye" makes the server disconnect that client
 * - namespace "/chat" sends "welcome" (with its name) to each client that joins it
 */
const http = require("http");
const { Server } = require("socket.io");

const port = Number(process.argv[2] || process.env.SOCKETIO_PORT || 0);
const token = process.argv[3] || process.env.SOCKETIO_TOKEN || "secret";

const httpServer = http.createServer();
const io = new Server(httpServer, { allowEIO3: true });

function checkToken(socket, next) {
  const header = (socket.handshake.headers.authorization || "").replace(/^Bearer /, "");
  const given = (socket.handshake.auth && socket.handshake.auth.token) || header;
  next(given === token ? undefined : new Error("not authorized"));
}

io.use(checkToken);
io.on("connection", (socket) => {
  socket.on("echo", (...args) => socket.emit("echo", ...args));
  socket.on("ask", (...args) => {
    const ack = args.pop();
    if (typeof ack === "function") ack("ok", ...args);
  });
  socket.on("bye", () => socket.disconnect(true));
});

const chat = io.of("/chat");
chat.use(checkToken);
chat.on("connection", (socket) => socket.emit("welcome", socket.nsp.name));

httpServer.listen(port, "127.0.0.1", () => console.log("listening " + httpServer.address().port));
