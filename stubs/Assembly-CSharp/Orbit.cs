// Stand-in for the game's Assembly-CSharp.dll, for building and running the mod here, not the game.
// Kepler orbits in the game's conventions: elements in degrees (mean anomaly in radians) about the
// planetarium's fixed z-up frame; relative positions and velocities in the game's xzy-swapped frame
// (".xzy" turns them into world axes); world positions from the reference body's position.
using System;

public class Orbit
{
    public double inclination, eccentricity, semiMajorAxis, LAN, argumentOfPeriapsis, meanAnomalyAtEpoch, epoch;
    public CelestialBody referenceBody;
    public double StartUT;
    public Vector3d pos, vel;
    public double orbitalSpeed;

    public Orbit() { }

    public Orbit(Orbit o) : this(o.inclination, o.eccentricity, o.semiMajorAxis, o.LAN, o.argumentOfPeriapsis, o.meanAnomalyAtEpoch, o.epoch, o.referenceBody)
    {
        StartUT = o.StartUT;
    }

    public Orbit(double inc, double e, double sma, double lan, double argPe, double mEp, double t, CelestialBody body)
    {
        if (body == null) throw new ArgumentNullException(nameof(body));
        // Unlike the game's constructor, which takes the elements as given, this one throws on
        // NaN, a negative eccentricity, a zero sma, or an sma whose sign disagrees with the
        // eccentricity.
        if (double.IsNaN(inc + e + sma + lan + argPe + mEp + t) || e < 0 || sma == 0 || (e < 1) != (sma > 0))
            throw new ArgumentException("not an orbit: e=" + e + " sma=" + sma);
        inclination = inc; eccentricity = e; semiMajorAxis = sma; LAN = lan; argumentOfPeriapsis = argPe;
        meanAnomalyAtEpoch = mEp; epoch = t; referenceBody = body; StartUT = t;
    }

    private double Mu => referenceBody.gravParameter;
    public double PeR => semiMajorAxis * (1 - eccentricity);
    public double ApR => eccentricity < 1 ? semiMajorAxis * (1 + eccentricity) : double.PositiveInfinity;

    public Vector3d getRelativePositionAtUT(double UT) { Vector3d r, v; State(UT, out r, out v); return r; }
    public Vector3d getOrbitalVelocityAtUT(double UT) { Vector3d r, v; State(UT, out r, out v); return v; }
    public Vector3d getPositionAtUT(double UT) => referenceBody.position + getRelativePositionAtUT(UT).xzy;
    public Vector3d getTruePositionAtUT(double UT) => referenceBody.getTruePositionAtUT(UT) + getRelativePositionAtUT(UT).xzy;

    /// <summary>
    /// This refreshes only pos, vel and orbitalSpeed. The game's UpdateFromUT also recomputes the
    /// anomalies, radius and altitude for that time, which this stub leaves as they were.
    /// </summary>
    public void UpdateFromUT(double UT)
    {
        State(UT, out pos, out vel);
        orbitalSpeed = vel.magnitude;
    }

    // Position and velocity relative to the body in the game's rotating frame, as getRelativePositionAtUT gives them.
    public void UpdateFromStateVectors(Vector3d pos, Vector3d vel, CelestialBody refBody, double UT)
    {
        UpdateFromFixedVectors(Planetarium.Zup.LocalToWorld(pos), Planetarium.Zup.LocalToWorld(vel), refBody, UT);
    }

    // Position and velocity relative to the body in the planetarium's fixed frame.
    public void UpdateFromFixedVectors(Vector3d pos, Vector3d vel, CelestialBody refBody, double UT)
    {
        referenceBody = refBody;
        double mu = refBody.gravParameter, r = pos.magnitude;
        Vector3d h = Vector3d.Cross(pos, vel);
        Vector3d hn = h.normalized;
        Vector3d eVec = Vector3d.Cross(vel, h) / mu - pos / r;
        Vector3d node = Vector3d.Cross(new Vector3d(0, 0, 1), h);
        Vector3d nodeN = node.magnitude > 1e-9 * h.magnitude ? node.normalized : new Vector3d(1, 0, 0);
        eccentricity = eVec.magnitude;
        Vector3d peri = eccentricity > 1e-11 ? eVec.normalized : nodeN;
        semiMajorAxis = 1.0 / (2.0 / r - vel.sqrMagnitude / mu);
        inclination = Math.Acos(Math.Max(-1, Math.Min(1, hn.z))) * 180 / Math.PI;
        LAN = Math.Atan2(nodeN.y, nodeN.x) * 180 / Math.PI;
        argumentOfPeriapsis = Math.Atan2(Vector3d.Dot(peri, Vector3d.Cross(hn, nodeN)), Vector3d.Dot(peri, nodeN)) * 180 / Math.PI;
        double nu = Math.Atan2(Vector3d.Dot(pos, Vector3d.Cross(hn, peri)), Vector3d.Dot(pos, peri));
        double e = eccentricity;
        if (e < 1)
        {
            double E = 2 * Math.Atan(Math.Sqrt((1 - e) / (1 + e)) * Math.Tan(nu / 2));
            meanAnomalyAtEpoch = E - e * Math.Sin(E);
        }
        else
        {
            double H = 2 * Atanh(Math.Sqrt((e - 1) / (e + 1)) * Math.Tan(nu / 2));
            meanAnomalyAtEpoch = e * Math.Sinh(H) - H;
        }
        epoch = UT; StartUT = UT;
        this.pos = Planetarium.Zup.WorldToLocal(pos);
        this.vel = Planetarium.Zup.WorldToLocal(vel);
        orbitalSpeed = vel.magnitude;
    }

    private static double Atanh(double x) => 0.5 * Math.Log((1 + x) / (1 - x));

    private void State(double UT, out Vector3d r, out Vector3d v)
    {
        double e = eccentricity, a = semiMajorAxis, mu = Mu;
        double n = Math.Sqrt(mu / Math.Abs(a * a * a));
        double M = meanAnomalyAtEpoch + n * (UT - epoch);
        double x, y, vx, vy;
        if (e < 1)
        {
            M = M % (2 * Math.PI);
            double E = e < 0.8 ? M : Math.PI;
            for (int i = 0; i < 50; i++)
            {
                double d = (E - e * Math.Sin(E) - M) / (1 - e * Math.Cos(E));
                E -= d;
                if (Math.Abs(d) < 1e-14) break;
            }
            double c = Math.Cos(E), s = Math.Sin(E), b = Math.Sqrt(1 - e * e), dE = n / (1 - e * c);
            x = a * (c - e); y = a * b * s;
            vx = -a * s * dE; vy = a * b * c * dE;
        }
        else
        {
            double H = Math.Log(2 * Math.Abs(M) / e + 1.8) * Math.Sign(M);
            for (int i = 0; i < 100; i++)
            {
                double d = (e * Math.Sinh(H) - H - M) / (e * Math.Cosh(H) - 1);
                H -= d;
                if (Math.Abs(d) < 1e-14) break;
            }
            double A = -a, b = Math.Sqrt(e * e - 1), ch = Math.Cosh(H), sh = Math.Sinh(H), dH = n / (e * ch - 1);
            x = A * (e - ch); y = A * b * sh;
            vx = -A * sh * dH; vy = A * b * ch * dH;
        }
        r = Planetarium.Zup.WorldToLocal(Perifocal(x, y));
        v = Planetarium.Zup.WorldToLocal(Perifocal(vx, vy));
    }

    // Perifocal to the fixed frame: turn by the argument of periapsis, tilt by the inclination, turn by the LAN.
    private Vector3d Perifocal(double x, double y)
    {
        double d = Math.PI / 180;
        double cw = Math.Cos(argumentOfPeriapsis * d), sw = Math.Sin(argumentOfPeriapsis * d);
        double ci = Math.Cos(inclination * d), si = Math.Sin(inclination * d);
        double cO = Math.Cos(LAN * d), sO = Math.Sin(LAN * d);
        double px = x * cw - y * sw, py = x * sw + y * cw;
        double qy = py * ci, qz = py * si;
        return new Vector3d(px * cO - qy * sO, px * sO + qy * cO, qz);
    }
}
