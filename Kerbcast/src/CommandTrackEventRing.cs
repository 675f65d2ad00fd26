using System;
using System.Collections.Generic;

namespace Kerbcast
{
    // One state change of the track column: whether the view was occluded and
    // by what, whether it was sunlit, and the blank reason if any.
    // State equality ignores the UT so a re-decided state never records twice.
    public readonly struct CommandTrackEvent
    {
        public readonly double Ut;
        public readonly bool Occluded;
        public readonly string Occluder;
        public readonly bool Sunlit;
        public readonly string Blank;

        // Set on states estimated by the solver rather than recorded.
        public readonly bool Predicted;

        public CommandTrackEvent(double ut, bool occluded, string occluder, bool sunlit, string blank, bool predicted = false)
        {
            Ut = ut;
            Occluded = occluded;
            // A null occluder becomes "" and an empty blank becomes null, so SameStateAs compares
            // normalised values.
            Occluder = occluder ?? "";
            Sunlit = sunlit;
            Blank = string.IsNullOrEmpty(blank) ? null : blank;
            Predicted = predicted;
        }

        public bool SameStateAs(CommandTrackEvent o)
        {
            return Occluded == o.Occluded
                && Occluder == o.Occluder
                && Sunlit == o.Sunlit
                && Blank == o.Blank;
        }

        // Equality over the camera's own axes, ignoring the blank.
        public bool SameCameraAxisAs(CommandTrackEvent o)
        {
            return Occluded == o.Occluded
                && Occluder == o.Occluder
                && Sunlit == o.Sunlit;
        }

        // Appends solver-side edge estimates later than recordedUt, marked as
        // predicted and carrying the given blank. An edge whose state matches
        // the last entry is skipped.
        public static void AppendPredicted(List<CommandTrackEvent> into,
                                           List<KeyValuePair<double, CommandTrackEvent>> edges,
                                           double recordedUt,
                                           string blank)
        {
            for (int i = 0; i < edges.Count; i++)
            {
                double edgeUt = edges[i].Key;
                // Edges at or before the recorded UT are already covered by recorded events.
                if (edgeUt <= recordedUt) continue;
                CommandTrackEvent value = edges[i].Value;
                var adjusted = new CommandTrackEvent(edgeUt, value.Occluded, value.Occluder,
                    value.Sunlit, blank, true);
                // Compared with the last entry, including ones just appended, so consecutive
                // predicted edges of the same state collapse.
                if (into.Count > 0 && into[into.Count - 1].SameStateAs(adjusted)) continue;
                into.Add(adjusted);
            }
        }
    }

    // Fixed capacity, overwriting the oldest entry when full. An event earlier
    // than the latest clears the ring first.
    public sealed class CommandTrackEventRing
    {
        readonly CommandTrackEvent[] _items;
        int _start;

        public int Count { get; private set; }
        /// <summary>
        /// Index 0 is the oldest entry, counted from _start around the array.
        /// </summary>
        public CommandTrackEvent this[int i] { get { return _items[(_start + i) % _items.Length]; } }

        public CommandTrackEventRing(int capacity)
        {
            // Capacity is at least one so the modulo never divides by zero.
            _items = new CommandTrackEvent[Math.Max(1, capacity)];
        }

        // True when the event changed the latest state and was appended.
        public bool Record(CommandTrackEvent e)
        {
            if (Count > 0)
            {
                CommandTrackEvent latest = this[Count - 1];
                // Time going backward, such as after a reload, wipes the history so it stays in UT
                // order.
                if (e.Ut < latest.Ut)
                {
                    Clear();
                }
                else if (e.SameStateAs(latest))
                {
                    return false;
                }
            }
            // When full, the oldest slot is overwritten and the start moves on, keeping Count at
            // capacity.
            if (Count == _items.Length)
            {
                _items[_start] = e;
                _start = (_start + 1) % _items.Length;
                return true;
            }
            _items[(_start + Count) % _items.Length] = e;
            Count++;
            return true;
        }

        public void Clear()
        {
            // Entries are not erased; Count alone bounds what the indexer shows.
            _start = 0;
            Count = 0;
        }
    }
}
