/*
 * Propagates a body-relative position and velocity to any UT and supplies the shared math and
 * per-frame body data that this needs. A KeplerPath is built from a state vector, from classical
 * elements, or as a constant-acceleration path. TryAt then either evaluates the closed-form
 * quadratic or solves the universal-variable Kepler equation with Laguerre steps seeded by Guess,
 * and maps the result through Lagrange f and g coefficients. KinematicsWorld keeps one snapshot of
 * the FlightGlobals bodies and the Zup frame, refreshed by Now() whenever the frame count or UT
 * changes. Body, Of and ToWorld all answer from the most recent read.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Kerbcast
{
    /// <summary>
    /// The Zup basis: local vectors to world axes and back, with Y and Z swapped.
    /// </summary>
    internal readonly struct ZupFrame
    {
        public readonly DVec3 X, Y, Z; // body-relative inertial axes as basis vectors

        public ZupFrame(DVec3 x, DVec3 y, DVec3 z)
        {
            X = x; Y = y; Z = z;
        }

        public static ZupFrame Identity
        {
            get { return new ZupFrame(new DVec3(1.0, 0.0, 0.0), new DVec3(0.0, 1.0, 0.0), new DVec3(0.0, 0.0, 1.0)); }
        }

        /// <summary>
        /// A vector in the frame's axes into world.
        /// </summary>
        public DVec3 ToWorld(DVec3 v)
        {
            // The dot products project v onto the three axes, which is the transpose of FromLocal,
            // and then Y and Z trade places. With orthonormal axes this undoes FromWorld exactly;
            // under Identity it is only the swap, so (1,2,3) becomes (1,3,2).
            return new DVec3(DVec3.Dot(v, X), DVec3.Dot(v, Z), DVec3.Dot(v, Y));
        }

        public DVec3 FromWorld(DVec3 w)
        {
            return FromLocal(new DVec3(w.X, w.Z, w.Y));
        }

        public DVec3 FromLocal(DVec3 v)
        {
            return X * v.X + Y * v.Y + Z * v.Z;
        }
    }

    /// <summary>
    /// Body-relative propagation: a universal-variable Kepler solve, or a straight
    /// constant-acceleration path when Accelerated.
    /// </summary>
    internal struct KeplerPath
    {
        private const int MaxIterations = 50;
        /// <summary>
        /// Relative residual at which the solve counts as converged; the residual is the error
        /// divided by the summed magnitudes of the equation's terms, so it has no units.
        /// </summary>
        private const double ResidualUlps = 1.7763568394002505E-15;
        /// <summary>
        /// BestResidual and BestResidualS form the fallback test when the loop ends unconverged:
        /// relative residual at most 1e-10, and time error at most 1e-3 s plus 1e-9 s per second of
        /// dt.
        /// </summary>
        private const double BestResidual = 1e-10;
        private const double BestResidualS = 1e-3;
        /// <summary>
        /// Paths with |Alpha|·r0 at or below this are treated as parabolic by Guess.
        /// </summary>
        private const double NearParabolic = 1e-8;

        public DVec3 R0, V0;            // state at T0 in the referenced body's frame
        public double T0;               // the UT the state describes
        public double Mu;
        /// <summary>
        /// Positive for closed orbits, negative for hyperbolic ones. TryAt folds time by the period
        /// only when it is positive.
        /// </summary>
        public double Alpha;            // 1/a
        /// <summary>
        /// Whatever value each factory stores here is what SpeedOver returns for ballistic paths.
        /// TryFromState stores a speed bound, TryFromElements stores the true periapsis speed, and
        /// TryAccelerated stores the faster end of its window.
        /// </summary>
        public double PeriapsisSpeed;
        public DVec3 A0;                // constant acceleration when Accelerated
        public bool Accelerated;        // position R0 + V0*t + A0*t^2/2, velocity V0 + A0*t

        /// <summary>
        /// Caches filled by Make: |R0|, R0·V0/√Mu, √Mu, and the period (infinite unless Alpha &gt;
        /// 0). TryAccelerated fills only _r0, and TryAt rejects any path whose _r0 is not positive,
        /// including a default one.
        /// </summary>
        private double _r0, _sigma0, _sqrtMu, _period;

        /// <summary>
        /// From a position and velocity at a UT. The speed bound is the speed at the
        /// lower of periapsis and the body radius, never below the current speed.
        /// </summary>
        public static bool TryFromState(DVec3 position, DVec3 velocity, double ut, double mu,
            out KeplerPath path, double bodyRadius = 0)
        {
            path = default(KeplerPath);
            double r = position.Magnitude;
            if (!(mu > 0) || !(r > 0) || !Finite(position) || !Finite(velocity) || !Kinematics.Finite(ut))
                return false;
            double speedSquared = DVec3.Dot(velocity, velocity);
            // Vis-viva, 2/r − v²/μ, which gives 1/a.
            double alpha = 2.0 / r - speedSquared / mu;
            DVec3 h = DVec3.Cross(position, velocity);
            double semiLatus = DVec3.Dot(h, h) / mu;
            DVec3 eccentricity = position * (speedSquared / mu - 1.0 / r)
                               - velocity * (DVec3.Dot(position, velocity) / mu);
            double eccentricityMagnitude = eccentricity.Magnitude;
            // This is p/(1+e), the periapsis radius.
            double periapsisRadius = semiLatus / (1.0 + eccentricityMagnitude);
            // Takes periapsis, unless the body surface lies above it, and then takes the surface
            // radius, capped at r. Example: periapsis 500 km, radius 600 km and r 700 km give 600
            // km. With bodyRadius 0 the result is just the periapsis radius.
            double rMin = Math.Max(periapsisRadius, Math.Min(bodyRadius, r));
            // Energy conservation gives the speed at rMin. Max keeps it no lower than the current
            // speed. A radial path has h = 0, hence periapsis 0, and with no body radius it falls
            // back to the current speed.
            double speed = rMin > 0.0
                ? Math.Sqrt(Math.Max(speedSquared, speedSquared + 2.0 * mu * (1.0 / rMin - 1.0 / r)))
                : Math.Sqrt(speedSquared);
            path = Make(position, velocity, ut, mu, alpha, speed);
            return path.PeriapsisSpeed >= 0 && Kinematics.Finite(path.PeriapsisSpeed);
        }

        /// <summary>
        /// A constant-acceleration path; its speed bound is the larger speed at the two
        /// ends of the given window.
        /// </summary>
        public static bool TryAccelerated(DVec3 position, DVec3 velocity, DVec3 accel, double ut,
            double fromUt, double untilUt, out KeplerPath path)
        {
            path = default(KeplerPath);
            if (!(position.Magnitude > 0) || !Finite(position) || !Finite(velocity) || !Finite(accel)
                || !Kinematics.Finite(ut))
                return false;
            // Mu, Alpha and the cached Kepler terms stay zero, so only the quadratic branch of
            // TryAt is meaningful for this path.
            path = new KeplerPath {
                R0 = position, V0 = velocity, A0 = accel, T0 = ut,
                Accelerated = true, _r0 = position.Magnitude
            };
            // |V0 + A0·t| is convex in t, so its largest value over the window lies at one of the
            // two ends. A NaN bound makes SpeedOver return the field, which is still 0 at this
            // point.
            path.PeriapsisSpeed = path.SpeedOver(fromUt, untilUt);
            return Kinematics.Finite(path.PeriapsisSpeed);
        }

        /// <summary>
        /// The conic's periapsis and apoapsis radii; apoapsis is infinite when the orbit
        /// is open.
        /// </summary>
        public bool TryRadii(out double lowest, out double highest)
        {
            lowest = 0;
            highest = double.PositiveInfinity;
            // Ballistic only: an accelerated pose's conic is not conserved.
            if (Accelerated || !(Mu > 0)) return false;
            double speedSquared = DVec3.Dot(V0, V0);
            double r0 = R0.Magnitude;
            DVec3 h = DVec3.Cross(R0, V0);
            double semiLatus = DVec3.Dot(h, h) / Mu;
            DVec3 eccentricity = R0 * (speedSquared / Mu - 1.0 / r0)
                               - V0 * (DVec3.Dot(R0, V0) / Mu);
            double e = eccentricity.Magnitude;
            lowest = semiLatus / (1.0 + e);
            // Only e < 1 has a finite apoapsis. For e ≥ 1, highest keeps the infinity set above.
            if (e < 1.0) highest = semiLatus / (1.0 - e);
            return Kinematics.Finite(lowest) && !double.IsNaN(highest);
        }

        public double SpeedOver(double fromUt, double toUt)
        {
            // Ballistic paths ignore the window and return the stored bound.
            if (!Accelerated || double.IsNaN(fromUt) || double.IsNaN(toUt))
                return PeriapsisSpeed;
            return Math.Max((V0 + A0 * (fromUt - T0)).Magnitude, (V0 + A0 * (toUt - T0)).Magnitude);
        }

        /// <summary>
        /// From classical elements; the state is placed at periapsis and T0 is the
        /// periapsis passage time.
        /// </summary>
        public static bool TryFromElements(double incDeg, double e, double sma, double lanDeg, double argPeDeg,
            double meanAnomalyAtEpoch, double epoch, double mu, out KeplerPath path)
        {
            path = default(KeplerPath);
            // e = 1 is refused because the periapsis and mean-motion formulas below need a finite,
            // nonzero sma.
            if (!(mu > 0) || !(e >= 0) || e == 1.0 || !Kinematics.Finite(sma)
                || !Kinematics.Finite(meanAnomalyAtEpoch) || !Kinematics.Finite(epoch))
                return false;
            // The sign of sma must match the conic type, which keeps periapsis = sma(1−e)
            // positive. Example: e = 1.5 and sma = −1000 give a periapsis of 500.
            if (e < 1.0 ? !(sma > 0) : !(sma < 0))
                return false;
            DVec3 periapsisDir, velocityDir;
            Kinematics.OrbitalFrame(lanDeg * Kinematics.Deg2Rad, incDeg * Kinematics.Deg2Rad,
                argPeDeg * Kinematics.Deg2Rad, out periapsisDir, out velocityDir);
            double periapsis = sma * (1.0 - e);
            double periapsisSpeed = Math.Sqrt(mu * (1.0 + e) / periapsis);
            // |a³| lets the same formula serve hyperbolas. Dividing the mean anomaly by this rate
            // needs the mean anomaly in radians, while the three angles above are in degrees.
            double meanMotion = Math.Sqrt(mu / Math.Abs(sma * sma * sma));
            // T0 = epoch − M/n is the time of periapsis passage, the moment that matches the
            // periapsis state.
            path = Make(periapsisDir * periapsis, velocityDir * periapsisSpeed,
                epoch - meanAnomalyAtEpoch / meanMotion, mu, 1.0 / sma, periapsisSpeed);
            return Kinematics.Finite(path.T0) && Kinematics.Finite(periapsisSpeed);
        }

        private static KeplerPath Make(DVec3 r, DVec3 v, double t0, double mu, double alpha, double periapsisSpeed)
        {
            KeplerPath path = new KeplerPath {
                R0 = r, V0 = v, T0 = t0, Mu = mu, Alpha = alpha, PeriapsisSpeed = periapsisSpeed,
                _r0 = r.Magnitude, _sqrtMu = Math.Sqrt(mu)
            };
            // σ0 = r·v/√μ is the radial term of the universal Kepler equation that TryAt solves.
            path._sigma0 = DVec3.Dot(r, v) / path._sqrtMu;
            // 2π√(a³/μ), written with α = 1/a.
            path._period = alpha > 0 ? 2.0 * Math.PI / Math.Sqrt(mu * alpha * alpha * alpha) : double.PositiveInfinity;
            return path;
        }

        /// <summary>
        /// Position and velocity at a UT. Closed orbits are first folded to within half a
        /// period of T0.
        /// </summary>
        public bool TryAt(double ut, out DVec3 position, out DVec3 velocity)
        {
            position = default(DVec3);
            velocity = default(DVec3);
            if (!(_r0 > 0) || !Kinematics.Finite(ut)) return false;
            double dt = ut - T0;
            if (Accelerated)
            {
                position = R0 + V0 * dt + A0 * (0.5 * dt * dt);
                velocity = V0 + A0 * dt;
                return Finite(position) && Finite(velocity);
            }
            if (Alpha > 0)
            {
                // C#'s % keeps the sign of dt; the shift then brings dt into [−P/2, P/2]. Example:
                // with P = 100, dt = 260 becomes 60 and then −40, and dt = −260 becomes 40.
                dt %= _period;
                if (dt > _period * 0.5) dt -= _period;
                else if (dt < -_period * 0.5) dt += _period;
            }
            // An exact hit returns the stored state without iterating.
            if (dt == 0)
            {
                position = R0;
                velocity = V0;
                return true;
            }

            double alpha = Alpha;
            double r0 = _r0;
            double sigma0 = _sigma0;
            double sqrtMu = _sqrtMu;
            double oneMinusAlphaR0 = 1.0 - alpha * r0;
            double target = sqrtMu * dt;
            double chi = Guess(dt);
            double bestChi = chi;
            double bestResidual = double.PositiveInfinity;
            double bestError = double.PositiveInfinity;
            double lastStep = double.PositiveInfinity;
            bool converged = false;
            for (int iteration = 0; iteration < MaxIterations; iteration++)
            {
                double chi2 = chi * chi;
                double z = alpha * chi2;
                double stumpffC, stumpffS;
                Kinematics.Stumpff(z, out stumpffC, out stumpffS);
                double sigmaTerm = sigma0 * chi2 * stumpffC;
                double energyTerm = oneMinusAlphaR0 * chi2 * chi * stumpffS;
                double radiusTerm = r0 * chi;
                // Universal Kepler equation: σ0χ²C + (1−αr0)χ³S + r0χ − √μ·dt. Slope is its
                // derivative, which equals the radius at χ. Curvature is the second derivative.
                double error = sigmaTerm + energyTerm + radiusTerm - target;
                double slope = sigma0 * chi * (1.0 - z * stumpffS) + oneMinusAlphaR0 * chi2 * stumpffC + r0;
                double curvature = sigma0 * (1.0 - z * stumpffC) + oneMinusAlphaR0 * chi * (1.0 - z * stumpffS);
                double scale = Math.Abs(sigmaTerm) + Math.Abs(energyTerm) + Math.Abs(radiusTerm) + Math.Abs(target);
                double residual = scale > 0 ? Math.Abs(error) / scale : 0.0;
                if (!Kinematics.Finite(residual)) return false;
                // The best χ seen so far is kept for the fallback test, because Laguerre steps
                // need not reduce the residual monotonically.
                if (residual < bestResidual)
                {
                    bestResidual = residual;
                    bestChi = chi;
                    bestError = Math.Abs(error);
                }
                if (residual <= ResidualUlps)
                {
                    converged = true;
                    break;
                }
                // Laguerre step of order five.
                double root = Math.Sqrt(Math.Abs(16.0 * slope * slope - 20.0 * error * curvature));
                double denominator = slope + (slope >= 0 ? root : -root);
                if (denominator == 0 || !Kinematics.Finite(denominator)) break;
                double step = 5.0 * error / denominator;
                // Once the residual is already within BestResidual, a step that no longer shrinks
                // means the iteration has stalled at rounding level, so it stops.
                if (Math.Abs(step) >= lastStep && bestResidual <= BestResidual) break;
                lastStep = Math.Abs(step);
                chi -= step;
                if (!Kinematics.Finite(chi)) break;
            }
            if (!converged)
            {
                // error carries units of √μ·time, so dividing by √μ gives the time error in
                // seconds, which is checked against the tolerance.
                if (!(bestResidual <= BestResidual) || !(bestError / sqrtMu <= BestResidualS + 1e-9 * Math.Abs(dt)))
                    return false;
                chi = bestChi;
            }

            double chiSquared = chi * chi;
            double c, s;
            Kinematics.Stumpff(alpha * chiSquared, out c, out s);
            // Same expression as slope, evaluated at the final χ. A non-positive radius is
            // rejected because fDot and gDot divide by r.
            double r = sigma0 * chi * (1.0 - alpha * chiSquared * s) + oneMinusAlphaR0 * chiSquared * c + r0;
            if (!(r > 0)) return false;
            double chiCubed = chiSquared * chi;
            // Lagrange coefficients: position = f·R0 + g·V0 and velocity = ḟ·R0 + ġ·V0.
            double f = 1.0 - chiSquared * c / r0;
            double g = dt - chiCubed * s / sqrtMu;
            double fDot = sqrtMu / (r * r0) * chi * (alpha * chiSquared * s - 1.0);
            double gDot = 1.0 - chiSquared * c / r;
            position = R0 * f + V0 * g;
            velocity = R0 * fDot + V0 * gDot;
            return Finite(position) && Finite(velocity);
        }

        private double Guess(double dt)
        {
            bool notParabolic = Math.Abs(Alpha) * _r0 > NearParabolic;
            if (notParabolic && Alpha > 0)
                return _sqrtMu * Alpha * dt;
            if (notParabolic && Alpha < 0)
            {
                double a = 1.0 / Alpha;
                double sign = dt >= 0 ? 1.0 : -1.0;
                // Hyperbolic seed from a logarithmic estimate. If the ratio is not positive and
                // finite, the code drops to the general seed below.
                double ratio = -2.0 * Mu * Alpha * dt
                    / (_sigma0 * _sqrtMu + sign * Math.Sqrt(-Mu * a) * (1.0 - _r0 * Alpha));
                if (ratio > 0 && Kinematics.Finite(ratio))
                    return sign * Math.Sqrt(-a) * Math.Log(ratio);
            }
            // Keeping only the linear term r0χ = √μ·dt gives this seed; it is used near-parabolic
            // and as the fallback.
            return _sqrtMu * dt / _r0;
        }

        private static bool Finite(DVec3 v)
        {
            return Kinematics.Finite(v.X) && Kinematics.Finite(v.Y) && Kinematics.Finite(v.Z);
        }
    }

    internal static class Kinematics
    {
        public const double Deg2Rad = 0.017453292519943295;
        /// <summary>
        /// The speed threshold used by Resting, in m/s.
        /// </summary>
        public const double RestingMps = 1.0;

        public static bool Finite(double v)
        {
            return !double.IsNaN(v) && !double.IsInfinity(v);
        }

        /// <summary>
        /// Lifts a position radially so it lies no closer to the center than floorM.
        /// </summary>
        public static DVec3 NoLowerThan(DVec3 position, double floorM)
        {
            double r = position.Magnitude;
            // Returns the input unchanged when the floor is not positive, the radius is zero or
            // NaN, or the radius is already at or above the floor. Otherwise it scales radially,
            // so r = 90 with floor 100 becomes 100.
            if (!(floorM > 0) || !(r > 0) || !(r < floorM)) return position;
            return position * (floorM / r);
        }

        public static double ReadBackFloorM(in KinematicsBody body, DVec3 start, DVec3 startVelocity, double groundM)
        {
            double r = start.Magnitude;
            // A resting state uses its own radius as the floor. Otherwise the floor is the lower
            // of r and groundM, or NaN when groundM is not finite.
            if (Resting(in body, start, startVelocity)) return r;
            if (!Finite(groundM)) return double.NaN;
            return Math.Min(r, groundM);
        }

        /// <summary>
        /// True when the velocity differs from the spinning surface's by less than RestingMps.
        /// </summary>
        public static bool Resting(in KinematicsBody body, DVec3 position, DVec3 velocity)
        {
            double w = body.SpinDegPerS * Deg2Rad;
            // ω·ẑ × position, which takes Z as the spin axis. With SpinDegPerS 0 this reduces to a
            // plain speed test below 1 m/s.
            DVec3 surface = new DVec3(-w * position.Y, w * position.X, 0.0);
            return (velocity - surface).Magnitude < RestingMps;
        }

        /// <summary>
        /// Unit vectors toward periapsis and along the periapsis velocity.
        /// </summary>
        public static void OrbitalFrame(double lan, double inc, double argPe, out DVec3 x, out DVec3 y)
        {
            double cosLan = Math.Cos(lan), sinLan = Math.Sin(lan);
            double cosInc = Math.Cos(inc), sinInc = Math.Sin(inc);
            double cosArg = Math.Cos(argPe), sinArg = Math.Sin(argPe);
            // The first two columns of the rotation by LAN, inclination and argument of periapsis.
            // Both are unit vectors. The angles are in radians.
            x = new DVec3(cosLan * cosArg - sinLan * cosInc * sinArg,
                          sinLan * cosArg + cosLan * cosInc * sinArg,
                          sinInc * sinArg);
            y = new DVec3(-cosLan * sinArg - sinLan * cosInc * cosArg,
                          -sinLan * sinArg + cosLan * cosInc * cosArg,
                          sinInc * cosArg);
        }

        /// <summary>
        /// C(z) = (1−cos√z)/z and S(z) = (√z−sin√z)/√z³, with cosh and sinh for negative z.
        /// </summary>
        public static void Stumpff(double z, out double c, out double s)
        {
            if (z > 0.1)
            {
                double root = Math.Sqrt(z);
                c = (1.0 - Math.Cos(root)) / z;
                s = (root - Math.Sin(root)) / (root * z);
                return;
            }
            if (z < -0.1)
            {
                double root = Math.Sqrt(-z);
                c = (Math.Cosh(root) - 1.0) / -z;
                s = (Math.Sinh(root) - root) / (root * -z);
                return;
            }
            // Within |z| ≤ 0.1 the closed forms lose digits to cancellation. The series C =
            // Σ(−z)^k/(2k+2)! and S = Σ(−z)^k/(2k+3)! is summed over eight terms instead, so z = 0
            // gives C = 1/2 and S = 1/6.
            double cTerm = 0.5;
            double sTerm = 1.0 / 6.0;
            c = cTerm;
            s = sTerm;
            for (int k = 1; k < 8; k++)
            {
                cTerm *= -z / ((2 * k + 1) * (2 * k + 2));
                sTerm *= -z / ((2 * k + 2) * (2 * k + 3));
                c += cTerm;
                s += sTerm;
            }
        }

        /// <summary>
        /// Position uncertainty after dt: the starting radius, a steady drift, and an
        /// acceleration whose speed is capped at speedCapMps.
        /// </summary>
        public static double UncertaintyAt(double r0, double rateMps, double accelMps2, double speedCapMps, double dt)
        {
            if (!(dt > 0)) return r0;
            // After dt passes cap/accel, the speed stops growing. Example: accel 10, cap 100 and
            // dt 20 give 100·20 − 100²/20 = 1500, which is 500 m while accelerating plus 1000 m at
            // the cap.
            double accelerated = accelMps2 > 0 && dt > speedCapMps / accelMps2
                ? speedCapMps * dt - speedCapMps * speedCapMps / (2.0 * accelMps2)
                : 0.5 * accelMps2 * dt * dt;
            return r0 + rateMps * dt + accelerated;
        }

        public static bool TooUncertain(double uncertaintyM, double radiusM, double marginM, double rangeM, double fovMaxDeg)
        {
            // Zero, negative or NaN uncertainty, or a NaN range, never counts as too uncertain.
            // Uncertainty reaching the range always does.
            if (!(uncertaintyM > 0) || double.IsNaN(rangeM)) return false;
            if (uncertaintyM >= rangeM) return true;
            // Framing is checked with the radius grown by the uncertainty and the range shrunk by
            // it.
            return !CommandCameraMath.FramingFits(radiusM + uncertaintyM + marginM, rangeM - uncertaintyM, fovMaxDeg);
        }
    }

    internal sealed class KinematicsWorld
    {
        /// <summary>
        /// A single instance shared by every caller. _frame −1 and _ut NaN make the first Now()
        /// always read.
        /// </summary>
        private static readonly KinematicsWorld Shared = new KinematicsWorld();
        private readonly List<CelestialBody> _bodies = new List<CelestialBody>();
        /// <summary>
        /// Index-aligned with _bodies. A null body or an unknown lookup yields a default entry with
        /// Known false.
        /// </summary>
        private KinematicsBody[] _table = new KinematicsBody[0];
        private int _frame = -1;
        private double _ut = double.NaN;

        public ZupFrame Zup { get; private set; } = ZupFrame.Identity;

        public static KinematicsWorld Now()
        {
            double ut = Planetarium.GetUniversalTime();
            // Repeated calls within one frame at the same UT reuse the snapshot.
            if (Shared._frame != Time.frameCount || Shared._ut != ut) Shared.Read(ut);
            return Shared;
        }

        /// <summary>
        /// By FlightGlobals index, among the bodies of the last read.
        /// </summary>
        public CelestialBody Body(int index)
        {
            if (index < 0) return null;
            // Fast path when list position equals flightGlobalsIndex. Otherwise a linear scan
            // runs, and negative or unmatched indices give null.
            if (index < _bodies.Count && _bodies[index] != null && _bodies[index].flightGlobalsIndex == index)
                return _bodies[index];
            for (int i = 0; i < _bodies.Count; i++)
                if (_bodies[i] != null && _bodies[i].flightGlobalsIndex == index) return _bodies[i];
            return null;
        }

        public KinematicsBody Of(CelestialBody body)
        {
            int i = body != null ? _bodies.IndexOf(body) : -1;
            return i >= 0 ? _table[i] : new KinematicsBody();
        }

        public KinematicsBody Of(int index)
        {
            return Of(Body(index));
        }

        /// <summary>
        /// Body-relative offset to a world position.
        /// </summary>
        public DVec3 ToWorld(CelestialBody body, DVec3 offset)
        {
            Vector3d p = body.position;
            return new DVec3(p.x, p.y, p.z) + Zup.ToWorld(offset);
        }

        private void Read(double ut)
        {
            _frame = Time.frameCount;
            _ut = ut;
            _bodies.Clear();
            List<CelestialBody> flight = FlightGlobals.Bodies;
            if (flight != null) _bodies.AddRange(flight);
            // The table is reallocated only when the count changes. Every slot is rewritten below
            // either way.
            if (_table.Length != _bodies.Count) _table = new KinematicsBody[_bodies.Count];

            Planetarium.CelestialFrame f = Planetarium.Zup;
            ZupFrame zup = new ZupFrame(D(f.X), D(f.Y), D(f.Z));
            Zup = zup;
            for (int i = 0; i < _bodies.Count; i++)
            {
                CelestialBody body = _bodies[i];
                if (body == null) { _table[i] = new KinematicsBody(); continue; }
                Planetarium.CelestialFrame g = body.BodyFrame;
                // Axes go through the same Zup frame via FromLocal. AxesUt stamps this read's UT
                // so that SurfaceAt and LatLonOf rotate the spin from it. Non-rotating bodies get
                // spin 0.
                _table[i] = new KinematicsBody {
                    Known = true, Mu = body.gravParameter, Radius = body.Radius,
                    AxisX = zup.FromLocal(D(g.X)), AxisY = zup.FromLocal(D(g.Y)), AxisZ = zup.FromLocal(D(g.Z)),
                    SpinDegPerS = body.rotates ? 360.0 * body.rotPeriodRecip : 0.0,
                    AxesUt = ut
                };
            }
        }

        private static DVec3 D(Vector3d v)
        {
            return new DVec3(v.x, v.y, v.z);
        }
    }
}
