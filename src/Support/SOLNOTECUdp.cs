/*
 * A UDP socket with its own receive thread. It binds localPort when one was set, else port, joins
 * address as a multicast group when asked, and hands every datagram to onDataBytes and to
 * onDataString (as UTF-8) together with its sender. Send goes to any endpoint. The static helpers list
 * the directed broadcast targets and the IPv4 addresses of this machine's interfaces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECUdp : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<IPEndPoint, byte[]> onDataBytes;
        public Action<IPEndPoint, string> onDataString;

        /// <summary>
        /// Traces each received datagram to onConsole.
        /// </summary>
        public bool traceRx { get; set; }
        /// <summary>
        /// Port to bind instead of port (0 for any free port); null binds port.
        /// </summary>
        public int? localPort { get; set; }
        /// <summary>
        /// Time to live of sent multicast datagrams; null leaves the system's default.
        /// </summary>
        public int? multicastTtl { get; set; }
        public bool IsRunning { get { return _running; } }

        private readonly string _address;
        private readonly int _port;
        private readonly bool _multicast;
        private readonly bool _broadcast;
        private readonly bool _reuse;
        private Socket _socket;
        private volatile bool _running;

        /// <summary>
        /// multicast joins address as a group; broadcast allows sending to broadcast addresses; reuse
        /// lets other sockets bind the same port. The fourth argument (false at every call site) has
        /// no effect.
        /// </summary>
        public SOLNOTECUdp(string address, int port, bool multicast, bool unused, bool broadcast, bool reuse)
        {
            _address = address;
            _port = port;
            _multicast = multicast;
            _broadcast = broadcast;
            _reuse = reuse;
        }

        /// <summary>
        /// Opens and binds the socket and starts the receive thread; failures go to onException and
        /// leave IsRunning false.
        /// </summary>
        public void Start()
        {
            try
            {
                _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, _reuse);
                _socket.EnableBroadcast = _broadcast;
                _socket.Bind(new IPEndPoint(IPAddress.Any, localPort ?? _port));
                if (_multicast)
                    _socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(IPAddress.Parse(_address)));
                if (multicastTtl != null)
                    _socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, multicastTtl.Value);
                _running = true;
                new Thread(receive) { IsBackground = true, Name = "SOLNOTECUdp-" + _address + ":" + _port }.Start();
            }
            catch (Exception e)
            {
                onException?.Invoke(string.Format("SOLNOTECUdp.Start {0}:{1}", _address, _port), e);
            }
        }

        void receive()
        {
            byte[] buffer = new byte[65536];
            while (_running)
            {
                try
                {
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    int n = _socket.ReceiveFrom(buffer, ref from);
                    IPEndPoint sender = (IPEndPoint)from;
                    byte[] data = buffer.Take(n).ToArray();
                    string text = Encoding.UTF8.GetString(data);
                    if (traceRx)
                        onConsole?.Invoke(string.Format("SOLNOTECUdp rx {0}: {1}", sender, text));
                    onDataBytes?.Invoke(sender, data);
                    onDataString?.Invoke(sender, text);
                }
                catch (Exception e)
                {
                    // Closing the socket ends the wait with an exception; only others are reported.
                    if (_running)
                        onException?.Invoke("SOLNOTECUdp.receive", e);
                }
            }
        }

        public bool Send(string data, IPEndPoint to)
        {
            return Send(Encoding.UTF8.GetBytes(data), to);
        }

        /// <summary>
        /// False when the datagram could not be sent (the socket is not started, or the send failed).
        /// </summary>
        public bool Send(byte[] data, IPEndPoint to)
        {
            try
            {
                _socket.SendTo(data, to);
                return true;
            }
            catch (Exception e)
            {
                onException?.Invoke(string.Format("SOLNOTECUdp.Send {0}", to), e);
                return false;
            }
        }

        public void Dispose()
        {
            _running = false;
            _socket?.Close();
        }

        /// <summary>
        /// The directed broadcast address of every up, non-loopback IPv4 interface, at port.
        /// </summary>
        public static List<IPEndPoint> broadcastTargets(int port, Action<string> onConsole, Action<string, Exception> onException)
        {
            List<IPEndPoint> targets = new List<IPEndPoint>();
            foreach (UnicastIPAddressInformation a in localAddresses(false, onConsole, onException))
            {
                if (IPAddress.IsLoopback(a.Address))
                    continue;
                byte[] address = a.Address.GetAddressBytes();
                byte[] mask = a.IPv4Mask.GetAddressBytes();
                for (int i = 0; i < 4; i++)
                    address[i] = (byte)(address[i] | ~mask[i]);
                targets.Add(new IPEndPoint(new IPAddress(address), port));
            }
            onConsole?.Invoke("SOLNOTECUdp.broadcastTargets " + string.Join(", ", targets));
            return targets;
        }

        /// <summary>
        /// The IPv4 addresses of the interfaces that are up; with multicastOnly, only of those that
        /// support multicast (loopback included where it does).
        /// </summary>
        public static List<UnicastIPAddressInformation> localAddresses(bool multicastOnly, Action<string> onConsole, Action<string, Exception> onException)
        {
            List<UnicastIPAddressInformation> addresses = new List<UnicastIPAddressInformation>();
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus == OperationalStatus.Down || (multicastOnly && !nic.SupportsMulticast))
                        continue;
                    addresses.AddRange(nic.GetIPProperties().UnicastAddresses.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork));
                }
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECUdp.localAddresses", e);
            }
            onConsole?.Invoke("SOLNOTECUdp.localAddresses " + string.Join(", ", addresses.Select(a => a.Address)));
            return addresses;
        }
    }
}
