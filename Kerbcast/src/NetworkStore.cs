/*
 * Keeps the camera networks viewers create for the current save: it loads them from the save's
 * networks.cfg, starts their cameras, applies viewer create, edit and delete requests, and
 * publishes a JSON listing that also includes networks a mod hosts. A request passes Refusal and
 * then the set's Save or Delete. After that the camera is started or updated and the cfg written,
 * and if either step fails the set is undone so the set and the cameras stay as they were. Game
 * events for craft renumbering and game saves keep the stored craft ids in step. Load has to run
 * before StartCameras, because the set is empty until then.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Kerbcast
{
    // Camera networks kept with a save: saves/<save>/Kerbcast/networks.cfg, started
    // again each session and published to the viewers as a JSON file together with
    // the networks a mod hosts.
    internal sealed class NetworkStore
    {
        private const string Tag = "[Kerbcast][NETWORK]";
        /// <summary>
        /// Network ids with this prefix belong to mod-hosted networks. Refusal turns away viewer
        /// changes to them, and HostDefinition builds them, e.g. flight id 42 gives "host-42".
        /// </summary>
        private const string HostIdPrefix = "host-";

        // How often the JSON file is published when nothing forces it.
        private const float JsonCheckSeconds = 1f;

        // How many handled tokens are remembered.
        private const int TokensKept = 256;
        /// <summary>
        /// Static, so one memory of claimed tokens is shared by every NetworkStore made in the
        /// process, with TokensKept as its capacity.
        /// </summary>
        private static readonly SavedNetworkTokens Tokens = new SavedNetworkTokens(TokensKept);
        private readonly string _jsonPath;

        // Null when there is no save folder.
        private readonly string _cfgPath;
        /// <summary>
        /// Set by Load when the cfg could not be read. While it is true, Refusal refuses every
        /// viewer change, OnGameSaved and ViewerAimed do nothing, and Publish passes false as the
        /// Json's third argument.
        /// </summary>
        private bool _unreadable;
        /// <summary>
        /// True after a write on a game save failed, so the next game save writes again even when
        /// settling finds nothing new.
        /// </summary>
        private bool _settledUnwritten;
        private readonly SavedNetworkPublisher _publisher;
        /// <summary>
        /// Seconds left before Tick publishes again. Publish resets it to JsonCheckSeconds, and
        /// OnMerged zeroes it so the next Tick publishes.
        /// </summary>
        private float _jsonCooldown;
        /// <summary>
        /// Starts empty and is replaced by Load through its out parameter.
        /// </summary>
        private SavedNetworkSet _set = new SavedNetworkSet();

        /// <summary>
        /// Reused buffer that provider.HostNetworks fills on each Publish.
        /// </summary>
        private readonly List<CommandCameraProvider.HostNetwork> _hosts =
            new List<CommandCameraProvider.HostNetwork>();

        // Saved networks started before the scene's craft were loaded, settled once they are.
        private readonly SavedWatchWaits _watchWaits = new SavedWatchWaits();

        /// <summary>
        /// Subscribes to two game events, which Stop removes again. The cfg path stays null when
        /// the game reports no save folder, and every write path then refuses or returns early.
        /// </summary>
        public NetworkStore(string ringDir)
        {
            _jsonPath = Path.Combine(ringDir, "global.networks.json");
            string save = HighLogic.SaveFolder;
            _cfgPath = string.IsNullOrEmpty(save) ? null
                : Path.Combine(KSPUtil.ApplicationRootPath, "saves", save, "Kerbcast", "networks.cfg");
            // The publisher is handed Write as the way it puts JSON on disk.
            _publisher = new SavedNetworkPublisher(Write);
            GameEvents.onVesselPersistentIdChanged.Add(OnMerged);
            GameEvents.onGameStateSaved.Add(OnGameSaved);
        }

        // After Stop the store has unsubscribed from the game and publishes nothing more.
        public bool Stopped { get { return _publisher.Stopped; } }

        public void Load()
        {
            // Without a save folder nothing is read and the set stays empty.
            if (_cfgPath == null) return;
            var messages = new List<string>();
            try
            {
                _unreadable = SavedNetworkFile.Load(_cfgPath, messages, out _set)
                    == SavedNetworkFile.LoadResult.Unreadable;
            }
            catch (Exception ex)
            {
                // An unreadable file is never written over.
                _unreadable = true;
                messages.Add(_cfgPath + " could not be read (" + ex.Message
                    + "); saved networks are read only until it can");
            }
            // Load problems are logged as warnings; the count is logged only for a readable file
            // with at least one network.
            foreach (var m in messages) UnityEngine.Debug.LogWarning("[Kerbcast][NETWORK] " + m);
            if (!_unreadable && _set.Networks.Count > 0)
            {
                UnityEngine.Debug.Log(string.Format(CultureInfo.InvariantCulture,
                    "{0} {1} saved network(s) loaded from {2}", Tag, _set.Networks.Count, _cfgPath));
            }
        }

        public void StartCameras()
        {
            // Start logs its own failures, so every network is attempted even when an earlier one
            // fails.
            foreach (var n in _set.Networks) Start(n);
        }

        /// <summary>
        /// Returns true when the game gave back a nonzero camera id. A network whose watch could
        /// not be settled yet (scenePending) is queued for Tick. Exceptions are caught and logged,
        /// so one bad network cannot stop the others. carried is a live aim passed through when a
        /// camera is rebuilt.
        /// </summary>
        private bool Start(SavedNetwork n, LiveAim carried = null)
        {
            try
            {
                string error;
                bool scenePending;
                uint cam = KerbcastControl.StartSavedNetwork(n, out error, out scenePending, carried);
                if (cam != 0)
                {
                    // Tick settles this network's watch once the scene's craft are loaded.
                    if (scenePending) _watchWaits.Add(n);
                    return true;
                }
                UnityEngine.Debug.LogWarning("[Kerbcast][NETWORK] '" + n.Name + "' (" + n.NetworkId + ") not started: " + error);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning(string.Format(CultureInfo.InvariantCulture,
                    "{0} '{1}' ({2}) not started: {3}", Tag, n.Name, n.NetworkId, ex));
            }
            return false;
        }

        public bool IsSaved(uint flightId)
        {
            // A flight id counts as saved when the set has a network with that camera id.
            return _set.FindByFlightId(flightId) != null;
        }

        // A token already handled is not applied again.
        public static bool Claim(string token)
        {
            return Tokens.Claim(token);
        }

        public void Apply(CommandCameraRequest r, KerbcastCore core)
        {
            // Every op other than Destroy is treated as a create or edit.
            SavedNetworkOutcome outcome = r.Op == CommandRequestOp.Destroy
                ? Delete(r, core) : Save(r, core);
            if (!outcome.Ok)
                UnityEngine.Debug.LogWarning(string.Format(CultureInfo.InvariantCulture,
                    "{0} request {1} refused: {2}: {3}", Tag, r.Id, outcome.Code, outcome.Text));

            // Every outcome is remembered, so a repeated token can be answered again.
            Tokens.Remember(outcome);

            _set.Record(outcome, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            Publish(core, force: true);
        }

        // A token applied earlier is answered again with the outcome that was applied.
        public void Replay(CommandCameraRequest r, KerbcastCore core)
        {
            SavedNetworkOutcome outcome;
            // With no stored outcome for the token only a log line is written; nothing is recorded
            // or published.
            if (!Tokens.TryLast(r.Token, out outcome))
            {
                UnityEngine.Debug.Log(string.Format(CultureInfo.InvariantCulture,
                    "{0} request {1}: token {2} already claimed, with no answer to repeat",
                    Tag, r.Id, r.Token));
                return;
            }
            UnityEngine.Debug.Log(string.Format(CultureInfo.InvariantCulture,
                "{0} request {1}: token {2} already applied; answering again", Tag, r.Id, r.Token));
            _set.Record(outcome, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            Publish(core, force: true);
        }

        // Returns default when the request may go ahead; the set checks the rest.
        private SavedNetworkOutcome Refusal(CommandCameraRequest r)
        {
            // Checked in order: a mod-hosted id gives notOwner, then an unreadable or missing cfg
            // gives writeFailed. Callers treat a non-null Code as a refusal, so default, with a
            // null Code, lets the request go ahead.
            if (r.NetworkId.StartsWith(HostIdPrefix, StringComparison.Ordinal))
            {
                return SavedNetworkOutcome.Refused(r.Token, r.NetworkId, "notOwner",
                    "a mod made this network; only it can change it");
            }
            if (_unreadable || _cfgPath == null)
            {
                return SavedNetworkOutcome.Refused(r.Token, r.NetworkId, "writeFailed",
                    "the save's networks file can not be read");
            }
            return default(SavedNetworkOutcome);
        }

        /// <summary>
        /// Runs in this order: vantage check, change to the set, start or update the camera, write
        /// the cfg. A failure after the set changed goes through Revert, so a refused edit leaves
        /// both the set and the running camera as before.
        /// </summary>
        private SavedNetworkOutcome Save(CommandCameraRequest r, KerbcastCore core)
        {
            var refused = Refusal(r);
            if (refused.Code != null) return refused;
            // When the request already carries a refusal code or fails Check, the vantage check is
            // skipped and _set.Save is left to produce the refusal.
            if (r.RefusalCode == null && SavedNetworkSet.Check(r) == null)
            {
                // The vantages are checked before anything is saved or started.
                var specs = new List<NetworkVantageSpec>(r.Vantages.Count);
                foreach (var v in r.Vantages) specs.Add(new NetworkVantageSpec
                {
                    Vantage = v.Vantage,
                    Label = v.Label,
                    Fallback = v.Fallback,
                });
                var settings = new SavedNetwork
                {
                    MinHoldUt = r.MinHoldUt,
                    MinHoldRealSeconds = r.MinHoldRealSeconds,
                    MarginStops = r.MarginStops,
                };
                // The SavedNetwork here only supplies Tuning built from the request's hold and
                // margin values; a non-null string names the problem.
                string invalid = CommandCameraProvider.NetworkInvalid(specs, settings.Tuning);
                if (invalid != null)
                {
                    return SavedNetworkOutcome.Refused(r.Token, r.NetworkId, "badVantage", invalid);
                }
            }
            SavedNetwork before, after;
            // NewId generates the id of a new network; before is null for a create.
            var outcome = _set.Save(r, NewId, out before, out after);
            // A refusal, or a save that produced no network, is returned as it is, with nothing to
            // run or persist.
            if (!outcome.Ok || after == null) return outcome;
            // For an edit with a registered command authority, the camera's current aim is
            // captured first so a rebuild or a revert can carry it over.
            var live = before != null && core.CommandAuthority.Registered
                ? KerbcastControl.LiveAimOf(after.FlightId) : null;

            // The camera is changed before the file is written, so a failed write must also undo
            // the camera.
            if (!Run(core, before, after, live))
            {
                Revert(core, before, after, live);
                return SavedNetworkOutcome.Refused(r.Token, r.NetworkId, "notRunning",
                    "the game could not start the network's camera; nothing changed");
            }
            if (!Persist())
            {
                Revert(core, before, after, live);
                return SavedNetworkOutcome.Refused(r.Token, r.NetworkId, "writeFailed",
                    "the networks file could not be written; nothing changed");
            }
            UnityEngine.Debug.Log(before == null
                ? string.Format(CultureInfo.InvariantCulture, "{0} '{1}' ({2}) created by a viewer, cam={3}", Tag, after.Name, after.NetworkId, after.FlightId)
                : string.Format(CultureInfo.InvariantCulture, "{0} '{1}' ({2}) edited by a viewer, revision {3}", Tag, after.Name, after.NetworkId, after.Revision));
            return outcome;
        }

        private SavedNetworkOutcome Delete(CommandCameraRequest r, KerbcastCore core)
        {
            var refused = Refusal(r);
            if (refused.Code != null) return refused;
            var before = _set.Find(r.NetworkId);
            // The network's position is taken before deleting so Undo can put it back in the same
            // place.
            int position = before != null ? _set.IndexOf(before) : -1;
            SavedNetwork removed;
            var outcome = _set.Delete(r, out removed);
            if (removed == null) return outcome;

            // The file is written before the camera is destroyed, so a failed write leaves the
            // camera untouched and only the set needs undoing.
            if (!Persist())
            {
                _set.Undo(null, null, removed, position);
                return SavedNetworkOutcome.Refused(r.Token, r.NetworkId, "writeFailed",
                    "the networks file could not be written; nothing changed");
            }

            core.DestroyCommandCamera(removed.FlightId);
            UnityEngine.Debug.Log("[Kerbcast][NETWORK] '" + removed.Name + "' (" + removed.NetworkId + ") deleted by a viewer");
            return outcome;
        }

        private bool Run(KerbcastCore core, SavedNetwork before, SavedNetwork saved, LiveAim live)
        {
            // A new network just gets its camera started. For an edit, PlanEdit decides between
            // destroying and restarting the camera, carrying the live aim only when the plan says
            // so, and updating it in place.
            if (before == null) return Start(saved);
            var plan = SavedNetwork.PlanEdit(before, saved,
                core.CommandProvider.IsNetwork(saved.FlightId), core.CommandAuthority.Registered);
            if (plan.Rebuild)
            {
                core.DestroyCommandCamera(saved.FlightId);
                return Start(saved, plan.CarryLiveAim ? live : null);
            }
            return KerbcastControl.UpdateSavedNetwork(saved, plan.ApplyWatch);
        }

        private void Revert(KerbcastCore core, SavedNetwork before, SavedNetwork saved,
            LiveAim live)
        {
            // The set goes back to before and the camera under the saved flight id is destroyed.
            // For an edit it is then started again with the captured aim; for a create it stays
            // destroyed.
            _set.Undo(before, saved, null, -1);
            core.DestroyCommandCamera(saved.FlightId);
            if (before != null) Start(saved, live);
        }

        public void ReapplyWatches()
        {
            if (Stopped) return;
            // Applies the saved watch of each network the set reports as watching.
            foreach (var n in _set.Watching())
                KerbcastControl.ApplySavedWatch(n);
        }

        // A craft that merges or docks is renumbered; the saved networks follow it,
        // and the file is written once the game saves.
        private void OnMerged(uint oldPid, uint newPid)
        {
            // After Stop, and when the game shows two craft sharing an id, nothing follows the
            // renumbering.
            if (Stopped) return;
            // A clash is two craft sharing one id, not one craft changing ids.
            if (IsClash(oldPid, newPid)) return;
            // False when no saved network refers to the old id; nothing is logged or published
            // then.
            if (!_set.FollowMerge(oldPid, newPid)) return;
            UnityEngine.Debug.Log(string.Format(CultureInfo.InvariantCulture,
                "{0} craft {1} merged into {2}; saved networks follow, and the file once the game saves", Tag, oldPid, newPid));
            // The next Tick publishes the new ids, while the cfg is written only on the next game
            // save.
            _jsonCooldown = 0f;
        }

        // Treated as a clash when the game can not tell, so nothing is followed.
        private static bool IsClash(uint oldPid, uint newPid)
        {
            // Any exception counts as a clash, so a failed check never moves a saved network.
            try { return VesselIdentity.IsClash(oldPid, newPid); }
            catch (Exception) { return true; }
        }

        // On a game save, the craft in the save are the surviving ids; merged ids
        // are settled against them and the file is rewritten.
        private void OnGameSaved(Game game)
        {
            // Nothing is settled after Stop or while the cfg can not be written.
            if (Stopped || _unreadable || _cfgPath == null) return;
            try
            {
                // Without a game or its flight state there are no surviving ids to settle against,
                // so the method returns.
                var vessels = game == null ? null : game.flightState?.protoVessels;
                if (vessels == null) return;

                var surviving = new HashSet<uint>();
                foreach (var p in vessels)
                {
                    if (p != null) surviving.Add(p.persistentId);
                }
                // Write only when settling found a change. The flag keeps trying after
                // a failed write until the file records the same ids as the game save.
                bool changed = _set.SettleMerges(surviving.Contains);
                if (!changed && !_settledUnwritten) return;
                // E.g. the first save's write fails, so the flag becomes true; the next save
                // writes even if SettleMerges returns false, and a success clears the flag.
                _settledUnwritten = !Persist();
                if (!_settledUnwritten)
                {
                    UnityEngine.Debug.Log("[Kerbcast][NETWORK] the game saved; merged craft ids written to " + _cfgPath);
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning(string.Format(CultureInfo.InvariantCulture,
                    "{0} could not settle craft merges on a game save: {1}", Tag, ex));
            }
        }

        // A viewer aimed a network's camera at a vessel (or cleared its aim); the
        // saved watch follows.
        public void ViewerAimed(uint flightId, CommandAimSpec aim, string token,
            KerbcastCore core)
        {
            // Only network camera ids are tracked, and nothing is changed while the file is
            // unreadable.
            if (Stopped || !CameraId.IsNetworkId(flightId) || _unreadable) return;
            // Aims of kinds other than vessel are ignored. A null aim clears the watch, stored as
            // persistent id 0.
            if (aim != null && aim.Kind != "vessel") return;

            SavedNetwork before, after;
            // False when the watch is already the same, so nothing is written or published.
            if (!_set.SetWatch(flightId, aim != null ? aim.PersistentId : 0,
                out before, out after)) return;

            if (Persist())
            {
                UnityEngine.Debug.Log(string.Format(CultureInfo.InvariantCulture,
                    "{0} cam={1} retargeted by a viewer; its saved watch follows",
                    Tag, flightId));
            }
            else
            {
                // The set goes back to its old watch and a writeFailed refusal is recorded under
                // the viewer's token so that viewer gets an answer.
                _set.Undo(before, after, null, -1);
                _set.Record(SavedNetworkOutcome.Refused(token, after.NetworkId, "writeFailed",
                    "the networks file could not be written; the saved watch is unchanged"),
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            }
            // Published in both cases so viewers see either the new watch or the refusal.
            Publish(core, force: true);
        }

        // Called every frame; throttled to JsonCheckSeconds.
        public void Tick(KerbcastCore core)
        {
            if (Stopped) return;
            // Queued watches wait until the scene's craft are loaded. Take is given _set.Find to
            // look the queued networks up.
            if (_watchWaits.Any && KerbcastControl.SceneCraftLoaded)
            {
                foreach (var n in _watchWaits.Take(_set.Find))
                    KerbcastControl.SettleSavedWatch(n);
            }
            // Unscaled time, so time warp or a pause does not change how often the JSON is
            // published.
            _jsonCooldown -= UnityEngine.Time.unscaledDeltaTime;
            if (_jsonCooldown > 0f) return;
            Publish(core, force: false);
        }

        // Unsubscribes from the game and hands the publisher its final file.
        public void Stop()
        {
            if (Stopped) return;
            GameEvents.onVesselPersistentIdChanged.Remove(OnMerged);
            GameEvents.onGameStateSaved.Remove(OnGameSaved);
            // The final JSON is built with no network counted as running, no hosted networks and
            // false as the third argument, and is handed to the publisher's Stop.
            _publisher.Stop(_set.Json(_ => false, null, false));
        }

        private void Publish(KerbcastCore core, bool force)
        {
            if (Stopped) return;
            // Every publish, forced or not, resets the cooldown and so postpones the next timed
            // one.
            _jsonCooldown = JsonCheckSeconds;
            var provider = core.CommandProvider;
            List<SavedNetwork> hosted = new List<SavedNetwork>();
            if (provider != null)
            {
                provider.HostNetworks(_hosts);
                // Hosted networks are rebuilt from the provider on each publish rather than
                // stored.
                foreach (var h in _hosts) hosted.Add(HostDefinition(h));
            }
            string json = _set.Json(
                id => provider != null && provider.IsNetwork(id),
                hosted,
                !_unreadable && _cfgPath != null);
            _publisher.Publish(json, force);
        }

        // What the file says about a network a mod hosts.
        private static SavedNetwork HostDefinition(CommandCameraProvider.HostNetwork h)
        {
            // A missing name falls back to "Camera network" and an empty owner to "a mod".
            var n = new SavedNetwork
            {
                NetworkId = HostIdPrefix + h.FlightId.ToString(CultureInfo.InvariantCulture),
                Name = string.IsNullOrEmpty(h.Name) ? "Camera network" : h.Name,
                Owner = h.Owner.Length > 0 ? h.Owner : "a mod",
                HostFlightId = h.FlightId,
                MinHoldUt = h.Tuning.MinHoldUt,
                MinHoldRealSeconds = h.Tuning.MinHoldRealSeconds,
                MarginStops = h.Tuning.MarginStops,
            };
            // The live watch, when the rig is aimed at a vessel.
            var rig = KerbcastControl.Find(h.FlightId)?.Rig as CommandCameraRig;
            // The watch is filled only when the rig is aimed at a vessel; other aims leave it
            // unset.
            if (rig != null && rig.Aim != null && rig.Aim.Kind == CommandAimKind.Vessel)
                n.WatchPersistentId = rig.Aim.PersistentId;
            if (h.Vantages != null)
            {
                foreach (var v in h.Vantages)
                    n.Vantages.Add(new SavedVantage
                    {
                        Vantage = v.Vantage,
                        Label = v.Label,
                        Fallback = v.Fallback,
                    });
            }
            return n;
        }

        /// <summary>
        /// The JSON is written in full to a .tmp file beside the target and then moved into place.
        /// Any failure is logged and returns false to the publisher.
        /// </summary>
        private bool Write(string json)
        {
            try
            {
                string tmp = _jsonPath + ".tmp";
                File.WriteAllText(tmp, json);
                // File.Move can not overwrite on .NET Framework, so the old file is
                // deleted first.
                if (File.Exists(_jsonPath)) File.Delete(_jsonPath);
                File.Move(tmp, _jsonPath);
                return true;
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[Kerbcast][NETWORK] " + _jsonPath + " write failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Writes the whole set to the cfg. Callers undo their change to the set when this returns
        /// false.
        /// </summary>
        private bool Persist()
        {
            try
            {
                SavedNetworkFile.Save(_cfgPath, _set.ToCfg());
                return true;
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[Kerbcast][NETWORK] " + _cfgPath + " write failed: " + ex.Message);
                return false;
            }
        }

        private static string NewId()
        {
            // "n" plus the first 12 hex digits of a new GUID, 13 characters in all.
            return "n" + Guid.NewGuid().ToString("N").Substring(0, 12);
        }
    }
}
