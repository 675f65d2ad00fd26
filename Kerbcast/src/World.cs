/*
 * Declares value records for parts, world-model views and past pictures, plus small enums for rig
 * frames, model modes and past-lookup status.
 */
using HVC;
using UnityEngine;

namespace Kerbcast
{
    /// <summary>
    /// Position and rotation are stored as separate floats rather than as Unity vector and
    /// quaternion types.
    /// </summary>
    struct PartRecord
    {
        public uint Pid;
        public string Name;
        public float Px, Py, Pz;
        public float Qx, Qy, Qz, Qw;
        public float RadiusM;
    }

    struct WorldModelView
    {
        public WorldModelMode Mode;
        public WorldModelSnapshot Snapshot;
        public long Tenure;
    }

    struct PastPicture
    {
        public uint Pid;
        public DVec3 World;
        public Quaternion Rotation;
        public Composition Parts;
        public CelestialBody Body;
        public CelestialBody About;
        public double Ut;
        public double SizeM;
        public PastStatus Status;
    }

    /// <summary>
    /// Skip is declared first, so a default RigFrame is Skip.
    /// </summary>
    enum RigFrame { Skip, Render, Blank }
    /// <summary>
    /// Truth is declared first, so a default WorldModelView has Mode Truth.
    /// </summary>
    enum WorldModelMode { Truth, Waiting, Model, Stale }
    enum PastStatus { Found, Unseen, Gone, Unsolved }
}
