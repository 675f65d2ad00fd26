using System.Collections.Generic;

namespace Kerbcast
{
    // Remembers the last `kept` tokens so a repeated request is acted on once, together with
    // the outcome recorded for each. Pure C# so the rules are testable without Unity.
    internal sealed class SavedNetworkTokens
    {
        private readonly int _kept;
        private readonly Queue<string> _order = new Queue<string>();
        private readonly Dictionary<string, SavedNetworkOutcome> _seen = new Dictionary<string, SavedNetworkOutcome>(System.StringComparer.Ordinal);

        public SavedNetworkTokens(int kept) { _kept = kept; }

        // false for a token this process already acted on.
        public bool Claim(string token)
        {
            // A null or empty token is never recorded, so such requests are always acted on.
            if (string.IsNullOrEmpty(token)) return true;
            if (_seen.ContainsKey(token)) return false;
            // The default outcome marks "claimed, no result yet"; TryLast reports nothing until
            // Remember stores one with a Token.
            _seen[token] = default(SavedNetworkOutcome);
            _order.Enqueue(token);
            while (_order.Count > _kept) _seen.Remove(_order.Dequeue());
            return true;
        }

        public void Remember(SavedNetworkOutcome outcome)
        {
            // Only tokens still held are updated; unclaimed or dropped ones are ignored.
            if (!string.IsNullOrEmpty(outcome.Token) && _seen.ContainsKey(outcome.Token)) _seen[outcome.Token] = outcome;
        }

        public bool TryLast(string token, out SavedNetworkOutcome outcome)
        {
            outcome = default(SavedNetworkOutcome);
            return !string.IsNullOrEmpty(token) && _seen.TryGetValue(token, out outcome) && outcome.Token != null;
        }
    }
}
