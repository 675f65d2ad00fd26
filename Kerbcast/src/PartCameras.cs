using System;
using System.Collections.Generic;
using System.Linq;
using HullcamVDS;
using UnityEngine;

namespace Kerbcast
{
    /// <summary>
    /// The cameras a vessel carries: every camera module (HullcamVDS) on its parts, one camera
    /// each, then one at each crew member, named by the kerbal. A camera on a kerbal out on EVA
    /// is left to the kerbal's own camera (EvaPovDedupe).
    /// </summary>
    internal sealed class PartCameraProvider : ICameraSourceProvider
    {
        private readonly KerbcastSettings _settings;
        private readonly string _ringDir;
        private readonly int _ringSlots;
        private readonly HashSet<uint> _failed = new HashSet<uint>();

        public PartCameraProvider(KerbcastSettings settings, string ringDir, int ringSlots)
        {
            _settings = settings;
            _ringDir = ringDir;
            _ringSlots = ringSlots;
        }

        public IEnumerable<ICamera> Enumerate(Vessel vessel, IReadOnlyCollection<uint> existingFlightIds)
        {
            var cams = new List<ICamera>();
            if (vessel == null || vessel.parts == null) return cams;
            foreach (Part part in vessel.parts)
            {
                if (part == null) continue;
                List<MuMechModuleHullCamera> modules = part.FindModulesImplementing<MuMechModuleHullCamera>();
                for (int i = 0; i < modules.Count; i++)
                    Add(cams, vessel, existingFlightIds, CameraId.PartCameraWireId(part.flightID, i), "part", () => new HullcamMount(part, modules[i]));
            }
            foreach (Part part in vessel.parts)
            {
                if (part == null || part.protoModuleCrew == null) continue;
                foreach (ProtoCrewMember crew in part.protoModuleCrew)
                    Add(cams, vessel, existingFlightIds, CameraId.KerbalWireId(crew.name), "kerbal", () => new KerbalCameraMount(part, crew));
            }
            return cams;
        }

        /// <summary>Builds a camera not served yet; one that cannot be built is logged once and not tried again this scene.</summary>
        private void Add(List<ICamera> cams, Vessel vessel, IReadOnlyCollection<uint> existingFlightIds, uint id, string role, Func<ICameraMountSource> mount)
        {
            if (existingFlightIds.Contains(id) || !EvaPovDedupe.ShouldSurface(id, vessel.isEVA) || _failed.Contains(id)) return;
            try
            {
                cams.Add(new KerbcastCamera(mount(), id, _ringDir, _ringSlots, _settings.Width, _settings.Height,
                    _settings.Width, _settings.Height, CameraLayers.All, false, AtmoFxLayers.None, role, null));
            }
            catch (Exception ex)
            {
                _failed.Add(id);
                Debug.LogWarning("[Kerbcast] cam=" + id + " not created: " + ex);
            }
        }
    }

    /// <summary>A camera module on a part, with the pan and zoom its part allows.</summary>
    internal sealed class HullcamMount : ICameraMountSource
    {
        private readonly Part _part;
        private readonly MuMechModuleHullCamera _module;

        public HullcamMount(Part part, MuMechModuleHullCamera module)
        {
            _part = part;
            _module = module;
            PanCapability cap = PartCapabilities.ForPart(PartName);
            Pan = cap.SupportsPan ? new PartPan(part, cap) : null;
            Zoom = HullcamZoomCapability.TryCreate(module, cap.FovMaxCap);
        }

        public Transform PartTransform => _part != null ? _part.transform : null;
        public Transform FindModelTransform(string name) => _part.FindModelTransform(name);
        public string CameraTransformName => _module.cameraTransformName;
        public Vector3 CameraPosition => _module.cameraPosition;
        public Vector3 CameraForward => _module.cameraForward;
        public Vector3 CameraUp => _module.cameraUp;
        public float DefaultFieldOfView => _module.cameraFoV;
        public float NearClip => _module.cameraClip;
        public int FilterMode => (int)UnityEngine.FilterMode.Bilinear;
        public IZoomCapability Zoom { get; }
        public IPanCapability Pan { get; }
        public Vessel Vessel => _part != null ? _part.vessel : null;
        public string PartName => _part.partInfo != null ? _part.partInfo.name : _part.name;
        public string PartTitle => _part.partInfo != null ? _part.partInfo.title : _part.name;
        public string CameraName => string.IsNullOrEmpty(_module.cameraName) ? PartTitle : _module.cameraName;
        public string VesselDisplayName => Vessel != null ? Vessel.vesselName : "";
        /// <summary>Gone with its part or module, or once the part leaves its vessel.</summary>
        public bool IsAlive => _part != null && _module != null && _part.vessel != null;
        /// <summary>The camera's vessel's parts are its own.</summary>
        public bool OwnsPart(Part part) => part != null && Vessel != null && part.vessel == Vessel;
        public Part OwningPart => _part;
    }

    /// <summary>
    /// A part's pan apparatus, from PartCapabilities: the yaw joint turns the part's model, and
    /// the camera hung below it turns with it; pitch is the camera's own.
    /// </summary>
    internal sealed class PartPan : IPanCapability
    {
        private readonly PanCapability _cap;

        public PartPan(Part part, PanCapability cap)
        {
            _cap = cap;
            YawJoint = string.IsNullOrEmpty(cap.YawTransformName) ? null : part.FindModelTransform(cap.YawTransformName);
            YawJointRestRot = YawJoint != null ? YawJoint.localRotation : Quaternion.identity;
        }

        public float YawMin => _cap.YawMin;
        public float YawMax => _cap.YawMax;
        public float PitchMin => _cap.PitchMin;
        public float PitchMax => _cap.PitchMax;
        public float Yaw { get; private set; }
        public float Pitch { get; private set; }
        public float SlewDegPerSec => _cap.SlewDegPerSec;
        public float PanRateDegPerSec => _cap.PanRateDegPerSec;
        public bool YawInvert => _cap.YawInvert;
        public Vector3? CameraMountLocal => _cap.CameraMountLocal;
        public Transform YawJoint { get; }
        public Quaternion YawJointRestRot { get; }

        public void Steer(float yaw, float pitch)
        {
            Yaw = Mathf.Clamp(yaw, YawMin, YawMax);
            Pitch = Mathf.Clamp(pitch, PitchMin, PitchMax);
            if (YawJoint != null)
                YawJoint.localRotation = YawJointRestRot * Quaternion.AngleAxis(YawInvert ? -Yaw : Yaw, Vector3.up);
        }
    }

    /// <summary>
    /// A crew member's own view. Out on EVA the kerbal is the part, and looks where it faces;
    /// aboard, the kerbal looks out along the craft's nose, its roof up.
    /// </summary>
    internal sealed class KerbalCameraMount : ICameraMountSource
    {
        /// <summary>The engine's default field of view; a kerbal has no lens of its own.</summary>
        private const float FieldOfView = 60f;

        private readonly Part _part;
        private readonly ProtoCrewMember _crew;
        private readonly bool _eva;

        public KerbalCameraMount(Part part, ProtoCrewMember crew)
        {
            _part = part;
            _crew = crew;
            _eva = part.vessel != null && part.vessel.isEVA;
        }

        public Transform PartTransform => _part != null ? _part.transform : null;
        public Transform FindModelTransform(string name) => _part.FindModelTransform(name);
        public string CameraTransformName => null;
        public Vector3 CameraPosition => Vector3.zero;
        public Vector3 CameraForward => _eva ? Vector3.forward : Vector3.up;
        public Vector3 CameraUp => _eva ? Vector3.up : Vector3.back;
        public float DefaultFieldOfView => FieldOfView;
        public float NearClip => 0.05f;   // a head's width: nothing nearer is seen from it
        public int FilterMode => (int)UnityEngine.FilterMode.Bilinear;
        public IZoomCapability Zoom => null;
        public IPanCapability Pan => null;
        public Vessel Vessel => _part != null ? _part.vessel : null;
        public string PartName => _part.partInfo != null ? _part.partInfo.name : _part.name;
        public string PartTitle => _part.partInfo != null ? _part.partInfo.title : _part.name;
        public string CameraName => _crew.name;
        public string VesselDisplayName => Vessel != null ? Vessel.vesselName : "";
        /// <summary>Gone once the kerbal leaves the part (boards, goes out on EVA, or is lost with it).</summary>
        public bool IsAlive => _part != null && _part.vessel != null && _part.protoModuleCrew != null
            && _part.protoModuleCrew.Contains(_crew);
        public bool OwnsPart(Part part) => part != null && Vessel != null && part.vessel == Vessel;
        public Part OwningPart => _part;
    }
}
