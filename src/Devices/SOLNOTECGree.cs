/*
 * Discovers indoor air-conditioner units on the local network and keeps their state current over
 * UDP. Link parses extra scan addresses, creates the shared command queue, runs discovery and then
 * starts a polling timer whose ticks call poll. Discovery scans for gateways, binds each new one
 * with a handshake that yields its session key, lists its indoor units, and wraps each unit in a
 * GreeUnit that is queried once and reported through onAdd. Every network exchange goes through
 * request, which opens its own socket for each round trip. The parents dictionary, each parent's
 * unit list and the bind attempt counts are shared by the Link, polling and queue threads and are
 * only touched under sync, while network calls run outside it on snapshots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// A linked collection of Gree indoor units, reached over the gateways' local UDP protocol.
    /// 
    /// Linking:
    /// - a UDP scan finds each gateway and its identity (mac), held per mac as one parent
    /// - for each parent, a bind handshake obtains its session key
    /// - its indoor units are listed; a parent without sub units is its own indoor unit
    /// - each unit is then polled with a status read, and commands are queued and sent one at a time.
    /// 
    /// After SOLNOTECGree.cMisses consecutive missed polls a unit is marked unavailable, and any failed poll
    /// triggers a rescan.
    /// </summary>
    public class SOLNOTECGree : IDisposable
    {
        /// <summary>
        /// The UDP scan window per attempt.
        /// </summary>
        public const int cScanMs = 3000;

        /// <summary>
        /// How long to wait for a reply.
        /// </summary>
        public const int cReplyMs = 3000;
        /// <summary>
        /// Missed polls of one unit before it is marked unavailable.
        /// </summary>
        public const int cMisses = 2;
        /// <summary>
        /// A full rescan is forced every this many polls, even when every unit is healthy.
        /// </summary>
        public const int cRescanPolls = 10;
        /// <summary>
        /// Failed handshakes or listings of a new gateway before it is left out of further scans.
        /// </summary>
        public const int cBindScans = 3;

        /// <summary>
        /// Replaced on every Link and started only after discovery finishes; each timeout calls
        /// poll.
        /// </summary>
        SOLNOTECPolling polling;
        /// <summary>
        /// One queue for the engine's lifetime, created on the first Link; it runs queued actions
        /// one at a time, so commands and single-unit refreshes to any unit never overlap. Dispose
        /// closes it and sets it to null.
        /// </summary>
        PCQueue<Action> queue;
        /// <summary>
        /// Volatile because Dispose sets it on one thread while the discovery and polling loops
        /// read it on others; those loops check it between gateways and between units so they can
        /// stop early.
        /// </summary>
        volatile bool disposed;
        /// <summary>
        /// Counts only polls in which no unit missed, because the rescan test short-circuits on a
        /// failed poll before incrementing it.
        /// </summary>
        int pollCount;

        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<string> onError;

        public Action<SOLNOTECBaseDevice> onAdd;
        public Action<SOLNOTECBaseDevice> onUpdate;

        public Action onBegin;
        public Action onEnd;

        /// <summary>
        /// Celsius when true, Fahrenheit when false. Delivered to every unit; changing it requires a fresh Link.
        /// </summary>
        bool centigrade;

        public bool isCentigrade { get { return centigrade; } }

        void setCentigrade(bool value)
        {
            centigrade = value;
        }

        /// <summary>
        /// Polling interval in whole seconds.
        /// </summary>
        public int pollingSeconds
        {
            // Read only when Link starts a new timer, so a change takes effect on the next Link
            // and not on the running one.
            get
            {
                return pollSeconds;
            }

            set
            {
                pollSeconds = value;
            }
        }

        int pollSeconds = 30;
        /// <summary>
        /// The gateway's local UDP port, 7000 by default. Every unit on a gateway shares it.
        /// </summary>
        public int port
        {
            // Used as the destination port for broadcast scans and as the default for addresses
            // given without a port; later requests go to the endpoint that each gateway's scan
            // reply came from.
            get
            {
                return udpPort;
            }

            set
            {
                udpPort = value;
            }
        }

        int udpPort = GreeProtocol.cPort;
        /// <summary>
        /// The panel display light, pushed to each unit as it is added and after every successful poll, so an
        /// override is re-applied rather than left to drift. Null leaves the unit's setting alone.
        /// </summary>
        public bool? displayLight
        {
            get
            {
                return light;
            }

            set
            {
                light = value;
            }
        }

        bool? light;

        /// <summary>
        /// Guards parents, every parent's units list and bindAttempts; it is held only for
        /// in-memory work and never across a network round trip.
        /// </summary>
        readonly object sync = new object();
        /// <summary>
        /// Serializes discovery, so a rescan started by poll cannot run alongside the one started
        /// by Link.
        /// </summary>
        readonly object discoverLock = new object();
        /// <summary>
        /// Parents keyed by their UDP mac.
        /// </summary>
        readonly Dictionary<string, DeviceEntry> parents = new Dictionary<string, DeviceEntry>();
        /// <summary>
        /// Serializes whole Link calls, so one Link's teardown and rediscovery finish before the
        /// next begins.
        /// </summary>
        readonly object linkLock = new object();
        /// <summary>
        /// Failed handshake or listing counts per mac, for gateways not yet linked. An entry is
        /// removed when its gateway links, and every Link clears the whole map, so each Link gives
        /// rejected gateways a fresh set of cBindScans tries.
        /// </summary>
        readonly Dictionary<string, int> bindAttempts = new Dictionary<string, int>();
        /// <summary>
        /// Each Link replaces this list as a whole rather than editing it, so a scan loop already
        /// iterating the old list is unaffected.
        /// </summary>
        List<IPEndPoint> extraTargets = new List<IPEndPoint>();

        /// <summary>
        /// The indoor units of every linked gateway, as one collection.
        /// </summary>
        public List<GreeUnit> units
        {
            get
            {
                lock (sync)
                {
                    // Returns a new list built under the lock, so the caller can enumerate it
                    // while discovery adds units.
                    return parents.Values.SelectMany(p => p.units).ToList();
                }
            }
        }

        /// <summary>
        /// Sets the console callback of the engine, every unit, and the command queue.
        /// </summary>
        public void setConsole(Action<string> console)
        {
            onConsole = console;
            lock (sync)
            {
                // Units added later get onConsole when addUnits creates them, so only existing
                // ones need updating here.
                foreach (GreeUnit u in parents.Values.SelectMany(p => p.units))
                {
                    u.onConsole = console;
                }
            }

            if (queue != null)
            {
                queue.onConsole = console;
            }
        }

        /// <summary>
        /// Links the gateways. addresses are extra addresses to scan besides the broadcast - one {ip} or
        /// {ip}:{port}, or a list of several separated by commas, semicolons, spaces or new lines. A port here
        /// overrides port.
        /// </summary>
        public void Link(string addresses, bool celsius)
        {
            onConsole?.Invoke(string.Format("$$> Link {0} {1}", addresses, celsius));
            // A disposed engine ignores Link entirely, without firing onBegin or onEnd.
            if (disposed)
            {
                return;
            }

            lock (linkLock)
            {
                onBegin?.Invoke();
                try
                {
                    // The old timer is stopped before rediscovery, so its poll does not keep
                    // firing while the engine is being relinked.
                    polling?.Dispose();
                    polling = null;
                    extraTargets = parseAddresses(addresses);
                    setCentigrade(celsius);
                    lock (sync)
                    {
                        // Existing units keep their parents and are given the new scale directly;
                        // clearing the attempt counts affects only gateways not yet linked.
                        bindAttempts.Clear();
                        foreach (GreeUnit u in parents.Values.SelectMany(p => p.units))
                        {
                            u.SetCentigrade(celsius);
                        }
                    }

                    if (queue == null)
                    {
                        // Reused across Links; each dequeued item is simply invoked on the queue's
                        // own thread.
                        queue = new PCQueue<Action>("GreeUnit", ThreadPriority.Normal, 100)
                        {
                            onConsole = onConsole,
                            onException = onException,
                            onDequeued = a => a()
                        };
                    }

                    // Runs synchronously, so a Link returns only after every gateway that replied
                    // has been scanned, bound and listed, and every new unit has been queried
                    // once.
                    discover();

                    // created only once discovery is done; each Link makes a fresh one.
                    SOLNOTECPolling timer = new SOLNOTECPolling();
                    timer.onTimedout = poll;
                    polling = timer;
                    timer.Start(pollingSeconds);
                    // Dispose may run while discovery is in progress, and at that moment polling
                    // is still null, so Dispose cannot stop this timer. The timer just started and
                    // the queue are therefore torn down here instead of being left running.
                    if (disposed)
                    {
                        timer.Dispose();
                        polling = null;
                        queue?.Dispose();
                        queue = null;
                    }
                }
                catch (Exception ex)
                {
                    // A failure anywhere in the sequence is reported, and onEnd still fires below,
                    // so every onBegin is matched by an onEnd.
                    onException?.Invoke("$$> LINK", ex);
                }

                onEnd?.Invoke();
            }
        }

        List<IPEndPoint> parseAddresses(string addresses)
        {
            onConsole?.Invoke("$$> parsing: " + addresses);
            List<IPEndPoint> list = new List<IPEndPoint>();
            // Entries that fail isAddress are reported through onError and skipped, so one bad
            // entry does not reject the rest.
            foreach (string item in listed(addresses))
            {
                if (!isAddress(item))
                {
                    onError?.Invoke("$$> '" + item + "' is not an address, it will be ignored");
                    continue;
                }

                // isAddress has already ensured at most one colon and a port in range, so the
                // int.Parse here cannot fail. For example "{ip}:7001" gives port 7001, and a bare
                // "{ip}" gives port.
                string[] part = item.Split(':');
                list.Add(new IPEndPoint(IPAddress.Parse(part[0]), part.Length == 2 ? int.Parse(part[1]) : port));
            }

            return list;
        }

        public static List<string> listed(string addresses)
        {
            // Null is treated as empty and yields an empty list. For example "a, b;c" splits into
            // three entries, because the space after the comma is itself a separator and empty
            // pieces are dropped.
            return (addresses ?? string.Empty).Split(new char[] { ',', ';', ' ', '\t', '\r', '\n' },
                       StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToList();
        }

        public static bool isAddress(string text)
        {
            // Accepts only dotted IPv4 text with an optional port from 1 to 65535. IPv6 text
            // splits into more than two parts on ':' and is rejected, as are a port of 0 and a
            // host name. The three-dot check also rejects short forms such as "10.1", which
            // IPAddress.TryParse would otherwise accept.
            string[] part = (text ?? string.Empty).Trim().Split(':');
            return part.Length <= 2 && part[0].Count(c => c == '.') == 3 &&
                   IPAddress.TryParse(part[0], out IPAddress ip) &&
                   (part.Length == 1 || (int.TryParse(part[1], out int p) && p > 0 && p < 65536));
        }

        void discover()
        {
            onConsole?.Invoke("$$> discover");
            lock (discoverLock)
            {
                discoverSeries();
            }
        }

        void discoverSeries()
        {
            onConsole?.Invoke("$$> discoverSeries");
            // sequential on purpose: one gateway is scanned, bound and listed before the next.
            foreach (ScanResult scan in scanGateways())
            {
                if (disposed)
                {
                    return;
                }

                DeviceEntry parent;
                lock (sync)
                {
                    // A gateway that is already linked never repeats its handshake; only its
                    // endpoint is refreshed, so a gateway that changed address keeps its key and
                    // its units.
                    if (parents.TryGetValue(scan.mac, out parent))
                    {
                        if (!parent.endpoint.Equals(scan.endpoint))
                        {
                            onConsole?.Invoke("$$> [" + scan.mac + "] moved to " + scan.endpoint);
                        }

                        parent.endpoint = scan.endpoint;
                    }

                    // a gateway that never binds is retried a few times and then left out rather than
                    // hammered on every scan.
                    else if (bindAttempts.TryGetValue(scan.mac, out int tries) && tries >= cBindScans)
                    {
                        continue;
                    }
                }

                // a parent already ported is re-scanned for indoor units it now reports that it did not before.
                if (parent != null)
                {
                    // For example, a parent whose scan reported 4 sub units but which has only 3
                    // listed is listed again; subUnitCount keeps the value from its first scan.
                    if (parent.subUnitCount > 0 && parent.units.Count < parent.subUnitCount)
                    {
                        addUnits(parent, listDevices(parent));
                    }

                    continue;
                }

                // A new gateway is not stored in parents until it has both bound and listed at
                // least one unit, so a failing gateway is retried from scratch on each scan.
                parent = new DeviceEntry
                {
                    mac = scan.mac, endpoint = scan.endpoint, label = scan.name, productCode = scan.model, productVersion = scan.firmware, subUnitCount = scan.unitCount
                };
                if (!handshake(parent, scan.cipher))
                {
                    // countAttempt returns the updated count, so with cBindScans at 3 the error is
                    // reported once, on the third failure, and the fourth scan skips the mac at
                    // the check above.
                    if (countAttempt(parent.mac) == cBindScans)
                    {
                        onError?.Invoke("$$> '" + scan.mac + "' at " + scan.endpoint.Address +
                                        " never accepted the handshake, the indoor units behind it will never be found");
                    }

                    continue;
                }

                List<string> subs;

                // a gateway without sub units answers for its indoor unit at its own mac.
                if (parent.subUnitCount <= 0)
                {
                    subs = new List<string> { parent.mac };
                }
                else
                {
                    subs = listDevices(parent);
                }

                // a listless gateway is treated exactly like a gateway that never bound - retried a few times
                // and then left out.
                if (subs.Count == 0)
                {
                    if (countAttempt(parent.mac) == cBindScans)
                    {
                        onError?.Invoke("$$> '" + scan.mac + "' never reported any indoor units");
                    }

                    continue;
                }

                lock (sync)
                {
                    // A successful link clears the failure count for this mac.
                    bindAttempts.Remove(parent.mac);
                    // The parent is stored before its units are added and queried, so parentFor
                    // can already find it for any command issued from onAdd.
                    parents[parent.mac] = parent;
                }

                onConsole?.Invoke("$$> add " + parent);
                addUnits(parent, subs);
            }
        }

        int countAttempt(string mac)
        {
            onConsole?.Invoke("$$>   attempt " + mac);
            int result;
            lock (sync)
            {
                bindAttempts.TryGetValue(mac, out result);
                // A mac seen for the first time reads as 0 and is stored as 1.
                bindAttempts[mac] = result = result + 1;
            }

            return result;
        }

        void addUnits(DeviceEntry entry, List<string> ids)
        {
            onConsole?.Invoke(string.Format("$$>   actionParent {0} -> {1} indoor units", entry.mac, ids.Count));
            List<GreeUnit> list = new List<GreeUnit>();
            lock (sync)
            {
                // a unit already ported is never ported again.
                foreach (string id in ids)
                {
                    if (entry.units.Any(u => u.ID == id))
                    {
                        continue;
                    }

                    // Sub units are numbered by their position in the parent's list. For example,
                    // the first unit of a gateway whose unnamed mac ends in 3abc is named "GREE
                    // 3ABC Unit 1", while a gateway without sub units uses the gateway name alone.
                    string name = entry.subUnitCount > 0
                        ? string.Format("{0} Unit {1}", parentName(entry), entry.units.Count + 1) : parentName(entry);
                    GreeUnit unit = new GreeUnit(this, id, entry.mac, name, entry.productCode, entry.productVersion, isCentigrade);
                    unit.onConsole = onConsole;
                    unit.onException = onException;
                    unit.Address = entry.endpoint.Address.ToString();
                    entry.units.Add(unit);
                    list.Add(unit);
                }
            }

            // each new unit is polled once before it is reported.
            foreach (GreeUnit unit in list)
            {
                // Units are queried outside sync, since each query is a network round trip that
                // can take up to cReplyMs.
                query(entry, unit);
                applyLight(entry, unit);
                // onAdd fires even when the first query went unanswered; that miss already counts
                // towards cMisses.
                onAdd?.Invoke(unit);
            }
        }

        static string parentName(DeviceEntry entry)
        {
            // a gateway with no name of its own is named after the end of its mac.
            string tail = entry.mac.Length > 4 ? entry.mac.Substring(entry.mac.Length - 4).ToUpperInvariant() : entry.mac.ToUpperInvariant();
            if (!string.IsNullOrEmpty(entry.label) && !entry.label.Equals(entry.mac, StringComparison.OrdinalIgnoreCase))
            {
                return entry.label;
            }

            return "GREE " + tail;
        }

        List<ScanResult> scanGateways()
        {
            onConsole?.Invoke("$$>   scan");
            Dictionary<string, ScanResult> result = new Dictionary<string, ScanResult>();
            try
            {
                // One listening socket receives the replies from every gateway for the whole scan
                // window.
                using (SOLNOTECUdp udp = new SOLNOTECUdp("0.0.0.0", port, false, false, true, true))
                {
                    udp.localPort = 0;
                    udp.traceRx = false;
                    udp.onConsole = onConsole;
                    udp.onException = onException;
                    // Replies arrive on the socket's receive thread while the sending loop sleeps,
                    // hence the lock on result. A gateway that answers twice is kept once, with
                    // its last reply.
                    udp.onDataString = (ip, s) =>
                    {
                        ScanResult found = parseScan(ip, s);
                        if (found != null)
                        {
                            lock (result)
                            {
                                result[found.mac] = found;
                            }
                        }
                    };
                    udp.Start();
                    // the scan goes to every broadcast target and to every configured address, twice.
                    string scan = GreeProtocol.scan();
                    List<IPEndPoint> targets = SOLNOTECUdp.broadcastTargets(port, onConsole, onException);
                    for (int round = 0; round < 2; round++)
                    {
                        foreach (IPEndPoint e in targets)
                        {
                            udp.Send(scan, e);
                        }

                        foreach (IPEndPoint e in extraTargets)
                        {
                            udp.Send(scan, e);
                        }

                        // The two waits add up to cScanMs, and replies to both rounds are
                        // collected throughout.
                        Thread.Sleep(round == 0 ? 1000 : 2000);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure part way through keeps whatever replies were already collected, so
                // discovery carries on with those.
                onException?.Invoke("$$>   scan", ex);
            }

            lock (result)
            {
                onConsole?.Invoke(string.Format("$$>   actionScan -> {0} gateways", result.Count));
                return result.Values.ToList();
            }
        }

        // a reply that is not a scan result is ignored.
        ScanResult parseScan(IPEndPoint endpoint, string data)
        {
            onConsole?.Invoke(string.Format("$$>   [{0}] scan", endpoint));
            GreeCipher generation;
            JObject scan = GreeProtocol.unpackScan(data, out generation);
            // A reply that cannot be unpacked, or whose t field is not scan, is not a gateway
            // announcement and is dropped. The cipher generation that unpacked the reply is passed
            // on to the handshake.
            if (scan == null || GreeProtocol.text(scan["t"]) != "scan")
            {
                return null;
            }

            // The mac is lowercased so that dictionary keys and the sub unit IDs from listDevices
            // compare consistently; cid is used when mac is missing.
            string mac = (GreeProtocol.text(scan["mac"]) ?? GreeProtocol.text(scan["cid"]) ?? string.Empty)
                         .ToLowerInvariant();
            if (mac.Length == 0)
            {
                return null;
            }

            onConsole?.Invoke(string.Format("$$>     {0} generation {1} {2}", endpoint, generation, scan.ToString(Newtonsoft.Json.Formatting.None)));
            // A missing or unparsable subCnt leaves subCount at 0, which discoverSeries treats as
            // a gateway that is its own indoor unit.
            int.TryParse(GreeProtocol.text(scan["subCnt"]) ?? "0", out int subCount);
            return new ScanResult
            {
                mac = mac,
                endpoint = endpoint,
                name = GreeProtocol.text(scan["SickDetail"]) ?? string.Empty,
                model = GreeProtocol.text(scan["SoftModel"]) ?? string.Empty,
                firmware = GreeProtocol.text(scan["HardModel"]) ?? string.Empty,
                cipher = generation,
                unitCount = subCount
            };
        }

        bool handshake(DeviceEntry entry, GreeCipher cipher)
        {
            onConsole?.Invoke(string.Format("$$>   [{0}] handshake via generation {1}", entry, cipher));
            // a gateway is asked twice before the other generation is tried.
            foreach (GreeCipher g in new GreeCipher[] { cipher, cipher, cipher == GreeCipher.V1 ? GreeCipher.V2 : GreeCipher.V1 })
            {
                // The bind request is encrypted with the generation's generic key, since no
                // session key exists yet.
                JObject answer = request(entry.endpoint, GreeProtocol.bind(entry.mac, g), GreeProtocol.genericKey(g), g);
                string key = GreeProtocol.text(answer?["key"]) ?? string.Empty;
                if (GreeProtocol.text(answer?["t"]) == "dev" && (key.Length == 16 || key.Length == 24 || key.Length == 32))
                {
                    entry.cipher = g;
                    entry.key = key;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The indoor units a gateway reports, paging forward until the reported total is reached, capped at
        /// 52 reads and 256 units in case the total is ever wrong.
        /// </summary>
        List<string> listDevices(DeviceEntry entry)
        {
            onConsole?.Invoke(string.Format("$$>   [{0}] actionDevices", entry));
            List<string> result = new List<string>();
            // result.Count doubles as the offset of the next page, so each request asks for units
            // after those already collected; duplicate IDs from overlapping pages are dropped.
            for (int i = 0; i < 52 && result.Count < 256; i++)
            {
                JObject devices = request(entry.endpoint, GreeProtocol.subDev(entry.mac, result.Count, entry.key, entry.cipher), entry.key, entry.cipher);
                JArray subs = devices?["dev"] as JArray;
                if (subs == null || subs.Count == 0)
                {
                    break;
                }

                foreach (JToken d in subs)
                {
                    string id = (GreeProtocol.text(d["mac"]) ?? string.Empty).ToLowerInvariant();
                    if (id.Length > 0 && !result.Contains(id))
                    {
                        result.Add(id);
                    }
                }

                int total;
                // For example, with a total of 20 and 8 units per page, the reads start at 0, 8
                // and 16 and stop at 20. A missing total reads as 0 and stops after the first
                // page, and an empty or failed page stops at once.
                if (!int.TryParse(GreeProtocol.text(devices["page_sub_total"]) ?? "0", out total) ||
                    result.Count >= total)
                {
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// The poll itself. Units are polled in turn; after SOLNOTECGree.cMisses consecutive missed polls a unit is
        /// marked unavailable, which fires onUpdate. Any failed poll, and every SOLNOTECGree.cRescanPolls polls
        /// otherwise, triggers a rescan.
        /// </summary>
        void poll()
        {
            onConsole?.Invoke("$$> actionPoll");
            if (disposed)
            {
                return;
            }

            List<KeyValuePair<DeviceEntry, GreeUnit>> list;
            lock (sync)
            {
                // The pairs are copied under sync so the network reads below run without holding
                // it.
                list = parents.Values.SelectMany(a => a.units.Select(u => new KeyValuePair<DeviceEntry, GreeUnit>(a, u))).ToList();
            }

            bool fail = false;
            bool reachable = false;
            foreach (KeyValuePair<DeviceEntry, GreeUnit> kv in list)
            {
                if (disposed)
                {
                    return;
                }

                // A unit that misses is skipped for the light update, and one miss anywhere marks
                // the whole poll as failed.
                if (!query(kv.Key, kv.Value))
                {
                    fail = true;
                    continue;
                }

                reachable = true;
                applyLight(kv.Key, kv.Value);
            }

            // One answering unit counts the poll as a success for the timer. Only a poll where
            // units existed and none answered is reported as failed, and a poll with no units
            // reports neither.
            if (reachable)
            {
                polling?.Succeeded();
            }
            else if (fail)
            {
                polling?.Failed();
            }

            // With cRescanPolls at 10, a healthy engine rescans on every tenth poll with no
            // misses, while any miss rescans at once without advancing the count.
            if (fail || ++pollCount % cRescanPolls == 0)
            {
                discover();
            }
        }

        /// <summary>
        /// A status read of one unit. Returns false when the unit did not answer.
        /// </summary>
        bool query(DeviceEntry entry, GreeUnit unit)
        {
            onConsole?.Invoke("$$>   actionQuery " + unit.ID);
            // GreeUnit.StatusKeys decides which values are read, and the reply must be of type res
            // to count as an answer.
            JObject status = request(entry.endpoint, GreeProtocol.status(entry.mac, unit.ID, GreeUnit.StatusKeys, entry.key, entry.cipher), entry.key,
                                 entry.cipher);
            if (GreeProtocol.text(status?["t"]) == "res")
            {
                bool was = unit.isAvailable;
                // onUpdate fires when ApplyStatus reports a change, or when the unit was
                // unavailable before this read, so a unit coming back is announced even when its
                // values are unchanged.
                if (unit.ApplyStatus(GreeProtocol.values(status)) || !was)
                {
                    onUpdate?.Invoke(unit);
                }

                return true;
            }

            // The count kept through GetMisses and SetMisses grows by one per missed read. With
            // cMisses at 2, the first miss changes nothing visible, and the second marks the unit
            // unavailable and fires onUpdate once; later misses fire nothing more while the unit
            // stays unavailable.
            int misses = unit.GetMisses() + 1;
            unit.SetMisses(misses);
            if (misses >= cMisses && unit.isAvailable)
            {
                unit.isAvailable = false;
                onUpdate?.Invoke(unit);
            }

            return false;
        }

        void applyLight(DeviceEntry entry, GreeUnit unit)
        {
            onConsole?.Invoke("$$> setLight " + unit.ID);
            // Applied only when displayLight is set, the unit reports the TemUn key and its
            // current light differs, so a unit that already matches is left alone and nothing is
            // sent on every poll.
            if (displayLight is bool light && unit.HasKey("TemUn") && unit.displayLight != light)
            {
                unit.setDisplayLight(light);
            }
        }

        /// <summary>
        /// An immediate poll, for a UI that wants the live values without waiting out the interval.
        /// </summary>
        public void Refresh()
        {
            onConsole?.Invoke("$$> Refresh");
            // Does nothing before the first Link or after Dispose, when polling is null.
            polling?.PollNow();
        }

        /// <summary>
        /// One indoor unit right now, queued behind any command already in flight so the two round trips
        /// cannot interleave.
        /// </summary>
        public void Refresh(GreeUnit u)
        {
            onConsole?.Invoke("$$> Refresh " + u?.ID);
            if (parentFor(u) is DeviceEntry entry)
            {
                // The refresh runs later on the queue thread and is dropped when the unit's
                // gateway is not linked or the queue is gone; its result is reported only through
                // onUpdate.
                queue?.TryEnqueue(() => query(entry, u));
            }
        }

        /// <summary>
        /// Pushes one or more name/value pairs to an indoor unit through the command queue.
        /// </summary>
        internal void SendCommand(GreeUnit unit, string[] names, int[] values)
        {
            onConsole?.Invoke("$$> Command " + unit.ID + " " + string.Join(",", names) + " " + string.Join(",", values));
            DeviceEntry parent = parentFor(unit);
            // The queue is read once into a local, so a concurrent Dispose, which sets the field
            // to null, cannot null it between the check and the enqueue.
            PCQueue<Action> commands = queue;
            if (parent == null || commands == null)
            {
                return;
            }

            // a closed queue must report rejection, not silently accept the work and never run it.
            if (!commands.TryEnqueue(() => runCommand(parent, unit, names, values)))
            {
                onConsole?.Invoke("$$> Command " + unit.ID + " rejected, command queue closed");
            }
        }

        void runCommand(DeviceEntry entry, GreeUnit unit, string[] names, int[] values)
        {
            onConsole?.Invoke("$$>   actionCommand " + unit.ID + " " + string.Join(",", names));
            // A sub unit is addressed by its own ID through its gateway mac, while a standalone
            // unit passes null and is addressed by the gateway alone.
            string sub = unit.isSubUnit ? unit.ID : null;
            JObject result = request(entry.endpoint, GreeProtocol.command(entry.mac, sub, names, values, entry.key, entry.cipher), entry.key,
                                 entry.cipher);
            if (GreeProtocol.text(result?["t"]) != "cmd")
            {
                // offline, or the gateway refused - the caller learns immediately rather than waiting on the
                // next poll.
                onConsole?.Invoke("$$>   actionCommand " + unit.ID + " refused");
                onUpdate?.Invoke(unit);
                return;
            }

            // the gateway echoes the values a command wrote - read them rather than assuming the request
            // landed as asked.
            Dictionary<string, int> read = GreeProtocol.values(result);
            if (read.Count == 0)
            {
                // an empty echo falls back to the values asked for.
                for (int i = 0; i < names.Length; i++)
                {
                    // Names and values are paired by position, so for example two names with
                    // values 1 and 24 become two entries; values needs at least as many entries as
                    // names.
                    read[names[i]] = values[i];
                }
            }

            // The applied values come from the echo whenever it has any, so the unit reflects what
            // the gateway reports it wrote.
            unit.ApplyStatus(read);
            onUpdate?.Invoke(unit);
        }

        /// <summary>
        /// The gateway parent for a unit, matched by mac, or null where its gateway is not linked.
        /// </summary>
        DeviceEntry parentFor(GreeUnit unit)
        {
            onConsole?.Invoke("$$>   actionParentFor " + unit?.ID);
            if (unit == null)
            {
                return null;
            }

            lock (sync)
            {
                // The lookup uses only the unit's parentMac, so a unit whose gateway is not stored
                // in parents yields null.
                return parents.TryGetValue(unit.parentMac, out DeviceEntry result) ? result : null;
            }
        }

        /// <summary>
        /// One round trip over its own socket, waiting up to cReplyMs for a reply.
        /// </summary>
        JObject request(IPEndPoint endpoint, string payload, string key, GreeCipher cipher)
        {
            onConsole?.Invoke(string.Format("$$>   actionRequest {0}", endpoint));
            try
            {
                // The event bridges the socket's receive thread and this waiting thread; both are
                // disposed before returning, whether or not a reply came.
                using (ManualResetEvent received = new ManualResetEvent(false))
                {
                    using (SOLNOTECUdp udp = new SOLNOTECUdp(endpoint.Address.ToString(), endpoint.Port, false, false, false, false))
                    {
                        JObject result = null;

                        // Each round trip opens its own socket, so a request from the queue and
                        // one from the poll never share a receive callback.
                        udp.localPort = 0;
                        udp.traceRx = false;
                        udp.onConsole = onConsole;
                        udp.onException = onException;
                        udp.onDataString = (ip, s) =>
                        {
                            JObject reply = GreeProtocol.read(s, key, cipher);
                            // Only a reply that decrypts with the given key and cipher, and whose
                            // tcid equals GreeProtocol.cClientId, is accepted; anything else is ignored
                            // and the wait continues until cReplyMs.
                            if (reply != null && GreeProtocol.text(reply["tcid"]) == GreeProtocol.cClientId)
                            {
                                result = reply;
                                received.Set();
                            }
                        };
                        udp.Start();
                        udp.Send(payload, endpoint);
                        // The wait's outcome is not checked here, because a timeout leaves result
                        // null, which callers read as no answer.
                        received.WaitOne(cReplyMs);
                        if (result != null)
                        {
                            onConsole?.Invoke(string.Format("$$>     [{0}] {1}", endpoint, result.ToString(Newtonsoft.Json.Formatting.None)));
                        }

                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                // Socket failures are reported and turned into a null result, so callers treat
                // them like a timeout.
                onException?.Invoke(string.Format("$$>   actionRequest {0}", endpoint), ex);
            }

            return null;
        }

        /// <summary>
        /// Stops polling and the command queue.
        /// </summary>
        public void Dispose()
        {
            onConsole?.Invoke("$$> Dispose");
            // Set first so the loops in discovery and poll stop at their next check; a Link
            // already past its own disposed check tears down the timer it starts.
            disposed = true;
            polling?.Dispose();
            queue?.Dispose();
            polling = null;
            queue = null;
        }

        /// <summary>
        /// One reply to a scan, keyed by its lowercase mac. cipher is the generation the reply was
        /// unpacked with, and unitCount is its sub unit count.
        /// </summary>
        sealed class ScanResult
        {
            public string mac;
            public IPEndPoint endpoint;
            public string name;
            public string model;
            public string firmware;
            public GreeCipher cipher;
            public int unitCount;
        }

        /// <summary>
        /// A linked gateway: the endpoint it last answered from, the cipher and session key its
        /// handshake produced, and the units behind it. Its endpoint is updated under sync during
        /// rescans.
        /// </summary>
        sealed class DeviceEntry
        {
            public string mac;
            public IPEndPoint endpoint;
            public string label;
            public string productCode;
            public string productVersion;
            public GreeCipher cipher;
            public string key;
            public int subUnitCount;
            /// <summary>
            /// Only grows: addUnits adds units and none are ever removed, even after they become
            /// unavailable.
            /// </summary>
            public readonly List<GreeUnit> units = new List<GreeUnit>();

            public override string ToString()
            {
                // For example, a gateway with 3 sub units prints its mac, endpoint, cipher, " x3"
                // and its label, while a gateway without sub units omits the x part.
                return string.Format("{0} {1} {2}{3} {4}", mac, endpoint, cipher,
                    subUnitCount > 0 ? string.Format(" x{0}", subUnitCount) : string.Empty, label);
            }
        }
    }
}
