/*
 * Keeps one LensSights per lens key, creating it on first request and dropping lenses whose last
 * query is stale at the given time.
 */
namespace Kerbcast
{
    internal sealed class LensSightsTable
    {
        public int Count
        {
            get { return _lenses.Count; }
        }

        /// <summary>
        /// Pruning runs only when a new lens is added, so an existing lens is returned even if it
        /// is stale.
        /// </summary>
        public LensSights For(long key, double t)
        {
            LensSights existing;
            if (_lenses.TryGetValue(key, out existing))
            {
                return existing;
            }

            Prune(t);
            _lenses[key] = existing = new LensSights();
            return existing;
        }

        public void Prune(double t)
        {
            _scratch.Clear();
            foreach (System.Collections.Generic.KeyValuePair<long, LensSights> pair in _lenses)
            {
                if (pair.Value.Stale(t))
                {
                    _scratch.Add(pair.Key);
                }
            }

            foreach (long key in _scratch)
            {
                _lenses.Remove(key);
            }
        }

        public void Clear()
        {
            _lenses.Clear();
        }

        /// <summary>
        /// Zero for a key without a table.
        /// </summary>
        public double SpreadOf(long key)
        {
            LensSights existing;
            return _lenses.TryGetValue(key, out existing) ? existing.SpreadM : 0.0;
        }

        /// <summary>
        /// Moves a lens's sights to a new key. Nothing happens when the keys are equal, the target
        /// key is taken or the source is absent, so a table already at the target is never
        /// overwritten.
        /// </summary>
        public void Rekey(long from, long to)
        {
            LensSights table;
            if (from == to || _lenses.ContainsKey(to) || !_lenses.TryGetValue(from, out table))
            {
                return;
            }

            _lenses.Remove(from);
            _lenses[to] = table;
        }

        private readonly System.Collections.Generic.Dictionary<long, LensSights> _lenses = new System.Collections.Generic.Dictionary<long, LensSights>();
        private readonly System.Collections.Generic.List<long> _scratch = new System.Collections.Generic.List<long>();
    }
}
