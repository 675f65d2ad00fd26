// Stand-in for the game's Assembly-CSharp.dll, for building and running the mod here, not the game.
// The registries the host fills (bodies, vessels, the active vessel, the current game and scene), the
// universal-time clock, and the placing of bodies and vessels in the world at that time.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public enum GameScenes { LOADING = 0, SPACECENTER = 5, FLIGHT = 7, TRACKSTATION = 8 }

public static class KSPUtil
{
    // The game folder, with a trailing separator; the folder the host was started in unless it sets another.
    public static string ApplicationRootPath { get; set; } = Path.GetFullPath(Environment.CurrentDirectory) + Path.DirectorySeparatorChar;
}

public class FlightGlobals
{
    public static FlightGlobals fetch;
    public static bool ready;
    public static List<CelestialBody> Bodies = new List<CelestialBody>();
    public static List<Vessel> Vessels = new List<Vessel>();
    public static Vessel ActiveVessel;
    public static List<physicalObject> physicalObjects = new List<physicalObject>();

    public static List<Vessel> VesselsLoaded => Vessels.FindAll(v => v != null && v.loaded);

    public static Dictionary<uint, Vessel> PersistentVesselIds
    {
        get
        {
            var ids = new Dictionary<uint, Vessel>();
            foreach (Vessel v in Vessels) if (v != null) ids[v.persistentId] = v;
            return ids;
        }
    }

    public static CelestialBody currentMainBody => ActiveVessel != null ? ActiveVessel.mainBody : null;

    public static CelestialBody GetHomeBody() => Bodies.Find(b => b != null && b.isHomeWorld);

    public static CelestialBody GetBodyByName(string name) => Bodies.Find(b => b != null && b.bodyName == name);

    public static bool FindVessel(uint persistentId, out Vessel vessel)
    {
        vessel = Vessels.Find(v => v != null && v.persistentId == persistentId);
        return vessel != null;
    }

    public static bool FindLoadedPart(uint persistentId, out Part part)
    {
        part = null;
        foreach (Vessel v in Vessels)
            if (v != null && v.loaded)
                foreach (Part p in v.parts)
                    if (p != null && p.persistentId == persistentId) { part = p; return true; }
        return false;
    }

    // The body whose sphere of influence holds the point: the innermost one.
    public static CelestialBody getMainBody(Vector3d point)
    {
        CelestialBody best = null;
        foreach (CelestialBody b in Bodies)
            if (b != null && (point - b.position).magnitude < b.sphereOfInfluence && (best == null || b.sphereOfInfluence < best.sphereOfInfluence))
                best = b;
        return best;
    }

    public static double getStaticPressure(double altitude, CelestialBody body) => body != null ? body.GetPressure(altitude) : 0;

    // The player's target.
    public ITargetable VesselTarget;
}

public class physicalObject : MonoBehaviour { }

public static partial class HighLogic
{
    public static GameScenes LoadedScene = GameScenes.LOADING;
    public static bool LoadedSceneIsFlight => LoadedScene == GameScenes.FLIGHT;
    public static Game CurrentGame;
    public static string SaveFolder = "";
}

public class Game
{
    public enum Modes { SANDBOX = 0, CAREER = 1, SCIENCE_SANDBOX = 2 }

    public Modes Mode = Modes.SANDBOX;
    public int Seed = new System.Random().Next();
    public string Title = "";
    public double UniversalTime;
    public GameParameters Parameters = new GameParameters();
    public FlightState flightState = new FlightState();
    public List<ProtoScenarioModule> scenarios = new List<ProtoScenarioModule>();
}

public class FlightState
{
    public double universalTime;
    public List<ProtoVessel> protoVessels = new List<ProtoVessel>();
}

// Keeps the world's origin near the active vessel; here the origin moves to it every placement.
public class FloatingOrigin
{
    public static FloatingOrigin fetch = new FloatingOrigin();
    public bool continuous = true;
}

// The moving frame of a fast vessel; the world never rides one here.
public static class Krakensbane
{
    public static Vector3d GetFrameVelocity() => Vector3d.zero;
}

public static class GameSettings
{
    public static int TERRAIN_SHADER_QUALITY = 2;
}

// Career rules by facility level (0 at the first level, 1 at the last).
public class GameVariables
{
    public static GameVariables Instance = new GameVariables();
    public double GetDSNRange(float level) => level < 0.25f ? 2e9 : level < 0.75f ? 5e10 : 2.5e11;
    public int GetTrackedObjectLimit(float level) => level < 0.25f ? 0 : level < 0.75f ? 3 : int.MaxValue;
}

public static class TimeWarp
{
    public static float CurrentRate = 1f;
}

public class Planetarium
{
    // A frame's three axes, in the game's xzy-swapped coordinates.
    public struct CelestialFrame
    {
        public Vector3d X, Y, Z;
        public static CelestialFrame Identity => new CelestialFrame { X = new Vector3d(1, 0, 0), Y = new Vector3d(0, 1, 0), Z = new Vector3d(0, 0, 1) };
        public Vector3d WorldToLocal(Vector3d r) => new Vector3d(Vector3d.Dot(r, X), Vector3d.Dot(r, Y), Vector3d.Dot(r, Z));
        public Vector3d LocalToWorld(Vector3d r) => X * r.x + Y * r.y + Z * r.z;
    }

    public static Planetarium fetch;
    public CelestialBody Sun;

    // The world does not turn with a body here, so the fixed frame and the world's axes agree.
    public static CelestialFrame Zup = CelestialFrame.Identity;
    public static QuaternionD Rotation = QuaternionD.identity;
    public static double InverseRotAngle;

    private static double s_ut;
    public static double GetUniversalTime() => s_ut;

    // The host's clock: sets the time and places every body and vessel for it.
    public static void SetUniversalTime(double ut)
    {
        s_ut = ut;
        if (HighLogic.CurrentGame != null) HighLogic.CurrentGame.UniversalTime = HighLogic.CurrentGame.flightState.universalTime = ut;
        PlaceAll(ut);
    }

    // Bodies from the sun outwards on their orbits, vessels on their bodies, and the world's origin
    // floated to the active vessel so that engine positions stay small.
    public static void PlaceAll(double ut)
    {
        var abs = new Dictionary<CelestialBody, Vector3d>();
        foreach (CelestialBody b in FlightGlobals.Bodies) AbsoluteOf(b, ut, abs);
        // Bodies turn first, so that vessels on the ground stand where their body has turned to.
        foreach (var kv in abs) kv.Key.Place(kv.Value, ut);
        var vesselAbs = new Dictionary<Vessel, Vector3d>();
        foreach (Vessel v in FlightGlobals.Vessels)
            if (v != null && v.mainBody != null)
                vesselAbs[v] = abs[v.mainBody] + v.RelativeTo(v.mainBody, ut);
        Vector3d origin = FlightGlobals.ActiveVessel != null && vesselAbs.ContainsKey(FlightGlobals.ActiveVessel) ? vesselAbs[FlightGlobals.ActiveVessel] : Vector3d.zero;
        foreach (var kv in abs) kv.Key.Place(kv.Value - origin, ut);
        foreach (var kv in vesselAbs) kv.Key.Place(kv.Value - origin, ut);
    }

    private static Vector3d AbsoluteOf(CelestialBody b, double ut, Dictionary<CelestialBody, Vector3d> abs)
    {
        Vector3d p;
        if (abs.TryGetValue(b, out p)) return p;
        p = b.orbit == null || b.referenceBody == null || b.referenceBody == b ? Vector3d.zero
            : AbsoluteOf(b.referenceBody, ut, abs) + b.orbit.getRelativePositionAtUT(ut).xzy;
        abs[b] = p;
        return p;
    }
}
