using System;

namespace Kerbcast
{
    internal static class PictureBoundary
    {
        public const double FrameS = 1.0 / 60.0;
        public const double ReturnFraction = 0.9;
        public const double ProxyM = 5.0e4;

        /// <summary>
        /// Distance light covers in one 60 Hz frame. For example, c = 3e8 gives 5e6 m.
        /// </summary>
        public static double BoundaryM(double lightSpeed) { return lightSpeed * FrameS; }

        public static bool Hidden(bool wasHidden, double farthestM, double lightSpeed)
        {
            if (double.IsNaN(farthestM) || double.IsInfinity(farthestM)
                || farthestM < 0.0) return true;
            double boundary = BoundaryM(lightSpeed);
            if (farthestM > boundary) return true;
            // Hysteresis: a hidden picture returns only below 90% of the boundary, so it does not
            // flicker at the edge.
            return wasHidden && farthestM >= ReturnFraction * boundary;
        }

        /// <summary>
        /// Moves a point from the live pose into the drawn pose.
        /// </summary>
        public static DVec3 Carry(DVec3 point, DVec3 livePivot, DQuat liveRotation,
                                  DVec3 drawnPivot, DQuat drawnRotation)
        {
            return drawnPivot + Turn(liveRotation, drawnRotation).Rotate(point - livePivot);
        }

        public static DQuat Turn(DQuat liveRotation, DQuat drawnRotation)
        {
            return (drawnRotation * liveRotation.Conjugate).Normalized;
        }

        /// <summary>
        /// Whether any of a body's terrain lies within a far plane: its nearest surface point is
        /// no farther than <paramref name="farM"/>.
        /// </summary>
        public static bool TerrainInReach(double distanceM, double terrainRadiusM, double farM)
        {
            return distanceM - terrainRadiusM <= farM;
        }

        /// <summary>
        /// A world direction in the axes of a body turned by <paramref name="bodyRotation"/>.
        /// </summary>
        public static DVec3 LightInBodyAxes(DQuat bodyRotation, DVec3 world)
        {
            return bodyRotation.Normalized.Conjugate.Rotate(world);
        }

        /// <summary>
        /// How far back a body is turned: the light time from its near surface to the lens, as a
        /// negative dt. For example, 3.006e8 m from a body of radius 6e5 m at c = 3e8 gives -1 s.
        /// </summary>
        public static double SpinBackS(double distanceM, double radiusM, double lightSpeed)
        {
            return -Math.Max(0.0, distanceM - radiusM) / lightSpeed;
        }

        public static DVec3 PartAt(DVec3 partLocal, DVec3 comLocal,
                                   DVec3 drawnCom, DQuat drawnRotation)
        {
            return drawnCom + drawnRotation.Rotate(partLocal - comLocal);
        }

        /// <summary>
        /// Points past 50 km are pulled in along the view ray, and scale shrinks them to keep their
        /// on-screen size. For example, at 100 km the scale is 0.5.
        /// </summary>
        public static DVec3 Proxy(DVec3 eye, DVec3 at, out double scale)
        {
            DVec3 off = at - eye;
            double d = off.Magnitude;
            scale = 1.0;
            if (!(d > ProxyM)) return at;
            scale = ProxyM / d;
            return eye + off * scale;
        }
    }
}
