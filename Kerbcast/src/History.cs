/*
 * Declares the records a craft's history is built from. These cover the bodies it moves among,
 * identity events such as splits, merges, losses and recovery, why a history segment begins, each
 * part's pose, and a craft's picture at a past UT with whether it was found, unseen, gone or
 * unsolved.
 */
using UnityEngine;

namespace Kerbcast
{
    internal struct HistoryBody
    {
        public int Index;
        public int Parent;
        public double Mu;
        public double Radius;
        public double SoiRadius;
        public double MaxOrbitalSpeed;
        public double PeriapsisM;
        public DVec3 Spin;
        public double RotThresholdM;
    }

    internal struct HistoryEvent
    {
        public double Ut;
        public IdentityKind Kind;
        public uint Other;
    }

    /// <summary>
    /// The byte base type keeps each value one byte wide, so records holding it stay small.
    /// </summary>
    internal enum HistoryKind : byte
    {
        Conic = 0,
        Surface = 1,
    }

    internal enum HistoryReason : byte
    {
        Start = 0,
        Departure = 1,
        CoastEnd = 2,
        SoiChange = 3,
        SoiExit = 4,
        Load = 5,
        Unload = 6,
        OnRails = 7,
        OffRails = 8,
        Split = 9,
    }

    /// <summary>
    /// Also byte-wide; HistoryEvent pairs one of these with the UT it happened at and the id of the
    /// other craft involved.
    /// </summary>
    internal enum IdentityKind : byte
    {
        Begin = 0,
        SplitFrom = 1,
        SplitOff = 2,
        MergedInto = 3,
        Absorbed = 4,
        PartLoss = 5,
        Destroyed = 6,
        Recovered = 7,
        Removed = 8,
    }

    internal interface IPastPath
    {
        bool TryAt(double ut, out DVec3 position);
    }

    internal struct PartRecord
    {
        public uint Pid;
        public string Name;
        /// <summary>
        /// Position is three floats and rotation four quaternion components, stored as plain fields
        /// rather than Unity vectors.
        /// </summary>
        public float Px;
        public float Py;
        public float Pz;
        public float Qx;
        public float Qy;
        public float Qz;
        public float Qw;
        public float RadiusM;
    }

    /// <summary>A craft as it was at a past UT.</summary>
    internal struct PastPicture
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

    internal enum PastStatus
    {
        /// <summary>
        /// Zero, so a default PastStatus reads as Found.
        /// </summary>
        Found = 0,
        Unseen = 1,
        Gone = 2,
        Unsolved = 3,
    }
}
