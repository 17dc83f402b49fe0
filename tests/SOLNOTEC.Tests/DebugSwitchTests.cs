/*
 * Debug switch and control-system version. They use User/ under the working folder and
 * the console's environment variable, so they share the WorkingFolder collection with FillInsTests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using SOLNOTEC.License;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// Tests in this collection run one after another, since they create and delete the same files
    /// under User/ and set the console version variable.
    /// </summary>
    [CollectionDefinition(Name)]
    public class WorkingFolder
    {
        public const string Name = "WorkingFolder";

        /// <summary>
        /// Polls done every 50 ms and returns true as soon as it holds, or false once more than ms
        /// milliseconds have passed since the start, so with the default a condition must hold
        /// within about 6 s.
        /// </summary>
        internal static bool until(Func<bool> done, int ms = 6000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                if (watch.ElapsedMilliseconds > ms) return false;
                Thread.Sleep(50);
            }
            return true;
        }
    }

    [Collection(WorkingFolder.Name)]
    public class DebugSwitchTests : IDisposable
    {
        /// <summary>
        /// Both switches in a test append to this one file, so its lines come in the order Log was
        /// called.
        /// </summary>
        const string log = "User/SOLNOTEC/debug.log";
        readonly System.Reflection.Assembly assembly = typeof(DebugSwitchTests).Assembly;
        /// <summary>
        /// Either flag file turns a switch on: driverFlag is named after this assembly, allFlag
        /// takes its name from the string table, and the theory below runs once with each.
        /// </summary>
        readonly string driverFlag, allFlag;

        public DebugSwitchTests()
        {
            driverFlag = "User/SOLNOTEC/" + assembly.GetName().Name;
            allFlag = "User/SOLNOTEC/" + StringTable.oe(-1623149991);
            Directory.CreateDirectory("User/SOLNOTEC");
            // Deletes any log or flag left by an earlier test so each test starts with the switch
            // off and no log; deleting a missing file does not throw.
            Dispose();
        }

        public void Dispose()
        {
            foreach (string f in new[] { log, driverFlag, allFlag }) File.Delete(f);
        }

        [Fact]
        public void OnFromStartLogsToTheFileWithAnotherDriverLogging()
        {
            // The last argument true turns the switch on from construction, before Start is
            // called.
            var sw = new SOLNOTECDebugSwitch(assembly, "Test", true);
            var other = new SOLNOTECDebugSwitch(assembly, "Other", true);
            Assert.True(sw.isOn);
            sw.Start();
            other.Start();
            for (int i = 0; i < 3; i++)
            {
                sw.Log("at start line " + i);
                other.Log("other line " + i);
            }
            sw.Dispose();
            other.Dispose();
            string[] lines = File.ReadAllLines(log);
            // Three lines from each switch make 6, with sw's lines at even indexes and other's at
            // odd ones.
            Assert.Equal(6, lines.Length);
            for (int i = 0; i < 3; i++)
            {
                Assert.EndsWith("at start line " + i, lines[2 * i]);
                Assert.EndsWith("other line " + i, lines[2 * i + 1]);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void FlagFileTurnsItOnAndOff(bool allDrivers)
        {
            string flag = allDrivers ? allFlag : driverFlag;
            var changes = new List<bool>();
            var sw = new SOLNOTECDebugSwitch(assembly, "Test", false);
            sw.onChanged = v => { lock (changes) changes.Add(v); };
            sw.Start();
            Assert.False(sw.isOn);
            // Written while off, so it must not reach the log.
            sw.Log("line while off");

            File.WriteAllText(flag, "");
            Assert.True(WorkingFolder.until(() => sw.isOn));
            Thread.Sleep(2500); // a further check of the flag while it stays set
            sw.Log("line while on");
            File.Delete(flag);
            Assert.True(WorkingFolder.until(() => !sw.isOn));
            sw.Dispose();

            // Exactly one change each way: seeing the flag again during the 2.5 s wait must not
            // report true a second time.
            lock (changes) Assert.Equal(new[] { true, false }, changes);
            string text = File.ReadAllText(log);
            Assert.DoesNotContain("line while off", text);
            Assert.Contains("line while on", text);
        }

        [Fact]
        public void AlsoOnTurnsItOnAndThrowingCountsAsOff()
        {
            // An alsoOn that returns true is enough to turn the switch on at Start, and the change
            // is reported through onChanged.
            var on = new SOLNOTECDebugSwitch(assembly, "Test", false) { alsoOn = () => true };
            bool changed = false;
            on.onChanged = v => changed = v;
            on.Start();
            Assert.True(on.isOn);
            Assert.True(changed);
            on.Dispose();

            var faults = new List<string>();
            var thrower = new SOLNOTECDebugSwitch(assembly, "Test", false) { alsoOn = () => throw new InvalidOperationException() };
            thrower.onException = (m, ex) => faults.Add(m);
            thrower.Start();
            // An alsoOn that throws leaves the switch off and reports the exception once through
            // onException.
            Assert.False(thrower.isOn);
            Assert.Single(faults);
            thrower.Dispose();
        }

        // The version is read once per process and cached, and after three failed reads the next waits a
        // minute, so this one test makes exactly three reads.
        [Fact]
        public void VersionIsReadParsedAndRetried()
        {
            Environment.SetEnvironmentVariable("CRESTRON_CONSOLE_VERSION", null);
            try
            {
                // With the variable unset the version is empty; this read and the next one fail,
                // and the third succeeds, which keeps the test within three reads.
                Assert.Equal("", SOLNOTECHomeVersion.version());
                Environment.SetEnvironmentVariable("CRESTRON_CONSOLE_VERSION", "no version here");
                // When the version can't be read, atLeast answers with its third argument, here
                // true.
                Assert.True(SOLNOTECHomeVersion.atLeast(4, 9, true));

                Environment.SetEnvironmentVariable("CRESTRON_CONSOLE_VERSION", "Crestron Home\r\nVersion: 4.9.0.1234\r\n");
                // The version is taken from the Version: line and cut to three parts, so the build
                // number 1234 is dropped.
                Assert.Equal("4.9.0", SOLNOTECHomeVersion.version());
                Assert.True(SOLNOTECHomeVersion.atLeast(4, 9));
                // The major number decides first: 4 is above 3, so minor 12 does not matter.
                Assert.True(SOLNOTECHomeVersion.atLeast(3, 12));
                Assert.False(SOLNOTECHomeVersion.atLeast(4, 10));
                // With a known version the third argument no longer decides the answer: 4.9.0 is
                // below 5.0.
                Assert.False(SOLNOTECHomeVersion.atLeast(5, 0, true));
            }
            finally
            {
                // Unset again so the variable is not left set for other tests in the process.
                Environment.SetEnvironmentVariable("CRESTRON_CONSOLE_VERSION", null);
            }
        }
    }
}
