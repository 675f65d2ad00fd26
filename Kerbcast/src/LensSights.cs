/*
 * Caches, per lens, the latest sight of each craft so repeated queries with identical inputs reuse
 * one solve of PastInstant.Craft. See solves or shares one reading per pid. SeeAsItWas walks back
 * through split parents while a craft is unseen. SeeSubject keeps showing a craft that merged into
 * the subject until the lens sees past that merge. Cover records the largest distance per instant,
 * and the spread taken from the current and previous instants is part of every cache key. The
 * cache evicts stale or oldest readings and doubles its limit when all are current.
 */
namespace Kerbcast
{
    using System;
    using System.Collections.Generic;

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

        public bool Found
        {
            get { return Status == PastStatus.Found; }
        }
    }

    internal sealed class LensSights
    {
        private const int MinKeep = 64;

        /// <summary>
        /// Game seconds within which a reading, or a whole lens, still counts as current.
        /// </summary>
        private const double StaleUt = 60.0;

        private readonly Dictionary<uint, Seen> _seen = new Dictionary<uint, Seen>();
        private readonly List<uint> _scratch = new List<uint>();
        /// <summary>
        /// Entry limit that triggers MakeRoom; it only grows, doubling when every kept reading is
        /// at the current instant.
        /// </summary>
        private int _keep = MinKeep;
        private double _spreadNow;
        private double _spreadBefore;
        private double _coverT = double.NaN;

        public double LastT { get; private set; } = double.NaN;

        public double SpreadM
        {
            get { return Math.Max(_spreadNow, _spreadBefore); }
        }

        public long Solves { get; private set; }

        public long Shared { get; private set; }

        /// <summary>
        /// Keeps the largest distance for instant t. A new t rolls the current maximum into
        /// _spreadBefore, so SpreadM covers this and the previous instant: 300 m at t=10, then 120
        /// m at t=11, gives SpreadM 300.
        /// </summary>
        public void Cover(double t, double distanceM)
        {
            if (t != _coverT)
            {
                _spreadBefore = _spreadNow;
                _spreadNow = 0.0;
                _coverT = t;
            }

            if (distanceM > _spreadNow)
            {
                _spreadNow = distanceM;
            }
        }

        /// <summary>
        /// Where a craft is seen from the lens at an instant; a reading solved for the same inputs is shared rather than solved again.
        /// </summary>
        public LensSight See<TB>(LightHistory ring, uint pid, double t, int lensBody, DVec3 lensOffset, double c, ref TB tree) where TB : IBodyTree
        {
            LastT = t;
            Seen seen;
            if (!_seen.TryGetValue(pid, out seen))
            {
                if (_seen.Count >= _keep)
                {
                    MakeRoom(t);
                }

                _seen[pid] = seen = new Seen();
            }

            // Every input of the solve must match, including ring generation and spread, or the
            // reading is solved again; a new entry's NaN T never matches.
            if (seen.T == t && seen.Generation == ring.Generation && seen.Spread == SpreadM && seen.C == c && seen.LensBody == lensBody && seen.Lens.X == lensOffset.X && seen.Lens.Y == lensOffset.Y && seen.Lens.Z == lensOffset.Z)
            {
                Shared++;
                return seen.Sight;
            }

            Solves++;
            seen.T = t;
            seen.Lens = lensOffset;
            seen.Spread = SpreadM;
            seen.C = c;
            seen.LensBody = lensBody;
            seen.Generation = ring.Generation;

            // The per-pid hold's NotBefore value and frame from earlier solves go into the solve,
            // and Shown records the found result back into the hold.
            double notBefore = seen.Hold.NotBefore(t, ring.Generation, c, lensBody);
            PastSight sight = PastInstant.Craft<TB>(ring, pid, t, lensBody, lensOffset, c, ref tree, notBefore, seen.Hold.Frame, SpreadM);
            seen.Sight = new LensSight
            {
                Status = sight.Status,
                Pid = pid,
                Ut = sight.Ut,
                State = sight.State,
                Track = sight.Track,
                Frame = sight.Frame,
                About = sight.About,
            };
            // A reading that was not found leaves Parts null and SizeM zero, and resets the hold.
            if (!sight.Found)
            {
                seen.Hold.Reset();
                return seen.Sight;
            }

            seen.Hold.Shown(t, sight.Ut, ring.Generation, c, lensBody, sight.Frame);
            // SizeM comes from the composition at the sighted time and stays zero when there is
            // none.
            Composition parts = ring.CompositionAt(sight.Track, sight.Ut);
            seen.Sight.Parts = parts;
            if (parts != null)
            {
                seen.Sight.SizeM = parts.SizeM;
            }

            return seen.Sight;
        }

        /// <summary>
        /// What the lens sees of a craft, falling back to the craft it split from while the craft itself is not yet seen.
        /// </summary>
        public LensSight SeeAsItWas<TB>(LightHistory ring, uint pid, double t, int lensBody, DVec3 lensOffset, double c, ref TB tree) where TB : IBodyTree
        {
            // Only an Unseen status triggers the fallback. Each step asks for the split parent of
            // the pid last tried, for up to MaxDepth hops, and the last reading is returned even
            // if it is still unseen.
            LensSight sight = See(ring, pid, t, lensBody, lensOffset, c, ref tree);
            for (int depth = 0; depth < IdentityReplay.MaxDepth && sight.Status == PastStatus.Unseen; depth++)
            {
                uint parent = IdentityReplay.SplitParent(ring, sight.Pid, t);
                if (parent == 0)
                {
                    break;
                }

                sight = See(ring, parent, t, lensBody, lensOffset, c, ref tree);
            }

            return sight;
        }

        /// <summary>
        /// What a subject's presentation shows: the craft drawn before it merged into the subject while that craft is still what the lens sees, otherwise the subject as it was.
        /// </summary>
        public LensSight SeeSubject<TB>(LightHistory ring, uint subject, ref uint drawn, double t, int lensBody, DVec3 lensOffset, double c, ref TB tree) where TB : IBodyTree
        {
            // drawn is the pid shown before; it is kept only when it merged into subject within
            // MaxDepth links.
            if (drawn != 0 && drawn != subject && IdentityReplay.MergedInto(ring, drawn, subject))
            {
                for (int depth = 0; depth < IdentityReplay.MaxDepth && drawn != subject; depth++)
                {
                    HistoryTrack life = IdentityReplay.MergedLife(ring, drawn);
                    if (life == null)
                    {
                        break;
                    }

                    LensSight forward = SeeAsItWas(ring, drawn, t, lensBody, lensOffset, c, ref tree);
                    // reached means the lens already sees drawn beyond its merging life, either on
                    // another track or after that life's end, so the subject can take over.
                    bool reached = forward.Found && forward.Pid == drawn && (!ReferenceEquals(forward.Track, life) || forward.Ut > life.EndUt);
                    // A pre-merge craft that is still found or unseen is what the lens shows; Gone
                    // means this link is over, so the walk moves on to the next merge target.
                    if (forward.Status != PastStatus.Gone && !reached)
                    {
                        return forward;
                    }

                    if (reached)
                    {
                        break;
                    }

                    drawn = IdentityReplay.NextLink(ring, drawn);
                }
            }

            // Reaching the merge, a broken link or the depth limit all hand the display over to
            // subject for later calls.
            drawn = subject;
            return SeeAsItWas(ring, subject, t, lensBody, lensOffset, c, ref tree);
        }

        /// <summary>
        /// First drops readings outside [t - StaleUt, t], NaN times included. If the cache is still
        /// full, it evicts the single oldest reading before t, or doubles _keep when every reading
        /// is at t.
        /// </summary>
        private void MakeRoom(double t)
        {
            _scratch.Clear();
            foreach (KeyValuePair<uint, Seen> pair in _seen)
            {
                if (!(pair.Value.T >= t - StaleUt) || !(pair.Value.T <= t))
                {
                    _scratch.Add(pair.Key);
                }
            }

            foreach (uint pid in _scratch)
            {
                _seen.Remove(pid);
            }

            if (_seen.Count < _keep)
            {
                return;
            }

            uint oldest = 0;
            double oldestT = t;
            foreach (KeyValuePair<uint, Seen> pair in _seen)
            {
                if (pair.Value.T < oldestT)
                {
                    oldestT = pair.Value.T;
                    oldest = pair.Key;
                }
            }

            if (oldestT < t)
            {
                _seen.Remove(oldest);
            }
            else
            {
                _keep *= 2;
            }
        }

        /// <summary>
        /// True when the last See fell outside the window ending at t, or never happened, because a
        /// NaN LastT fails both tests.
        /// </summary>
        public bool Stale(double t)
        {
            return !(LastT >= t - StaleUt) || !(LastT <= t);
        }

        /// <summary>The one reading and the inputs it was solved for.</summary>
        private sealed class Seen
        {
            public double T = double.NaN;
            public DVec3 Lens;
            public double Spread;
            public double C;
            public int LensBody;
            public long Generation;
            public LensSight Sight;
            public InstantHold Hold;
        }
    }
}
