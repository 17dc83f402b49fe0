/*
 * The Gree engine against the Gree stand-in on 127.0.0.1, and the rules they rest on:
 * the V1/V2 datagrams, Fahrenheit setpoints, the room temperature offset, missed polls and the
 * addresses Link is given. The engine's scan is pointed at the stand-in through its own port setting
 * and addresses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.Stubs.Devices;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class GreeTests
    {
        /// <summary>
        /// Unit specs for the device: cAlone is a V1 unit with its own MAC; cGateway is a V2
        /// gateway MAC followed by its three sub-unit IDs.
        /// </summary>
        const string cAlone = "v1:c8f7420a0001";
        const string cGateway = "v2:c8f7420b0000:b00001,b00002,b00003";

        /// <summary>
        /// Builds an engine aimed at the device's port, records each add, update and error in log
        /// under its lock, applies setup and then links; setup runs before Link so that settings
        /// such as displayLight, pollingSeconds and port are in place when units are found.
        /// </summary>
        static SOLNOTECGree link(GreeDevice device, string addresses, bool celsius, List<string> log, Action<SOLNOTECGree> setup = null)
        {
            SOLNOTECGree gree = new SOLNOTECGree { port = device.port };
            gree.onAdd = d => { lock (log) log.Add("add " + d.ID); };
            gree.onUpdate = d => { lock (log) log.Add("update " + d.ID + " " + d.isAvailable); };
            gree.onError = e => { lock (log) log.Add("error " + e); };
            setup?.Invoke(gree);
            gree.Link(addresses, celsius);
            return gree;
        }

        /// <summary>
        /// Fails the test if condition does not hold within ms milliseconds, 10 s by default.
        /// </summary>
        static void until(Func<bool> condition, int ms = 10000)
        {
            Assert.True(SpinWait.SpinUntil(condition, ms));
        }

        static int count(List<string> log, string entry)
        {
            lock (log) return log.Count(l => l == entry);
        }

        [Fact]
        public void LinkFindsBindsAndListsUnitsAloneAndBehindAGateway()
        {
            List<string> log = new List<string>();
            using (GreeDevice device = new GreeDevice(0, new[] { cAlone, cGateway }))
            {
                device.Start();
                using (SOLNOTECGree gree = link(device, "127.0.0.1", true, log))
                {
                    // The V1 unit answers for itself; the V2 gateway's three sub-units come over two pages.
                    Assert.Equal(new[] { "b00001", "b00002", "b00003", "c8f7420a0001" }, gree.units.Select(u => u.ID).OrderBy(x => x));
                    // Link returns with all four units already added, so the log is checked
                    // without waiting.
                    Assert.Equal(4, log.Count(l => l.StartsWith("add ")));
                    GreeUnit alone = gree.units.Single(u => u.ID == "c8f7420a0001");
                    GreeUnit sub = gree.units.Single(u => u.ID == "b00002");
                    Assert.False(alone.isSubUnit);
                    // Names come from the last four MAC digits; a sub-unit takes its gateway's
                    // digits plus its own number, 2 for b00002.
                    Assert.Equal("GREE 0001", alone.Name);
                    Assert.True(sub.isSubUnit);
                    Assert.Equal("c8f7420b0000", sub.parentMac);
                    Assert.Equal("GREE 0000 Unit 2", sub.Name);
                    foreach (GreeUnit u in gree.units)
                    {
                        // The first status read: off, Cool remembered, 24 °C set, room 65 - 40.
                        Assert.True(u.isAvailable);
                        // Sub-units report their gateway's address.
                        Assert.Equal("127.0.0.1", u.Address);
                        Assert.Equal("Off", u.currentMode);
                        Assert.Equal("Cool", u.acMode);
                        Assert.Equal(24, u.cool.value);
                        Assert.Equal(25, u.currentTemp);
                        Assert.True(u.displayLight);
                    }
                }
            }
        }

        [Fact]
        public void PollReadsModeSetpointFanSwingSpecialAndRoomTemperature()
        {
            List<string> log = new List<string>();
            using (GreeDevice device = new GreeDevice(0, new[] { cGateway }))
            {
                device.Start();
                using (SOLNOTECGree gree = link(device, "127.0.0.1", true, log))
                {
                    GreeUnit unit = gree.units.Single(u => u.ID == "b00003");
                    // Raw column values are set on sub-unit b00003 alone; the refresh must read
                    // them back as Heat, a Medium High fan and a room of 61 - 40 = 21.
                    foreach (KeyValuePair<string, int> kv in new Dictionary<string, int>
                             { ["Pow"] = 1, ["Mod"] = 4, ["SetTem"] = 27, ["WdSpd"] = 3, ["WiseEye"] = 2, ["Quiet"] = 1, ["turboTemperature"] = 61 })
                        device.set("b00003", kv.Key, kv.Value);
                    gree.Refresh();
                    // Waiting for the Quiet mode shows that the refreshed status has been applied
                    // before the other fields are checked.
                    until(() => unit.currentSmart == GreeUnit.cQuiet);
                    Assert.True(unit.isOn);
                    Assert.Equal("Heat", unit.currentMode);
                    Assert.Equal(27, unit.auto.value);
                    Assert.Equal("Medium High", unit.currentFanMode);
                    Assert.Equal("Upper", unit.currentSwing);
                    Assert.Equal(21, unit.currentTemp);
                }
            }
        }

        [Fact]
        public void CommandsReachTheUnitInFahrenheitOrCelsiusAndTheEchoIsApplied()
        {
            List<string> log = new List<string>();
            using (GreeDevice device = new GreeDevice(0, new[] { cAlone, cGateway }))
            {
                device.Start();
                // displayLight false is pushed to each unit as it is added: each is reported after its
                // first read and after the light command's echo.
                using (SOLNOTECGree gree = link(device, "127.0.0.1", false, log, g => g.displayLight = false))
                {
                    until(() => count(log, "update b00001 True") == 2 && count(log, "update c8f7420a0001 True") == 2);
                    Assert.Equal(0, device.get("b00001", "Lig"));
                    Assert.Equal(0, device.get("c8f7420a0001", "Lig"));
                    GreeUnit unit = gree.units.Single(u => u.ID == "b00001");
                    GreeUnit alone = gree.units.Single(u => u.ID == "c8f7420a0001");
                    // The first read's 24 °C shows as 75 °F.
                    Assert.Equal(75, unit.cool.value);

                    // Five commands go to b00001 and three to the V1 unit; added to the two
                    // updates already seen, their echoes bring the counts to 7 and 5.
                    unit.sendModeCommand("Heat");
                    unit.setCoolTemp(72);
                    unit.sendFanCommand("Super High");
                    unit.sendSwingCommand("Lower");
                    unit.sendSmartCommand(GreeUnit.cSleep);
                    alone.setCoolTemp(90);
                    alone.sendModeCommand("Dry");
                    alone.setPower(false);
                    // Each command's echo is applied and reported.
                    until(() => count(log, "update b00001 True") == 7 && count(log, "update c8f7420a0001 True") == 5);

                    // 72 °F travels as 22 °C plus the TemRec flag; 90 °F is clamped to 86 = 30 °C.
                    Assert.Equal(new[] { 1, 4, 22, 1, 1, 5, 6, 1, 1 },
                        new[] { "Pow", "Mod", "SetTem", "TemRec", "TemUn", "WdSpd", "WiseEye", "SvSt", "AntiDirect" }.Select(c => device.get("b00001", c)));
                    // For the V1 unit, 90 °F clamped to 86 °F travels as 30 with TemRec 0, and
                    // TemUn 1 marks Fahrenheit, as it does on b00001.
                    Assert.Equal(new[] { 30, 0, 1 }, new[] { "SetTem", "TemRec", "TemUn" }.Select(c => device.get("c8f7420a0001", c)));
                    // Commands to b00001 leave its sibling b00002 on the same gateway untouched.
                    Assert.Equal(0, device.get("b00002", "Pow"));

                    // A status read (the light switched at the unit) keeps what the echoes set.
                    device.set("b00001", "Lig", 1);
                    // sync asks for a fresh status read, which brings back Lig 1 while the values
                    // set by the echoes stay.
                    unit.sync();
                    until(() => unit.displayLight);
                    Assert.Equal("Heat", unit.currentMode);
                    // The stored 22 with TemRec 1 reads back as 72 °F.
                    Assert.Equal(72, unit.heat.value);
                    Assert.Equal("Super High", unit.currentFanMode);
                    Assert.Equal("Lower", unit.currentSwing);
                    Assert.Equal(GreeUnit.cSleep, unit.currentSmart);
                    Assert.False(alone.isOn);
                    // Switched off, the current mode reads Off while acMode keeps Dry.
                    Assert.Equal("Off", alone.currentMode);
                    Assert.Equal("Dry", alone.acMode);
                    Assert.Equal(86, alone.cool.value);

                    alone.setDisplayLight(true);
                    // Waits until the device holds the new light value, then checks that the unit
                    // took the echo.
                    until(() => device.get("c8f7420a0001", "Lig") == 1);
                    Assert.True(alone.displayLight);
                }

                // Linked in Celsius, a setpoint travels as is, clamped to 16-30 °C.
                using (SOLNOTECGree gree = link(device, "127.0.0.1", true, log))
                {
                    GreeUnit unit = gree.units.Single(u => u.ID == "b00002");
                    // 12 °C is below the range and reaches the unit as 16.
                    unit.setCoolTemp(12);
                    until(() => device.get("b00002", "SetTem") == 16);
                    unit.setCoolTemp(22);
                    until(() => device.get("b00002", "SetTem") == 22);
                    // TemUn 0 marks Celsius, unlike the Fahrenheit link above.
                    Assert.Equal(0, device.get("b00002", "TemUn"));
                }
            }
        }

        [Fact]
        public void PackAndReadOpenV1AndV2AndAWrongKeyGivesNull()
        {
            foreach (GreeCipher cipher in new[] { GreeCipher.V1, GreeCipher.V2 })
            {
                JObject inner = new JObject { ["t"] = "status", ["mac"] = "b00001", ["cols"] = new JArray("Pow", "Mod") };
                string datagram = GreeProtocol.pack("c8f7420b0000", inner, "0123456789abcdef", cipher);
                // Only a V2 datagram carries a tag field.
                Assert.Equal(cipher == GreeCipher.V2, JObject.Parse(datagram)["tag"] != null);

                JObject read = GreeProtocol.read(datagram, "0123456789abcdef", cipher);
                // read adds tcid, the first argument given to pack; with tcid removed, the inner
                // object comes back unchanged.
                Assert.Equal("c8f7420b0000", (string)read["tcid"]);
                read.Remove("tcid");
                Assert.True(JToken.DeepEquals(inner, read));

                // A wrong key, the other cipher or text that is not JSON each give null rather
                // than throwing.
                Assert.Null(GreeProtocol.read(datagram, "fedcba9876543210", cipher));
                Assert.Null(GreeProtocol.read(datagram, "0123456789abcdef", cipher == GreeCipher.V1 ? GreeCipher.V2 : GreeCipher.V1));
                Assert.Null(GreeProtocol.read("not json", "0123456789abcdef", cipher));
            }

            // A V2 body whose tag does not match does not authenticate.
            JObject outer = JObject.Parse(GreeProtocol.pack("m", new JObject { ["t"] = "cmd" }, GreeProtocol.cKeyV2, GreeCipher.V2));
            // Only the tag is replaced, by another 16 bytes, so the null comes from the tag check
            // alone.
            outer["tag"] = Convert.ToBase64String(new byte[16]);
            Assert.Null(GreeProtocol.read(outer.ToString(), GreeProtocol.cKeyV2, GreeCipher.V2));
        }

        [Fact]
        public void ToGreeAndFahrenheitCarryEveryFahrenheitSetpoint()
        {
            // 72 °F is 22.2 °C and 71 °F is 21.7 °C; both round to 22, and TemRec 1 tells 72 apart
            // from 71.
            GreeUnit.toGree(72, out int setTem, out int temRec);
            Assert.Equal((22, 1), (setTem, temRec));
            GreeUnit.toGree(71, out setTem, out temRec);
            Assert.Equal((22, 0), (setTem, temRec));
            GreeUnit.toGree(86, out setTem, out temRec);
            Assert.Equal((30, 0), (setTem, temRec));
            // Every setpoint from 61 to 86 °F survives the trip to Celsius and back.
            for (int f = 61; f <= 86; f++)
            {
                GreeUnit.toGree(f, out setTem, out temRec);
                Assert.Equal(f, GreeUnit.fahrenheit(setTem, temRec));
            }
            // Only 68 °F gives 20 °C, so a flag that no value gives falls back to it; a Celsius value
            // no Fahrenheit gives is converted plainly.
            Assert.Equal(68, GreeUnit.fahrenheit(20, 1));
            // 100 °C is 212 °F by the plain formula.
            Assert.Equal(212, GreeUnit.fahrenheit(100, 0));
        }

        [Fact]
        public void TurboTemperatureOffsetIsDecidedByTheReadings()
        {
            List<string> log = new List<string>();
            using (GreeDevice device = new GreeDevice(0, new[] { cAlone }))
            {
                device.Start();
                // Set before Link so that the very first read sees 30.
                device.set("c8f7420a0001", "turboTemperature", 30);
                using (SOLNOTECGree gree = link(device, "127.0.0.1", true, log))
                {
                    GreeUnit unit = gree.units.Single();
                    // Undecided: under 40 is taken as is.
                    Assert.Equal(30, unit.currentTemp);
                    int fan = 0;
                    // reading -> room temperature; 0 and 95 are no reading, so the last one stays. The fan
                    // speed changes each time, so every read shows.
                    foreach ((int reading, int room) in new[] { (45, 5), (0, 5), (15, 15), (45, 45), (65, 25), (30, -10), (95, -10) })
                    {
                        // The expected pairs show that the offset depends on earlier readings: 45
                        // gives 5 after 30 but gives 45 after 15, and once 65 has given 25, a
                        // reading of 30 gives -10.
                        fan = fan == 1 ? 2 : 1;
                        device.set("c8f7420a0001", "turboTemperature", reading);
                        device.set("c8f7420a0001", "WdSpd", fan);
                        unit.sync();
                        // Fan 1 reads as Low and 2 as Medium; waiting for this round's fan mode
                        // ensures this round's reading was applied before the check.
                        until(() => unit.currentFanMode == (fan == 1 ? "Low" : "Medium"));
                        Assert.Equal(room, unit.currentTemp);
                    }
                }
            }
        }

        [Fact]
        public void TwoMissedPollsMakeAUnitUnavailableAndAnAnswerBringsItBack()
        {
            List<string> log = new List<string>();
            using (GreeDevice a = new GreeDevice(0, new[] { cAlone }))
            using (GreeDevice b = new GreeDevice(0, new[] { "v2:c8f7420c0000:c00001" }))
            {
                a.Start();
                // b is started and stopped so that nothing answers on its port when Link runs, and
                // only a's unit is found.
                b.Start();
                b.Stop();
                bool? availableAtRescan = null;
                // Both ports are given explicitly, and polling every second keeps the misses
                // quick.
                using (SOLNOTECGree gree = link(a, string.Format("127.0.0.1:{0},127.0.0.1:{1}", a.port, b.port), true, log, g => g.pollingSeconds = 1))
                {
                    GreeUnit unit = gree.units.Single();
                    // At each poll's query after the rescan, whether the unit was still available.
                    List<bool> availableAtQuery = new List<bool>();
                    // Replaced after Link, so it fires only for a unit found later, the gateway's
                    // c00001 at the rescan; from then on, each query sent to the V1 unit records
                    // whether that unit was still available.
                    gree.onAdd = d =>
                    {
                        availableAtRescan = unit.isAvailable;
                        gree.onConsole = m => { if (m.EndsWith("actionQuery c8f7420a0001")) lock (availableAtQuery) availableAtQuery.Add(unit.isAvailable); };
                    };
                    // Swaps which device answers: the V1 unit goes silent and the gateway comes
                    // up.
                    a.Stop();
                    b.Start();

                    // The first miss fails the poll, whose rescan finds the new gateway: still available.
                    // The next poll's miss is the second, which makes it unavailable.
                    until(() => count(log, "update c8f7420a0001 False") == 1, 30000);
                    Assert.False(unit.isAvailable);
                    Assert.True(availableAtRescan);
                    // The silent unit is kept, unavailable, beside the gateway's sub-unit.
                    Assert.Equal(2, gree.units.Count);
                    until(() => { lock (availableAtQuery) return availableAtQuery.Count >= 2; });
                    // The first query after the rescan still saw the unit available; the second,
                    // after the second miss, did not.
                    lock (availableAtQuery) Assert.Equal(new[] { true, false }, availableAtQuery.Take(2));

                    // Counted now, so the next true update can only come from a answering again.
                    int updates = count(log, "update c8f7420a0001 True");
                    a.Start();
                    until(() => count(log, "update c8f7420a0001 True") == updates + 1, 30000);
                    Assert.True(unit.isAvailable);
                }
            }
        }

        [Fact]
        public void ABadEntryInLinkAddressesIsReportedAndTheRestLinked()
        {
            List<string> log = new List<string>();
            using (GreeDevice device = new GreeDevice(0, new[] { cAlone }))
            {
                device.Start();
                // Five entries split by a semicolon, a comma, a space and a newline; each of the
                // first four is rejected, and only the last, with the device's port, is linked.
                string addresses = string.Format("localhost; 127.1, 127.0.0.1:0 ::1\n127.0.0.1:{0}", device.port);
                // Port 1 means that an entry without its own port would be scanned on a port where
                // nothing answers.
                using (SOLNOTECGree gree = link(device, addresses, true, log, g => g.port = 1))
                {
                    Assert.Equal(4, log.Count(l => l.StartsWith("error ")));
                    // The error for an entry quotes that entry in single quotes.
                    Assert.Contains(log, l => l.Contains("'127.0.0.1:0'"));
                    Assert.Equal("c8f7420a0001", gree.units.Single().ID);
                }
            }
        }
    }
}
