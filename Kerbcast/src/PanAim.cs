using System;
using UnityEngine;

namespace Kerbcast
{
    /// <summary>
    /// Double-precision, immutable, with no engine types, so PanAim runs without Unity.
    /// </summary>
    public readonly struct Vec3
    {
        public readonly double X;
        public readonly double Y;
        public readonly double Z;

        public Vec3(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        // A near-zero vector is returned as it is.
        public Vec3 Normalized
        {
            get
            {
                double length = Length;
                // A near-zero vector comes back unscaled, so YawPitch reads it as yaw 0, pitch 0.
                return length < 1e-9 ? this : new Vec3(X / length, Y / length, Z / length);
            }
        }
    }

    // Pan/zoom re-aim geometry. Pure: no transforms, no engine state, only the small value types the resolver consumes.
    public static class PanAim
    {
        // The local-space direction as pan/tilt angles. (0,0,1)=dead ahead -> (0,0); (1,0,0) -> yaw 90; (0,1,0) -> pitch 90.
        public static void YawPitch(Vec3 restLocalDir, out float yaw, out float pitch)
        {
            Vec3 d = restLocalDir.Normalized;
            double x = d.X, y = d.Y, z = d.Z;
            // Clamp before ASin: a direction whose y lands a float epsilon past ±1 would give NaN.
            double ys = y < -1.0 ? -1.0 : (y > 1.0 ? 1.0 : y);
            pitch = (float)(Math.Asin(ys) * 180.0 / Math.PI);
            // Atan2 takes x first, so +x is yaw +90 and -z is yaw 180. Yaw lies in (-180, 180] and
            // pitch in [-90, 90].
            yaw = (float)(Math.Atan2(x, z) * 180.0 / Math.PI);
        }
    }

    // Which apparatus a camera part couples. Yaw is the azimuth axis, pitch the altitude axis; an equal pair is locked.
    // A part absent from the table is fixed.
    internal struct PanCapability
    {
        public float YawMin, YawMax, PitchMin, PitchMax, SlewDegPerSec, PanRateDegPerSec;
        public string YawTransformName;        // "TopJoint"/"hc_launchcam"; empty is a locked axis
        public string PitchTransformName;
        public string YawBaseTransformName;
        public float PitchPivotLocalY;
        public Vector3? CameraMountLocal;
        public bool YawInvert;
        public float? FovMaxCap;

        /// <summary>
        /// Either axis with a range enables pan. The turret camera has yaw only.
        /// </summary>
        public bool SupportsPan => YawMin != YawMax || !(PitchMin == PitchMax);
    }

    // Zoom rates in degrees of FOV per second, a separate axis from pan rate.
    internal struct ZoomCapability
    {
        public float ZoomRateDegPerSec;
        public float FovSlewDegPerSec;

        /// <summary>
        /// A new value on every read, so edits never leak between callers.
        /// </summary>
        public static ZoomCapability Default => new ZoomCapability { ZoomRateDegPerSec = 20f, FovSlewDegPerSec = 60f };
    }

    internal static class PartCapabilities
    {
        // All bounds equal: no pan.
        public static readonly PanCapability None = new PanCapability();

        /// <summary>
        /// Ordinal comparison: part names must match exactly, case included.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, PanCapability> Table =
            new System.Collections.Generic.Dictionary<string, PanCapability>(System.StringComparer.Ordinal)
            {
                ["DC.TurretCam"] = new PanCapability
                {
                    YawMin = -135f, YawMax = 135f, PitchMin = 0f, PitchMax = 0f,
                    SlewDegPerSec = 90f, PanRateDegPerSec = 25f,
                    YawTransformName = "TopJoint", PitchTransformName = "",
                    CameraMountLocal = new Vector3(0.047f, 0.046f, -0.2f), YawInvert = false,
                    FovMaxCap = 70f
                },

                ["hc.launchcam"] = new PanCapability
                {
                    YawMin = -180f, YawMax = 180f, PitchMin = -45f, PitchMax = 60f,
                    SlewDegPerSec = 90f, PanRateDegPerSec = 25f,
                    YawTransformName = "hc_launchcam", PitchTransformName = "hc_launchcam", YawBaseTransformName = "hc_launchbase",
                    PitchPivotLocalY = 0.3f
                },
            };

        // Empty or unknown names return PanCapability.None.
        public static PanCapability ForPart(string partName)
        {
            // Null or empty names return None without logging.
            if (string.IsNullOrEmpty(partName)) return None;
            bool matched = Table.TryGetValue(partName, out var capability);
            if (KerbcastSettings.DebugCameraLogging) Debug.Log("[Kerbcast] PartCapabilities.ForPart('" + partName + "') " + (matched ? "matched" : "no match"));
            // PanCapability is a struct, so the caller gets a copy and cannot alter the table.
            return matched ? capability : None;
        }
    }
}
