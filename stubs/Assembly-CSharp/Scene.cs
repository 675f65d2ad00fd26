// Stand-in for the game's Assembly-CSharp.dll, for building and running the mod here, not the game.
// The scene's places and furniture: launch sites and the space centre, ground stations, facilities,
// the sun, the scaled-space and sky objects, effects, part modules the mod looks for, and text lookup.
using System;
using System.Collections.Generic;
using UnityEngine;

// The launch sites and space-centre facilities of the planetary system.
public class PSystemSetup : MonoBehaviour
{
    public static PSystemSetup Instance;

    public class SpaceCenterFacility
    {
        public class SpawnPoint
        {
            public string spawnTransformURL = "";
            public double latitude, longitude, altitude;
            public bool latlonaltSet;
            public Transform spawnPointTransform;

            public void GetSpawnPointLatLonAlt(ref double lat, ref double lon, ref double alt) { lat = latitude; lon = longitude; alt = altitude; }
            public Transform GetSpawnPointTransform() => spawnPointTransform;
        }

        public string facilityName = "";
        public string facilityDisplayName = "";
        public CelestialBody hostBody;
        public Transform facilityTransform;
        public SpawnPoint[] spawnPoints = new SpawnPoint[0];
        public float level;

        // 0 at the first level, 1 at the last.
        public float GetFacilityLevel() => level;
    }

    public List<SpaceCenterFacility> SpaceCentreFacilities = new List<SpaceCenterFacility>();
    public List<LaunchSite> LaunchSites = new List<LaunchSite>();

    public SpaceCenterFacility GetSpaceCenterFacility(string facilityName) => SpaceCentreFacilities.Find(f => f.facilityName == facilityName);
    public LaunchSite GetLaunchSite(string siteName) => LaunchSites.Find(s => s.name == siteName);

    public string GetLaunchSiteDisplayName(string siteName)
    {
        SpaceCenterFacility f = GetSpaceCenterFacility(siteName);
        if (f != null) return f.facilityDisplayName;
        LaunchSite s = GetLaunchSite(siteName);
        return s != null ? s.launchSiteName : siteName;
    }
}

public class LaunchSite
{
    public string name = "", launchSiteName = "";
    public CelestialBody Body;
    public PQSCity pqsCity;
    public PSystemSetup.SpaceCenterFacility.SpawnPoint[] spawnPoints = new PSystemSetup.SpaceCenterFacility.SpawnPoint[0];
}

public class SpaceCenter : MonoBehaviour
{
    public static SpaceCenter Instance;
    public double Latitude, Longitude;
}

public enum SpaceCenterFacility { TrackingStation = 7 }

public static class ScenarioUpgradeableFacilities
{
    public static Dictionary<SpaceCenterFacility, float> levels = new Dictionary<SpaceCenterFacility, float>();
    public static Dictionary<SpaceCenterFacility, int> levelCounts = new Dictionary<SpaceCenterFacility, int>();

    // 0 at the first level, 1 at the last; a facility never set is at its top level.
    public static float GetFacilityLevel(SpaceCenterFacility facility) => levels.TryGetValue(facility, out float l) ? l : 1f;
    public static int GetFacilityLevelCount(SpaceCenterFacility facility) => levelCounts.TryGetValue(facility, out int n) ? n : 3;
}

namespace Upgradeables
{
    public class UpgradeableObject : MonoBehaviour
    {
        public class UpgradeLevel
        {
            public GameObject facilityPrefab;
        }

        public UpgradeLevel[] UpgradeLevels = new UpgradeLevel[0];
        public Transform FacilityTransform;
    }
}

namespace CommNet
{
    // A ground station. Its place is kept in private fields, as the game keeps it.
    public class CommNetHome : MonoBehaviour
    {
        public string nodeName = "";
        public string displaynodeName = "";
        public Transform nodeTransform;
        public bool isKSC, isPermanent;
        private object comm;
        private CelestialBody body;
        private double lat, lon, alt;

        // Host: puts the station on a body; it is then a node of the network.
        public void Place(CelestialBody onBody, double latitude, double longitude, double altitude)
        {
            body = onBody; lat = latitude; lon = longitude; alt = altitude;
            comm = nodeName;
        }
    }
}

public class Sun : MonoBehaviour
{
    public static Sun Instance;
}

public static class ScaledSpace
{
    public static float ScaleFactor = 6000f;
    public static float InverseScaleFactor => 1f / ScaleFactor;
    public static Vector3d LocalToScaledSpace(Vector3d localSpacePoint) => localSpacePoint * InverseScaleFactor;
}

public class SunCoronas : MonoBehaviour
{
    public float Rotation, Speed;
    public Camera m_Camera;
}

public class SunFlare : MonoBehaviour
{
    public static SunFlare Instance;
    public LensFlare sunFlare;
}

public class ScaledCamera : MonoBehaviour
{
    public static ScaledCamera Instance;
}

public class AtmosphereFromGround : MonoBehaviour
{
    public CelestialBody planet;
    public Transform mainCamera;
    public Vector3 sunLightDirection;
    public float pRadius, innerRadius, outerRadius, dawnFactor = 1f, lightDot, oceanDepthRecip;
}

// Points a scaled body's rim shader at its target (the sun).
public class MaterialSetDirection : MonoBehaviour
{
    public Transform target;
    public string valueName = "";
}

public class GalaxyCubeControl : MonoBehaviour
{
    public static GalaxyCubeControl Instance;
    public Color maxGalaxyColor = Color.white, minGalaxyColor = Color.black;
    public float atmosFadeLimit, daytimeFadeLimit, airPressureFade, glareFadeLimit;
}

public class FlightCamera : MonoBehaviour
{
    public static FlightCamera fetch;
    public Camera mainCamera;
}

// The game's explosion and debris effects, kept in private lists.
public class FXMonger : MonoBehaviour
{
    private static FXMonger fetch;
    private List<GameObject> explosionObjects = new List<GameObject>();
    private List<GameObject> debrisExplosions = new List<GameObject>();
    private List<GameObject> fireworks = new List<GameObject>();
    private void Awake() { fetch = this; }
}

public interface IScalarModule
{
    bool IsMoving();
}

public class ModuleParachute : PartModule
{
    public enum deploymentStates { STOWED = 0, ACTIVE = 1, SEMIDEPLOYED = 2, DEPLOYED = 3, CUT = 4 }
    public deploymentStates deploymentState = deploymentStates.STOWED;
    public float animTime;
    public string canopyName = "canopy";
}

public class ModuleDockingNode : PartModule
{
    public Transform nodeTransform;
    public string nodeType = "", state = "Ready";
}

public class RDTech
{
    public enum State { Unavailable = 0, Available = 1 }
}

public class ResearchAndDevelopment
{
    public static ResearchAndDevelopment Instance;
    public Dictionary<string, string> titles = new Dictionary<string, string>();
    public HashSet<string> researched = new HashSet<string>();

    public static RDTech.State GetTechnologyState(string techID) => Instance != null && Instance.researched.Contains(techID) ? RDTech.State.Available : RDTech.State.Unavailable;
    public static string GetTechnologyTitle(string techID) => Instance != null && Instance.titles.TryGetValue(techID, out string t) ? t : techID;
}

namespace KSP.UI.Screens
{
    // The mod names this namespace (using KSP.UI.Screens;) without calling into it; this makes it exist.
    internal static class Namespace { }
}

namespace KSP.Localization
{
    // Text by tag ("#autoLOC_..."); a tag with no entry, or plain text, comes back as given.
    public static class Localizer
    {
        public static Dictionary<string, string> Tags = new Dictionary<string, string>();
        public static string Format(string template) => template != null && Tags.TryGetValue(template, out string s) ? s : template;
    }
}
