using System;
using System.Collections.Generic;
using System.Threading;

namespace Kerbcast
{
    // The per-stock-site view-mode scopes, resolved once and off the swap path. A replacement
    // with the same contents is ignored, so only a real change bumps the version.
    internal sealed class SiteBindings
    {
        /// <summary>
        /// Shared empty map used by Clear; it is never written to, so one instance can be published
        /// repeatedly.
        /// </summary>
        private static readonly Dictionary<string, string> None = new Dictionary<string, string>();

        // The dictionary is never mutated after publication; it travels through a volatile
        // read and write, and the version is bumped after it.
        private Dictionary<string, string> bound = None;
        private int version;

        // Flights already warned about a missing binding; cleared whenever the version moves.
        private readonly HashSet<uint> warned = new HashSet<uint>();
        private int warnedVersion;

        public int Count
        {
            get { return Volatile.Read(ref bound).Count; }
        }

        public void Replace(IEnumerable<KeyValuePair<string, string>> bindings)
        {
            // Keys match by exact characters; when a key repeats in the input, the last value
            // wins.
            Dictionary<string, string> next = new Dictionary<string, string>(StringComparer.Ordinal);
            if (bindings != null)
            {
                foreach (KeyValuePair<string, string> b in bindings)
                {
                    // Null and empty entries are dropped, so a bound site always names a scope.
                    if (string.IsNullOrEmpty(b.Key) || string.IsNullOrEmpty(b.Value)) continue;
                    next[b.Key] = b.Value;
                }
            }

            Swap(next);
        }

        public void Clear()
        {
            Swap(None);
        }

        // The scope a stock site is bound to, or null.
        public string ScopeFor(string siteKey)
        {
            string scope;
            return string.IsNullOrEmpty(siteKey) || !Volatile.Read(ref bound).TryGetValue(siteKey, out scope) ? null : scope;
        }

        // True once per flight, the first time its site has no binding. Any change of the
        // bindings re-arms the warning.
        public bool FirstUnbound(uint flightId, string siteKey)
        {
            int observed = Volatile.Read(ref version);
            // The warned set is reset lazily here rather than in Swap, by comparing against the
            // version seen on the last call.
            if (observed != warnedVersion)
            {
                warned.Clear();
                warnedVersion = observed;
            }

            // ScopeFor runs first, so a bound site never marks its flight; once marked, the flight
            // stays silent for every unbound site until the version moves.
            return ScopeFor(siteKey) == null && warned.Add(flightId);
        }

        private void Swap(Dictionary<string, string> next)
        {
            if (SameAs(Volatile.Read(ref bound), next)) return;

            Volatile.Write(ref bound, next);
            Interlocked.Increment(ref version);
        }

        private static bool SameAs(Dictionary<string, string> a, Dictionary<string, string> b)
        {
            // With equal counts, finding every key of a in b means both hold the same key set.
            if (a.Count != b.Count) return false;
            foreach (KeyValuePair<string, string> e in a)
            {
                string value;
                if (!b.TryGetValue(e.Key, out value) || !string.Equals(value, e.Value, StringComparison.Ordinal))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
