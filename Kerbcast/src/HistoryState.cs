using System;
using UnityEngine;

namespace Kerbcast
{
    // A double-precision quaternion for attitudes and rotations.
    internal readonly struct DQuat
    {
        public readonly double X, Y, Z, W;
        public DQuat(double x, double y, double z, double w) { X = x; Y = y; Z = z; W = w; }

        /// <summary>
        /// The fallback for a zero-length quaternion in Normalized.
        /// </summary>
        public static DQuat Identity => new DQuat(0, 0, 0, 1);

        /// <summary>
        /// Hamilton product: applying a*b to a vector rotates by b first, then by a.
        /// </summary>
        public static DQuat operator *(DQuat a, DQuat b) => new DQuat(
            a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
            a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
            a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W,
            a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);

        /// <summary>
        /// The inverse only for a unit quaternion.
        /// </summary>
        public DQuat Conjugate => new DQuat(-X, -Y, -Z, W);

        public DQuat Normalized
        {
            get
            {
                double m = Math.Sqrt(X * X + Y * Y + Z * Z + W * W);
                // A zero quaternion becomes Identity rather than dividing by zero into NaN.
                return m > 0 ? new DQuat(X / m, Y / m, Z / m, W / m) : Identity;
            }
        }

        // Rotates v by this (unit) quaternion:
        //   t = 2 q_v x v,  r = v + W t + q_v x t
        public DVec3 Rotate(DVec3 v)
        {
            // Assumes a unit quaternion; a non-unit one also scales v.
            DVec3 q = new DVec3(X, Y, Z);
            DVec3 t = DVec3.Cross(q, v) * 2;
            return v + t * W + DVec3.Cross(q, t);
        }

        // Exact rotation about w.Normalized by w.Magnitude radians. The tiny
        // branch avoids dividing by a vanishing magnitude.
        public static DQuat FromRotationVector(DVec3 w)
        {
            double m = w.Magnitude;
            // Below 1e-15 radians, sin(m/2)/m is taken as 1/2 and the result renormalised.
            if (m < 1e-15)
                return new DQuat(w.X * 0.5, w.Y * 0.5, w.Z * 0.5, 1).Normalized;
            double s = Math.Sin(m * 0.5) / m;
            return new DQuat(w.X * s, w.Y * s, w.Z * s, Math.Cos(m * 0.5));
        }

        // The rotation carrying `from` onto `to`, returned as a rotation vector
        // (axis times angle, radians): q_to = Exp(v) · q_from. The shorter way
        // round is taken, so the angle lies in [0, π].
        public static DVec3 RotationVector(DQuat from, DQuat to)
        {
            // Normalised so float-stored attitudes that drifted from unit length still give a
            // clean angle.
            DQuat d = (to * from.Conjugate).Normalized;
            if (d.W < 0)
                d = new DQuat(-d.X, -d.Y, -d.Z, -d.W);   // shortest way round
            double s = Math.Sqrt(d.X * d.X + d.Y * d.Y + d.Z * d.Z);
            // Near identity the vector part is about half the rotation vector, so doubling it
            // avoids 0/0.
            if (s < 1e-15)
                return new DVec3(d.X * 2, d.Y * 2, d.Z * 2);
            double angle = 2 * Math.Atan2(s, d.W);     // [0, π]
            return new DVec3(d.X, d.Y, d.Z) * (angle / s);
        }

        public static double AngleBetween(DQuat a, DQuat b)
        {
            // AbsDot rather than Dot: q and -q are the same rotation.
            double d = Math.Abs(a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W);
            // Rounding can push d just above 1, where Acos would return NaN.
            return d >= 1 ? 0 : 2 * Math.Acos(d);
        }

        public static DQuat Slerp(DQuat a, DQuat b, double s)
        {
            double d = a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W;
            // Flipping b keeps the blend on the arc of at most 180 degrees.
            if (d < 0) { b = new DQuat(-b.X, -b.Y, -b.Z, -b.W); d = -d; }   // shortest way
            // Near parallel, sin(th) tends to zero and the weights would blow up, so a normalised
            // lerp is used.
            if (d > 0.9999995)                                              // near-parallel: lerp
                return new DQuat(a.X + (b.X - a.X) * s, a.Y + (b.Y - a.Y) * s,
                    a.Z + (b.Z - a.Z) * s, a.W + (b.W - a.W) * s).Normalized;
            double th = Math.Acos(d), sn = Math.Sin(th);
            // With s = 0 this gives a, with s = 1 it gives b (or -b after the flip, the same
            // rotation).
            double wa = Math.Sin((1 - s) * th) / sn, wb = Math.Sin(s * th) / sn;
            return new DQuat(a.X * wa + b.X * wb, a.Y * wa + b.Y * wb,
                a.Z * wa + b.Z * wb, a.W * wa + b.W * wb);
        }
    }

    // One stored entry of a vessel's history. Time, position and velocity are
    // doubles; attitude and angular rate are stored as floats.
    internal struct HistoryEntry
    {
        /// <summary>
        /// Universal time in seconds.
        /// </summary>
        public double Ut;
        public double Rx, Ry, Rz;            // body frame, packed from DVec3
        public double Vx, Vy, Vz;            // velocity; for Surface, the angular velocity instead
        /// <summary>
        /// Floats: a unit quaternion needs no more than float precision in attitude.
        /// </summary>
        public float  Qx, Qy, Qz, Qw;        // body→world
        public float  Wx, Wy, Wz;            // angular velocity, rad/s
        /// <summary>
        /// The body's flightGlobalsIndex, as in HistoryState.
        /// </summary>
        public int    Body;
        public HistoryKind   Kind;
        public HistoryReason Reason;

        public DVec3 Position => new DVec3(Rx, Ry, Rz);

        // Linear velocity. For Surface it is derived from the stored angular
        // velocity crossed with the position.
        public DVec3 Velocity => Kind == HistoryKind.Surface ? DVec3.Cross(new DVec3(Vx, Vy, Vz), Position)
                                                             : new DVec3(Vx, Vy, Vz);

        public DQuat Attitude => new DQuat(Qx, Qy, Qz, Qw);

        // Angular velocity. For Surface it is read from the Vx, Vy, Vz slots,
        // where ToEntry stores it.
        public DVec3 AngularVelocity => Kind == HistoryKind.Surface ? new DVec3(Vx, Vy, Vz)
                                                                    : new DVec3(Wx, Wy, Wz);
    }

    // What the vessel is believed to be doing at one Ut, in full precision,
    // before it is packed into a HistoryEntry.
    internal struct HistoryState
    {
        public double     Ut;
        public int        Body;              // CelestialBody.flightGlobalsIndex
        public HistoryKind Kind;
        public DVec3      Position;          // body frame
        public DVec3      Velocity;
        public DQuat      Attitude;          // body -> world
        public DVec3      AngularVelocity;   // rad/s

        public HistoryEntry ToEntry(HistoryReason reason)
        {
            // Normalised before the float cast, so a drifted product is not stored as-is.
            DQuat q   = Attitude.Normalized;                // accumulated products drift
            // A Surface entry keeps its angular velocity in double precision in the velocity
            // slots; Velocity then rebuilds the linear speed from it.
            DVec3 w   = Kind == HistoryKind.Surface ? AngularVelocity : Velocity;
            return new HistoryEntry {
                Ut = Ut, Body = Body, Kind = Kind, Reason = reason,
                Rx = Position.X, Ry = Position.Y, Rz = Position.Z,
                Vx = w.X, Vy = w.Y, Vz = w.Z,
                Qx = (float)q.X, Qy = (float)q.Y, Qz = (float)q.Z, Qw = (float)q.W,
                Wx = (float)AngularVelocity.X, Wy = (float)AngularVelocity.Y, Wz = (float)AngularVelocity.Z };
        }
    }
}
