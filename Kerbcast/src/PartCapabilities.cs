namespace Kerbcast;

using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Camera pan capabilities for known parts, looked up by part name.
/// </summary>
internal static class PartCapabilities {
    /// <summary>
    /// All fields are default, so SupportsPan is false and the names are null.
    /// </summary>
    public static readonly PanCapability None = default;

    /// <summary>
    /// Ordinal comparison, so part names must match in exact case.
    /// </summary>
    private static readonly Dictionary<string, PanCapability> Table
        = new Dictionary<string, PanCapability>(System.StringComparer.Ordinal) {
        // Yaw-only turret.
        ["DC.TurretCam"] = new PanCapability {
            YawMin = -135f, YawMax =  135f,
            PitchMin =  0f,  PitchMax = 0f,
            SlewDegPerSec = 90f, PanRateDegPerSec = 25f,
            YawTransformName = "TopJoint",
            PitchTransformName = "",   // single-axis yaw - no pitch joint.
            CameraMountLocal = new Vector3(0.047f, 0.046f, -0.2f),
            YawInvert = false,
            FovMaxCap = 70f,
        },
        // Launch camera: yaw and pitch on the same transform, with no camera mount offset.
        ["hc.launchcam"] = new PanCapability {
            YawMin = -180f, YawMax =  180f,
            PitchMin = -45f, PitchMax = 60f,
            SlewDegPerSec = 90f, PanRateDegPerSec = 25f,
            YawTransformName = "hc_launchcam", PitchTransformName = "hc_launchcam",
            YawBaseTransformName = "hc_launchbase",
            PitchPivotLocalY = 0.3f,
        },
    };

    public static PanCapability ForPart(string partName) {
        // A null or empty name returns None without a lookup or a log line.
        if (string.IsNullOrEmpty(partName)) return None;
        bool hit = Table.TryGetValue(partName, out var c);
        // This logs on every call while debug logging is on, so it can be frequent.
        if (KerbcastSettings.DebugCameraLogging)
            Debug.Log($"[Kerbcast] PartCapabilities.ForPart('{partName}') {(hit ? "matched" : "no match")}");
        return hit ? c : None;
    }
}
