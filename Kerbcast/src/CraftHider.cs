using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace Kerbcast
{
    /// <summary>
    /// Craft no light from beyond the recorded breaks has reached.
    /// <para>
    /// The verdict is decided once a frame, or again once the lens is placed.
    /// <see cref="Hide"/> turns the hidden craft's and loose parts' renderers and
    /// lights off, and <see cref="Restore"/> turns back on what it turned off.
    /// </para>
    /// The camera's own craft, or the one it rides, is never hidden.
    /// </summary>
    internal sealed class CraftHider
    {
        private readonly PicturePass _pass;
        private RigDrawn _rigDraws;

        /// <summary>What this frame's verdict sent to hiding.</summary>
        private readonly HashSet<uint> _hiddenIds = new HashSet<uint>();
        /// <summary>
        /// The Vessel list goes with the ids added in the same decision; both are cleared together,
        /// except that _hiddenIds carries over.
        /// </summary>
        private readonly List<Vessel> _hidden = new List<Vessel>();

        /// <summary>Loaded vessels the last decision examined, for dropping the ones gone.</summary>
        private readonly HashSet<uint> _loadedIds = new HashSet<uint>();
        /// <summary>
        /// Ids are gathered first and removed afterwards, because a HashSet cannot lose members
        /// while it is being enumerated.
        /// </summary>
        private readonly List<uint> _scratch = new List<uint>();

        /// <summary>Loose parts the last decision held back, by identity, and the ones seen this decision.</summary>
        private readonly HashSet<int> _looseIds = new HashSet<int>();
        private readonly List<UnityEngine.GameObject> _loose = new List<UnityEngine.GameObject>();
        private readonly HashSet<int> _looseNow = new HashSet<int>();
        /// <summary>
        /// Serves DecideLoose the same way _scratch serves Decide.
        /// </summary>
        private readonly List<int> _looseScratch = new List<int>();

        /// <summary>What the hider turned off, restored by <see cref="Restore"/>.</summary>
        private readonly List<UnityEngine.Renderer> _off = new List<UnityEngine.Renderer>();
        private readonly List<UnityEngine.Light> _dark = new List<UnityEngine.Light>();

        /// <summary>Craft the last decision hid, by persistent id.</summary>
        private readonly List<uint> _hiddenPids = new List<uint>();

        /// <summary>Craft hidden recently, noted at each decision.</summary>
        private readonly Lingering _lingering = new Lingering();

        /// <summary>
        /// Persistent ids of the ridden craft and of every loaded vessel examined this decision,
        /// hidden or not.
        /// </summary>
        private readonly HashSet<uint> _sceneDraws = new HashSet<uint>();

        private Vessel _own;
        private int _ownFrame = -1;

        private int _frame = -1;
        /// <summary>
        /// Starts stale so that the first query decides even within frame -1's check.
        /// </summary>
        private bool _stale = true;

        // The frame the rig's drawn patches were last submitted in.
        private int _rigDrawsFrame = -1;

        /// <summary>
        /// A placed lens moves the point the verdict is measured from, so the next query decides
        /// again within the same frame.
        /// </summary>
        public void LensPlaced() { _stale = true; }

        public CraftHider(PicturePass pass) { _pass = pass; }

        public RigDrawn RigDrawn
        {
            // A value left from an earlier frame reads as empty, so stale patches are never
            // returned.
            get { return _rigDrawsFrame == UnityEngine.Time.frameCount ? _rigDraws : default(RigDrawn); }
        }

        public void RigDraws(RigDrawn drawn)
        {
            _rigDraws = drawn;
            _rigDrawsFrame = UnityEngine.Time.frameCount;
        }

        public bool Hides(Vessel v)
        {
            if (v == null || !LightTime.LightSpeed.HasValue)
            {
                return false;
            }
            Decide();
            return _hiddenIds.Contains(v.persistentId);
        }

        /// <summary>
        /// The craft the lens stands in is hidden from its own picture in the frame it is named.
        /// </summary>
        public void HideOwn(Vessel v)
        {
            _own = v;
            _ownFrame = UnityEngine.Time.frameCount;
        }

        public bool HidesOwn(Vessel v)
        {
            return v != null && v == _own && _ownFrame == UnityEngine.Time.frameCount;
        }

        public HashSet<uint> HiddenIds()
        {
            Decide();
            return _hiddenIds;
        }

        public bool Hides(uint pid)
        {
            if (pid == 0 || !LightTime.LightSpeed.HasValue)
            {
                return false;
            }
            Decide();
            return _hiddenIds.Contains(pid);
        }

        /// <summary>
        /// Collect, before the hiding pass, the parts of every craft
        /// <see cref="Hide"/> is about to turn off. Returns <c>false</c>
        /// if any hidden craft's parts could not be collected.
        /// </summary>
        public bool Prepare()
        {
            // With no light speed nothing is hidden, so every verdict and every lingering note is
            // dropped.
            if (!LightTime.LightSpeed.HasValue)
            {
                _hidden.Clear();
                _hiddenPids.Clear();
                _hiddenIds.Clear();
                _lingering.Clear();
                _loose.Clear();
                _looseIds.Clear();
                return true;
            }
            Decide();
            if (_hidden.Count == 0)
            {
                return true;
            }
            long start = Stopwatch.GetTimestamp();
            bool collected = true;
            for (int i = 0; i < _hidden.Count; i++)
            {
                if (_hidden[i] == null)
                {
                    continue;
                }
                // Collect caches per frame, so Hide reuses these lists within the same frame
                // instead of walking the parts again.
                if (LoadedCraft.Collect(_hidden[i]) == null)
                {
                    collected = false;
                }
            }
            HideCost.Prepared(Stopwatch.GetTimestamp() - start);
            return collected;
        }

        /// <summary>
        /// Every hidden part's renderers and lights off, put back by <see cref="Restore"/>.
        /// </summary>
        public void Hide()
        {
            bool own = HidesOwn(_own);
            if (_hidden.Count == 0 && _loose.Count == 0 && !own)
            {
                return;
            }
            long start = Stopwatch.GetTimestamp();
            // The count before this pass, so that only what this call turned off is reported.
            int toggled = _off.Count;
            // The own craft's renderers go off like a hidden craft's and come back with Restore.
            List<Renderer> ownParts = own ? OwnCraft.Renderers(_own) : null;
            for (int r = 0; ownParts != null && r < ownParts.Count; r++)
            {
                if (ownParts[r] == null || ownParts[r].forceRenderingOff)
                {
                    continue;
                }
                ownParts[r].forceRenderingOff = true;
                _off.Add(ownParts[r]);
            }

            // Detached wreckage and debris: the same renderer/light toggle as the
            // hider's own craft, extended to what no vessel owns any more.
            for (int i = 0; i < _loose.Count; i++)
            {
                GameObject lo = _loose[i];
                if (lo == null)
                {
                    continue;
                }
                LooseWorld.Parts pieces = LooseWorld.Of(lo);
                for (int r = 0; r < pieces.Renderers.Count; r++)
                {
                    Renderer rr = pieces.Renderers[r];
                    // A renderer already off is neither touched nor recorded, so Restore never
                    // turns on what something else turned off.
                    if (rr == null || rr.forceRenderingOff)
                    {
                        continue;
                    }
                    rr.forceRenderingOff = true;
                    _off.Add(rr);
                }
                for (int l = 0; l < pieces.Lights.Count; l++)
                {
                    Light light = pieces.Lights[l];
                    // A light already disabled is likewise left alone and not recorded.
                    if (light == null || !light.enabled)
                    {
                        continue;
                    }
                    light.enabled = false;
                    _dark.Add(light);
                }
            }
            for (int i = 0; i < _hidden.Count; i++)
            {
                if (_hidden[i] == null)
                {
                    continue;
                }
                // A craft the decision hid whose parts cannot be collected is a
                // fault, not quietly skipped.
                LoadedCraft.Parts parts = LoadedCraft.Collect(_hidden[i]);
                if (parts == null)
                {
                    // Prepare returning false should have warned first; reaching this point throws
                    // here.
                    throw new InvalidOperationException(
                        "a loaded craft beyond the boundary could not be hidden");
                }
                for (int r = 0; r < parts.Renderers.Count; r++)
                {
                    Renderer rr = parts.Renderers[r];
                    if (rr == null || rr.forceRenderingOff)
                    {
                        continue;
                    }
                    rr.forceRenderingOff = true;
                    _off.Add(rr);
                }
                for (int l = 0; l < parts.Lights.Count; l++)
                {
                    Light light = parts.Lights[l];
                    if (light == null || !light.enabled)
                    {
                        continue;
                    }
                    light.enabled = false;
                    _dark.Add(light);
                }
            }
            // The net count of renderers this call turned off.
            toggled = _off.Count - toggled;
            HideCost.Toggled(Stopwatch.GetTimestamp() - start, _hidden.Count, toggled);
        }

        public void Restore()
        {
            if (_off.Count == 0 && _dark.Count == 0)
            {
                return;
            }
            long start = Stopwatch.GetTimestamp();

            // Restore only what hiding toggled.
            for (int i = 0; i < _off.Count; i++)
            {
                if (_off[i] != null)
                {
                    _off[i].forceRenderingOff = false;
                }
            }
            _off.Clear();
            for (int i = 0; i < _dark.Count; i++)
            {
                if (_dark[i] != null)
                {
                    _dark[i].enabled = true;
                }
            }
            _dark.Clear();
            // Restoring reports zero craft and zero toggles against the time taken.
            HideCost.Toggled(Stopwatch.GetTimestamp() - start, 0, 0);
        }

        public bool SceneDraws(uint pid) { return _sceneDraws.Contains(pid); }

        public HashSet<uint> SceneDrawn { get { return _sceneDraws; } }

        public List<uint> HiddenPids { get { return _hiddenPids; } }

        public Lingering Lingering { get { return _lingering; } }

        private void Decide()
        {
            int frame = UnityEngine.Time.frameCount;
            // One decision a frame, unless LensPlaced marked the verdict stale.
            if (frame == _frame && !_stale)
            {
                return;
            }
            _frame = frame;
            _stale = false;
            // _hiddenIds is not cleared, because PictureBoundary.Hidden is given whether each
            // craft was hidden last time.
            _hidden.Clear();
            _hiddenPids.Clear();
            _sceneDraws.Clear();
            _loose.Clear();
            double? speed = LightTime.LightSpeed;
            if (!speed.HasValue)
            {
                _hiddenIds.Clear();
                _lingering.Clear();
                _looseIds.Clear();
                return;
            }
            DVec3 from;
            double spread;
            uint rides;
            if (_pass.TryLens(out PictureLens lens))
            {
                from = lens.Point;
                spread = lens.Spread;
                rides = lens.Rides;
            }
            else
            {
                from = _pass.EyePoint();
                spread = 0.0;
                Vessel craft = _pass.Craft;
                // Without a lens, an absent craft falls back to the last ridden id.
                rides = craft != null ? craft.persistentId : _pass.LastRides;
            }
            _loadedIds.Clear();
            // A ridden id of zero is never added.
            if (rides != 0) { _sceneDraws.Add(rides); }
            List<Vessel> loaded = FlightGlobals.VesselsLoaded;
            if (loaded != null)
            {
                for (int i = 0; i < loaded.Count; i++)
                {
                    Vessel v = loaded[i];
                    if (v == null) { continue; }
                    uint pid = v.persistentId;
                    _sceneDraws.Add(pid);
                    if (pid == rides)
                    {
                        // The camera's own craft, or the one it rides, always passes through.
                        continue;
                    }
                    _loadedIds.Add(pid);
                    double reach;
                    try
                    {
                        reach = LoadedCraft.Reach(v, from, PictureBoundary.BoundaryM(speed.Value)) + spread;
                    }
                    catch (Exception)
                    {
                        reach = double.NaN;
                    }
                    if (PictureBoundary.Hidden(_hiddenIds.Contains(pid), reach, speed.Value))
                    {
                        _hiddenIds.Add(pid);
                        _hidden.Add(v);
                        _hiddenPids.Add(pid);
                    }
                    else
                    {
                        _hiddenIds.Remove(pid);
                    }
                }
            }
            _scratch.Clear();
            // Ids of vessels no longer loaded lose their verdict, so one that loads again starts
            // with no history.
            foreach (uint pid in _hiddenIds)
            {
                if (!_loadedIds.Contains(pid))
                {
                    _scratch.Add(pid);
                }
            }
            for (int i = 0; i < _scratch.Count; i++)
            {
                _hiddenIds.Remove(_scratch[i]);
            }

            // Called on every decision, even when nothing is hidden.
            _lingering.Note(_hiddenPids);
            DecideLoose(from, spread, speed.Value);
        }

        /// <summary>
        /// Loose physical parts: the same decision as for loaded craft, by
        /// instance id; an id gone from the world loses its verdict.
        /// </summary>
        private void DecideLoose(DVec3 from, double spread, double c)
        {
            _loose.Clear();
            _looseNow.Clear();
            List<UnityEngine.GameObject> objects = LooseWorld.Objects();
            if (objects != null)
            {
                for (int i = 0; i < objects.Count; ++i)
                {
                    UnityEngine.GameObject go = objects[i];
                    if (go == null) { continue; }
                    // Instance ids hold only while the object exists, so ids of objects gone from
                    // the world are dropped below.
                    int id = go.GetInstanceID();
                    _looseNow.Add(id);
                    double reach;
                    try
                    {
                        reach = LooseWorld.Reach(go, from, PictureBoundary.BoundaryM(c)) + spread;
                    }
                    catch (Exception)
                    {
                        reach = double.NaN;
                    }
                    if (PictureBoundary.Hidden(_looseIds.Contains(id), reach, c))
                    {
                        _looseIds.Add(id);
                        _loose.Add(go);
                    }
                    else
                    {
                        _looseIds.Remove(id);
                    }
                }
            }
            _looseScratch.Clear();
            foreach (int id in _looseIds)
            {
                if (!_looseNow.Contains(id))
                {
                    _looseScratch.Add(id);
                }
            }
            for (int i = 0; i < _looseScratch.Count; i++)
            {
                _looseIds.Remove(_looseScratch[i]);
            }
        }
    }
}
