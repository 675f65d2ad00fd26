using System;
using UnityEngine;
using Kerbcast.Api;

namespace Kerbcast {

/// <summary>
/// One camera's window onto its scope of the flight's world model, as an
/// <see cref="IFixSource"/>: this camera's subject and candidates, looked up in the capture
/// the store hands it. The subject is the shared selection's. When it is followed, the
/// subject is the active vessel (pid 0). Otherwise it is the chosen pid. Any failure here
/// reports unknown or refused rather than propagating: this object runs inside the UI's
/// and the frame's stacks.
/// </summary>
internal sealed class ProviderFixSource : IFixSource {
    const string Tag = "[Kerbcast][WORLD]";
    const string SourcesMemoKey = "provider.sources";

    /// <summary>The refusal code reported when a read throws.</summary>
    const string ErrorCode = "error";
    readonly WorldModelStore store;
    readonly SiteBindings sites;
    readonly Func<CommandCameraSite> site;
    readonly string siteKey;
    readonly SubjectSelection selection;
    /// <summary>The flight this camera belongs to, used for site binding and logging.</summary>
    readonly uint flightId;
    /// <summary>The site key and scope name resolved on the last scope lookup.</summary>
    string scopeSiteKey;
    string scopeName;
    /// <summary>What the scope memo is valid for: one frame and one snapshot generation.</summary>
    long scopeFrame = long.MinValue, scopeGeneration = -1;
    /// <summary>The memoised scope index; -1 undecided.</summary>
    int scope = -1;

    public ProviderFixSource(
        WorldModelStore store, SiteBindings sites, Func<CommandCameraSite> site,
        SubjectSelection selection, uint flightId) {
        this.store = store; this.sites = sites; this.site = site; this.selection = selection;
        this.flightId = flightId;
    }

    /// <summary>
    /// A form bound to a fixed site key, for callers that hold no camera site of their own
    /// (the console list). It has no selection, so its subject is always unknown.
    /// </summary>
    ProviderFixSource(WorldModelStore store, string siteKey) {
        this.store = store; this.siteKey = siteKey;
    }

    /// <summary>
    /// Per-key instances over one store, memoised on the store, so each key's scope memo
    /// stays warm instead of being rebuilt on every call.
    /// </summary>
    public static ProviderFixSource ForKey(WorldModelStore store, string siteKey) {
        // The memo lives on the store, so a new store starts with an empty map and every key gets
        // a fresh instance there.
        if (!(store.Memos.TryGetValue(SourcesMemoKey, out var memoised)
            && memoised is System.Collections.Generic.Dictionary<string, ProviderFixSource> sources)) {
            sources = new System.Collections.Generic.Dictionary<string, ProviderFixSource>(StringComparer.Ordinal);
            store.Memos[SourcesMemoKey] = sources;
        }
        // A null key shares the empty-string slot, but the instance keeps the null so its site key
        // stays null.
        string key = siteKey ?? "";
        if (!sources.TryGetValue(key, out var source)) {
            source = new ProviderFixSource(store, siteKey);
            sources[key] = source;
        }
        return source;
    }

    public bool KnowsWhatIsDrawn => false;

    public double SubjectPathFromUt => double.NegativeInfinity;

    public bool ListsUnplacedByCareerRules => false;

    public bool IdentityIsKsp => false;

    /// <summary>The pid the last subject read resolved, 0 when none.</summary>
    public uint SubjectPersistentId => subjectPid;

    /// <summary>The name of the last resolved subject, empty when none.</summary>
    public string SubjectName => subjectName;

    /// <summary>
    /// The earliest instant the kept history holds, while that history belongs to the
    /// current subject; unknown otherwise.
    /// </summary>
    public double SubjectKeptFromUt {
        get {
            try {
                return KeptIsSubject(Capture(double.NaN)) ? kept.EarliestUt : double.NaN;
            } catch (Exception ex) {
                Threw(ex);
                return double.NaN;
            }
        }
    }

    /// <summary>
    /// The kept history's speed bound over the interval, while that history belongs to the
    /// current subject; unknown otherwise.
    /// </summary>
    public double SubjectKeptSpeedBound(double fromUt, double toUt, Func<double, int, double> toFrame) {
        try {
            return KeptIsSubject(Capture(double.NaN)) ? kept.SpeedOver(fromUt, toUt, toFrame) : double.NaN;
        } catch (Exception ex) {
            Threw(ex);
            return double.NaN;
        }
    }

    /// <summary>
    /// The craft this camera names at the instant. The result is memoised per frame,
    /// snapshot generation, wanted pid and instant. The resolved pid and name are
    /// recorded, and the pid is handed back to the selection.
    /// </summary>
    public CraftFix Subject(double ut) {
        if (selection == null)
            return CraftFix.Unknown(0u);

        // Followed, the subject is the active vessel, named by pid 0.
        uint wanted = selection.FollowActive ? 0u : selection.ChosenPersistentId;
        CraftFix fix;
        try {
            var view = Capture(ut);
            var snap = view.Snapshot;
            long gen = snap != null ? snap.Generation : 0L;
            // Exact equality on the instant: a different ut in the same frame resolves again
            // rather than reusing the memo.
            if (subjectFrame == Time.frameCount && subjectGeneration == gen
                && wanted == subjectWanted && ut == subjectUt) {
                fix = subjectFix;
            } else {
                // pid 0 is the active vessel, which no model record carries.
                fix = wanted == 0u
                    ? CraftFix.Unknown(0u)
                    : Placed(view, ModelLookup.Find(in view, ScopeIndex(view), wanted, ut, BodyKnownFn), ut, place: true);
                // The kept history is rebuilt at most once per snapshot generation, not per frame
                // or instant.
                if (gen != keptGeneration)
                    Keep(view, wanted, gen);
                subjectFrame = Time.frameCount;
                subjectGeneration = gen;
                subjectWanted = wanted;
                subjectUt = ut;
                subjectFix = fix;
            }
        } catch (Exception ex) {
            // Only the first throw is logged; every throwing read still refuses with the error
            // code.
            Threw(ex);
            fix = CraftFix.Refused(wanted, ErrorCode, null);
        }

        // Only a resolved pid is reported; anything else reports none.
        subjectPid = fix.State == CraftFixState.Unknown ? 0u : fix.PersistentId;
        subjectName = subjectPid == 0u ? "" : fix.Name ?? "";
        // Written even on failure, so the selection never holds a pid from an earlier frame's
        // resolution.
        selection.ResolvedPersistentId = subjectPid;
        return fix;
    }

    /// <summary>
    /// Rebuilds the kept history from the subject's current record for a new snapshot
    /// generation. The history is cleared when there is no placeable record or body.
    /// </summary>
    void Keep(WorldModelView view, uint wanted, long generation) {
        try {
            int index = ScopeIndex(view);
            // NaN asks for the record as it stands now rather than at an instant.
            var held = ModelLookup.Find(in view, index, wanted, double.NaN, BodyKnownFn);
            if (held.State != CraftFixState.Positioned) { kept.Clear(); }
            else {
                var r = held.Record;
                // Claim ties the history to pid, epoch, tenure, site and scope, which
                // KeptIsSubject later checks.
                kept.Claim(r.PersistentId, view.Snapshot.Epoch, view.Tenure, scopeSiteKey, scopeName);
                var now = KinematicsWorld.Now();
                var body = now.Body(r.BodyIndex);
                // A missing body or a rejected sample clears the history, so a partial history
                // never outlives its record.
                if (body == null || !kept.Add(r, now.Of(body), FloorOf(view, r, body), Planetarium.GetUniversalTime())) kept.Clear();
            }
            // Set even when the history was cleared, so the same generation is not retried every
            // frame.
            keptGeneration = generation;
        } catch (Exception ex) {
            // Cleared before logging so a throwing log cannot leave stale history behind.
            kept.Clear();
            Threw(ex);
        }
    }

    /// <summary>
    /// Whether the kept history belongs to the current subject, site and scope.
    /// </summary>
    bool KeptIsSubject(WorldModelView view) {
        if (view.Snapshot == null)
            return false;
        // Called for its side effect of refreshing scopeSiteKey and scopeName for this frame.
        ScopeIndex(view);
        return kept.OwnedBy(subjectPid, scopeSiteKey, scopeName);
    }

    bool TryKept(WorldModelView view, double ut, CraftFix refused, out CraftFix fix) {
        // Starts from the refused fix so the caller's name, kind and pid carry over into a
        // positioned result.
        fix = refused;
        if (!KeptIsSubject(view) || !kept.TryFind(ut, out var r, out var path, out double payloadFromUt, out bool derivedPath))
            return false;
        var now = KinematicsWorld.Now();
        var body = now.Body(r.BodyIndex);
        if (body == null || !ModelRecordHistory.TryPlace(r, path, payloadFromUt, derivedPath, now.Of(body), ut, out var bodyLocal)) return false;
        var position = now.ToWorld(body, bodyLocal);
        if (!Finite(position)) return false;
        fix.State = CraftFixState.Positioned;
        fix.RefusalCode = null;
        fix.RefusalText = null;
        fix.World = position;
        fix.Body = body;
        // A derived path is less certain over distance, so its uncertainty grows along the path
        // instead of at one sample.
        fix.UncertaintyM = derivedPath ? ModelRules.UncertaintyAlong(in r, ut) : ModelRules.UncertaintyAt(in r, ut);
        return true;
    }

    /// <summary>
    /// The subject for a scrubbed instant before the model's record begins. The kept
    /// history serves first. Otherwise the record's first sample is served when the
    /// history rules allow reading it back, lifted to the body's floor. Otherwise the
    /// plain fix stands.
    /// </summary>
    public CraftFix SubjectAlong(double ut) {
        // The pid comes from the fix Subject just resolved, not from the selection again.
        CraftFix fix = Subject(ut);
        // A positioned fix needs no edge handling, and with no resolved pid there is no record to
        // search.
        if (fix.Positioned || subjectPid == 0u)
            return fix;
        try {
            var view = Capture(ut);
            var scope = ScopeIndex(view);
            var held = ModelLookup.Find(in view, scope, subjectPid, double.NaN, BodyKnownFn);
            // Written as !(ut < start) so a NaN instant also returns the plain fix.
            if (held.State != CraftFixState.Positioned || !(ut < held.Record.ValidFromUt))
                return fix;
            if (TryKept(view, ut, fix, out var edge))
                return edge;
            if (!ModelRecordHistory.ReadsCurrentBack(ut, held.Record.ValidFromUt))
                return fix;
            // Placed at the record's own start, then served at the scrubbed instant below.
            var at = ModelLookup.Of(in view, held.Scope, held.Record, held.Record.ValidFromUt, BodyKnownFn);
            if (at.State != CraftFixState.Positioned)
                return fix;
            edge = Placed(view, at, ut, place: true);
            if (!edge.Positioned) return fix;
            edge.UncertaintyM = ModelRules.UncertaintyAlong(in held.Record, ut);
            // Outside stationary surface records, keep the served point no lower than the
            // record's floor above the body's centre.
            if (held.Record.Kinematics != KinematicsKind.Surface && edge.Body != null) {
                var position = new DVec3(edge.Body.position.x, edge.Body.position.y, edge.Body.position.z);
                // Only the body-relative offset is lifted; adding the body position back returns
                // it to world space.
                edge.World = position + Kinematics.NoLowerThan(edge.World - position, FloorOf(view, held.Record, edge.Body));
            }
            return edge;
        } catch (Exception ex) {
            Threw(ex);
            return fix;
        }
    }

    /// <summary>
    /// The floor radius for a record at its first sample. It is memoised per snapshot
    /// generation, pid and record start. It is unknown when the record's state cannot be
    /// read.
    /// </summary>
    double FloorOf(WorldModelView view, in ModelRecord r, CelestialBody body) {
        long gen = view.Snapshot != null ? view.Snapshot.Generation : 0L;
        // A cache hit needs generation, pid and start to all match; NaN floorFromUt never matches,
        // so the first call always computes.
        if (floorGeneration == gen && floorPid == r.PersistentId && floorFromUt == r.ValidFromUt)
            return floorM;
        floorGeneration = gen;
        floorPid = r.PersistentId;
        floorFromUt = r.ValidFromUt;
        // Reset before the read so a failed state read caches NaN for this key instead of an older
        // floor.
        floorM = double.NaN;
        var bodyNow = KinematicsWorld.Now().Of(body);
        if (!view.Snapshot.TryStateAt(in r, in bodyNow, r.ValidFromUt, out var localPosition, out var localVelocity))
            return floorM;
        // Terrain is sampled only on bodies with terrain, and only for a craft that is not resting.
        double terrain = double.NaN;
        if (body.pqsController != null && !Kinematics.Resting(in bodyNow, localPosition, localVelocity)) {
            bodyNow.LatLonOf(localPosition, r.ValidFromUt, out double latitude, out double longitude);
            // The ocean flag is inverted into the terrain call, so ocean bodies sample differently
            // from dry ones.
            terrain = body.Radius + body.TerrainAltitude(latitude, longitude, !body.ocean);
        }
        floorM = Kinematics.ReadBackFloorM(in bodyNow, localPosition, localVelocity, terrain);
        return floorM;
    }

    /// <summary>
    /// The subject's motion from the record Subject places by. A stationary surface record
    /// gives a surface motion. Any other record gives a path motion. The record's validity
    /// interval is reported alongside.
    /// </summary>
    public bool SubjectMotion(double ut, out BodyMotion motion, out double validFromUt, out double validUntilUt) {
        motion = default;
        validFromUt = double.NegativeInfinity;
        // Both bounds stay at negative infinity on any early return, which callers can treat as no
        // interval.
        validUntilUt = double.NegativeInfinity;
        if (subjectPid == 0u)
            return false;
        try {
            var view = Capture(ut);
            var held = ModelLookup.Find(in view, ScopeIndex(view), subjectPid, ut, BodyKnownFn);
            if (held.State != CraftFixState.Positioned)
                return false;
            var r = held.Record;
            validFromUt = r.ValidFromUt;
            var world = KinematicsWorld.Now();
            var body = world.Body(r.BodyIndex);
            if (body == null)
                return false;
            var bodyNow = world.Of(body);
            if (r.Kinematics == KinematicsKind.Surface) {
                if (!view.Snapshot.TryStateAt(in r, in bodyNow, ut, out var localAt, out var localVelocity)) return false;
                var position = world.ToWorld(body, localAt);
                if (!Finite(position)) return false;
                motion = BodyMotion.OnSurface(body, new Vector3d(position.X, position.Y, position.Z));
            } else {
                if (!view.Snapshot.TryPath(in r, in bodyNow, out var path))
                    return false;
                // Only checks the path covers ut; the sampled point is discarded.
                if (!path.TryAt(ut, out _, out _))
                    return false;
                motion = BodyMotion.OnPath(body, path, world.Zup);
            }
            // Set last so a failed path or surface read leaves it at negative infinity.
            validUntilUt = r.ValidUntilUt;
            return true;
        } catch (Exception ex) {
            Threw(ex);
            return false;
        }
    }

    /// <summary>The subject's radius as the model records it; unknown without a subject.</summary>
    public double SubjectRadiusM {
        get {
            if (subjectPid == 0u)
                return double.NaN;
            try {
                var view = Capture(double.NaN);
                return ModelLookup.Find(in view, ScopeIndex(view), subjectPid, double.NaN, BodyKnownFn).RadiusM;
            } catch (Exception ex) {
                Threw(ex);
                return double.NaN;
            }
        }
    }

    /// <summary>
    /// This world knows no drawable shape.
    /// </summary>
    public bool SubjectShape(out DVec3 centreOffset, out double radiusM) {
        centreOffset = default;
        radiusM = double.NaN;
        return false;
    }

    /// <summary>
    /// Whether this camera's scope knows the pid at all. No positions are filled.
    /// </summary>
    public bool Knows(uint persistentId) {
        try {
            var view = Capture(double.NaN);
            int scope = ScopeIndex(view);
            var held = ModelLookup.Find(in view, scope, persistentId, double.NaN, BodyKnownFn);
            return held.State != CraftFixState.Unknown;
        } catch (Exception ex) {
            Threw(ex);
            return false;
        }
    }

    public CraftFix Find(uint persistentId, double ut) {
        try {
            var view = Capture(ut);
            return Placed(view, ModelLookup.Find(in view, ScopeIndex(view), persistentId, ut, BodyKnownFn), ut, place: true);
        } catch (Exception ex) {
            Threw(ex);
            return CraftFix.Refused(persistentId, ErrorCode, null);
        }
    }

    /// <summary>
    /// This scope's records as candidates. A throw inside the walk drops the entries
    /// already added, so the caller's list is restored to where it began.
    /// </summary>
    public void List(double ut, uint exceptPersistentId, bool place, System.Collections.Generic.List<CraftFix> into) {
        // Remembered so a throw rolls back only this call's additions, keeping entries the caller
        // already had.
        int before = into.Count;
        try {
            var view = Capture(ut);
            int scope = ScopeIndex(view);
            // A negative scope means no scope is bound; the list gets nothing rather than every
            // record.
            if (scope < 0)
                return;
            var snap = view.Snapshot;
            int count = snap.CountIn(scope);
            for (int i = 0; i < count; i++) {
                var r = snap.RecordAt(scope, i);
                // The viewed craft is the subject's business, not the switcher's candidate.
                if (r.PersistentId == exceptPersistentId)
                    continue;
                into.Add(Placed(view, ModelLookup.Of(in view, scope, r, ut, BodyKnownFn), ut, place));
            }
        } catch (Exception ex) {
            Threw(ex);
            into.RemoveRange(before, into.Count - before);
        }
    }

    CraftFix Placed(WorldModelView view, ModelFix m, double ut, bool place) {
        var fix = CraftFix.Unknown(m.PersistentId);
        fix.State = m.State;
        fix.Name = m.Name;
        fix.Kind = m.Kind;
        // Always null: the model carries no discovery data per record.
        fix.Discovery = null; // not recorded per record
        fix.RadiusM = m.RadiusM;
        fix.RefusalCode = m.RefusalCode;
        fix.RefusalText = m.RefusalText;
        if (fix.State != CraftFixState.Positioned)
            return fix;

        // Uncertainty is filled even when place is false, so unplaced candidates still carry it.
        fix.UncertaintyM = ModelRules.UncertaintyAt(in m.Record, ut);
        if (!place)
            return fix;

        CelestialBody body;
        if (!TryPlace(view.Snapshot, in m.Record, ut, out var world, out body)) {
            fix.State = CraftFixState.Refused;
            // Any placement failure becomes a refusal with a fixed code, and its uncertainty is
            // cleared.
            fix.RefusalCode = "stale";
            fix.UncertaintyM = double.NaN;
            return fix;
        }

        fix.World = world;
        fix.Body = body;
        return fix;
    }

    /// <summary>
    /// Captures the store at this frame, at the given instant or, when it is unknown, at
    /// the current universal time.
    /// </summary>
    WorldModelView Capture(double ut)
        => store.Capture(Time.frameCount, double.IsNaN(ut) ? Planetarium.GetUniversalTime() : ut);

    /// <summary>
    /// Scope selection by site key. The result is memoised per frame, snapshot generation
    /// and key. A fresh lookup notes the site's kind with the store. When no scope is
    /// bound to the site, it logs that once per flight and key.
    /// </summary>
    int ScopeIndex(WorldModelView view) {
        long gen = view.Snapshot != null ? view.Snapshot.Generation : 0L;
        string key = SiteKey(out var kind);
        // Ordinal comparison; a null key matches only a previous null key.
        if (scopeFrame == Time.frameCount && scopeGeneration == gen && string.Equals(scopeSiteKey, key, StringComparison.Ordinal))
            return scope;
        scopeFrame = Time.frameCount;
        scopeGeneration = gen;
        scopeSiteKey = key;
        // Resolved before the memo returns so scopeName always matches scopeSiteKey.
        scopeName = view.Snapshot?.ScopeForSite(key);
        if (kind != null)
            store.NoteSite(key, kind.Value);
        scope = ModelLookup.ScopeFor(in view, key, out bool deterministic);
        // A nondeterministic lookup with a live snapshot and a named site means nothing is bound;
        // FirstUnbound keeps this log to one per flight and key.
        if (!deterministic && view.Snapshot != null && sites != null && key != null
            && sites.FirstUnbound(flightId, key))
            Debug.Log(string.Format("{0} cam={1} site '{2}' is not bound to any scope; every craft is unknown to it",
                Tag, flightId, key));
        return scope;
    }

    /// <summary>
    /// This viewer's own site key. A viewer with a site names its node, and the site's kind
    /// is reported too. A source without a site getter returns its fixed key and no kind.
    /// </summary>
    string SiteKey(out SiteKind? kind) {
        kind = null;
        if (site == null)
            return siteKey;
        var mine = site();
        // A site getter returning null yields a null key and no kind, which skips the unbound log.
        if (mine == null)
            return null;
        kind = mine.Kind;
        return mine.NodeName;
    }

    /// <summary>
    /// Places a record in world space at the instant through its body. It refuses when the
    /// body is unknown, the state cannot be read, or the result is not finite. Now and then
    /// it also compares the result against KSP's own answer.
    /// </summary>
    static bool TryPlace(WorldModelSnapshot snap, in ModelRecord r, double ut, out DVec3 world, out CelestialBody body) {
        world = default;
        var now = KinematicsWorld.Now();
        body = now.Body(r.BodyIndex);
        if (body == null)
            return false;
        var bodyNow = now.Of(body);
        if (!snap.TryStateAt(in r, in bodyNow, ut, out var localAt, out _))
            return false;
        world = now.ToWorld(body, localAt);
        if (!Finite(world))
            return false;

        // Real time, not game time, so the check rate holds under time warp and pause.
        float realNow = Time.realtimeSinceStartup;
        if (realNow >= nextCheckAt) {
            // The next slot is claimed before checking, so a throwing check still waits a full
            // interval.
            nextCheckAt = realNow + CheckIntervalS;
            CheckAgainstKsp(in r, body, ut, world);
        }
        return true;
    }

    /// <summary>
    /// Rebuilds KSP's own answer for the same instant and logs the difference. It never
    /// fails the read.
    /// </summary>
    static void CheckAgainstKsp(in ModelRecord r, CelestialBody body, double ut, DVec3 world) {
        try {
            Vector3d reference;
            string kind;
            double errM;
            if (r.Kinematics == KinematicsKind.Conic) {
                kind = "conic";
                var orbit = new Orbit(r.Inclination, r.Eccentricity, r.SemiMajorAxis,
                    r.Lan, r.ArgumentOfPeriapsis, r.MeanAnomalyAtEpoch, r.Epoch, body);
                reference = orbit.getPositionAtUT(ut);
            } else if (r.Kinematics == KinematicsKind.StateVector && r.HasAcceleration) {
                // Advance the sample under its constant acceleration, then rebuild the orbit there.
                kind = "stateVectorAccel";
                double span = ut - r.StateUt;
                var a = new DVec3(r.Acceleration.X, r.Acceleration.Y, r.Acceleration.Z);
                var v = new DVec3(r.Velocity.X, r.Velocity.Y, r.Velocity.Z);
                // Constant-acceleration step, p + v·t + ½a·t²; e.g. v=0, a=2, t=3 gives a 9 m
                // offset.
                var farP = new DVec3(r.Position.X, r.Position.Y, r.Position.Z) + v * span + a * (0.5 * span * span);
                var farV = v + a * span;
                var orb = new Orbit();
                orb.UpdateFromFixedVectors(new Vector3d(farP.X, farP.Y, farP.Z),
                    new Vector3d(farV.X, farV.Y, farV.Z), body, ut);
                reference = orb.getPositionAtUT(ut);
            } else if (r.Kinematics == KinematicsKind.StateVector) {
                kind = "stateVector";
                var orb = new Orbit();
                orb.UpdateFromFixedVectors(new Vector3d(r.Position.X, r.Position.Y, r.Position.Z),
                    new Vector3d(r.Velocity.X, r.Velocity.Y, r.Velocity.Z), body, r.StateUt);
                reference = orb.getPositionAtUT(ut);
            } else {
                // KSP evaluates a surface position at the current instant, so the
                // comparison only holds when ut is now.
                if (ut != Planetarium.GetUniversalTime())
                    return;
                kind = "surface";
                reference = body.GetWorldSurfacePosition(r.Latitude, r.Longitude, r.Altitude);
            }
            // The reference is in KSP's Vector3d; converted so the difference is taken in the same
            // world type.
            errM = (new DVec3(reference.x, reference.y, reference.z) - world).Magnitude;
            Debug.Log(string.Format("{0} event=kinematics-check pid={1} kind={2} body={3} ",
                Tag, r.PersistentId, kind, body.bodyName)
                + string.Format("inverseRotation={0:F3} errM={1:G4}",
                    Planetarium.InverseRotAngle, errM));
        } catch (Exception ex) {
            // Swallowed so the diagnostic never turns a good placement into a refusal.
            Debug.LogWarning("[Kerbcast][WORLD] event=kinematics-check threw: " + ex.Message);
        }
    }

    void Threw(Exception ex) {
        // One flag per instance, so each camera logs its first throw once for its lifetime.
        if (threwLogged)
            return;
        threwLogged = true;
        Debug.LogWarning(string.Format(
            "{0} cam={1} reading the world model threw; that read refuses (logged once): {2}",
            Tag, flightId, ex));
    }

    /// <summary>Whether this flight has a body at the index.</summary>
    static bool BodyKnown(int index)
        => KinematicsWorld.Now().Body(index) != null;

    static bool Finite(DVec3 v)
        => Kinematics.Finite(v.X) && Kinematics.Finite(v.Y) && Kinematics.Finite(v.Z);

    /// <summary>
    /// Held in a static field so each lookup reuses one delegate instead of allocating one per
    /// call.
    /// </summary>
    static readonly Func<int, bool> BodyKnownFn = BodyKnown;

    /// <summary>The floor cache's key and value: one floor per generation, pid and record start.</summary>
    long floorGeneration = -1L;
    uint floorPid;
    double floorFromUt = double.NaN, floorM = double.NaN;

    /// <summary>
    /// How often, in real seconds, one placement is compared against KSP's own answer.
    /// The period is shared by every camera.
    /// </summary>
    const float CheckIntervalS = 60f;
    /// <summary>
    /// Static: all cameras share one check schedule, so at most one check per interval overall.
    /// </summary>
    static float nextCheckAt;

    // Per-camera subject memo: one resolution per frame, generation, pid and instant.
    long subjectFrame = long.MinValue;
    long subjectGeneration = -1L;
    uint subjectWanted;
    double subjectUt = double.NaN;
    CraftFix subjectFix;
    // What subject resolution reports for the console's matching.
    uint subjectPid;
    string subjectName = "";
    // The kept history for the subject and the generation it was built for.
    readonly ModelRecordHistory kept = new ModelRecordHistory();
    long keptGeneration = -1L;
    // Whether a throw was already logged: reports once.
    bool threwLogged;
}
}
