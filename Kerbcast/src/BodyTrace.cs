/*
 * Finds the latest instant tr at or before t where a body's past position lies on the light cone
 * reaching the lens, that is where g(u) = u + |lens − position(u)|/c − t drops to zero or below.
 * It steps back from t by distances that the speed bound, and a finite acceleration bound, prove
 * hold no crossing, then narrows the bracket by false position. Sampled instants, positions and g
 * values are cached between calls in descending arrays. Each stored g is offset by a running clock
 * that grows by at least g's possible fall per call. Per-interval spans record until which clock
 * each gap is proven clear, so a later call resumes from the deepest point still proven. The cache
 * is reused only for the same frame and c, bounds no larger and t not moving back, and reads stop
 * at a budget.
 */
using System;

namespace Kerbcast
{
    internal sealed class BodyTrace
    {
        public const int DefaultBudget = 512;
        /// <summary>
        /// Bracket width, in tolerances, within which a stored lower end just below the current
        /// point is accepted as a bracket at once.
        /// </summary>
        public const double CloseTolerances = 4.0;
        /// <summary>
        /// Secant guesses are only read within this many seconds below the current point, or within
        /// the close width if that is larger.
        /// </summary>
        public const double GuessWindowS = 1.0;
        /// <summary>
        /// Cap on false-position rounds in Found; after it the lower end is returned as it stands.
        /// </summary>
        private const int MaxCloseSteps = 64;

        public const int MaxPoints = 1024;
        /// <summary>
        /// _tol is this factor times |t| plus the first g, floored at 1e-6 s.
        /// </summary>
        private const double Rounding = 1e-14;
        /// <summary>
        /// An interval counts as lasting when its proven clock reaches this many of the latest
        /// clock steps ahead.
        /// </summary>
        private const double MergeFrames = 8.0;

        /// <summary>
        /// Point capacity, at least 8; reaching it makes Room thin the list.
        /// </summary>
        private readonly int _most;
        private bool _set;
        private int _frame;
        private double _c;
        private double _k;
        private double _a;
        private double _t;
        /// <summary>
        /// Sum of all steps since the cache restarted; stored g values carry the clock at their
        /// fixing, so h − clock stays a lower bound on g.
        /// </summary>
        private double _clock;
        /// <summary>
        /// The most any stored g can have fallen since the previous call: elapsed time plus lens
        /// travel over c.
        /// </summary>
        private double _step;
        /// <summary>
        /// Bracket width at which refinement stops; it is fixed when the cache restarts from t.
        /// </summary>
        private double _tol;
        private DVec3 _lens;
        /// <summary>
        /// Scratch buffer for Thin, allocated on first use with room for the full capacity.
        /// </summary>
        private double[] _lasts;
        private int _n;
        /// <summary>
        /// _x descends from near t; _h is g plus the clock; _span[i] is the clock up to which the
        /// interval from point i−1 to i is proven clear; _clear is the running minimum of spans
        /// from the top.
        /// </summary>
        private double[] _x = new double[32];
        private double[] _h = new double[32];
        private double[] _span = new double[32];
        private double[] _clear = new double[32];
        private DVec3[] _p = new DVec3[32];
        /// <summary>
        /// Index of the first point whose interval above it is no longer proven clear and must be
        /// filled by reads; −1 when there is none.
        /// </summary>
        private int _gap = -1;
        /// <summary>
        /// Last instant returned; reused next call as a lower bracket end if g there is still ≤ 0.
        /// </summary>
        private double _drawn = double.NaN;
        /// <summary>
        /// Pending revision limits, consumed and reset by the next Follow.
        /// </summary>
        private double _reviseAbove = double.PositiveInfinity;
        private double _reviseBelow = double.NegativeInfinity;

        public int Reads { get; private set; }
        public bool Carried { get; private set; }
        public bool Held { get; private set; }
        public bool Restarted { get; private set; }
        public int Points => _n;
        internal int GapThins { get; private set; }

        /// <summary>
        /// Checks the ordering invariant; fewer than two points count as descending, and any NaN
        /// time breaks it.
        /// </summary>
        internal bool Descending
        {
            get
            {
                for (int i = 1; i < _n; i++)
                {
                    if (!(_x[i] < _x[i - 1])) return false;
                }
                return true;
            }
        }

        public double Tolerance => _tol;

        public BodyTrace(int most = MaxPoints) { _most = Math.Max(8, most); }

        public void Reset()
        {
            BeginFrame();
            _set = false; _n = 0; _gap = -1; _drawn = double.NaN;
            _reviseAbove = double.PositiveInfinity;
            _reviseBelow = double.NegativeInfinity;
        }

        public void BeginFrame()
        {
            Reads = 0; Held = Restarted = Carried = false;
        }

        /// <summary>
        /// Widens the pending revision across calls by keeping the smallest above and the largest
        /// below until ApplyRevisions uses them.
        /// </summary>
        public void Revise(double above, double below)
        {
            if (above < _reviseAbove) _reviseAbove = above;
            if (below > _reviseBelow) _reviseBelow = below;
        }

        /// <summary>
        /// Returns Found with tr, Unseen when g is still positive at lo, or Unsolved. Reads is
        /// copied from the counting wrapper after the call.
        /// </summary>
        public PastStatus Follow<T>(ref T path,
                                    int frame,
                                    DVec3 lens, double t, double c,
                                    double speedBound, double lo,
                                    int budget, out double tr,
                                    double accelBound = double.PositiveInfinity)
            where T : IPastPath
        {
            // Every read through `path` is counted.
            // `accelBound` bounds the path's acceleration.
            var counted = new CountedPath<T> { Inner = path };
            var status = Follow(ref counted, frame, lens, t, c, speedBound,
                                accelBound, lo, budget, out tr);
            Reads = counted.Reads;
            return status;
        }

        private PastStatus Follow<T>(ref CountedPath<T> path,
                                     int frame,
                                     DVec3 lens, double t, double c,
                                     double speedBound, double accelBound,
                                     double lo,
                                     int budget, out double tr)
            where T : IPastPath
        {
            tr = double.NaN;
            BeginFrame();
            if (!(c > 0.0) || double.IsNaN(t) || double.IsNaN(speedBound))
                return PastStatus.Unsolved;

            // Slope bound on g, 1 + v/c with a 1% margin; for example v = 0.1c gives k = 1.101.
            double k = 1.0 + Math.Max(0.0, speedBound * 1.01) / c;
            // NaN means no acceleration bound, the same as infinity.
            double a = double.IsNaN(accelBound)
                ? double.PositiveInfinity
                      : Math.Max(0.0, accelBound * 1.01);

            // Reuse would mix values fixed under other conditions, so any change of frame or c, a
            // larger bound, or a t earlier than before (or NaN) restarts.
            if (_set &&
                (frame != _frame || c != _c || k > _k || a > _a
                                                || !(t >= _t)))
                Reset();

            if (!_set)
            {
                _set = true; _frame = frame; _c = c; _k = k; _a = a;
                _clock = 0.0; _step = 0.0;
            }
            else
            {
                // Elapsed time plus lens travel over c; for example 0.5 s plus 3e8 m at c = 3e8
                // gives 1.5.
                _step = (t - _t) + (lens - _lens).Magnitude / c;
                _clock += _step;
                _a = a;
            }
            _t = t; _lens = lens;
            // Keeps the stored k, which is at least the new one here, so spans fixed with it still
            // hold.
            k = _k;

            if (!ApplyRevisions(ref path, lens, t, c)) return PastStatus.Unsolved;
            Recheck(lens, t, c);

            double uRise = double.NaN, gRise = 0.0;
            // A last drawn instant still in [lo, t] with g ≤ 0 serves as a known lower end for
            // bracketing.
            if (_drawn >= lo && _drawn <= t)
            {
                if (!PastInstant.G(ref path, lens, t, c, _drawn, out gRise))
                    return PastStatus.Unsolved;
                if (gRise <= 0.0) uRise = _drawn;
            }

            // Fills the one unproven interval by stepping down from the point above it and
            // inserting each positive read. It stops when the gap is re-proven, a crossing is
            // bracketed, the floor is reached, or the budget runs out.
            while (_gap > 0)
            {
                // The gap point no longer has g > 0, so it and every point below are dropped and
                // the main descent continues from the point above.
                if (!(_h[_gap] > _clock)) { _n = _gap; _gap = -1; break; }
                if (path.Reads >= budget) return Carry(uRise, out tr);

                int below = _gap - 1;
                double oldX = _x[below];
                double oldHandle = _h[below] - _clock;
                // The same step as the main loop, at least one tolerance.
                double fill = Math.Min(oldX - Math.Max(oldHandle / k,
                                                      Reach(lens, t, c, below, oldHandle)),
                                      oldX - _tol);
                // The step passes the gap point without a crossing, so the now-adjacent pair is
                // re-proven and the clear minima below are rebuilt.
                if (fill <= _x[_gap])
                {
                    _span[_gap] = Math.Max(_span[_gap], Meets(below, _gap));
                    for (int j = _gap; j < _n; j++)
                        _clear[j] = Math.Min(_clear[j - 1], _span[j]);
                    _gap = -1;
                    break;
                }
                // A stored lower end inside this step brackets the crossing directly.
                if (uRise >= fill && uRise < oldX)
                {
                    _n = _gap; _gap = -1;
                    return Found(ref path, lens, t, c, uRise, gRise,
                                 oldX, oldHandle, budget, out tr);
                }
                // Past the floor: the list is cut at the gap and the main loop settles lo.
                if (fill <= lo) { _n = _gap; _gap = -1; break; }

                if (!Read(ref path, lens, t, c, fill, out double g, out DVec3 at))
                    return PastStatus.Unsolved;
                if (g <= 0.0)
                {
                    _n = _gap; _gap = -1;
                    return Found(ref path, lens, t, c, fill, g,
                                 oldX, oldHandle, budget, out tr);
                }
                // Insert advances _gap to the interval under the new point.
                Insert(fill, at, g + _clock);
            }

            double upX = double.NaN, upHandle = 0.0;
            if (_n > 0) { upX = _x[_n - 1]; upHandle = _h[_n - 1] - _clock; }

            // No usable cache, so the descent starts from t itself.
            if (_n == 0)
            {
                Restarted = true;
                upX = t;
                if (!Read(ref path, lens, t, c, upX, out upHandle, out DVec3 at0))
                    return PastStatus.Unsolved;
                // g(t) is a distance over c, so it is ≤ 0 only when the body is at the lens, and t
                // is then the answer.
                if (upHandle <= 0.0) { tr = _drawn = t; return PastStatus.Found; }
                // For example t = 1e9 s and g = 2 s gives 1e-5 s; a small t gets the 1e-6 s floor.
                _tol = Math.Max(1e-6, Rounding * (Math.Abs(t) + upHandle));
                _x[0] = upX; _p[0] = at0;
                _h[0] = upHandle + _clock;
                _span[0] = _clear[0] = double.PositiveInfinity;
                _n = 1;
            }

            double wanted = CloseTolerances * _tol;
            // For example _tol = 1e-5 gives a close width of 4e-5 s and a guess window of 1 s.
            double window = Math.Max(GuessWindowS, wanted);
            double slope = 0.0;

            while (true)
            {
                if (uRise < upX && upX - uRise <= wanted)
                    return Found(ref path, lens, t, c, uRise, gRise,
                                upX, upHandle, budget, out tr);
                if (path.Reads >= budget) break;

                // Farthest step back from upX proven free of a crossing: g/k from the speed bound,
                // or Reach when the curvature bound allows more, and never less than one
                // tolerance.
                double anchor = Math.Min(upX - Math.Max(upHandle / k,
                                                        Reach(lens, t, c,
                                                              _n - 1, upHandle)),
                                        upX - _tol);

                // Once two reads exist, this tries the point one tolerance beyond the linear zero.
                // It is read only if it lies farther than the proven step, within the window,
                // above lo and above a known lower end. A positive result is not stored.
                if (slope > 0.0)
                {
                    double guessed = upX - upHandle / slope - _tol;
                    if (guessed < anchor && upX - guessed <= window &&
                        guessed > lo && !(uRise >= guessed))
                    {
                        if (!PastInstant.G(ref path, lens, t, c, guessed, out double vb))
                            return PastStatus.Unsolved;
                        if (vb <= 0.0)
                            return Found(ref path, lens, t, c, guessed, vb,
                                         upX, upHandle, budget, out tr);
                        if (path.Reads >= budget) break;
                    }
                }
                // A known lower end at or above the proven step means the crossing lies between it
                // and upX.
                if (uRise >= anchor)
                    return Found(ref path, lens, t, c, uRise, gRise,
                                 upX, upHandle, budget, out tr);

                // The step reaches the floor, so g at lo decides between no crossing in range and
                // a bracket ending at lo.
                if (anchor <= lo)
                {
                    if (!PastInstant.G(ref path, lens, t, c, lo, out double vl))
                        return PastStatus.Unsolved;
                    return vl > 0.0 ? PastStatus.Unseen
                                              : Found(ref path, lens, t, c, lo, vl,
                                              upX, upHandle, budget, out tr);
                }

                if (!Read(ref path, lens, t, c, anchor, out double v, out DVec3 p))
                    return PastStatus.Unsolved;
                if (v <= 0.0)
                    return Found(ref path, lens, t, c, anchor, v,
                                 upX, upHandle, budget, out tr);
                Push(anchor, p, v + _clock);
                // Secant slope of g over the last two reads; for example g falling from 3 to 1
                // over 2 s gives 1.
                slope = (upHandle - v) / (upX - anchor);
                upX = anchor; upHandle = v;
            }

            return Carry(uRise, out tr);
        }

        /// <summary>
        /// Once reads are spent, returns the known lower end as a held result, or Unsolved when
        /// there is none. Carried is set in both cases.
        /// </summary>
        private PastStatus Carry(double down, out double tr)
        {
            Carried = true;
            tr = double.NaN;
            if (double.IsNaN(down)) return PastStatus.Unsolved;
            Held = true;
            tr = down;
            return PastStatus.Found;
        }

        /// <summary>
        /// Narrows a bracket with g(down) ≤ 0 &lt; g(up) by false position and returns down, where
        /// g ≤ 0. An end that stays put twice running has the other end's g halved, pulling the
        /// next chord point toward it. It stops at tolerance, the round cap, the budget, a failed
        /// read or gDown of exactly 0.
        /// </summary>
        private PastStatus Found<T>(ref CountedPath<T> path,
                                    DVec3 lens, double t, double c,
                                    double down, double gDown,
                                    double up, double gUp,
                                    int budget, out double tr)
            where T : IPastPath
        {
            int last = 0;
            for (int round = 0;
                     round < MaxCloseSteps && up - down > _tol && gDown < 0.0;
                     round++)
            {
                if (path.Reads >= budget)
                {
                    Carried = true;
                    break;
                }
                // For example down 0 with g −1 and up 4 with g 3 gives mid 1.
                double mid = down + (up - down) * (gDown / (gDown - gUp));
                // NaN or a point on an end, from rounding or halved values, falls back to
                // bisection.
                if (!(mid > down) || !(mid < up)) mid = 0.5 * (down + up);
                if (!PastInstant.G(ref path, lens, t, c, mid, out double gMid))
                    break;
                if (gMid > 0.0)
                {
                    up = mid; gUp = gMid;
                    // last counts same-end moves in a row: negative for up, positive for down. A
                    // repeat halves the stuck end's g.
                    if (last < 0) gDown *= 0.5;
                    last = last < 0 ? last - 1 : -1;
                }
                else
                {
                    down = mid; gDown = gMid;
                    if (last > 0) gUp *= 0.5;
                    last = last > 0 ? last + 1 : 1;
                }
            }
            tr = _drawn = down;
            return PastStatus.Found;
        }

        /// <summary>
        /// Re-evaluates the cache for the new lens and time from stored positions, with no path
        /// reads. It keeps the proven-clear top, merges points whose neighbours' interval stays
        /// proven, and marks at most one unproven interval as the gap; a second one ends the list
        /// there.
        /// </summary>
        private void Recheck(DVec3 lens, double t, double c)
        {
            _gap = -1;
            if (_n == 0) return;
            _h[0] = Exact(0, lens, t, c) + _clock;
            // The cache is kept only while point 0's g exceeds k times its age t − x0; otherwise
            // it restarts from t.
            if (!(_clock < _h[0] - _k * (t - _x[0]))) { _n = 0; return; }

            // Deepest point whose intervals above are all still proven clear; the points above it
            // are kept unchanged except point 0.
            int skip = Resume();
            if (skip > 0)
            {
                _h[skip] = Exact(skip, lens, t, c) + _clock;
                if (!(_h[skip] > _clock)) { _n = 0; return; }
            }

            int keep = skip + 1;
            int pending = -1;
            for (int i = skip + 1; i < _n; i++)
            {
                double prior = _span[i];
                _x[keep] = _x[i]; _p[keep] = _p[i];
                _h[keep] = Exact(keep, lens, t, c) + _clock;
                // Spans are in clock units and stay valid as the clock grows, so the old span is
                // kept when it is better than the fresh one.
                _span[keep] = Math.Max(prior, Meets(keep - 1, keep));
                // Point keep−1 is merged away when the interval from keep−2 to keep stays proven.
                // Points at or above skip and the pending gap point are never removed.
                if (keep - 2 >= skip && keep - 1 != pending && Merges(keep))
                {
                    // Merged span: the direct bound, or the shorter of the two spans it replaces
                    // if that is longer.
                    double span      = Math.Max(Meets(keep - 2, keep),
                                                               Math.Min(_span[keep - 1], _span[keep]));
                    keep--;
                    _x[keep] = _x[keep + 1]; _p[keep] = _p[keep + 1];
                    _h[keep] = _h[keep + 1];
                    _span[keep] = span;
                }
                _clear[keep] = Math.Min(_clear[keep - 1], _span[keep]);
                // This interval may now hold a crossing.
                if (!(_span[keep] > _clock))
                {
                    // A second unproven interval ends the list at the point above it.
                    if (pending >= 0) break;
                    pending = keep;
                }
                keep++;
            }
            _n = keep;
            _gap = pending < _n ? pending : -1;
        }

        /// <summary>
        /// g at a stored point for the current lens and t, from its stored position.
        /// </summary>
        private double Exact(int j, DVec3 lens, double t, double c)
        {
            return _x[j] + (lens - _p[j]).Magnitude / c - t;
        }

        /// <summary>
        /// Whether point w−1 can go: the span from w−2 to w must outlast the clock. With an
        /// acceleration bound it must also match the shorter span it replaces or reach MergeFrames
        /// steps ahead.
        /// </summary>
        private bool Merges(int w)
        {
            double clears = Meets(w - 2, w);
            if (!(clears > _clock)) return false;
            if (double.IsPositiveInfinity(_a)) return true;
            return clears >= Math.Min(Meets(w - 2, w - 1),
                                                   Meets(w - 1, w)) ||
                          clears > _clock + MergeFrames * _step;
        }

        /// <summary>
        /// Curvature bound over an interval of this width ending at top. c(t − top) is the distance
        /// at top while g(top) ≥ 0, less the speed bound times the width for the closest approach.
        /// </summary>
        private double Curve(double top, double width)
        {
            return Bend(_c * (_t - top) - (_k - 1.0) * _c * width);
        }

        /// <summary>
        /// Bounds |g''| by (a + v²/r)/c for speed bound v at distance r. It is infinite with no
        /// acceleration bound or no positive distance, and callers then ignore curvature.
        /// </summary>
        private double Bend(double near)
        {
            if (double.IsPositiveInfinity(_a) || !(near > 0.0))
                return double.PositiveInfinity;
            double slack = (_k - 1.0) * _c;
            return (_a + slack * slack / near) / _c;
        }

        /// <summary>
        /// Step back from point i that the curvature bound proves clear. The slope at x_i is at
        /// most the secant from point i−1 plus half the bend times the gap, and the step is the
        /// positive root of g − s·d − ½·bend·d² = 0, capped at 4g + 1. It returns 0 when nothing
        /// sits above or no bound exists, leaving g/k to decide.
        /// </summary>
        private double Reach(DVec3 lens, double t, double c,
                                          int i, double g)
        {
            if (i < 1 || double.IsPositiveInfinity(_a)) return 0.0;
            double x1 = _x[i - 1] - _x[i];
            if (!(x1 > 0.0)) return 0.0;
            double most = 4.0 * g + 1.0;
            // Nearest distance over the reach: distance at point i−1 less the speed bound times
            // the span covered.
            double bend = Bend((lens - _p[i - 1]).Magnitude - (_k - 1.0) * _c * (x1 + most));
            if (double.IsPositiveInfinity(bend)) return 0.0;
            double slope = (Exact(i - 1, lens, t, c) - g) / x1;
            double half = slope + 0.5 * bend * x1;
            // The root is written as 2g/(s + √(s² + 2·bend·g)) to avoid cancellation; for example
            // s = 1, bend = 0 and g = 2 give 2.
            double onset  = half + Math.Sqrt(half * half + 2.0 * bend * g);
            if (!(onset > 0.0)) return most;
            return Math.Min(most, 2.0 * g / onset);
        }

        /// <summary>
        /// Reads the path at ut and returns g along with the position so it can be stored. It
        /// returns false when the path has no position there.
        /// </summary>
        private static bool Read<T>(ref CountedPath<T> path,
                                             DVec3 lens, double t, double c,
                                             double ut,
                                             out double g, out DVec3 at)
            where T : IPastPath
        {
            g = 0.0;
            if (!path.TryAt(ut, out at)) return false;
            g = ut + (lens - at).Magnitude / c - t;
            return true;
        }

        /// <summary>
        /// Cuts the list at the first point earlier than below, re-reads points at or after above
        /// from the top, and cuts at the first with g ≤ 0. Spans and clear minima are then rebuilt
        /// from the fresh values. It returns false only on a failed read.
        /// </summary>
        private bool ApplyRevisions<T>(ref CountedPath<T> path, DVec3 lens,
                                                    double t, double c)
            where T : IPastPath
        {
            double above = _reviseAbove, below = _reviseBelow;
            _reviseAbove = double.PositiveInfinity;
            _reviseBelow = double.NegativeInfinity;
            if (_n == 0) return true;
            for (int i = 0; i < _n; i++)
                if (_x[i] < below) { _n = i; break; }
            if (_n == 0 || !(above <= _x[0])) return true;
            for (int i = 0; i < _n && _x[i] >= above; i++)
            {
                if (!Read(ref path, lens, t, c, _x[i], out double g, out _p[i]))
                    return false;
                if (!(g > 0.0)) { _n = i; break; }
                _h[i] = g + _clock;
            }
            for (int i = 1; i < _n; i++)
            {
                _span[i] = Meets(i - 1, i);
                _clear[i] = Math.Min(_clear[i - 1], _span[i]);
            }
            return true;
        }

        /// <summary>
        /// Binary search for the largest index whose clear minimum exceeds the clock. Clear never
        /// rises down the list and _clear[0] is infinite, so for example clears ∞, 9, 7, 3 at clock
        /// 5 give index 2.
        /// </summary>
        private int Resume()
        {
            int lo = 0, hi = _n - 1;
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                if (_clock < _clear[mid]) lo = mid; else hi = mid - 1;
            }
            return lo;
        }

        /// <summary>
        /// Lower bound, in clock units, on g between point a (later) and point b: the better of a
        /// slope-bound chord and a curvature-bound parabola minimum.
        /// </summary>
        private double Meets(int a, int b)
        {
            double gap = _x[a] - _x[b];
            double min = Math.Min(_h[a], _h[b]);
            // With slope at most k, g can dip no lower than half of h_a + h_b − k·gap; for example
            // 3 and 5 over 2 s with k = 1 gives 3.
            double chord = Math.Min(
                                      0.5 * (_h[a] + _h[b] - _k * gap), min);
            double bend = Curve(_x[a], gap);
            if (double.IsPositiveInfinity(bend) || !(gap > 0.0)) return chord;
            double gradient = (_h[a] - _h[b]) / gap;
            // Vertex of the lowest parabola through both ends under the bend bound, used only if
            // it falls inside the interval.
            double at = 0.5 * gap - gradient / bend;
            double top = at > 0.0 && at < gap
                                       ? _h[b] + gradient * at - 0.5 * bend * at * (gap - at)
                                       : min;
            return Math.Max(chord, top);
        }

        private void Push(double x, DVec3 p, double h)
        {
            Room();
            _x[_n] = x; _p[_n] = p; _h[_n] = h;
            _span[_n] = Meets(_n - 1, _n);
            _clear[_n] = Math.Min(_clear[_n - 1], _span[_n]);
            _n++;
        }

        /// <summary>
        /// Inserts at the gap index, shifting lower points down, and moves the gap to the interval
        /// under the new point.
        /// </summary>
        private void Insert(double x, DVec3 p, double h)
        {
            Room();
            // If thinning merged the gap away, the read is dropped and the fill loop ends.
            if (_gap < 0) return;
            int at = _gap;
            Array.Copy(_x, at, _x, at + 1, _n - at);
            Array.Copy(_p, at, _p, at + 1, _n - at);
            Array.Copy(_h, at, _h, at + 1, _n - at);
            Array.Copy(_span, at, _span, at + 1, _n - at);
            Array.Copy(_clear, at, _clear, at + 1, _n - at);
            _n++;
            _x[at] = x; _p[at] = p; _h[at] = h;
            _span[at] = Meets(at - 1, at);
            _clear[at] = Math.Min(_clear[at - 1], _span[at]);
            _gap = at + 1;
        }

        /// <summary>
        /// At capacity it thins, then moves the gap to the first point at or below its old time,
        /// keeping it only if that interval is still unproven. Otherwise it doubles the arrays up
        /// to the capacity.
        /// </summary>
        private void Room()
        {
            if (_n >= _most)
            {
                double here = _gap > 0 ? _x[_gap] : double.NaN;
                if (_gap > 0) GapThins++;
                Thin();
                if (_gap < 0) return;
                _gap = -1;
                for (int i = 1; i < _n; i++)
                {
                    if (_x[i] <= here)
                    {
                        if (!(_span[i] > _clock)) { _gap = i; return; }
                        break;
                    }
                }
                return;
            }
            if (_n == _x.Length)
            {
                int grown = Math.Min(_most, _x.Length * 2);
                Array.Resize(ref _x, grown); Array.Resize(ref _p, grown);
                Array.Resize(ref _h, grown); Array.Resize(ref _span, grown);
                Array.Resize(ref _clear, grown);
            }
        }

        /// <summary>
        /// Rates each interior point by how long its neighbours' interval would stay proven without
        /// it. The first pass removes points rated at least the median, and also beyond MergeFrames
        /// steps and never two in a row when _a is infinite. Too few removals trigger the fallback.
        /// </summary>
        private void Thin()
        {
            int interior = _n - 2;
            if (_lasts == null) _lasts = new double[_most];
            for (int i = 1; i <= interior; i++)
                _lasts[i - 1] = Math.Max(Meets(i - 1, i + 1),
                                                      Math.Min(_span[i], _span[i + 1]));
            Array.Sort(_lasts, 0, interior);

            bool acceleration = double.IsPositiveInfinity(_a);
            double floor = acceleration
                               ? _clock + MergeFrames * _step
                               : double.NegativeInfinity;
            if (Drop(Math.Max(_lasts[interior / 2], floor), floor, acceleration, 1)
                    >= (acceleration ? interior / 8 : 1)) return;
            // Fallback that removes alternate points from the middle down, regardless of spans.
            Drop(double.NegativeInfinity, double.NegativeInfinity, true, _n / 2);
        }

        /// <summary>
        /// Compacts from index from and returns the count removed, either points whose joined
        /// interval lasts at least bar and beyond floor, or alternate points when bar is −∞. The
        /// last point is never removed, at most half the points from from onward go, and with apart
        /// no two in a row.
        /// </summary>
        private int Drop(double bar, double floor,
                                      bool apart, int from)
        {
            bool alternate = double.IsNegativeInfinity(bar);
            int keep = from, removed = 0;
            int budget = (_n - from) / 2;
            double heldOver = double.PositiveInfinity;
            for (int i = from; i < _n; i++)
            {
                // Carries the shortest span across a run of removed points, so the joined interval
                // keeps the weaker guarantee.
                double heldTo = Math.Min(heldOver, _span[i]);
                if (i < _n - 1 && removed < budget &&
                    (!apart || double.IsPositiveInfinity(heldOver)))
                {
                    double lasting =
                        Math.Max(Meets(keep - 1, i + 1),
                                 Math.Min(heldTo, _span[i + 1]));
                    if (alternate ? (i - from) % 2 == 0
                                                 : lasting >= bar && lasting > floor)
                    { heldOver = heldTo; removed++; continue; }
                }
                double span = Math.Max(heldTo, Meets(keep - 1, i));
                _x[keep] = _x[i]; _p[keep] = _p[i];
                _h[keep] = _h[i];
                _span[keep] = span;
                _clear[keep] = Math.Min(_clear[keep - 1], span);
                heldOver = double.PositiveInfinity;
                keep++;
            }
            _n = keep;
            return removed;
        }
    }
}
