using System;

namespace Kerbcast
{
    // Shared vector for the pure-logic layer. double components so one type
    // serves body-fixed metres (~6e5) and ECEF metres (~6e6) without float
    // rounding. No Unity dependency (testable outside KSP).
    public readonly struct DVec3
    {
        public readonly double X, Y, Z;

        public DVec3(double x, double y, double z)
        {
            X = x; Y = y; Z = z;
        }

        public static DVec3 operator +(DVec3 a, DVec3 b) => new DVec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static DVec3 operator -(DVec3 a, DVec3 b) => new DVec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static DVec3 operator *(DVec3 a, double s) => new DVec3(a.X * s, a.Y * s, a.Z * s);

        public double Magnitude => Math.Sqrt(X * X + Y * Y + Z * Z);

        public DVec3 Normalized
        {
            get
            {
                var m = Magnitude;
                // A zero vector normalises to zero rather than to NaN components, so a zero
                // direction never spreads NaN.
                return m > 0 ? new DVec3(X / m, Y / m, Z / m) : new DVec3(0, 0, 0);
            }
        }

        public static double Dot(DVec3 a, DVec3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        /// <summary>
        /// Right-handed component form: Cross of the x and y unit vectors gives z.
        /// </summary>
        public static DVec3 Cross(DVec3 a, DVec3 b) =>
            new DVec3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        public override string ToString() => $"({X:F1},{Y:F1},{Z:F1})";
    }
}
