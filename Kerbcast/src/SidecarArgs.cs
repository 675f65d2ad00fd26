/*
 * Joins the flags into one string: the ring folder is always quoted, the bind address only when it
 * holds a space, tab or quote, and optional flags follow in fixed order.
 */
using System.Text;

namespace Kerbcast
{
    // Builds the streaming sidecar's command line. Engine-free so it can be tested.
    public static class SidecarArgs
    {
        public static string Build(string ringDir, string httpBind, int width, int height,
            int bitrateBps, bool manualStreamTierTesting, bool lighterStreamsForSlowViewers)
        {
            string bind = httpBind != null && httpBind.IndexOfAny(new[] { ' ', '\t', '"' }) >= 0 ? Quote(httpBind) : httpBind;
            string args = "--shm-dir " + Quote(ringDir) + " --http-bind " + bind
                + " " + string.Format("--max-width {0} ", width) + string.Format("--max-height {0}", height);
            if (bitrateBps > 0) args += string.Format(" --bitrate-bps {0}", bitrateBps);
            if (manualStreamTierTesting) args += " --manual-tier-switch";
            if (lighterStreamsForSlowViewers) args += " --lighter-streams-for-slow-viewers";
            return args;
        }

        // Quotes one argument so the standard Windows command-line parser reads it back whole.
        private static string Quote(string value)
        {
            var sb = new StringBuilder("\"");
            int slashes = 0;
            foreach (char ch in value ?? "")
            {
                // Backslashes are counted rather than written, since their escaping depends on
                // what follows them.
                if (ch == '\\') { slashes++; continue; }
                // Before a quote, the run doubles and one more escapes the quote: two backslashes
                // then a quote become five backslashes then the quote.
                if (ch == '"') sb.Append('\\', slashes * 2 + 1);
                else sb.Append('\\', slashes);
                sb.Append(ch);
                slashes = 0;
            }
            // A trailing run doubles so the closing quote stays unescaped, e.g. one final
            // backslash becomes two.
            sb.Append('\\', slashes * 2).Append('"');
            return sb.ToString();
        }
    }
}
