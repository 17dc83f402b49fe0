/*
 * Stands in for a UPnP device on the network that answers SSDP searches (UPnP Device Architecture 1.1,
 * section 1.3). It joins 239.255.255.250:1900 on loopback and also takes searches sent straight to its
 * port; an M-SEARCH for ssdp:all or for its own search target gets a unicast reply carrying its ST, USN,
 * LOCATION and SERVER headers. It answers only senders on this machine.
 * Arguments: <search target> <location> [usn] [server]
 * e.g. ssdp urn:schemas-upnp-org:device:Basic:1 http://127.0.0.1:8080/description.xml
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SOLNOTEC.Stubs.Devices
{
    public class SsdpDevice : IDisposable
    {
        static readonly IPAddress group = IPAddress.Parse("239.255.255.250");

        readonly string st, location, usn, server;
        Socket socket;

        /// <summary>
        /// usn defaults to a new uuid followed by ::st, server to a plain product string.
        /// </summary>
        public SsdpDevice(string st, string location, string usn = null, string server = null)
        {
            this.st = st;
            this.location = location;
            this.usn = usn ?? "uuid:" + Guid.NewGuid() + "::" + st;
            this.server = server ?? "Linux/6 UPnP/1.1 SOLNOTEC-stand-in/1.0";
        }

        public static IDisposable Run(string[] args)
        {
            SsdpDevice device = new SsdpDevice(args[0], args[1], args.ElementAtOrDefault(2), args.ElementAtOrDefault(3));
            device.Start();
            Console.WriteLine("ssdp: {0} at {1} ({2})", device.st, device.location, device.usn);
            return device;
        }

        public void Start()
        {
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.Bind(new IPEndPoint(IPAddress.Any, 1900));
            socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(group, IPAddress.Loopback));
            new Thread(receive) { IsBackground = true }.Start();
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
                string request = Encoding.UTF8.GetString(buffer, 0, n);
                Match target = Regex.Match(request, @"^ST[ \t]*:[ \t]*(.*?)[ \t]*\r?$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                // Only this machine is answered (0.0.0.0 is it too: multicast sent on loopback without a
                // source address carries it).
                if (!request.StartsWith("M-SEARCH ") || !(IPAddress.IsLoopback(sender.Address) || sender.Address.Equals(IPAddress.Any)) || !target.Success)
                    continue;
                string wanted = target.Groups[1].Value;
                Console.WriteLine("ssdp: M-SEARCH {0} from {1}", wanted, sender);
                if (wanted != "ssdp:all" && wanted != st)
                    continue;
                string reply = "HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=1800\r\nEXT:\r\nLOCATION: " + location +
                    "\r\nSERVER: " + server + "\r\nST: " + st + "\r\nUSN: " + usn + "\r\n\r\n";
                socket.SendTo(Encoding.UTF8.GetBytes(reply), sender);
            }
        }
    }
}
