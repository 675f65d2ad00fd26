/*
 * Measures how far a craft's open parachute canopies extend from a given centre of mass, and
 * optionally collects their bounding boxes. Reach looks up or builds the craft's cached chute
 * list, measures it, and rebuilds and measures again when the list looks stale. Measure reads each
 * cached chute's state and renderer bounds each call and records what the staleness test needs.
 * Entries are keyed by persistentId and survive between calls, so per-chute state and animTime
 * persist across frames until a rebuild.
 */
using System;
using System.Collections.Generic;

namespace Kerbcast
{
    /// <summary>How far a craft's open parachute canopies reach from its centre of mass, with the
    /// craft's chutes and their renderers cached by persistentId.</summary>
    internal sealed class CommandCameraCanopies
    {
        sealed class Chute
        {
            public ModuleParachute Module;
            public CommandCameraMath.ChuteState LastState;
            public readonly List<UnityEngine.Renderer> Renderers = new List<UnityEngine.Renderer>();
            /// <summary>
            /// Starts at -1 on every new Chute, including each one created by Rebuild, and is
            /// updated only on passes where the canopy produced a box.
            /// </summary>
            public float LastAnimTime = -1f;
        }

        // Capped: a craft that never returns must not grow the cache forever.
        const int Cap = 64;

        /// <summary>
        /// PartCount and Root record the vessel as it was at the last Rebuild; Gone and Opened are
        /// set by each Measure; Reach passes all four to the staleness test.
        /// </summary>
        sealed class CraftChutes
        {
            public int PartCount;
            public Part Root;
            public bool Gone;
            public bool Opened;
            public readonly List<Chute> Chutes = new List<Chute>();
        }

        readonly Dictionary<uint, CraftChutes> _craft = new Dictionary<uint, CraftChutes>();

        /// <summary>How many canopies were open and visible on this craft at the last Reach.</summary>
        public int Open { get; private set; }

        /// <summary>Whether any of those canopies was still unfolding.</summary>
        public bool Unfolding { get; private set; }

        /// <summary>The canopy reach (metres) from com and, filled into the optional extent, the
        /// canopy boxes relative to com. Zero with the extent cleared when no canopy is visible.</summary>
        public double Reach(Vessel v, DVec3 com, CraftExtent extent = null)
        {
            // Reset before the early return, so an unloaded or null vessel reports zero open
            // canopies and an empty extent.
            Open = 0;
            Unfolding = false;
            extent?.Clear();
            if (v == null || !v.loaded || v.parts == null) return 0;
            var craft = Find(v);
            double reach = Measure(craft, com, extent);
            // When ChutesStale judges the cache stale from these values, the list is rebuilt and
            // measured again, so this call's result and extent come only from the fresh list.
            if (CommandCameraMath.ChutesStale(craft.PartCount, v.parts.Count,
                                              craft.Root == v.rootPart, craft.Gone, craft.Opened))
            {
                Rebuild(craft, v);
                reach = Measure(craft, com, extent);
            }
            return reach;
        }

        double Measure(CraftChutes craft, DVec3 com, CraftExtent extent)
        {
            // Measure can run twice in one Reach, so it resets again; otherwise the second pass
            // would add to the first pass's Open count and extent boxes.
            Open = 0;
            Unfolding = false;
            extent?.Clear();
            craft.Gone = false;
            craft.Opened = false;
            double reach = 0;
            var chutes = craft.Chutes;
            for (int i = 0; i < chutes.Count; i++)
            {
                var chute = chutes[i];
                var parachute = chute.Module;
                // A destroyed Unity object compares equal to null, so a removed module or renderer
                // marks the list Gone for rebuilding.
                if (parachute == null) { craft.Gone = true; continue; }
                var state = StateOf(parachute.deploymentState);
                bool open = CommandCameraMath.CanopyOpen(state);
                // True only on the pass where the state first turns open, because LastState is
                // overwritten on the next line.
                if (open && !CommandCameraMath.CanopyOpen(chute.LastState)) craft.Opened = true;
                chute.LastState = state;
                if (!open) continue;
                bool any = false;
                var renderers = chute.Renderers;
                for (int r = 0; r < renderers.Count; r++)
                {
                    var renderer = renderers[r];
                    if (renderer == null) { craft.Gone = true; continue; }
                    if (!renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
                    var b = renderer.bounds;
                    if (b.extents == UnityEngine.Vector3.zero) continue;
                    any = true;
                    var bc = new DVec3(b.center.x, b.center.y, b.center.z);
                    var be = new DVec3(b.extents.x, b.extents.y, b.extents.z);
                    // The reach is the farthest single box, not a sum over boxes.
                    reach = Math.Max(reach, CommandCameraMath.BoxReach(bc, be, com));
                    extent?.AddBox(bc - com, be);
                }
                // A chute counts toward Open only if at least one renderer gave a non-empty box.
                if (any)
                {
                    Open++;
                    if (CommandCameraMath.CanopyUnfolding(parachute.animTime, chute.LastAnimTime)) Unfolding = true;
                    chute.LastAnimTime = parachute.animTime;
                }
            }
            return reach;
        }

        CraftChutes Find(Vessel v)
        {
            CraftChutes craft;
            if (!_craft.TryGetValue(v.persistentId, out craft))
            {
                // When 64 crafts are cached, the whole cache is dropped rather than one entry, so
                // every craft rebuilds on its next lookup.
                if (_craft.Count >= Cap) _craft.Clear();
                craft = new CraftChutes();
                _craft[v.persistentId] = craft;
                Rebuild(craft, v);
            }
            return craft;
        }

        static void Rebuild(CraftChutes c, Vessel v)
        {
            var parts = v.parts;
            c.PartCount = parts.Count;
            c.Root = v.rootPart;
            c.Gone = false;
            c.Opened = false;
            c.Chutes.Clear();
            for (int i = 0; i < parts.Count; i++)
            {
                var part = parts[i];
                if (part == null) continue;
                var parachute = part.FindModuleImplementing<ModuleParachute>();
                if (parachute == null) continue;
                // LastState is seeded with the current state, so a chute already open at build
                // time does not set Opened on the next Measure.
                var chute = new Chute { Module = parachute, LastState = StateOf(parachute.deploymentState) };
                var transforms = part.FindModelTransforms(parachute.canopyName);
                for (int t = 0; t < transforms.Length; t++)
                {
                    var tr = transforms[t];
                    if (tr == null) continue;
                    // Passing true includes inactive renderers, so a canopy hidden at build time
                    // is still cached; Measure checks enabled and activeInHierarchy on every pass.
                    var rs = tr.GetComponentsInChildren<UnityEngine.Renderer>(true);
                    for (int r = 0; r < rs.Length; r++)
                        if (!(rs[r] is UnityEngine.ParticleSystemRenderer)) chute.Renderers.Add(rs[r]);
                }
                c.Chutes.Add(chute);
            }
        }

        static CommandCameraMath.ChuteState StateOf(ModuleParachute.deploymentStates s)
        {
            switch (s)
            {
                case ModuleParachute.deploymentStates.SEMIDEPLOYED: return CommandCameraMath.ChuteState.SemiDeployed;
                case ModuleParachute.deploymentStates.DEPLOYED: return CommandCameraMath.ChuteState.Deployed;
                case ModuleParachute.deploymentStates.CUT: return CommandCameraMath.ChuteState.Cut;
                case ModuleParachute.deploymentStates.ACTIVE: return CommandCameraMath.ChuteState.Active;
                // Every state not matched above maps to Stowed.
                default: return CommandCameraMath.ChuteState.Stowed;
            }
        }
    }
}
