using System;
using System.Collections.Generic;

namespace Kerbcast
{
    // Pure framing logic of the subject-framed command camera (Unity-free).
    //
    // 1) SubjectWait — the aim gate: show the placeholder until the
    //    subject's positioned aim gets its first real step, show it again
    //    on every subject change, and while it drops out after having been
    //    seen, hold the last subject aim.
    //
    // 2) SubjectFraming — whole-craft framing: the half-angle tangent (the
    //    scale-invariant image measure) eases for both the clamped view and
    //    the unclamped box, and the chase FOV follows the eased view
    //    tangent at the fixed screen fraction.
    public sealed class SubjectWait
    {
        bool _seen;

        // changed = the subject's id changed; positioned = its worldPosition
        // is resolved THIS frame.
        public SubjectAimMode Step(bool changed, bool positioned)
        {
            // Reset before the positioned test, so a new subject positioned on its first frame
            // goes straight to Subject, and an unpositioned one shows the placeholder instead of
            // holding the old subject's aim.
            if (changed) _seen = false;
            if (positioned)
            {
                _seen = true;
                return SubjectAimMode.Subject;   // first true use shows by itself
            }
            return _seen ? SubjectAimMode.Hold : SubjectAimMode.Placeholder;
        }
    }

    // The frame clock. Frames beyond snapAfter are not learned into the
    // smoothed frame time; hitches above HitchFactor times the smoothed
    // frame time CLIP to it.
    public sealed class FrameStep
    {
        public const double HitchFactor = 2.0;
        const double Follow = 0.1;

        readonly double _snapAfter;
        double _usual;

        public FrameStep(double snapAfter) { _snapAfter = snapAfter; }

        /// <summary>
        /// Clips against the smoothed time from before this frame, so a hitch cannot raise its own
        /// ceiling.
        /// </summary>
        public double Next(double dt) { var d = Clip(dt); Learn(dt); return d; }
        public double Clip(double dt)
        {
            // A non-positive or NaN dt, a dt above snapAfter, and any dt before the first learned
            // frame pass through unchanged.
            if (!(dt > 0) || dt > _snapAfter || _usual <= 0) return dt;
            // With a smoothed 0.02 s, a 0.04 s frame passes and a 0.05 s frame comes back as 0.02
            // s.
            return dt <= HitchFactor * _usual ? dt : _usual;
        }
        public void Learn(double dt)
        {
            if (!(dt > 0) || dt > _snapAfter) return;
            // The first valid frame seeds the average, and later ones move it by a tenth with each
            // sample capped at four times the average: 0.02 then 0.2 counts as 0.08 and gives
            // 0.026.
            if (_usual <= 0) _usual = dt;
            else _usual += Follow * (Math.Min(dt, 4 * _usual) - _usual);
        }
    }

    public sealed class SubjectFraming
    {
        // The eased framing tangent doubles as the started flag (NaN until
        // armed) — no parallel "hasX" fields that could drift apart.
        public bool Started => !double.IsNaN(_view);

        public void Reset()
        {
            _view = double.NaN;
            _box = double.NaN;
            _craft = double.NaN;
        }

        // Eased chase FOV for the craft's box at the fixed fraction (see
        // CommandCameraMath.FramingTanAt). BOTH tangents ease: the view
        // tangent clamped to the FOV range, and the unclamped box tangent.
        // The craft tangent is taken as given each step.
        public double Step(double rawTan, double craftTan, double fovNow,
            double fraction, double fovMin, double fovMax, double dt,
            double tau, double snapAfter)
        {
            // Seeding from the current FOV makes the first step ease from where the camera already
            // is; a NaN raw tangent seeds the box from the view as well.
            if (!Started)
            {
                _view = CommandCameraMath.FramingTanAt(fovNow, fraction);
                _box = double.IsNaN(rawTan) ? _view : rawTan;
            }
            _craft = craftTan;
            var floorTan = CommandCameraMath.FramingTanAt(fovMin, fraction);
            var capTan = CommandCameraMath.FramingTanAt(fovMax, fraction);
            // Only the view target is clamped to the tangents at fovMin and fovMax; the box eases
            // toward the raw tangent.
            var tan = rawTan < floorTan ? floorTan : (rawTan > capTan ? capTan : rawTan);
            _view = CommandCameraMath.EaseFraming(_view, tan, dt, tau, snapAfter);
            _box = CommandCameraMath.EaseFraming(_box, rawTan, dt, tau, snapAfter);
            return CommandCameraMath.FovForTan(_view, fraction, fovMin, fovMax);
        }

        // The craft box's bracket half-size on screen now:
        // max(craft tangent, eased box tangent), at the rendered FOV and
        // row count. NaN until armed.
        public double BracketHalfPx(double fovDeg, int rows)
        {
            if (!Started) return double.NaN;
            // A NaN craft tangent fails the comparison, so the eased box is used.
            return CommandCameraMath.BracketHalfPxForTan(
                _craft > _box ? _craft : _box, fovDeg, rows);
        }

        double _view = double.NaN;
        double _box = double.NaN;
        double _craft = double.NaN;
    }

    // The AIM HANDOVER: a bounded, decaying offset from the last pointing
    // to a new pointing, so a step is eased out rather than pasted in.
    // Pure math; the caller owns per-frame adoption.
    //
    // Adoption: Handover adds the frame delta (before - after) to the
    // offset while the accumulated offset's angle at the given range stays
    // within widestRad; beyond that bound the offset resets.
    //
    // Easing: the offset decays exp(-dt/tau); frames above snapAfter (or a
    // non-positive tau) zero it, and so does an offset at or under floorM.
    public sealed class AimHandover
    {
        // The handover's decay window.
        public const double TauS = 0.25;

        // A handover whose offset angle exceeds this fraction of the
        // field stops being eased (see WidestRad).
        public const double MaxFieldFraction = 0.5;

        // The slack below which a placed step and the UT step count as the
        // same step.
        public const double StepSlackS = 0.01;

        DVec3 _offset;

        // The widest eased handover: the smaller of the field fraction and
        // the slew accumulated over TauS.
        public static double WidestRad(double fieldRad, double slewRadPerS)
            => Math.Min(MaxFieldFraction * fieldRad, slewRadPerS * TauS);

        // True when the placed step differs from the UT step by more than
        // the slack or half the UT step.
        public static bool InstantStepped(double placedStepS, double utStepS)
            => Math.Abs(placedStepS - utStepS)
               > Math.Max(StepSlackS, 0.5 * Math.Abs(utStepS));

        public DVec3 Offset => _offset;
        public bool Easing => _offset.Magnitude > 0;
        public void Reset() => _offset = new DVec3(0, 0, 0);

        // Returns true when the delta was adopted into the offset — false
        // when it is not finite (offset unchanged) or beyond the bound,
        // where the offset resets instead.
        public bool Handover(DVec3 before, DVec3 after, double rangeM, double widestRad)
        {
            // At adoption, after plus the offset equals before, so the step starts from the old
            // pointing.
            var delta = before - after;
            if (!CommandCameraMath.Finite(delta)) return false;
            var sum = _offset + delta;
            // The test is on the accumulated offset, e.g. 10 m at 1,000 m is about 0.01 rad. A
            // non-positive range or bound always resets.
            if (rangeM > 0 && widestRad > 0
                && Math.Atan2(sum.Magnitude, rangeM) <= widestRad)
            {
                _offset = sum;
                return true;
            }
            // Past the bound the offset is dropped rather than clamped, so the whole step lands at
            // once.
            _offset = new DVec3(0, 0, 0);
            return false;
        }

        public DVec3 Step(double dt, double tau, double snapAfter, double floorM)
        {
            // A non-positive or NaN dt leaves the offset as it is.
            if (!(dt > 0)) return _offset;
            // A non-positive tau gives exp(-inf) = 0. With dt 0.02 s and tau 0.25 s the factor is
            // e^-0.08, about 92%.
            _offset = dt > snapAfter ? new DVec3(0, 0, 0)
                : _offset * Math.Exp(tau > 0 ? -dt / tau : double.NegativeInfinity);
            // Written as a negated comparison so a NaN offset is also zeroed.
            if (!(_offset.Magnitude > floorM)) _offset = new DVec3(0, 0, 0);
            return _offset;
        }
    }

    // A craft's AIMED GEOMETRY in craft-model-origin coordinates.
    // Points carry a per-point HALF-WIDTH PAD: Enclose minimizes the
    // PADDED reach (a box corner already carries its own half diagonal).
    // Consumer contract: ReachFrom is the padded reach of any centre;
    // Enclose returns the refined centre only when it reaches less than
    // the model origin, so the consumer's reach query stays the safety net.
    public sealed class CraftExtent
    {
        const int EncloseSteps = 256;

        readonly List<DVec3> _points = new List<DVec3>();
        readonly List<double> _pads = new List<double>();

        public int Count => _points.Count;
        public void Clear() { _points.Clear(); _pads.Clear(); }
        /// <summary>
        /// Add is the only way in, which keeps _points and _pads the same length.
        /// </summary>
        public void Add(DVec3 offset, double pad) { _points.Add(offset); _pads.Add(pad); }
        public void AddBox(DVec3 centre, DVec3 extents)
        {
            // Absolute values make the extents sign-free. Bits 0, 1 and 2 of i choose the x, y and
            // z sign of each of the 8 corners, all with pad 0.
            var xs = Math.Abs(extents.X);
            var ys = Math.Abs(extents.Y);
            var zs = Math.Abs(extents.Z);
            for (var i = 0; i < 8; i++)
                Add(centre + new DVec3((i & 1) == 0 ? -xs : xs,
                    (i & 2) == 0 ? -ys : ys, (i & 4) == 0 ? -zs : zs), 0);
        }
        public void AddFrom(CraftExtent other)
        {
            for (var i = 0; i < other._points.Count; i++) Add(other._points[i], other._pads[i]);
        }
        public DVec3 Point(int i) => _points[i];
        public double Pad(int i) => _pads[i];
        public double ReachFrom(DVec3 from)
        {
            // An empty extent reaches 0.
            var max = 0.0;
            for (var i = 0; i < _points.Count; i++)
                max = Math.Max(max, (_points[i] - from).Magnitude + _pads[i]);
            return max;
        }

        // Tight enclosing centre: starts at the centroid and steps toward
        // the PADDED farthest point with the classic 1/(i+1) weight. The
        // result is kept only when its padded reach is below the model
        // origin's; otherwise the origin stays the centre. Deterministic
        // (ties resolve to the first point, enumeration is index order) and
        // allocation-free. half is the padded reach from the returned
        // centre, at least minHalf.
        public void Enclose(double minHalf, out DVec3 centre, out double half)
        {
            centre = new DVec3(0, 0, 0);
            // The origin's padded reach is the bar the refined centre must beat.
            var seedHalf = ReachFrom(centre);
            if (_points.Count > 0)
            {
                var c = new DVec3(0, 0, 0);
                for (var i = 0; i < _points.Count; i++) c += _points[i];
                c *= 1.0 / _points.Count;
                for (var step = 1; step <= EncloseSteps; step++)
                {
                    var far = 0;
                    var farDist = -1.0;
                    for (var i = 0; i < _points.Count; i++)
                    {
                        var d = (_points[i] - c).Magnitude + _pads[i];
                        if (d > farDist) { farDist = d; far = i; }
                    }
                    var away = _points[far] - c;
                    var to = away.Magnitude;
                    if (to < 1e-9) break;                 // every point is the centre
                    // Moves c toward the farthest point by its padded reach over step + 1 (a half
                    // on step 1, a third on step 2), so the steps shrink and the centre settles.
                    // The cost is EncloseSteps times Count.
                    c += away * (farDist / to / (step + 1));
                }
                // The comparison is strict, so on a tie the origin stays the centre.
                if (ReachFrom(c) < seedHalf) centre = c;
            }
            // With no points the centre is the origin and half is minHalf when minHalf is not
            // negative.
            half = Math.Max(minHalf, ReachFrom(centre));
        }
    }

    // The truth placement's HOLD: after a drawn placement, up to
    // Solves - 1 consecutive misses on undrawn frames are reported as Kept;
    // the next miss, or any miss on a drawn frame, lets go and passes the
    // raw placement through. A Drawn placement restarts the streak.
    public sealed class TruthPlaceFilter
    {
        public const int Solves = 4;
        /// <summary>
        /// Starting at Solves means misses before any Drawn pass through rather than coming back
        /// Kept.
        /// </summary>
        int _misses = Solves;

        // Called once per reader solve with the truth attempt's own
        // placement.
        public TruthAimPlace Step(TruthAimPlace raw, bool drawn)
        {
            if (raw == TruthAimPlace.Drawn) { _misses = 0; return raw; }
            // With Solves = 4, after a Drawn the undrawn misses 1 to 3 come back Kept and the
            // fourth passes raw.
            if (!drawn && _misses < Solves - 1) { _misses++; return TruthAimPlace.Kept; }
            // Parked at Solves so later misses keep passing raw until the next Drawn.
            _misses = Solves;
            return raw;   // Stale/Empty: nothing easeable remains
        }

        public void Reset() => _misses = Solves;
    }
}
