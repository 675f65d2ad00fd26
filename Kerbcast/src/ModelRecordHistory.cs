namespace Kerbcast;

using System;
using Kerbcast.Api;

/// <summary>
/// The time-keyed kept records of one occupant, held in a ring buffer in ascending order of
/// their start time.
///
/// A search reads back through the records before the current one only, up to
/// PastInstant.ReadBackFloor of the current record's start.
/// </summary>
internal sealed class ModelRecordHistory {
    public const double RetainS    = 3600.0;
    public const double MinSpacingS = 1.0;
    public const double StaleMarginS = 2.0;
    public const double GapS         = 30.0;

    public const int MaxRecords = 4096;

    /// <summary>
    /// _kept and _from are parallel arrays with the same slot layout, so Grow and Drop must keep
    /// both in step. _from holds each record's ValidFromUt for the binary search.
    /// </summary>
    private Kept[] _kept = new Kept[16];
    private double[] _from = new double[16];
    private int _head;
    private int _count;
    /// <summary>
    /// NaN makes the idle test below false, so the first keep after a clear never clears again.
    /// </summary>
    private double _lastKeepUt = double.NaN;

    private uint   _pid;
    private long   _epoch;
    private long   _tenure;
    private string _siteKey;
    private string _scope;

    public int    Count       => _count;
    /// <summary>
    /// Reads NaN until two records are kept, the same minimum TryFind needs.
    /// </summary>
    public double EarliestUt  => _count > 1 ? _from[_head] : double.NaN;

    /// <summary>
    /// Logical index 0 is the oldest record. The modulo wraps past the array end.
    /// </summary>
    private int Slot(int i) => (_head + i) % _kept.Length;
    private ref Kept At(int i) => ref _kept[Slot(i)];

    public void Clear() {
        Array.Clear(_kept, 0, _kept.Length);
        _head = 0;
        _count = 0;
        _lastKeepUt = double.NaN;
    }

    public bool OwnedBy(uint pid, string siteKey, string scope) =>
        _count > 0 && pid == _pid
            && string.Equals(siteKey, _siteKey, StringComparison.Ordinal)
            && string.Equals(scope, _scope, StringComparison.Ordinal);

    public void Claim(uint pid, long epoch, long tenure, string siteKey, string scope) {
        // The same owner, epoch and tenure keep the history. Any change to them drops every
        // record.
        if (pid == _pid && epoch == _epoch && tenure == _tenure
                && string.Equals(siteKey, _siteKey, StringComparison.Ordinal)
                && string.Equals(scope, _scope, StringComparison.Ordinal)) {
            return;
        }
        Clear();
        _pid = pid;
        _epoch = epoch;
        _tenure = tenure;
        _siteKey = siteKey;
        _scope = scope;
    }

    public bool Add(in ModelRecord r, in KinematicsBody body, double floorM, double keptAtUt = double.NaN) {
        if (r.State != CraftFixState.Positioned) {
            return false;
        }
        var path = default(KeplerPath);
        // Surface records are placed from latitude, longitude and altitude, so they keep a default
        // path.
        if (r.Kinematics != KinematicsKind.Surface
                && !WorldModelSnapshot.BuildPath(in r, in body, out path)) {
            return false;
        }

        // A gap past the newest record's validity, or too long since the last keep, means the
        // history no longer continues; it is dropped.
        if (_count > 0) {
            bool stale = At(_count - 1).Record.ValidUntilUt + StaleMarginS < r.ValidFromUt;
            // When keptAtUt is left at NaN, this is false, so only staleness can clear.
            bool idle = keptAtUt - _lastKeepUt > GapS;
            if (stale || idle) {
                Clear();
            }
        }
        _lastKeepUt = keptAtUt;
        // Ascending order is the invariant every reader below searches on: records starting at or
        // after the new one are removed.
        while (_count > 0 && !(_from[Slot(_count - 1)] < r.ValidFromUt)) {
            At(--_count) = default;
        }
        // Two newest records closer than the minimum spacing collapse to the older one.
        if (_count >= 2 && _from[Slot(_count - 1)] - _from[Slot(_count - 2)] < MinSpacingS) {
            At(--_count) = default;
        }
        // The oldest record is dropped only once the next one already covers the retain window's
        // start. For example, with a new start of 5000, a second record starting at 1400 drops the
        // oldest.
        while (_count > 1 && _from[Slot(1)] <= r.ValidFromUt - RetainS) {
            Drop();
        }
        // This drops one record ahead of the add, so the count never passes MaxRecords. The array
        // therefore never grows past 4096.
        if (_count >= MaxRecords) {
            Drop();
        }
        if (_count == _kept.Length) {
            Grow();
        }
        int slot = Slot(_count++);
        _kept[slot] = new Kept { Record = r, Path = path, FloorM = floorM };
        _from[slot] = r.ValidFromUt;
        return true;
    }

    private void Drop() {
        _kept[_head] = default;
        _head = (_head + 1) % _kept.Length;
        _count--;
    }

    /// <summary>
    /// Copies in logical order, so afterwards slot i equals index i and the head is 0.
    /// </summary>
    private void Grow() {
        var wider = new Kept[_kept.Length * 2];
        var widerFrom = new double[wider.Length];
        for (int i = 0; i < _count; i++) {
            wider[i] = _kept[Slot(i)];
            widerFrom[i] = _from[Slot(i)];
        }
        _kept = wider;
        _from = widerFrom;
        _head = 0;
    }

    // The newest of the first n records whose start lies at or before ut; -1 if there is none.
    private int LastFrom(double ut, int n) {
        int lo = 0;
        int hi = n - 1;
        int found = -1;
        while (lo <= hi) {
            int mid = (lo + hi) >> 1;
            if (_from[Slot(mid)] <= ut) {
                found = mid;
                lo = mid + 1;
            } else {
                hi = mid - 1;
            }
        }
        return found;
    }

    /// <summary>
    /// The kept model that stands at <paramref name="ut"/>, or the oldest one read back to
    /// before its start (<paramref name="readBack"/>).
    /// </summary>
    /// <returns>False where fewer than two records are kept, where <paramref name="ut"/> is not
    /// before the read-back floor of the current record, or where the found record had expired
    /// by then.</returns>
    public bool TryFind(double ut, out ModelRecord record, out KeplerPath path,
            out double floorM, out bool readBack) {
        record = default;
        path = default;
        floorM = double.NaN;
        readBack = false;

        int n = _count;
        // The newest record is the current one and is never searched. A NaN ut fails this test.
        if (n < 2 || !(ut < PastInstant.ReadBackFloor(_from[Slot(n - 1)]))) {
            return false;
        }
        // Before the oldest retained record the index is held at its floor.
        int i = Math.Max(0, LastFrom(ut, n - 1));

        ref readonly Kept kept = ref At(i);
        // A record serves up to StaleMarginS past its validity, then counts as expired.
        if (ut > kept.Record.ValidUntilUt + StaleMarginS) {
            return false;
        }
        readBack = ut < kept.Record.ValidFromUt;
        record = kept.Record;
        path = kept.Path;
        floorM = kept.FloorM;
        return true;
    }

    /// <summary>
    /// Whether <paramref name="ut"/> lies at or after the read-back floor of the current record.
    /// </summary>
    public static bool ReadsCurrentBack(double ut, double currentFromUt) =>
        !(ut < PastInstant.ReadBackFloor(currentFromUt));

    /// <summary>Where a model that stands in a determined instant puts the craft there.</summary>
    /// <returns>False where the body is unknown, the path cannot be evaluated or the position is not finite.</returns>
    public static bool TryPlace(in ModelRecord r, in KeplerPath path, double floorM, bool readBack,
            in KinematicsBody body, double ut, out DVec3 position) {
        position = default;
        if (!body.Known) {
            return false;
        }
        if (r.Kinematics == KinematicsKind.Surface) {
            position = body.SurfaceAt(r.Latitude, r.Longitude, r.Altitude, ut, out _);
        } else {
            if (!path.TryAt(ut, out position, out _)) {
                return false;
            }
            // The floor applies only to orbit paths read back before their record's start.
            if (readBack) {
                position = Kinematics.NoLowerThan(position, floorM);
            }
        }
        // A non-finite coordinate in any axis rejects the whole position.
        return Kinematics.Finite(position.X) && Kinematics.Finite(position.Y)
            && Kinematics.Finite(position.Z);
    }

    /// <summary>
    /// The largest speed of the non-surface records that carry part of the window
    /// [<paramref name="fromUt"/>, <paramref name="toUt"/>), taken per run of records on one
    /// body and converted by <c>toFrame</c>.
    /// </summary>
    /// <returns>NaN when no record carries the window.</returns>
    public double SpeedOver(double fromUt, double toUt, Func<double, int, double> toFrame) {
        double w = double.NaN;
        // The newest record is left out. Each record's span ends at the next record's start. With
        // no records, the loop never runs and NaN is returned.
        int last = _count - 1;
        int i = Math.Max(0, LastFrom(fromUt, last));
        int batchBody = -1;
        double batchV = double.NaN;
        for (; i < last; i++) {
            ref readonly Kept r = ref At(i);
            // Index 0 is exempt so the oldest record still counts for a window that starts before
            // it.
            if (!(r.Record.ValidFromUt < toUt) && i > 0) {
                break;
            }
            // The oldest record is measured from the window's own start.
            double at = i == 0 ? Math.Min(fromUt, r.Record.ValidFromUt) : r.Record.ValidFromUt;
            double nextFrom = _from[Slot(i + 1)];
            double s = Math.Max(at, fromUt);
            double e = Math.Min(nextFrom, toUt);
            // Empty spans and surface records add no speed.
            if (!(s < e) || r.Record.Kinematics == KinematicsKind.Surface) {
                continue;
            }
            // toFrame is called once per run of consecutive records on one body, with that run's
            // largest speed.
            if (r.Record.BodyIndex != batchBody) {
                if (batchBody >= 0) {
                    w = Max(w, toFrame(batchV, batchBody));
                }
                batchBody = r.Record.BodyIndex;
                batchV = double.NaN;
            }
            batchV = Max(batchV, r.Path.SpeedOver(s, e));
        }
        if (batchBody >= 0) {
            w = Max(w, toFrame(batchV, batchBody));
        }
        return w;
    }

    /// <summary>
    /// NaN never wins: Max(NaN, 3) is 3 and Max(5, NaN) is 5.
    /// </summary>
    private static double Max(double v, double s)
        => !double.IsNaN(s) && !(v >= s) ? s : v;

    private struct Kept {
        public ModelRecord Record;
        public KeplerPath  Path;
        public double      FloorM;
    }
}
