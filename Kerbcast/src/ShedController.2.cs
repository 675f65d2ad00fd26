using System;

namespace Kerbcast
{
    /// <summary>
    /// Hysteresis state machine that decides how deep a camera cell should shed because its frame rate has
    /// degraded. Every rule here is built to avoid oscillation:
    /// <list type="bullet">
    /// <item><description>Escalate one level at a time only after the signal has been below the current level's
    /// shed threshold for <c>shedDwellSeconds</c> since the last change.</description></item>
    /// <item><description>Restore only after the signal is back above the previous level's restore threshold for the
    /// effective restore dwell since the last change.</description></item>
    /// <item><description>Back off: if a level is restored and then re-shed within a short grace window, the effective
    /// restore dwell is multiplied (capped) so a flaky signal stops thrashing; a re-shed after a sustained good run
    /// resets the dwell to the base.</description></item>
    /// </list>
    /// Pure logic, no Unity types. The per-level threshold ladders are injectable.
    /// </summary>
    public sealed class ShedController
    {
        // Per-level ladder, used when the caller passes no explicit thresholds.
        static readonly float[] DefaultShedBelow = new float[] { 15f, 12f, 9f, 6f, 3f };
        /// <summary>
        /// Each restore threshold sits 5 above the matching shed threshold. A cell shed to level 1
        /// below 15 fps comes back only above 20, and that gap is the hysteresis band.
        /// </summary>
        static readonly float[] DefaultRestoreAbove = new float[] { 20f, 17f, 14f, 11f, 8f };

        readonly float[] _shedBelow;
        readonly float[] _restoreAbove;
        readonly double _minEscalateShare;

        public const double DefaultShedDwellSeconds = 3.0;
        public const double DefaultRestoreDwellSeconds = 15.0;
        public const double DefaultBackoffFactor = 2.0;
        public const double DefaultMaxRestoreDwellSeconds = 300.0;

        readonly int _maxLevel;
        readonly double _shedDwellSeconds;
        readonly double _baseRestoreDwellSeconds;
        readonly double _backoffFactor;
        readonly double _maxRestoreDwellSeconds;
        readonly double _regretGraceSeconds;
        readonly double _successWindowSeconds;

        int _level;
        double _effectiveRestoreDwell;
        /// <summary>
        /// Negative infinity makes the first shed pass its dwell at once, since now minus it is
        /// infinite.
        /// </summary>
        double _lastChangeTime = double.NegativeInfinity;
        /// <summary>
        /// The first shed also never counts as regret. Its infinite gap falls in the success branch
        /// and keeps the base dwell.
        /// </summary>
        double _lastRestoreTime = double.NegativeInfinity;

        public ShedController(
            int maxLevel,
            double shedDwellSeconds = DefaultShedDwellSeconds,
            double restoreDwellSeconds = DefaultRestoreDwellSeconds,
            double backoffFactor = DefaultBackoffFactor,
            double maxRestoreDwellSeconds = DefaultMaxRestoreDwellSeconds,
            float[] shedBelow = null,
            float[] restoreAbove = null,
            double minEscalateShare = 0)
        {
            _shedBelow = shedBelow ?? DefaultShedBelow;
            _restoreAbove = restoreAbove ?? DefaultRestoreAbove;
            if (_restoreAbove.Length != _shedBelow.Length)
                throw new ArgumentException("shedBelow and restoreAbove must be the same length");
            _minEscalateShare = minEscalateShare;
            if (maxLevel < 0) maxLevel = 0;
            // Clamped to the ladder length so _shedBelow[_level] and _restoreAbove[_level - 1]
            // stay in range.
            if (maxLevel > _shedBelow.Length) maxLevel = _shedBelow.Length;
            _maxLevel = maxLevel;
            _shedDwellSeconds = Math.Max(0, shedDwellSeconds);
            _baseRestoreDwellSeconds = Math.Max(0, restoreDwellSeconds);
            _backoffFactor = Math.Max(1.0, backoffFactor);
            // With a factor of at least 1 and a cap of at least the base, the effective dwell
            // always stays between base and cap.
            _maxRestoreDwellSeconds = Math.Max(_baseRestoreDwellSeconds, maxRestoreDwellSeconds);
            _effectiveRestoreDwell = _baseRestoreDwellSeconds;
            // A restore followed by a shed inside this window counts as regret.
            _regretGraceSeconds = _shedDwellSeconds + 2.0;
            // A restore that then survives this long resets the backed-off dwell to the base.
            _successWindowSeconds = Math.Max(30.0, _baseRestoreDwellSeconds * 2.0);
        }

        /// <summary>Current shed depth: 0 = off, N = shed through the first N entries.</summary>
        public int Level { get { return _level; } }

        /// <summary>Feed one fpsAvg sample and get the resulting shed level.</summary>
        /// <param name="fpsAvg">Average frame rate of the cell.</param>
        /// <param name="now">A monotonic clock in seconds.</param>
        /// <param name="kerbcastShare">This cell's share of the feed, compared with <c>minEscalateShare</c>. It gates
        /// escalation only; restore ignores it.</param>
        public int Evaluate(float fpsAvg, double now, double kerbcastShare = 1.0)
        {
            double since = now - _lastChangeTime;
            // Escalate: needs to be below the current level's shed threshold, and this cell's share at or above the floor.
            if (_level < _maxLevel && fpsAvg < _shedBelow[_level] && kerbcastShare >= _minEscalateShare)
            {
                // The dwell counts from the last change in either direction, so a shed right after
                // a restore also waits it out.
                if (since >= _shedDwellSeconds)
                {
                    double sinceRestore = now - _lastRestoreTime;
                    // With the defaults the grace is 5 s and the success window 30 s. A re-shed
                    // within 5 s of a restore doubles the dwell 15, 30, 60, 120, 240, then caps at
                    // 300. A gap between 5 and 30 s leaves it unchanged.
                    if (sinceRestore <= _regretGraceSeconds)
                        _effectiveRestoreDwell = Math.Min(_effectiveRestoreDwell * _backoffFactor, _maxRestoreDwellSeconds);
                    else if (sinceRestore >= _successWindowSeconds)
                        _effectiveRestoreDwell = _baseRestoreDwellSeconds;
                    _level += 1;
                    _lastChangeTime = now;
                }
                // Returning here keeps a sample that qualifies for shedding from also restoring in
                // the same call.
                return _level;
            }
            // Restore: needs to be back above the restore threshold of the level that was last shed.
            if (_level > 0 && fpsAvg > _restoreAbove[_level - 1])
            {
                if (since >= _effectiveRestoreDwell)
                {
                    _level -= 1;
                    _lastChangeTime = now;
                    _lastRestoreTime = now;
                }
                return _level;
            }
            return _level;
        }
    }
}
