/*
 * Lights chosen celestial bodies in the scaled-space view, each with a directional light of its
 * own, between a Begin and an End. Spares finds candidate layers that no enabled renderer uses,
 * and caches the result per scene for up to ScanSeconds. Begin adds the given layers to the
 * camera's mask and passes other lights' culling masks and projectors' ignore layers through
 * BodyLight.MirrorMask. It then moves each body's scaled renderers onto its layer and sets up one
 * static light per layer, copied from the main light. Every change is recorded so End can undo it.
 * The static s_open flag lets only one instance be open at a time.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Kerbcast
{
    // Per-body directional lights for the scaled-space camera: each lit body's scaled renderers move from the
    // scaled layer onto a spare layer with its own light, and every change is undone in End().
    internal sealed class SystemLights
    {
        public const int ScaledLayer = 10;
        private const float ScanSeconds = 30f;

        /// <summary>
        /// Layer numbers that may be borrowed; BodyLight.FreeLayers checks them against the mask of
        /// layers in use.
        /// </summary>
        private static readonly int[] Candidates = new int[] { 3, 6, 7 };
        /// <summary>
        /// Lights indexed by layer number and created lazily by LightFor; 32 slots cover every bit
        /// of an int layer mask.
        /// </summary>
        private static readonly Light[] s_lights = new Light[32];
        /// <summary>
        /// Cached spare-layer mask. -1 means never scanned, which forces the first Spares call to
        /// scan.
        /// </summary>
        private static int s_free = -1;
        private static float s_scannedAt;
        private static GameScenes s_scannedScene;
        /// <summary>
        /// Set by a successful Begin and cleared by End. It is shared by all instances, so Begin
        /// refuses while any span is open.
        /// </summary>
        private static bool s_open;
        private static Light[] s_sceneLights = new Light[0];
        private static Projector[] s_sceneProjectors = new Projector[0];
        private static int s_sceneFrame = -1;

        private readonly List<Was<GameObject>> _layers = new List<Was<GameObject>>();
        private readonly List<Was<Light>> _masks = new List<Was<Light>>();
        private readonly List<Was<Projector>> _ignores = new List<Was<Projector>>();
        private readonly List<Light> _on = new List<Light>();
        private readonly List<Renderer> _scratch = new List<Renderer>();

        private Camera _camera;
        /// <summary>
        /// Holds only the bits Begin added to the camera's mask, so End clears those and keeps any
        /// bits the camera already had.
        /// </summary>
        private int _cameraAdded;
        private bool _begun;

        public static int Spares(int[] layers)
        {
            // While a span is open, body renderers sit on spare layers and a scan would count
            // those layers as in use, so no spares are reported.
            if (s_open) return 0;
            // Rescans when never scanned, after a scene change, or once the cache is older than
            // ScanSeconds.
            if (s_free < 0 || s_scannedScene != HighLogic.LoadedScene || Time.realtimeSinceStartup - s_scannedAt > ScanSeconds)
            {
                s_scannedScene = HighLogic.LoadedScene;
                s_scannedAt = Time.realtimeSinceStartup;
                int inUse = 0;
                // Only enabled renderers mark their layer as used; a disabled renderer on a
                // candidate layer does not block that layer.
                Renderer[] renderers = Object.FindObjectsOfType<Renderer>();
                for (int i = 0; i < renderers.Length; i++)
                {
                    if (renderers[i].enabled) inUse |= 1 << renderers[i].gameObject.layer;
                }
                int free = BodyLight.FreeLayers(Candidates, inUse);
                // Logs only when the spare set changes, not on every rescan.
                if (free != s_free)
                {
                    Debug.Log(string.Format("[Kerbcast] event=body-light spare-layers=0x{0:X} (in use 0x{1:X})", free, inUse & ~free & SpareMaskAll()));
                }
                s_free = free;
            }
            return BodyLight.LayersIn(s_free, layers);
        }

        private static int SpareMaskAll()
        {
            return BodyLight.FreeLayers(Candidates, 0);
        }

        public bool Begin(Camera scaled, Light main, IList<CelestialBody> bodies, IList<int> layerOf, IList<Vector3> directionOf)
        {
            // Returns false without changing anything if another span is open, an input is null,
            // or the camera does not draw the scaled layer, since there would be nothing to move
            // off it.
            if (s_open || scaled == null || main == null || (scaled.cullingMask & (1 << ScaledLayer)) == 0) return false;

            // Mask of the requested layers; a negative entry means that body gets no light. For
            // example, layerOf {3, -1, 6} gives used = 8 + 64 = 72.
            int used = 0;
            for (int i = 0; i < layerOf.Count; i++)
            {
                if (layerOf[i] >= 0) used |= 1 << layerOf[i];
            }
            if (used == 0) return false;

            // State changes start here. End must follow, and it undoes whatever was recorded even
            // if Begin stops part way through.
            s_open = true;
            _begun = true;
            _camera = scaled;
            // For example, if the camera already draws layer 3 and used is 72, _cameraAdded is 64,
            // so End later clears only layer 6.
            _cameraAdded = used & ~scaled.cullingMask;
            scaled.cullingMask |= _cameraAdded;

            RefreshScene();
            for (int i = 0; i < s_sceneLights.Length; i++)
            {
                Light light = s_sceneLights[i];
                // Skips the main light and this class's per-layer lights; LightFor sets the masks
                // of its own lights.
                if (light == null || light == main || IsOurs(light)) continue;
                int mask = BodyLight.MirrorMask(light.cullingMask, ScaledLayer, used);
                // Only changed masks are recorded, so End restores just those.
                if (mask != light.cullingMask)
                {
                    _masks.Add(new Was<Light> { Item = light, Value = light.cullingMask });
                    light.cullingMask = mask;
                }
            }
            for (int i = 0; i < s_sceneProjectors.Length; i++)
            {
                Projector projector = s_sceneProjectors[i];
                if (projector == null) continue;
                int ignore = BodyLight.MirrorMask(projector.ignoreLayers, ScaledLayer, used);
                if (ignore != projector.ignoreLayers)
                {
                    _ignores.Add(new Was<Projector> { Item = projector, Value = projector.ignoreLayers });
                    projector.ignoreLayers = ignore;
                }
            }

            // Reads layerOf by the same index as bodies, so layerOf needs at least bodies.Count
            // entries.
            for (int i = 0; i < bodies.Count; i++)
            {
                int layer = layerOf[i];
                GameObject scaledBody = bodies[i] != null ? bodies[i].scaledBody : null;
                if (layer < 0 || scaledBody == null) continue;
                // Renderers on inactive children are collected too.
                scaledBody.GetComponentsInChildren(true, _scratch);
                for (int j = 0; j < _scratch.Count; j++)
                {
                    GameObject go = _scratch[j].gameObject;
                    // Only objects still on the scaled layer are moved; objects already on other
                    // layers are left alone.
                    if (go.layer == ScaledLayer)
                    {
                        _layers.Add(new Was<GameObject> { Item = go, Value = go.layer });
                        go.layer = layer;
                    }
                }
                _scratch.Clear();
            }

            for (int i = 0; i < layerOf.Count; i++)
            {
                int layer = layerOf[i];
                // Bodies that share a layer share one light, which takes its direction from the
                // first of them; directionOf needs an entry for every index of layerOf.
                if (layer >= 0 && !_on.Contains(s_lights[layer]))
                {
                    Light light = LightFor(layer, main);
                    light.transform.rotation = Quaternion.LookRotation(directionOf[i]);
                    _on.Add(light);
                    light.enabled = true;
                }
            }
            return true;
        }

        public void End()
        {
            // Does nothing without a matching Begin, so calling it twice or after a refused Begin
            // is harmless.
            if (!_begun) return;
            // Each restore stage sits in its own finally, so a throw in one stage still lets the
            // later stages run. The last stage always clears the records and releases s_open.
            try
            {
                for (int i = 0; i < _on.Count; i++)
                {
                    // Null checks skip Unity objects destroyed during the span.
                    if (_on[i] != null) _on[i].enabled = false;
                }
            }
            finally
            {
                try
                {
                    // Restored newest first, so an object recorded more than once ends with the
                    // value from its earliest record.
                    for (int i = _layers.Count - 1; i >= 0; i--)
                    {
                        if (_layers[i].Item != null) _layers[i].Item.layer = _layers[i].Value;
                    }
                }
                finally
                {
                    try
                    {
                        for (int i = 0; i < _masks.Count; i++)
                        {
                            if (_masks[i].Item != null) _masks[i].Item.cullingMask = _masks[i].Value;
                        }
                        for (int i = 0; i < _ignores.Count; i++)
                        {
                            if (_ignores[i].Item != null) _ignores[i].Item.ignoreLayers = _ignores[i].Value;
                        }
                        if (_camera != null) _camera.cullingMask &= ~_cameraAdded;
                    }
                    finally
                    {
                        _on.Clear();
                        _layers.Clear();
                        _masks.Clear();
                        _ignores.Clear();
                        _camera = null;
                        _cameraAdded = 0;
                        _begun = false;
                        s_open = false;
                    }
                }
            }
        }

        /// <summary>
        /// Gets or creates the light for a layer and copies the main light's settings onto it on
        /// every call, so changes to the main light apply at the next Begin.
        /// </summary>
        private static Light LightFor(int layer, Light main)
        {
            Light light = s_lights[layer];
            if (light == null)
            {
                GameObject go = new GameObject(string.Format("Kerbcast system light {0}", layer));
                // Kept across scene loads, like the static array that holds it.
                Object.DontDestroyOnLoad(go);
                light = go.AddComponent<Light>();
                light.enabled = false;
                s_lights[layer] = light;
            }
            light.gameObject.layer = main.gameObject.layer;
            light.type = LightType.Directional;
            light.color = main.color;
            light.intensity = main.intensity;
            light.bounceIntensity = main.bounceIntensity;
            light.renderMode = main.renderMode;
            light.shadows = main.shadows;
            light.shadowStrength = main.shadowStrength;
            light.shadowBias = main.shadowBias;
            light.shadowNormalBias = main.shadowNormalBias;
            light.cookie = main.cookie;
            light.cookieSize = main.cookieSize;
            // This light reaches only renderers on its own layer.
            light.cullingMask = 1 << layer;
            return light;
        }

        private static bool IsOurs(Light light)
        {
            for (int i = 0; i < Candidates.Length; i++)
            {
                if (s_lights[Candidates[i]] == light) return true;
            }
            return false;
        }

        private static void RefreshScene()
        {
            // The scene-wide object searches run at most once per frame; later calls in the same
            // frame reuse the stored arrays.
            if (s_sceneFrame == Time.frameCount) return;
            s_sceneFrame = Time.frameCount;
            s_sceneLights = Object.FindObjectsOfType<Light>();
            s_sceneProjectors = Object.FindObjectsOfType<Projector>();
        }

        /// <summary>
        /// Undo record pairing an object with the int it held before Begin changed it: a layer, a
        /// culling mask or ignore layers.
        /// </summary>
        private struct Was<T>
        {
            public T Item;
            public int Value;
        }
    }
}
