/*
 * Records which vessel a camera aims at: the active vessel, or a chosen persistent id. Each change
 * bumps Version, so readers can spot stale results. Changed fires for Choose, Merged and Refresh
 * but not DropChoice. Merged moves the choice when a tracked id is replaced by another, and
 * DropChoice falls back to the construction default. ResolvedPersistentId and Locked are set by
 * outside callers.
 */
using System;

namespace Kerbcast
{
    internal sealed class SubjectSelection
    {
        private const string Tag = "[Kerbcast][CMDCAM]";
        private readonly bool _defaultFollowActive;
        private readonly Action<string> _log;

        public bool FollowActive { get; private set; }
        public string WantedName { get; }
        public uint ChosenPersistentId { get; private set; }
        public uint ResolvedPersistentId { get; set; }
        public int Version { get; private set; }
        public bool Locked { get; set; }
        public Action Changed { get; set; }

        private SubjectSelection(bool followActive, string wantedName, Action<string> log)
        {
            _defaultFollowActive = followActive;
            FollowActive = followActive;
            WantedName = wantedName ?? "";
            _log = log;
        }

        public static SubjectSelection ActiveVessel(Action<string> log = null)
        {
            return new SubjectSelection(true, null, log);
        }

        public static SubjectSelection Chosen(string name, Action<string> log = null)
        {
            return new SubjectSelection(false, name, log);
        }

        public void Choose(uint persistentId)
        {
            ChosenPersistentId = persistentId;
            // Id 0 means no choice and restores the mode given at construction; any other id stops
            // following the active vessel.
            FollowActive = (persistentId == 0u) ? _defaultFollowActive : false;
            Version += 1;
            if (_log != null) _log("[Kerbcast][CMDCAM] target choice: " + ((persistentId == 0u) ? "default" : "persistentId=" + persistentId));
            if (Changed != null) Changed();
        }

        public void Merged(uint oldPid, uint newPid)
        {
            // Does nothing while following or when the ids are equal. It acts if the old id
            // matches either the chosen or the resolved id, and in both cases the chosen id takes
            // the new one.
            if (FollowActive || oldPid == newPid) return;
            if (ChosenPersistentId != oldPid && ResolvedPersistentId != oldPid) return;
            if (_log != null) _log(string.Format("{0} target merged: persistentId={1} -> {2}", Tag, oldPid, newPid));
            ChosenPersistentId = newPid;
            Version += 1;
            if (Changed != null) Changed();
        }

        public void Refresh()
        {
            Version += 1;
            if (Changed != null) Changed();
        }

        /// <summary>
        /// Only Version moves here; nothing is logged and Changed is not raised.
        /// </summary>
        public void DropChoice()
        {
            ChosenPersistentId = 0u;
            FollowActive = _defaultFollowActive;
            Version += 1;
        }
    }
}
