/*
 * Checks that FromString keeps a parsed version's text and that null or non-numeric input yields
 * the very INVALID_VERSION instance, whose text is 0.0.0.0.
 */
using Xunit;

namespace zalnetec.awm.launcher.Tests
{
    public class SoftwareVersionTests
    {
        [Fact]
        public void FromStringReadsVersionAndGivesInvalidVersionForNoVersion()
        {
            Assert.Equal("1.2.3.4", SoftwareVersion.FromString("1.2.3.4").ToString());
            Assert.Same(SoftwareVersion.INVALID_VERSION, SoftwareVersion.FromString(null));
            Assert.Same(SoftwareVersion.INVALID_VERSION, SoftwareVersion.FromString("awm"));
            Assert.Equal("0.0.0.0", SoftwareVersion.INVALID_VERSION.ToString());
        }
    }
}
