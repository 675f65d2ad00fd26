/*
 * Builds a camera basis and angular pixel sizes for culling. Forward and up become orthonormal
 * axes, tangents come from the vertical field of view, and off-axis pixel angle shrinks by the
 * squared cosine, floored at the frame corner.
 */
using System;

namespace Kerbcast
{
    internal struct CullView
    {
        public DVec3 Eye;
        public DVec3 Forward;
        public DVec3 Right;
        public DVec3 Up;
        public double TanHalfH;
        public double TanHalfV;
        public double RadPerPx;
        public double MinRadPerPx;
        private double _cornerCos;

        public double RadPerPxToward(DVec3 direction)
        {
            double c = DVec3.Dot(direction.Normalized, Forward);
            if (c < _cornerCos) c = _cornerCos;
            return RadPerPx * c * c;
        }

        public static CullView Of(DVec3 eye, DVec3 forward, DVec3 up, double fovDeg, double aspect, int rows)
        {
            DVec3 f = forward.Normalized;
            DVec3 r = DVec3.Cross(up, f).Normalized;
            DVec3 u = DVec3.Cross(f, r);
            double tanV = System.Math.Tan(fovDeg * System.Math.PI / 360.0);
            double tanH = tanV * aspect;
            // Centre pixel angle: the image height 2·tanV split over rows clamped to at least 1;
            // for example 90° over 1000 rows gives 0.002 rad.
            double radPerPx = 2.0 * tanV / System.Math.Max(1, rows);
            // Cosine of the angle to a frame corner, whose unnormalised direction is (tanH, tanV,
            // 1).
            double cornerCos = 1.0 / System.Math.Sqrt(1.0 + tanH * tanH + tanV * tanV);
            return new CullView { Eye = eye, Forward = f, Right = r, Up = u,
                TanHalfV = tanV, TanHalfH = tanH, RadPerPx = radPerPx,
                MinRadPerPx = radPerPx * cornerCos * cornerCos, _cornerCos = cornerCos };
        }
    }
}
