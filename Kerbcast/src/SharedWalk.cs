using System.Collections.Generic;

namespace Kerbcast
{
    /// <summary>
    /// One walk per key per frame and version, shared by every request for the same key:
    /// the first request walks, later requests of the same frame get the same list back.
    /// A new frame or version starts a fresh pass.
    /// </summary>
    internal sealed class SharedWalk<TKey, TItem> where TKey : class
    {
        private readonly Dictionary<TKey, List<TItem>> _lists =
            new Dictionary<TKey, List<TItem>>();
        private readonly HashSet<TKey> _walked = new HashSet<TKey>();
        /// <summary>
        /// Starting at int.MinValue makes the first call begin a pass for any real frame number.
        /// </summary>
        private int _frame = int.MinValue;
        private int _version;

        /// <summary>Walks performed since creation.</summary>
        public int Walks { get; private set; }

        /// <summary>The list for this key and frame, walking through the callback at most once.</summary>
        public List<TItem> For(TKey key, int frame, int version, System.Action<TKey, List<TItem>> walk)
        {
            if (frame != _frame || version != _version)
            {
                _frame = frame;
                _version = version;
                _walked.Clear();
                // stale lists are cleared so no pass reads what an earlier one left behind.
                foreach (var stored in _lists.Values) stored.Clear();
            }
            // Lists are kept and reused per key across passes; they are never removed, so the map
            // grows with each distinct key.
            if (!_lists.TryGetValue(key, out List<TItem> list))
                _lists[key] = list = new List<TItem>();
            // A second request in the same pass fails Add and gets the list the first walk filled.
            if (_walked.Add(key))
            {
                list.Clear();
                walk(key, list);
                Walks++;
            }
            // Every request in a pass gets this same instance, so callers must not change it.
            return list;
        }
    }
}
