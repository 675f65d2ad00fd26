/*
 * Presents a fixed command camera site through the camera mount interface: it creates its own
 * anchor object, reports fixed camera pose, clip and filter values, offers no zoom, pan or owning
 * part, and removes the anchor only in DestroyAnchor.
 */
using UnityEngine;

namespace Kerbcast
{
    // A camera mount that sits at a fixed command camera site instead of on a part. It
    // uses an anchor object of its own.
    internal sealed class CommandCameraMount : ICameraMountSource
    {
        private readonly GameObject _anchor;
        private readonly float _defaultFov;
        private readonly string _name;
        // The zoom carried over into this build; NaN starts at the default.
        private readonly float _startFov;

        public CommandCameraSite Site { get; set; }

        public CommandCameraMount(CommandCameraSite site, uint flightId, float defaultFov,
            string name = null, float startFov = float.NaN)
        {
            Site = site;
            _name = name;
            _defaultFov = defaultFov;
            _startFov = startFov;
            _anchor = new GameObject($"Kerbcast_{flightId}_CommandAnchor");
        }

        public Transform PartTransform => _anchor != null ? _anchor.transform : null;
        public Transform FindModelTransform(string name) => null;
        public string CameraTransformName => null;
        public Vector3 CameraPosition => Vector3.zero;
        public Vector3 CameraForward => Vector3.forward;
        public Vector3 CameraUp => Vector3.up;
        /// <summary>
        /// With startFov 40 and defaultFov 60, the camera opens at 40; a NaN startFov gives 60.
        /// </summary>
        public float DefaultFieldOfView => float.IsNaN(_startFov) ? _defaultFov : _startFov;
        public float NearClip => 1f;
        public int FilterMode => (int)UnityEngine.FilterMode.Point;
        public IZoomCapability Zoom => null;
        public IPanCapability Pan => null;
        /// <summary>
        /// This is the active vessel, not one tied to the site, and null when FlightGlobals has no
        /// instance.
        /// </summary>
        public Vessel Vessel => FlightGlobals.fetch != null ? FlightGlobals.ActiveVessel : null;
        public string PartName => "kerbcast.commandCamera";
        public string PartTitle => "Command camera";
        /// <summary>
        /// A non-empty name wins; otherwise LaunchPad reads "Launchpad camera", other launch sites
        /// "&lt;DisplayName&gt; camera", and other sites "&lt;DisplayName&gt; tracking".
        /// </summary>
        public string CameraName => !string.IsNullOrEmpty(_name) ? _name
            : (Site.IsLaunchSite ? (Site.NodeName == "LaunchPad" ? "Launchpad camera" : Site.DisplayName + " camera")
                                 : Site.DisplayName + " tracking");
        public string VesselDisplayName => Site.DisplayName;
        /// <summary>
        /// Unity's null check treats a destroyed anchor as null, so DestroyAnchor ends the mount's
        /// life.
        /// </summary>
        public bool IsAlive => _anchor != null && Site.Body != null;
        public bool OwnsPart(Part part) => false;
        public Part OwningPart => null;
        public void DestroyAnchor()
        {
            if (_anchor != null) Object.Destroy(_anchor);
        }
    }
}
