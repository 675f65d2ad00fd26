namespace Kerbcast
{
    // The continued plugin's reading of a camera it treats as a zoom camera. Its own declared
    // limits are copied here, with the maximum field of view held to the site's optional cap.
    public sealed class HullcamZoomCapability : IZoomCapability
    {
        private readonly HullcamVDS.MuMechModuleHullCamera _cam;
        private readonly float _fovMin;
        private readonly float _fovMax;

        private HullcamZoomCapability(HullcamVDS.MuMechModuleHullCamera cam, float fovMin, float fovMax)
        {
            _cam = cam;
            _fovMin = fovMin;
            _fovMax = fovMax;
        }

        // None means the continued plugin registered the part but does not declare this camera as
        // zoom capable. Its linear FOV is still a legal Kerbcast source.
        public static HullcamZoomCapability TryCreate(HullcamVDS.MuMechModuleHullCamera cam, float? fovMaxCap)
        {
            // A camera the plugin does not treat as a zoom camera fails this cast, so it gets no
            // capability and keeps only its linear FOV.
            var zoomCam = cam as HullcamVDS.MuMechModuleHullCameraZoom;
            if (zoomCam == null)
                return null;
            float fovMin = zoomCam.cameraFoVMin, fovMax = zoomCam.cameraFoVMax;
            // The cap only ever lowers the maximum. For example, a declared maximum of 60 with a
            // cap of 45 gives FovMax 45. The minimum is copied unchanged.
            if (fovMaxCap.HasValue && fovMax > fovMaxCap.Value)
                fovMax = fovMaxCap.Value;  // respect the site's ceiling
            return new HullcamZoomCapability(cam, fovMin, fovMax);
        }

        public float FovMin { get { return _fovMin; } }
        public float FovMax { get { return _fovMax; } }
        public float Fov { get { return _cam.cameraFoV; } }
        /// <summary>
        /// Writes the value as given, with no clamping to FovMin or FovMax here.
        /// </summary>
        public void SetFov(float fov) { _cam.cameraFoV = fov; }
    }
}
