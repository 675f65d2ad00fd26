/*
 * Collects one snapshot's craft records into a BuilderStorage for a publisher to read back. Scope
 * sets the current scope. Listed, Refused, Conic, StateVector and Surface each add a record, which
 * becomes the target of the field setters that follow (Name, Kind, Uncertainty, Attitude, Radius,
 * Acceleration). Bad values do not throw: each check stores only the first message in FirstError
 * and building goes on. Misuse does throw: a record before any Scope, a setter before any record,
 * or any call once the builder is no longer live. TryConsume, Invalidate and Release end the
 * builder, and Release hands the storage back so a later builder can reuse its lists and records.
 */
using System;
using System.Collections.Generic;

namespace Kerbcast.Api
{
    /// <summary>
    /// Accumulates one world model snapshot. Begin makes one, Publish consumes it.
    ///
    /// It is not thread-safe. Scope must come first, and must be called again before records
    /// that belong to the next scope. A record's persistent id must be unique within its scope.
    /// </summary>
    public sealed class WorldModelBuilder
    {
        /// <summary>
        /// Apart from the finiteness check on KnowledgeUt, the builder never reads these four
        /// values; they are carried for the code that consumes it.
        /// </summary>
        internal readonly object Publisher;
        internal readonly long Sequence;
        internal readonly long Epoch;
        internal readonly double KnowledgeUt;
        /// <summary>
        /// Release sets this to null, and every public method calls Live first, which throws once
        /// live is false.
        /// </summary>
        BuilderStorage storage;
        string scope;
        /// <summary>
        /// The record that the field setters write to; Scope clears it, so no setter can reach a
        /// record from an earlier scope.
        /// </summary>
        WorldModelRecord last;
        /// <summary>
        /// Holds 0 or 1 and is swapped atomically, so exactly one of TryConsume or Invalidate can
        /// win it.
        /// </summary>
        int consumed;
        /// <summary>
        /// Starts at -1 so the first new scope becomes ordinal 0; it is packed into the Seen keys
        /// to tell scopes apart.
        /// </summary>
        int scopeOrdinal = -1;
        /// <summary>
        /// Null means no error so far; once set, later failures leave it unchanged.
        /// </summary>
        internal string FirstError { get; private set; }
        /// <summary>
        /// Volatile, so a live flag cleared on one thread is seen by the Live check on another.
        /// </summary>
        volatile bool live = true;

        internal WorldModelBuilder(object publisher, long sequence, long epoch, double knowledgeUt)
            : this(publisher, sequence, epoch, knowledgeUt, new BuilderStorage())
        { }

        /// <summary>
        /// Takes an existing storage, such as one returned by Release, so its lists and spare
        /// records are reused.
        /// </summary>
        internal WorldModelBuilder(object publisher, long sequence, long epoch, double knowledgeUt, BuilderStorage storage)
        {
            Publisher = publisher;
            Sequence = sequence;
            Epoch = epoch;
            KnowledgeUt = knowledgeUt;
            this.storage = storage;
            // A builder can be abandoned with records in it; they must not be reported into the
            // next snapshot. The storage's lists keep their capacity.
            storage.Reset();
            // A non-finite time is recorded, not thrown, so the builder can still be filled and
            // the error surfaces at publish.
            if (!Vec3d.Finite(knowledgeUt))
                Fail($"knowledgeUt {knowledgeUt} is not finite");
        }

        public void Scope(string key)
        {
            Live();
            // An empty or null key becomes "", so scope is never null and later records are not
            // refused with the "call Scope" exception.
            if (string.IsNullOrEmpty(key))
            {
                Fail("a scope key is empty");
                key = "";
            }
            scope = key;
            last = null;
            // A repeated key leaves scopeOrdinal unchanged; the snapshot already carries an error
            // by then.
            if (storage.Scopes.Add(key))
                scopeOrdinal++;
            else
                Fail("scope '" + key + "' appears twice");
        }

        public void BindSite(string siteKey, string scope)
        {
            Live();
            if (string.IsNullOrEmpty(siteKey) || string.IsNullOrEmpty(scope))
            {
                Fail("BindSite needs a site key and a scope");
                return;
            }
            // A second binding still overwrites the first, so the later scope wins, alongside the
            // recorded error.
            if (storage.Bindings.ContainsKey(siteKey))
                Fail("site '" + siteKey + "' is bound twice");
            storage.Bindings[siteKey] = scope;
        }

        public void Alias(uint fromPersistentId, uint toPersistentId)
        {
            Live();
            // A self or zero alias is rejected before it can reach a snapshot.
            if (fromPersistentId == 0 || toPersistentId == 0 || fromPersistentId == toPersistentId)
            {
                Fail($"alias {fromPersistentId} -> {toPersistentId} is malformed");
                return;
            }
            var map = storage.AliasMap;
            // Each source id maps to at most one target, so the alias map forms chains rather than
            // branches.
            if (map.ContainsKey(fromPersistentId))
            {
                Fail($"craft {fromPersistentId} is aliased twice");
                return;
            }
            // Following the chain must terminate: a loop would make resolution run forever.
            uint hop = toPersistentId;
            while (map.TryGetValue(hop, out uint next))
            {
                if (next == fromPersistentId)
                {
                    Fail($"alias {fromPersistentId} -> {toPersistentId} closes a loop");
                    return;
                }
                hop = next;
            }
            map[fromPersistentId] = toPersistentId;
            // Aliases keeps call order for the consumer, while AliasMap serves the lookups above.
            storage.Aliases.Add(new KeyValuePair<uint, uint>(fromPersistentId, toPersistentId));
        }

        /// <summary>A craft known to exist, with nothing carried about it.</summary>
        public void Listed(uint persistentId)
        {
            Add(persistentId, CraftFixState.Listed);
        }

        /// <summary>A refused craft, with its reason code and an optional text.</summary>
        public void Refused(uint persistentId, string code, string text = null)
        {
            // The record is added even when the code is missing; only the error marks it.
            var record = Add(persistentId, CraftFixState.Refused);
            if (string.IsNullOrEmpty(code))
                Fail($"craft {persistentId} is refused without a code");
            record.RefusalCode = code;
            record.RefusalText = text;
        }

        /// <summary>
        /// The craft's orbit about bodies[bodyIndex], with its own epoch and elements — not the
        /// snapshot's epoch.
        /// </summary>
        public void Conic(uint persistentId, int bodyIndex, double inc, double e, double sma,
            double lan, double argPe, double meanAnomalyAtEpoch, double epoch,
            double validFromUt, double validUntilUt)
        {
            var r = Positioned(persistentId, KinematicsKind.Conic, bodyIndex, validFromUt, validUntilUt);
            r.Inclination = inc;
            r.Eccentricity = e;
            r.SemiMajorAxis = sma;
            r.Lan = lan;
            r.ArgumentOfPeriapsis = argPe;
            r.MeanAnomalyAtEpoch = meanAnomalyAtEpoch;
            r.Epoch = epoch;
            // Fields are stored before they are checked, so an invalid record still holds what the
            // caller gave.
            Check(persistentId, "elements", inc, e, sma, lan, argPe, meanAnomalyAtEpoch, epoch);
            if (e < 0) { Fail($"craft {persistentId} has a negative eccentricity"); return; }
            if (e == 1) { Fail($"craft {persistentId} is on a parabola (e = 1)"); return; }
            // An ellipse (e < 1) needs a positive semi-major axis and a hyperbola (e > 1) a
            // negative one: e = 0.2 with sma = -7e5 fails, e = 1.5 with sma = -2e6 passes. A NaN
            // sma also fails here.
            if ((e < 1) ? !(sma > 0) : !(sma < 0))
                Fail($"craft {persistentId} has semi-major axis {sma} for eccentricity {e}");
        }

        /// <summary>
        /// The craft's position and velocity at ut, relative to the centre of bodies[bodyIndex].
        /// </summary>
        public void StateVector(uint persistentId, int bodyIndex, double ut,
            Vec3d position, Vec3d velocity, double validFromUt, double validUntilUt)
        {
            var r = Positioned(persistentId, KinematicsKind.StateVector, bodyIndex, validFromUt, validUntilUt);
            r.StateUt = ut;
            r.Position = position;
            r.Velocity = velocity;
            Check(persistentId, "state", ut);
            if (!position.IsFinite || !velocity.IsFinite)
            { Fail($"craft {persistentId} has a non-finite state vector"); return; }
            // The body centre itself would leave maths like the eccentricity vector without a
            // direction.
            if (position.Magnitude == 0) Fail($"craft {persistentId} has its state vector at the body's centre");
        }

        /// <summary>
        /// The craft's net acceleration at the state's instant. Only a state-vector record
        /// carries one.
        /// </summary>
        public void Acceleration(Vec3d netAccelMps2)
        {
            // Applies to the most recent record; the kind is checked only after the value is
            // stored.
            var r = Last();
            r.HasAcceleration = true;
            r.Acceleration = netAccelMps2;
            if (r.Kinematics != KinematicsKind.StateVector)
            { Fail($"craft {r.PersistentId} has an acceleration without a state vector"); return; }
            if (!netAccelMps2.IsFinite) Fail($"craft {r.PersistentId} has a non-finite acceleration");
        }

        /// <summary>
        /// The craft's body-fixed latitude, longitude and altitude on bodies[bodyIndex].
        /// </summary>
        public void Surface(uint persistentId, int bodyIndex, double latitude, double longitude, double altitude,
            double validFromUt, double validUntilUt)
        {
            var r = Positioned(persistentId, KinematicsKind.Surface, bodyIndex, validFromUt, validUntilUt);
            r.Latitude = latitude;
            r.Longitude = longitude;
            r.Altitude = altitude;
            Check(persistentId, "surface position", latitude, longitude, altitude);
            // Only latitude has a range; longitude and altitude only need to be finite.
            if (latitude < -90 || latitude > 90)
                Fail($"craft {persistentId} has latitude {latitude}");
        }

        /// <summary>
        /// Name and Kind are stored as given, null included, with no check.
        /// </summary>
        public void Name(string name) { Last().Name = name; }
        public void Kind(string kind) { Last().Kind = kind; }

        /// <summary>The craft's own uncertainty; see <see cref="WorldModelRecord.UncertaintyRadiusM"/>.</summary>
        public void Uncertainty(double radiusM, double rateMps, double accelMps2, double speedCapMps)
        {
            var r = Last();
            r.HasUncertainty = true;
            r.UncertaintyRadiusM = radiusM;
            r.RateMps = rateMps;
            r.AccelMps2 = accelMps2;
            r.SpeedCapMps = speedCapMps;
            // NonNegative rejects NaN and infinities and allows zero.
            if (!NonNegative(radiusM) || !NonNegative(rateMps) || !NonNegative(accelMps2) || !NonNegative(speedCapMps))
                Fail($"craft {r.PersistentId} has a negative or non-finite uncertainty");
        }

        /// <summary>
        /// The body-to-inertial-frame rotation and the angular velocity at ut.
        /// </summary>
        public void Attitude(double ut, Quatd bodyInertialRotation, Vec3d angularVelocity)
        {
            var r = Last();
            r.HasAttitude = true;
            r.AttitudeUt = ut;
            r.Rotation = bodyInertialRotation;
            r.AngularVelocity = angularVelocity;
            // Only finiteness is checked here, for the time, rotation and angular velocity.
            if (!Vec3d.Finite(ut) || !bodyInertialRotation.IsFinite || !angularVelocity.IsFinite)
                Fail($"craft {r.PersistentId} has a non-finite attitude");
        }

        /// <summary>The craft's radius in metres; it must be finite and positive.</summary>
        public void Radius(double metres)
        {
            var r = Last();
            r.RadiusM = metres;
            // NaN and infinities fail Finite; zero and negative radii fail the second test.
            if (!Vec3d.Finite(metres) || metres <= 0)
                Fail($"craft {r.PersistentId} has radius {metres}");
        }

        internal bool IsLive { get { return live; } }

        /// <summary>The scene change that invalidates a builder the game still holds.</summary>
        internal void Invalidate()
        {
            // Marking it consumed makes any later TryConsume return false, so an invalidated
            // builder can never be published.
            System.Threading.Interlocked.Exchange(ref consumed, 1);
            live = false;
        }

        internal bool TryConsume()
        {
            // Exchange returns the previous value: the first caller sees 0 and wins, and every
            // later caller sees 1.
            if (System.Threading.Interlocked.Exchange(ref consumed, 1) != 0)
                return false;
            live = false;
            return true;
        }

        /// <summary>
        /// After this the accessors below would read a null storage, so they are used only before
        /// Release.
        /// </summary>
        internal BuilderStorage Release()
        {
            live = false;
            var kept = storage;
            storage = null;
            last = null;
            return kept;
        }

        internal IReadOnlyList<WorldModelRecord> Records { get { return storage.Records; } }
        internal IReadOnlyDictionary<string, string> Bindings { get { return storage.Bindings; } }
        internal IReadOnlyList<KeyValuePair<uint, uint>> Aliases { get { return storage.Aliases; } }

        WorldModelRecord Add(uint persistentId, CraftFixState state)
        {
            Live();
            // A record with no scope is misuse, so it throws instead of recording an error.
            if (scope == null)
                throw new InvalidOperationException("WorldModelBuilder: call Scope before adding a record");
            // Id 0 is recorded as an error, but the record is still added.
            if (persistentId == 0)
                Fail("a record has persistentId 0");
            // The key packs scope and id: ordinal 2 with id 17 gives (2 << 32) | 17. A repeat
            // within one scope fails, and the record is still added.
            if (!storage.Seen.Add(((ulong)(uint)scopeOrdinal << 32) | persistentId))
                Fail($"craft {persistentId} appears twice in scope '{scope}'");
            // Next may hand back a recycled record, already reset to this scope, id and state.
            last = storage.Next(scope, persistentId, state);
            return last;
        }

        WorldModelRecord Positioned(uint persistentId, KinematicsKind kind, int bodyIndex, double validFromUt, double validUntilUt)
        {
            var r = Add(persistentId, CraftFixState.Positioned);
            r.Kinematics = kind;
            r.BodyIndex = bodyIndex;
            r.ValidFromUt = validFromUt;
            r.ValidUntilUt = validUntilUt;
            // Only a negative index is caught here; no upper bound on the body list is known in
            // this class.
            if (bodyIndex < 0) Fail($"craft {persistentId} has body index {bodyIndex}");
            // The negated comparison also catches NaN. Equal bounds pass, and a window of 100..50
            // fails.
            if (!Vec3d.Finite(validFromUt) || !Vec3d.Finite(validUntilUt) || !(validFromUt <= validUntilUt))
                Fail($"craft {persistentId} has window {validFromUt}..{validUntilUt}");
            return r;
        }

        WorldModelRecord Last()
        {
            Live();
            // A setter called before any record in the current scope is misuse and throws.
            if (last == null)
                throw new InvalidOperationException("WorldModelBuilder: add a record before setting its fields");
            return last;
        }

        void Live()
        {
            // Throws after Publish, Abandon, Invalidate or Release has cleared live.
            if (!live) throw new InvalidOperationException("WorldModelBuilder: already published or abandoned; call Begin for a new one");
        }

        void Check(uint persistentId, string what, params double[] values)
        {
            // Stops at the first non-finite value, since only one message would be kept anyway.
            for (int i = 0; i < values.Length; i++)
                if (!Vec3d.Finite(values[i]))
                { Fail($"craft {persistentId} has non-finite {what}"); return; }
        }

        void Fail(string error)
        {
            if (FirstError == null) FirstError = error;
        }

        static bool NonNegative(double v) { return Vec3d.Finite(v) && v >= 0; }
    }

    /// <summary>
    /// Holds the fields of every kinematics case at once; Kinematics says which group carries
    /// meaning, and the Has flags mark the optional parts.
    /// </summary>
    internal sealed class WorldModelRecord
    {
        public string Scope;
        public uint PersistentId;
        public CraftFixState State;

        public string Name, Kind, RefusalCode, RefusalText;

        public KinematicsKind Kinematics;
        public int BodyIndex;
        public double ValidFromUt, ValidUntilUt;

        // Conic.
        public double Inclination, Eccentricity, SemiMajorAxis, Lan, ArgumentOfPeriapsis, MeanAnomalyAtEpoch, Epoch;
        // StateVector.
        public double StateUt;
        public Vec3d Position, Velocity;
        // A craft in free fall reports zero, which is just as real as any other value — so this
        // is not inferred from a nonzero acceleration.
        public bool HasAcceleration;
        public Vec3d Acceleration;
        // Surface.
        public double Latitude, Longitude, Altitude;
        // Optional.
        public bool HasUncertainty;
        public double UncertaintyRadiusM, RateMps, AccelMps2, SpeedCapMps;
        public bool HasAttitude;
        public double AttitudeUt;
        public Quatd Rotation;
        public Vec3d AngularVelocity;
        // NaN, not 0, marks an absent radius.
        public double RadiusM = double.NaN;

        public WorldModelRecord(string scope, uint persistentId, CraftFixState state)
        {
            Reset(scope, persistentId, state);
        }

        /// <summary>
        /// Clears every field so a recycled record carries nothing from its last use; a new field
        /// must be cleared here too.
        /// </summary>
        public void Reset(string scope, uint persistentId, CraftFixState state)
        {
            Scope = scope;
            PersistentId = persistentId;
            State = state;
            Name = Kind = RefusalCode = RefusalText = null;
            Kinematics = KinematicsKind.None;
            BodyIndex = 0;
            ValidFromUt = ValidUntilUt = 0;
            Inclination = Eccentricity = SemiMajorAxis = Lan = ArgumentOfPeriapsis = MeanAnomalyAtEpoch = Epoch = 0;
            StateUt = 0;
            Position = Velocity = default(Vec3d);
            HasAcceleration = false;
            Acceleration = default(Vec3d);
            Latitude = Longitude = Altitude = 0;
            HasUncertainty = false;
            UncertaintyRadiusM = RateMps = AccelMps2 = SpeedCapMps = 0;
            HasAttitude = false;
            AttitudeUt = 0;
            Rotation = default(Quatd);
            AngularVelocity = default(Vec3d);
            RadiusM = double.NaN;
        }
    }

    // Records are recycled through a spare list on Reset rather than allocated anew.
    internal sealed class BuilderStorage
    {
        public readonly List<WorldModelRecord> Records = new List<WorldModelRecord>();
        public readonly Dictionary<string, string> Bindings = new Dictionary<string, string>(StringComparer.Ordinal);
        public readonly List<KeyValuePair<uint, uint>> Aliases = new List<KeyValuePair<uint, uint>>();
        public readonly Dictionary<uint, uint> AliasMap = new Dictionary<uint, uint>();
        public readonly HashSet<string> Scopes = new HashSet<string>(StringComparer.Ordinal);
        // (scopeOrdinal << 32) | persistentId.
        public readonly HashSet<ulong> Seen = new HashSet<ulong>();

        readonly List<WorldModelRecord> spare = new List<WorldModelRecord>();

        /// <summary>
        /// Records move to spare instead of being dropped; after a three-record snapshot, the next
        /// build reuses those three and allocates only from the fourth on.
        /// </summary>
        public void Reset()
        {
            spare.AddRange(Records);
            Records.Clear();
            Bindings.Clear();
            Aliases.Clear();
            AliasMap.Clear();
            Scopes.Clear();
            Seen.Clear();
        }

        public WorldModelRecord Next(string scope, uint persistentId, CraftFixState state)
        {
            WorldModelRecord r;
            if (spare.Count > 0)
            {
                // Takes from the end of spare, so RemoveAt shifts nothing.
                r = spare[spare.Count - 1];
                spare.RemoveAt(spare.Count - 1);
                r.Reset(scope, persistentId, state);
            }
            else r = new WorldModelRecord(scope, persistentId, state);
            Records.Add(r);
            return r;
        }
    }
}
