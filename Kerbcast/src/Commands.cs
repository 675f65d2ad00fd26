/*
 * Declares the data a command camera works with: what it aims at, where it stands, which create,
 * destroy or aim request it gets, its clip distances, and the viewer's last received controls.
 */
namespace Kerbcast
{
    public enum CommandAimKind
    {
        Vessel = 0,
        Orbit = 1,
        Surface = 2,
        PositionAt = 3,
        Direction = 4,
    }

    /// <summary>
    /// Mid and far each carry a flag with their own near and far distances; the near stage carries
    /// only its far distance.
    /// </summary>
    public struct CommandClipPlan
    {
        public bool MidActive;
        public float MidNear;
        public float MidFar;
        public bool FarRender;
        public float FarNear;
        public float FarFar;
        public float NearFar;
        public bool Split;
    }

    internal enum CommandRequestOp
    {
        Create = 0,
        Destroy = 1,
        Aim = 2,
    }

    public enum CommandVantageKind
    {
        LaunchSite = 0,
        Station = 1,
        Surface = 2,
        Vessel = 3,
    }

    /// <summary>The viewer's controls as last received; a null field was not sent.</summary>
    public struct ControlSnapshot
    {
        public uint FieldsPresent;
        public bool Subscribed;
        /// <summary>
        /// LayersMask is a plain uint rather than nullable like the fields below, so HasLayers
        /// marks whether a mask was sent.
        /// </summary>
        public bool HasLayers;
        public uint LayersMask;
        public uint? Width;
        public uint? Height;
        public float? Fov;
        public float? PanYaw;
        public float? PanPitch;
        public float? PanYawRate;
        public float? PanPitchRate;
        public float? ZoomRate;
        public uint PanSeq;
        public uint FovSeq;
        public uint? ViewerLevel;
        public uint? TrackMode;
        public uint TrackSeq;
        public float? CaptureFps;
        public bool SizeHeld;
        public long Seq;
    }
}
