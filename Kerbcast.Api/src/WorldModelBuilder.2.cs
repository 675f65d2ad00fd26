/*
 * Collects one client's world model through calls made in order. Scope opens a scope. Listed,
 * Refused, Conic, StateVector or Surface each append a record to the shared BuilderStorage and
 * make it the last record, and Name, Kind, Uncertainty, Attitude, Acceleration and Radius then
 * amend that last record. Bad values go through Fail, which keeps only the first message as
 * FirstError and lets the calls carry on. Calls made in the wrong order, or after the builder is
 * no longer live, throw instead. The service ends a builder with Invalidate, TryConsume or
 * Release, and each of these clears the live flag so later public calls throw.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Kerbcast.Api
{
    /// <summary>
    /// A scene client's answer, written by the client and handed to the service
    /// whole. No getter anywhere; every setter throws once the model has been
    /// published or abandoned. The first malformed value is kept as the
    /// builder's error rather than thrown.
    /// </summary>
    public sealed class WorldModelBuilder
    {
        /// <summary>
        /// Set once by the constructor for the service to read. No method in this class reads
        /// Publisher, Sequence or Epoch.
        /// </summary>
        internal readonly object Publisher;
        internal readonly long Sequence;
        internal readonly long Epoch;
        internal readonly double KnowledgeUt;

        /// <summary>
        /// Supplies fresh storage. The other overload takes a storage that may already hold an
        /// earlier builder's contents.
        /// </summary>
        internal WorldModelBuilder(object publisher, long sequence, long epoch, double knowledgeUt)
            : this(publisher, sequence, epoch, knowledgeUt, new BuilderStorage())
        {
        }

        internal WorldModelBuilder(object publisher, long sequence, long epoch, double knowledgeUt,
            BuilderStorage storage)
        {
            Publisher = publisher;
            Sequence = sequence;
            Epoch = epoch;
            KnowledgeUt = knowledgeUt;
            this.storage = storage;
            // Runs before anything is written, so this builder's scopes, bindings, aliases and
            // records start from the storage's reset state.
            storage.Reset();
            // A non-finite knowledgeUt does not throw. It becomes the first error and the builder
            // stays usable.
            if (!Vec3d.Finite(knowledgeUt)) {
                Fail("knowledgeUt " + knowledgeUt + " is not finite");
            }
        }

        /// <summary>Starts a scope; the records that follow belong to it. A scope may appear only once.</summary>
        public void Scope(string key)
        {
            Live();
            if (string.IsNullOrEmpty(key)) {
                // The key is replaced by "", so even a null key opens a scope. Without this, scope
                // would stay null and every Add would throw instead of recording errors.
                Fail("a scope key is empty");
                key = "";
            }
            scope = key;
            // Cleared so field setters throw until a record is added in the new scope. They cannot
            // amend a record from the previous scope.
            last = null;
            // The ordinal starts at -1, so the first new scope gets 0. A repeated key leaves it
            // unchanged, so records that follow are counted under the ordinal of the last new
            // scope opened.
            if (storage.Scopes.Add(key)) {
                scopeOrdinal++;
            } else {
                Fail("scope '" + key + "' appears twice");
            }
        }

        /// <summary>Which scope a site is bound to.</summary>
        public void BindSite(string siteKey, string scope)
        {
            Live();
            if (string.IsNullOrEmpty(siteKey) || string.IsNullOrEmpty(scope)) {
                Fail("BindSite needs a site key and a scope");
                return;
            }
            // The error is recorded, but the later scope still overwrites the earlier binding.
            if (storage.Bindings.ContainsKey(siteKey)) {
                Fail("site '" + siteKey + "' is bound twice");
            }
            storage.Bindings[siteKey] = scope;
        }

        /// <summary>
        /// Links <paramref name="fromPersistentId"/> to
        /// <paramref name="toPersistentId"/>. Links chain (A→B, B→C); a link
        /// that would close a loop, alias a craft twice, or name 0 or the same
        /// craft twice is an error.
        /// </summary>
        public void Alias(uint fromPersistentId, uint toPersistentId)
        {
            Live();
            // A zero id or a self-link is refused before the map is touched, so neither can ever
            // enter it.
            if (fromPersistentId == 0 || toPersistentId == 0 || fromPersistentId == toPersistentId) {
                Fail("alias " + fromPersistentId + " -> " + toPersistentId + " is malformed");
                return;
            }
            Dictionary<uint, uint> links = storage.AliasMap;
            // Each craft holds at most one outgoing link. That keeps every chain a single path, so
            // the walk below always ends.
            if (links.ContainsKey(fromPersistentId)) {
                Fail("craft " + fromPersistentId + " is aliased twice");
                return;
            }
            // Walks onward from the target. If the walk meets fromPersistentId, the new link would
            // close a loop. With 1→2 and 2→3 present, Alias(3, 1) walks 1 to 2 to 3, meets 3, and
            // fails.
            uint end = toPersistentId;
            while (links.TryGetValue(end, out uint next)) {
                if (next == fromPersistentId) {
                    Fail("alias " + fromPersistentId + " -> " + toPersistentId + " closes a loop");
                    return;
                }
                end = next;
            }
            // AliasMap serves the lookups above. The Aliases list keeps the links in call order
            // for the service.
            links[fromPersistentId] = toPersistentId;
            storage.Aliases.Add(new KeyValuePair<uint, uint>(fromPersistentId, toPersistentId));
        }

        /// <summary>A listed craft with no position.</summary>
        public void Listed(uint persistentId)
        {
            Add(persistentId, CraftFixState.Listed);
        }

        /// <summary>A listed craft that is refused; <paramref name="code"/> is required.</summary>
        public void Refused(uint persistentId, string code, string text = null)
        {
            // The record is added and its code stored even when the code is missing. The missing
            // code is only noted as the first error.
            WorldModelRecord r = Add(persistentId, CraftFixState.Refused);
            if (string.IsNullOrEmpty(code)) {
                Fail("craft " + persistentId + " is refused without a code");
            }
            r.RefusalCode = code;
            r.RefusalText = text;
        }

        /// <summary>A placed craft carried as orbital elements.</summary>
        public void Conic(uint persistentId, int bodyIndex,
            double inc, double e, double sma, double lan, double argPe,
            double meanAnomalyAtEpoch, double epoch,
            double validFromUt, double validUntilUt)
        {
            WorldModelRecord r = Positioned(persistentId, KinematicsKind.Conic, bodyIndex,
                validFromUt, validUntilUt);
            r.Inclination = inc;
            r.Eccentricity = e;
            r.SemiMajorAxis = sma;
            r.Lan = lan;
            r.ArgumentOfPeriapsis = argPe;
            r.MeanAnomalyAtEpoch = meanAnomalyAtEpoch;
            r.Epoch = epoch;
            // Values are stored before they are checked, so malformed elements still land in the
            // record.
            Check(persistentId, "elements", inc, e, sma, lan, argPe, meanAnomalyAtEpoch, epoch);
            // An ellipse (e < 1) needs sma > 0 and a hyperbola (e > 1) needs sma < 0. For example,
            // e 0.5 with sma -1000 fails, while e 1.5 with sma -1000 passes.
            if (e < 0) {
                Fail("craft " + persistentId + " has a negative eccentricity");
            } else if (e == 1.0) {
                Fail("craft " + persistentId + " is on a parabola (e = 1)");
            } else if (!(e < 1.0 ? sma > 0 : sma < 0)) {
                Fail("craft " + persistentId + " has semi-major axis " + sma + " for eccentricity " + e);
            }
        }

        /// <summary>A placed craft carried as a state vector; position is metres
        /// from the body's centre.</summary>
        public void StateVector(uint persistentId, int bodyIndex, double ut,
            Vec3d position, Vec3d velocity, double validFromUt, double validUntilUt)
        {
            WorldModelRecord r = Positioned(persistentId, KinematicsKind.StateVector, bodyIndex,
                validFromUt, validUntilUt);
            r.StateUt = ut;
            r.Position = position;
            r.Velocity = velocity;
            // Only ut goes through Check. The two vectors are tested by their own IsFinite below.
            Check(persistentId, "state", ut);
            if (!position.IsFinite || !velocity.IsFinite) {
                Fail("craft " + persistentId + " has a non-finite state vector");
            } else if (position.Magnitude == 0.0) {
                Fail("craft " + persistentId + " has its state vector at the body's centre");
            }
        }

        /// <summary>A placed craft fixed on a body's surface.</summary>
        public void Surface(uint persistentId, int bodyIndex,
            double latitude, double longitude, double altitude,
            double validFromUt, double validUntilUt)
        {
            WorldModelRecord r = Positioned(persistentId, KinematicsKind.Surface, bodyIndex,
                validFromUt, validUntilUt);
            r.Latitude = latitude;
            r.Longitude = longitude;
            r.Altitude = altitude;
            Check(persistentId, "surface position", latitude, longitude, altitude);
            // Only latitude is range-checked. Longitude and altitude need only be finite.
            if (latitude < -90 || latitude > 90) {
                Fail("craft " + persistentId + " has latitude " + latitude);
            }
        }

        /// <summary>The last record's name.</summary>
        public void Name(string name)
        {
            // No check at all: null or any text is stored as given.
            WorldModelRecord r = Last();
            r.Name = name;
        }

        /// <summary>The last record's kind.</summary>
        public void Kind(string kind)
        {
            WorldModelRecord r = Last();
            r.Kind = kind;
        }

        /// <summary>
        /// The client's own reckoning of the last record's uncertainty; every
        /// value must be finite and non-negative.
        /// </summary>
        public void Uncertainty(double radiusM, double rateMps, double accelMps2, double speedCapMps)
        {
            WorldModelRecord r = Last();
            r.HasUncertainty = true;
            r.UncertaintyRadiusM = radiusM;
            r.RateMps = rateMps;
            r.AccelMps2 = accelMps2;
            r.SpeedCapMps = speedCapMps;
            // Each of the four values must pass Vec3d.Finite and be >= 0, so NaN fails as well as
            // a negative.
            if (!NonNegative(radiusM) || !NonNegative(rateMps) ||
                !NonNegative(accelMps2) || !NonNegative(speedCapMps)) {
                Fail("craft " + r.PersistentId + " has a negative or non-finite uncertainty");
            }
        }

        /// <summary>
        /// The last record's attitude at <paramref name="ut"/>: the rotation
        /// from body-frame directions into the inertial frame, and the angular
        /// velocity.
        /// </summary>
        public void Attitude(double ut, Quatd bodyInertialRotation, Vec3d angularVelocity)
        {
            WorldModelRecord r = Last();
            r.HasAttitude = true;
            r.AttitudeUt = ut;
            r.Rotation = bodyInertialRotation;
            r.AngularVelocity = angularVelocity;
            if (!Vec3d.Finite(ut) || !bodyInertialRotation.IsFinite || !angularVelocity.IsFinite) {
                Fail("craft " + r.PersistentId + " has a non-finite attitude");
            }
        }

        /// <summary>The craft's net non-gravitational acceleration, in metres
        /// per second squared. Legal only after <see cref="StateVector"/>.</summary>
        public void Acceleration(Vec3d netAccelMps2)
        {
            WorldModelRecord r = Last();
            r.HasAcceleration = true;
            r.Acceleration = netAccelMps2;
            // Must follow a StateVector record. After Conic, Surface, Listed or Refused, the
            // acceleration is still stored but an error is recorded.
            if (r.Kinematics != KinematicsKind.StateVector) {
                Fail("craft " + r.PersistentId + " has an acceleration without a state vector");
            } else if (!netAccelMps2.IsFinite) {
                Fail("craft " + r.PersistentId + " has a non-finite acceleration");
            }
        }

        /// <summary>A bounding radius for the craft, in metres; must be finite
        /// and positive.</summary>
        public void Radius(double metres)
        {
            WorldModelRecord r = Last();
            r.RadiusM = metres;
            // The negated comparison also rejects zero, and NaN fails because NaN > 0 is false.
            if (!Vec3d.Finite(metres) || !(metres > 0)) {
                Fail("craft " + r.PersistentId + " has radius " + metres);
            }
        }

        /// <summary>
        /// Starts at -1 so the first new scope gets ordinal 0.
        /// </summary>
        private int scopeOrdinal = -1;
        private BuilderStorage storage;
        private string scope;
        private WorldModelRecord last;
        /// <summary>
        /// Volatile, so when Invalidate, TryConsume or Release clears the flag, the next Live check
        /// sees it.
        /// </summary>
        private volatile bool live = true;
        /// <summary>
        /// Stays 0 until Invalidate or TryConsume swaps in 1.
        /// </summary>
        private int consumed;

        internal bool IsLive => live;
        internal string FirstError { get; private set; }

        /// <summary>Marks the builder consumed and no longer live.</summary>
        internal void Invalidate()
        {
            Interlocked.Exchange(ref consumed, 1);
            live = false;
        }

        internal bool TryConsume()
        {
            // Exchange returns the old value. Of two calls, only the first sees 0 and returns
            // true, so the model is consumed at most once.
            if (Interlocked.Exchange(ref consumed, 1) != 0) {
                return false;
            }
            live = false;
            return true;
        }

        /// <summary>
        /// Hands the storage back and drops this builder's hold on it. After this, Records,
        /// Bindings and Aliases must not be read, because storage is null.
        /// </summary>
        internal BuilderStorage Release()
        {
            live = false;
            BuilderStorage released = storage;
            storage = null;
            last = null;
            return released;
        }

        internal IReadOnlyList<WorldModelRecord> Records => storage.Records;
        internal IReadOnlyDictionary<string, string> Bindings => storage.Bindings;
        internal IReadOnlyList<KeyValuePair<uint, uint>> Aliases => storage.Aliases;

        private WorldModelRecord Add(uint persistentId, CraftFixState state)
        {
            Live();
            // Throws rather than calling Fail, because there is no scope to file the record under.
            if (scope == null) {
                throw new InvalidOperationException("WorldModelBuilder: call Scope before adding a record");
            }
            if (persistentId == 0) {
                Fail("a record has persistentId 0");
            }
            // A craft may appear once per scope.
            if (!storage.Seen.Add(((ulong)(uint)scopeOrdinal << 32) | persistentId)) {
                Fail("craft " + persistentId + " appears twice in scope '" + scope + "'");
            }
            // Duplicate and zero-id records are still appended. Whatever is returned becomes the
            // target of the field setters.
            last = storage.Next(scope, persistentId, state);
            return last;
        }

        private WorldModelRecord Positioned(uint persistentId, KinematicsKind kind, int bodyIndex,
            double validFromUt, double validUntilUt)
        {
            WorldModelRecord r = Add(persistentId, CraftFixState.Positioned);
            r.Kinematics = kind;
            r.BodyIndex = bodyIndex;
            r.ValidFromUt = validFromUt;
            r.ValidUntilUt = validUntilUt;
            // Only a negative index fails. No upper bound is checked here.
            if (bodyIndex < 0) {
                Fail("craft " + persistentId + " has body index " + bodyIndex);
            }
            // Both ends must be finite with from <= until, and equal ends are allowed. NaN fails
            // because the comparison comes out false.
            if (!Vec3d.Finite(validFromUt) || !Vec3d.Finite(validUntilUt) ||
                !(validFromUt <= validUntilUt)) {
                Fail("craft " + persistentId + " has window " + validFromUt + ".." + validUntilUt);
            }
            return r;
        }

        private WorldModelRecord Last()
        {
            Live();
            if (last == null) {
                throw new InvalidOperationException("WorldModelBuilder: add a record before setting its fields");
            }
            return last;
        }

        private void Live()
        {
            if (!live) {
                throw new InvalidOperationException(
                    "WorldModelBuilder: already published or abandoned; call Begin for a new one");
            }
        }

        /// <summary>
        /// Stops at the first non-finite value, so a call records at most one message.
        /// </summary>
        private void Check(uint persistentId, string what, params double[] values)
        {
            for (int i = 0; i < values.Length; i++) {
                if (!Vec3d.Finite(values[i])) {
                    Fail("craft " + persistentId + " has non-finite " + what);
                    return;
                }
            }
        }

        private void Fail(string error)
        {
            // Later problems are ignored while an earlier one is held, so only the first error in
            // call order is ever reported.
            if (FirstError == null) {
                FirstError = error;
            }
        }

        private static bool NonNegative(double v) => Vec3d.Finite(v) && v >= 0;
    }
}
