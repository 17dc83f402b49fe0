/*
 * Stands in for a device on the network that announces its services over multicast DNS (RFC 6762/6763).
 * It joins 224.0.0.251:5353 on loopback, announces its service instances once when started, and answers
 * every PTR question for its service with a PTR, SRV and TXT record per instance and an A record per
 * host (at its address): to the asker when the question asks for a unicast reply, to the group
 * otherwise. It writes names without compression and answers only senders on this machine.
 * Arguments: <service> <instance>,<host>,<port>[,key=value...] ... [--address 127.0.0.1]
 * e.g. mdns _http._tcp Kitchen,kitchen.local,8080,path=/ Hall,hall.local,8081
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Stubs.Devices
{
    public class MdnsDevice : IDisposable
    {
        static readonly IPEndPoint group = new IPEndPoint(IPAddress.Parse("224.0.0.251"), 5353);

        readonly string service;
        readonly IPAddress address;
        readonly List<string[]> instances;
        Socket socket;

        /// <summary>
        /// Each instance is "name,host,port[,key=value...]"; names and the service get ".local" when
        /// they lack it.
        /// </summary>
        public MdnsDevice(string service, IPAddress address, params string[] instances)
        {
            this.service = local(service);
            this.address = address;
            this.instances = instances.Select(i => i.Split(',')).ToList();
        }

        public static IDisposable Run(string[] args)
        {
            int at = Array.IndexOf(args, "--address");
            IPAddress address = at >= 0 ? IPAddress.Parse(args[at + 1]) : IPAddress.Loopback;
            List<string> rest = args.Where((a, i) => at < 0 || (i != at && i != at + 1)).ToList();
            MdnsDevice device = new MdnsDevice(rest[0], address, rest.Skip(1).ToArray());
            device.Start();
            Console.WriteLine("mdns: {0} instance(s) of {1} at {2}", device.instances.Count, device.service, address);
            return device;
        }

        public void Start()
        {
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.Bind(new IPEndPoint(IPAddress.Any, group.Port));
            socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(group.Address, IPAddress.Loopback));
            socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, IPAddress.Loopback.GetAddressBytes());
            new Thread(receive) { IsBackground = true }.Start();
            socket.SendTo(response(), group);
        }

        public void Dispose()
        {
            socket?.Close();
        }

        void receive()
        {
            byte[] buffer = new byte[9000];
            while (true)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int n;
                try
                {
                    n = socket.ReceiveFrom(buffer, ref from);
                }
                catch (Exception)
                {
                    return; // closed
                }
                IPEndPoint sender = (IPEndPoint)from;
                // Responses (QR set) are not questions; only this machine is ever answered
                // (0.0.0.0 is it too: multicast sent on loopback without a source address carries it).
                if (n < 12 || (buffer[2] & 0x80) != 0 || !(IPAddress.IsLoopback(sender.Address) || sender.Address.Equals(IPAddress.Any)))
                    continue;
                int p = 12;
                for (int q = (buffer[4] << 8) | buffer[5]; q > 0 && p < n; q--)
                {
                    string name = readName(buffer, ref p);
                    int type = (buffer[p] << 8) | buffer[p + 1];
                    bool unicast = (buffer[p + 2] & 0x80) != 0;
                    p += 4;
                    if ((type == 12 || type == 255) && name.Equals(service, StringComparison.OrdinalIgnoreCase))
                    {
                        Console.WriteLine("mdns: question from {0}, answered {1}", sender, unicast ? "to it" : "to the group");
                        socket.SendTo(response(), unicast ? sender : group);
                    }
                }
            }
        }

        /// <summary>
        /// One response holding every instance's PTR, SRV and TXT records and one A record per host.
        /// </summary>
        byte[] response()
        {
            List<byte> records = new List<byte>();
            int count = 0;
            foreach (string[] i in instances)
            {
                string instance = i[0] + "." + service;
                record(records, service, 12, writeName(instance));
                List<byte> srv = new List<byte> { 0, 0, 0, 0, (byte)(int.Parse(i[2]) >> 8), (byte)int.Parse(i[2]) };
                srv.AddRange(writeName(local(i[1])));
                record(records, instance, 33, srv);
                List<byte> txt = new List<byte>();
                foreach (string pair in i.Skip(3))
                {
                    byte[] b = Encoding.UTF8.GetBytes(pair);
                    txt.Add((byte)b.Length);
                    txt.AddRange(b);
                }
                record(records, instance, 16, txt);
                count += 3;
            }
            foreach (string host in instances.Select(i => local(i[1])).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                record(records, host, 1, address.GetAddressBytes());
                count++;
            }
            List<byte> packet = new List<byte> { 0, 0, 0x84, 0, 0, 0, (byte)(count >> 8), (byte)count, 0, 0, 0, 0 };
            packet.AddRange(records);
            return packet.ToArray();
        }

        static void record(List<byte> to, string name, int type, IEnumerable<byte> data)
        {
            byte[] d = data.ToArray();
            to.AddRange(writeName(name));
            // type, class IN, TTL 120 s, data length
            to.AddRange(new byte[] { 0, (byte)type, 0, 1, 0, 0, 0, 120, (byte)(d.Length >> 8), (byte)d.Length });
            to.AddRange(d);
        }

        static List<byte> writeName(string name)
        {
            List<byte> b = new List<byte>();
            foreach (string label in name.Split('.'))
            {
                byte[] l = Encoding.UTF8.GetBytes(label);
                b.Add((byte)l.Length);
                b.AddRange(l);
            }
            b.Add(0);
            return b;
        }

        /// <summary>
        /// Reads a question name, following compression pointers.
        /// </summary>
        static string readName(byte[] data, ref int p)
        {
            List<string> labels = new List<string>();
            int o = p;
            bool jumped = false;
            while (data[o] != 0)
            {
                if ((data[o] & 0xC0) == 0xC0)
                {
                    if (!jumped)
                        p = o + 2;
                    jumped = true;
                    o = ((data[o] & 0x3F) << 8) | data[o + 1];
                    continue;
                }
                labels.Add(Encoding.UTF8.GetString(data, o + 1, data[o]));
                o += data[o] + 1;
            }
            if (!jumped)
                p = o + 1;
            return string.Join(".", labels);
        }

        static string local(string name)
        {
            name = name.TrimEnd('.');
            return name.EndsWith(".local", StringComparison.OrdinalIgnoreCase) ? name : name + ".local";
        }
    }
}
