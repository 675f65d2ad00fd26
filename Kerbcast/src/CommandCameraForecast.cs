using System;
using System.Collections.Generic;

namespace Kerbcast
{
    /// <summary>One body-locked motion: an orbit, a point fixed to a body's surface, or a forecast
    /// path mapped through the body's Z-up frame. Exactly the fields its kind reads are set through
    /// the constructors.</summary>
    internal struct BodyMotion
    {
        public BodyMotionKind Kind;

        // Orbit: the game's orbit.
        public Orbit Orbit;
        public CelestialBody Body;

        // Surface: the body-relative position now.
        public DVec3 RelNow;

        // Path: the forecast path, mapped through the body's Z-up frame.
        public KeplerPath Path;
        public ZupFrame Zup;

        public static BodyMotion OnOrbit(Orbit o)
            => new BodyMotion { Kind = BodyMotionKind.Orbit, Orbit = o, Body = o.referenceBody };

        public static BodyMotion OnSurface(CelestialBody body, Vector3d worldNow)
            => new BodyMotion
            {
                Kind = BodyMotionKind.Surface,
                Body = body,
                RelNow = new DVec3(worldNow.x - body.position.x, worldNow.y - body.position.y, worldNow.z - body.position.z)
            };

        public static BodyMotion OnPath(CelestialBody body, KeplerPath path, ZupFrame zup)
            => new BodyMotion { Kind = BodyMotionKind.Path, Body = body, Path = path, Zup = zup };
    }

    /// <summary>
    /// Forecasts a tracked subject as seen from a station: at a given time, whether a body blocks
    /// the line of sight and whether the subject is sunlit. Begin picks the bodies that could
    /// block or shadow within the horizon; StateAt samples them.
    /// </summary>
    internal sealed class CommandCameraForecast
    {
        // Safety factor on every speed bound.
        const double SpeedMargin = 1.1;

        readonly CommandCameraOcclusion _occlusion;

        double _now;
        BodyMotion _station;
        BodyMotion _aim;

        // Resolved once per Begin, so a sample indexes a cached centre instead of resolving a body
        // per sample.
        int _stationBody;
        int _aimBody;
        double _aimRadius;
        readonly List<CelestialBody> _bodies = new List<CelestialBody>();
        readonly List<int> _occluders = new List<int>();
        readonly List<int> _shadowers = new List<int>();
        DVec3[] _centres = new DVec3[0];
        /// <summary>
        /// NaN marks an empty slot; NaN never equals a time, so CentreAt always recomputes a body
        /// not yet sampled.
        /// </summary>
        double[] _centresAt = new double[0];
        DVec3[] _centresNow = new DVec3[0];
        DVec3[] _spins = new DVec3[0];
        int _sun = -1;

        /// <summary>Samples taken by the last Begin..StateAt search.</summary>
        public int LastSamples { get; private set; }

        /// <summary>A path could not be evaluated at some time, so this search's answer is not to be
        /// trusted.</summary>
        public bool Unplaced { get; private set; }

        public CommandCameraForecast(CommandCameraOcclusion occlusion)
        {
            _occlusion = occlusion;
        }

        /// <summary>
        /// Fix the bodies and the candidate set for this frame. False when the prediction can't be
        /// trusted at all (bodies not resolved, or a path that could not be placed).
        /// </summary>
        public bool Begin(double nowUt, double horizon, BodyMotion station, BodyMotion aim, double aimRadius)
        {
            LastSamples = 0;
            Unplaced = false;
            _aimRadius = aimRadius;
            var all = FlightGlobals.Bodies;
            if (all == null || all.Count == 0) return false;
            _bodies.Clear();
            _bodies.AddRange(all);
            int n = _bodies.Count;
            // The arrays are reallocated only when the body count changes; otherwise they are
            // reused and reset below.
            if (_centres.Length != n)
            {
                _centres = new DVec3[n];
                _centresAt = new double[n];
                _centresNow = new DVec3[n];
                _spins = new DVec3[n];
            }
            var sun = Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
            _sun = -1;
            for (int i = 0; i < n; i++)
            {
                _centresAt[i] = double.NaN;
                var b = _bodies[i];
                if (b == null) continue;
                // _sun stays -1 when Planetarium has no sun, which turns off the sunlit test and
                // the shadower search.
                if (b == sun) _sun = i;
                _centresNow[i] = ToD(b.position);
                _spins[i] = CommandCameraOcclusion.Spin(b);
            }
            _now = nowUt;
            _station = station;
            _aim = aim;
            _stationBody = _bodies.IndexOf(station.Body);
            _aimBody = _bodies.IndexOf(aim.Body);
            // A motion whose body is not among the game's bodies cannot be placed, so the whole
            // forecast is refused.
            if (_stationBody < 0 || _aimBody < 0) return false;
            PickBodies(horizon);
            // PickBodies samples both motions at the horizon end, so a path that fails there also
            // makes Begin return false.
            return !Unplaced;
        }

        void PickBodies(double horizon)
        {
            _occluders.Clear();
            _shadowers.Clear();
            double toUt = _now + horizon;
            var s0 = PositionAt(_station, _stationBody, _now);
            var a0 = PositionAt(_aim, _aimBody, _now);
            var s1 = PositionAt(_station, _stationBody, toUt);
            var a1 = PositionAt(_aim, _aimBody, toUt);
            // Speeds are bounded relative to the station's body, so body motion shared by the
            // whole system is not counted.
            var stationFrame = _bodies[_stationBody];
            double ownStation = SpeedBound(_station, stationFrame, _now, toUt);
            double ownAim = SpeedBound(_aim, stationFrame, _now, toUt);

            bool lit = _sun >= 0;
            DVec3 sun0 = default(DVec3), sun1 = default(DVec3);
            double sunSlack = 0;
            if (lit)
            {
                sun0 = CentreAt(_sun, _now);
                sun1 = CentreAt(_sun, toUt);
                sunSlack = BodySpeedBound(_bodies[_sun], stationFrame);
            }

            var occluding = _occlusion.MaskBody;
            for (int i = 0; i < _bodies.Count; i++)
            {
                var b = _bodies[i];
                if (b == null) continue;
                var c0 = CentreAt(i, _now);
                var c1 = CentreAt(i, toUt);
                double slack = BodySpeedBound(b, stationFrame);

                // A body is kept as an occluder if its distance to the sight line, at either end
                // of the span, could close to its bound radius given the combined speed over the
                // horizon; the masking body is always kept.
                if (b == occluding || CommandCameraMath.MayReach(
                    CommandCameraMath.DistanceToSegment(c0, s0, a0),
                    CommandCameraMath.DistanceToSegment(c1, s1, a1),
                    slack + Math.Max(ownStation, ownAim),
                    horizon, CommandCameraOcclusion.BoundRadius(b)))
                    _occluders.Add(i);

                // The same test against the segment from subject to sun picks possible shadowers,
                // using the body's true radius; the sun never shadows itself.
                if (lit && i != _sun && CommandCameraMath.MayReach(
                    CommandCameraMath.DistanceToSegment(c0, a0, sun0),
                    CommandCameraMath.DistanceToSegment(c1, a1, sun1),
                    slack + Math.Max(ownAim, sunSlack),
                    horizon, b.Radius))
                    _shadowers.Add(i);
            }
        }

        /// <summary>Where the subject is and whether anything blocks it at time t.</summary>
        public CommandTrackEvent StateAt(double t)
        {
            LastSamples++;
            var s = PositionAt(_station, _stationBody, t);
            var a = PositionAt(_aim, _aimBody, t);
            double dt = t - _now;
            string blocker = null;

            for (int k = 0; k < _occluders.Count; k++)
            {
                int i = _occluders[k];
                string disc;
                // Only bodies kept by PickBodies are tested, and the first that blocks is
                // reported; the order follows FlightGlobals.Bodies.
                if (_occlusion.Blocks(_bodies[i], s, a, CentreAt(i, t), _centresNow[i], _spins[i], dt, out disc, _aimRadius))
                {
                    blocker = _bodies[i].bodyName;
                    break;
                }
            }
            bool sunlit = Sunlit(a, t);
            return new CommandTrackEvent(t, blocker != null, blocker, sunlit, null, true);
        }

        /// <summary>Where a body-locked motion is at time t: the body's centre at t plus the
        /// motion's offset from it.</summary>
        DVec3 PositionAt(BodyMotion m, int body, double t)
        {
            var centre = CentreAt(body, t);
            switch (m.Kind)
            {
                case BodyMotionKind.Orbit:
                    // xzy swaps the orbit's Y and Z into the world axes used for the body centres.
                    return centre + ToD(m.Orbit.getRelativePositionAtUT(t).xzy);
                case BodyMotionKind.Surface:
                    // A surface point is turned with the body's spin by the time since Begin,
                    // starting from its offset at that moment.
                    return CommandCameraMath.CarriedByBody(m.RelNow, centre, _spins[body], t - _now);
                default:
                    DVec3 pos, vel;
                    if (m.Path.TryAt(t, out pos, out vel))
                        return centre + m.Zup.ToWorld(pos);
                    // A path that cannot be evaluated places the motion at the body centre and
                    // marks the search untrusted instead of throwing.
                    Unplaced = true;
                    return centre;
            }
        }

        DVec3 CentreAt(int i, double t)
        {
            // Only the last sampled time per body is cached; repeated samples at the same t, such
            // as station and subject on one body, reuse it.
            if (_centresAt[i] != t)
            {
                _centresAt[i] = t;
                _centres[i] = ToD(_bodies[i].getTruePositionAtUT(t));
            }
            return _centres[i];
        }

        // The fastest the motion moves across the forecast, in the controlling frame: its own speed
        // (periapsis speed, rotation at its radius, or the path's speed over the span) plus its
        // body's speed bound.
        internal static double SpeedBound(BodyMotion m, CelestialBody frame, double fromUt = double.NaN, double toUt = double.NaN)
        {
            double motion;
            switch (m.Kind)
            {
                case BodyMotionKind.Orbit: motion = PeriapsisSpeed(m.Orbit); break;
                case BodyMotionKind.Surface: motion = CommandCameraOcclusion.Spin(m.Body).Magnitude * m.RelNow.Magnitude; break;
                default: motion = m.Path.SpeedOver(fromUt, toUt); break;
            }
            // Own speed gets the safety factor once, and each parent in BodySpeedBound gets it as
            // well; for example 2000 m/s on an orbit is bounded as 2200 m/s plus the body's bound.
            return motion * SpeedMargin + BodySpeedBound(m.Body, frame);
        }

        /// <summary>The same bound for a known own speed.</summary>
        internal static double SpeedBound(double ownSpeed, CelestialBody body, CelestialBody frame)
        {
            return ownSpeed * SpeedMargin + BodySpeedBound(body, frame);
        }

        internal static double BodySpeedBound(CelestialBody b, CelestialBody frame)
        {
            double speed = 0;
            // Walk away from the body until the controlling frame is within reach.
            for (int i = 0; b != null && i < 16; b = b.orbit.referenceBody, i++)
            {
                if (b == frame) return speed;
                if (b.orbit == null) break;
                speed += PeriapsisSpeed(b.orbit) * SpeedMargin;
            }
            // When the frame is not an ancestor of the body, the frame's own speed up to the root
            // is added, so the bound covers both chains.
            return frame == null ? speed : speed + BodySpeedBound(frame, null);
        }

        static double PeriapsisSpeed(Orbit o)
        {
            var parent = o == null ? null : o.referenceBody;
            if (parent == null) return 0;
            double r = o.PeR;
            // A non-positive or NaN periapsis radius yields zero speed rather than a division by
            // zero.
            if (!(r > 0)) return 0;
            // Vis-viva at periapsis: v² = μ(2/r − 1/a); for a hyperbolic orbit a is negative and
            // the term adds.
            double v2 = parent.gravParameter * (2.0 / r - 1.0 / o.semiMajorAxis);
            return v2 > 0 ? Math.Sqrt(v2) : 0;
        }

        bool Sunlit(DVec3 point, double t)
        {
            // With no sun known, every subject is reported as not sunlit.
            if (_sun < 0) return false;
            var sun = CentreAt(_sun, t);
            for (int k = 0; k < _shadowers.Count; k++)
            {
                int i = _shadowers[k];
                if (!CommandCameraMath.SegmentClearOfSphere(point, sun, CentreAt(i, t), _bodies[i].Radius)) return false;
            }
            return true;
        }

        static DVec3 ToD(Vector3d v)
        {
            return new DVec3(v.x, v.y, v.z);
        }
    }
}
