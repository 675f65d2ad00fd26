/*
 * Holds one saved camera network, merges its optional timing fields over NetworkTuning.Default,
 * and applies static rules for what a scene start or an edit does with the watched craft. PlanEdit
 * rebuilds on a name change or when the network is not running, and applies a changed watch id
 * only when there is no rebuild and no lock. SavedWatchWaits keys pending networks by NetworkId.
 * Take drops networks that have vanished or whose watch has changed since Add. SavedNetworkOutcome
 * carries a token-tagged result, and Refused builds the failure case.
 */
using System;
using System.Collections.Generic;

namespace Kerbcast
{
    // A saved camera network as read from or written to the save.
    internal sealed class SavedNetwork
    {
        public int Slot;

        public uint WatchPersistentId;
        public uint WatchUnsavedMergeOf;

        public uint Revision;
        public uint ContentRevision;
        public string CreateToken;

        public string NetworkId = "";
        public string Name = "Camera network";
        public List<SavedVantage> Vantages = new List<SavedVantage>();

        // NaN means the save omitted the field; Tuning then keeps the default.
        public double MinHoldUt = double.NaN;
        public double MinHoldRealSeconds = double.NaN;
        public double MarginStops = double.NaN;

        /// <summary>
        /// True when the save set at least one of the three options; for example, only MarginStops
        /// being set still counts.
        /// </summary>
        public bool HasOptions
        {
            get
            {
                return !double.IsNaN(MinHoldUt) || !double.IsNaN(MinHoldRealSeconds)
                    || !double.IsNaN(MarginStops);
            }
        }

        public NetworkTuning Tuning
        {
            get
            {
                NetworkTuning t = NetworkTuning.Default;
                if (!double.IsNaN(MinHoldUt)) t.MinHoldUt = MinHoldUt;
                if (!double.IsNaN(MinHoldRealSeconds)) t.MinHoldRealSeconds = MinHoldRealSeconds;
                if (!double.IsNaN(MarginStops)) t.MarginStops = MarginStops;
                return t;
            }
        }

        public uint FlightId
        {
            // With no Owner the id is derived from Slot; with an Owner, HostFlightId is returned
            // and Slot plays no part.
            get { return Owner == null ? CameraId.NetworkWireId(Slot) : HostFlightId; }
        }

        // Owner == null means this network owns its own stream; otherwise the stream
        // belongs to the host flight.
        public string Owner;
        public uint HostFlightId;

        public static bool NeedsRebuild(SavedNetwork before, SavedNetwork after)
        {
            // Only a name change forces a rebuild; differences in Vantages, the watch id or the
            // options do not.
            return before.Name != after.Name;
        }

        public static SavedWatchStart WatchAtStart(uint watch, bool craftKnown,
                                                   bool sceneCraftLoaded)
        {
            // The checks run in order, so watch 0 gives None even when the craft is known; for
            // example, watch 7 with craftKnown false and sceneCraftLoaded true gives Missing.
            if (watch == 0)
                return SavedWatchStart.None;
            if (!craftKnown && !sceneCraftLoaded)
                return SavedWatchStart.Wait;
            return craftKnown ? SavedWatchStart.Aim : SavedWatchStart.Missing;
        }

        public static SavedNetworkEditPlan PlanEdit(SavedNetwork before, SavedNetwork after,
                                                    bool running, bool lockHeld)
        {
            // A network that is not running is always rebuilt, so ApplyWatch is false then, while
            // CarryLiveAim follows lockHeld whether or not a rebuild happens.
            bool rebuild = NeedsRebuild(before, after) || !running;
            bool watchChanged = before.WatchPersistentId != after.WatchPersistentId;
            return new SavedNetworkEditPlan
            {
                Rebuild = rebuild,
                ApplyWatch = !rebuild && !lockHeld && watchChanged,
                CarryLiveAim = lockHeld
            };
        }
    }

    // Saved networks waiting for their watched craft. Take returns only networks whose
    // watch still matches the id recorded when they were added, and clears every entry.
    internal sealed class SavedWatchWaits
    {
        readonly Dictionary<string, uint> _waiting = new Dictionary<string, uint>();

        public bool Any { get { return _waiting.Count > 0; } }

        public void Add(SavedNetwork n)
        {
            // A second Add for the same NetworkId overwrites the watch id recorded earlier.
            _waiting[n.NetworkId] = n.WatchPersistentId;
        }

        public List<SavedNetwork> Take(Func<string, SavedNetwork> find)
        {
            List<SavedNetwork> watches =
                new List<SavedNetwork>(_waiting.Count);
            foreach (KeyValuePair<string, uint> waiting in _waiting)
            {
                SavedNetwork n = find(waiting.Key);
                if (n != null && n.WatchPersistentId == waiting.Value)
                    watches.Add(n);
            }
            // Clearing happens after the loop because changing the dictionary during foreach would
            // throw; entries rejected by the match test are not kept.
            _waiting.Clear();
            return watches;
        }
    }

    internal struct SavedNetworkOutcome
    {
        public string Token;
        public bool Ok;
        public string NetworkId;
        public string Code;
        public string Text;
        public long AtMs;

        /// <summary>
        /// AtMs is left at 0, and Ok is false.
        /// </summary>
        public static SavedNetworkOutcome Refused(
            string token, string networkId, string code, string text)
        {
            return new SavedNetworkOutcome
            {
                Token = token, Ok = false, NetworkId = networkId, Code = code, Text = text
            };
        }
    }

}
