/*
 * Keeps the list of saved camera networks, each a named set of vantages with an optional watched
 * craft, and applies requests that create, edit, delete or retarget them. Save, Delete and
 * SetWatch change the list and hand back the prior state, which Undo restores; Record and the
 * outcome list keep the last answer for each request token. When crafts merge, FollowMerge
 * repoints networks and remembers the alias, so later requests that still use the absorbed id are
 * translated, until SettleMerges sees the save has caught up. ToCfg and TryFromCfg write and read
 * the config text, and Json builds the client view.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Kerbcast
{
    internal sealed class SavedNetworkSet
    {
        /// <summary>
        /// FileName and JsonFileName are not read by any method here.
        /// </summary>
        public const string FileName = "networks.cfg";
        public const string JsonFileName = "global.networks.json";
        public const int MaxNameLength = 48;
        /// <summary>
        /// Also used by Check as the most vantages a network may have, and by CleanLabel as the
        /// longest label kept.
        /// </summary>
        public const int OutcomesKept = 64;
        readonly List<SavedNetwork> _networks = new List<SavedNetwork>();
        /// <summary>
        /// Config nodes that could not be read, either unknown nodes or broken NETWORK entries.
        /// ToCfg writes them back unchanged, so a bad entry is never dropped from the file.
        /// </summary>
        readonly List<CfgNode> _kept = new List<CfgNode>();
        /// <summary>
        /// Slots claimed by broken NETWORK entries in _kept. FreeSlot avoids them, so a new network
        /// does not take a slot that a kept entry still names.
        /// </summary>
        readonly HashSet<int> _keptSlots = new HashSet<int>();
        /// <summary>
        /// Ordered oldest first and capped at OutcomesKept by Record.
        /// </summary>
        readonly List<SavedNetworkOutcome> _outcomes = new List<SavedNetworkOutcome>();
        /// <summary>
        /// Keyed by the persistentId of an absorbed craft; each value names the craft it merged
        /// into and whether the save already reflects that.
        /// </summary>
        readonly Dictionary<uint, MergeAlias> _merges = new Dictionary<uint, MergeAlias>();
        /// <summary>
        /// Where FreeSlot starts its search; Save moves it just past each slot it hands out.
        /// </summary>
        int _nextSlot;

        public IReadOnlyList<SavedNetwork> Networks => _networks;
        public IReadOnlyList<SavedNetworkOutcome> Outcomes => _outcomes;

        /// <summary>
        /// Linear search with exact string equality; a null or empty id never matches.
        /// </summary>
        public SavedNetwork Find(string networkId)
        {
            if (string.IsNullOrEmpty(networkId)) return null;
            foreach (var n in _networks) if (n.NetworkId == networkId) return n;
            return null;
        }

        /// <summary>
        /// Returns the first network whose FlightId matches.
        /// </summary>
        public SavedNetwork FindByFlightId(uint flightId)
        {
            foreach (var n in _networks) if (n.FlightId == flightId) return n;
            return null;
        }

        /// <summary>
        /// Keeps one outcome per token. Repeating a token moves its outcome to the end and keeps
        /// its time strictly rising: if the earlier outcome had AtMs 1000 and this call passes 900,
        /// the stored time becomes 1001. Empty tokens are not recorded. Once there are more than 64
        /// outcomes, the oldest is dropped.
        /// </summary>
        public void Record(SavedNetworkOutcome outcome, long atMs)
        {
            if (string.IsNullOrEmpty(outcome.Token)) return;
            int at = _outcomes.FindIndex(o => o.Token == outcome.Token);
            if (at >= 0)
            {
                atMs = Math.Max(atMs, _outcomes[at].AtMs + 1);
                _outcomes.RemoveAt(at);
            }
            outcome.AtMs = atMs;
            _outcomes.Add(outcome);
            if (_outcomes.Count > OutcomesKept) _outcomes.RemoveAt(0);
        }

        /// <summary>
        /// Checks run in order: a refusal already on the request, a repeated create, an unknown id,
        /// a stale base revision, then field validation. Only after all of them pass is anything
        /// changed. before is a copy of an edited network and stays null for a new one; saved is
        /// the live object. Both go to Undo.
        /// </summary>
        public SavedNetworkOutcome Save(CommandCameraRequest r, Func<string> newId, out SavedNetwork before, out SavedNetwork saved)
        {
            before = saved = null;
            string token = r.Token;
            if (r.RefusalCode != null) return SavedNetworkOutcome.Refused(token, r.NetworkId, r.RefusalCode, r.RefusalText);
            // A create that carries a token already used by a network returns that network again,
            // so a resent create does not make a duplicate.
            if (r.NetworkId.Length == 0 && !string.IsNullOrEmpty(token))
                foreach (var n in _networks)
                    if (n.CreateToken == token)
                        return new SavedNetworkOutcome { Token = token, Ok = true, NetworkId = n.NetworkId };
            var target = r.NetworkId.Length > 0 ? Find(r.NetworkId) : null;
            if (r.NetworkId.Length > 0 && target == null)
                return SavedNetworkOutcome.Refused(token, r.NetworkId, "notFound", "no saved network with that id");
            // The base revision is accepted anywhere from the last content edit up to the current
            // revision, because SetWatch and FollowMerge raise only Revision. With ContentRevision
            // 3 and Revision 5, a base of 4 passes and a base of 2 is refused as stale. A negative
            // base skips this check.
            if (target != null && r.BaseRevision >= 0
                && (r.BaseRevision < target.ContentRevision || r.BaseRevision > target.Revision))
                return SavedNetworkOutcome.Refused(token, r.NetworkId, "stale",
                    "the network changed since revision " + r.BaseRevision + "; it is at " + target.Revision);
            string[] bad = Check(r);
            if (bad != null) return SavedNetworkOutcome.Refused(token, r.NetworkId, bad[0], bad[1]);
            // An edit keeps its slot. A new network takes the next free one, or is refused when
            // none is left.
            int slot = target != null ? target.Slot : FreeSlot();
            if (slot < 0) return SavedNetworkOutcome.Refused(token, null, "full", "every network slot is taken");
            SavedNetwork network = target ?? new SavedNetwork
            {
                NetworkId = newId(),
                Slot = slot,
                CreateToken = string.IsNullOrEmpty(token) ? null : token
            };
            saved = network;
            // Copied before any field changes, so Undo can put back exactly the old values.
            if (target != null) before = Copy(target);
            network.Name = CleanName(r.Name);
            uint oldWatch = network.WatchPersistentId, oldWatchMerge = network.WatchUnsavedMergeOf;
            var oldVantages = network.Vantages;
            network.WatchPersistentId = ThroughMerges(r.Aim?.PersistentId ?? 0, out uint watchMerge);
            // An alias found through ThroughMerges wins. Otherwise, if the watched craft is
            // unchanged, the pending alias from before is kept; a different craft starts with
            // none.
            network.WatchUnsavedMergeOf = watchMerge != 0 ? watchMerge : network.WatchPersistentId == oldWatch ? oldWatchMerge : 0;
            network.Vantages = new List<SavedVantage>(r.Vantages.Count);
            foreach (var v in r.Vantages)
            {
                var pick = v.Vantage;
                uint merge = 0;
                if (pick.Kind == CommandVantageKind.Vessel)
                {
                    uint live = ThroughMerges(pick.PersistentId, out merge);
                    // A vantage on an absorbed craft is rewritten to name the surviving craft.
                    if (live != pick.PersistentId) pick = CommandVantage.Vessel(live);
                    // Keep the pending alias an earlier vantage of this network carries for the same craft.
                    if (merge == 0) merge = PendingMergeOf(oldVantages, live);
                }
                network.Vantages.Add(new SavedVantage { Vantage = pick, Label = CleanLabel(v.Label), Fallback = v.Fallback, UnsavedMergeOf = merge });
            }
            network.MinHoldUt = r.MinHoldUt;
            network.MinHoldRealSeconds = r.MinHoldRealSeconds;
            network.MarginStops = r.MarginStops;
            network.Revision = target != null ? target.Revision + 1 : 1;
            // A save marks a content change, so ContentRevision moves up to the new Revision.
            network.ContentRevision = network.Revision;
            if (target == null)
            {
                _networks.Add(network);
                // Only new networks move _nextSlot, so the next create starts searching after this
                // slot, wrapping at 65535.
                _nextSlot = (slot + 1) % 65535;
            }
            return new SavedNetworkOutcome { Token = token, Ok = true, NetworkId = network.NetworkId };
        }

        /// <summary>
        /// Reverses one change. When removed is given, a deleted network is put back at removedAt,
        /// clamped to between 0 and the current count. Otherwise a new network is removed when
        /// before is null, or an edited one gets its copied fields back in place, so references to
        /// it stay valid.
        /// </summary>
        public void Undo(SavedNetwork before, SavedNetwork saved, SavedNetwork removed = null, int removedAt = -1)
        {
            if (removed != null) _networks.Insert(Math.Max(0, Math.Min(removedAt, _networks.Count)), removed);
            else if (saved != null)
            {
                if (before == null) _networks.Remove(saved);
                else CopyInto(before, saved);
            }
        }

        /// <summary>
        /// Callers can take this before Delete and pass it to Undo as removedAt.
        /// </summary>
        public int IndexOf(SavedNetwork n) => _networks.IndexOf(n);

        /// <summary>
        /// Only readable networks are found here; entries kept in _kept cannot be deleted this way.
        /// </summary>
        public SavedNetworkOutcome Delete(CommandCameraRequest r, out SavedNetwork removed)
        {
            removed = Find(r.NetworkId);
            if (removed == null) return SavedNetworkOutcome.Refused(r.Token, r.NetworkId, "notFound", "no saved network with that id");
            _networks.Remove(removed);
            return new SavedNetworkOutcome { Token = r.Token, Ok = true, NetworkId = removed.NetworkId };
        }

        public bool SetWatch(uint flightId, uint persistentId) => SetWatch(flightId, persistentId, out _, out _);

        /// <summary>
        /// Returns false, with saved and before both null, when no network has this flight id or it
        /// already watches this craft. Otherwise the watch changes and any pending merge alias is
        /// cleared, since the new id was set directly. Only Revision is raised, so clients editing
        /// content are not made stale.
        /// </summary>
        public bool SetWatch(uint flightId, uint persistentId, out SavedNetwork before, out SavedNetwork saved)
        {
            before = null;
            saved = FindByFlightId(flightId);
            if (saved == null || saved.WatchPersistentId == persistentId) { saved = null; return false; }
            before = Copy(saved);
            saved.WatchPersistentId = persistentId;
            saved.WatchUnsavedMergeOf = 0;
            saved.Revision++;
            return true;
        }

        /// <summary>
        /// A watch of 0 means the network watches nothing.
        /// </summary>
        public IEnumerable<SavedNetwork> Watching()
        {
            foreach (var n in _networks) if (n.WatchPersistentId != 0) yield return n;
        }

        // Retarget what this save remembers once the craft it names has merged into another. Returns whether
        // anything changed.
        public bool FollowMerge(uint oldPid, uint newPid)
        {
            // Zero ids and a merge of a craft into itself are ignored.
            if (oldPid == 0 || newPid == 0 || oldPid == newPid) return false;
            RecordMerge(oldPid, newPid);
            bool changed = false;
            foreach (var n in _networks)
            {
                bool here = n.WatchPersistentId == oldPid;
                if (here)
                {
                    // If the watch already carries an alias, that first absorbed id is kept, so
                    // the config still writes the id the save knows.
                    if (n.WatchUnsavedMergeOf == 0) n.WatchUnsavedMergeOf = oldPid;
                    n.WatchPersistentId = newPid;
                }
                for (int i = 0; i < n.Vantages.Count; i++)
                {
                    var v = n.Vantages[i];
                    if (v.Vantage.Kind != CommandVantageKind.Vessel || v.Vantage.PersistentId != oldPid) continue;
                    n.Vantages[i] = new SavedVantage
                    {
                        Vantage = CommandVantage.Vessel(newPid),
                        Label = v.Label,
                        Fallback = v.Fallback,
                        UnsavedMergeOf = v.UnsavedMergeOf != 0 ? v.UnsavedMergeOf : oldPid
                    };
                    here = true;
                }
                if (here) { n.Revision++; changed = true; }
            }
            return changed;
        }

        void RecordMerge(uint oldPid, uint newPid)
        {
            // A survivor cannot also be an absorbed craft. Aliases that pointed at oldPid are
            // moved on to newPid, so chains collapse: after A into B and then B into C, both A and
            // B map straight to C. An alias that already exists for oldPid is left alone.
            _merges.Remove(newPid);
            // The keys are copied first because the loop writes back into the dictionary.
            foreach (uint absorbed in new List<uint>(_merges.Keys))
            {
                var a = _merges[absorbed];
                // MergeAlias is a struct, so the changed copy has to be stored back in the
                // dictionary.
                if (a.Survivor == oldPid) { a.Survivor = newPid; _merges[absorbed] = a; }
            }
            if (!_merges.ContainsKey(oldPid)) _merges[oldPid] = new MergeAlias { Survivor = newPid };
        }

        // Turn a persistentId this machine no longer recognises into one it does, if a merge is known.
        uint ThroughMerges(uint sent, out uint unsavedMergeOf)
        {
            unsavedMergeOf = 0;
            if (!_merges.TryGetValue(sent, out var alias)) return sent;
            // Only merges the save does not hold yet report the sent id as pending, so it can be
            // written to the config in place of the survivor.
            if (!alias.InSave) unsavedMergeOf = sent;
            return alias.Survivor;
        }

        // The alias an earlier vantage still carries for the craft it now names.
        static uint PendingMergeOf(List<SavedVantage> vantages, uint live)
        {
            // Returns the first alias found on a vessel vantage naming live, or 0 if none.
            foreach (var v in vantages)
                if (v.UnsavedMergeOf != 0 && v.Vantage.Kind == CommandVantageKind.Vessel && v.Vantage.PersistentId == live)
                    return v.UnsavedMergeOf;
            return 0;
        }

        // Drop the aliases of merges a save now holds: the survivor is in it and the absorbed craft is not.
        public bool SettleMerges(Func<uint, bool> inSave)
        {
            // A merge counts as settled when the save has the survivor and no longer has the
            // absorbed craft.
            bool Settled(uint absorbed, uint survivor) => inSave(survivor) && !inSave(absorbed);
            foreach (uint absorbed in new List<uint>(_merges.Keys))
            {
                var a = _merges[absorbed];
                // Marks each settled alias with InSave and leaves it in the dictionary.
                // ThroughMerges still translates through it but no longer reports it as pending.
                if (!a.InSave && Settled(absorbed, a.Survivor)) { a.InSave = true; _merges[absorbed] = a; }
            }
            bool changed = false;
            foreach (var n in _networks)
            {
                // Clears pending aliases on watches and vessel vantages once the save holds their
                // merge, so ToCfg goes back to writing the live id. Returns whether any network
                // changed.
                if (n.WatchUnsavedMergeOf != 0 && Settled(n.WatchUnsavedMergeOf, n.WatchPersistentId))
                {
                    n.WatchUnsavedMergeOf = 0;
                    changed = true;
                }
                foreach (var v in n.Vantages)
                    if (v.UnsavedMergeOf != 0 && v.Vantage.Kind == CommandVantageKind.Vessel && Settled(v.UnsavedMergeOf, v.Vantage.PersistentId))
                    {
                        v.UnsavedMergeOf = 0;
                        changed = true;
                    }
            }
            return changed;
        }

        /// <summary>
        /// Returns a code and a message as a two-item array, or null when the request is valid.
        /// Vantages and the aim are checked in order, and only the first problem is reported.
        /// </summary>
        internal static string[] Check(CommandCameraRequest r)
        {
            string name = r.Name?.Trim() ?? "";
            if (name.Length > MaxNameLength)
                return new[] { "badName", "a name takes at most " + MaxNameLength + " characters" };
            if (r.Vantages == null || r.Vantages.Count == 0)
                return new[] { "noVantages", "a network needs at least one vantage" };
            if (r.Vantages.Count > OutcomesKept)
                return new[] { "tooManyVantages", "a network takes at most " + OutcomesKept + " vantages" };
            for (int i = 0; i < r.Vantages.Count; i++)
            {
                var v = r.Vantages[i].Vantage;
                string why = v == null ? "no vantage" : v.Invalid();
                if (why != null) return new[] { "badVantage", "vantage " + i + ": " + why };
            }
            if (r.Aim != null)
            {
                // Only a vessel aim can be watched.
                if (r.Aim.Kind != "vessel") return new[] { "badAim", "a network watches a craft (a vessel aim)" };
                string why = r.Aim.Invalid();
                if (why != null) return new[] { "badAim", why };
            }
            if (!AtLeastZeroOrUnset(r.MinHoldUt) || !AtLeastZeroOrUnset(r.MinHoldRealSeconds) || !AtLeastZeroOrUnset(r.MarginStops))
                return new[] { "badNumber", "hold times and margin must be finite, 0 or more" };
            return null;
        }

        /// <summary>
        /// NaN means unset, so it passes. Infinities and negative numbers fail.
        /// </summary>
        static bool AtLeastZeroOrUnset(double v) => double.IsNaN(v) || (!double.IsInfinity(v) && v >= 0);

        /// <summary>
        /// Slots run from 0 to 65534. The search starts at _nextSlot and wraps, skipping slots used
        /// by networks and by kept entries; for example, with _nextSlot 65534 taken, the next one
        /// tried is 0. Returns -1 when all are used.
        /// </summary>
        int FreeSlot()
        {
            var used = new HashSet<int>();
            foreach (var n in _networks) used.Add(n.Slot);
            used.UnionWith(_keptSlots);
            for (int i = 0; i < 65535; i++)
            {
                int slot = (_nextSlot + i) % 65535;
                if (!used.Contains(slot)) return slot;
            }
            return -1;
        }

        /// <summary>
        /// A name that is empty after cleaning gets a default.
        /// </summary>
        static string CleanName(string name)
        {
            string clean = Clean(name);
            return clean.Length == 0 ? "Camera network" : clean;
        }

        static string CleanLabel(string label)
        {
            string clean = Clean(label);
            // An empty label becomes null, so it is left out of the config and JSON. Longer labels
            // are cut to 64 characters.
            return clean.Length == 0 ? null : clean.Substring(0, Math.Min(clean.Length, OutcomesKept));
        }

        /// <summary>
        /// Turns control characters, newlines among them, into spaces and trims the ends, so a
        /// value always stays on one config line.
        /// </summary>
        static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char c in s) sb.Append(char.IsControl(c) ? ' ' : c);
            return sb.ToString().Trim();
        }

        static SavedNetwork Copy(SavedNetwork n)
        {
            var c = new SavedNetwork();
            CopyInto(n, c);
            return c;
        }

        /// <summary>
        /// Copies the fields one by one. The vantage list is a new list holding the same items.
        /// FlightId and Owner are not copied.
        /// </summary>
        static void CopyInto(SavedNetwork from, SavedNetwork to)
        {
            to.NetworkId = from.NetworkId;
            to.Slot = from.Slot;
            to.Name = from.Name;
            to.WatchPersistentId = from.WatchPersistentId;
            to.WatchUnsavedMergeOf = from.WatchUnsavedMergeOf;
            to.Vantages = new List<SavedVantage>(from.Vantages);
            to.MinHoldUt = from.MinHoldUt;
            to.MinHoldRealSeconds = from.MinHoldRealSeconds;
            to.MarginStops = from.MarginStops;
            to.Revision = from.Revision;
            to.ContentRevision = from.ContentRevision;
            to.CreateToken = from.CreateToken;
        }

        /// <summary>
        /// Writes one KERBCAST_NETWORKS node with nextSlot, a NETWORK block for each readable
        /// network, then each kept node in its original form. Numbers use the invariant culture,
        /// and doubles use round-trip format so they read back exactly.
        /// </summary>
        public string ToCfg()
        {
            var inv = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            sb.Append("KERBCAST_NETWORKS\n{\n");
            sb.Append("\tnextSlot = ").Append(_nextSlot.ToString(inv)).Append('\n');
            foreach (var n in _networks)
            {
                sb.Append("\tNETWORK\n\t{\n");
                Line(sb, 2, "id", n.NetworkId);
                Line(sb, 2, "slot", n.Slot.ToString(inv));
                Line(sb, 2, "name", n.Name);
                Line(sb, 2, "revision", n.Revision.ToString(inv));
                Line(sb, 2, "contentRevision", n.ContentRevision.ToString(inv));
                if (n.CreateToken != null) Line(sb, 2, "createToken", n.CreateToken);
                // A pending alias is written instead of the live watch id, because the save still
                // knows the craft by its old id.
                Line(sb, 2, "watch", (n.WatchUnsavedMergeOf != 0 ? n.WatchUnsavedMergeOf : n.WatchPersistentId).ToString(inv));
                // Unset (NaN) options are left out, and Num reads a missing key back as NaN.
                if (!double.IsNaN(n.MinHoldUt)) Line(sb, 2, "minHoldUt", n.MinHoldUt.ToString("R", inv));
                if (!double.IsNaN(n.MinHoldRealSeconds)) Line(sb, 2, "minHoldRealSeconds", n.MinHoldRealSeconds.ToString("R", inv));
                if (!double.IsNaN(n.MarginStops)) Line(sb, 2, "marginStops", n.MarginStops.ToString("R", inv));
                foreach (var saved in n.Vantages)
                {
                    var v = saved.Vantage;
                    sb.Append("\t\tVANTAGE\n\t\t{\n");
                    Line(sb, 3, "kind", KindTag(v.Kind));
                    switch (v.Kind)
                    {
                        case CommandVantageKind.LaunchSite:
                            if (v.Name.Length > 0) Line(sb, 3, "site", v.Name);
                            Line(sb, 3, "distance", v.Distance.ToString("R", inv));
                            Line(sb, 3, "bearing", v.Bearing.ToString("R", inv));
                            Line(sb, 3, "height", v.Height.ToString("R", inv));
                            break;
                        case CommandVantageKind.Station:
                            Line(sb, 3, "station", v.Name);
                            Line(sb, 3, "height", v.Height.ToString("R", inv));
                            break;
                        case CommandVantageKind.Surface:
                            Line(sb, 3, "body", v.Body);
                            Line(sb, 3, "latitude", v.Latitude.ToString("R", inv));
                            Line(sb, 3, "longitude", v.Longitude.ToString("R", inv));
                            Line(sb, 3, "height", v.Height.ToString("R", inv));
                            break;
                        default:
                            // Vessel vantages write their pending alias over the live id for the
                            // same reason as the watch.
                            Line(sb, 3, "persistentId", (saved.UnsavedMergeOf != 0 ? saved.UnsavedMergeOf : v.PersistentId).ToString(inv));
                            break;
                    }
                    if (saved.Label != null) Line(sb, 3, "label", saved.Label);
                    if (saved.Fallback) Line(sb, 3, "fallback", "True");
                    sb.Append("\t\t}\n");
                }
                sb.Append("\t}\n");
            }
            foreach (var kept in _kept) kept.Write(sb, 1);
            sb.Append("}\n");
            return sb.ToString();
        }

        static void Line(StringBuilder sb, int depth, string key, string value)
        {
            // Every value goes through Clean, so no value can add lines or break the node
            // structure.
            sb.Append('\t', depth).Append(key).Append(" = ").Append(Clean(value)).Append('\n');
        }

        /// <summary>
        /// Any kind not listed is written as vessel, the same fallback the switch blocks below use.
        /// </summary>
        static string KindTag(CommandVantageKind k) => k == CommandVantageKind.LaunchSite ? "launchSite"
            : k == CommandVantageKind.Station ? "station" : k == CommandVantageKind.Surface ? "surface" : "vessel";

        // False only when networks.cfg itself is unreadable. A network that cannot be read is kept and
        // written back rather than taken off file.
        public static bool TryFromCfg(string text, List<string> skipped, out SavedNetworkSet set)
        {
            // Empty or whitespace text gives an empty set and counts as a success.
            set = new SavedNetworkSet();
            if (string.IsNullOrWhiteSpace(text)) return true;
            var root = CfgNode.Parse(text, out bool clean);
            var node = root.Child("KERBCAST_NETWORKS");
            if (node == null || !clean) return false;
            var inv = CultureInfo.InvariantCulture;
            // A missing or bad nextSlot reads as 0, and an out-of-range one is reset to 0.
            int.TryParse(node.Value("nextSlot"), NumberStyles.Integer, inv, out set._nextSlot);
            if (set._nextSlot < 0 || set._nextSlot >= 65535) set._nextSlot = 0;
            var slots = new HashSet<int>();
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var child in node.ChildNodes)
            {
                // Unknown child nodes are kept so ToCfg writes them back.
                if (child.Name != "NETWORK") { skipped?.Add("unknown node '" + child.Name + "'"); set._kept.Add(child); continue; }
                string id = child.Value("id");
                bool slotOk = int.TryParse(child.Value("slot"), NumberStyles.Integer, inv, out int slot)
                              && slot >= 0 && slot < 65535;
                string bad = null;
                if (!slotOk || id.Length == 0) bad = "no id or slot";
                else if (slots.Contains(slot) || ids.Contains(id)) bad = "slot " + slot + " or its id is taken by an earlier one";
                var n = bad == null ? Network(child, id, slot, out bad) : null;
                if (n == null)
                {
                    skipped?.Add("network " + id + " '" + child.Value("name") + "': " + bad);
                    set._kept.Add(child);
                    // A slot goes into _keptSlots only if no earlier entry has it, so FreeSlot
                    // skips it without taking it from a loaded network.
                    if (slotOk && slots.Add(slot)) set._keptSlots.Add(slot);
                    if (id.Length > 0) ids.Add(id);
                    continue;
                }
                slots.Add(slot);
                ids.Add(id);
                set._networks.Add(n);
            }
            return true;
        }

        /// <summary>
        /// Builds a network from its node, or returns null with the reason in bad. One invalid
        /// vantage, no vantages, or more than 64 vantages rejects the whole network.
        /// </summary>
        static SavedNetwork Network(CfgNode node, string id, int slot, out string bad)
        {
            var inv = CultureInfo.InvariantCulture;
            bad = null;
            var n = new SavedNetwork
            {
                NetworkId = id,
                Slot = slot,
                Name = CleanName(node.Value("name")),
                MinHoldUt = Num(node, "minHoldUt"),
                MinHoldRealSeconds = Num(node, "minHoldRealSeconds"),
                MarginStops = Num(node, "marginStops")
            };
            // A revision that cannot be parsed reads as 0. A missing contentRevision falls back to
            // the revision.
            uint.TryParse(node.Value("revision"), NumberStyles.Integer, inv, out n.Revision);
            if (!uint.TryParse(node.Value("contentRevision"), NumberStyles.Integer, inv, out n.ContentRevision)) n.ContentRevision = n.Revision;
            string cfgToken = node.Value("createToken");
            // An empty token is stored as null, the same way Save stores it.
            n.CreateToken = cfgToken.Length > 0 ? cfgToken : null;
            // A watch that cannot be parsed reads as 0, meaning nothing is watched.
            uint.TryParse(node.Value("watch"), NumberStyles.Integer, inv, out n.WatchPersistentId);
            foreach (var child in node.Children("VANTAGE"))
            {
                CommandVantage v = VantageFrom(child);
                string why = v == null ? "unknown kind '" + child.Value("kind") + "'" : v.Invalid();
                if (why != null) { bad = why; return null; }
                n.Vantages.Add(new SavedVantage { Vantage = v, Label = CleanLabel(child.Value("label")), Fallback = string.Equals(child.Value("fallback"), "True", StringComparison.OrdinalIgnoreCase) });
            }
            if (n.Vantages.Count == 0 || n.Vantages.Count > OutcomesKept) { bad = n.Vantages.Count + " vantages"; return null; }
            return n;
        }

        /// <summary>
        /// Missing numbers fall back to defaults: a launch site uses distance 500, bearing 180 and
        /// height 5, and a station uses height 30. Surface latitude and longitude have no default
        /// and stay NaN. Any vantage that results is checked by Invalid back in Network.
        /// </summary>
        static CommandVantage VantageFrom(CfgNode n)
        {
            double Get(string key, double fallback) { var d = Num(n, key); return double.IsNaN(d) ? fallback : d; }
            switch (n.Value("kind"))
            {
                case "launchSite":
                    return CommandVantage.LaunchSite(n.Value("site"), Get("distance", 500), Get("bearing", 180), Get("height", 5));
                case "station":
                    return CommandVantage.Station(n.Value("station"), Get("height", 30));
                case "surface":
                    return CommandVantage.Surface(n.Value("body"), Num(n, "latitude"), Num(n, "longitude"), Get("height", 5));
                case "vessel":
                    // A persistentId that cannot be parsed becomes 0.
                    uint.TryParse(n.Value("persistentId"), NumberStyles.Integer, CultureInfo.InvariantCulture, out uint pid);
                    return CommandVantage.Vessel(pid);
                default:
                    return null;
            }
        }

        static double Num(CfgNode n, string key)
        {
            return double.TryParse(n.Value(key), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : double.NaN;
        }

        /// <summary>
        /// The readable networks come first, each showing its flight id only if running says it is
        /// live. The hosts entries follow and always count as running. Then comes the editable flag
        /// and the outcomes, oldest first.
        /// </summary>
        public string Json(Func<uint, bool> running, IList<SavedNetwork> hosts, bool editable)
        {
            var inv = CultureInfo.InvariantCulture;
            var sb = new StringBuilder(256 + _networks.Count * 512);
            sb.Append("{\"networks\":[");
            bool first = true;
            foreach (var n in _networks)
            {
                if (!first) sb.Append(',');
                first = false;
                AppendJson(sb, n, running(n.FlightId));
            }
            if (hosts != null)
                foreach (var n in hosts)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    AppendJson(sb, n, true);
                }
            sb.Append("],\"editable\":").Append(editable ? "true" : "false").Append(",\"results\":[");
            for (int i = 0; i < _outcomes.Count; i++)
            {
                var o = _outcomes[i];
                if (i > 0) sb.Append(',');
                sb.Append("{\"token\":").Append(Str(o.Token)).Append(",\"ok\":").Append(o.Ok ? "true" : "false");
                if (!string.IsNullOrEmpty(o.NetworkId)) sb.Append(",\"networkId\":").Append(Str(o.NetworkId));
                if (o.Code != null) sb.Append(",\"code\":").Append(Str(o.Code));
                if (o.Text != null) sb.Append(",\"text\":").Append(Str(o.Text));
                // An AtMs of 0 is left out.
                if (o.AtMs > 0) sb.Append(",\"atMs\":").Append(o.AtMs.ToString(inv));
                sb.Append('}');
            }
            sb.Append("]}\n");
            return sb.ToString();
        }

        /// <summary>
        /// The watch here is the live WatchPersistentId, not the pending alias that ToCfg writes.
        /// </summary>
        static void AppendJson(StringBuilder sb, SavedNetwork n, bool running)
        {
            var inv = CultureInfo.InvariantCulture;
            sb.Append("{\"networkId\":").Append(Str(n.NetworkId)).Append(",\"name\":").Append(Str(n.Name));
            if (n.WatchPersistentId != 0)
                sb.Append(",\"watch\":{\"kind\":\"vessel\",\"persistentId\":").Append(n.WatchPersistentId.ToString(inv)).Append('}');
            sb.Append(",\"vantages\":[");
            for (int i = 0; i < n.Vantages.Count; i++)
            {
                var saved = n.Vantages[i];
                var v = saved.Vantage;
                if (i > 0) sb.Append(',');
                sb.Append("{\"vantage\":{\"kind\":\"").Append(KindTag(v.Kind)).Append('"');
                switch (v.Kind)
                {
                    case CommandVantageKind.LaunchSite:
                        if (v.Name.Length > 0) sb.Append(",\"site\":").Append(Str(v.Name));
                        sb.Append(",\"distance\":").Append(Number(v.Distance)).Append(",\"bearing\":").Append(Number(v.Bearing)).Append(",\"height\":").Append(Number(v.Height));
                        break;
                    case CommandVantageKind.Station:
                        sb.Append(",\"station\":").Append(Str(v.Name)).Append(",\"height\":").Append(Number(v.Height));
                        break;
                    case CommandVantageKind.Surface:
                        sb.Append(",\"body\":").Append(Str(v.Body)).Append(",\"latitude\":").Append(Number(v.Latitude)).Append(",\"longitude\":").Append(Number(v.Longitude)).Append(",\"height\":").Append(Number(v.Height));
                        break;
                    default:
                        sb.Append(",\"persistentId\":").Append(v.PersistentId.ToString(inv));
                        break;
                }
                sb.Append('}');
                if (saved.Label != null) sb.Append(",\"label\":").Append(Str(saved.Label));
                sb.Append(",\"fallback\":").Append(saved.Fallback ? "true" : "false").Append('}');
            }
            sb.Append(']');
            // The options object appears only when HasOptions is true, and within it NaN options
            // are left out.
            if (n.HasOptions)
            {
                sb.Append(",\"options\":{");
                bool first = true;
                void Opt(string key, double v)
                {
                    if (double.IsNaN(v)) return;
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append('"').Append(key).Append("\":").Append(Number(v));
                }
                Opt("minHoldUt", n.MinHoldUt);
                Opt("minHoldRealSeconds", n.MinHoldRealSeconds);
                Opt("marginStops", n.MarginStops);
                sb.Append('}');
            }
            sb.Append(",\"revision\":").Append(n.Revision.ToString(inv));
            if (running) sb.Append(",\"flightId\":").Append(n.FlightId.ToString(inv));
            if (n.Owner != null) sb.Append(",\"owner\":").Append(Str(n.Owner));
            if (n.CreateToken != null) sb.Append(",\"createToken\":").Append(Str(n.CreateToken));
            sb.Append('}');
        }

        /// <summary>
        /// JSON has no NaN or infinity, so those are written as 0.
        /// </summary>
        static string Number(double v) => double.IsNaN(v) || double.IsInfinity(v) ? "0" : v.ToString("R", CultureInfo.InvariantCulture);

        static string Str(string s)
        {
            var sb = new StringBuilder((s?.Length ?? 0) + 2);
            sb.Append('"');
            foreach (char c in s ?? "")
            {
                if (c == '"') sb.Append("\\\"");
                else if (c == '\\') sb.Append("\\\\");
                else if (c < 0x20) sb.Append("\\u" + ((int)c).ToString("X4", CultureInfo.InvariantCulture));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        /// <summary>
        /// A value type, so updates go through a copy that must be stored back into _merges.
        /// </summary>
        struct MergeAlias
        {
            public uint Survivor;
            /// <summary>
            /// True once SettleMerges has seen the save hold this merge.
            /// </summary>
            public bool InSave;
        }
    }
}
