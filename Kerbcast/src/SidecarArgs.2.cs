/*
 * Builds the command-line string for a sidecar process from a ring directory, HTTP bind, frame
 * size, bitrate and two feature flags. The ring directory always goes through QuoteArg, but the
 * bind is quoted only when it holds a space, tab or double quote. The bitrate and flag arguments
 * are appended only when the bitrate is positive or the flag is set.
 */
using System;
using System.Text;

namespace Kerbcast
{
    public static class SidecarArgs
    {
        public static string Build(
            string ringDir,
            string httpBind,
            int width,
            int height,
            int bitrateBps,
            bool manualStreamTierTesting,
            bool lighterStreamsForSlowViewers)
        {
            // A null or empty bind is used as is, without quoting.
            string bind = string.IsNullOrEmpty(httpBind) || httpBind.IndexOfAny(new[] { ' ', '\t', '"' }) < 0
                ? httpBind
                : QuoteArg(httpBind);
            string args = "--shm-dir " + QuoteArg(ringDir) + " --http-bind " + bind + " "
                   + string.Format("--max-width {0} ", width)
                   + string.Format("--max-height {0}", height);
            if (bitrateBps > 0)
                args += string.Format(" --bitrate-bps {0}", bitrateBps);
            if (manualStreamTierTesting)
                args += " --manual-tier-switch";
            if (lighterStreamsForSlowViewers)
                args += " --lighter-streams-for-slow-viewers";
            return args;
        }

        // Quotes one argument so that quotes and trailing backslashes inside it cannot end it early.
        static string QuoteArg(string value)
        {
            if (value == null) value = "";
            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    // Backslashes before a quote are doubled and one more escapes the quote. For
                    // a\"b, the one pending backslash becomes three, giving a\\\"b, which reads
                    // back as a literal backslash and quote.
                    sb.Append('\\', backslashes * 2 + 1);
                    sb.Append('"');
                }
                else
                {
                    sb.Append('\\', backslashes);
                    sb.Append(c);
                }
                backslashes = 0;
            }
            // Trailing backslashes are doubled so the closing quote stays unescaped: C:\dir\
            // becomes "C:\dir\\".
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }
    }
}
