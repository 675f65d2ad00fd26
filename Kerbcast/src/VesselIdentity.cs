using System;
using System.Collections.Generic;
using Kerbcast.Api;
using UnityEngine;

namespace Kerbcast
{
    public static class VesselChangePolicy
    {
        /// <summary>
        /// Whether a missing vessel is disposed on a vessel change: not when the change
        /// is to an EVA kerbal.
        /// </summary>
        public static bool DisposeMissingOnVesselChange(bool newVesselIsEva)
            => !newVesselIsEva;
    }

    /// <summary>
    /// Static front for one process-wide ledger. Game events feed it, and a lookup that misses
    /// falls back to a rescan of live and saved vessels.
    /// </summary>
    internal static class VesselIdentity
    {
        private static readonly VesselIdentityLedger Ledger = new VesselIdentityLedger();

        // TryGet rescans on a scene/count change; `saveFolder` lets a save switch clear the ledger.
        private static bool hooked;
        private static string saveFolder;
        private static GameScenes scannedScene = GameScenes.LOADING;
        /// <summary>
        /// -1 never equals a real count, so the first Rescan always runs. OnGameStateCreated sets
        /// it back to -1 for the same reason.
        /// </summary>
        private static int scannedVessels = -1;
        private static int scannedSaved = -1;
        public static void EnsureHooked()
        {
            // Set before subscribing, so a repeat call adds no second set of handlers. Nothing is
            // ever unsubscribed.
            if (hooked) return;
            hooked = true;
            // Taken at hook time so the first game state of the same save does not clear the
            // ledger.
            saveFolder = HighLogic.SaveFolder;

            var h = new Handlers();
            GameEvents.onGameStateCreated.Add(h.OnGameStateCreated);
            GameEvents.onVesselCreate.Add(h.OnVesselCreate);
            // A loaded vessel is learned the same way as a created one.
            GameEvents.onVesselLoaded.Add(h.OnVesselCreate);

            GameEvents.onPartCouple.Add(h.OnPartCouple);
            GameEvents.onCrewBoardVessel.Add(h.OnCrewBoardVessel);
            // EVA is a split, not a merge: `to` is passed as the created vessel and `from` as its
            // creator.
            GameEvents.onCrewOnEva.Add(h.OnCrewOnEva);

            GameEvents.onVesselPersistentIdChanged.Add(h.OnPersistentIdChanged);
            // Decoupling and undocking share one handler, and both pass the creator first and the
            // new vessel second.
            GameEvents.onPartDeCoupleNewVesselComplete.Add(h.OnSplit);
            GameEvents.onVesselsUndocking.Add(h.OnSplit);

            GameEvents.onVesselWillDestroy.Add(h.OnVesselWillDestroy);
            GameEvents.onVesselRecovered.Add(h.OnVesselRecovered);
            GameEvents.onVesselTerminated.Add(h.OnVesselTerminated);
        }

        public static bool TryGet(uint persistentId, out Guid vesselId)
        {
            if (Ledger.TryGet(persistentId, out vesselId)) return true;
            // A vessel may have appeared without an event the ledger saw.
            return Rescan() && Ledger.TryGet(persistentId, out vesselId);
        }

        public static bool TryGetPersistentId(Guid vesselId, out uint persistentId)
        {
            if (Ledger.TryGetPersistentId(vesselId, out persistentId)) return true;
            // The reverse map is rebuilt by the same scan.
            return Rescan() && Ledger.TryGetPersistentId(vesselId, out persistentId);
        }

        /// <summary>
        /// Relearn every live vessel and every saved vessel the ledger lacks, but only when
        /// the scene or either count changed since the last scan. False when nothing changed.
        /// </summary>
        private static bool Rescan()
        {
            var vessels = FlightGlobals.fetch != null ? FlightGlobals.Vessels : null;
            var saved = HighLogic.CurrentGame?.flightState?.protoVessels;
            int vesselCount = vessels?.Count ?? 0;
            int savedCount = saved?.Count ?? 0;
            // Only the scene and the two counts are compared. If one vessel is destroyed and
            // another created between lookups, the counts match and a miss returns false until
            // something else changes.
            if (HighLogic.LoadedScene == scannedScene
                && vesselCount == scannedVessels
                && savedCount == scannedSaved)
                return false;
            // Stamped before the loops, so a scan that finds nothing new is not repeated for the
            // same state.
            scannedScene = HighLogic.LoadedScene;
            scannedVessels = vesselCount;
            scannedSaved = savedCount;
            // Live vessels always overwrite the ledger's pair.
            for (int i = 0; i < vesselCount; i++)
                if (vessels[i] != null)
                    Ledger.Learn(vessels[i].persistentId, vessels[i].id);
            // Saved vessels only fill gaps, so a live vessel's pair wins over a saved one with the
            // same persistent id.
            for (int i = 0; i < savedCount; i++)
                if (saved[i] != null && !Ledger.TryGet(saved[i].persistentId, out _))
                    Ledger.Learn(saved[i].persistentId, saved[i].vesselID);
            // True even when nothing new was learned, so callers retry the lookup once.
            return true;
        }

        private sealed class Handlers
        {
            public void OnGameStateCreated(Game game) => VesselIdentity.OnGameStateCreated(game);
            public void OnVesselCreate(Vessel v) => VesselIdentity.OnVesselCreate(v);
            public void OnPartCouple(GameEvents.FromToAction<Part, Part> action) => VesselIdentity.OnPartCouple(action);
            public void OnCrewBoardVessel(GameEvents.FromToAction<Part, Part> action) => VesselIdentity.OnCrewBoardVessel(action);
            public void OnCrewOnEva(GameEvents.FromToAction<Part, Part> action) => VesselIdentity.OnCrewOnEva(action);
            public void OnPersistentIdChanged(uint from, uint to) => VesselIdentity.OnPersistentIdChanged(from, to);
            public void OnSplit(Vessel from, Vessel created) => VesselIdentity.OnSplit(from, created);
            public void OnVesselWillDestroy(Vessel v) => VesselIdentity.OnVesselWillDestroy(v);
            public void OnVesselRecovered(ProtoVessel pv, bool quick) => VesselIdentity.OnVesselRecovered(pv, quick);
            public void OnVesselTerminated(ProtoVessel pv) => VesselIdentity.OnVesselTerminated(pv);
        }

        private static void OnGameStateCreated(Game game)
        {
            string folder = HighLogic.SaveFolder;
            // A new game state in the same save folder keeps the ledger. Only a folder change
            // clears it.
            if (string.Equals(folder, saveFolder, StringComparison.Ordinal)) return;
            saveFolder = folder;
            Ledger.Reset();
            // One mismatch is enough to pass the gate in Rescan, so the scene and saved count are
            // left as they are.
            scannedVessels = -1; // force a fresh scan on the next miss
        }

        private static void OnVesselCreate(Vessel v)
        {
            if (v != null) Ledger.Learn(v.persistentId, v.id);
        }

        // Coupling: the `from` vessel is absorbed into the `to` vessel.
        private static void OnPartCouple(GameEvents.FromToAction<Part, Part> action)
            => Merge(action.from?.vessel, action.to?.vessel);

        /// <summary>
        /// Boarding is a merge: the kerbal's vessel (`from`) is absorbed into the boarded one.
        /// </summary>
        private static void OnCrewBoardVessel(GameEvents.FromToAction<Part, Part> action)
            => Merge(action.from?.vessel, action.to?.vessel);

        // "what was previously part of the vessel is now its own vessel" -- the other half.
        private static void OnCrewOnEva(GameEvents.FromToAction<Part, Part> action)
            => OnSplit(action.from?.vessel, action.to?.vessel);

        private static void OnPersistentIdChanged(uint from, uint to)
        {
            Guid vesselId = Guid.Empty;
            bool clash = false;
            // If a game lookup throws, Renumber still runs with no clash and an empty vessel id.
            // The ledger then falls back to the id it holds for `from`.
            try
            {
                clash = IsClash(from, to);
                if (FlightGlobals.fetch != null && FlightGlobals.FindVessel(to, out Vessel v) && v != null)
                    vesselId = v.id;
            }
            catch (Exception) { /* hook isolation contract: nothing escapes */ }
            Raise(Ledger.Renumber(from, to, vesselId, Now(), clash));
        }

        /// <summary>
        /// True when FlightGlobals is up and no live vessel holds the new id `to`.
        /// </summary>
        internal static bool IsClash(uint from, uint to)
        {
            // Without FlightGlobals nothing can be checked, so the change counts as no clash and
            // is reported.
            if (FlightGlobals.fetch == null) return false;
            return !FlightGlobals.FindVessel(to, out Vessel guest) || guest == null;
        }

        private static void Merge(Vessel absorbed, Vessel survivor)
        {
            if (absorbed == null || survivor == null) return;
            Raise(Ledger.Merge(absorbed.persistentId, absorbed.id, survivor.persistentId, survivor.id, Now()));
        }

        // At separation: `from` is the creator, `created` the new vessel.
        private static void OnSplit(Vessel from, Vessel created)
        {
            if (from == null || created == null) return;
            // Ledger.Split takes the new vessel first and the creator second, the reverse of this
            // method's parameters.
            Raise(Ledger.Split(created.persistentId, created.id, from.persistentId, from.id, Now()));
        }

        private static void OnVesselWillDestroy(Vessel v)
        {
            // Will-destroy and terminated both report Destroy. A second report for the same id
            // is dropped by the ledger's report-once rule.
            if (v != null) Raise(Ledger.Lost(IdentityChange.Destroy, v.persistentId, v.id, Now()));
        }

        private static void OnVesselRecovered(ProtoVessel pv, bool quick)
        {
            // `quick` has no effect on the event.
            if (pv != null) Raise(Ledger.Lost(IdentityChange.Recover, pv.persistentId, pv.vesselID, Now()));
        }

        private static void OnVesselTerminated(ProtoVessel pv)
        {
            if (pv != null) Raise(Ledger.Lost(IdentityChange.Destroy, pv.persistentId, pv.vesselID, Now()));
        }

        /// <summary>
        /// When no Planetarium is loaded, the saved game's time is used, and 0 when there is no
        /// game.
        /// </summary>
        private static double Now()
            => Planetarium.fetch != null ? Planetarium.GetUniversalTime() : HighLogic.CurrentGame?.UniversalTime ?? 0;

        private static void Raise(IdentityEvent e)
        {
            // Null means the ledger made no event: a zero id, a self-merge, a clash, or an id that
            // already ended.
            if (e != null) KerbcastApi.RaiseIdentity(e, UnityEngine.Debug.LogException);
        }
    }

    /// <summary>
    /// Game-free core: persistent id to vessel id and back, plus the ids whose end was
    /// already reported.
    /// </summary>
    internal sealed class VesselIdentityLedger
    {
        /// <summary>
        /// Kept in step by Learn, but not one-to-one: after Renumber(5, 9, A), `ids` holds 5→A and
        /// 9→A while `persistentIds` holds A→9.
        /// </summary>
        private readonly Dictionary<uint, Guid> ids = new Dictionary<uint, Guid>();
        private readonly Dictionary<Guid, uint> persistentIds = new Dictionary<Guid, uint>();
        // Report once. Handlers can observe a transition twice; consumers should receive
        // its edge once.
        private readonly HashSet<uint> ended = new HashSet<uint>();

        public int Count => ids.Count;

        /// <summary>
        /// Record the pair for a live vessel.
        /// </summary>
        public void Learn(uint persistentId, Guid vesselId)
        {
            // Zero ids and empty Guids never enter either map.
            if (persistentId == 0 || vesselId == Guid.Empty) return;
            ids[persistentId] = vesselId;
            persistentIds[vesselId] = persistentId;
            // A relearned id may end again.
            ended.Remove(persistentId);
        }

        public bool TryGet(uint persistentId, out Guid vesselId) => ids.TryGetValue(persistentId, out vesselId);

        public bool TryGetPersistentId(Guid vesselId, out uint persistentId)
            => persistentIds.TryGetValue(vesselId, out persistentId);

        public void Reset()
        {
            // Clearing `ended` as well means ids from a previous save can be reported again.
            ids.Clear();
            persistentIds.Clear();
            ended.Clear();
        }

        // --- Observers ------------------------------------------------------

        public IdentityEvent Merge(uint absorbed, Guid absorbedId, uint survivor, Guid survivorId, double ut)
        {
            if (absorbed == 0 || absorbed == survivor) return null;
            // Learned before End so that End can resolve the survivor's vessel id as the other
            // side. The survivor is learned even when the absorbed id has already ended.
            Learn(survivor, survivorId);
            return End(IdentityChange.Merge, absorbed, absorbedId, ut, other: survivor);
        }

        public IdentityEvent Renumber(uint from, uint to, Guid vesselId, double ut, bool clash = false)
        {
            if (from == 0 || to == 0 || from == to) return null;
            // A new id that no live vessel holds is not ruled.
            if (clash) return null;
            // When the game gave no vessel id, the one held for the old id is used.
            if (vesselId == Guid.Empty) ids.TryGetValue(from, out vesselId);
            var ended = End(IdentityChange.Renumber, from, vesselId, ut, other: to);
            if (ended == null) return null;   // already governed by an earlier edge
            // With an empty vessel id Learn does nothing, so `to` stays unknown. Otherwise any
            // ended mark on `to` is cleared.
            Learn(to, vesselId);
            // The event speaks the old id; the ledger now holds the vessel under `to`.
            return new IdentityEvent(ended.Change, ended.Ut, ended.PersistentId, ended.VesselId, ended.OtherPersistentId, vesselId);
        }

        public IdentityEvent Split(uint created, Guid createdId, uint from, Guid fromId, double ut)
        {
            // Split is not report-once: every call yields an event, and Learn clears any ended
            // mark on both ids.
            if (created == 0 || created == from) return null;
            Learn(created, createdId);
            Learn(from, fromId);
            return new IdentityEvent(IdentityChange.Split, ut, created, ResolveId(created, createdId), from, ResolveId(from, fromId));
        }

        /// <summary>Destroy or Recover; the change travels with the event so a handler
        /// can tell them apart.</summary>
        public IdentityEvent Lost(IdentityChange change, uint persistentId, Guid vesselId, double ut)
        {
            if (persistentId == 0) return null;
            return End(change, persistentId, vesselId, ut, other: 0);
        }

        /// <summary>
        /// Report-once per id.
        /// </summary>
        private IdentityEvent End(IdentityChange change, uint persistentId, Guid vesselId, double ut, uint other)
        {
            // An id first seen at its end is recorded so that it resolves. An existing reverse
            // entry is kept, so a vessel's current persistent id is not displaced by an ended one.
            if (vesselId != Guid.Empty && !ids.ContainsKey(persistentId))
            {
                ids[persistentId] = vesselId;
                if (!persistentIds.ContainsKey(vesselId)) persistentIds[vesselId] = persistentId;
            }
            // Ended ids stay in `ids`, so TryGet still resolves them after the event.
            if (!ended.Add(persistentId)) return null;
            // The other side's vessel id comes only from the map, and is Guid.Empty when unknown.
            return new IdentityEvent(change, ut, persistentId, ResolveId(persistentId, vesselId), other, other != 0 ? ResolveId(other, Guid.Empty) : Guid.Empty);
        }

        private Guid ResolveId(uint persistentId, Guid given)
            => given != Guid.Empty ? given : (ids.TryGetValue(persistentId, out Guid known) ? known : Guid.Empty);
    }
}
