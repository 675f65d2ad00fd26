// Stand-in for the game's Assembly-CSharp.dll, for building and running the mod here, not the game.
// Vessels, their parts, part modules and crew, and their saved snapshots. A vessel on the ground is held
// at its latitude, longitude and altitude and turns with its body; any other follows its orbit.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Holds vessels, their parts and their saved snapshots for the host's clock, which places each
/// vessel through Vessel.Place after its body has turned. A vessel counted as landed, splashed or
/// prelaunch keeps its latitude, longitude, altitude and surface attitude; its velocity is the
/// body's spin crossed with its offset, and its orbit is rebuilt from that. Any other vessel takes
/// its velocity from its orbit, and its surface coordinates and attitude are read back from where
/// it is put. ProtoVessel copies a vessel's fields, and OrbitSnapshot names the reference body by
/// its flightGlobalsIndex, which Load looks up again in FlightGlobals.Bodies.
/// </summary>
public enum VesselType { Debris = 0, SpaceObject = 1, Unknown = 2, Ship = 7, EVA = 11, Flag = 12,
    DeployedScienceController = 13, DeployedSciencePart = 14, DroppedPart = 15, DeployedGroundPart = 16 }

[Flags]
public enum DiscoveryLevels { None = 0, Presence = 1, StateVectors = 8, Owned = 29 }

public class DiscoveryInfo
{
    public DiscoveryLevels Level = DiscoveryLevels.Owned;
}

public interface ITargetable
{
    Transform GetTransform();
    Vessel GetVessel();
    Vector3d GetObtVelocity();
}

public class PatchedConicSolver
{
    public List<ManeuverNode> maneuverNodes = new List<ManeuverNode>();
}

public class ManeuverNode
{
    public double UT;
    // Radial out, normal, prograde (m/s).
    public Vector3d DeltaV;

    // The burn in world axes on the orbit at the node's time.
    public Vector3d GetBurnVector(Orbit currentOrbit)
    {
        Vector3d r = currentOrbit.getRelativePositionAtUT(UT).xzy, v = currentOrbit.getOrbitalVelocityAtUT(UT).xzy;
        Vector3d prograde = v.normalized, normal = Vector3d.Cross(r, v).normalized;
        Vector3d radial = (r - prograde * Vector3d.Dot(r, prograde)).normalized;
        return radial * DeltaV.x + normal * DeltaV.y + prograde * DeltaV.z;
    }
}

public class Vessel : MonoBehaviour, ITargetable
{
    public enum State { ACTIVE = 1, DEAD = 2 }

    [Flags]
    public enum Situations { LANDED = 1, SPLASHED = 2, PRELAUNCH = 4, ORBITING = 32 }

    public string vesselName = "";
    public uint persistentId;
    public Guid id = Guid.NewGuid();
    public VesselType vesselType = VesselType.Ship;
    public Situations situation = Situations.PRELAUNCH;
    public State state = State.ACTIVE;
    public bool loaded = true, packed;
    public CelestialBody mainBody;
    public Orbit orbit = new Orbit();
    public double latitude, longitude, altitude;
    public List<Part> parts = new List<Part>();
    public Part rootPart;
    public ProtoVessel protoVessel;
    public string launchedFrom = "";
    public double launchTime;
    public DiscoveryInfo DiscoveryInfo = new DiscoveryInfo();
    public Vector3 localCoM;
    // The vessel's attitude against its body's surface, kept while it is on the ground.
    public Quaternion srfRelRotation = Quaternion.identity;
    public Vector3d angularVelocityD;
    public Vector3d obt_velocity;
    public ITargetable targetObject;
    public PatchedConicSolver patchedConicSolver;

    public bool isEVA => vesselType == VesselType.EVA;
    public bool LandedOrSplashed => (situation & (Situations.LANDED | Situations.SPLASHED | Situations.PRELAUNCH)) != 0;
    public Transform ReferenceTransform => rootPart != null ? rootPart.transform : transform;
    public Vector3d CoMD => transform.TransformPoint(localCoM);
    public Vector3 CoM => CoMD;

    public string GetDisplayName() => vesselName;
    public Vector3d GetWorldPos3D() => transform.position;
    public Transform GetTransform() => transform;
    public Vessel GetVessel() => this;
    public Vector3d GetObtVelocity() => obt_velocity;

    // Offset from the body's centre in world axes at the time: on the ground, from the surface position; else from the orbit.
    internal Vector3d RelativeTo(CelestialBody body, double ut)
        => LandedOrSplashed ? body.GetRelSurfacePosition(latitude, longitude, altitude) : orbit.getRelativePositionAtUT(ut).xzy;

    internal void Place(Vector3d worldPos, double ut)
    {
        Vector3d rel = worldPos - mainBody.position;
        if (LandedOrSplashed)
        {
            obt_velocity = Vector3d.Cross(mainBody.angularVelocity, rel);
            orbit.UpdateFromStateVectors(rel.xzy, obt_velocity.xzy, mainBody, ut);
            transform.rotation = mainBody.bodyTransform.rotation * srfRelRotation;
        }
        else
        {
            obt_velocity = orbit.getOrbitalVelocityAtUT(ut).xzy;
            mainBody.GetLatLonAlt(worldPos, out latitude, out longitude, out altitude);
            srfRelRotation = Quaternion.Inverse(mainBody.bodyTransform.rotation) * transform.rotation;
        }
        orbit.UpdateFromUT(ut);
        transform.position = worldPos;
    }
}

public class Part : MonoBehaviour
{
    public uint persistentId, flightID;
    public Vessel vessel;
    public Part parent;
    public AvailablePart partInfo;
    // Where the part sits in its vessel's frame.
    public Vector3 orgPos;
    public Quaternion orgRot = Quaternion.identity;
    public List<PartModule> Modules = new List<PartModule>();
    public List<ProtoCrewMember> protoModuleCrew = new List<ProtoCrewMember>();

    // Host: adds a module of the given type to the part.
    public T AddModule<T>() where T : PartModule
    {
        T m = gameObject.AddComponent<T>();
        Modules.Add(m);
        return m;
    }

    public T FindModuleImplementing<T>() where T : class
    {
        foreach (PartModule m in Modules) if (m is T t) return t;
        return null;
    }

    public List<T> FindModulesImplementing<T>() where T : class
    {
        var list = new List<T>();
        foreach (PartModule m in Modules) if (m is T t) list.Add(t);
        return list;
    }

    public List<T> FindModelComponents<T>() where T : Component => new List<T>(GetComponentsInChildren<T>(true));

    public Transform[] FindModelTransforms(string childName)
    {
        var found = new List<Transform>();
        foreach (Transform t in GetComponentsInChildren<Transform>(true)) if (t.name == childName) found.Add(t);
        return found.ToArray();
    }

    public Transform FindModelTransform(string childName)
    {
        Transform[] all = FindModelTransforms(childName);
        return all.Length > 0 ? all[0] : null;
    }
}

/// <summary>
/// A module here has no members, unlike the game's PartModule, which carries its part and vessel.
/// </summary>
public class PartModule : MonoBehaviour { }

// A part's kind, as the part list knows it.
public class AvailablePart
{
    public string name = "", title = "";
    public Part partPrefab;
}

public static class PartLoader
{
    public static List<AvailablePart> LoadedPartsList = new List<AvailablePart>();
    public static AvailablePart getPartInfoByName(string partName) => LoadedPartsList.Find(p => p.name == partName);
}

public class ProtoCrewMember
{
    public string name = "";
    public ProtoCrewMember(string name) { this.name = name; }
}

public class OrbitSnapshot
{
    public double inclination, eccentricity, semiMajorAxis, LAN, argOfPeriapsis, meanAnomalyAtEpoch, epoch;
    public int ReferenceBodyIndex;

    public OrbitSnapshot(Orbit o)
    {
        inclination = o.inclination; eccentricity = o.eccentricity; semiMajorAxis = o.semiMajorAxis; LAN = o.LAN;
        argOfPeriapsis = o.argumentOfPeriapsis; meanAnomalyAtEpoch = o.meanAnomalyAtEpoch; epoch = o.epoch;
        ReferenceBodyIndex = o.referenceBody != null ? o.referenceBody.flightGlobalsIndex : -1;
    }

    public Orbit Load() => new Orbit(inclination, eccentricity, semiMajorAxis, LAN, argOfPeriapsis, meanAnomalyAtEpoch, epoch,
        FlightGlobals.Bodies.Find(b => b.flightGlobalsIndex == ReferenceBodyIndex));
}

public class ProtoPartSnapshot
{
    public uint persistentId;
    public string partName;
    public AvailablePart partInfo;
    public Vector3 position;
    public Quaternion rotation;

    public ProtoPartSnapshot(Part p)
    {
        persistentId = p.persistentId; partInfo = p.partInfo; partName = p.partInfo?.name;
        position = p.orgPos; rotation = p.orgRot;
    }
}

// A vessel as the game stores it, whether loaded or not.
public class ProtoVessel
{
    public uint persistentId;
    public Guid vesselID;
    public string vesselName;
    public VesselType vesselType;
    public Vessel.Situations situation;
    public double latitude, longitude, altitude, launchTime;
    public string launchedFrom;
    public Vector3 CoM;
    // Attitude against the body's surface.
    public Quaternion rotation;
    public ConfigNode discoveryInfo;
    public OrbitSnapshot orbitSnapShot;
    public List<ProtoPartSnapshot> protoPartSnapshots = new List<ProtoPartSnapshot>();
    public Vessel vesselRef;

    public ProtoVessel(Vessel v)
    {
        vesselRef = v;
        persistentId = v.persistentId; vesselID = v.id; vesselName = v.vesselName; vesselType = v.vesselType;
        situation = v.situation; latitude = v.latitude; longitude = v.longitude; altitude = v.altitude;
        launchTime = v.launchTime; launchedFrom = v.launchedFrom; CoM = v.localCoM;
        rotation = v.srfRelRotation;
        discoveryInfo = new ConfigNode("DISCOVERY");
        discoveryInfo.AddValue("state", (int)v.DiscoveryInfo.Level);
        orbitSnapShot = v.orbit.referenceBody != null ? new OrbitSnapshot(v.orbit) : null;
        foreach (Part p in v.parts) protoPartSnapshots.Add(new ProtoPartSnapshot(p));
    }
}
