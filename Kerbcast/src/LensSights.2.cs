using System;
using System.Collections.Generic;

namespace Kerbcast
{
	/// <summary>
	/// The solve for each craft a lens has seen: the same answer asked for on the
	/// same data is solved once and shared.
	/// </summary>
	internal sealed class LensSights
	{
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

		private const int MinKeep = 64;
		private const double StaleUt = 60;

		private readonly Dictionary<uint, Seen> _seen = new Dictionary<uint, Seen>();
		private readonly List<uint> _scratch = new List<uint>();
		private int _keep = MinKeep;
		private double _coverT = double.NaN;
		private double _spreadNow;
		private double _spreadBefore;

		public double LastT { get; private set; } = double.NaN;

		/// <summary>
		/// The greater of this frame's spread and the last one's, as covered
		/// through <see cref="Cover"/>.
		/// </summary>
		public double SpreadM
		{
			get { return Math.Max(_spreadNow, _spreadBefore); }
		}

		public long Solves { get; private set; }
		public long Shared { get; private set; }

		public void Cover(double t, double distanceM)
		{
			// A new instant rolls the spread: the old maximum is kept one frame so SpreadM does
			// not drop to zero between frames.
			if (t != _coverT)
			{
				_spreadBefore = _spreadNow;
				_spreadNow = 0;
				_coverT = t;
			}

			if (distanceM > _spreadNow)
			{
				_spreadNow = distanceM;
			}
		}

		public LensSight See<TB>(LightHistory ring, uint pid, double t,
		                         int lensBody, DVec3 lensOffset, double c,
		                         ref TB tree)
			where TB : IBodyTree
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

			// All eight keys must match for the stored sight to be reused; a change to the
			// instant, the history generation, the spread, c, the lens body or any lens offset
			// component forces a fresh solve.
			if (seen.T == t && seen.Generation == ring.Generation && seen.Spread == SpreadM
				&& seen.C == c && seen.LensBody == lensBody
				&& seen.Lens.X == lensOffset.X && seen.Lens.Y == lensOffset.Y
				&& seen.Lens.Z == lensOffset.Z)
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

			// The hold carries the last shown instant forward so a new solve for the same craft
			// need not land before it; it is reset whenever nothing is found.
			double notBefore = seen.Hold.NotBefore(t, ring.Generation, c, lensBody);
			PastSight rule = PastInstant.Craft(ring, pid, t, lensBody, lensOffset, c,
				ref tree, notBefore, seen.Hold.Frame, SpreadM);

			seen.Sight = new LensSight
			{
				Status = rule.Status, Pid = pid, Ut = rule.Ut, State = rule.State,
				Track = rule.Track, Frame = rule.Frame, About = rule.About
			};

			if (!rule.Found)
			{
				seen.Hold.Reset();
				return seen.Sight;
			}

			seen.Hold.Shown(t, rule.Ut, ring.Generation, c, lensBody, rule.Frame);
			// Parts are looked up only for a found sight, at the instant the light left the craft
			// rather than the lens instant t.
			Composition parts = ring.CompositionAt(rule.Track, rule.Ut);
			seen.Sight.Parts = parts;
			if (parts != null)
			{
				seen.Sight.SizeM = parts.SizeM;
			}

			return seen.Sight;
		}

		/// <summary>
		/// See <paramref name="pid"/>, and while it is plainly
		/// <see cref="PastStatus.Unseen"/> follow it back to the craft it split from.
		/// </summary>
		public LensSight SeeAsItWas<TB>(LightHistory ring, uint pid, double t,
		                                int lensBody, DVec3 lensOffset, double c,
		                                ref TB tree)
			where TB : IBodyTree
		{
			LensSight his = See(ring, pid, t, lensBody, lensOffset, c, ref tree);
			// Bounded by MaxDepth so a cycle of split parents cannot loop forever; a parent of 0
			// ends the walk early.
			for (int hop = 0; hop < IdentityReplay.MaxDepth && his.Status == PastStatus.Unseen; hop++)
			{
				uint parent = IdentityReplay.SplitParent(ring, his.Pid, t);
				if (parent == 0)
				{
					break;
				}
				his = See(ring, parent, t, lensBody, lensOffset, c, ref tree);
			}

			return his;
		}

		/// <summary>
		/// Like <see cref="SeeAsItWas"/>, but for the craft a display is about to
		/// show: where the craft drawn so far merged into the subject, it is
		/// followed along the merge chain before the subject itself is seen.
		/// </summary>
		/// <param name="drawn">
		/// The craft actually drawn; updated as the chain is followed.
		/// </param>
		public LensSight SeeSubject<TB>(LightHistory ring, uint subject, ref uint drawn,
		                                double t, int lensBody, DVec3 lensOffset,
		                                double c, ref TB tree)
			where TB : IBodyTree
		{
			bool walking = drawn != 0 && drawn != subject
				&& IdentityReplay.MergedInto(ring, drawn, subject);

			if (walking)
			{
				for (int hop = 0; hop < IdentityReplay.MaxDepth && drawn != subject; hop++)
				{
					HistoryTrack encounter = IdentityReplay.MergedLife(ring, drawn);
					if (encounter == null)
					{
						break;
					}

					LensSight his = SeeAsItWas(ring, drawn, t, lensBody, lensOffset, c,
						ref tree);

					// The drawn craft counts as reachable when it is seen under its own id on a
					// life other than the merged one, or after that life ended.
					bool reachable = his.Found && his.Pid == drawn
						&& (!ReferenceEquals(his.Track, encounter)
							|| his.Ut > encounter.EndUt);

					// A sight that is neither gone nor reachable is shown as it stands rather than
					// jumping ahead to the subject.
					if (his.Status != PastStatus.Gone && !reachable)
					{
						return his;
					}

					if (reachable)
					{
						break;
					}

					drawn = IdentityReplay.NextLink(ring, drawn);
				}
			}

			// Once the chain is walked or abandoned, the subject is what is drawn.
			drawn = subject;
			return SeeAsItWas(ring, subject, t, lensBody, lensOffset, c, ref tree);
		}

		// Drops rows not asked about within the stale window; failing that, the
		// row asked about least recently, or else lets the keep grow.
		private void MakeRoom(double t)
		{
			_scratch.Clear();
			foreach (KeyValuePair<uint, Seen> kv in _seen)
			{
				// Written with negated comparisons so a NaN T, as on a row never solved, counts as
				// stale, as does any row from after t.
				if (!(kv.Value.T >= t - StaleUt) || !(kv.Value.T <= t))
				{
					_scratch.Add(kv.Key);
				}
			}

			foreach (uint id in _scratch)
			{
				_seen.Remove(id);
			}

			if (_seen.Count < _keep)
			{
				return;
			}

			uint eldest = 0;
			double eldestT = t;
			foreach (KeyValuePair<uint, Seen> kv in _seen)
			{
				if (kv.Value.T < eldestT)
				{
					eldestT = kv.Value.T;
					eldest = kv.Key;
				}
			}

			// Equal to t means every remaining row was asked about this instant, so none can go
			// and the limit doubles instead, e.g. 64 to 128.
			if (eldestT < t)
			{
				_seen.Remove(eldest);
				return;
			}

			_keep *= 2;
		}

		public bool Stale(double t)
		{
			// Also true while LastT is still NaN, so a lens never asked about is pruned.
			return !(LastT >= t - StaleUt) || !(LastT <= t);
		}
	}
}
