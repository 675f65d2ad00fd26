namespace Kerbcast;

using System;

/// <summary>
/// The yaw and pitch angles, in degrees, that point along a requested local direction.
/// </summary>
public static class PanAim {
    public static void YawPitch(Vec3 restLocalDir, out float yaw, out float pitch) {
        var d = restLocalDir.Normalized;
        // The clamp keeps Asin in its domain when rounding pushes Y just past ±1.
        double s = d.Y < -1 ? -1 : d.Y > 1 ? 1 : d.Y;
        pitch = (float)(Math.Asin(s) * 180 / Math.PI);
        yaw = (float)(Math.Atan2(d.X, d.Z) * 180 / Math.PI);
    }
}
