/*
 * An mDNS browse against the mDNS device stand-in and an SSDP search against the SSDP one,
 * then the rules of the mDNS reader on hand-made datagrams (answered to the asker, or sent to the group)
 * while a browse runs, and the address list of a search. Run inside the private namespace (tests/run),
 * where only loopback exists.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using SOLNOTEC.Stubs.Devices;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    [Collection(FixedPorts.Name)]
    public class DiscoveryTests
    {
        const string st = "urn:schemas-upnp-org:device:Test:1";

        [Fact]
        public void BrowseReportsEachInstance()
        {
            // The A record gives 127.0.0.5 while the answers come from 127.0.0.1.
            using (MdnsDevice device = new MdnsDevice("_http._tcp", IPAddress.Parse("127.0.0.5"),
                "Kitchen,kitchen.local,8080,path=/,model=K1", "Hall,hall.local,8081,path=/hall"))
            {
                device.Start();
                List<SOLNOTECMdnsService> found = new MdnsBrowser().Browse("_http._tcp", 1).OrderBy(s => s.Name).ToList();

                Assert.Equal(new[] { "Hall", "Kitchen" }, found.Select(s => s.Name));
                Assert.Equal(("hall.local", "127.0.0.5", 8081, "/hall"), (found[0].Host, found[0].Address, found[0].Port, found[0].Txt["path"]));
                Assert.Equal(("kitchen.local", "127.0.0.5", 8080), (found[1].Host, found[1].Address, found[1].Port));
                Assert.Equal(new Dictionary<string, string> { ["path"] = "/", ["model"] = "K1" }, found[1].Txt);
                Assert.Equal("K1", found[1].Txt["MODEL"]);
            }
        }

        [Fact]
        public void SearchReportsRepliesWithTheirHeaders()
        {
            using (SsdpDevice device = new SsdpDevice(st, "http://127.0.0.1:8080/d.xml", "uuid:1234::" + st, "Test/1.0 UPnP/1.1"))
            {
                device.Start();
                SsdpDiscovery search = new SsdpDiscovery();
                // Through the group only: one reply per round.
                List<SOLNOTECSsdpDevice> found = search.Search(st, 1);

                Assert.Equal(2, found.Count);
                Assert.Equal(("127.0.0.1", st, "uuid:1234::" + st, "http://127.0.0.1:8080/d.xml", "Test/1.0 UPnP/1.1"),
                    (found[0].Address, found[0].ST, found[0].USN, found[0].Location, found[0].Server));
                // Through a given address as well: two more.
                Assert.Equal(4, search.Search(st, 1, new[] { "127.0.0.1" }).Count);
            }
        }

        [Fact]
        public void SearchSkipsUnparsableAddresses()
        {
            using (SsdpDevice device = new SsdpDevice(st, "http://127.0.0.1:8080/d.xml"))
            {
                device.Start();
                List<SOLNOTECSsdpDevice> found = new SsdpDiscovery().Search("ssdp:all", 1, new[] { "not-an-address", null, "", " 127.0.0.1 " });

                Assert.Equal(4, found.Count);
                Assert.All(found, d => Assert.Equal(st, d.ST));
            }
        }

        [Fact]
        public void BrowseReadsCompressedNames()
        {
            // The service name is written once at 12 ("local" at 23); the instance at 40 points back to it,
            // the SRV's owner points to the instance and its target to "local"; the A's owner to the target.
            byte[] packet = Packet(0x84,
                Record(Name("_test._tcp.local"), 12, Label("Packed").Concat(Pointer(12))),
                Record(Pointer(40), 33, new byte[] { 0, 0, 0, 0, 0x1F, 0x90 }.Concat(Label("box")).Concat(Pointer(23))),
                Record(Pointer(67), 1, new byte[] { 127, 0, 0, 7 }));

            SOLNOTECMdnsService found = Assert.Single(BrowseAnsweringAsker(packet));

            Assert.Equal(("Packed", "box.local", "127.0.0.7", 8080), (found.Name, found.Host, found.Address, found.Port));
        }

        [Fact]
        public void BrowseReportsPtrAloneFromItsSenderAndIgnoresQueries()
        {
            // A response with only a PTR, and a query (QR clear) carrying a PTR as a known answer.
            byte[] response = Packet(0x84, Record(Name("_test._tcp.local"), 12, Name("Lonely._test._tcp.local")));
            byte[] query = Packet(0x00, Record(Name("_test._tcp.local"), 12, Name("Ghost._test._tcp.local")));

            SOLNOTECMdnsService found = Assert.Single(BrowseWhileSending(response, query));

            Assert.Equal(("Lonely", "", "127.0.0.9", 0), (found.Name, found.Host, found.Address, found.Port));
        }

        /// <summary>
        /// Browses _test._tcp for a second, sending the datagrams to the group from 127.0.0.9 every 100 ms meanwhile.
        /// </summary>
        static List<SOLNOTECMdnsService> BrowseWhileSending(params byte[][] datagrams)
        {
            Task<List<SOLNOTECMdnsService>> browse = Task.Run(() => new MdnsBrowser().Browse("_test._tcp", 1));
            using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.9"), 0)))
            {
                while (!browse.Wait(100))
                    foreach (byte[] d in datagrams)
                        udp.Send(d, d.Length, "224.0.0.251", 5353);
            }
            return browse.Result;
        }

        /// <summary>
        /// Browses _test._tcp for a second and answers each question that asks for a unicast reply straight
        /// to its asker, so the answer reaches the browser only through the listener that asked.
        /// </summary>
        static List<SOLNOTECMdnsService> BrowseAnsweringAsker(byte[] answer)
        {
            using (Socket group = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ReceiveTimeout = 100 })
            {
                group.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                group.Bind(new IPEndPoint(IPAddress.Any, 5353));
                group.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(IPAddress.Parse("224.0.0.251"), IPAddress.Loopback));
                Task<List<SOLNOTECMdnsService>> browse = Task.Run(() => new MdnsBrowser().Browse("_test._tcp", 1));
                byte[] question = new byte[512];
                while (!browse.IsCompleted)
                {
                    EndPoint asker = new IPEndPoint(IPAddress.Any, 0);
                    try
                    {
                        int n = group.ReceiveFrom(question, ref asker);
                        // A query whose (only) question's class has the unicast-response bit.
                        if ((question[2] & 0x80) == 0 && (question[n - 2] & 0x80) != 0)
                            group.SendTo(answer, asker);
                    }
                    catch (SocketException)
                    {
                        // nothing within 100 ms
                    }
                }
                return browse.Result;
            }
        }

        static byte[] Packet(byte flags, params byte[][] answers) =>
            new byte[] { 0, 0, flags, 0, 0, 0, 0, (byte)answers.Length, 0, 0, 0, 0 }.Concat(answers.SelectMany(a => a)).ToArray();

        static byte[] Record(IEnumerable<byte> name, byte type, IEnumerable<byte> data) =>
            name.Concat(new byte[] { 0, type, 0, 1, 0, 0, 0, 120, 0, (byte)data.Count() }).Concat(data).ToArray();

        static IEnumerable<byte> Label(string label) => new[] { (byte)label.Length }.Concat(Encoding.UTF8.GetBytes(label));

        static IEnumerable<byte> Name(string name) => name.Split('.').SelectMany(Label).Append((byte)0);

        static IEnumerable<byte> Pointer(int offset) => new byte[] { 0xC0, (byte)offset };
    }
}
