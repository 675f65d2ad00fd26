using System;

namespace Kerbcast.Api
{
    /// <summary>
    /// A double-precision vector, in metres or metres per second as each caller says. A plain
    /// value, so nothing here names a live Unity object.
    /// </summary>
    public struct Vec3d
    {
        public double X;
        public double Y;
        public double Z;

        public Vec3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>Whether every component is a finite number.</summary>
        public bool IsFinite => Finite(X) && Finite(Y) && Finite(Z);

        public double Magnitude => Math.Sqrt(X * X + Y * Y + Z * Z);

        /// <summary>Neither NaN nor an infinity.</summary>
        public static bool Finite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);
    }

    /// <summary>A double-precision rotation quaternion (X, Y, Z, W).</summary>
    public struct Quatd
    {
        public double X;
        public double Y;
        public double Z;
        public double W;

        public bool IsFinite => Vec3d.Finite(X) && Vec3d.Finite(Y) && Vec3d.Finite(Z) && Vec3d.Finite(W);
    }
}
