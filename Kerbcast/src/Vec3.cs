/*
 * Immutable double-precision 3D vector with length and normalization.
 */
namespace Kerbcast;

using System;

public readonly struct Vec3 {
    public readonly double X, Y, Z;

    public Vec3(double x, double y, double z) { X = x; Y = y; Z = z; }

    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

    public Vec3 Normalized {
        get {
            double l = Length;
            // Vectors shorter than 1e-9 come back unchanged rather than divided by a near-zero
            // length.
            return l < 1e-9 ? this : new Vec3(X / l, Y / l, Z / l);
        }
    }
}
