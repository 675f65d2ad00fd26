/*
 * Holds scene anchors keyed by owner, then by camera flight id, and follows replaced part ids to
 * their current ones. Local owners go through Set, which validates one camera's list and stores a
 * copy of it. Peer owners, whose names begin with the "peer:" prefix, arrive together through
 * ParseRemote followed by ReplaceRemote, which drops every earlier peer entry before storing the
 * new sets. ForCamera and AddForCamera flatten the stored lists for one camera into owner and
 * anchor pairs. Merged and Resolve keep a separate map from old part persistentIds to new ones.
 */
using System;
using System.Collections.Generic;

namespace Kerbcast
{
    /// <summary>
    /// Named scene anchors, kept per owner and per camera. Register and clear
    /// locally, replace wholesale for peers.
    /// </summary>
    internal sealed class AnchorRegistry
    {
        public const int MaxPerCamera = 16;
        public const string PeerPrefix = "peer:";
        public const string KerbcastOwner = "kerbcast";

        /// <summary>
        /// Owner, then flightId, then that camera's anchors. Put removes a camera entry when its
        /// list is emptied, and an owner entry when no cameras remain, so no empty list or empty
        /// camera map is ever kept.
        /// </summary>
        private readonly Dictionary<string, Dictionary<uint, List<AnchorSpec>>> _byOwner =
            new Dictionary<string, Dictionary<uint, List<AnchorSpec>>>(StringComparer.Ordinal);

        // Part persistentIds that were replaced, old to new.
        private readonly Dictionary<uint, uint> _merged = new Dictionary<uint, uint>();

        /// <summary>Replaces the owner's anchors for one camera; an empty or null list clears them.</summary>
        /// <returns>False, without storing, when the owner is reserved, or the count or an anchor is
        /// invalid, or an id repeats an earlier one; <paramref name="error"/> is the reason, for the HTTP envelope.</returns>
        public bool Set(string owner, uint flightId, IList<AnchorSpec> anchors, out string error)
        {
            error = null;
            // Local callers may not use the empty owner, any "peer:" name or "kerbcast"; peer
            // names are written only through ReplaceRemote.
            if (string.IsNullOrEmpty(owner) || owner.StartsWith(PeerPrefix, StringComparison.Ordinal) || String.Equals(owner, KerbcastOwner, StringComparison.Ordinal))
            {
                error = "owner '" + owner + "' is reserved";
                return false;
            }
            // Validation runs before Put, so a rejected list leaves the owner's current anchors
            // for that camera untouched.
            if (!Valid(anchors, out error))
                return false;

            Put(owner, flightId, anchors);
            return true;
        }

        public void Clear(string owner)
        {
            // Removes all of this owner's cameras at once; a null or unknown owner does nothing.
            if (owner != null)
                _byOwner.Remove(owner);
        }

        /// <summary>
        /// Wholesale replacement of every peer owner: what was once offered and is
        /// now gone stops resolving. Sets whose owner is not a "peer:" entry are skipped.
        /// </summary>
        public void ReplaceRemote(List<RemoteAnchorSet> sets, List<string> skipped)
        {
            // Keys are gathered first because removing from a Dictionary while enumerating it
            // throws.
            var stale = new List<string>();
            foreach (var key in _byOwner.Keys)
                if (key.StartsWith(PeerPrefix, StringComparison.Ordinal))
                    stale.Add(key);
            foreach (var key in stale)
                _byOwner.Remove(key);

            // A later set for the same owner and camera overwrites an earlier one in Put, and a
            // set with no anchors stores nothing for that camera.
            foreach (var set in sets)
            {
                if (set.Owner == null || !set.Owner.StartsWith(PeerPrefix, StringComparison.Ordinal))
                {
                    if (skipped != null)
                        skipped.Add(string.Format("anchors for cam={0}: owner '{1}' is not a browser client", set.FlightId, set.Owner));
                    continue;
                }
                string why;
                // An invalid set is dropped whole and reported; the other sets still apply.
                if (!Valid(set.Anchors, out why))
                {
                    if (skipped != null)
                        skipped.Add(string.Format("anchors of {0} for cam={1}: {2}", set.Owner, set.FlightId, why));
                    continue;
                }
                Put(set.Owner, set.FlightId, set.Anchors);
            }
        }

        public void ForCamera(uint flightId, List<KeyValuePair<string, AnchorSpec>> into)
        {
            // ForCamera replaces the list's contents, while AddForCamera appends, so several calls
            // can fill one list.
            into.Clear();
            AddForCamera(flightId, into);
        }

        public void AddForCamera(uint flightId, List<KeyValuePair<string, AnchorSpec>> into)
        {
            // Walks every owner and takes its list for this camera, pairing each anchor with the
            // owner key; the stored instances are added, not copies.
            foreach (var byOwner in _byOwner)
            {
                List<AnchorSpec> list;
                if (!byOwner.Value.TryGetValue(flightId, out list))
                    continue;
                foreach (var a in list)
                    into.Add(new KeyValuePair<string, AnchorSpec>(byOwner.Key, a));
            }
        }

        public int Count
        {
            get
            {
                int n = 0;
                // Sums anchors over all owners and cameras, walking the whole map on each read.
                foreach (var byCamera in _byOwner.Values)
                    foreach (var list in byCamera.Values)
                        n += list.Count;
                return n;
            }
        }

        /// <summary>
        /// Remembers that a part's persistentId became another's.
        /// </summary>
        public void Merged(uint oldPid, uint newPid)
        {
            // Zero ids and self-mappings are ignored.
            if (oldPid == 0 || newPid == 0 || oldPid == newPid)
                return;
            _merged[oldPid] = newPid;
            // Dropping newPid's own mapping makes it the end of its chain, which stops two ids
            // pointing at each other: after Merged(5, 7) then Merged(7, 5), 7 maps to 5 and 5
            // resolves to itself.
            _merged.Remove(newPid);
        }

        /// <summary>
        /// The part a pid is now — `pid` itself when it was not replaced. A hop budget
        /// bounds the walk.
        /// </summary>
        public uint Resolve(uint pid)
        {
            // Follows the chain for at most MaxPerCamera (16) hops; with 3 to 8 and 8 to 12
            // stored, Resolve(3) returns 12, and 0 or an unmapped pid comes back unchanged.
            for (int i = 0; i < MaxPerCamera; i++)
            {
                uint to;
                if (pid == 0 || !_merged.TryGetValue(pid, out to))
                    break;
                pid = to;
            }
            return pid;
        }

        private void Put(string owner, uint flightId, IList<AnchorSpec> anchors)
        {
            Dictionary<uint, List<AnchorSpec>> byCamera;
            // An empty list for an unknown owner returns here without creating an owner entry.
            if (!_byOwner.TryGetValue(owner, out byCamera))
            {
                if (anchors == null || anchors.Count == 0)
                    return;
                byCamera = new Dictionary<uint, List<AnchorSpec>>();
                _byOwner[owner] = byCamera;
            }

            if (anchors == null || anchors.Count == 0)
            {
                byCamera.Remove(flightId);
                if (byCamera.Count == 0)
                    _byOwner.Remove(owner);
                return;
            }

            // Each anchor is stored through Copy, so the registry holds its own instances and
            // reassigning fields of the caller's objects afterwards does not change what is
            // stored.
            var copy = new List<AnchorSpec>(anchors.Count);
            foreach (var a in anchors)
                copy.Add(a.Copy());
            byCamera[flightId] = copy;
        }

        private static bool Valid(IList<AnchorSpec> anchors, out string error)
        {
            error = null;
            // A null list is valid and, through Put, clears that camera.
            if (anchors == null)
                return true;
            if (anchors.Count > MaxPerCamera)
            {
                error = string.Format("at most {0} anchors per camera, got {1}", MaxPerCamera, anchors.Count);
                return false;
            }
            // Ids must be unique within this one list, compared ordinally; the same id under
            // another camera or owner is not checked.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var a in anchors)
            {
                error = a == null ? "null anchor" : a.Invalid();
                if (error != null)
                    return false;
                if (!ids.Add(a.Id))
                {
                    error = "anchor id " + a.Id + " is used twice";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Parses the optional "anchors" array of a stream-list POST into whole
        /// replacement sets, one per (owner, flightId): a repeated pair wins last.
        /// </summary>
        public static List<RemoteAnchorSet> ParseRemote(string json, List<string> skipped)
        {
            var sets = new List<RemoteAnchorSet>();
            object doc;
            // Only a FormatException from parsing is caught; it is reported and yields no sets,
            // which, passed to ReplaceRemote, removes every peer owner.
            try { doc = MiniJson.Parse(json); }
            catch (FormatException e) { if (skipped != null) skipped.Add("unreadable: " + e.Message); return sets; }

            var wrapper = doc as Dictionary<string, object>;
            object e1;
            // A body that is not an object, or has no array under "anchors", also gives an empty
            // list.
            if (wrapper == null || !wrapper.TryGetValue("anchors", out e1))
                return sets;
            var entries = e1 as List<object>;
            if (entries == null)
                return sets;

            foreach (var entry in entries)
            {
                var o = entry as Dictionary<string, object>;
                // Entries that are not objects are skipped without a report.
                if (o == null)
                    continue;
                // A missing or non-string owner becomes "", which ReplaceRemote later rejects as
                // not a peer.
                string owner = o.TryGetValue("owner", out e1) && e1 is string ? (string)e1 : "";
                double flight = o.TryGetValue("flightId", out e1) && e1 is double ? (double)e1 : -1;
                // flightId must be a JSON number holding a whole value from 0 to UInt32.MaxValue;
                // 3.5, a string or an absent key (read as -1) all land here.
                if (flight < 0 || flight > UInt32.MaxValue || flight != Math.Floor(flight))
                {
                    if (skipped != null)
                        skipped.Add("anchors of " + owner + ": missing flightId");
                    continue;
                }

                var set = new RemoteAnchorSet { Owner = owner, FlightId = (uint)flight, Anchors = new List<AnchorSpec>() };
                bool ok = true;
                // A missing or non-array "anchors" leaves the set empty, so ReplaceRemote stores
                // no anchors for that camera.
                if (o.TryGetValue("anchors", out e1))
                {
                    var list = e1 as List<object>;
                    if (list != null)
                    {
                        foreach (var item in list)
                        {
                            string why;
                            var a = AnchorSpec.FromJson(item as Dictionary<string, object>, out why);
                            if (a == null)
                            {
                                if (skipped != null)
                                    skipped.Add(string.Format("anchors of {0} for cam={1}: {2}", owner, set.FlightId, why));
                                // One bad anchor discards the whole set rather than storing a
                                // partial list.
                                ok = false;
                                break;
                            }
                            set.Anchors.Add(a);
                        }
                    }
                }
                if (ok)
                    sets.Add(set);
            }
            return sets;
        }
    }

    /// <summary>
    /// One owner's complete anchor list for one camera, as ParseRemote produces it and
    /// ReplaceRemote consumes it.
    /// </summary>
    internal sealed class RemoteAnchorSet
    {
        public string Owner;
        public uint FlightId;
        public List<AnchorSpec> Anchors;
    }
}
