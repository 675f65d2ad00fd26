using System;

namespace Kerbcast
{
    // The arithmetic of the light history, with no Unity in it, so it is testable on its own.
    // Pure functions of their arguments.
    internal static class LightHistoryMath
    {
        // How far the truth may drift from the prediction before a new entry is needed.
        public const double PositionToleranceM = 1.0;   // 1 m
        /// <summary>
        /// Equal to pi/1800.
        /// </summary>
        public const double AngleToleranceRad  = 0.0017453292519943296;  // 0.1 degree
        public const double MinIntervalS       = 0.1;
        public const double CoastWindowS       = 1.0;

        // The longest gap between two entries that may be joined by a Hermite spline.
        public const double HermiteMaxGapS = 2.0;

        // ---- the boundary of crossing a SOI ---------------------------------------------------------

        // The latest of the last state, the patch start and the epoch, but never later than now.
        public static double SoiChangeUt(double patchStartUt, double epochUt, double lastUt, double nowUt)
        {
            double change = lastUt;
            if (patchStartUt > change) change = patchStartUt;
            if (epochUt > change) change = epochUt;
            // Clamped so the change is never placed in the future. Example: last 100, patch 105,
            // epoch 103, now 104 gives 104.
            return change < nowUt ? change : nowUt;
        }

        // ---- two-body propagation (universal variables) ---------------------------------------------

        // Advances a position and velocity under gravitational parameter mu by dt seconds. No game reads.
        // Degenerate input returns (r0 + v0 dt, v0), which is what an orbit with no gravitational
        // parameter would do anyway.
        public static void Kepler(DVec3 r0, DVec3 v0, double mu, double dt,
                                  out DVec3 r, out DVec3 v)
        {
            double r0m = r0.Magnitude;
            // dt == 0 returns the input unchanged.
            if (mu <= 0 || r0m <= 0 || dt == 0)
            {
                r = r0 + v0 * dt; v = v0; return;
            }
            double sqrtMu = Math.Sqrt(mu);
            double rv     = DVec3.Dot(r0, v0) / r0m;                      // r0·v0/|r0|
            // Reciprocal of the semi-major axis: positive for an ellipse, negative for a
            // hyperbola, near zero for a parabola.
            double alpha  = 2.0 / r0m - DVec3.Dot(v0, v0) / mu;

            // On a closed orbit, advance by the remainder of one period only.
            if (alpha > 1e-14)
            {
                // Example: mu = 3.5316e12 and alpha = 1/700000 give a period of about 1958 s.
                double period = 2.0 * Math.PI / (sqrtMu * alpha * Math.Sqrt(alpha));
                if (Math.Abs(dt) > period)
                    dt = Math.IEEERemainder(dt, period);
            }
            double x;
            // Elliptic guess: x is sqrt(a) times the change in eccentric anomaly, so
            // sqrt(mu)*alpha*dt is sqrt(a) times the mean motion times dt.
            if (alpha > 1e-14)          x = sqrtMu * alpha * dt;
            else if (alpha < -1e-14)
            {
                // Initial guess for a hyperbola; falls back to the parabolic guess when the log is undefined.
                double a = 1.0 / alpha;
                double sign = Math.Sign(dt);
                double arg = DVec3.Dot(r0, v0) + sign * Math.Sqrt(-mu * a) * (1.0 - r0m * alpha);
                double y = -2.0 * mu * alpha * dt / arg;
                x = y > 0 ? sign * Math.Sqrt(-a) * Math.Log(y) : sqrtMu * dt / r0m;
            }
            else                       x = sqrtMu * dt / r0m;

            double C = 0, S = 0;
            // Newton iteration on the universal Kepler equation, capped at 60 steps; the last x is
            // used even without convergence.
            for (int it = 0; it < 60; it++)
            {
                double xx = x * x;
                Stumpff(alpha * xx, out C, out S);
                double F = (r0m * rv / sqrtMu) * xx * C + (1 - alpha * r0m) * xx * x * S + r0m * x - sqrtMu * dt;
                double dF = (r0m * rv / sqrtMu) * x * (1 - alpha * xx * S) + (1 - alpha * r0m) * xx * C + r0m;
                double step = F / dF;
                // A step is limited to |x| + 1 so a poor guess on a hyperbola cannot overshoot
                // into overflow.
                if (Math.Abs(step) > Math.Abs(x) + 1.0) step = Math.Sign(step) * (Math.Abs(x) + 1.0);  // damp
                x -= step;
                if (Math.Abs(step) <= 1e-12 * Math.Max(1.0, Math.Abs(x))) break;
            }

            double xx2 = x * x;
            Stumpff(alpha * xx2, out C, out S);
            // f and g give the position; ff and gg their time derivatives for the velocity.
            double f  = 1 - xx2 / r0m * C;                              // Lagrange coefficients
            double g  = dt - xx2 * x / sqrtMu * S;
            r = r0 * f + v0 * g;
            double rMag = r.Magnitude;
            double ff = sqrtMu / (rMag * r0m) * (alpha * xx2 * x * S - x);
            double gg = 1 - xx2 / rMag * C;
            v = r0 * ff + v0 * gg;
        }

        // Stumpff functions C(z) and S(z), truncated to series within ±1e-6, where the closed forms
        // lose their precision to cancellation.
        private static void Stumpff(double z, out double c, out double s)
        {
            // z = alpha x^2; its sign selects the trigonometric or hyperbolic branch.
            if (z > 1e-6)
            {
                double sz = Math.Sqrt(z);
                c = (1.0 - Math.Cos(sz)) / z;
                s = (sz - Math.Sin(sz)) / (sz * z);
            }
            else if (z < -1e-6)
            {
                double sz = Math.Sqrt(-z);
                c = (Math.Cosh(sz) - 1.0) / (-z);
                s = (Math.Sinh(sz) - sz) / (sz * -z);
            }
            else
            {
                // Leading series terms: C(0) = 1/2, S(0) = 1/6.
                c = 0.5 - z / 24.0 + z * z / 720.0;
                s = 1.0 / 6.0 - z / 120.0 + z * z / 5040.0;
            }
        }

        // ---- interpolation --------------------------------------------------------------------------

        // Hermite cubic over an interval of length `h`, evaluated at `t` from its start. Velocity is the
        // analytic derivative of the position spline. With a non-positive `h` the velocity is `v0`.
        public static void Hermite(DVec3 p0, DVec3 v0, DVec3 p1, DVec3 v1, double h, double t,
                                   out DVec3 p, out DVec3 v)
        {
            // s is the fraction of the interval, 0 at p0 and 1 at p1.
            double s  = h > 0 ? t / h : 0;
            double s2 = s * s, s3 = s2 * s;
            double h00 = 2 * s3 - 3 * s2 + 1, h10 = s3 - 2 * s2 + s, h01 = -2 * s3 + 3 * s2, h11 = s3 - s2;
            p = p0 * h00 + v0 * (h * h10) + p1 * h01 + v1 * (h * h11);
            if (h <= 0) { v = v0; return; }
            double d00 = 6 * s2 - 6 * s, d10 = 3 * s2 - 4 * s + 1, d01 = -d00, d11 = 3 * s2 - 2 * s;
            // Dividing by h turns d/ds into d/dt; the velocity basis terms already carry h, so it
            // cancels.
            v = p0 * (d00 / h) + v0 * d10 + p1 * (d01 / h) + v1 * d11;
        }

        // Dead reckoning: constant angular rate for attitude. A Surface entry rotates with the body;
        // anything else follows a two-body conic.
        public static HistoryState Predict(in HistoryEntry e, double mu, double ut)
        {
            double dt = ut - e.Ut;
            DVec3 ow = e.AngularVelocity;
            // Constant rate: the rotation of ow over dt, applied in the world frame before the
            // stored attitude.
            DQuat spin = DQuat.FromRotationVector(ow * dt);
            var b = new HistoryState {
                Ut = ut, Body = e.Body, Kind = e.Kind, AngularVelocity = ow,
                Attitude = (spin * e.Attitude).Normalized };
            if (e.Kind == HistoryKind.Surface)
            {
                // The position is spun by the same rotation as the attitude.
                b.Position     = spin.Rotate(e.Position);                 // rotates with the body
                b.Velocity     = DVec3.Cross(ow, b.Position);             // the body's own spin
            }
            else
            {
                Kepler(e.Position, e.Velocity, mu, dt, out b.Position, out b.Velocity);
            }
            return b;
        }

        public static HistoryState Interpolate(in HistoryEntry a, in HistoryEntry b, double ut)
        {
            double h = b.Ut - a.Ut;
            Hermite(a.Position, a.Velocity, b.Position, b.Velocity, h, ut - a.Ut,
                out DVec3 p, out DVec3 v);
            // The same fraction as the spline, used for attitude and angular velocity.
            double t = h > 0 ? (ut - a.Ut) / h : 0;
            var s = new HistoryState {
                Ut = ut, Body = a.Body, Kind = b.Kind, Position = p, Velocity = v,
                Attitude = DQuat.Slerp(a.Attitude, b.Attitude, t) };
            // Angular velocity is blended linearly, not along the slerp.
            s.AngularVelocity = a.AngularVelocity + (b.AngularVelocity - a.AngularVelocity) * t;
            return s;
        }

        // Whether two entries may be joined by a Hermite spline: a departure within the same body,
        // no more than HermiteMaxGapS apart.
        public static bool Hermite(in HistoryEntry a, in HistoryEntry b)
            => b.Reason == HistoryReason.Departure && a.Body == b.Body && b.Ut - a.Ut <= HermiteMaxGapS;

        // ---- the departure refusal ------------------------------------------------------------------

        // Has the truth left what this history believes. The prediction is extrapolated from `last`
        // to `now.Ut` and compared with what is actually there; attitude only when `checkAttitude`.
        public static bool Departs(in HistoryEntry last, double mu, in HistoryState now, bool checkAttitude)
        {
            HistoryState pred = Predict(last, mu, now.Ut);
            if ((pred.Position - now.Position).Magnitude > PositionToleranceM)
                return true;
            // Position is checked first and is enough alone; attitude only adds a second way to
            // depart.
            return checkAttitude && DQuat.AngleBetween(pred.Attitude, now.Attitude) > AngleToleranceRad;
        }

        // ---- bounds --------------------------------------------------------------------------------

        // The largest radius and speed the conic through (r0, v0) can reach within this body's sphere.
        // Open orbits are bounded by soiRadius alone.
        public static void ConicBound(DVec3 r0, DVec3 v0, double mu, double soiRadius,
                                      out double maxRadius, out double maxSpeed)
        {
            double r = r0.Magnitude;
            double v2 = DVec3.Dot(v0, v0);
            if (mu <= 0 || r <= 0)
            { maxRadius = double.PositiveInfinity; maxSpeed = Math.Sqrt(v2); return; }
            double energy = v2 / 2 - mu / r;
            double h = DVec3.Cross(r0, v0).Magnitude;
            // Clamped at zero so rounding cannot take the root of a negative number.
            double ecc = Math.Sqrt(Math.Max(0, 1 + 2 * energy * h * h / (mu * mu)));
            // Semi-latus rectum divided by 1 + e: the periapsis radius, where speed is highest.
            double p = h * h / (mu * (1 + ecc));
            // Unbound or open conics reach the SOI edge, so it is the only radius bound.
            if (energy >= 0 || ecc >= 1)
                maxRadius = soiRadius;
            else
            {
                double apoapsis = -mu / (2 * energy) * (1 + ecc);
                maxRadius = apoapsis > soiRadius ? soiRadius : apoapsis;
            }
            // Never below the current radius.
            maxRadius = Math.Max(maxRadius, r);
            // Vis-viva at periapsis; at least the current speed; infinite when periapsis is zero.
            maxSpeed = p > 0 ? Math.Max(Math.Sqrt(Math.Max(0, 2 * (energy + mu / p))), Math.Sqrt(v2))
                             : double.PositiveInfinity;
        }

        public static void HermiteBound(in HistoryEntry a, in HistoryEntry b,
                                        out double maxRadius, out double maxSpeed)
        {
            double h = b.Ut - a.Ut;
            DVec3 p0 = a.Position, p1 = b.Position;
            // Bezier control points of the Hermite cubic; the curve lies in their convex hull, so
            // their largest radius bounds it.
            DVec3 m0 = p0 + a.Velocity * (h / 3), m1 = p1 - b.Velocity * (h / 3);
            maxRadius = Math.Max(Math.Max(p0.Magnitude, m0.Magnitude), Math.Max(m1.Magnitude, p1.Magnitude));
            // Speed of the hull's middle leg, 3(m1 - m0)/h, one of the derivative's Bezier points.
            double midSpeed = h > 0 ? ((m1 - m0) * (3.0 / h)).Magnitude : 0;
            maxSpeed = Math.Max(Math.Max(a.Velocity.Magnitude, b.Velocity.Magnitude), midSpeed);
        }

        public static void EntryBound(in HistoryEntry e, in HistoryBody body,
                                      out double maxRadius, out double maxSpeed)
        {
            if (e.Kind == HistoryKind.Surface)
            {
                // A Surface position only rotates, so its radius is constant.
                maxRadius = e.Position.Magnitude;
                // The body's spin sweeps |w x R| every second.
                maxSpeed  = DVec3.Cross(e.AngularVelocity, e.Position).Magnitude;
            }
            else
                ConicBound(e.Position, e.Velocity, body.Mu, body.SoiRadius, out maxRadius, out maxSpeed);
        }

        // ---- the gate's statement --------------------------------------------------------------------

        // The light time across the system: the longest a propagated value may be extrapolated.
        public static double HorizonS(double systemDiameterM, double lightSpeed)
            => lightSpeed > 0 ? systemDiameterM / lightSpeed : double.PositiveInfinity;
    }
}
