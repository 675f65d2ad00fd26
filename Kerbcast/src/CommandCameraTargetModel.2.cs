using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Kerbcast
{
    /// <summary>
    /// A render-side model of a tracked vessel composed from its part models, built
    /// once and posed for each command-camera frame. Parts keep their offset and
    /// orientation in one root frame. Only meshes and transforms are kept from each
    /// part; scripts, other renderers, colliders and audio are stripped.
    /// </summary>
    internal sealed class CommandCameraTargetModel : IDisposable
    {
        const string Tag = "[Kerbcast][CMDCAM]";

        internal bool SubpixelMode { get; set; }

        readonly GameObject _root;
        readonly List<Renderer> _renderers = new List<Renderer>();
        readonly List<ModelRenderHook> _hooks = new List<ModelRenderHook>();
        readonly Dictionary<uint, Transform> _nodes = new Dictionary<uint, Transform>();
        readonly HashSet<uint> _keep = new HashSet<uint>();
        bool _show;

        public uint PersistentId { get; }
        /// <summary>The composition the model was built from or last updated to; null for
        /// the snapshot model, which never repairs.</summary>
        public Composition Parts { get; private set; }
        /// <summary>Bounding sphere radius of the part geometry, for the mask key.</summary>
        public double Radius { get; private set; }

        CommandCameraTargetModel(ProtoVessel pv, uint flightId, out int parts, out int skipped)
        {
            PersistentId = pv.persistentId;
            _root = Begin(flightId);
            parts = 0;
            skipped = 0;
            foreach (var part in pv.protoPartSnapshots)
            {
                if (part != null && AddPart(part.partInfo, part.partName,
                    new Vector3((float)part.position.x, (float)part.position.y,
                        (float)part.position.z), part.rotation) != null)
                    parts++;
                else
                    skipped++;
            }
            Finish();
            // The snapshot model has no composition, so Parts stays null and MeasureRadius takes
            // the world-space path about the root's position, including inactive children.
            Radius = MeasureRadius(Vector3.zero, true);
        }

        CommandCameraTargetModel(uint pid, Composition composition, uint flightId,
            out int parts, out int skipped)
        {
            PersistentId = pid;
            Parts = composition;
            _root = Begin(flightId);
            parts = 0;
            skipped = 0;
            foreach (var p in composition.Parts)
            {
                if (AddRecord(p)) parts++; else skipped++;
            }
            Finish();
            // The composition radius is taken about the recorded centre of mass, not about the
            // root origin.
            Radius = MeasureRadius(ComOf(composition), false);
        }

        /// Adds the part whose model and rotation its record names, localised by its
        /// offset, caching the node under its per-craft identity so the repair can move
        /// exactly that part later.
        bool AddRecord(in PartRecord p)
        {
            var info = p.Name != null ? PartLoader.getPartInfoByName(p.Name) : null;
            var node = AddPart(info, p.Name,
                new Vector3(p.Px, p.Py, p.Pz),
                new Quaternion(p.Qx, p.Qy, p.Qz, p.Qw));
            if (node == null) return false;
            // Keyed by per-craft identity; a duplicate Pid in one composition replaces the earlier
            // entry, leaving that part's earlier node out of later repairs.
            _nodes[p.Pid] = node;
            return true;
        }

        static Vector3 ComOf(Composition c) => new Vector3(c.ComX, c.ComY, c.ComZ);

        /// <summary>
        /// Repairs this model to a newer composition: nodes for new parts are added,
        /// present parts move, parts no longer listed are hidden - never rebuilt.
        /// Returns false when the model was not built from a composition, the new one
        /// has no parts, or the model is gone; the caller then rebuilds.
        /// </summary>
        public bool Update(Composition composition, out int added, out int removed)
        {
            added = removed = 0;
            if (Parts == null || composition?.Parts == null || _root == null)
                return false;

            _keep.Clear();
            // Deactivate the root while applying a burst of part updates.
            bool wasActive = _root.activeSelf;
            // The root is inactive during the burst of node changes; Finish reactivates it, and
            // the line after Finish puts it back to inactive if it was inactive before.
            _root.SetActive(false);
            foreach (var p in composition.Parts)
            {
                // Every listed id is recorded, even when AddRecord fails for it, so such an id is
                // not counted as removed.
                _keep.Add(p.Pid);
                if (_nodes.TryGetValue(p.Pid, out var node))
                {
                    if (!node.gameObject.activeSelf) node.gameObject.SetActive(true);
                    node.localPosition = new Vector3(p.Px, p.Py, p.Pz);
                    node.localRotation = new Quaternion(p.Qx, p.Qy, p.Qz, p.Qw);
                }
                else if (AddRecord(p))
                    added++;
            }
            // Nodes are only hidden, never destroyed, so a part that reappears in a later
            // composition is reactivated at its cached node instead of being rebuilt. removed
            // counts only nodes that were visible until this update.
            foreach (var kv in _nodes)
            {
                if (!_keep.Contains(kv.Key) && kv.Value.gameObject.activeSelf)
                {
                    kv.Value.gameObject.SetActive(false);
                    removed++;
                }
            }
            Parts = composition;
            Finish();
            if (!wasActive) _root.SetActive(false);
            // Inactive nodes are left out of the radius, so hidden parts no longer widen the mask
            // key.
            Radius = MeasureRadius(ComOf(composition), false);
            return true;
        }

        static GameObject Begin(uint flightId)
        {
            var root = new GameObject($"Kerbcast_{flightId}_TargetModel");
            root.SetActive(false);
            return root;
        }

        /// Instantiates one part's model under a holder node and strips everything but
        /// its meshes and transforms. Shared by the snapshot and the composition paths
        /// so they keep exactly the same visuals.
        Transform AddPart(AvailablePart info, string name, Vector3 position,
            Quaternion rotation)
        {
            var prefab = info?.partPrefab;
            var model = prefab != null ? prefab.transform.Find("model") : null;
            // A part without a prefab or without a child named "model" yields no node and is
            // counted as skipped by the caller.
            if (model == null) return null;
            var holder = new GameObject(name ?? "part").transform;
            holder.SetParent(_root.transform, false);
            holder.localPosition = position;
            holder.localRotation = rotation;
            // Instantiated under the holder with worldPositionStays false; the next three lines
            // restore the prefab's own local offset, rotation and scale of the model.
            var copy = UnityEngine.Object.Instantiate(model.gameObject, holder, false);
            copy.transform.localPosition = model.localPosition;
            copy.transform.localRotation = model.localRotation;
            copy.transform.localScale = model.localScale;
            // Done before Finish collects renderers, so only mesh and skinned-mesh renderers end
            // up in the list the hooks toggle.
            Strip(copy);
            return holder;
        }

        void Finish()
        {
            // Render hooks and subpixel patches drive visibility explicitly.
            _root.GetComponentsInChildren(true, _renderers);
            // Every renderer starts disabled so a camera without a hook never draws the model; the
            // hooks switch them on in OnPreCull and off in OnPostRender.
            for (int i = 0; i < _renderers.Count; i++) _renderers[i].enabled = false;
            _root.SetActive(true);
        }

        /// <summary>
        /// Builds a model from the vessel's part snapshots, or null when it has none or
        /// none of them yields a renderer.
        /// </summary>
        public static CommandCameraTargetModel Build(ProtoVessel pv, uint flightId,
            Camera[] layers)
        {
            if (pv?.protoPartSnapshots == null || pv.protoPartSnapshots.Count == 0)
                return null;
            long t0 = Stopwatch.GetTimestamp();
            var m = new CommandCameraTargetModel(pv, flightId, out int parts, out int skipped);
            return Hook(m, layers, flightId, parts, skipped, t0,
                $"vessel='{pv.vesselName}'");
        }

        /// <summary>
        /// Builds from a composition - the same part models, each localised by its
        /// recorded offset and rotation. Null when the composition has no parts or no
        /// listed part has a model.
        /// </summary>
        public static CommandCameraTargetModel Build(uint pid, Composition composition,
            uint flightId, Camera[] layers)
        {
            if (composition?.Parts == null || composition.Parts.Length == 0) return null;
            long t0 = Stopwatch.GetTimestamp();
            var m = new CommandCameraTargetModel(pid, composition, flightId,
                out int parts, out int skipped);
            return Hook(m, layers, flightId, parts, skipped, t0,
                $"history pid={pid} partsUt={composition.Ut:F1}");
        }

        static CommandCameraTargetModel Hook(CommandCameraTargetModel m, Camera[] layers,
            uint flightId, int parts, int skipped, long t0, string what)
        {
            // A model whose parts all lack a model, or whose meshes lack renderers, is destroyed
            // before any hooks are attached, so a null return leaves no camera components behind.
            if (m._renderers.Count == 0)
            {
                m.Dispose();
                Debug.LogWarning($"{Tag} cam={flightId} target model not built: no renderers " +
                    $"({parts} parts, {skipped} without a model)");
                return null;
            }
            // One hook per non-null camera; a null entry in layers is skipped and gets no hook.
            foreach (var cam in layers)
            {
                if (cam == null) continue;
                var hook = cam.gameObject.AddComponent<ModelRenderHook>();
                hook.Model = m;
                m._hooks.Add(hook);
            }
            // Stopwatch ticks to milliseconds: 5,000,000 ticks at a frequency of 10,000,000 give
            // 500 ms.
            double buildMs = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
            Debug.Log($"{Tag} cam={flightId} target model built: {what} parts={parts} skipped={skipped} " +
                $"renderers={m._renderers.Count} radius={m.Radius:F1}m buildMs={buildMs:F1} " +
                $"hooks={m._hooks.Count} (fairings and variants not reproduced)");
            return m;
        }

        /// <summary>Pose for this frame; rotation is the craft's orientation, scale
        /// inflates the model uniformly.</summary>
        public void Place(bool show, DVec3 world, Quaternion rotation, float scale)
        {
            _show = show;
            // _show is stored even when hidden or gone, so SetVisible keeps the renderers off
            // without the transform being touched.
            if (!show || _root == null) return;
            _root.transform.position = new Vector3((float)world.X, (float)world.Y, (float)world.Z);
            _root.transform.rotation = rotation;
            // Uniform scale also scales lossyScale, which MaxAxisReach divides out to keep Radius
            // in root-frame units.
            _root.transform.localScale = new Vector3(scale, scale, scale);
        }

        /// <summary>Hooks a second camera whose pass shows the model only while
        /// SubpixelMode is set.</summary>
        internal void AttachSubpixel(Camera cam)
        {
            if (cam == null) return;
            var hook = cam.gameObject.AddComponent<ModelRenderHook>();
            hook.Model = this;
            hook.Subpixel = true;
            _hooks.Add(hook);
        }

        internal void SetVisible(bool on, bool subpixelPass)
        {
            // A pass shows the model only when both the hook's pre-cull call and the last Place
            // asked for it, and the pass kind matches the mode: main-camera hooks draw only while
            // SubpixelMode is off, subpixel hooks only while it is on.
            bool show = on && _show && subpixelPass == SubpixelMode;
            for (int i = 0; i < _renderers.Count; i++)
                if (_renderers[i] != null) _renderers[i].enabled = show;
        }

        /// True when the model has been destroyed.
        public bool Gone => _root == null;

        public void Dispose()
        {
            // Hooks are destroyed first so none calls back into the model after the root is gone;
            // the model's own references stay until Unity completes the Destroy.
            foreach (var h in _hooks)
                if (h != null) UnityEngine.Object.Destroy(h);
            _hooks.Clear();
            if (_root != null) UnityEngine.Object.Destroy(_root);
        }

        /// Removes everything but meshes and transforms so the part keeps its real
        /// outline: scripts go first, then renderers other than mesh renderers
        /// (particles, trails), then every remaining component that is not a
        /// transform, mesh filter or mesh renderer.
        static void Strip(GameObject go)
        {
            // Scripts are removed first because other components may be required by them, and
            // DestroyImmediate refuses to remove a component another one depends on.
            foreach (var b in go.GetComponentsInChildren<MonoBehaviour>(true)) Kill(b);
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) Kill(r);
            foreach (var c in go.GetComponentsInChildren<Component>(true))
                if (c != null && !(c is Transform) && !(c is MeshFilter) && !(c is MeshRenderer) && !(c is SkinnedMeshRenderer))
                    Kill(c);
        }

        /// Components that cannot be destroyed are skipped rather than failing the
        /// object: the model is a backdrop, everything else must keep working.
        static void Kill(Component c)
        {
            // DestroyImmediate is used so stripped components are already gone when Finish gathers
            // renderers in the same frame.
            try { UnityEngine.Object.DestroyImmediate(c); }
            catch (Exception) { }
        }

        /// <summary>Without a composition, measured in world space about the root's
        /// position. Otherwise the worst |centroid - centre| + axis reach over every mesh,
        /// in the root frame: |vertex - centre| &lt;= |centroid - centre| + reach, as the
        /// mesh bounds half-diagonal covers every vertex. At least one metre.</summary>
        double MeasureRadius(Vector3 localCentre, bool includeInactive)
        {
            if (Parts == null) return MeasureWorld(includeInactive);
            var root = _root.transform;
            double radius = 0;
            foreach (var mf in _root.GetComponentsInChildren<MeshFilter>(includeInactive))
            {
                var mesh = mf != null ? mf.sharedMesh : null;
                if (mesh == null) continue;
                var xf = mf.transform;
                Vector3 centroid = root.InverseTransformPoint(xf.TransformPoint(mesh.bounds.center));
                // Upper bound for this mesh: the centroid's distance from the centre plus the
                // half-diagonal scaled by the largest axis scale. Example: centroid 3 m away,
                // extents (1,2,2) at scale 1 give 3 + 3 = 6 m.
                var d = (centroid - localCentre).magnitude + MaxAxisReach(xf, root, mesh.bounds.extents);
                if (d > radius) radius = d;
            }
            // At least 1 m even with no meshes, so the mask key never gets a zero radius.
            return Math.Max(radius, 1.0);
        }

        static double MaxAxisReach(Transform t, Transform root, Vector3 extents)
        {
            var s = t.lossyScale;
            var r = root.lossyScale;
            float scale = Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            float rootS = Mathf.Max(Mathf.Abs(r.x), Mathf.Max(Mathf.Abs(r.y), Mathf.Abs(r.z)));
            // Dividing by the root's largest scale turns a world-scaled reach back into root-frame
            // units; a zero root scale skips the division instead of dividing by zero.
            return rootS > 0 ? extents.magnitude * scale / rootS : extents.magnitude * scale;
        }

        double MeasureWorld(bool includeInactive)
        {
            Vector3 origin = _root.transform.position;
            double radius = 0;
            foreach (var mf in _root.GetComponentsInChildren<MeshFilter>(includeInactive))
            {
                var mesh = mf != null ? mf.sharedMesh : null;
                if (mesh == null) continue;
                var xf = mf.transform;
                var s = xf.lossyScale;
                float scale = Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
                double d = (xf.TransformPoint(mesh.bounds.center) - origin).magnitude
                         + mesh.bounds.extents.magnitude * scale;
                if (d > radius) radius = d;
            }
            return Math.Max(radius, 1.0);
        }
    }

    /// Per-camera render hook: pre-cull makes the model visible, post-render hides it,
    /// so only the hooked cameras draw it.
    internal sealed class ModelRenderHook : MonoBehaviour
    {
        internal CommandCameraTargetModel Model;
        internal bool Subpixel;

        void OnPreCull() => Model?.SetVisible(true, Subpixel);
        void OnPostRender() => Model?.SetVisible(false, Subpixel);
    }

    /// <summary>One tracked vessel as listed for the site UI and API, with its range and
    /// its target eligibility.</summary>
    public sealed class CommandTargetView
    {
        public uint PersistentId;
        public string VesselName;
        public string VesselType;
        public double RangeM;
        public string Eligibility;
        public string EligibilityText;
        // The refusal a request on this craft would get, so a listing shows what
        // targeting it would do, not only that it may be targeted.
        internal string RefusalCode;
        internal string RefusalText;
    }

    /// <summary>The site's view of trackable craft: career-rule gating, tracking
    /// station level, the craft list with ranges and eligibility, and the verdict a
    /// target request would get.</summary>
    internal static class CommandCameraTargets
    {
        /// Significant figures kept when rounding a range.
        const int RangeSignificantFigures = 3;

        /// True when the career rules are in force - off a career game always false; a
        /// missing KerbcastGameParameters counts as on, so a stale save never silently
        /// loses them.
        public static bool Gated()
        {
            var game = HighLogic.CurrentGame;
            if (game == null || game.Mode != Game.Modes.CAREER || GameVariables.Instance == null)
                return false;
            // A missing parameter block, or one that throws, counts as rules on.
            try { return game.Parameters?.CustomParams<KerbcastGameParameters>()?.CommandCameraTrackingRules ?? true; }
            catch (Exception) { return true; }
        }

        /// <summary>The tracking station level normalised to 0..1; falls back to the top
        /// level off an actual career.</summary>
        public static float NormLevel()
        {
            var game = HighLogic.CurrentGame;
            if (game == null || game.Mode != Game.Modes.CAREER) return 1f;
            try { return ScenarioUpgradeableFacilities.GetFacilityLevel(SpaceCenterFacility.TrackingStation); }
            catch (Exception) { return 1f; }
        }

        /// <summary>The displayed named tracking station level.</summary>
        public static int TrackingLevel()
        {
            int count;
            try { count = ScenarioUpgradeableFacilities.GetFacilityLevelCount(SpaceCenterFacility.TrackingStation); }
            catch (Exception) { count = -1; }
            // count is -1 when the facility level count cannot be read;
            // CommandCameraMath.TrackingLevel receives it as is.
            return CommandCameraMath.TrackingLevel(NormLevel(), count);
        }

        /// Rounds a range to three significant figures.
        public static double RoundRange(double rangeM)
            => CommandCameraMath.RoundSignificant(rangeM, RangeSignificantFigures);

        /// <summary>Every listable tracked vessel, with eligibility, sorted eligible first,
        /// then by range and name.</summary>
        public static List<CommandTargetView> List(CommandCameraSite site, double ut, double fovMaxDeg)
        {
            var into = new List<CommandTargetView>();
            if (site == null) return into;

            // Without a station position every range is NaN and craft still list, after all placed
            // ones.
            bool hasPos = TryStation(site, ut, out var pos);
            bool gated = Gated();
            float level = NormLevel();
            // Without career rules there is no range limit and no tracked-object cap.
            double maxRange = double.PositiveInfinity;
            int appCap = int.MaxValue;
            if (gated)
            {
                var gv = GameVariables.Instance;
                // Range and object cap come from the tracking station level only in a gated
                // career; otherwise they stay unlimited.
                maxRange = gv.GetDSNRange(level);
                appCap = gv.GetTrackedObjectLimit(level);
            }

            var src = FixSources.For(site);
            // The shared scratch list is cleared before and after use, so a craft from an earlier
            // request never shows up in this one.
            Craft.Clear();
            src.List(ut, site.VantagePersistentId, hasPos, Craft);
            // The scratch list is shared; per-craft values leave it immediately.
            foreach (var c in Craft)
            {
                double r = hasPos ? RangeFrom(pos, c) : double.NaN;
                Add(into, c, r, src.ListsUnplacedByCareerRules, gated, appCap, maxRange, fovMaxDeg);
            }
            Craft.Clear();
            into.Sort((a, b) =>
            {
                // Eligible craft sort above the others.
                bool at = a.Eligibility == "ok", bt = b.Eligibility == "ok";
                if (at != bt) return at ? -1 : 1;
                // An unplaced craft has no range to sort by - after the placed ones.
                bool an = double.IsNaN(a.RangeM), bn = double.IsNaN(b.RangeM);
                if (an != bn) return an ? 1 : -1;
                // Two unplaced craft compare equal on range, so they fall back to name order;
                // ordinal comparison keeps the order independent of culture.
                int c = an ? 0 : a.RangeM.CompareTo(b.RangeM);
                return c != 0 ? c : string.CompareOrdinal(a.VesselName, b.VesselName);
            });
            return into;
        }

        /// <summary>Range to one craft from the site, NaN if either is not resolvable.</summary>
        public static double RangeTo(CommandCameraSite site, uint persistentId, double ut)
        {
            if (site == null || persistentId == 0 || !TryStation(site, ut, out var pos))
                return double.NaN;
            // A missing craft is passed to RangeFrom as found; an unpositioned fix gives NaN.
            return RangeFrom(pos, FixSources.For(site).Find(persistentId, ut));
        }

        /// <summary>The verdict a target request on this craft would get, answered
        /// without an active frame.</summary>
        public static Kerbcast.Api.AimResult AimSubject(string siteKey, CommandCameraSite site,
            uint persistentId, bool vesselAim, bool allowUncertain, double marginM,
            double fovMaxDeg)
        {
            var src = FixSources.ForKey(siteKey);
            // An unknown id is answered TooFew before anything else, whether or not the request
            // aims at a vessel.
            if (!src.Knows(persistentId)) return Kerbcast.Api.AimResult.TooFew;
            if (!vesselAim)
                return Kerbcast.Api.AimResult.Acceptable;
            // A source listing craft without career rules accepts every known craft.
            if (src.ListsUnplacedByCareerRules) return Kerbcast.Api.AimResult.Acceptable;
            double ut = Planetarium.GetUniversalTime();
            var c = src.Find(persistentId, ut);
            switch (c.State)
            {
                case CraftFixState.Refused:
                    // Only the refusal code "stale" maps to TooOldToAccept; every other refusal
                    // becomes NotAcceptableInCommandCamera.
                    return c.RefusalCode == "stale"
                        ? Kerbcast.Api.AimResult.TooOldToAccept
                        : Kerbcast.Api.AimResult.NotAcceptableInCommandCamera;
                case CraftFixState.Listed:
                    return Kerbcast.Api.AimResult.TooDistant;
            }
            // Positioned. An uncertain fix is refused only without the opt-in, with a
            // site to measure from, at the request's margin; otherwise accepted.
            if (allowUncertain || site == null || !TryStation(site, ut, out var pos)
                || !TooUncertain(c, RangeFrom(pos, c), marginM, fovMaxDeg))
                return Kerbcast.Api.AimResult.Acceptable;
            return Kerbcast.Api.AimResult.FixTooUncertain;
        }

        /// Whether a positioned fix is too uncertain to frame at this range; a fix with
        /// no known radius is judged with a 2 m radius. Unpositioned fixes never are.
        static bool TooUncertain(CraftFix c, double range, double marginM, double fovMaxDeg)
            => c.Positioned && Kinematics.TooUncertain(c.UncertaintyM,
                double.IsNaN(c.RadiusM) ? 2.0 : c.RadiusM,
                marginM, range, fovMaxDeg);

        static double RangeFrom(Vector3d station, CraftFix c)
            => c.Positioned ? (c.World - new DVec3(station.x, station.y, station.z)).Magnitude : double.NaN;

        /// Adds one craft with its eligibility. A craft without discovery data counts as
        /// fully discovered; one without presence is not listed. <paramref name="gated"/>
        /// is the career rules switch, evaluated once per list rather than per craft.
        static void Add(List<CommandTargetView> into, CraftFix c, double range,
            bool truthListing, bool gated, int trackedLimit, double maxRange, double fovMaxDeg)
        {
            // A missing discovery value becomes all flags set, the same value the next line tests
            // for, so such a craft is named and treated as sandbox-discovered.
            var g = c.Discovery ?? ~DiscoveryLevels.None;
            bool sandboxDiscovery = g == ~DiscoveryLevels.None;
            if (!sandboxDiscovery && !g.HasFlag(DiscoveryLevels.Presence))
                return; // invisible, like the real map

            // Named once its state vectors are known.
            bool named = sandboxDiscovery || g.HasFlag(DiscoveryLevels.StateVectors);
            string status = CommandCameraMath.Eligibility(
                gated, named, !sandboxDiscovery, trackedLimit, range, maxRange);
            string eligibility = CommandCameraMath.TargetEligibility(c.State, c.RefusalCode,
                truthListing, status, TooUncertain(c, range, 0, fovMaxDeg));
            if (eligibility == null) return; // not listable
            into.Add(new CommandTargetView
            {
                PersistentId = c.PersistentId,
                VesselName = c.Name ?? "",
                VesselType = c.Kind ?? "",
                RangeM = range,
                Eligibility = eligibility,
                EligibilityText = eligibility == "refused" && !string.IsNullOrEmpty(c.RefusalText)
                    ? c.RefusalText
                    : CommandCameraMath.EligibilityText(eligibility),
                RefusalCode = eligibility == "refused" ? c.RefusalCode : null,
                RefusalText = eligibility == "refused" ? c.RefusalText : null,
            });
        }

        /// <summary>The site's vantage position, or its world surface position on its
        /// body; false when neither is available.</summary>
        static bool TryStation(CommandCameraSite site, double ut, out Vector3d world)
        {
            world = default;
            // A vantage point overrides the surface coordinates even when its position cannot be
            // resolved at this UT.
            if (site.HasVantage) return site.TryVantagePosition(ut, out world, out _);
            if (site.Body == null) return false;
            world = site.Body.GetWorldSurfacePosition(site.Latitude, site.Longitude, site.Altitude);
            return true;
        }

        /// Per-request vessel list scratch, reused.
        static readonly List<CraftFix> Craft = new List<CraftFix>();
    }

    /// <summary>
    /// A UT strip for the command frame: a row of 8 px blocks along the capture's
    /// bottom edge, black or white, carrying a start pattern and then
    /// round(UT*1000) MSB first.
    /// </summary>
    internal sealed class CommandCameraUtStripe : IDisposable
    {
        /// Start pattern 1,0,1,0, then round(UT*1000) MSB first.
        static readonly bool[] StartPattern = { true, false, true, false };

        private CommandCameraUtStripe(Material mat) { _mat = mat; }

        public static CommandCameraUtStripe Create(uint flightId)
        {
            var shader = Shader.Find("Hidden/Internal-Colored");
            if (shader == null)
            {
                Debug.LogWarning($"[Kerbcast][CMDCAM] cam={flightId} UT stripe off: Hidden/Internal-Colored not found");
                return null;
            }
            var mat = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            // Opaque colours, no blending, no culling, always drawn on top.
            mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
            mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
            mat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            mat.SetInt("_ZWrite", 0);
            mat.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
            Debug.Log($"[Kerbcast][CMDCAM] cam={flightId} UT stripe on: " +
                $"{StartPattern.Length}+{48} " +
                $"blocks of {BlockPx}px along the bottom edge, round(UT*1000) MSB first");
            return new CommandCameraUtStripe(mat);
        }

        /// Edge length of one bit's block in pixels.
        internal const int BlockPx = 8;

        public void Draw(RenderTexture target, double ut)
        {
            if (target == null || _mat == null) return;
            // 48 bits of round(UT*1000) cover about 2.8e14 milliseconds of UT; higher bits are not
            // drawn.
            ulong value = CommandCameraMath.UtStripeValue(ut);
            var prev = RenderTexture.active;
            RenderTexture.active = target;
            try
            {
                _mat.SetPass(0);
                GL.PushMatrix();
                // Pixel coordinates with y = 0 at the bottom, so the blocks sit along the bottom
                // edge of the capture.
                GL.LoadPixelMatrix(0, target.width, 0, target.height);
                GL.Begin(GL.QUADS);
                // The start pattern, then the value bits, left to right.
                int left = 0;
                // 4 start blocks plus 48 value blocks of 8 px make a strip 416 px wide; a narrower
                // capture cuts off the trailing bits.
                for (int i = 0; i < StartPattern.Length; i++) Block(left++, StartPattern[i]);
                for (int bit = 0; bit < 48; bit++)
                    Block(left++, CommandCameraMath.UtStripeBit(value, bit));
                GL.End();
                GL.PopMatrix();
            }
            finally
            {
                // The previous render target is restored even when drawing throws, so later
                // rendering is not redirected into the capture.
                RenderTexture.active = prev;
            }
        }

        private static void Block(int index, bool on)
        {
            GL.Color(on ? Color.white : Color.black);
            float x = index * BlockPx;
            GL.Vertex3(x, 0, 0);
            GL.Vertex3(x + BlockPx, 0, 0);
            GL.Vertex3(x + BlockPx, BlockPx, 0);
            GL.Vertex3(x, BlockPx, 0);
        }

        public void Dispose()
        {
            if (_mat != null) UnityEngine.Object.Destroy(_mat);
        }

        private readonly Material _mat;
    }

    /// <summary>
    /// What one command frame knew: the vessel fix and its range, the framing and
    /// occlusion measurements, the blanking reason, the authority owner, the craft
    /// it was aimed at with the answer a request on it would get, and the universal
    /// times witnessing the frame. Written as JSON in the frame header.
    /// </summary>
    internal struct CommandFrameState
    {
        /// True when the frame was measured on a fix.
        public bool HasFix;
        /// Measured range (m). NaN: no positioned fix.
        public double RangeM;
        /// Bracket half-extent at RangeM (px). NaN: no positioned fix.
        public double BracketHalfPx;
        /// Row count of the capture.
        public int FrameHeightPx;
        /// False when the target does not fit the framing at the current range.
        /// Meaningful only with HasFix; true otherwise.
        public bool FramingFits;
        /// Rightward offset of the projected true centre from the image centre (px).
        /// NaN off a positioned fix.
        public double TrueOffsetPx;
        /// Occlusion report and the occluding object.
        public bool Occluded;
        public string Occluder;
        /// At vessel centre.
        public bool Sunlit;
        /// Why the frame was blanked; null on a displayed frame.
        public string Blank;
        /// Authority owner; null until decided.
        public string AuthorityOwner;
        /// The craft a request named (0: no request).
        public uint SubjectPersistentId;
        public string AimKind;
        /// The refusal reading for the request, and the source's refusal code and text.
        public string Refusal;
        public string RefusalCode;
        public string RefusalText;
        /// The subject fix's UT; NaN leaves the field out.
        public double SubjectUt;
        /// The scenery world model the frame was rendered in; null leaves it out.
        public string WorldModel;
        /// The world model's sequence number; -1 leaves the field out.
        public long WorldModelSeq;
        /// The ephemeris sample the frame was measured on; NaN leaves the field out.
        public double KnowledgeUt;
        /// The scope of the frame's geometry; null leaves it out.
        public string Scope;
        /// The frame waited on the target's fix.
        public bool WaitingForTarget;

        /// Refusal text longer than this is cut so the header stays bounded.
        public const int MaxRefusalText = 200;

        /// <summary>No witnesses: the NaN floats and -1 sequence the header omits on.</summary>
        public static CommandFrameState Empty => new CommandFrameState
        {
            RangeM = double.NaN, BracketHalfPx = double.NaN, TrueOffsetPx = double.NaN,
            SubjectUt = double.NaN, KnowledgeUt = double.NaN, WorldModelSeq = -1,
            FramingFits = true,
        };

        public void AppendJson(StringBuilder sb)
        {
            sb.Append("{\"hasFix\":").Append(HasFix ? "true" : "false");
            Number(sb, "rangeM", RangeM);
            Number(sb, "bracketHalfPx", BracketHalfPx);
            sb.Append(",\"frameHeightPx\":").Append(FrameHeightPx.ToString(System.Globalization.CultureInfo.InvariantCulture));
            sb.Append(",\"framingFits\":").Append(FramingFits ? "true" : "false");
            Number(sb, "trueOffsetPx", TrueOffsetPx);
            sb.Append(",\"occluded\":").Append(Occluded ? "true" : "false");
            // A null occluder is written as an empty string, so this key is always present, unlike
            // the optional text fields.
            sb.Append(",\"occluder\":"); AnchorJson.AppendString(sb, Occluder ?? "");
            sb.Append(",\"sunlit\":").Append(Sunlit ? "true" : "false");
            Text(sb, "blank", Blank);
            // The authority object is written only once an owner is decided; an undecided owner
            // leaves the key out.
            if (AuthorityOwner != null)
            {
                sb.Append(",\"authority\":{\"owner\":"); AnchorJson.AppendString(sb, AuthorityOwner); sb.Append('}');
            }
            // The framed craft and the answer a target request on it would get, so a
            // reader learns why a frame lost its target.
            sb.Append(",\"subjectPersistentId\":").Append(SubjectPersistentId.ToString(System.Globalization.CultureInfo.InvariantCulture));
            Text(sb, "aimKind", AimKind);
            Text(sb, "refusal", Refusal);
            Text(sb, "refusalCode", RefusalCode);
            // Cut by characters, not bytes, to MaxRefusalText; the cut can split a surrogate pair.
            Text(sb, "refusalText", RefusalText != null && RefusalText.Length > MaxRefusalText
                ? RefusalText.Substring(0, MaxRefusalText) : RefusalText);
            Ut(sb, "subjectUt", SubjectUt);
            Text(sb, "worldModel", WorldModel);
            if (WorldModelSeq >= 0)
            {
                sb.Append(",\"worldModelSeq\":")
                    .Append(WorldModelSeq.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            Ut(sb, "knowledgeUt", KnowledgeUt);
            Text(sb, "scope", Scope);
            sb.Append(",\"waitingForTarget\":").Append(WaitingForTarget ? "true" : "false");
            sb.Append('}');
        }

        static void Number(StringBuilder sb, string key, double v)
        {
            // NaN or infinity leaves the key out, since JSON has no literal for them; readers must
            // treat an absent key as "no value".
            if (double.IsNaN(v) || double.IsInfinity(v)) return;
            sb.Append(",\"").Append(key).Append("\":").Append(AnchorJson.Num(v));
        }

        /// Full precision, round-trip.
        static void Ut(StringBuilder sb, string key, double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) return;
            // "R" with the invariant culture writes a UT that parses back to the same double and
            // always uses a dot as the decimal separator.
            sb.Append(",\"").Append(key).Append("\":")
                .Append(v.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        }

        static void Text(StringBuilder sb, string key, string v)
        {
            if (v == null) return;
            sb.Append(",\"").Append(key).Append("\":"); AnchorJson.AppendString(sb, v);
        }

        /// <summary>The refusal reading for a request naming subjectPersistentId (0:
        /// no request, null).</summary>
        public static string RefusalFor(uint subjectPersistentId, CraftFixState state,
            string refusalCode)
        {
            // With no request there is no refusal reading; Positioned gives null as well, so a
            // null result alone does not tell whether a request was made.
            if (subjectPersistentId == 0) return null;
            switch (state)
            {
                case CraftFixState.Positioned: return null;
                case CraftFixState.Listed: return "notPositioned";
                case CraftFixState.Refused: return refusalCode == "stale" ? "stale" : "refused";
                default: return "unknown";
            }
        }

        /// <summary>Payload keys, in wire order.</summary>
        public static readonly string[] Keys = { "hasFix", "rangeM", "bracketHalfPx",
            "frameHeightPx", "framingFits", "trueOffsetPx", "occluded", "occluder",
            "sunlit", "blank", "authority",
            "subjectPersistentId", "aimKind", "refusal", "refusalCode", "refusalText",
            "subjectUt", "worldModel", "worldModelSeq", "knowledgeUt", "scope",
            "waitingForTarget" };
    }

    /// <summary>
    /// Header metadata for one capture as UTF-8 JSON: the framing boundary when it was
    /// measured, the command frame state when there is one, and the anchor results
    /// in an "anchors" array, cut to the size cap. When the payload does not fit at
    /// all, the anchors alone are dropped first, so the command diagnostics survive.
    /// Returns the byte count, 0 when nothing was written.
    /// </summary>
    internal static class FrameMetaJson
    {
        public static int Encode(double boundaryM, CommandFrameState? command,
            List<AnchorResult> anchors, StringBuilder sb, ref byte[] buffer, int maxBytes)
        {
            int n = EncodeOnce(boundaryM, command, anchors, sb, ref buffer, maxBytes);
            // The retry runs only when anchors were offered; without them a zero means the command
            // state and boundary alone were too large or absent, and retrying would give the same
            // result.
            if (n == 0 && anchors != null && anchors.Count > 0)
                n = EncodeOnce(boundaryM, command, null, sb, ref buffer, maxBytes);
            return n;
        }

        static int EncodeOnce(double boundaryM, CommandFrameState? command,
            List<AnchorResult> anchors, StringBuilder sb, ref byte[] buffer, int maxBytes)
        {
            bool hasM = !double.IsNaN(boundaryM) && !double.IsInfinity(boundaryM);
            int count = anchors != null ? anchors.Count : 0;
            // Nothing to say: returning before touching sb leaves the caller's builder as it was.
            if (!hasM && !command.HasValue && count == 0) return 0;
            sb.Length = 0;
            sb.Append('{');
            bool first = true;
            if (hasM)
            {
                sb.Append("\"boundaryM\":").Append(AnchorJson.Num(boundaryM));
                first = false;
            }
            if (command.HasValue)
            {
                sb.Append(first ? "" : ",").Append("\"command\":");
                command.Value.AppendJson(sb);
                first = false;
            }
            if (count > 0)
            {
                int groupStart = sb.Length;
                sb.Append(first ? "" : ",").Append("\"anchors\":[");
                int emitted = 0;
                for (int i = 0; i < count; i++)
                {
                    int before = sb.Length;
                    if (emitted > 0) sb.Append(',');
                    anchors[i].AppendJson(sb);
                    // An entry that would push the payload past the size cap is cut (a
                    // valid JSON array, earlier entries intact). The "+ 2" reserve
                    // is the closing "]}" appended after the loop.
                    if (sb.Length + 2 > maxBytes) { sb.Length = before; break; }
                    emitted++;
                }
                // When not even the first entry fits, the whole "anchors" key is rolled back so no
                // empty array or dangling comma remains; the object may then be empty and return 0
                // below.
                if (emitted == 0) sb.Length = groupStart;
                else { sb.Append(']'); first = false; }
            }
            // Reached when the boundary was absent, there was no command state, and every anchor
            // was cut; the caller's sb then holds a lone "{", but zero tells it nothing was
            // written.
            if (first) return 0;
            sb.Append('}');
            // The "+ 2" reserve above counts characters, not bytes; if it ever
            // under-counts, drop the payload rather than ship an over-cap one.
            string json = sb.ToString();
            int n = System.Text.Encoding.UTF8.GetByteCount(json);
            // A string of multibyte characters can pass the character check yet exceed maxBytes in
            // UTF-8, so the byte count is the final gate.
            if (n > maxBytes) return 0;
            if (buffer == null || buffer.Length < n)
                buffer = new byte[Math.Max(n, 1024)];
            return System.Text.Encoding.UTF8.GetBytes(json, 0, json.Length, buffer, 0);
        }
    }
}
