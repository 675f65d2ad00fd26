using System.Collections.Generic;

namespace Kerbcast
{
	/// <summary>
	/// A craft's relationship to other craft, read at an instant: which craft it
	/// merged into and which it split from.
	/// </summary>
	internal static class IdentityReplay
	{
		/// <summary>
		/// How many links a chain is followed at most.
		/// </summary>
		public const int MaxDepth = 8;

		/// <summary><paramref name="from"/> has merged into <paramref name="into"/>.</summary>
		public static bool MergedInto(LightHistory ring, uint from, uint into)
		{
			uint cursor = from;
			// Bounded by MaxDepth, so a chain longer than eight links or a cycle reads as not
			// merged.
			for (int hop = 0; hop < MaxDepth; hop++)
			{
				cursor = NextLink(ring, cursor);
				if (cursor == 0)
				{
					return false;
				}

				if (cursor == into)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// The latest life of <paramref name="pid"/> that ended by merging into
		/// another craft, walking back through earlier lives; null for none.
		/// </summary>
		public static HistoryTrack MergedLife(LightHistory ring, uint pid)
		{
			HistoryTrack t = ring.Track(LightHistory.CraftKey(pid));
			for (int hop = 0; hop < MaxDepth && t != null; hop++, t = ring.EarlierLife(t))
			{
				if (t.Ended && t.EndKind == IdentityKind.MergedInto)
				{
					return t;
				}
			}

			return null;
		}

		/// <summary>The id <paramref name="pid"/> merged into, or 0 for none.</summary>
		public static uint NextLink(LightHistory ring, uint pid)
		{
			HistoryTrack t = MergedLife(ring, pid);
			if (t == null)
			{
				return 0;
			}

			IReadOnlyList<HistoryEvent> events = t.Identity;
			// Read from the end so the latest merge of that life is taken.
			for (int i = events.Count - 1; i >= 0; i--)
			{
				if (events[i].Kind == IdentityKind.MergedInto)
				{
					return events[i].Other;
				}
			}

			return 0;
		}

		/// <summary>
		/// The craft <paramref name="pid"/> split from, read from the track that
		/// holds <paramref name="ut"/>; 0 where there is none or the track starts
		/// at or before the history's floor.
		/// </summary>
		public static uint SplitParent(LightHistory ring, uint pid, double ut)
		{
			HistoryTrack t = ring.TrackFor(pid, ut);
			// A track starting at or before the floor may have lost its split event, so no parent
			// is claimed; negated so a NaN start also yields 0.
			if (t == null || t.ParentPid == 0 || t.ParentPid == pid || !(t.StartUt > ring.FloorUt))
			{
				return 0;
			}

			IReadOnlyList<HistoryEvent> events = t.Identity;
			for (int i = 0; i < events.Count; i++)
			{
				// The parent is trusted only when a split event names it as well.
				if (events[i].Kind == IdentityKind.SplitFrom && events[i].Other == t.ParentPid)
				{
					return t.ParentPid;
				}
			}

			return 0;
		}
	}
}
