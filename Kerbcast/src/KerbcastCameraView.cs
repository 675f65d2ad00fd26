/*
 * Plain data record for one camera view: identity fields, zoom and pan capability flags, field of
 * view and pan angles with their limits, boresight and position as separate float components, a
 * track mode and the owning Part, flagged obsolete in favor of the API type.
 */
using UnityEngine;

namespace Kerbcast
{
    [System.Obsolete("Use Kerbcast.Api.CameraView from Kerbcast.API.dll")]
    public sealed class KerbcastCameraView
    {
        public uint FlightId;
        public string Kind;

        public uint PartFlightId;
        public string CameraName;
        public string PartName;
        public string PartTitle;

        public bool SupportsZoom;
        public bool SupportsPan;

        public float Fov;
        public float FovMin;
        public float FovMax;

        public float PanYaw;
        public float PanPitch;
        public float PanYawMin;
        public float PanYawMax;
        public float PanPitchMin;
        public float PanPitchMax;

        public float BoresightX;
        public float BoresightY;
        public float BoresightZ;

        public float PositionX;
        public float PositionY;
        public float PositionZ;

        public int TrackMode;
        public Part Part;
    }
}
