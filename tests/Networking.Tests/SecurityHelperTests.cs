using StriveEngine;
using Xunit;

namespace Networking.Tests
{
    public class SecurityHelperTests
    {
        [Fact]
        public void EncryptMd5WritesEachByteInHexWithoutPadding()
        {
            // MD5("abc") is 90 01 50 98 3c d2 4f b0 d6 96 3f 7d 28 e1 7f 72; the byte 01 is written as "1".
            Assert.Equal("90150983cd24fb0d6963f7d28e17f72", SecurityHelper.EncryptMd5("abc"));
        }
    }
}
