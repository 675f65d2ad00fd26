using System;

namespace Kerbcast.Api
{
    /// <summary>
    /// A camera known to Kerbcast. A copy, so nothing here names a live Unity
    /// object; hold on to <see cref="FlightId"/>, which is this camera's
    /// standing name.
    /// </summary>
    public sealed class CameraView
    {
        /// <summary>Kerbcast's standing name for this camera.</summary>
        public uint FlightId { get; set; }

        /// <summary>What kind of camera this is.</summary>
        public CameraKind Kind { get; set; }

        /// <summary>The camera's name within Kerbcast.</summary>
        public string Name { get; set; }

        /// <summary>The vessel carrying the camera: its persistentId and its id.</summary>
        public uint VesselPersistentId { get; set; }
        /// <summary>
        /// The vessel's id, beside its persistentId above; both name the same carrier.
        /// </summary>
        public Guid VesselId { get; set; }

        /// <summary>This camera's part: its flight id, persistent id, name and title.</summary>
        public uint PartFlightId { get; set; }
        /// <summary>
        /// The part's persistentId; PartFlightId above is its flight id.
        /// </summary>
        public uint PartPersistentId { get; set; }
        public string PartName { get; set; }
        public string PartTitle { get; set; }

        /// <summary>Whether the part has a docking node, and, when it does, what it is and how it currently stands; null when unknown.</summary>
        public bool? HasDockingNode { get; set; }
        /// <summary>
        /// Both stay meaningful only while HasDockingNode is true.
        /// </summary>
        public string DockingNodeType { get; set; }
        public string DockingNodeState { get; set; }

        /// <summary>Whether the camera zooms and pans at all.</summary>
        public bool SupportsZoom { get; set; }
        public bool SupportsPan { get; set; }

        /// <summary>The field of view, in degrees, and its range.</summary>
        public double Fov { get; set; }
        public double FovMin { get; set; }
        public double FovMax { get; set; }

        /// <summary>The current pan, in degrees, and its travel.</summary>
        public double PanYaw { get; set; }
        public double PanPitch { get; set; }
        public double PanYawMin { get; set; }
        public double PanYawMax { get; set; }
        public double PanPitchMin { get; set; }
        public double PanPitchMax { get; set; }

        /// <summary>Where it looks, where it is, and what it is set to follow.</summary>
        public Vec3d Boresight { get; set; }
        public Vec3d Position { get; set; }
        public TrackMode TrackMode { get; set; }

        /// <summary>Whether something has stepped between it and what it is looking at, and what did: null when nothing has.</summary>
        public bool Occluded { get; set; }
        /// <summary>
        /// Holds a value only while Occluded is true.
        /// </summary>
        public string Occluder { get; set; }

        /// <summary>A shallow copy, so a caller cannot reach into what this holds.</summary>
        public CameraView Clone() => (CameraView)MemberwiseClone();

        /// <summary>When the current occlusion began, on the flight clock (<c>NaN</c>, the default, while there is none).</summary>
        public double OccludedSinceUt { get; set; } = double.NaN;
    }
}
