using System;
using System.Collections.Generic;
using UnityEngine;

namespace Kerbcast
{
    /// <summary>
    /// Copy of the site bindings for the camera that is on screen, keyed by site.
    ///
    /// Every update publishes a new Dictionary rather than mutating the current one, so a reader that has
    /// captured a reference reads a frozen snapshot rather than one being rewritten under it.
    /// </summary>
    internal sealed class SiteBindings
    {
        /// <summary>
        /// This is the shared empty snapshot. It is only ever published, never written to.
        /// </summary>
        static readonly Dictionary<string, string> None = new Dictionary<string, string>();

        Dictionary<string, string> bound = None;
        int version;
        int warnedVersion;
        readonly HashSet<uint> warned = new HashSet<uint>();
        public int Count { get { return System.Threading.Volatile.Read(ref bound).Count; } }

        public void Replace(IEnumerable<KeyValuePair<string, string>> bindings)
        {
            // Keys are ordinal. Pairs with an empty key or value are dropped, and a repeated key
            // keeps its last value.
            Dictionary<string, string> next = new Dictionary<string, string>(StringComparer.Ordinal);
            if (bindings != null)
                foreach (var pair in bindings)
                    if (!string.IsNullOrEmpty(pair.Key) && !string.IsNullOrEmpty(pair.Value))
                        next[pair.Key] = pair.Value;
            Swap(next);
        }

        public void Clear() { Swap(None); }

        /// <summary>
        /// The scope the site is bound to on this camera. Null when the key is empty or no site matched.
        /// </summary>
        public string ScopeFor(string siteKey)
        {
            string scope;
            return !string.IsNullOrEmpty(siteKey) && System.Threading.Volatile.Read(ref bound).TryGetValue(siteKey, out scope) ? scope : null;
        }

        /// <summary>
        /// True at most once per (binding set, flight) for a site that has no binding.
        /// </summary>
        public bool FirstUnbound(uint flightId, string siteKey)
        {
            int generation = System.Threading.Volatile.Read(ref version);
            // A new binding set clears the warned flights, so each flight may warn once more.
            if (generation != warnedVersion) { warned.Clear(); warnedVersion = generation; }
            // The lookup runs first so a bound site never uses up the flight's one warning. The
            // set is keyed by flight only, so per binding set a flight warns for just one unbound
            // site.
            return ScopeFor(siteKey) == null && warned.Add(flightId);
        }

        void Swap(Dictionary<string, string> next)
        {
            // Publish a fresh snapshot rather than editing `bound` in place. Keep the current instance when the
            // contents are unchanged so an idempotent refresh needs no version bump.
            if (SameAs(System.Threading.Volatile.Read(ref bound), next)) return;
            System.Threading.Volatile.Write(ref bound, next);
            System.Threading.Interlocked.Increment(ref version);
        }

        static bool SameAs(Dictionary<string, string> a, Dictionary<string, string> b)
        {
            if (a.Count != b.Count) return false;
            foreach (var pair in a)
            {
                string other;
                if (!b.TryGetValue(pair.Key, out other) || !string.Equals(other, pair.Value, StringComparison.Ordinal)) return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Which vessel this camera follows: either the active vessel, or an explicit choice by persistent id.
    /// </summary>
    internal sealed class SubjectSelection
    {
        const string Tag = "[Kerbcast][CMDCAM]";
        readonly bool _defaultFollowActive;
        readonly System.Action<string> _log;

        public bool FollowActive { get; private set; }
        public string WantedName { get; }

        public uint ChosenPersistentId { get; private set; }

        /// <summary>
        /// What the host last resolved to, as opposed to what was asked of it. Lets a merge be reconciled even
        /// when the chosen id never named the vessel the host resolved to.
        /// </summary>
        public uint ResolvedPersistentId { get; set; }

        /// <summary>
        /// Bumped by every mutating method, so callers compare it to notice a change.
        /// </summary>
        public int Version { get; private set; }

        public bool Locked { get; set; }

        public System.Action Changed { get; set; }

        SubjectSelection(bool followActive, string wantedName, System.Action<string> log)
        {
            _defaultFollowActive = followActive;
            FollowActive = followActive;
            WantedName = wantedName ?? "";
            _log = log;
        }

        public static SubjectSelection ActiveVessel(System.Action<string> log = null)
        {
            return new SubjectSelection(true, null, log);
        }

        public static SubjectSelection Chosen(string name, System.Action<string> log = null)
        {
            return new SubjectSelection(false, name, log);
        }

        /// <summary>Pick a vessel by persistent id. 0 reverts to this panel's default.</summary>
        public void Choose(uint persistentId)
        {
            ChosenPersistentId = persistentId;
            // Any nonzero id stops following the active vessel. 0 follows it only if this panel
            // did by default.
            FollowActive = persistentId == 0 && _defaultFollowActive;
            Version++;
            _log?.Invoke(Tag + " target choice: " + (persistentId == 0 ? "default" : "persistentId=" + persistentId));
            Changed?.Invoke();
        }

        /// <summary>
        /// Moves an explicit choice to the surviving vessel after two vessels merge. Ignored while following
        /// the active vessel.
        /// </summary>
        public void Merged(uint oldPid, uint newPid)
        {
            // Merging an id into itself changes nothing and bumps no version.
            if (FollowActive || oldPid == newPid) return;
            // Match the chosen id, OR the id the host last resolved to.
            if (ChosenPersistentId != oldPid && ResolvedPersistentId != oldPid) return;
            _log?.Invoke(string.Format("{0} target merged: persistentId={1} -> {2}", Tag, oldPid, newPid));
            // FollowActive and ResolvedPersistentId are left as they are, and only the chosen id
            // moves.
            ChosenPersistentId = newPid;
            Version++;
            Changed?.Invoke();
        }

        /// <summary>
        /// Bumps Version without touching the target, for when what the panel should show has changed although
        /// the thing it is looking at has not.
        /// </summary>
        public void Refresh()
        {
            Version++;
            Changed?.Invoke();
        }

        /// <summary>
        /// Drops an explicit choice and goes back to this panel's default follow mode.
        /// </summary>
        public void DropChoice()
        {
            ChosenPersistentId = 0;
            FollowActive = _defaultFollowActive;
            // No Changed is raised here, so the change shows only through Version.
            Version++;
        }
    }

    /// <summary>
    /// Runs the resolve action on a change while the truth check holds; otherwise remembers the change and
    /// retries it before the next read.
    /// </summary>
    internal sealed class TruthResolveGate
    {
        readonly System.Func<bool> _truthActive;
        readonly System.Action _resolve;
        bool _pending;

        public TruthResolveGate(System.Func<bool> truthActive, System.Action resolve)
        {
            _truthActive = truthActive;
            _resolve = resolve;
        }

        public bool Pending { get { return _pending; } }

        public void Changed()
        {
            // A null check counts as always active.
            if (_truthActive != null && !_truthActive())
            {
                // Repeated changes while inactive fold into one flag, so resolve later runs once
                // for all of them.
                _pending = true;
                return;
            }
            // Cleared before resolve, so a change raised from within resolve is judged afresh
            // instead of being lost.
            _pending = false;
            _resolve();
        }

        public void BeforeRead()
        {
            // If the check still fails, the change stays pending for the next read.
            if (_pending) Changed();
        }
    }
}
