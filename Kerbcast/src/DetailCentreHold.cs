/*
 * Records, per key, the last time it was touched, and hands back keys whose last touch is older
 * than the hold. Touch records or refreshes a key. Expire moves stale keys into a list the caller
 * supplies, and Clear moves every key there. The caller then acts on whatever was released.
 */
using System.Collections.Generic;

namespace Kerbcast
{
    // When each key was last touched; keys untouched for longer than the hold are handed back as released.
    internal sealed class DetailCentreHold<TKey>
    {
        private readonly double _holdSeconds;
        private readonly Dictionary<TKey, double> _touched = new Dictionary<TKey, double>();
        private readonly List<TKey> _stale = new List<TKey>();

        public DetailCentreHold(double holdSeconds)
        {
            _holdSeconds = holdSeconds;
        }

        public int Count { get { return _touched.Count; } }

        public bool Holds(TKey key)
        {
            return _touched.ContainsKey(key);
        }

        // True when the key was not held before.
        public bool Touch(TKey key, double now)
        {
            bool fresh = !_touched.ContainsKey(key);
            _touched[key] = now;
            return fresh;
        }

        public bool Release(TKey key)
        {
            return _touched.Remove(key);
        }

        public void Expire(double now, List<TKey> released)
        {
            _stale.Clear();
            // Stale keys are gathered first and removed after the loop, because removing from a
            // dictionary while enumerating it throws. The test is strictly greater, so a key
            // touched exactly holdSeconds ago stays held.
            foreach (KeyValuePair<TKey, double> kv in _touched)
                if (now - kv.Value > _holdSeconds) _stale.Add(kv.Key);
            for (int i = 0; i < _stale.Count; i++)
            {
                _touched.Remove(_stale[i]);
                released.Add(_stale[i]);
            }
        }

        public void Clear(List<TKey> released)
        {
            foreach (TKey key in _touched.Keys) released.Add(key);
            _touched.Clear();
        }
    }
}
