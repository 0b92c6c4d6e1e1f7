using StriveEngine;
using Xunit;

namespace Networking.Tests
{
    public class SecurityHelperTests
    {
        [Fact]
        public void EncryptMd5WritesEachByteAsTwoHexDigits()
        {
            // MD5("abc") holds the byte 01, which must be written as "01".
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", SecurityHelper.EncryptMd5("abc"));
        }
    }
}
