// Fills the stand-ins of the game and the camera-part mod with a small game: a sun, a home body like
// the game's own (radius 600 km, turning, an atmosphere, a terrain sphere) with the launch pad and one
// ground station, and a craft on the pad with a camera part and one kerbal; the current game, its save
// folder and the time. Reset takes it all away again. For the example host and the tests.
using CommNet;
using HullcamVDS;
using UnityEngine;

namespace KerbcastHost
{
    public static class SmallGame
    {
        public const string SaveFolder = "kerbcast-example";
        public const double PadLatitude = -0.0972, PadLongitude = -74.5577;

        public static CelestialBody Home;
        public static Vessel Craft;
        public static Part Pod, CameraPart;
        public static CommNetHome Station;
        // The game's own cameras on the main screen, which the mod's cameras copy.
        public static readonly string[] GameCameras = { "Camera 00", "Camera 01", "Camera ScaledSpace", "GalaxyCamera" };

        // Builds the game at the given time, or at the time of the save already in the game folder. Its
        // objects outlive scene changes, as the game's planetary system does.
        public static void Build(double ut = 0)
        {
            HighLogic.SaveFolder = SaveFolder;
            Game game = GamePersistence.LoadGame("persistent", SaveFolder, true, true);
            if (game != null) ut = game.flightState.universalTime;
            HighLogic.CurrentGame = game ?? new Game { Title = "Kerbcast example" };

            CelestialBody sun = Body("Sun", 0, 261600000, 1.1723328e18, 432000, null);
            sun.isStar = true;
            sun.referenceBody = sun;
            global::Sun.Instance = Keep(new GameObject("SunLight")).AddComponent<global::Sun>();
            global::Sun.Instance.transform.SetParent(sun.transform, false);

            Home = Body("Kerbin", 1, 600000, 3.5316e12, 21549.425, new Orbit(0, 0, 13599840256, 0, 0, 3.14, 0, sun));
            Home.isHomeWorld = true;
            Home.initialRotation = 90;
            Home.atmosphere = Home.ocean = true;
            Home.atmosphereDepth = 70000;
            Home.sphereOfInfluence = 84159286;
            PQS pqs = new GameObject("Kerbin").AddComponent<PQS>();
            pqs.transform.SetParent(Home.transform, false);
            pqs.radius = 600000;
            pqs.maxLevel = pqs.maxLevelAtCurrentTgtSpeed = 10;
            Home.pqsController = pqs;

            // The launch pad, as the planetary system lists it, and the space centre's ground station.
            PSystemSetup.Instance = Keep(new GameObject("PSystemSetup")).AddComponent<PSystemSetup>();
            var spawn = new PSystemSetup.SpaceCenterFacility.SpawnPoint { latitude = PadLatitude, longitude = PadLongitude, latlonaltSet = true };
            PSystemSetup.Instance.SpaceCentreFacilities.Add(new PSystemSetup.SpaceCenterFacility
            {
                facilityName = "LaunchPad", facilityDisplayName = "Launch Pad", hostBody = Home, spawnPoints = new[] { spawn }
            });
            Station = new GameObject("KSC").AddComponent<CommNetHome>();
            Station.nodeName = "KSC";
            Station.displaynodeName = "Kerbal Space Center";
            Station.isKSC = Station.isPermanent = true;
            Station.transform.SetParent(Home.transform, false);
            Station.transform.localPosition = Home.transform.InverseTransformPoint(Home.GetWorldSurfacePosition(-0.0917, -74.5573, 75));
            Station.nodeTransform = Station.transform;
            Station.Place(Home, -0.0917, -74.5573, 75);

            // The craft on the pad: a pod with its kerbal, and a camera part on top, standing upright.
            Pod = Keep(new GameObject("Kerbcast Test")).AddComponent<Part>();
            Craft = Pod.gameObject.AddComponent<Vessel>();
            Craft.vesselName = "Kerbcast Test";
            Craft.persistentId = 1001;
            Craft.mainBody = Home;
            Craft.latitude = PadLatitude;
            Craft.longitude = PadLongitude;
            Craft.altitude = 1;
            Craft.launchedFrom = "LaunchPad";
            Craft.localCoM = new Vector3(0, 0.5f, 0);
            Craft.srfRelRotation = Quaternion.FromToRotation(Vector3.up, Home.transform.InverseTransformPoint(Home.GetWorldSurfacePosition(PadLatitude, PadLongitude, 0)).normalized);
            Craft.rootPart = Pod;
            Pod.protoModuleCrew.Add(new ProtoCrewMember("Jebediah Kerman"));
            AddPart(Pod, 2001, "mk1pod.v2", "Mk1 Command Pod");
            CameraPart = new GameObject("camera").AddComponent<Part>();
            CameraPart.transform.SetParent(Pod.transform, false);
            CameraPart.transform.localPosition = CameraPart.orgPos = new Vector3(0, 1.2f, 0);
            CameraPart.parent = Pod;
            AddPart(CameraPart, 2002, "hullcam.test", "Test Hullcam");
            CameraPart.AddModule<MuMechModuleHullCameraZoom>().cameraName = "Pad Cam";

            FlightGlobals.fetch = new FlightGlobals();
            FlightGlobals.Vessels.Add(Craft);
            FlightGlobals.ActiveVessel = Craft;
            pqs.target = Craft.transform;
            Planetarium.fetch = new Planetarium { Sun = sun };
            Planetarium.SetUniversalTime(ut);
            Craft.protoVessel = new ProtoVessel(Craft);
            HighLogic.CurrentGame.flightState.protoVessels.Add(Craft.protoVessel);
            foreach (string name in GameCameras)
                Keep(new GameObject(name)).AddComponent<Camera>();
        }

        // Takes the game away: every object (the engine's too), the registries, the loaded assemblies.
        public static void Reset()
        {
            EngineLoop.Reset();
            AssemblyLoader.Reset();
            FlightGlobals.Bodies.Clear();
            FlightGlobals.Vessels.Clear();
            FlightGlobals.ActiveVessel = null;
            FlightGlobals.fetch = null;
            FlightGlobals.ready = false;
            Planetarium.fetch = null;
            Planetarium.SetUniversalTime(0);
            HighLogic.CurrentGame = null;
            HighLogic.SaveFolder = "";
            HighLogic.LoadedScene = GameScenes.LOADING;
            PSystemSetup.Instance = null;
            global::Sun.Instance = null;
            PartLoader.LoadedPartsList.Clear();
            Home = null;
            Craft = null;
            Pod = CameraPart = null;
            Station = null;
        }

        private static CelestialBody Body(string name, int index, double radius, double mu, double day, Orbit orbit)
        {
            CelestialBody b = Keep(new GameObject(name)).AddComponent<CelestialBody>();
            b.bodyName = name;
            b.flightGlobalsIndex = index;
            b.Radius = radius;
            b.gravParameter = mu;
            b.rotates = true;
            b.rotationPeriod = day;
            b.orbit = orbit;
            if (orbit != null)
            {
                b.referenceBody = orbit.referenceBody;
                b.orbitDriver = new OrbitDriver();
                orbit.referenceBody.orbitingBodies.Add(b);
            }
            b.scaledBody = Keep(new GameObject(name + " scaled"));
            FlightGlobals.Bodies.Add(b);
            return b;
        }

        private static void AddPart(Part p, uint id, string name, string title)
        {
            p.persistentId = p.flightID = id;
            p.vessel = Craft;
            p.partInfo = new AvailablePart { name = name, title = title };
            PartLoader.LoadedPartsList.Add(p.partInfo);
            Craft.parts.Add(p);
        }

        private static GameObject Keep(GameObject go)
        {
            Object.DontDestroyOnLoad(go);
            return go;
        }
    }
}
