/*
 * Per-part pan limits, rates and joint transform names, with default zoom rates alongside.
 */
namespace Kerbcast;

using UnityEngine;

internal struct PanCapability {
    public float YawMin;
    public float YawMax;
    public float PitchMin;
    public float PitchMax;
    public float SlewDegPerSec;
    public float PanRateDegPerSec;
    public string YawTransformName;
    public string PitchTransformName;
    public string YawBaseTransformName;
    public float PitchPivotLocalY;
    public Vector3? CameraMountLocal;
    public bool YawInvert;
    public float? FovMaxCap;

    /// <summary>
    /// An all-default value has zero ranges and reports no pan; a yaw-only entry with pitch 0 to 0
    /// still qualifies.
    /// </summary>
    public bool SupportsPan => YawMin != YawMax || PitchMin != PitchMax;
}

internal struct ZoomCapability {
    public float ZoomRateDegPerSec;
    public float FovSlewDegPerSec;

    public static ZoomCapability Default =>
        new ZoomCapability { ZoomRateDegPerSec = 20f, FovSlewDegPerSec = 60f };
}
