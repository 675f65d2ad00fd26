namespace Kerbcast
{
    using System.Collections.Generic;

    /// <summary>
    /// Follows craft identities through the history: merges forward into the craft that absorbed them, splits back to the craft they came from.
    /// </summary>
    internal static class IdentityReplay
    {
        /// <summary>
        /// Bounds every merge and split walk, so a cyclic chain cannot loop forever.
        /// </summary>
        public const int MaxDepth = 8;

        /// <summary>
        /// Follows merge links for up to MaxDepth steps. It is true only if into is reached, and
        /// from itself is never compared.
        /// </summary>
        public static bool MergedInto(LightHistory ring, uint from, uint into)
        {
            uint cursor = from;
            for (int steps = 0; steps < MaxDepth; steps++)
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

        /// <summary>The life whose ending record merges its subject into another: the craft track now, otherwise the earlier life that ended by one.</summary>
        public static HistoryTrack MergedLife(LightHistory ring, uint pid)
        {
            // Checks the current craft track first, then at most MaxDepth earlier lives.
            HistoryTrack track = ring.Track(LightHistory.CraftKey(pid));
            for (int lives = 0; lives < MaxDepth && track != null; lives++, track = ring.EarlierLife(track))
            {
                if (track.Ended && track.EndKind == IdentityKind.MergedInto)
                {
                    return track;
                }
            }

            return null;
        }

        /// <summary>The pid a subject continues into: the latest MergedInto entry of the life that merged, else 0.</summary>
        public static uint NextLink(LightHistory ring, uint pid)
        {
            HistoryTrack life = MergedLife(ring, pid);
            if (life == null)
            {
                return 0;
            }

            IReadOnlyList<HistoryEvent> reasons = life.Identity;
            // Scanned from the end, so the latest MergedInto entry wins.
            for (int i = reasons.Count - 1; i >= 0; i--)
            {
                if (reasons[i].Kind == IdentityKind.MergedInto)
                {
                    return reasons[i].Other;
                }
            }

            return 0;
        }

        public static uint SplitParent(LightHistory ring, uint pid, double ut)
        {
            HistoryTrack track = ring.TrackFor(pid, ut);
            // Returns 0 when there is no track, no parent, the track names itself, or the track
            // starts at or before FloorUt. The negated comparison also rejects a NaN start.
            if (track == null || track.ParentPid == 0 || track.ParentPid == pid || !(track.StartUt > ring.FloorUt))
            {
                return 0;
            }

            IReadOnlyList<HistoryEvent> reasons = track.Identity;
            for (int i = 0; i < reasons.Count; i++)
            {
                // The parent counts only when a SplitFrom entry names that same parent.
                if (reasons[i].Kind == IdentityKind.SplitFrom && reasons[i].Other == track.ParentPid)
                {
                    return track.ParentPid;
                }
            }

            return 0;
        }
    }
}
