/*
 * Builds a read-only snapshot of world-model records and answers questions about them at a given
 * time. Fill copies the builder's records into reusable arrays, groups them by scope and sorts
 * each group by persistent id. That layout lets TryFind binary-search a scope, and lets each
 * record's Index name its slot in the parallel path cache. Fill must run before any read.
 * ReaderThread must be set to the reading thread before TryPath or TryStateAt reach a non-surface
 * record. ModelRules then judge one record at one time: how far its uncertainty has grown, and
 * whether a positioned fix still holds.
 */
using System;
using System.Collections.Generic;
using Kerbcast.Api;

namespace Kerbcast
{
    /// <summary>
    /// Snapshot of the world model: records grouped by scope and sorted by persistent id
    /// within each scope, plus aliases and site bindings. Paths are built lazily and cached,
    /// on the reader thread only.
    /// </summary>
    internal sealed class WorldModelSnapshot
    {
        /// <summary>
        /// Fill resets this to long.MaxValue; nothing else in the class writes it.
        /// </summary>
        public long RetiredAt;
        public long Sequence { get; private set; }
        /// <summary>
        /// Zeroed by Fill and set only through Stamp.
        /// </summary>
        public long Generation { get; private set; }
        public long Epoch { get; private set; }
        public double KnowledgeUt { get; private set; }

        // Scoped corpus: all records for one owner are contiguous and key-sorted.
        private ModelRecord[] _records = new ModelRecord[16];
        /// <summary>
        /// Parallel to _records by slot index; grown only when shorter than _records, so they are
        /// never shorter than the record array.
        /// </summary>
        private KeplerPath[] _paths = new KeplerPath[16];
        private PathState[] _pathStates = new PathState[16];
        /// <summary>
        /// Maps a scope key to its group number; _scopeStart and _scopeCount give that group's
        /// first slot in _records and its length.
        /// </summary>
        private readonly Dictionary<string, int> _scopeIndex = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly List<int> _scopeStart = new List<int>();
        private readonly List<int> _scopeCount = new List<int>();
        /// <summary>
        /// Persistent id to the next id in its chain, followed by Resolve.
        /// </summary>
        private readonly Dictionary<uint, uint> _aliases = new Dictionary<uint, uint>();
        private readonly Dictionary<string, string> _bindings = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Number of valid slots; slots past it may hold records from an earlier Fill.
        /// </summary>
        private int _count;
        /// <summary>
        /// Managed thread ids are positive, so the initial -1 makes TryPath throw until a reader
        /// thread is assigned.
        /// </summary>
        public int ReaderThread = -1;

        /// <summary>
        /// Failed is cached like Built, so a record whose path cannot be built is not retried.
        /// </summary>
        private enum PathState : byte { NotBuilt = 0, Built = 1, Failed = 2 }

        public void Stamp(long generation) => Generation = generation;

        public IReadOnlyDictionary<string, string> Bindings => _bindings;
        public int ScopeCount => _scopeStart.Count;
        public int RecordCount => _count;

        /// <summary>O(n log n) and allocating.</summary>
        public void Fill(WorldModelBuilder builder)
        {
            Generation = 0;
            Sequence = builder.Sequence;
            Epoch = builder.Epoch;
            KnowledgeUt = builder.KnowledgeUt;
            RetiredAt = long.MaxValue;

            _scopeIndex.Clear();
            _scopeStart.Clear();
            _scopeCount.Clear();
            _aliases.Clear();
            _bindings.Clear();

            var src = builder.Records;
            // Grows to at least double the old size, without copying, since every slot below the
            // count is overwritten: 16 slots and 20 records give 32.
            if (_records.Length < src.Count)
                _records = new ModelRecord[Math.Max(src.Count, _records.Length * 2)];
            _count = src.Count;
            string scope = null;
            for (int i = 0; i < src.Count; i++)
            {
                var r = src[i];
                // A new group starts whenever the scope differs from the previous record's. Each
                // scope's records must therefore arrive contiguously, or a repeated scope gets a
                // second group whose number replaces the first in _scopeIndex. A null Scope would
                // become a dictionary key, which throws.
                if (scope == null || !string.Equals(scope, r.Scope, StringComparison.Ordinal))
                {
                    scope = r.Scope;
                    _scopeIndex[scope] = _scopeStart.Count;
                    _scopeStart.Add(i);
                    _scopeCount.Add(0);
                }
                // Counts the record into the group opened most recently.
                _scopeCount[_scopeCount.Count - 1]++;
                _records[i] = Copy(r);
            }
            // Sorts each group in place; records with equal persistent ids keep no guaranteed
            // order.
            for (int s = 0; s < _scopeStart.Count; s++)
                Array.Sort(_records, _scopeStart[s], _scopeCount[s], ByPersistentId.Instance);

            if (_paths.Length < _records.Length)
            {
                _paths = new KeplerPath[_records.Length];
                _pathStates = new PathState[_records.Length];
            }
            // Index is set after sorting so it names the record's final slot. Each slot's path
            // state is cleared, so no path from an earlier Fill is reused.
            for (int i = 0; i < _count; i++)
            {
                _records[i].Index = i;
                _pathStates[i] = PathState.NotBuilt;
            }
            // Entries are copied, so later changes to the builder's dictionaries do not reach this
            // snapshot.
            foreach (var kv in builder.Bindings) _bindings[kv.Key] = kv.Value;
            foreach (var kv in builder.Aliases) _aliases[kv.Key] = kv.Value;
        }

        private sealed class ByPersistentId : IComparer<ModelRecord>
        {
            public static readonly ByPersistentId Instance = new ByPersistentId();
            public int Compare(ModelRecord a, ModelRecord b) => a.PersistentId.CompareTo(b.PersistentId);
        }

        /// <summary>
        /// Returns -1 for a null or unknown key; CountIn treats -1 as an empty scope.
        /// </summary>
        public int ScopeOf(string key)
            => key != null && _scopeIndex.TryGetValue(key, out int scope) ? scope : -1;

        public int CountIn(int scope)
            => scope < 0 || scope >= _scopeCount.Count ? 0 : _scopeCount[scope];

        /// <summary>
        /// Not bounds-checked; the caller keeps scope valid and i below CountIn(scope).
        /// </summary>
        public ModelRecord RecordAt(int scope, int i) => _records[_scopeStart[scope] + i];

        public bool TryFind(int scope, uint persistentId, out ModelRecord record)
        {
            record = default(ModelRecord);
            if (scope < 0 || scope >= _scopeStart.Count) return false;
            // The search range is inclusive: a scope starting at slot 4 with 3 records searches
            // slots 4 through 6, first probing slot 5.
            int lo = _scopeStart[scope];
            int hi = lo + _scopeCount[scope] - 1;
            while (lo <= hi)
            {
                int mid = (lo + hi) >> 1;
                uint here = _records[mid].PersistentId;
                if (here == persistentId) { record = _records[mid]; return true; }
                if (here < persistentId) lo = mid + 1; else hi = mid - 1;
            }
            return false;
        }

        // Follow an alias chain to its end. ONE budget across the whole chain; the cap is a
        // safety bound, not a length contract.
        private const int MaxAliasHops = 16;

        /// <summary>
        /// With aliases 7→9 and 9→12, Resolve(7) returns 12 after two hops. A cycle stops after 16
        /// hops at whatever id it reached.
        /// </summary>
        public uint Resolve(uint persistentId)
        {
            uint id = persistentId;
            int hops = 0;
            while (hops < MaxAliasHops && _aliases.TryGetValue(id, out uint to))
            {
                id = to;
                hops++;
            }
            // At the cap the node reached is returned even if it still carries an alias.
            return id;
        }

        // Continuous state at `ut`: surface records from the body, all others from the cached
        // path. False when the body is not known, the path cannot be built or sampled, or a
        // surface position is non-finite.
        public bool TryStateAt(in ModelRecord r, in KinematicsBody body, double ut,
                               out DVec3 position, out DVec3 velocity)
        {
            velocity = position = default(DVec3);
            if (!body.Known) return false;
            // Surface records are placed from latitude, longitude and altitude on the body and
            // never use the path cache.
            if (r.Kinematics == KinematicsKind.Surface)
            {
                position = body.SurfaceAt(r.Latitude, r.Longitude, r.Altitude, ut, out velocity);
                return Kinematics.Finite(position.X) && Kinematics.Finite(position.Y)
                    && Kinematics.Finite(position.Z);
            }
            if (!TryPath(r, body, out var path)) return false;
            return path.TryAt(ut, out position, out velocity);
        }

        /// <summary>
        /// Built once per snapshot record and cached.
        /// </summary>
        public bool TryPath(in ModelRecord r, in KinematicsBody body, out KeplerPath path)
        {
            path = default(KeplerPath);
            // Single-owner-thread contract, enforced rather than asserted.
            if (System.Environment.CurrentManagedThreadId != ReaderThread)
                throw new System.InvalidOperationException(
                    "WorldModelSnapshot.TryPath: only the thread that captured the snapshot may read paths");
            // Guards against a record that does not belong to this fill: an out-of-range Index or
            // a slot holding a different id returns false instead of reading the wrong cache
            // entry.
            int i = r.Index;
            if (i < 0 || i >= _count || _records[i].PersistentId != r.PersistentId) return false;
            // Builds the path at most once per slot, on first request.
            if (_pathStates[i] == PathState.NotBuilt)
                _pathStates[i] = BuildPath(r, body, out _paths[i]) ? PathState.Built : PathState.Failed;
            if (_pathStates[i] != PathState.Built) return false;
            path = _paths[i];
            return true;
        }

        /// <summary>
        /// Uncached and thread-free; a kind other than Conic or StateVector yields false.
        /// </summary>
        public static bool BuildPath(in ModelRecord r, in KinematicsBody body, out KeplerPath path)
        {
            path = default(KeplerPath);
            // Conic records need the body's mu. State vectors with acceleration use their own
            // validity window and no mu. Plain state vectors use mu and the body radius.
            if (r.Kinematics == KinematicsKind.Conic)
                return KeplerPath.TryFromElements(r.Inclination, r.Eccentricity, r.SemiMajorAxis,
                    r.Lan, r.ArgumentOfPeriapsis, r.MeanAnomalyAtEpoch, r.Epoch, body.Mu, out path);
            if (r.Kinematics == KinematicsKind.StateVector && r.HasAcceleration)
                return KeplerPath.TryAccelerated(
                    new DVec3(r.Position.X, r.Position.Y, r.Position.Z),
                    new DVec3(r.Velocity.X, r.Velocity.Y, r.Velocity.Z),
                    new DVec3(r.Acceleration.X, r.Acceleration.Y, r.Acceleration.Z),
                    r.StateUt, r.ValidFromUt, r.ValidUntilUt, out path);
            return r.Kinematics == KinematicsKind.StateVector
                && KeplerPath.TryFromState(
                    new DVec3(r.Position.X, r.Position.Y, r.Position.Z),
                    new DVec3(r.Velocity.X, r.Velocity.Y, r.Velocity.Z),
                    r.StateUt, body.Mu, out path, body.Radius);
        }

        public string ScopeForSite(string siteKey)
            => siteKey != null && _bindings.TryGetValue(siteKey, out string scope) ? scope : null;

        /// <summary>
        /// Copies every field into the snapshot's own record type and maps the fix state to the
        /// internal enum.
        /// </summary>
        private static ModelRecord Copy(WorldModelRecord r) => new ModelRecord {
            PersistentId = r.PersistentId, State = ToState(r.State), Name = r.Name, Kind = r.Kind,
            RefusalCode = r.RefusalCode, RefusalText = r.RefusalText, Kinematics = r.Kinematics,
            BodyIndex = r.BodyIndex, ValidFromUt = r.ValidFromUt, ValidUntilUt = r.ValidUntilUt,
            Inclination = r.Inclination, Eccentricity = r.Eccentricity, SemiMajorAxis = r.SemiMajorAxis,
            Lan = r.Lan, ArgumentOfPeriapsis = r.ArgumentOfPeriapsis, MeanAnomalyAtEpoch = r.MeanAnomalyAtEpoch,
            Epoch = r.Epoch, StateUt = r.StateUt, Position = r.Position, Velocity = r.Velocity,
            HasAcceleration = r.HasAcceleration, Acceleration = r.Acceleration,
            Latitude = r.Latitude, Longitude = r.Longitude, Altitude = r.Altitude,
            HasUncertainty = r.HasUncertainty, UncertaintyRadiusM = r.UncertaintyRadiusM,
            RateMps = r.RateMps, AccelMps2 = r.AccelMps2, SpeedCapMps = r.SpeedCapMps,
            HasAttitude = r.HasAttitude, AttitudeUt = r.AttitudeUt, Rotation = r.Rotation,
            AngularVelocity = r.AngularVelocity, RadiusM = r.RadiusM,
        };

        /// <summary>
        /// Any state not listed here maps to Unknown.
        /// </summary>
        private static CraftFixState ToState(Kerbcast.Api.CraftFixState s)
        {
            switch (s)
            {
                case Kerbcast.Api.CraftFixState.Refused: return CraftFixState.Refused;
                case Kerbcast.Api.CraftFixState.Positioned: return CraftFixState.Positioned;
                case Kerbcast.Api.CraftFixState.Listed: return CraftFixState.Listed;
                default: return CraftFixState.Unknown;
            }
        }
    }

    /// <summary>
    /// Rules over a single record at a given time: uncertainty growth and effective state.
    /// </summary>
    internal static class ModelRules
    {
        /// <summary>
        /// Elapsed time is ut minus ValidFromUt, passed signed, so a time before the window start
        /// gives a negative span.
        /// </summary>
        public static double UncertaintyAt(in ModelRecord r, double ut)
        {
            if (!r.HasUncertainty) return 0;
            return Kinematics.UncertaintyAt(r.UncertaintyRadiusM, r.RateMps, r.AccelMps2,
                r.SpeedCapMps, ut - r.ValidFromUt);
        }

        /// <summary>Magnitude of growth between the knowledge point and `ut` (not just past it).</summary>
        public static double UncertaintyAlong(in ModelRecord r, double ut)
        {
            // With ValidFromUt 100 and ut 40, this passes 60 where UncertaintyAt passes -60.
            if (!r.HasUncertainty) return 0;
            return Kinematics.UncertaintyAt(r.UncertaintyRadiusM, r.RateMps, r.AccelMps2,
                r.SpeedCapMps, System.Math.Abs(ut - r.ValidFromUt));
        }

        public static CraftFixState StateAt(in ModelRecord r, double ut,
            Func<int, bool> bodyKnown, out string refusalCode)
        {
            // A record that is not Positioned keeps its own state and refusal code.
            refusalCode = r.RefusalCode;
            if (r.State != CraftFixState.Positioned) return r.State;
            // The negated comparisons also refuse a NaN time. With a window of 100 to 200, ut 250
            // returns Refused with code "stale", and so does any time inside the window when the
            // body is unknown.
            if (!(ut >= r.ValidFromUt) || !(ut <= r.ValidUntilUt) || !bodyKnown(r.BodyIndex))
            {
                refusalCode = "stale";
                return CraftFixState.Refused;
            }
            return CraftFixState.Positioned;
        }
    }
}
