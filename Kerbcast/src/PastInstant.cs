using System;

namespace Kerbcast
{
    // The one causal question the camera asks, asked once. An image is
    // formed now by light emitted earlier, so for a path x(t):
    //
    //     g(u) = u + |lens(t) - x(u)| / c - t.
    //
    // A zero of g is an arrival; the arrival below the instant is the instant
    // that was seen.
    internal static class PastInstant
    {
        public const double ToleranceS = 1e-6;
        public const double RelativeTolerance = 1e-9;

        // A path's reported speed bound is widened by this margin before it
        // gates the walk.
        public const double SpeedMargin = 1.01;

        private const int MaxNarrowSteps = 64;

        private const int MaxTraceSteps = 256;

        // Cap on the earlier lives of one track that are walked.
        private const int MaxLives = 8;

        // Cap on climbing a body tree.
        private const int MaxDepth = 16;

        // How far below a window floor the stable history is still read.
        public const double MaxReadBackS = 4.0;

        public static PastStatus Solve<T>(
            ref T path, DVec3 lens, double t, double c, double speedBound,
            double lo, double hi, out double tr) where T : IPastPath
        {
            tr = double.NaN;
            if (!(c > 0.0) || double.IsNaN(t)) return PastStatus.Unsolved;

            double top = Math.Min(hi, t);
            if (!(top >= lo)) return PastStatus.Unseen;

            if (!G(ref path, lens, t, c, top, out double gTop)) return PastStatus.Unsolved;
            // A negative g at the top means light from even the latest allowed instant has not
            // arrived yet; every earlier instant is only further behind in time.
            if (gTop < 0.0) return PastStatus.Gone;
            if (gTop == 0.0) { tr = top; return PastStatus.Found; }

            // A NaN bound is read as zero speed. With the widened bound at or above c, Bracket's
            // step size would be zero or negative, so the trace is used instead.
            double v = double.IsNaN(speedBound) ? 0.0 : Math.Max(0.0, speedBound * SpeedMargin);
            // The tolerance grows with g at the top, so a large light time is not narrowed past
            // what doubles can resolve.
            double tol = Math.Max(ToleranceS, RelativeTolerance * gTop);
            return v >= c
                ? Trace(ref path, lens, t, c, v, lo, top, gTop, tol, out tr)
                : Bracket(ref path, lens, t, c, v, lo, top, gTop, tol, out tr);
        }

        // Solve, plus an Unseen answer read as the window floor itself when
        // the path has a position there.
        public static PastStatus SolveFrom<T>(
            ref T path, DVec3 lens, double t, double c, double speedBound,
            double lo, double hi, out double tr) where T : IPastPath
        {
            var status = Solve(ref path, lens, t, c, speedBound, lo, hi, out tr);
            // An infinite floor has no position to read, and a floor above the top leaves no span.
            if (status != PastStatus.Unseen || double.IsInfinity(lo) || !(lo <= Math.Min(hi, t)))
                return status;
            if (!path.TryAt(lo, out _)) return PastStatus.Unsolved;
            tr = lo;
            return PastStatus.Found;
        }

        // The stable path is read first, from a floor read back below the
        // window; the windowed path only when that one is unsolved.
        public static PastStatus SolveAlong<TA, TW>(
            ref TA along, ref TW windowed, DVec3 lens, double t, double c,
            double speedBound, double lo, double hi, out double tr,
            double alongFrom = double.NaN)
            where TA : IPastPath where TW : IPastPath
        {
            var status = SolveFrom(ref along, lens, t, c, speedBound,
                ReadBackFloor(alongFrom < lo ? alongFrom : lo), hi, out tr);
            // Only an unsolved stable read falls back to the windowed path; Found, Unseen and Gone
            // all stand.
            if (status != PastStatus.Unsolved || double.IsInfinity(lo))
                return status;
            return SolveFrom(ref windowed, lens, t, c, speedBound, lo, hi, out tr);
        }

        // How far below a window floor a glance is read.
        public static double ReadBackFloor(double lo)
        {
            return double.IsInfinity(lo) ? lo : lo - MaxReadBackS;
        }

        // The emitter-local instant to read a body-fixed point at: one light
        // time below `t` for an emitter `distance` metres away, held inside
        // [lo, t].
        public static double BodyFixedInstant(double distance, double t, double c, double lo)
        {
            // Example: 3e8 m at c = 3e8 m/s and t = 100 reads 99, unless the floor lo is higher.
            return Math.Min(t, Math.Max(lo, t - distance / c));
        }

        // Whether a path has reached `ut`: g at `ut` evaluated and not above
        // zero.
        public static bool Arrived<T>(
            ref T path, DVec3 lens, double t, double c, double ut) where T : IPastPath
        {
            return G(ref path, lens, t, c, ut, out double g) && g <= 0.0;
        }

        // g at `ut`; false where the path has no position there.
        internal static bool G<T>(ref T path, DVec3 lens, double t, double c, double ut, out double g)
            where T : IPastPath
        {
            g = 0.0;
            if (!path.TryAt(ut, out DVec3 at)) return false;
            g = ut + (lens - at).Magnitude / c - t;
            return true;
        }

        // Step down by the farthest the speed bound keeps g positive; a
        // positive g there is traced on, anything else is narrowed.
        private static PastStatus Bracket<T>(
            ref T path, DVec3 lens, double t, double c, double v,
            double lo, double b, double gb, double tol, out double tr) where T : IPastPath
        {
            tr = double.NaN;
            // With |dx/du| <= v < c, g falls at least (1 - v/c) per second going down, so g stays
            // positive above this point. Example: gb = 2 s, v/c = 0.5 puts a at b - 4 s.
            double a = b - gb / (1.0 - v / c);

            if (a <= lo)
            {
                // The bound may allow the arrival outside the span; the
                // endpoint decides, and a crossing there is still an arrival.
                a = lo;
                if (!G(ref path, lens, t, c, a, out double ga)) return PastStatus.Unsolved;
                if (ga > 0.0) return PastStatus.Unseen;

                return Narrow(ref path, lens, t, c, a, ga, b, gb, tol, out tr);
            }

            if (!G(ref path, lens, t, c, a, out double gp)) return PastStatus.Unsolved;
            if (gp > 0.0) return Trace(ref path, lens, t, c, v, lo, a, gp, tol, out tr);
            return Narrow(ref path, lens, t, c, a, gp, b, gb, tol, out tr);
        }

        // Trace a profile down from `a`, evaluating the true g at each probed
        // time and tightening the slope estimate from the secants seen.
        private static PastStatus Trace<T>(
            ref T path, DVec3 lens, double t, double c, double v,
            double lo, double a, double ga, double tol, out double tr) where T : IPastPath
        {
            tr = double.NaN;
            // Going down, g can fall at most (1 + v/c) per second, so the line a - ga/bound is the
            // nearest point where the root could lie; no arrival is skipped above it.
            double bound = 1.0 + v / c;
            double slope = 1.0;
            bool atFloor = false;
            for (int step = 0; step < MaxTraceSteps; step++)
            {
                double line = a - ga / bound;
                // The probe is a hopeful longer step using the smallest secant slope seen so far;
                // it is only taken when it lands below the safe line.
                double probe = Math.Max(lo, a - ga / slope - tol);
                // The floor is probed once; a positive g there would repeat the same evaluation
                // every step.
                if (probe < line && !(probe == lo && atFloor))
                {
                    if (!G(ref path, lens, t, c, probe, out double gp)) return PastStatus.Unsolved;
                    if (gp <= 0.0) return Narrow(ref path, lens, t, c, probe, gp, a, ga, tol, out tr);
                    atFloor |= probe == lo;
                    double tight = (ga - gp) / (a - probe);
                    // A secant slope that is not positive or infinite says nothing about how fast
                    // g falls and is ignored.
                    if (tight > 0.0 && !double.IsInfinity(tight)) slope = Math.Min(slope, tight);
                }

                if (line < lo)
                {
                    if (!G(ref path, lens, t, c, lo, out double glo)) return PastStatus.Unsolved;
                    if (glo > 0.0) return PastStatus.Unseen;
                    return Narrow(ref path, lens, t, c, lo, glo, a, ga, tol, out tr);
                }

                if (!G(ref path, lens, t, c, line, out double gl)) return PastStatus.Unsolved;
                if (gl <= 0.0) return Narrow(ref path, lens, t, c, line, gl, a, ga, tol, out tr);

                double tightLine = (ga - gl) / (a - line);
                // The slope of the last safe step replaces the estimate, so it can grow again
                // after a shallow stretch.
                if (tightLine > 0.0 && !double.IsInfinity(tightLine)) slope = tightLine;
                a = line;
                ga = gl;
            }
            // Running out of steps without a sign change leaves the answer open rather than
            // guessing.
            return PastStatus.Unsolved;
        }

        private static PastStatus Narrow<T>(
            ref T path, DVec3 lens, double t, double c,
            double down, double gDown, double up, double gUp, double tol,
            out double tr) where T : IPastPath
        {
            for (int step = 0; step < MaxNarrowSteps && up - down > tol && gDown < 0.0; step++)
            {
                // The false-position step assumes gDown < 0 < gUp; the loop stops once gDown
                // reaches zero, which is already an arrival.
                double y = down + (up - down) * ((-gDown) / (gUp - gDown));
                // Every third step, or when rounding lands the estimate on or outside an end, the
                // midpoint is taken, so a lopsided secant still halves the span.
                if (step % 3 == 2 || !(y > down && y < up)) y = 0.5 * (down + up);
                // A missing position inside the span ends narrowing early; the lower end found so
                // far still has g at or below zero and is returned.
                if (!G(ref path, lens, t, c, y, out double gy)) break;
                if (gy > 0.0) { up = y; gUp = gy; }
                else { down = y; gDown = gy; }
            }

            // The root and the lower end are now within tolerance, so they may
            // cross; the lower end is the answer.
            tr = down;
            return PastStatus.Found;
        }

        // Common ancestor by climbing from `a` until `b`'s chain meets it.
        public static int CommonAncestor<TB>(ref TB tree, int a, int b) where TB : IBodyTree
        {
            // Returns -1 when the chains do not meet within MaxDepth steps or the climb from `a`
            // runs past its root.
            int up = a;
            for (int i = 0; i < MaxDepth; i++)
            {
                int other = b;
                for (int k = 0; k < MaxDepth; k++)
                {
                    if (other == up) return up;
                    if (!tree.TryParent(other, out other)) break;
                }

                if (!tree.TryParent(up, out up)) return -1;
            }
            return -1;
        }

        // The body's position relative to `frame`, by composing its own
        // orbital offsets up the tree.
        public static bool TryAbout<TB>(ref TB tree, int body, int frame, double ut, out DVec3 position)
            where TB : IBodyTree
        {
            position = default;
            int up = body;
            for (int k = 0; k < MaxDepth; k++)
            {
                if (up == frame) return true;
                if (!tree.TryParent(up, out int parent))
                {
                    // Reached the root: the frame must hang beneath it.
                    if (!TryAbout(ref tree, frame, up, ut, out DVec3 ancestor)) return false;
                    position -= ancestor;
                    return true;
                }

                if (!tree.TryOffset(up, ut, out DVec3 local)) return false;
                position += local;
                up = parent;
            }
            // A chain deeper than MaxDepth gives no position.
            return false;
        }

        // A vessel instant from the history ring, walking the track's
        // earlier lives while the current one is cut at its start and unseen.
        public static PastSight Craft<TB>(
            LightHistory ring, uint pid, double t, int lensBody, DVec3 lensOffset,
            double c, ref TB tree, double notBefore = double.NegativeInfinity,
            int heldFrame = -1, double spreadM = 0.0) where TB : IBodyTree
        {
            var spin = ring.SpinOf(lensBody);

            // Light from the far side of the spread left that much earlier.
            double arrive = t - spreadM / c;

            PastSight chosen = new PastSight { Status = PastStatus.Unseen, Ut = double.NaN, Frame = -1 };
            var track = ring.TrackFor(pid, t);
            for (int life = 0; life < MaxLives && track != null && track.HasEntries;
                track = ring.EarlierLife(track), life++)
            {
                // A life is never read below the ring's floor; a floor raised above the life's
                // start means older light is lost, not in an earlier life.
                double floor = Math.Max(track.StartUt, ring.FloorUt);
                double end = Math.Min(track.EndUt, t);

                var solved = PastStatus.Unseen;
                double pick = double.NaN;
                var path = new RingPath<TB>
                {
                    Ring = ring, Track = track, Tree = tree, Frame = -1, Spin = spin, T = t,
                };
                DVec3 lens = default;
                if (end >= floor && ring.TryStateAt(track, end, out var at))
                    solved = SolveInFrames(
                        ref path, ref tree, ring, track, lensBody,
                        lensOffset, t, arrive, c, floor, at.Body, out pick, out lens);

                // A held instant later than the solve stands while the light
                // has still reached it.
                if (solved == PastStatus.Found && notBefore > pick
                    && notBefore <= end && notBefore >= floor)
                {
                    var hold = path;
                    // The held instant may be checked in the frame it was first solved in, when
                    // one is given.
                    if (heldFrame >= 0) hold.Frame = heldFrame;
                    if (TryAbout(ref tree, lensBody, hold.Frame, t, out var held) && Arrived(
                        ref hold, held + lensOffset, arrive, c, notBefore))
                    {
                        path = hold;
                        pick = notBefore;
                    }
                }

                if (solved == PastStatus.Found)
                {
                    // The chosen state and frame are read at the final pick, so they always
                    // describe the returned instant.
                    if (path.TryAt(pick, out var about))
                    {
                        chosen.Status = solved;
                        chosen.Ut = pick;
                        chosen.State = path.Last;
                        chosen.Track = track;
                        chosen.Frame = path.Frame;
                        chosen.About = about;
                        return chosen;
                    }
                    // A Found instant with no readable position is reported as unsolved, which
                    // also ends the walk.
                    solved = PastStatus.Unsolved;
                }

                chosen.Status = solved;

                // Only an unseen life cut at its own start leaves an earlier
                // life to walk.
                if (solved != PastStatus.Unseen || floor > track.StartUt)
                    return chosen;
            }

            return chosen;
        }

        // One life's arrival, solved in the frame the lens and the craft
        // share; when the arrival's own body names another shared frame, the
        // solve is repeated there once and the earlier of the two stands.
        private static PastStatus SolveInFrames<TB>(
            ref RingPath<TB> path, ref TB tree, LightHistory ring, HistoryTrack track,
            int lensBody, DVec3 lensOffset, double t, double arrive, double c,
            double lo, int craftBody, out double tr, out DVec3 lens) where TB : IBodyTree
        {
            tr = double.NaN;
            lens = default;
            int ancestor = CommonAncestor(ref tree, lensBody, craftBody);

            int retainedFrame = ancestor;
            double retained = double.NaN;
            DVec3 retLens = default;
            var status = PastStatus.Unsolved;

            // At most two frames are tried, so two bodies naming each other's frames cannot loop.
            for (int chain = 0; chain < 2; chain++)
            {
                // Unsolved in the first frame; in the second, the first frame's answer, still
                // held in tr, lens and path.Frame, stands.
                if (ancestor < 0 || !TryAbout(ref tree, lensBody, ancestor, t, out var eval))
                    return status;

                path.Frame = ancestor;
                lens = eval + lensOffset;
                // Distance light covers from the lens offset over the spread delay; it feeds the
                // speed bound.
                double lensDistanceM = lensOffset.Magnitude + (t - arrive) * c;
                status = Solve(ref path, lens, arrive, c,
                    ring.MaxSpeedAbout(track, ancestor, in path.Spin, t - lo, lensDistanceM, c),
                    lo, track.EndUt, out tr);
                // The repeated solve is compared below; one not found loses to the first frame's
                // answer.
                if (chain == 1)
                {
                    if (status != PastStatus.Found) { status = PastStatus.Found; tr = double.PositiveInfinity; }
                    break;
                }
                if (status != PastStatus.Found
                    || !ring.TryStateAt(track, tr, out var past))
                    return status;
                int pastFrame = CommonAncestor(ref tree, lensBody, past.Body);
                // An arrival whose body shares the same frame with the lens needs no second solve.
                if (pastFrame == ancestor) return status;
                retained = tr;
                retLens = lens;
                ancestor = pastFrame;
            }

            // A NaN retained value compares false, so a single-frame answer stays as it is.
            if (retained < tr)
            {
                tr = retained;
                lens = retLens;
                path.Frame = retainedFrame;
            }
            return status;
        }

        // One body's light, solved in the frame the lens and the body share.
        // A body bounded below c is solved directly; otherwise the trace
        // follows it, within its budget when one is given.
        public static PastSight Body<TB>(
            ref TB tree, LightHistory ring, int body, int lensBody,
            DVec3 lensOffset, double t, double c, double lo,
            BodyTrace trace = null, int budget = BodyTrace.DefaultBudget) where TB : IBodyTree
        {
            trace?.BeginFrame();
            var none = new PastSight { Status = PastStatus.Unsolved, Ut = double.NaN, Frame = -1 };
            int ancestor = CommonAncestor(ref tree, lensBody, body);
            if (ancestor < 0 || !TryAbout(ref tree, lensBody, ancestor, t, out var lensHere))
                return none;

            var sight = new PastSight { Status = PastStatus.Unsolved, Ut = double.NaN, Frame = ancestor };
            // The lens sits at or below the body in the tree, so the body is the frame origin and
            // is seen at t with no delay.
            if (ancestor == body)
            {
                sight.Status = PastStatus.Found;
                sight.Ut = t;
                return sight;
            }

            var path = new BodyPath<TB> { Tree = tree, Body = body, Frame = ancestor };
            double bound = ring != null ? ring.BodySpeedBound(body, ancestor) : double.NaN;
            // A body with no known speed bound, or no ring, stays unsolved.
            if (double.IsNaN(bound)) return sight;

            double accel = ring.BodyAccelBound(body, ancestor);

            PastStatus solved;
            double u;
            // The widened bound must stay below c for the direct solve; Solve widens it by the
            // same margin.
            if (bound * SpeedMargin < c)
            {
                trace?.Reset();
                solved = Solve(ref path, lensHere + lensOffset, t, c, bound, lo, t, out u);
            }
            else if (trace != null)
            {
                solved = trace.Follow(ref path, ancestor, lensHere + lensOffset,
                    t, c, bound, lo, budget, out u, accel);
            }
            else
            {
                // With no trace supplied, a fresh one runs without a step budget.
                solved = new BodyTrace(BodyTrace.MaxPoints).Follow(ref path, ancestor, lensHere + lensOffset,
                    t, c, bound, lo, int.MaxValue, out u, accel);
            }
            if (solved == PastStatus.Found
                && !path.TryAt(u, out sight.About)) solved = PastStatus.Unsolved;
            sight.Status = solved;
            if (solved == PastStatus.Found) sight.Ut = u;
            return sight;
        }

        // Whether a craft the history could not show is drawn on its orbit
        // instead: only on rails, and not once its light has gone.
        public static bool DrawnOnConic(PastStatus status, bool onRails)
        {
            return onRails && (status == PastStatus.Unseen || status == PastStatus.Unsolved);
        }

        // A point on a conic about `center`, solved in `frame` as Craft solves
        // a track; the state is the conic's offset at the instant seen.
        public static PastSight OnConic<TB, TC>(
            ref TB tree, TC conic, int center, int frame, int lensBody, DVec3 lensOffset,
            double t, double c, double speedBound, in BodySpin spin) where TB : IBodyTree where TC : IConic
        {
            var sight = new PastSight { Status = PastStatus.Unsolved, Ut = double.NaN, Frame = frame };
            if (frame < 0 || !TryAbout(ref tree, lensBody, frame, t, out DVec3 lens)) return sight;
            var path = new ConicPath<TB, TC> { Tree = tree, Conic = conic, Body = center, Frame = frame, Spin = spin, T = t };
            double bound = speedBound + TurnSpeedBoundAbout(in spin, center, speedBound,
                double.PositiveInfinity, double.NaN, lensOffset.Magnitude, c);
            sight.Status = Solve(ref path, lens + lensOffset, t, c, bound, double.NegativeInfinity, t, out double tr);
            if (sight.Found && !path.TryAt(tr, out sight.About)) sight.Status = PastStatus.Unsolved;
            if (!sight.Found) return sight;
            sight.Ut = tr;
            sight.State = new HistoryState { Ut = tr, Body = center, Kind = HistoryKind.Conic, Position = path.Offset, Attitude = DQuat.Identity };
            return sight;
        }

        // The weight of a body's rotation at an altitude: one below the band,
        // zero above it, smoothly blended across it.
        public static double TurningWeight(in BodySpin spin, double altitude)
        {
            if (!spin.Turns || double.IsNaN(altitude)) return 0;
            double blend = (altitude - spin.FromAltitudeM) / spin.BandM;
            if (blend <= 0) return 1;
            if (blend >= 1) return 0;
            // Smoothstep: 1 - (3b² - 2b³). Example: halfway, b = 0.5, gives 0.5.
            return 1 - blend * blend * (3.0 - 2.0 * blend);
        }
        public static double TurningSlope(in BodySpin spin)
        {
            // The smoothstep's steepest slope, 1.5 per band width, bounds how fast the weight
            // changes with altitude.
            return spin.Turns ? 1.5 / spin.BandM : 0.0;
        }

        // The rotation vector a point about the spinning body is swept by from
        // `ut` to `t`: fully on the surface, by the altitude weight otherwise.
        public static DVec3 Turn(in BodySpin spin, int body, DVec3 about, bool surface, double ut, double t)
        {
            if (!spin.Turns || body != spin.Body) return default;
            double w = surface ? 1 : TurningWeight(in spin, about.Magnitude - spin.Radius);
            return !(w > 0) ? default : spin.Rate * (w * (t - ut));
        }

        // The turned point itself.
        public static DVec3 Turned(in BodySpin spin, int body, DVec3 about, bool surface, double ut, double t)
        {
            var sweep = Turn(in spin, body, about, surface, ut, t);
            return !(sweep.Magnitude > 0) ? about : DQuat.FromRotationVector(sweep).Rotate(about);
        }

        // A live point is already at the body's live rotation; any other is
        // turned.
        public static DVec3 KnownTurned(in BodySpin spin, int body, DVec3 about, bool live, double ut, double t)
        {
            return live ? about : Turned(in spin, body, about, false, ut, t);
        }

        // The speed the rotation can add to a point up to `maxRadius`, plus
        // the slope term for a point that can move through the band.
        public static double TurnSpeedBound(in BodySpin spin, double speed, double span, double maxRadius)
        {
            if (!spin.Turns) return 0;
            double top = spin.TopRadiusM, radius = double.IsNaN(maxRadius) ? top : Math.Min(maxRadius, top);
            double rate = spin.Rate.Magnitude, bound = rate * radius;
            // The slope term applies only when the point can reach above the band floor and both
            // speed and span are finite.
            if (!(maxRadius <= spin.Radius + spin.FromAltitudeM) && !double.IsInfinity(span) && !double.IsInfinity(speed))
            {
                // A point moving through the band changes its weight, and so its sweep angle, at
                // up to slope × speed per second, over the span.
                bound += rate * radius * TurningSlope(in spin) * Math.Max(0, speed) * Math.Max(0, span);
            }
            return bound;
        }

        // TurnSpeedBound over the span the lens can still reach.
        public static double TurnSpeedBoundAbout(
            in BodySpin spin, int body, double speed, double span, double maxRadius, double lensDistanceM,
            double c, double lensBodySpeed = 0)
        {
            if (!spin.Turns || body != spin.Body) return 0;
            return TurnSpeedBound(in spin, speed,
                TurnSpan(in spin, span, lensDistanceM, c, lensBodySpeed), maxRadius);
        }

        // The span capped by the light time to the band top at the closing
        // speed.
        public static double TurnSpan(in BodySpin spin, double span, double lensDistanceM, double c,
            double lensBodySpeed = 0)
        {
            // The lens body's own outward speed slows the closing; a closing speed at or below
            // zero leaves the span uncapped.
            double closing = c - Math.Max(0, lensBodySpeed);
            if (!spin.Turns || !(closing > 0.0) || double.IsNaN(lensDistanceM) || double.IsInfinity(lensDistanceM))
                return span;
            double reach = Math.Max(0, lensDistanceM);
            double lightTime = (reach + spin.TopRadiusM) / closing;
            return double.IsNaN(span) ? lightTime : Math.Min(span, lightTime);
        }

        // Where a history state's point is at `t`: a surface state turned by
        // its own angular velocity, anything else by the body's spin.
        public static DVec3 AboutDrawnBody(in HistoryState s, double t, in BodySpin spin = default)
        {
            // A surface state carries its own angular velocity and is rotated by it from its
            // recorded instant.
            if (s.Kind == HistoryKind.Surface)
                return DQuat.FromRotationVector(s.AngularVelocity * (t - s.Ut)).Rotate(s.Position);
            return Turned(in spin, s.Body, s.Position, false, s.Ut, t);
        }

        // ... and its orientation, turned by the same sweep.
        public static DQuat AttitudeAboutDrawnBody(in HistoryState s, double t, in BodySpin spin = default)
        {
            var sweep = s.Kind == HistoryKind.Surface
                ? s.AngularVelocity * (t - s.Ut)
                : Turn(in spin, s.Body, s.Position, false, s.Ut, t);
            // The product is normalized so repeated turns do not let the quaternion drift from
            // unit length.
            return sweep.Magnitude == 0 ? s.Attitude : (DQuat.FromRotationVector(sweep) * s.Attitude).Normalized;
        }

        // A conic read as a path in one frame, turned like RingPath; the last
        // offset read is kept.
        private struct ConicPath<TB, TC> : IPastPath where TB : IBodyTree where TC : IConic
        {
            public TB Tree;
            public TC Conic;
            public int Body;
            public int Frame;
            public BodySpin Spin;
            public double T;
            public DVec3 Offset;

            public bool TryAt(double ut, out DVec3 position)
            {
                position = default;
                if (!Conic.Offset(ut, out DVec3 offset) || !TryAbout(ref Tree, Body, Frame, ut, out DVec3 body)) return false;
                Offset = offset;
                position = body + Turned(in Spin, Body, offset, false, ut, T);
                return true;
            }
        }

        // A track of the history ring read as a path in one frame; the last
        // state read is kept.
        private struct RingPath<TB> : IPastPath where TB : IBodyTree
        {
            public LightHistory Ring;
            public HistoryTrack Track;
            public TB Tree;
            public int Frame;
            public BodySpin Spin;
            public double T;
            public HistoryState Last;

            public bool TryAt(double ut, out DVec3 position)
            {
                position = default;
                if (!Ring.TryStateAt(Track, ut, out HistoryState state)) return false;
                if (!TryAbout(ref Tree, state.Body, Frame, ut, out DVec3 body)) return false;
                // Last is updated only on a successful read, so it always matches the last
                // returned position.
                Last = state;
                // Positions are turned to the lens time T, so every probe is compared in the same
                // rotated frame.
                position = body + Turned(in Spin, state.Body, state.Position,
                    state.Kind == HistoryKind.Surface, ut, T);
                return true;
            }
        }
    }
}
