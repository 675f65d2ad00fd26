using System.Collections.Generic;
using Xunit;

namespace Kerbcast.Tests
{
    public class NetworkTests
    {
        // ParseRemote catches only FormatException: any text the reader cannot take must come
        // out as that, never as another exception or a half-read document.
        [Fact]
        public void MalformedPeerAnchorsAreSkippedAsUnreadable()
        {
            var skipped = new List<string>();
            var sets = AnchorRegistry.ParseRemote("{\"anchors\":[]} x", skipped);
            Assert.Empty(sets);
            Assert.Single(skipped);
            Assert.StartsWith("unreadable: ", skipped[0]);
        }
    }
}
