/*
 * Settings from User/<assembly>[-paired].json.
 */
using System.IO;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// Shares the WorkingFolder collection because it writes files under User/, as the debug switch
    /// tests do.
    /// </summary>
    [Collection(WorkingFolder.Name)]
    public class FillInsTests : System.IDisposable
    {
        readonly string name = typeof(FillInsTests).Assembly.GetName().Name;

        public FillInsTests()
        {
            Directory.CreateDirectory("User");
        }

        public void Dispose()
        {
            // Removes the plain file and both paired files that the tests write.
            foreach (string suffix in new[] { "", "-A", "-B" }) File.Delete("User/" + name + suffix + ".json");
        }

        [Fact]
        public void KeysAreTrimmedCaseBlindAndTheLaterDuplicateWins()
        {
            // " Host " and "host" are one key after trimming and ignoring case, so the later "
            // second " wins, trimmed; a blank key, a missing key and a null value each leave the
            // fallback.
            File.WriteAllText("User/" + name + ".json",
                "[{\"key\":\" Host \",\"value\":\" first \"},{\"key\":\"host\",\"value\":\" second \"}," +
                "{\"key\":\" \",\"value\":\"blank\"},{\"value\":\"none\"},{\"key\":\"empty\",\"value\":null}]");
            var f = new FillIns(typeof(FillInsTests).Assembly);
            Assert.Equal("second", f.getParameter(" HOST "));
            Assert.Equal("fb", f.getParameter(" ", "fb"));
            Assert.Equal("fb", f.getParameter("empty", "fb"));
            Assert.Equal("fb", f.getParameter(null, "fb"));
            // With no fallback given, a missing key gives the empty string.
            Assert.Equal("", f.getParameter("missing"));
        }

        [Fact]
        public void PairedFileIsReadAndABrokenFileGivesFallbacks()
        {
            File.WriteAllText("User/" + name + ".json", "[{\"key\":\"host\",\"value\":\"plain\"}]");
            File.WriteAllText("User/" + name + "-A.json", "[{\"key\":\"host\",\"value\":\"paired\"}]");
            File.WriteAllText("User/" + name + "-B.json", "[{\"key\":\"host\",\"value\":\"kept?\"}, broken");
            Assert.Equal("paired", new FillIns(typeof(FillInsTests).Assembly, "A").getParameter("host"));
            // The -B file is not valid JSON, so none of it is used, not even its first entry.
            Assert.Equal("fb", new FillIns(typeof(FillInsTests).Assembly, "B").getParameter("host", "fb"));
            // Pairing C has no file of its own and does not fall back to the plain file's "plain"
            // value.
            Assert.Equal("fb", new FillIns(typeof(FillInsTests).Assembly, "C").getParameter("host", "fb"));
        }
    }
}
