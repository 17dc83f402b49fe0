/*
 * Browses for one multicast DNS service and returns a description of every instance that answered.
 * Browse resets the shared lookup tables and opens a receiver plus one MulticastListener per local
 * IPv4 address. It sends PTR questions repeatedly until its time is up. OnData runs for each
 * received datagram and parses answer records into those tables under _lock. Emit builds a
 * SOLNOTECMdnsService once an instance's host address is known, and Browse emits any instance
 * still unreported when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Support;

/// <summary>
/// Result record for one discovered instance; Txt is case-insensitive by key and is replaced
/// wholesale by Emit when the instance sent a TXT record.
/// </summary>
public class SOLNOTECMdnsService
{
    private string _name;
    private string _service;
    private string _host;
    private string _address;
    private int _port;
    private Dictionary<string, string> _txt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public string Name { get => _name; set => _name = value; }
    public string Service { get => _service; set => _service = value; }
    public string Host { get => _host; set => _host = value; }
    public string Address { get => _address; set => _address = value; }
    public int Port { get => _port; set => _port = value; }
    public Dictionary<string, string> Txt { get => _txt; set => _txt = value; }

    public override string ToString()
    {
        return $"{Name} {Address}:{Port} {Host}";
    }
}

public partial class MdnsBrowser : IDisposable
{
    /// <summary>
    /// Guards every table below, because Browse and OnData (the receive callback) read and write
    /// them from different threads.
    /// </summary>
    private readonly object _lock = new object();
    private string _service;
    /// <summary>
    /// Instance names learned from PTR answers for the requested service.
    /// </summary>
    private HashSet<string> _pending;
    /// <summary>
    /// Instance name to SRV target host; _ports uses the same key.
    /// </summary>
    private Dictionary<string, string> _targets;
    private Dictionary<string, int> _ports;
    /// <summary>
    /// Keyed by host name with the IPv4 address text from A records as value, so a lookup goes
    /// instance to _targets host to this table.
    /// </summary>
    private Dictionary<string, string> _hostAddresses;
    /// <summary>
    /// Instance name to the source address of the datagram that carried its PTR, used when no A
    /// record resolves the host.
    /// </summary>
    private Dictionary<string, string> _addresses;
    private Dictionary<string, Dictionary<string, string>> _txts;
    /// <summary>
    /// Instances already emitted, so each is reported at most once per Browse.
    /// </summary>
    private HashSet<string> _reported;
    private List<SOLNOTECMdnsService> _found;
    private bool _traceRx;

    public Action<string> onConsole;
    public Action<string, Exception> onException;
    public Action<SOLNOTECMdnsService> onFound;
    public bool traceRx { get => _traceRx; set => _traceRx = value; }

    public MdnsBrowser()
    {
    }

    /// <summary>
    /// Blocks for about the given number of seconds and returns what was found; any exception is
    /// passed to onException and the partial list is still returned.
    /// </summary>
    public List<SOLNOTECMdnsService> Browse(string service, int seconds = 3)
    {
        onConsole?.Invoke($"Browse service={service} for {seconds}s");
        var found = new List<SOLNOTECMdnsService>();

        try
        {
            lock (_lock)
            {
                // Assigning the tables under the lock before any socket opens means OnData never
                // sees a half-reset state; e.g. "_http._tcp" becomes "_http._tcp.local".
                _service = ToMdnsName(service);
                _pending = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                _targets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                _ports = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                _hostAddresses = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                _addresses = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                _txts = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
                _reported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                _found = new List<SOLNOTECMdnsService>();
            }

            // Two forms of the same question: the listeners send one with the unicast-response bit
            // set, and the shared receiver sends one without it.
            byte[] unicastQuestion = BuildQuestion(_service, true);
            byte[] multicastQuestion = BuildQuestion(_service, false);
            IPEndPoint destination = new IPEndPoint(IPAddress.Parse("224.0.0.251"), 5353);
            List<MulticastListener> probes = new List<MulticastListener>();

            SOLNOTECUdp rxUdp = new SOLNOTECUdp("224.0.0.251", 5353, true, false, true, true);

            try
            {
                // LocalIpv4Addresses always yields at least IPAddress.Any, so probes is empty only
                // when Create returned null for every address.
                foreach (IPAddress address in LocalIpv4Addresses())
                {
                    MulticastListener probe = MulticastListener.Create(address, this);
                    if (probe != null)
                        probes.Add(probe);
                }

                if (probes.Count == 0)
                    onConsole?.Invoke("No usable IPv4 interface; probing via stack default only");

                rxUdp.traceRx = false;
                rxUdp.onException = OnException;
                rxUdp.onDataBytes = OnData;
                rxUdp.multicastTtl = 255;
                rxUdp.Start();

                Stopwatch elapsed = Stopwatch.StartNew();
                // Send times back off by doubling; for seconds=3, totalMs is 3000 and interval
                // starts at min(1100, 1000)=1000, so questions go out at 0 ms and about 1000 ms,
                // then the loop sleeps 2000 ms and stops because interval now covers the rest.
                int totalMs = Math.Max(1, seconds) * 1000;
                int interval = Math.Min(1100, totalMs / 3);

                while (true)
                {
                    foreach (MulticastListener probe in probes)
                        probe.Send(unicastQuestion, destination);

                    if (rxUdp.IsRunning)
                        rxUdp.Send(multicastQuestion, destination);

                    int remain = totalMs - (int)elapsed.ElapsedMilliseconds;
                    if (remain <= 0)
                        break;

                    Thread.Sleep(Math.Min(interval, remain));
                    // Exits once the last sleep used up the remaining time, avoiding one more send
                    // just before the deadline.
                    if (interval >= remain)
                        break;
                    interval *= 2;
                }
            }
            finally
            {
                // Sockets are closed before results are collected, so no OnData call can add
                // records after the final pass below.
                foreach (MulticastListener probe in probes)
                    probe.Dispose();
                rxUdp.Dispose();
            }

            lock (_lock)
            {
                // Instances whose SRV or A record never arrived are still reported, using whatever
                // partial data exists, such as the PTR sender address and port 0.
                foreach (string name in _pending.Where(IsUnreported).ToList())
                    Emit(name);
                found.AddRange(_found);
            }
        }
        catch (Exception e)
        {
            onException?.Invoke("Browse", e);
        }

        onConsole?.Invoke($"Browse done: {found.Count} service(s) found");
        return found;
    }

    public void Dispose()
    {
        onConsole?.Invoke("Dispose");
    }

    /// <summary>
    /// Falls back to the wildcard address so at least one listener is attempted when no interface
    /// is reported.
    /// </summary>
    private List<IPAddress> LocalIpv4Addresses()
    {
        List<IPAddress> addresses = SOLNOTECUdp.localAddresses(true, onConsole, onException)
            .Select(a => a.Address).ToList();

        if (addresses.Count == 0)
            addresses.Add(IPAddress.Any);

        return addresses;
    }

    /// <summary>
    /// Trims spaces and one trailing dot and appends ".local" when absent; a null value becomes
    /// ".local".
    /// </summary>
    private static string ToMdnsName(string value)
    {
        string normalised = (value ?? string.Empty).Trim().TrimEnd('.');
        if (!normalised.EndsWith(".local", StringComparison.OrdinalIgnoreCase))
            return normalised + ".local";
        return normalised;
    }

    /// <summary>
    /// Builds a DNS query with one question: a 12-byte header with only the question count set to
    /// 1, then the name as length-prefixed labels, e.g. "_tcp" as 4 followed by its four bytes.
    /// </summary>
    private static byte[] BuildQuestion(string name, bool unicast)
    {
        List<byte> list = new List<byte>
        {
            // transaction id, flags (opCode=0), qdCount=1, anCount=0, nsCount=0, arCount=0
            0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0,
        };
        foreach (string label in name.Split('.'))
        {
            byte[] d = Encoding.UTF8.GetBytes(label);
            list.Add((byte)d.Length);
            list.AddRange(d);
        }
        list.Add(0);
        // The top bit of the class's high byte is the mDNS unicast-response request; the low byte
        // 1 is class IN.
        list.AddRange(new byte[] { 0, 12, (byte)(unicast ? 0x80 : 0x00), 1 }); // QTYPE=PTR, QCLASS=IN
        return list.ToArray();
    }

    /// <summary>
    /// Parses one response and merges its PTR, SRV, TXT and A records into the tables, then emits
    /// any instance that has just become fully resolved.
    /// </summary>
    private void OnData(IPEndPoint sender, byte[] data)
    {
        if (traceRx)
            onConsole?.Invoke($"Rx {data.Length} bytes from {sender}");

        try
        {
            if (data.Length < 12)
                return;
            // Byte 2 holds the QR flag, which is set only in responses, so queries from other
            // hosts are dropped.
            if ((data[2] & 0x80) == 0)
                return; // not a response

            int qd = (data[4] << 8) | data[5];
            // Answer, authority and additional counts are summed, because SRV, TXT and A records
            // often arrive as additional records.
            int rr = ((data[6] << 8) | data[7]) + ((data[8] << 8) | data[9]) + ((data[10] << 8) | data[11]);
            int p = 12;

            for (int n = 0; n < qd; n++)
            {
                DnsName(data, ref p);
                // Skips the question's 2-byte type and 2-byte class.
                p += 4;
            }

            lock (_lock)
            {
                // Packets that arrive before Browse has set a service are ignored.
                if (_service == null)
                    return; // no browse in progress

                // Every record needs 10 fixed bytes after its name (type, class, TTL, data
                // length), so parsing stops when a truncated packet cannot hold them.
                for (int n = 0; n < rr && p + 10 <= data.Length; n++)
                {
                    string name = DnsName(data, ref p);
                    if (p + 10 > data.Length)
                        break;
                    ushort type = (ushort)((data[p] << 8) | data[p + 1]);
                    int rdLength = (data[p + 8] << 8) | data[p + 9];
                    p += 10;
                    int rd = p;
                    // A record whose data runs past the packet ends parsing, but records already
                    // stored stay.
                    if (rd + rdLength > data.Length)
                        return;

                    switch (type)
                    {
                        case 12: // PTR -- announce of an instance of the requested service
                            if (name.Equals(_service, StringComparison.OrdinalIgnoreCase))
                            {
                                // The PTR data is the instance name, and the sender's address is
                                // kept as a fallback address for it.
                                int rp = rd;
                                string instance = DnsName(data, ref rp);
                                _pending.Add(instance);
                                _addresses[instance] = sender.Address.ToString();
                            }
                            break;

                        case 33: // SRV -- instance -> host, port
                            if (rdLength >= 6)
                            {
                                // SRV data is priority, weight and port (2 bytes each) followed by
                                // the target name, so the port is read at offset 4 and the name
                                // from offset 6.
                                int rp = rd + 6;
                                _ports[name] = (data[rd + 4] << 8) | data[rd + 5];
                                _targets[name] = DnsName(data, ref rp);
                            }
                            break;

                        case 16: // TXT -- instance -> key=value pairs
                            {
                                Dictionary<string, string> txt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                                int rp = rd;
                                // TXT data is a series of length-prefixed strings; one without '='
                                // maps to an empty value, and a repeated key keeps its last value.
                                while (rp < rd + rdLength)
                                {
                                    byte length = data[rp++];
                                    // The read is clamped to the record's end, while rp still
                                    // advances by the full length, which ends the loop on a
                                    // malformed entry.
                                    string pair = Encoding.UTF8.GetString(data, rp, Math.Min(length, rd + rdLength - rp));
                                    int equals = pair.IndexOf('=');
                                    rp += length;
                                    if (pair.Length == 0)
                                        continue;
                                    txt[equals < 0 ? pair : pair.Substring(0, equals)] =
                                        equals < 0 ? string.Empty : pair.Substring(equals + 1);
                                }
                                _txts[name] = txt;
                            }
                            break;

                        case 1: // A -- hostname -> IPv4
                            // Only 4-byte data is taken as an IPv4 address.
                            if (rdLength == 4)
                                _hostAddresses[name] = new IPAddress(new byte[] { data[rd], data[rd + 1], data[rd + 2], data[rd + 3] }).ToString();
                            break;
                    }

                    // Resyncs on the next record using the declared length, whatever the case
                    // above consumed.
                    p = rd + rdLength;
                }

                // IsResolvable guarantees a _targets entry, so the indexer below cannot throw; an
                // instance is emitted as soon as its SRV target has an A record.
                foreach (string instance in _pending.Where(IsResolvable).ToList())
                {
                    if (_hostAddresses.ContainsKey(_targets[instance]))
                        Emit(instance);
                }
            }
        }
        catch (Exception e)
        {
            onException?.Invoke("OnData", e);
        }
    }

    /// <summary>
    /// Must run under _lock. It builds the result, records it in _reported and _found, and invokes
    /// onFound while the lock is still held.
    /// </summary>
    private void Emit(string instance)
    {
        _targets.TryGetValue(instance, out string host);
        _txts.TryGetValue(instance, out Dictionary<string, string> txt);
        string address;
        // The address prefers the A record of the SRV host and otherwise uses the PTR sender
        // address; the port stays 0 when no SRV record arrived.
        if (host == null || !_hostAddresses.TryGetValue(host, out address))
            _addresses.TryGetValue(instance, out address);
        _ports.TryGetValue(instance, out int port);

        // strip ".<_service>" from the end of the instance name
        string display = instance.EndsWith("." + _service, StringComparison.OrdinalIgnoreCase)
            ? instance.Substring(0, instance.Length - _service.Length - 1)
            : instance;

        // Name is the instance minus its service suffix, e.g. "Kitchen._http._tcp.local" becomes
        // "Kitchen".
        SOLNOTECMdnsService result = new SOLNOTECMdnsService
        {
            Name = display,
            Service = _service,
            Host = host ?? string.Empty,
            Address = address ?? string.Empty,
            Port = port,
        };

        if (txt != null)
            result.Txt = txt;

        _reported.Add(instance);
        _found.Add(result);
        onConsole?.Invoke($"Found {result}");

        // A throwing handler is reported but does not stop parsing or browsing.
        try
        {
            onFound?.Invoke(result);
        }
        catch (Exception e)
        {
            onException?.Invoke("onFound", e);
        }
    }

    /// <summary>
    /// Reads a possibly compressed name starting at p and moves p past the name's bytes at its
    /// original position, not past any data a pointer leads to.
    /// </summary>
    private static string DnsName(byte[] data, ref int p)
    {
        List<string> labels = new List<string>();
        int o = p;
        bool jumped = false;

        // The cap of 64 steps stops endless pointer loops in a malformed packet; a label that runs
        // past the end also stops reading and returns what was read.
        for (int guard = 0; guard < 64 && o < data.Length; guard++)
        {
            byte length = data[o];
            if (length == 0)
            {
                o++;
                break;
            }
            // A length byte with both top bits set begins a 2-byte pointer whose low 14 bits give
            // an offset from the packet start.
            if ((length & 0xC0) == 0xC0)
            {
                if (o + 1 >= data.Length)
                    break;
                // Only the first pointer sets p; e.g. a label followed by C0 0C leaves p just
                // after those two bytes, while later pointers only move o.
                if (!jumped)
                    p = o + 2; // resume reading the outer name after its first pointer
                jumped = true;
                o = ((length & 0x3F) << 8) | data[o + 1];
            }
            else
            {
                if (o + 1 + length > data.Length)
                    break;
                labels.Add(Encoding.UTF8.GetString(data, o + 1, length));
                o += length + 1;
            }
        }

        // Without a pointer, p ends just past the terminating zero byte.
        if (!jumped)
            p = o;

        return string.Join(".", labels);
    }

    private void OnException(string message, Exception e)
    {
        onConsole?.Invoke("mdns: " + e.Message);
    }

    private bool IsUnreported(string name)
    {
        return !_reported.Contains(name);
    }

    private bool IsResolvable(string name)
    {
        return !_reported.Contains(name) && _targets.ContainsKey(name);
    }

    private sealed partial class MulticastListener : IDisposable
    {
        private readonly Socket _socket;
        private readonly MdnsBrowser _owner;
        private readonly IPAddress _address;
        /// <summary>
        /// Volatile because Dispose clears it from another thread than the one running Run.
        /// </summary>
        private volatile bool _running = true;

        /// <summary>
        /// Private, so instances come only from Create; each starts its own background thread that
        /// does not block process exit.
        /// </summary>
        private MulticastListener(Socket socket, IPAddress address, MdnsBrowser owner)
        {
            _socket = socket;
            _address = address;
            _owner = owner;

            Thread thread = new Thread(Run)
            {
                IsBackground = true,
                Name = $"SOLNOTECMdnsProbe-{address}",
            };
            thread.Start();
        }

        /// <summary>
        /// Clears the run flag, then closes the socket; any error while closing is ignored.
        /// </summary>
        public void Dispose()
        {
            _running = false;
            try
            {
                _socket.Close();
            }
            catch
            {
            }
        }
    }
}
