using System;
using System.IO;
using boatrace;
using Custom;
using Xunit;

namespace boatrace.Tests
{
    public class StorageTests
    {
        [Fact]
        public void BDIDSplitsBackIntoItsParts()
        {
            var parts = new[] { "0123abcd-4567-89ef-0123-456789abcdef", "0001", "user@DOMAIN" };
            Assert.Equal(parts, BrivoNia.BDID2Array(BrivoNia.Array2BDID(parts)));
        }
    }
}
