/*
 * Begin and End must be paired: Begin clears the previous saved state without restoring it, so a
 * skipped End leaves the sun rotation and shader vectors changed. The turn size comes from
 * CommandCameraMath.SunTurnDeg, given the sun's forward and the sun-to-lens vector in scaled
 * space.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Kerbcast
{
    // For one render of the scaled-space camera, turns the sun's transform so it points from
    // the sun toward the lens, and points every scaled body's MaterialSetDirection shader
    // vector the same way through a property block. End restores the rotation and the saved
    // vectors. Turn is the rotation applied (identity when nothing was turned).
    internal sealed class ScaledSunForLens
    {
        public Quaternion Turn { get; private set; } = Quaternion.identity;
        private Transform _sun;
        private Quaternion _sunWas;
        private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
        private readonly List<Saved> _saved = new List<Saved>();
        private struct Saved { public Renderer Renderer; public int Property; public Vector4 Value; public bool Empty; }
        private bool _turnedLogged;
        private bool _turnedWas;

        public void Begin(Camera scaled, string tag)
        {
            // Resetting first means an early return leaves Turn at identity and End with nothing
            // to restore.
            Turn = Quaternion.identity;
            _sun = null;
            _saved.Clear();
            var body = Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
            var sun = Sun.Instance != null ? Sun.Instance.transform : null;
            if (scaled == null || body == null || sun == null) return;
            // The sun body's world position is mapped into scaled space so it can be compared with
            // the scaled camera's position.
            Vector3d origin = ScaledSpace.LocalToScaledSpace(body.position);
            Vector3 lensPos = scaled.transform.position;
            var toLens = new DVec3(lensPos.x - origin.x, lensPos.y - origin.y, lensPos.z - origin.z);
            Vector3 f = sun.forward;
            double turn = CommandCameraMath.SunTurnDeg(new DVec3(f.x, f.y, f.z), toLens);
            // Turns under 0.01 degrees, or a lens at the sun's centre where no direction exists,
            // count as no turn.
            bool did = turn > 0.01 && toLens.Magnitude > 0;
            // Logs on the first call, then only when the turned/stock state flips.
            if (!_turnedLogged || did != _turnedWas)
            {
                _turnedLogged = true;
                _turnedWas = did;
                Debug.Log(tag + " event=scaled-sun " + (did ? "turned to the lens" : "as stock")
                    + string.Format(" turn={0:F3}deg", turn));
            }
            if (!did) return;
            Vector3 newForward = new Vector3((float)toLens.X, (float)toLens.Y, (float)toLens.Z).normalized;
            // Turn maps the current forward onto the lens direction; multiplying it on the left
            // applies it in world space.
            Turn = Quaternion.FromToRotation(f, newForward);
            _sun = sun;
            _sunWas = sun.rotation;
            sun.rotation = Turn * sun.rotation;
            var bodies = FlightGlobals.Bodies;
            if (bodies == null) return;
            for (int i = 0; i < bodies.Count; i++)
            {
                var scaledBody = bodies[i] != null ? bodies[i].scaledBody : null;
                var set = scaledBody != null ? scaledBody.GetComponent<MaterialSetDirection>() : null;
                var mesh = set != null ? set.GetComponent<Renderer>() : null;
                // Skips bodies lacking a scaled body, a MaterialSetDirection, a Renderer on that
                // object, or a property name.
                if (mesh == null || string.IsNullOrEmpty(set.valueName)) continue;
                int property = Shader.PropertyToID(set.valueName);
                mesh.GetPropertyBlock(_block);
                // Both the old value and whether the block was empty are saved, since End restores
                // each case differently.
                _saved.Add(new Saved { Renderer = mesh, Property = property, Value = _block.GetVector(property), Empty = _block.isEmpty });
                // The world direction is converted into the mesh's local space and renormalized.
                _block.SetVector(property, mesh.transform.InverseTransformDirection(newForward).normalized);
                mesh.SetPropertyBlock(_block);
            }
        }

        public void End()
        {
            try
            {
                for (int i = 0; i < _saved.Count; i++)
                {
                    var s = _saved[i];
                    if (s.Renderer == null) continue;
                    // A renderer that had no block before Begin gets none back, so its material applies.
                    if (s.Empty) { s.Renderer.SetPropertyBlock(null); continue; }
                    // Other properties in the current block are kept; only the saved property is
                    // written back.
                    s.Renderer.GetPropertyBlock(_block);
                    _block.SetVector(s.Property, s.Value);
                    s.Renderer.SetPropertyBlock(_block);
                }
            }
            finally
            {
                // Rotation and Turn are reset even if restoring a renderer throws.
                _saved.Clear();
                if (_sun != null) _sun.rotation = _sunWas;
                _sun = null;
                Turn = Quaternion.identity;
            }
        }
    }
}
