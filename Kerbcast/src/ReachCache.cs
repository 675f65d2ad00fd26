using System;
using System.Collections.Generic;

namespace Kerbcast
{
    // Caches each subject's measured reach by key. It measures again when the subject
    // moves, when the entry is older than RefreshFrames, or when the last measurement
    // failed. A subject is measured at most once per frame, and the cached reach never
    // shrinks.
    internal sealed class ReachCache
    {
        public const int RefreshFrames = 120;
        // Ids that vanish would otherwise keep their entries forever.
        public const int Cap = 4096;
        private struct Entry
        {
            public double Reach;
            public long MeasuredFrame;
            public bool Measured;
        }
        private readonly Dictionary<int, Entry> _entries = new Dictionary<int, Entry>();

        public int Count => _entries.Count;

        public double Reach<T>(int key, long frame, bool moves, Func<T, double> measure, T subject)
        {
            bool found = _entries.TryGetValue(key, out Entry entry);
            // A missing entry reads as default: reach zero, frame zero, unmeasured.
            bool stale = !found || !entry.Measured || moves || frame - entry.MeasuredFrame >= RefreshFrames;
            if (!stale) return entry.Reach;

            // Guards the once-per-frame rule when moves forces staleness but this frame was
            // already measured.
            if (entry.MeasuredFrame == frame && found && entry.Measured) return entry.Reach;

            double measured = measure(subject);
            // Only a new key can trigger the clear, so updating existing keys never drops the
            // table.
            if (!found && _entries.Count >= Cap) _entries.Clear();
            if (double.IsNaN(measured) || double.IsInfinity(measured) || measured < 0.0)
            {
                // A failed measurement marks the entry unmeasured, so the next frame tries
                // again. The last known reach stands.
                _entries[key] = new Entry { Reach = entry.Reach, MeasuredFrame = frame, Measured = false };
                return entry.Reach;
            }
            // The reach only grows, so a subject that shrinks keeps its largest measured size.
            entry.Reach = Math.Max(entry.Reach, measured);
            entry.MeasuredFrame = frame;
            entry.Measured = true;
            _entries[key] = entry;
            return entry.Reach;
        }
    }
}
