using System.Collections.Generic;
using Xunit;

namespace Kerbcast.Tests
{
    public class NetworkTests
    {
        // ParseRemote catches only FormatException: any text the reader cannot take must come
        // out as that, never as another exception or a half-read document.
        [Theory]
        [InlineData("{\"anchors\":[]} x")]
        [InlineData("{\"anchors\":\"\\u12")]
        [InlineData("{\"anchors\":[01]}")]
        [InlineData("{\"anchors\":[1e400]}")]
        [InlineData("{\"anchors\":tru}")]
        [InlineData(null)]
        public void MalformedPeerAnchorsAreSkippedAsUnreadable(string json)
        {
            var skipped = new List<string>();
            var sets = AnchorRegistry.ParseRemote(json, skipped);
            Assert.Empty(sets);
            Assert.Single(skipped);
            Assert.StartsWith("unreadable: ", skipped[0]);
        }
    }
}
