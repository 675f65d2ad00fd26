/*
 * Holds one sighting's status, identifiers, time, recorded state, track, parts, size and frame;
 * Found is true only when Status equals PastStatus.Found.
 */
using UnityEngine;

namespace Kerbcast
{
    internal struct LensSight
    {
        public PastStatus Status;
        public uint Pid;
        public double Ut;
        public HistoryState State;
        public HistoryTrack Track;
        public Composition Parts;
        public double SizeM;
        public int Frame;
        public DVec3 About;
        public bool Found { get { return Status == PastStatus.Found; } }
    }
}
