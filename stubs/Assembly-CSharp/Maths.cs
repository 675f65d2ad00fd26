// Stand-in for the game's Assembly-CSharp.dll, for building and running the mod here, not the game.
// The game's double-precision vector and quaternion, and the planetarium's frames and clock.
using System;
using UnityEngine;

public struct Vector3d
{
    public double x, y, z;

    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }

    public static Vector3d zero => new Vector3d(0, 0, 0);
    public Vector3d xzy => new Vector3d(x, z, y);
    public double sqrMagnitude => x * x + y * y + z * z;
    public double magnitude => Math.Sqrt(sqrMagnitude);
    public Vector3d normalized { get { double m = magnitude; return m > 1e-300 ? this / m : zero; } }

    public static double Dot(Vector3d a, Vector3d b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3d Cross(Vector3d a, Vector3d b) => new Vector3d(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

    public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3d operator -(Vector3d a) => new Vector3d(-a.x, -a.y, -a.z);
    public static Vector3d operator *(Vector3d a, double d) => new Vector3d(a.x * d, a.y * d, a.z * d);
    public static Vector3d operator /(Vector3d a, double d) => new Vector3d(a.x / d, a.y / d, a.z / d);

    public static implicit operator Vector3(Vector3d v) => new Vector3((float)v.x, (float)v.y, (float)v.z);
    public static implicit operator Vector3d(Vector3 v) => new Vector3d(v.x, v.y, v.z);

    public override string ToString() => "[" + x.ToString("0.0000000") + ", " + y.ToString("0.0000000") + ", " + z.ToString("0.0000000") + "]";
}

namespace UnityEngine
{
    public struct QuaternionD
    {
        public double x, y, z, w;

        public QuaternionD(double x, double y, double z, double w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static QuaternionD identity => new QuaternionD(0, 0, 0, 1);
    }
}
