/*
 * Declares the vocabulary for placing a camera by anchors: the direction an anchor can aim along,
 * the kind of thing an anchor is, how it moves and how fully it is applied. It also declares the
 * interface a rig implements to give its render pose, add its own named anchors to a shared list,
 * and locate a vessel by its id.
 */
using System.Collections.Generic;
using Kerbcast.Api;

namespace Kerbcast
{
    public enum AnchorDirection
    {
        /// <summary>
        /// Zero, so a default-initialised AnchorDirection reads as None.
        /// </summary>
        None = 0,
        Prograde = 1,
        Retrograde = 2,
        Normal = 3,
        Antinormal = 4,
        RadialIn = 5,
        RadialOut = 6,
        Maneuver = 7,
        Sun = 8,
        Target = 9,
        TargetRelativeVelocity = 10,
    }

    public enum AnchorKind
    {
        Part = 0,
        Vessel = 1,
        Surface = 2,
        Direction = 3,
        Kinematic = 4,
    }

    public enum AnchorMotion
    {
        None = 0,
        Conic = 1,
        StateVector = 2,
        Surface = 3,
    }

    public enum AnchorPolicy
    {
        ObservedOnly = 0,
        Full = 1,
    }

    /// <summary>A rig that places a camera by anchors: its render pose, its own anchors, and where a vessel is.</summary>
    internal interface IAnchorRig
    {
        bool TryRenderPose(out DVec3 eye, out DVec3 forward, out DVec3 up);
        void AddOwnAnchors(List<KeyValuePair<string, AnchorSpec>> into);
        bool TryLocateVessel(uint pid, out DVec3 world, out double radius, out bool occluded, out bool unseen);
    }
}
