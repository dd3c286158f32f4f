/*
 * Pins down IPAddressRange: it parses a single address, a prefix length or a dotted mask, and
 * matches addresses within one address family. Unparsable text gives an invalid range. Equality,
 * ordering and printing go by the network, not by the text that was given.
 */
using System.Net;
using Xunit;
using com.cydalix.pinsafe;

namespace Security.Tests
{
    public class IPAddressRangeTests
    {
        [Theory]
        [InlineData("10.0.0.5", "10.0.0.5", "10.0.0.6")]
        [InlineData("192.168.1.9/24", "192.168.1.200", "192.168.2.1")]
        [InlineData("172.16.0.0/12", "172.31.255.1", "172.32.0.1")]
        [InlineData("10.0.0.0/255.0.0.0", "10.200.3.4", "11.0.0.1")]
        [InlineData("2001:db8::1", "2001:db8::1", "2001:db8::2")]
        [InlineData("fe80::/10", "febf::1", "fec0::1")]
        public void RangeMatchesItsAddressesOnly(string range, string inside, string outside)
        {
            var parsed = new IPAddressRange(range);
            Assert.True(parsed.IsValid);
            Assert.True(parsed.Matches(IPAddress.Parse(inside)));
            Assert.False(parsed.Matches(IPAddress.Parse(outside)));
        }

        [Fact]
        public void FamiliesDoNotMix()
        {
            Assert.False(new IPAddressRange("0.0.0.0/0").Matches(IPAddress.Parse("::1")));
            Assert.False(new IPAddressRange("::/0").Matches(IPAddress.Parse("127.0.0.1")));
        }

        /// <summary>
        /// A dash range, a non-numeric or negative prefix, and an IPv6 mask on an IPv4 address are
        /// all invalid; the range then prints as an empty string and matches nothing.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("not-an-address")]
        [InlineData("10.0.0.1/abc")]
        [InlineData("10.0.0.1/-1")]
        [InlineData("10.0.0.1/ffff::")]
        [InlineData("10.0.0.1-10.0.0.9")]
        public void InvalidTextGivesAnInvalidRangeThatMatchesNothing(string range)
        {
            var parsed = new IPAddressRange(range);
            Assert.False(parsed.IsValid);
            Assert.False(parsed.Matches(IPAddress.Parse("10.0.0.1")));
            Assert.Equal("", parsed.ToString());
        }

        [Fact]
        public void EqualRangesCompareAndPrintAlike()
        {
            // The host bits of .9 are dropped, so the prefix form and the mask form give the same
            // network and both print with a dotted mask.
            var a = new IPAddressRange("192.168.1.9/24");
            var b = new IPAddressRange("192.168.1.0/255.255.255.0");
            Assert.Equal(a, b);
            Assert.Equal(0, a.CompareTo(b));
            Assert.Equal(a.GetHashCode(), b.GetHashCode());
            Assert.Equal("192.168.1.0/255.255.255.0", a.ToString());
            // Across families, an IPv4 range sorts before an IPv6 one.
            Assert.True(new IPAddressRange("10.0.0.1").CompareTo(new IPAddressRange("::1")) < 0);
        }
    }
}
