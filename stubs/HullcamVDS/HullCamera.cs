// Stand-in for the camera-part mod's HullcamVDS.dll, for building and running the mod here, not the
// camera-part mod itself: its part modules with the fields the mod reads.
namespace HullcamVDS
{
    // A camera on a part: it looks along cameraForward from cameraPosition in the frame of the part's
    // cameraTransformName transform (the part's own transform when that is empty).
    public class MuMechModuleHullCamera : PartModule
    {
        public string cameraName = "Hull";
        public float cameraFoV = 60f;
        public float cameraClip = 0.01f;
        public string cameraTransformName = "";
        public UnityEngine.Vector3 cameraForward = UnityEngine.Vector3.forward;
        public UnityEngine.Vector3 cameraUp = UnityEngine.Vector3.up;
        public UnityEngine.Vector3 cameraPosition = UnityEngine.Vector3.zero;
    }

    // A camera that zooms between its field-of-view limits.
    public class MuMechModuleHullCameraZoom : MuMechModuleHullCamera
    {
        public float cameraFoVMax = 60f;
        public float cameraFoVMin = 5f;
    }
}

namespace HVC
{
    // The mod names this namespace (using HVC;) without calling into it; this makes it exist.
    internal static class Namespace { }
}
