using System;

namespace Kerbcast
{
    // The quality staircase. Level is a depth INTO an ordered ladder: it rises one step when
    // FPS is below ShedBelow[level] and the shed dwell has passed since the last change (and
    // the share of load is at least minEscalateShare), and falls one step when FPS is above
    // RestoreAbove[level-1] and the effective restore dwell has passed.
    //
    // Damping: a shed within the regret grace after a step-down of the level doubles the
    // restore dwell (by backoffFactor, capped); a shed after the success window resets it.
    // Pure C#, UnityEngine-free so it is unit-tested.
    public sealed class ShedController
    {
        public const double DefaultShedDwellSeconds = 3.0;
        public const double DefaultRestoreDwellSeconds = 15.0;
        public const double DefaultBackoffFactor = 2.0;
        public const double DefaultMaxRestoreDwellSeconds = 300.0;

        /// <summary>
        /// The restore threshold sits 5 fps above the shed threshold for the same step. From level
        /// 1 (entered below 15) the controller returns only above 20, and between 15 and 20 it
        /// holds.
        /// </summary>
        private static readonly float[] DefaultShedBelow = { 15f, 12f, 9f, 6f, 3f };
        private static readonly float[] DefaultRestoreAbove = { 20f, 17f, 14f, 11f, 8f };

        private readonly int _maxLevel;
        private readonly double _shedDwellSeconds;
        private readonly double _baseRestoreDwellSeconds;
        private readonly double _backoffFactor;
        private readonly double _maxRestoreDwellSeconds;

        // Damping constants (see class comment). _regretGraceSeconds =
        // ShedDwell + 2s: returning to overload soon after a step-up is regret. Cheap
        // relative to SuccessWindow (30s floor): a genuine 30s+ recovery still resets.
        private readonly float[] _shedBelow;
        private readonly float[] _restoreAbove;
        private readonly double _minEscalateShare;
        private readonly double _regretGraceSeconds;
        private readonly double _successWindowSeconds;

        private int _level;
        private double _effectiveRestoreDwell;
        private double _lastChangeTime = double.NegativeInfinity;   // last step, either direction
        private double _lastRestoreTime = double.NegativeInfinity;  // last STEP-UP (regret reference)

        // Defaults: fast shed, slow restore with regret backoff.
        public ShedController(int maxLevel, double shedDwellSeconds = DefaultShedDwellSeconds, double restoreDwellSeconds = DefaultRestoreDwellSeconds,
            double backoffFactor = DefaultBackoffFactor, double maxRestoreDwellSeconds = DefaultMaxRestoreDwellSeconds,
            float[] shedBelow = null, float[] restoreAbove = null, double minEscalateShare = 0.0)
        {
            _shedBelow = shedBelow ?? DefaultShedBelow;
            _restoreAbove = restoreAbove ?? DefaultRestoreAbove;
            if (_restoreAbove.Length != _shedBelow.Length)
                throw new ArgumentException("shedBelow and restoreAbove must be the same length");
            _minEscalateShare = minEscalateShare;
            if (maxLevel < 0) maxLevel = 0;
            // Clamped to 0..ladder length, so _shedBelow[_level] stays in range while _level <
            // _maxLevel.
            if (maxLevel > _shedBelow.Length) maxLevel = _shedBelow.Length;
            _maxLevel = maxLevel;
            _shedDwellSeconds = Math.Max(0.0, shedDwellSeconds);
            _baseRestoreDwellSeconds = Math.Max(0.0, restoreDwellSeconds);
            // A factor of at least 1 means a regret never shortens the restore dwell.
            _backoffFactor = Math.Max(1.0, backoffFactor);
            // Kept at least the base, so the cap never drops below the starting dwell.
            _maxRestoreDwellSeconds = Math.Max(_baseRestoreDwellSeconds, maxRestoreDwellSeconds);
            _effectiveRestoreDwell = _baseRestoreDwellSeconds;
            // With the defaults this is 3 + 2 = 5 s.
            _regretGraceSeconds = _shedDwellSeconds + 2.0;
            // Base 15 s gives 30 s; base 20 s gives 40 s.
            _successWindowSeconds = Math.Max(30.0, _baseRestoreDwellSeconds * 2.0);
        }

        public int Level { get { return _level; } }

        // At most one step per call. Returns the new level.
        public int Evaluate(float fpsAvg, double now, double kerbcastShare = 1.0)
        {
            // Both times start at -infinity, so the first step is never held back by a dwell.
            double dwell = now - _lastChangeTime;
            // Shedding takes priority. While shed conditions hold but the dwell has not passed,
            // restore is not considered. A share below minimum skips shedding and falls through to
            // the restore check.
            if (_level < _maxLevel && fpsAvg < _shedBelow[_level] && kerbcastShare >= _minEscalateShare)
            {
                if (dwell >= _shedDwellSeconds)
                {
                    // Before any step-up this is infinite, so the first shed resets the dwell to
                    // base.
                    double sinceStepUp = now - _lastRestoreTime;
                    // With a step-up at t=100 and a shed at t=104, the dwell goes from 15 to 30 s.
                    // Repeats give 60, 120, 240, then the 300 s cap. Sheds between grace and
                    // success window leave it as it is.
                    if (sinceStepUp <= _regretGraceSeconds)
                        _effectiveRestoreDwell = Math.Min(_effectiveRestoreDwell * _backoffFactor, _maxRestoreDwellSeconds);
                    else if (sinceStepUp >= _successWindowSeconds)
                        _effectiveRestoreDwell = _baseRestoreDwellSeconds;
                    _level++;
                    _lastChangeTime = now;
                }
                return _level;
            }
            // Strictly above: fps equal to the threshold holds.
            if (_level > 0 && fpsAvg > _restoreAbove[_level - 1])
            {
                if (dwell >= _effectiveRestoreDwell)
                {
                    _level--;
                    _lastChangeTime = now;
                    _lastRestoreTime = now;
                }
                return _level;
            }
            return _level;   // between thresholds: hold, without resetting the dwell timer
        }
    }
}
