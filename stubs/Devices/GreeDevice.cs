/*
 * Stand-in for Gree air conditioners on the local network: units standing alone and gateways with
 * sub-units, each gateway speaking the V1 (AES-128 ECB) or V2 (AES-128 GCM) datagram protocol, all
 * served on one UDP port of 127.0.0.1 and told apart by the mac each request is addressed to. It
 * answers a scan under the generic key, a bind with a key of its own per gateway, the sub-unit list
 * page by page, status reads from each unit's columns and commands by writing them; it prints each
 * change. Its protocol code is its own.
 *
 *   gree <port> <gateway>...   gateway: v1|v2:<mac>[:<sub mac>,<sub mac>...]
 *   e.g. gree 7000 v1:c8f7420a0001 v2:c8f7420b0000:b00001,b00002,b00003
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Support;

namespace SOLNOTEC.Stubs.Devices
{
    /// <summary>
    /// The constructor gives every unit its own column dictionary, keyed by mac without regard to
    /// case; Start binds the socket and hands it to a background thread that parses each datagram
    /// as JSON and passes it to answer, which replies through send under the generic key or the
    /// gateway's own. Each read or write of a unit locks that unit's dictionary, so test calls to
    /// get and set do not interleave with that thread. Stop or Dispose closes the socket, which
    /// ends the thread's loop.
    /// </summary>
    public class GreeDevice : IDisposable
    {
        const string cKeyV1 = "a3K8Bx%2r8Y7#xDh";
        const string cKeyV2 = "{yxAHAY_Lm6pbC/<";
        static readonly byte[] cIv = { 0x54, 0x40, 0x78, 0x44, 0x49, 0x67, 0x5A, 0x51, 0x6C, 0x5E, 0x63, 0x13 };
        static readonly byte[] cAad = Encoding.ASCII.GetBytes("qualcomm-test");
        // The sub-unit list request's type: the string-table entry GreeProtocol.subDev writes.
        static readonly string cSubList = StringTable.oe(-1623150887);
        const string cAppId = "app";
        const int cPage = 2;

        public class Gateway
        {
            public string mac;
            public bool v2;
            public string key;
            // A unit standing alone is its own single unit; a gateway lists only its sub-units.
            public List<string> subs = new List<string>();
        }

        public readonly List<Gateway> gateways = new List<Gateway>();
        public int port;

        readonly Dictionary<string, Dictionary<string, int>> units = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
        Socket socket;

        public GreeDevice(int port, IEnumerable<string> specs)
        {
            this.port = port;
            foreach (string spec in specs)
            {
                string[] part = spec.Split(':');
                Gateway g = new Gateway { mac = part[1].ToLowerInvariant(), v2 = part[0] == "v2", key = newKey() };
                if (part.Length > 2) g.subs.AddRange(part[2].Split(',').Select(s => s.ToLowerInvariant()));
                gateways.Add(g);
                foreach (string mac in g.subs.Count > 0 ? g.subs : new List<string> { g.mac })
                {
                    units[mac] = new Dictionary<string, int>
                    {
                        ["Pow"] = 0, ["Mod"] = 1, ["SetTem"] = 24, ["TemUn"] = 0, ["TemRec"] = 0, ["turboTemperature"] = 65,
                        ["WdSpd"] = 0, ["WiseEye"] = 0, ["Blo"] = 0, ["Quiet"] = 0, ["SvSt"] = 0, ["StHt"] = 0, ["Lig"] = 1
                    };
                }
            }
        }

        public static IDisposable Run(string[] args)
        {
            GreeDevice device = new GreeDevice(int.Parse(args[0]), args.Skip(1));
            device.Start();
            foreach (Gateway g in device.gateways)
                Console.WriteLine("gree {0} {1} key {2} units {3} on 127.0.0.1:{4}", g.mac, g.v2 ? "V2" : "V1", g.key,
                    g.subs.Count > 0 ? string.Join(",", g.subs) : "itself", device.port);
            return device;
        }

        /// <summary>
        /// Listens on 127.0.0.1 at port (an ephemeral one when 0, kept for a later Start).
        /// </summary>
        public void Start()
        {
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.Bind(new IPEndPoint(IPAddress.Loopback, port));
            port = ((IPEndPoint)socket.LocalEndPoint).Port;
            Socket s = socket;
            new Thread(() => receive(s)) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            socket?.Close();
            socket = null;
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// One column of a unit, as a status read gives it.
        /// </summary>
        public int get(string mac, string column)
        {
            Dictionary<string, int> state = units[mac];
            lock (state) return state[column];
        }

        /// <summary>
        /// Writes one column of a unit, as a command does, and prints the change.
        /// </summary>
        public void set(string mac, string column, int value)
        {
            Dictionary<string, int> state = units[mac];
            int old;
            lock (state)
            {
                if (state.TryGetValue(column, out old) && old == value) return;
                state[column] = value;
            }
            Console.WriteLine("gree {0} {1} {2} -> {3}", mac, column, old, value);
        }

        void receive(Socket s)
        {
            byte[] buffer = new byte[65536];
            while (true)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int n;
                try
                {
                    n = s.ReceiveFrom(buffer, ref from);
                }
                catch (Exception)
                {
                    return;
                }

                try
                {
                    answer(s, (IPEndPoint)from, JObject.Parse(Encoding.UTF8.GetString(buffer, 0, n)));
                }
                catch (Exception ex)
                {
                    Console.WriteLine("gree: dropped a datagram from {0}: {1}", from, ex.Message);
                }
            }
        }

        void answer(Socket s, IPEndPoint from, JObject request)
        {
            if ((string)request["t"] == "scan")
            {
                foreach (Gateway g in gateways)
                {
                    JObject scan = new JObject
                    {
                        ["t"] = "scan", ["cid"] = g.mac, ["mac"] = g.mac, ["SickDetail"] = g.mac, ["SoftModel"] = g.v2 ? "gree-v2" : "gree-v1",
                        ["HardModel"] = "1.0", ["subCnt"] = g.subs.Count
                    };
                    send(s, from, g, scan, generic(g), 0);
                }
                return;
            }

            Gateway gw = gateways.FirstOrDefault(g => string.Equals(g.mac, (string)request["tcid"], StringComparison.OrdinalIgnoreCase));
            if (gw == null) return;

            // Only the bind comes under the generic key; everything after it under the gateway's own.
            JObject inner = open(request, gw.key, gw.v2);
            if (inner == null)
            {
                inner = open(request, generic(gw), gw.v2);
                if (inner == null || (string)inner["t"] != "bind") return;
                send(s, from, gw, new JObject { ["t"] = "dev", ["mac"] = gw.mac, ["key"] = gw.key }, generic(gw), 1);
                return;
            }

            string t = (string)inner["t"];
            JObject reply;
            if (t == cSubList)
            {
                int offset = (int)inner["i"];
                reply = new JObject
                {
                    ["t"] = t, ["mac"] = gw.mac, ["i"] = offset, ["page_sub_total"] = gw.subs.Count,
                    ["dev"] = new JArray(gw.subs.Skip(offset).Take(cPage).Select(m => new JObject { ["mac"] = m }))
                };
            }
            else if (t == "status")
            {
                string mac = (string)inner["mac"];
                Dictionary<string, int> state = units[mac];
                List<string> cols;
                List<int> dat;
                lock (state)
                {
                    cols = inner["cols"].Select(c => (string)c).Where(state.ContainsKey).ToList();
                    dat = cols.Select(c => state[c]).ToList();
                }
                reply = new JObject { ["t"] = "res", ["mac"] = mac, ["cols"] = new JArray(cols), ["dat"] = new JArray(dat) };
            }
            else if (t == "cmd")
            {
                string mac = (string)inner["sub"] ?? gw.mac;
                JArray opt = (JArray)inner["opt"], p = (JArray)inner["p"];
                for (int i = 0; i < opt.Count; i++)
                    set(mac, (string)opt[i], (int)p[i]);
                reply = new JObject { ["t"] = "cmd", ["mac"] = mac, ["r"] = 200, ["opt"] = opt, ["p"] = p };
            }
            else
            {
                return;
            }

            send(s, from, gw, reply, gw.key, 0);
        }

        static string generic(Gateway g)
        {
            return g.v2 ? cKeyV2 : cKeyV1;
        }

        static string newKey()
        {
            const string letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            return new string(Enumerable.Range(0, 16).Select(_ => letters[RandomNumberGenerator.GetInt32(letters.Length)]).ToArray());
        }

        static void send(Socket s, IPEndPoint to, Gateway g, JObject inner, string key, int i)
        {
            byte[] plain = Encoding.UTF8.GetBytes(inner.ToString(Formatting.None));
            byte[] k = Encoding.ASCII.GetBytes(key);
            JObject envelope = new JObject { ["cid"] = g.mac, ["i"] = i, ["t"] = "pack", ["uid"] = 0, ["tcid"] = cAppId };
            if (g.v2)
            {
                byte[] body = new byte[plain.Length], tag = new byte[16];
                using (AesGcm aes = new AesGcm(k, 16))
                    aes.Encrypt(cIv, plain, body, tag, cAad);
                envelope["pack"] = Convert.ToBase64String(body);
                envelope["tag"] = Convert.ToBase64String(tag);
            }
            else
            {
                using (Aes aes = Aes.Create())
                {
                    aes.Key = k;
                    envelope["pack"] = Convert.ToBase64String(aes.EncryptEcb(plain, PaddingMode.PKCS7));
                }
            }
            s.SendTo(Encoding.UTF8.GetBytes(envelope.ToString(Formatting.None)), to);
        }

        /// <summary>
        /// The inner document of a request under a key, or null where it does not open.
        /// </summary>
        static JObject open(JObject request, string key, bool v2)
        {
            try
            {
                byte[] k = Encoding.ASCII.GetBytes(key);
                byte[] body = Convert.FromBase64String((string)request["pack"]);
                byte[] plain;
                if (v2)
                {
                    plain = new byte[body.Length];
                    using (AesGcm aes = new AesGcm(k, 16))
                        aes.Decrypt(cIv, body, Convert.FromBase64String((string)request["tag"]), plain, cAad);
                }
                else
                {
                    using (Aes aes = Aes.Create())
                    {
                        aes.Key = k;
                        plain = aes.DecryptEcb(body, PaddingMode.PKCS7);
                    }
                }
                return JObject.Parse(Encoding.UTF8.GetString(plain));
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
