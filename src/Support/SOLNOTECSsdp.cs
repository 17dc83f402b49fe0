/*
 * Finds devices by sending an SSDP M-SEARCH over UDP and wrapping each reply in a
 * SOLNOTECSsdpDevice. Search blocks the calling thread while replies arrive through the receiver's
 * callback, raises onFound for each one and returns a copy of everything collected. The device
 * class keeps only the sender address and the raw reply text, and reads headers from that text on
 * demand.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Net;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Holds an address and a reply that never change after construction; a null reply is stored as
    /// empty text, so header lookups always have a string to match.
    /// </summary>
    public class SOLNOTECSsdpDevice
    {
        public SOLNOTECSsdpDevice(string address, string reply)
        {
            this.SetAddress(address);
            this.SetReply(reply ?? string.Empty);
        }

        private string address;
        /// <summary>
        /// IP address the reply came from
        /// </summary>
        public string Address
        {
            get { return this.address; }
        }
        private void SetAddress(string value)
        {
            this.address = value;
        }

        private string reply;
        /// <summary>
        /// Raw reply datagram
        /// </summary>
        public string Reply
        {
            get { return this.reply; }
        }
        private void SetReply(string value)
        {
            this.reply = value;
        }

        /// <summary>
        /// Service type - search target of the device
        /// </summary>
        public string ST
        {
            get { return this.Header("st"); }
        }

        /// <summary>
        /// Unique device name
        /// </summary>
        public string USN
        {
            get { return this.Header("usn"); }
        }

        /// <summary>
        /// Description document URL
        /// </summary>
        public string Location
        {
            get { return this.Header("location"); }
        }

        /// <summary>
        /// Server description string
        /// </summary>
        public string Server
        {
            get { return this.Header("server"); }
        }

        /// <summary>
        /// Header value (case-insensitive) of the reply - empty when absent
        /// </summary>
        public string Header(string name)
        {
            // Matches the first line whose name equals name, ignoring case and allowing spaces or
            // tabs around the colon and a trailing \r. The name is escaped, so characters such as
            // '-' or '.' match literally. Example: a line "ST: ssdp:all" yields "ssdp:all". The
            // reply is parsed again on every access.
            var match = Regex.Match(this.Reply, @"(?mi)^[ \t]*" + Regex.Escape(name) + @"[ \t]*:[ \t]*(.*?)[ \t]*\r?$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            if (!match.Success) return string.Empty;
            return match.Groups[1].Value.Trim();
        }
    }

    /// <summary>
    /// SSDP (UPnP discovery) client - sends an M-SEARCH to the multicast
    /// group and to each given address, collects the replies, then closes.
    /// </summary>
    public class SsdpDiscovery : IDisposable
    {
        public const string group = "239.255.255.250";
        public const int port = 1900;
        public const string all = "ssdp:all";

        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<SOLNOTECSsdpDevice> onFound;

        /// <summary>
        /// M-SEARCH for a search target, sent twice to the SSDP group and to
        /// each parseable address given - collects device replies for the
        /// given seconds (at least one).
        /// </summary>
        public List<SOLNOTECSsdpDevice> Search(string st = all, int seconds = 3, IEnumerable<string> addresses = null)
        {
            this.onConsole?.Invoke(string.Format("SOLNOTECSsdp.Search(st: {0}, seconds: {1})", st, seconds));

            var devices = new List<SOLNOTECSsdpDevice>();

            try
            {
                if (string.IsNullOrEmpty(st)) st = all;

                // The local port is drawn from 49152 to 64999, because the upper bound of
                // Random.Next is exclusive.
                var localPort = new Random().Next(49152, 65000);
                var request = string.Format(
                    "M-SEARCH * HTTP/1.1\r\nHOST: {0}:{1}\r\nMAN: \"ssdp:discover\"\r\nMX: 1\r\nST: {2}\r\n\r\n",
                    group, port, st);

                // The multicast group always comes first. Entries that do not parse as IP
                // addresses are dropped silently, and valid ones get port 1900.
                var destinations = new List<IPEndPoint> { new IPEndPoint(IPAddress.Parse(group), port) };
                foreach (var entry in addresses ?? new string[0])
                {
                    IPAddress ip;
                    if (IPAddress.TryParse((entry ?? string.Empty).Trim(), out ip)) destinations.Add(new IPEndPoint(ip, port));
                }

                using (var udp = new SOLNOTECUdp(group, localPort, false, false, true, true))
                {
                    udp.traceRx = false;
                    udp.onConsole = m => this.onConsole?.Invoke(m);
                    udp.onException = (m, e) => this.onException?.Invoke(m, e);
                    udp.onDataString = (sender, reply) =>
                    {
                        // Every reply becomes a device with no deduplication, so a device that
                        // answers both rounds appears twice. A null sender gives an empty address.
                        var device = new SOLNOTECSsdpDevice(sender == null ? string.Empty : sender.Address.ToString(), reply);
                        // The list is locked here and at return because replies are added by the
                        // receiver's callback, not by this method's own flow.
                        lock (devices) devices.Add(device);
                        if (this.onFound != null) this.onFound(device);
                    };

                    udp.Start();

                    // Two rounds, 500 ms apart, so every destination receives the request twice.
                    foreach (var dest in destinations) udp.Send(request, dest);
                    Thread.Sleep(500);
                    foreach (var dest in destinations) udp.Send(request, dest);

                    // Waits max(1, seconds) seconds: 0 or -2 wait 1 s, and the default 3 waits 3
                    // s. The using block then disposes the receiver.
                    Thread.Sleep(Math.Max(1, seconds) * 1000);
                }
            }
            catch (Exception e)
            {
                // On failure, the devices collected so far are still returned.
                this.onException?.Invoke("Search", e);
            }

            this.onConsole?.Invoke(string.Format("SOLNOTECSsdp.Search() {0} device(s)", devices.Count));

            lock (devices) return new List<SOLNOTECSsdpDevice>(devices);
        }

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            this.onConsole?.Invoke("SOLNOTECSsdp.Dispose()");
            // Only drops onFound; Search keeps no state between calls.
            this.onFound = null;
        }
    }
}
