/*
 * Collects the records, bindings, aliases, scopes and seen identifiers for one world model build,
 * and pools WorldModelRecord objects so builds can reuse them. Reset moves the current records
 * into a private spare list and clears every collection. Next then takes a spare record, or
 * creates a new one, and appends it to Records. Because a reused object is the same instance, a
 * record kept from an earlier build is re-initialised when Next hands it out again.
 */
using System;
using System.Collections.Generic;

namespace Kerbcast.Api
{
    internal sealed class BuilderStorage
    {
        public readonly List<WorldModelRecord> Records =
            new List<WorldModelRecord>();
        public readonly Dictionary<string, string> Bindings =
            new Dictionary<string, string>(StringComparer.Ordinal);
        public readonly List<KeyValuePair<uint, uint>> Aliases =
            new List<KeyValuePair<uint, uint>>();
        public readonly Dictionary<uint, uint> AliasMap =
            new Dictionary<uint, uint>();
        public readonly HashSet<string> Scopes =
            new HashSet<string>(StringComparer.Ordinal);
        public readonly HashSet<ulong> Seen = new HashSet<ulong>();
        private readonly List<WorldModelRecord> spare =
            new List<WorldModelRecord>();

        public void Reset()
        {
            // The records are copied to spare before Records is cleared; the other order would
            // drop them from the pool.
            spare.AddRange(Records);
            Records.Clear();
            Bindings.Clear();
            Aliases.Clear();
            AliasMap.Clear();
            Scopes.Clear();
            Seen.Clear();
        }

        public WorldModelRecord Next(string scope, uint persistentId,
            CraftFixState state)
        {
            WorldModelRecord r;
            if (spare.Count > 0)
            {
                // Taking the last element means RemoveAt shifts nothing.
                r = spare[spare.Count - 1];
                spare.RemoveAt(spare.Count - 1);
                // A pooled record is re-initialised through its own Reset with the new scope, id
                // and state.
                r.Reset(scope, persistentId, state);
            }
            else
            {
                r = new WorldModelRecord(scope, persistentId, state);
            }
            Records.Add(r);
            return r;
        }
    }
}
