/*
 * Tests that bind a fixed port (mDNS 5353, SSDP 1900) share this collection, so they never run at once.
 */
using Xunit;

namespace SOLNOTEC.Tests
{
    [CollectionDefinition(Name)]
    public class FixedPorts
    {
        public const string Name = "FixedPorts";
    }
}
