using System;
using System.Collections.Generic;
using UnityEngine;

namespace Kerbcast
{
    /// <summary>
    /// A geometric model of a target vessel, built from its parts' prefab models with everything
    /// but mesh rendering stripped, placed at the target each frame and drawn only inside the
    /// cameras hooked to it.
    /// </summary>
    /// <remarks>
    /// Fairings and part variants are not reproduced; those parts draw at their base model.
    /// </remarks>
    internal sealed class CommandCameraTargetModel : IDisposable
    {
        private const string Tag = "[Kerbcast][CMDCAM]";

        private readonly GameObject _root;
        private readonly List<Renderer> _renderers = new List<Renderer>();
        private readonly List<ModelRenderHook> _hooks = new List<ModelRenderHook>();
        private bool _show;

        /// <summary>
        /// True when this model draws only in the sub-pixel window's pass; false when it draws
        /// only in the other hooked cameras.
        /// </summary>
        internal bool SubpixelMode { get; set; }

        /// <summary>Persistent id of the vessel this model shows.</summary>
        public uint PersistentId { get; }

        /// <summary>
        /// The parts as last built from a history record, or null for a live-vessel model.
        /// Only a history model is rebuilt through <see cref="Update"/>.
        /// </summary>
        public Composition Parts { get; private set; }

        private readonly Dictionary<uint, Transform> _nodes = new Dictionary<uint, Transform>();
        private readonly HashSet<uint> _keep = new HashSet<uint>();
        public double Radius { get; private set; }

        private CommandCameraTargetModel(ProtoVessel pv, uint flightId, out int parts, out int skipped)
        {
            PersistentId = pv.persistentId;
            _root = Begin(flightId);
            parts = 0; skipped = 0;
            foreach (ProtoPartSnapshot snap in pv.protoPartSnapshots)
            {
                // Snapshot partInfo, not a name lookup.
                if (snap != null && AddPart(snap.partInfo, snap.partName,
                        new Vector3((float)snap.position.x, (float)snap.position.y, (float)snap.position.z),
                        snap.rotation) != null)
                {
                    parts++;
                }
                else skipped++;
            }
            Finish();
            // Measured while the new root still sits at the origin with unit scale and no
            // rotation, so its world-space reach equals the model's own reach.
            Radius = MeasureRadius(Vector3.zero, true);
        }

        /// <summary>
        /// The target model for a history record: the same part build as the live-vessel path,
        /// from the recorded part list.
        /// </summary>
        private CommandCameraTargetModel(uint pid, Composition composition, uint flightId, out int parts, out int skipped)
        {
            PersistentId = pid;
            Parts = composition;
            _root = Begin(flightId);
            parts = 0; skipped = 0;
            foreach (PartRecord p in composition.Parts)
            {
                if (AddRecord(p)) parts++; else skipped++;
            }
            Finish();
            // Measured around the recorded centre of mass.
            Radius = MeasureRadius(ComOf(composition), false);
        }

        /// <summary>Add one part record as a node keyed by its part id so the update
        /// path can reposition, activate or drop it without a rebuild.</summary>
        private bool AddRecord(PartRecord p)
        {
            // Without a name there is no lookup, and the part is skipped.
            AvailablePart info = p.Name != null ? PartLoader.getPartInfoByName(p.Name) : null;
            Transform t = AddPart(info, p.Name, new Vector3(p.Px, p.Py, p.Pz),
                new Quaternion(p.Qx, p.Qy, p.Qz, p.Qw));
            if (t == null) return false;
            // Keyed by part id so Update can find this node. A failed add stays out of the map and
            // is tried again on the next Update.
            _nodes[p.Pid] = t;
            return true;
        }

        private static Vector3 ComOf(Composition c)
        {
            return new Vector3(c.ComX, c.ComY, c.ComZ);
        }

        /// <summary>
        /// The incremental update path for a history model: known parts are repositioned and
        /// reactivated, new parts added, and parts missing from the record deactivated.
        /// </summary>
        public bool Update(Composition composition, out int added, out int removed)
        {
            added = 0; removed = 0;
            // Live models, whose Parts is null, are never updated here.
            if (Parts == null || composition == null || composition.Parts == null || _root == null) return false;
            _keep.Clear();
            // One inactive period for the whole pass.
            bool wasActive = _root.activeSelf;
            _root.SetActive(false);
            foreach (PartRecord p in composition.Parts)
            {
                // A part id listed twice is kept once; the second entry repositions the node the
                // first placed.
                _keep.Add(p.Pid);
                Transform existing;
                if (_nodes.TryGetValue(p.Pid, out existing))
                {
                    if (!existing.gameObject.activeSelf) existing.gameObject.SetActive(true);
                    existing.localPosition = new Vector3(p.Px, p.Py, p.Pz);
                    existing.localRotation = new Quaternion(p.Qx, p.Qy, p.Qz, p.Qw);
                }
                else if (AddRecord(p)) added++;
            }
            foreach (KeyValuePair<uint, Transform> kv in _nodes)
            {
                // Dropped parts are deactivated, not destroyed, so a part id that returns is
                // reactivated in place. removed counts only parts that were active until now.
                if (!_keep.Contains(kv.Key) && kv.Value.gameObject.activeSelf)
                {
                    kv.Value.gameObject.SetActive(false);
                    removed++;
                }
            }
            Parts = composition;
            Finish();
            // Finish always activates the root, so a root that was inactive before the pass is put
            // back.
            if (!wasActive) _root.SetActive(false);
            // A changed part list moves the centre of mass, so the radius is measured again.
            Radius = MeasureRadius(ComOf(composition), false);
            return true;
        }

        private static GameObject Begin(uint flightId)
        {
            GameObject root = new GameObject("Kerbcast_" + flightId + "_TargetModel");
            root.SetActive(false);
            return root;
        }

        /// <summary>
        /// One part instance at a node: the node carries the part's position and rotation, the
        /// instantiated prefab model keeps its own local pose and scale, and is then stripped.
        /// </summary>
        private Transform AddPart(AvailablePart info, string name, Vector3 position, Quaternion rotation)
        {
            Part prefab = info != null ? info.partPrefab : null;
            // A part whose prefab has no child named model is skipped and counted by the caller.
            Transform model = prefab != null ? prefab.transform.Find("model") : null;
            if (model == null) return null;

            Transform node = new GameObject(name ?? "part").transform;
            node.SetParent(_root.transform, false);
            node.localPosition = position;
            node.localRotation = rotation;

            // Instantiated under the node without keeping its world position, then given the
            // prefab model's local pose so the part matches its prefab layout.
            GameObject inst = UnityEngine.Object.Instantiate(model.gameObject, node, false);
            inst.transform.localPosition = model.localPosition;
            inst.transform.localRotation = model.localRotation;
            inst.transform.localScale = model.localScale;
            Strip(inst);
            return node;
        }

        /// <summary>Collect the renderers, hide them until a hooked camera draws, and activate the root.</summary>
        private void Finish()
        {
            // Refills the list with every renderer under the root, inactive ones included, so
            // parts deactivated by Update are still hidden and shown by the hooks.
            _root.GetComponentsInChildren<Renderer>(true, _renderers);
            for (int i = 0; i < _renderers.Count; i++)
            {
                // Disabled so the model draws only while a ModelRenderHook's camera enables it
                // between OnPreCull and OnPostRender.
                _renderers[i].enabled = false;
            }
            _root.SetActive(true);
        }

        /// <summary>Model of a live vessel; null when it has no parts or nothing renderable.</summary>
        public static CommandCameraTargetModel Build(ProtoVessel pv, uint flightId, Camera[] layers)
        {
            if (pv == null || pv.protoPartSnapshots == null || pv.protoPartSnapshots.Count == 0) return null;
            long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            int parts, skipped;
            CommandCameraTargetModel m = new CommandCameraTargetModel(pv, flightId, out parts, out skipped);
            return Hook(m, layers, flightId, parts, skipped, t0, "vessel='" + pv.vesselName + "'");
        }

        /// <summary>Model of a history record; null when it has no parts or nothing renderable.</summary>
        public static CommandCameraTargetModel Build(uint pid, Composition composition, uint flightId, Camera[] layers)
        {
            if (composition == null || composition.Parts == null || composition.Parts.Length == 0) return null;
            long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            int parts, skipped;
            CommandCameraTargetModel m = new CommandCameraTargetModel(pid, composition, flightId, out parts, out skipped);
            return Hook(m, layers, flightId, parts, skipped, t0,
                "history pid=" + pid + " partsUt=" + composition.Ut.ToString("F1"));
        }

        private static CommandCameraTargetModel Hook(CommandCameraTargetModel m, Camera[] layers, uint flightId,
                                                     int parts, int skipped, long t0, string what)
        {
            // A model with nothing to draw is destroyed and not hooked; the caller gets null.
            if (m._renderers.Count == 0)
            {
                m.Dispose();
                Debug.LogWarning(Tag + " cam=" + flightId + " target model not built: no renderers ("
                                 + parts + " parts, " + skipped + " without a model)");
                return null;
            }
            foreach (Camera cam in layers)
            {
                // Null cameras are skipped; every other camera gets its own hook, which Dispose
                // removes.
                if (cam == null) continue;
                ModelRenderHook h = cam.gameObject.AddComponent<ModelRenderHook>();
                h.Model = m;
                m._hooks.Add(h);
            }
            double ms = (System.Diagnostics.Stopwatch.GetTimestamp() - t0) * 1000.0
                        / System.Diagnostics.Stopwatch.Frequency;
            Debug.Log(Tag + " cam=" + flightId + " target model built: " + what
                      + " parts=" + parts + " skipped=" + skipped + " "
                      + "renderers=" + m._renderers.Count + " radius=" + m.Radius.ToString("F1")
                      + "m buildMs=" + ms.ToString("F1") + " hooks=" + m._hooks.Count
                      + " (fairings and variants not reproduced)");
            return m;
        }

        /// <summary>
        /// Everything that is not a mesh comes off: behaviours, non-mesh renderers (particles,
        /// trails and the like), and every other component except transforms, mesh filters and
        /// mesh or skinned mesh renderers.
        /// </summary>
        private static void Strip(GameObject go)
        {
            foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true)) Kill(mb);
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) Kill(r);
            foreach (Component c in go.GetComponentsInChildren<Component>(true))
            {
                // Entries destroyed earlier in this sweep compare equal to null and are skipped.
                if (c == null || c is Transform || c is MeshFilter || c is MeshRenderer || c is SkinnedMeshRenderer) continue;
                Kill(c);
            }
        }

        private static void Kill(Component c)
        {
            // A failed destroy leaves that component in place, and the strip continues with the
            // rest.
            try { UnityEngine.Object.DestroyImmediate(c); } catch (Exception) { }
        }

        /// <summary>
        /// Largest reach of any mesh's bounds from <paramref name="localCentre"/>, in the root's
        /// local frame. Live models measure in world space instead.
        /// </summary>
        private double MeasureRadius(Vector3 localCentre, bool includeInactive)
        {
            if (Parts == null) return MeasureWorld(includeInactive);   // live model
            Transform root = _root.transform;
            double r = 0;
            // History models pass includeInactive false, so parts deactivated by Update do not
            // widen the radius.
            foreach (MeshFilter mf in _root.GetComponentsInChildren<MeshFilter>(includeInactive))
            {
                Mesh mesh = mf != null ? mf.sharedMesh : null;
                if (mesh == null) continue;
                Transform t = mf.transform;
                Vector3 centre = root.InverseTransformPoint(t.TransformPoint(mesh.bounds.center));
                // The bounds centre's distance from localCentre plus the scaled bounds extent
                // gives an outer bound for that mesh.
                double reach = (centre - localCentre).magnitude
                               + MaxAxisReach(t, root, mesh.bounds.extents);
                if (reach > r) r = reach;
            }
            // Never under 1, so a model whose meshes are all empty still has a radius.
            return Math.Max(r, 1.0);
        }

        /// <summary>Bounds extent scaled by the part's largest axis scale, relative to the
        /// root's largest axis scale.</summary>
        private static double MaxAxisReach(Transform t, Transform root, Vector3 extents)
        {
            Vector3 s = t.lossyScale;
            Vector3 g = root.lossyScale;
            float partScale = Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            float rootScale = Mathf.Max(Mathf.Abs(g.x), Mathf.Max(Mathf.Abs(g.y), Mathf.Abs(g.z)));
            // Extents of (1,2,2) have magnitude 3; a part scale of 2 over a root scale of 1 gives
            // 6. A zero root scale skips the division.
            return rootScale > 0f ? extents.magnitude * partScale / rootScale : extents.magnitude * partScale;
        }

        /// <summary>
        /// Largest reach of any mesh's bounds from the root's world position.
        /// </summary>
        private double MeasureWorld(bool includeInactive)
        {
            Vector3 root = _root.transform.position;
            double r = 0;
            foreach (MeshFilter mf in _root.GetComponentsInChildren<MeshFilter>(includeInactive))
            {
                Mesh mesh = mf != null ? mf.sharedMesh : null;
                if (mesh == null) continue;
                Transform t = mf.transform;
                Vector3 sc = t.lossyScale;
                float s = Mathf.Max(Mathf.Abs(sc.x), Mathf.Max(Mathf.Abs(sc.y), Mathf.Abs(sc.z)));
                double reach = (t.TransformPoint(mesh.bounds.center) - root).magnitude
                               + mesh.bounds.extents.magnitude * s;
                if (reach > r) r = reach;
            }
            return Math.Max(r, 1.0);   // a model that stripped to nothing still has a radius
        }

        /// <summary>Position, orientation and uniform scale for this frame; a hidden model is
        /// not moved.</summary>
        public void Place(bool show, DVec3 world, Quaternion rotation, float scale)
        {
            // _show is recorded even when hidden, so SetVisible keeps the renderers off until the
            // next shown Place.
            _show = show;
            if (!show || _root == null) return;
            _root.transform.position = new Vector3((float)world.X, (float)world.Y, (float)world.Z);
            _root.transform.rotation = rotation;
            _root.transform.localScale = new Vector3(scale, scale, scale);
        }

        /// <summary>
        /// Adds a render hook on the sub-pixel window's own camera, marked as the sub-pixel pass.
        /// </summary>
        internal void AttachSubpixel(Camera cam)
        {
            if (cam == null) return;
            ModelRenderHook h = cam.gameObject.AddComponent<ModelRenderHook>();
            h.Model = this;
            h.Subpixel = true;
            _hooks.Add(h);
        }

        /// <summary>
        /// Shows the renderers only when drawing is on, the model is placed, and the pass kind
        /// matches <see cref="SubpixelMode"/>.
        /// </summary>
        internal void SetVisible(bool on, bool subpixelPass)
        {
            // In sub-pixel mode only the sub-pixel hook shows the model; otherwise only the other
            // hooks do.
            bool show = on && _show && subpixelPass == SubpixelMode;
            for (int i = 0; i < _renderers.Count; i++)
            {
                if (_renderers[i] != null) _renderers[i].enabled = show;
            }
        }

        /// <summary>
        /// True once Unity has destroyed the root, which then compares equal to null.
        /// </summary>
        public bool Gone { get { return _root == null; } }

        /// <summary>
        /// Removes every hook this model added, on any camera, then the root; both go through the
        /// deferred Destroy.
        /// </summary>
        public void Dispose()
        {
            foreach (ModelRenderHook h in _hooks)
            {
                if (h != null) UnityEngine.Object.Destroy(h);
            }
            _hooks.Clear();
            if (_root != null) UnityEngine.Object.Destroy(_root);
        }
    }

    /// <summary>
    /// A model render hook: shows the target model only between its own camera's cull and
    /// render end, so other cameras do not draw it.
    /// </summary>
    internal sealed class ModelRenderHook : MonoBehaviour
    {
        internal CommandCameraTargetModel Model;
        internal bool Subpixel;   // set only on the sub-pixel window's own hook

        /// <summary>
        /// Unity sends OnPreCull and OnPostRender only to components on the rendering camera's
        /// GameObject, so each toggle covers that camera's render alone.
        /// </summary>
        private void OnPreCull() { if (Model != null) Model.SetVisible(true, Subpixel); }
        private void OnPostRender() { if (Model != null) Model.SetVisible(false, Subpixel); }
    }
}
