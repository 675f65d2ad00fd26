using System;

namespace Kerbcast
{
    /// <summary>
    /// Decides which recorded breaks the picture draws.
    /// </summary>
    internal static class PictureCull
    {
        /// <summary>Apparent radius in pixels under which a body cannot read.</summary>
        public const double CutoffPx = 0.02;
        /// <summary>Below this it draws as a point of its blackbody colour at its size.</summary>
        public const double PointBelowPx = 6.0;
        public const int ModelCap = 8;
        public const double NoCullFraction = 0.9;
        public const double UnknownSizeM = 100.0;

        /// <summary>A sun's drawn apparent area.</summary>
        public const double DotArea = 0.559;

        /// <summary>
        /// The longest any break of a path can read from that far off: the break
        /// itself, then at most the farthest the path can move against the line,
        /// the break left at <c>c</c> and the path at the path's own ceiling.
        /// </summary>
        public static double LightTimeBound(double distanceM, double c, double speed, double horizonS)
        {
            // A zero, negative or NaN light speed, or a path at nine tenths of it or faster, gets
            // the whole horizon: c - speed would be zero, negative or so small that the span means
            // nothing.
            if (!(c > 0.0) || speed >= NoCullFraction * c)
            {
                return horizonS;
            }
            // A negative distance counts as zero. With c = 300 and speed = 100, a path 400 m off
            // reads for at most 400 / 200 = 2 s, and never past the horizon.
            double span = Math.Max(0.0, distanceM) / (c - speed);
            return Math.Min(span, horizonS);
        }

        /// <summary>
        /// Whether a sphere lies wholly outside the viewing cone.
        /// </summary>
        public static bool OutOfView(in CullView v, DVec3 centre, double radius)
        {
            // Each test asks whether the sphere lies wholly past one plane of the cone. A true
            // answer proves it is out; false only means no plane shut it out.
            DVec3 rel = centre - v.Eye;
            double depth = DVec3.Dot(rel, v.Forward);
            // Wholly behind the eye: even the sphere's front edge lies past the eye along the
            // view.
            if (depth < -radius)
            {
                return true;
            }
            double across = DVec3.Dot(rel, v.Right);
            double up = DVec3.Dot(rel, v.Up);
            // Dividing by sqrt(1 + tan²) turns the offset from a side plane into a true
            // perpendicular distance. At a 45° half angle, tan = 1, so the divisor is about 1.414.
            double secantX = Math.Sqrt(1.0 + v.TanHalfH * v.TanHalfH);
            double secantY = Math.Sqrt(1.0 + v.TanHalfV * v.TanHalfV);
            // The absolute value folds left and right, and top and bottom below, into one test
            // each.
            if ((Math.Abs(across) - depth * v.TanHalfH) / secantX > radius)
            {
                return true;
            }
            if ((Math.Abs(up) - depth * v.TanHalfV) / secantY > radius)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Whether a body of <paramref name="sizeM"/> seen from <paramref name="nearestM"/> away
        /// subtends under <see cref="CutoffPx"/> pixels.
        /// </summary>
        public static bool TooFaint(double sizeM, double nearestM, double radPerPx)
        {
            // An eye inside the body, or a scale that is zero, negative or NaN, never counts as
            // faint, so a doubtful case is always drawn.
            if (!(nearestM > sizeM) || !(radPerPx > 0.0))
            {
                return false;
            }
            return Math.Atan(sizeM / nearestM) / radPerPx < CutoffPx;
        }

        /// <summary>The angular radius of a <paramref name="sizeM"/> sphere at <paramref name="distanceM"/>, in pixels.</summary>
        public static double RadiusPx(double sizeM, double distanceM, double radPerPx)
        {
            // No distance or no pixel scale gives an infinite size, so anything that compares
            // against it treats the body as large.
            if (!(distanceM > 0.0) || !(radPerPx > 0.0))
            {
                return double.PositiveInfinity;
            }
            return Math.Atan(sizeM / distanceM) / radPerPx;
        }

        /// <summary>
        /// The light a point of radius <paramref name="radiusPx"/> reaches one of the
        /// cube's pixels with, lit by its phase and capped at one.
        /// </summary>
        public static double PointBrightness(double radiusPx, double phaseCos, double acrossPx)
        {
            // The cosine is clamped to [-1, 1] and mapped to a lit fraction from 0 to 1: full
            // phase gives 1, a half-lit disc 0.5.
            double phase = 0.5 * (1.0 + Math.Max(-1.0, Math.Min(1.0, phaseCos)));
            // The lit fraction of the sphere's surface area, 4πr², with r in pixels; it is set
            // against a sun dot's area across the pixel.
            double lit = 4.0 * Math.PI * radiusPx * radiusPx * phase;
            return Math.Min(1.0, lit / (DotArea * acrossPx * acrossPx));
        }

        /// <summary>
        /// Whether a track the ring only carries as spheres can go without drawing:
        /// too faint or out of view wherever its breaks can still be read.
        /// </summary>
        public static bool Skip(LightHistory ring, HistoryTrack t, double now, in CullView view,
                                DQuat toWorld, DVec3[] bodies, double c, int lensBody, double spreadM = 0.0)
        {
            // No track, a body's own track or an empty track is never skipped.
            if (t == null || t.IsBody || !t.HasEntries)
            {
                return false;
            }
            // With no known size the track is taken as 100 m across.
            double size = t.MaxSizeM > 0.0 ? t.MaxSizeM : UnknownSizeM;

            // The frame the path rides in, and its ceiling through the breaks and the
            // lens, which is what a still camera's break stands on.
            int frame = lensBody;
            foreach (BodySphere s in t.Spheres)
            {
                frame = CommonAncestor(ring, frame, s.Body);
            }
            // A negative frame means the chains share no body, so no bound holds and the track is
            // drawn.
            if (frame < 0)
            {
                return false;
            }
            double spread = 0.0;
            foreach (BodySphere s in t.Spheres)
            {
                spread = Math.Max(spread, ring.BodySpeedBound(s.Body, frame));
            }
            BodySpin lensSpin = ring.SpinOf(lensBody);
            double horizon = ring.HorizonS;
            // NaN distance behind the lens marks the lens body as unknown.
            double behind = TryBody(bodies, lensBody, out DVec3 lensAt)
                ? (view.Eye - lensAt).Magnitude + spreadM : double.NaN;
            double still = ring.MaxSpeedAbout(t, frame, in lensSpin, horizon, behind, c);
            // At nine tenths of c or more, LightTimeBound gives the whole horizon and no useful
            // bound, so the track is drawn.
            if (still >= NoCullFraction * c)
            {
                return false;
            }
            // The most any break of the track moves about the drawn body as the
            // body's own orientation can turn it.
            double bodyMove = 0.0;
            foreach (BodySphere s in t.Spheres)
            {
                bodyMove = Math.Max(bodyMove, PastInstant.TurnSpeedBoundAbout(
                    in lensSpin, s.Body, s.SpeedMs, horizon, s.RadiusM, behind, c, ring.BodySpeedBound(s.Body, frame)));
            }
            // A single sphere drifts by its own speed, its frame's and the turning; a
            // path of several stops at the path's ceiling and the spheres' bound.
            double drift = t.Spheres.Count == 1 ? t.Spheres[0].SpeedMs + spread + bodyMove : still + 2.0 * spread;

            // By what only the spheres know.
            if (Tier1(ring, t, in view, bodies, c, still, frame, horizon, size))
            {
                return true;
            }

            // And by where the track was at the evaluated instant, grown by its drift.
            return Tier2(ring, t, now, in view, toWorld, bodies, c, still, drift, horizon, size, in lensSpin);
        }

        /// <summary>The nearest body that both bodies' parent chains share, or -1.</summary>
        public static int CommonAncestor(LightHistory ring, int a, int b)
        {
            // Each chain is walked at most 16 steps, so a parent loop cannot hang the search. For
            // each ancestor of a, the whole chain of b is searched.
            for (int x = a, guard = 0; x >= 0 && guard < 16; guard++)
            {
                for (int y = b, g2 = 0; y >= 0 && g2 < 16; g2++)
                {
                    if (x == y)
                    {
                        return x;
                    }
                    // A body the ring does not know ends that chain's walk.
                    if (!ring.TryBody(y, out HistoryBody by))
                    {
                        break;
                    }
                    y = by.Parent;
                }
                if (!ring.TryBody(x, out HistoryBody bx))
                {
                    break;
                }
                x = bx.Parent;
            }
            return -1;
        }

        /// <summary>
        /// By whether each sphere the ring carries for the track is worth drawing.
        /// Every sphere must be too faint or out of view -- a sphere still in reach,
        /// or whose body has no known position, lets the whole track be drawn.
        /// </summary>
        private static bool Tier1(LightHistory ring, HistoryTrack t, in CullView view, DVec3[] bodies,
                                  double c, double pathSpeed, int frame, double horizon, double size)
        {
            // With no spheres there is nothing to judge, so the track is drawn.
            if (t.Spheres.Count == 0)
            {
                return false;
            }
            foreach (BodySphere s in t.Spheres)
            {
                if (!TryBody(bodies, s.Body, out DVec3 at))
                {
                    return false;
                }
                double dist = (at - view.Eye).Magnitude;
                double r = s.RadiusM;
                // An infinite or NaN radius bounds nothing, so the track is drawn.
                if (double.IsInfinity(r) || double.IsNaN(r))
                {
                    return false;
                }
                // Light time is taken to the sphere's far edge, dist + r. The radius is then grown
                // by how far the frame can carry it over that time.
                double span = LightTimeBound(dist + r, c, pathSpeed, horizon);
                double drifts = r + ring.BodySpeedBound(s.Body, frame) * span;
                // Faintness uses the nearest point the sphere can have drifted to. The cone test
                // grows the sphere by the drift plus the body's size.
                if (!TooFaint(size, dist - drifts, view.MinRadPerPx) && !OutOfView(in view, at, drifts + size))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// By the track's state at the evaluated instant, about the body that held
        /// it then, grown by how far it can drift over the elapsed time and the
        /// light-time to it.
        /// </summary>
        private static bool Tier2(LightHistory ring, HistoryTrack t, double now, in CullView view, DQuat toWorld, DVec3[] bodies,
                                  double c, double pathSpeed, double drift, double horizon, double size, in BodySpin spin)
        {
            // A track that has already ended is judged at its last state.
            double instant = Math.Min(now, t.EndUt);
            if (!ring.TryStateAt(t, instant, out HistoryState took) || !TryBody(bodies, took.Body, out DVec3 bodyAt))
            {
                return false;
            }
            DVec3 drawn = bodyAt + toWorld.Rotate(PastInstant.AboutDrawnBody(in took, now, in spin));
            double span = Math.Max(0.0, now - instant);
            double dist = (drawn - view.Eye).Magnitude;
            // The light time is taken to the farthest the point can drift before now. Reach covers
            // both the time elapsed and that light time.
            double endSpan = LightTimeBound(dist + drift * span, c, pathSpeed, horizon);
            double reach = drift * (span + endSpan);
            // An infinite or NaN reach bounds nothing, so the track is drawn.
            if (double.IsInfinity(reach) || double.IsNaN(reach))
            {
                return false;
            }
            if (TooFaint(size, dist - reach, view.MinRadPerPx))
            {
                return true;
            }
            return OutOfView(in view, drawn, reach + size);
        }

        /// <summary>The body's centre from the per-frame cache, if it has one.</summary>
        private static bool TryBody(DVec3[] bodies, int index, out DVec3 at)
        {
            at = default(DVec3);
            if (bodies == null || index < 0 || index >= bodies.Length)
            {
                return false;
            }
            at = bodies[index];
            // A NaN X marks a body with no position cached this frame.
            return !double.IsNaN(at.X);
        }
    }
}
