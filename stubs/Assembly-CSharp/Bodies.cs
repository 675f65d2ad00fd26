// Stand-in for the game's Assembly-CSharp.dll, for building and running the mod here, not the game.
// Celestial bodies: their orbits, spin, frames and surface conversions.
using System;
using System.Collections.Generic;
using UnityEngine;

public class CelestialBody : MonoBehaviour
{
    public string bodyName = "";
    public int flightGlobalsIndex;
    public bool isHomeWorld, isStar;
    public double Radius = 1, gravParameter = 1, sphereOfInfluence = double.PositiveInfinity;
    public bool rotates;
    public double rotationPeriod = 1, initialRotation;
    public bool inverseRotation;
    public double inverseRotThresholdAltitude = 100000;
    public bool atmosphere, ocean;
    public double atmosphereDepth, atmospherePressureSeaLevel = 101.325, atmosphereScaleHeight = 5600;
    public Orbit orbit;
    public OrbitDriver orbitDriver;
    public CelestialBody referenceBody;
    public List<CelestialBody> orbitingBodies = new List<CelestialBody>();
    public PQS pqsController;
    public GameObject scaledBody;
    public AtmosphereFromGround afg;

    // Where the body is in the world now, its fixed-in-body frame and spin (world axes, radians per second).
    public Vector3d position;
    public Planetarium.CelestialFrame BodyFrame = Planetarium.CelestialFrame.Identity;
    public Vector3d angularVelocity;

    public double rotPeriodRecip => 1.0 / rotationPeriod;
    public Transform bodyTransform => transform;

    public Vector3d getTruePositionAtUT(double UT) => orbit == null || referenceBody == null || referenceBody == this ? position : orbit.getTruePositionAtUT(UT);

    // Unit vector in world axes towards latitude and longitude.
    internal Vector3d GetSurfaceNVector(double lat, double lon)
    {
        double la = lat * Math.PI / 180, lo = lon * Math.PI / 180;
        return BodyFrame.LocalToWorld(new Vector3d(Math.Cos(la) * Math.Cos(lo), Math.Cos(la) * Math.Sin(lo), Math.Sin(la))).xzy;
    }

    internal Vector3d GetRelSurfacePosition(double lat, double lon, double alt) => GetSurfaceNVector(lat, lon) * (Radius + alt);
    public Vector3d GetWorldSurfacePosition(double lat, double lon, double alt) => position + GetRelSurfacePosition(lat, lon, alt);

    // Positions are world positions here; no caller asks for the other frame (worldToLocal).
    public double GetLatitude(Vector3d worldPos, bool worldToLocal = false) { double la, lo, al; GetLatLonAlt(worldPos, out la, out lo, out al); return la; }
    public double GetLongitude(Vector3d worldPos, bool worldToLocal = false) { double la, lo, al; GetLatLonAlt(worldPos, out la, out lo, out al); return lo; }
    public double GetAltitude(Vector3d worldPos) => (worldPos - position).magnitude - Radius;

    public void GetLatLonAlt(Vector3d worldPos, out double lat, out double lon, out double alt)
    {
        Vector3d rel = worldPos - position;
        Vector3d local = BodyFrame.WorldToLocal(rel.xzy);
        lat = Math.Atan2(local.z, Math.Sqrt(local.x * local.x + local.y * local.y)) * 180 / Math.PI;
        lon = Math.Atan2(local.y, local.x) * 180 / Math.PI;
        alt = rel.magnitude - Radius;
    }

    // Height of the ground above the datum (the sea floor reads as the sea unless allowNegative); a
    // body without terrain is a sphere of its radius.
    public double TerrainAltitude(double lat, double lon, bool allowNegative = false)
    {
        if (pqsController == null) return 0;
        Vector3d dir = (Vector3d)pqsController.transform.InverseTransformDirection(GetSurfaceNVector(lat, lon));
        double alt = pqsController.GetSurfaceHeight(dir) - Radius;
        return ocean && !allowNegative && alt < 0 ? 0 : alt;
    }

    // kPa, falling off exponentially up to the top of the atmosphere.
    public double GetPressure(double altitude)
        => !atmosphere || altitude >= atmosphereDepth ? 0 : atmospherePressureSeaLevel * Math.Exp(-Math.Max(0, altitude) / atmosphereScaleHeight);

    // Turns the body for the time and puts it where the world has it now.
    internal void Place(Vector3d worldPos, double ut)
    {
        position = worldPos;
        double rotationAngle = rotates ? (initialRotation + 360.0 * ut / rotationPeriod) % 360.0 : initialRotation;
        double a = (rotationAngle - Planetarium.InverseRotAngle) * Math.PI / 180;
        BodyFrame = new Planetarium.CelestialFrame
        {
            X = Planetarium.Zup.WorldToLocal(new Vector3d(Math.Cos(a), Math.Sin(a), 0)),
            Y = Planetarium.Zup.WorldToLocal(new Vector3d(-Math.Sin(a), Math.Cos(a), 0)),
            Z = Planetarium.Zup.WorldToLocal(new Vector3d(0, 0, 1))
        };
        // Spin about the local z axis turns eastwards; in the swapped world axes it reads as -y.
        angularVelocity = rotates ? -BodyFrame.Z.xzy * (2 * Math.PI / rotationPeriod) : Vector3d.zero;
        transform.position = worldPos;
        transform.rotation = Quaternion.LookRotation(BodyFrame.Y.xzy, BodyFrame.Z.xzy);
        if (scaledBody != null) scaledBody.transform.SetPositionAndRotation(ScaledSpace.LocalToScaledSpace(worldPos), transform.rotation);
    }
}

// Moves a body along its orbit; reverse when the orbit is the parent's about the body.
public class OrbitDriver
{
    public bool reverse;
}
