using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Kerbcast
{
    /// <summary>
    /// Each instance serves one view, reached through the delegates given to its constructor. The
    /// static tables near the end (lens sights, body plans, read pool, terrain walks) are shared by
    /// every instance, so work done for one lens key is reused by any view that yields the same key
    /// in the same frame.
    /// </summary>
    internal sealed class PicturePass
    {
        /// <summary>
        /// Per-body cache of the components the relighting reads, filled by SourcesFor. Scaled and
        /// Afg record which objects the cached renderers were taken from, so the entry can be
        /// refreshed when either object is replaced. ValueName and RimProperty keep the shader
        /// property id, so PropertyToID runs again only when the setter's property name changes.
        /// </summary>
        private sealed class LightSources
        {
            public GameObject Scaled;
            public MaterialSetDirection Setter;
            public Renderer Rim;
            public string ValueName;
            public int RimProperty;
            public AtmosphereFromGround Afg;
            public Renderer Shell;
        }

        /// <summary>
        /// Lets an Orbit serve as an IConic for the past-sight search in TrySeeOnConic. Offset
        /// gives the position relative to the orbit's reference body at a given time, in the frame
        /// set by Turn; TrySeeOnConic sets Turn to the conjugate of the planetarium rotation.
        /// </summary>
        internal struct OrbitConic : IConic
        {
            public Orbit Orbit;
            public DQuat Turn;

            public bool Offset(double ut, out DVec3 offset)
            {
                // The xzy swizzle swaps the y and z components of the orbit's relative position
                // before the rotation is applied.
                Vector3d p = this.Orbit.getRelativePositionAtUT(ut).xzy;
                offset = Turn.Rotate(new DVec3(p.x, p.y, p.z));
                // Only the X component is tested, and a NaN or infinite X makes this point count
                // as unusable.
                return !double.IsNaN(offset.X) && !double.IsInfinity(offset.X);
            }
        }

        private const string Tag = "[Kerbcast][PICTURE]";
        /// <summary>
        /// Floor, in metres, for the radius that Locate reports. A past sight with a smaller
        /// recorded size is still reported at this radius.
        /// </summary>
        private const double MinRadiusM = 2.0;
        /// <summary>
        /// Added to the spread of a lens only when TryFrameLens builds it from the craft. A lens
        /// given through Place keeps its own spread.
        /// </summary>
        private const double SpreadPadM = 0.5;
        /// <summary>
        /// Least number of real-time seconds between two cost log lines written by Cost.EndFrame.
        /// </summary>
        private const float CostLogSeconds = 10f;
        /// <summary>
        /// Cap on cached body plans in s_bodies. When a new lens key arrives at this count, the
        /// plan least recently used is evicted first.
        /// </summary>
        private const int MaxBodyPlans = 32;

        // Body reads allowed per frame, and per lens within it.
        private const int FrameBudget = 4096;
        /// <summary>
        /// Reads a single lens may take, handed to the shared BodyReadPool together with
        /// FrameBudget.
        /// </summary>
        private const int LensBudget = 2048;
        /// <summary>
        /// Least read limit one body gets in BodiesFor, even after the frame's budget is spent.
        /// Each body is therefore still searched a little when the budget reaches zero or goes
        /// negative.
        /// </summary>
        private const int MinBodyReads = 2;

        /// <summary>
        /// Every delegate is invoked on use, so the craft, eye, camera and distances are always
        /// read fresh at the moment of the call.
        /// </summary>
        private readonly Func<Vessel> _craft;
        private readonly Func<Vector3> _eye;

        private readonly Func<Camera> _view;

        private readonly Func<RenderTexture> _target;

        /// <summary>
        /// Distance stock rendering draws to. TerrainLocal and HideFarTerrain fall back to the
        /// view's far clip plane, or 0 when there is no view.
        /// </summary>
        private readonly Func<double> _nativeFar;

        /// <summary>
        /// Far distance this pass can draw to. HideFarTerrain is the only reader, and it falls back
        /// the same way as _nativeFar.
        /// </summary>
        private readonly Func<double> _reachFar;

        /// <summary>
        /// Camera handed to SystemLights.Begin when extra system lights are set up.
        /// </summary>
        private readonly Func<Camera> _scaled;

        private readonly CraftHider _hider;
        private readonly CraftStandIns _standIns;

        /// <summary>
        /// Lens for the frame given in _lensFrame. TryFrameLens treats it as valid only while that
        /// frame number equals Time.frameCount.
        /// </summary>
        private PictureLens _lens;
        private int _lensFrame = -1;

        /// <summary>
        /// Nesting depth of the scaled-layer calls. Only the outermost BeforeScaledLayer changes
        /// anything, and only the matching outermost AfterScaledLayer restores it.
        /// </summary>
        private int _scaledDepth;

        /// <summary>
        /// One record per body that has a scaled transform, added in body order by
        /// BeforeScaledLayer. RestoreScaled undoes the records in reverse order and then clears the
        /// list.
        /// </summary>
        private readonly List<MovedBody> _moved = new List<MovedBody>();
        /// <summary>
        /// Renderers this pass forced off during the current frame. RestoreFarTerrain switches only
        /// these back on.
        /// </summary>
        private readonly List<Renderer> _terrainOff = new List<Renderer>();
        private readonly LensFog _fog = new LensFog();

        /// <summary>
        /// Body indices whose far terrain was last logged as off. The set exists only so
        /// NoteFarTerrain logs state changes and not every frame.
        /// </summary>
        private readonly HashSet<int> _farTerrainOff = new HashSet<int>();

        // Coronas held in world space while their star spins.
        private readonly List<HeldCorona> _coronas = new List<HeldCorona>();
        /// <summary>
        /// Scratch list for GetComponentsInChildren in HoldCoronas. It is cleared after each use.
        /// </summary>
        private readonly List<SunCoronas> _coronaScratch = new List<SunCoronas>();

        /// <summary>
        /// Pids already in the list Candidates fills. The set is seeded from the caller's list so a
        /// vessel is never added twice.
        /// </summary>
        private readonly HashSet<uint> _walked = new HashSet<uint>();
        /// <summary>
        /// Separate property blocks are kept for the atmosphere renderers and the rim renderers.
        /// Each one is filled by GetPropertyBlock right before it is edited and written back.
        /// </summary>
        private readonly MaterialPropertyBlock _afgBlock = new MaterialPropertyBlock();
        private readonly MaterialPropertyBlock _lightBlock = new MaterialPropertyBlock();
        /// <summary>
        /// Scene the _lightSources cache belongs to. A scene change empties the cache.
        /// </summary>
        private GameScenes _lightSourcesScene;
        private readonly Dictionary<CelestialBody, LightSources> _lightSources = new Dictionary<CelestialBody, LightSources>();

        /// <summary>
        /// Sun transform turned this frame, with its local rotation from before the turn.
        /// RestoreScaled puts that rotation back and then clears the field.
        /// </summary>
        private Transform _sunHeld;
        private Quaternion _sunHeldLocal;

        /// <summary>
        /// Shader property ids are resolved once per process and reused for every property-block
        /// read and write.
        /// </summary>
        private static readonly int AfgOffsetId = Shader.PropertyToID("_OffsetTransform");
        private static readonly int ShellLightDirId = Shader.PropertyToID("_v4LightDir");
        private static readonly int ShellLightDotId = Shader.PropertyToID("_lightDot");

        /// <summary>
        /// Live body centres reused by Candidates. The array is reallocated only when the body
        /// count changes.
        /// </summary>
        private DVec3[] _bodies = new DVec3[0];

        // Per body, its disc in the drawn frame.
        private double[] _discs = new double[0];

        // The body the sun was turned to last frame, favoured by the next pick.
        private int _litSlot = -1;
        /// <summary>
        /// The arrays from here down are indexed by body slot and only ever grow. They feed the
        /// per-system lighting in LightSystems.
        /// </summary>
        private readonly SystemLights _systems = new SystemLights();
        private int[] _parents = new int[0];
        private bool[] _stars = new bool[0];
        private double[] _best = new double[0];
        private int[] _assigned = new int[0];
        /// <summary>
        /// Spare layer given to each system root last frame, or -1 for none. It survives between
        /// frames, so a system that already has a light is favoured when layers are handed out
        /// again.
        /// </summary>
        private int[] _systemLayer = new int[0];
        private DVec3[] _centres = new DVec3[0];
        /// <summary>
        /// Filled by SystemLights.Spares with up to three layers that can carry an extra system
        /// light.
        /// </summary>
        private readonly int[] _spareLayers = new int[3];

        // Reused per frame.
        private readonly List<CelestialBody> _systemBodies = new List<CelestialBody>();
        private readonly List<int> _systemLayers = new List<int>();
        private readonly List<Vector3> _systemDirs = new List<Vector3>();

        // Logged only when the layout changes.
        private int _loggedMainRoot = -2;

        /// <summary>
        /// Maps a part pid to the vessel pid whose past record contains it. It is rebuilt at most
        /// once per frame in TryHiddenPart.
        /// </summary>
        private readonly PartOwners _owners = new PartOwners();
        private int _ownersFrame = -1;

        public PicturePass(
            Func<Vessel> craft,
            Func<Vector3> eye,
            Func<Camera> view,
            Func<RenderTexture> target = null,
            Func<double> nativeFar = null,
            Func<double> reachFar = null,
            Func<Camera> scaled = null)
        {
            _scaled = scaled;
            _craft = craft;
            _eye = eye;
            _view = view;
            _target = target;
            _nativeFar = nativeFar;
            _reachFar = reachFar;
            _hider = new CraftHider(this);
            _standIns = new CraftStandIns(this);
        }

        internal Camera View
        {
            // Null when no view delegate was given or when it returns no camera.
            get { return _view?.Invoke(); }
        }

        internal RenderTexture Target
        {
            get { return _target?.Invoke(); }
        }

        public void Dispose()
        {
            _standIns.Dispose();
        }

        /// <summary>
        /// Sets the lens for the current frame. Because _lensFrame now matches, TryFrameLens
        /// returns this lens unchanged and does not build one from the craft. LastRides is taken
        /// from the placed lens, and the hider is told a lens was placed.
        /// </summary>
        public void Place(PictureLens lens)
        {
            _lens = lens;
            _lensFrame = Time.frameCount;
            LastRides = lens.Rides;
            _hider.LensPlaced();
        }

        public RigFrame Prepare()
        {
            if (!_hider.Prepare())
            {
                return RigFrame.Blank;
            }

            _standIns.Prepare(_hider);
            return RigFrame.Render;
        }

        public bool Hides(Vessel v)
        {
            return _hider.Hides(v);
        }

        public void HideOwn(Vessel v)
        {
            _hider.HideOwn(v);
        }

        public bool HidesOwn(Vessel v)
        {
            return _hider.HidesOwn(v);
        }

        public void RigDraws(RigDrawn drawn)
        {
            _hider.RigDraws(drawn);
        }

        /// <summary>
        /// The depth counter rises even when this returns early, so every call must be paired with
        /// AfterScaledLayer. Only the outermost call records and moves bodies; nested calls leave
        /// the first call's changes in place.
        /// </summary>
        public void BeforeScaledLayer()
        {
            if (_scaledDepth++ > 0)
            {
                return;
            }

            List<CelestialBody> bodies = FlightGlobals.Bodies;
            LogBodyLight(bodies);
            double? speed = LightTime.LightSpeed;
            PictureLens lens;
            // Nothing is recorded when the body list is missing, when BodyLight.Applies rejects
            // the current light speed and phase setting, or when no lens exists for this frame.
            if (bodies == null || !BodyLight.Applies(speed.HasValue, KerbcastSettings.PlanetPhases) || !TryFrameLens(out lens))
            {
                return;
            }

            // Without a light speed there is no plan, so bodies keep their live places, yet they
            // are still recorded and relit below.
            BodyPlan plan = speed.HasValue ? BodiesFor(lens, speed.Value) : null;
            for (int slot = 0; slot < bodies.Count; slot++)
            {
                CelestialBody body = bodies[slot];
                Transform sb = body != null && body.scaledBody != null ? body.scaledBody.transform : null;
                if (sb == null)
                {
                    continue;
                }

                // Every body with a scaled transform gets a record holding its live centre, which
                // the lighting uses. Transform stays null until its pose is saved, so
                // RestoreScaled leaves unmoved bodies alone.
                _moved.Add(new MovedBody { Body = body, Slot = slot, Centre = ToD(body.position) });
                // Bodies whose terrain stock draws as seen from the lens stay at their live place,
                // so they are never moved, hidden or spun.
                if (plan == null || KeepsPresent(body, lens))
                {
                    continue;
                }

                // MovedBody is a struct, so each edit is made on a copy and written back into the
                // list at every exit below.
                MovedBody rec = _moved[_moved.Count - 1];
                rec.Transform = sb;
                rec.Position = sb.localPosition;
                rec.Rotation = sb.localRotation;
                rec.Scale = sb.localScale;
                // A hidden body is shrunk to zero scale and not deactivated. RestoreScaled brings
                // back the saved scale.
                if (plan.Hides(body.flightGlobalsIndex))
                {
                    rec.Hidden = true;
                    _moved[_moved.Count - 1] = rec;
                    sb.localScale = Vector3.zero;
                    continue;
                }

                // Neither placed nor spun: nothing to undo for this body.
                DVec3 centre;
                double dt;
                // The plan either places the body at a past centre with its time offset, or only
                // spins it in place; TrySpin supplies dt when the body is not placed.
                bool placed = plan.TryDrawn(body.flightGlobalsIndex, out centre, out dt);
                if (!placed && !plan.TrySpin(body.flightGlobalsIndex, out dt))
                {
                    // Clearing Transform tells RestoreScaled that this body's pose was never
                    // changed.
                    rec.Transform = null;
                    _moved[_moved.Count - 1] = rec;
                    continue;
                }
                if (placed)
                {
                    rec.Centre = centre;
                }
                _moved[_moved.Count - 1] = rec;
                if (placed)
                {
                    // The drawn centre is in world units and is converted to scaled-space
                    // coordinates before the transform is moved.
                    sb.position = (Vector3)ScaledSpace.LocalToScaledSpace(new Vector3d(centre.X, centre.Y, centre.Z));
                }
                // Turn the body back by its spin over the light time.
                if (body.rotates && body.bodyTransform != null)
                {
                    Transform parent = sb.parent;
                    // The spin is the body's angular velocity times the plan's time offset, turned
                    // into a rotation vector. For example, 0.001 rad/s times an offset of 30 s
                    // gives a 0.03 rad turn about the spin axis.
                    DQuat spin = DQuat.FromRotationVector(ToD(body.angularVelocity) * dt);
                    Quaternion rot = new Quaternion((float)spin.X, (float)spin.Y, (float)spin.Z, (float)spin.W);
                    // Index where this star's coronas begin in _coronas, so only the coronas saved
                    // by this call are re-posed after the turn.
                    int firstCorona = _coronas.Count;
                    if (body.isStar)
                    {
                        // The corona poses are saved before the star's rotation is set, because
                        // that rotation carries its child coronas with it.
                        HoldCoronas(body);
                    }
                    // The new world rotation is the spin times the parent's rotation times the
                    // body transform's live rotation. The result is applied as a world rotation on
                    // the scaled body.
                    sb.rotation = rot * (parent != null ? parent.rotation : Quaternion.identity) * body.bodyTransform.rotation;
                    // Each corona turned with the star is put back at its saved world pose, so it
                    // stays fixed in world space while the star spins.
                    for (int c = firstCorona; c < _coronas.Count; c++)
                    {
                        _coronas[c].Transform.SetPositionAndRotation(_coronas[c].WorldPosition, _coronas[c].World);
                    }
                }

                // The atmosphere's offset follows the moved body.
                if (placed)
                {
                    // The atmosphere's offset property is saved in the record before being
                    // overwritten. RestoreScaled writes that saved value back into the renderer's
                    // block.
                    Renderer afg = body.afg != null ? body.afg.GetComponent<Renderer>() : null;
                    if (afg != null)
                    {
                        afg.GetPropertyBlock(_afgBlock);
                        rec.Afg = afg;
                        rec.AfgOffset = _afgBlock.GetVector(AfgOffsetId);
                        _moved[_moved.Count - 1] = rec;
                        _afgBlock.SetVector(AfgOffsetId, (Vector4)body.afg.transform.position);
                        afg.SetPropertyBlock(_afgBlock);
                    }
                }
            }

            // Lighting runs after every body has been placed, so it reads the drawn centres and
            // the already-turned rotations.
            LightBodies(bodies, plan, lens);
        }

        // True while the scaled layer's bodies are lit by this pass.
        public bool BodiesLit { get; private set; }

        // Lights each body from the sun's drawn position and turns the scene sun toward the body
        // that fills the most of the frame.
        private void LightBodies(List<CelestialBody> bodies, BodyPlan plan, PictureLens lens)
        {
            // Without a sun or its scaled body nothing is lit, and BodiesLit stays false for this
            // frame.
            CelestialBody sun = Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
            if (sun == null || sun.scaledBody == null)
            {
                return;
            }

            BodiesLit = true;
            // The light comes from the sun's drawn centre when the plan moves the sun, and from
            // its live centre otherwise.
            DVec3 lightCentre = ToD(sun.position);
            DVec3 drawn;
            double unused;
            if (plan != null && plan.TryDrawn(sun.flightGlobalsIndex, out drawn, out unused))
            {
                lightCentre = drawn;
            }

            Camera view = View;
            DVec3 ahead = default(DVec3);
            double halfDiagonal = 0;
            if (view != null)
            {
                Vector3 look = view.transform.forward;
                ahead = new DVec3(look.x, look.y, look.z);
                // The half diagonal of the view in radians. It stays 0, and the view direction
                // stays zero, when there is no camera.
                halfDiagonal = BodyLight.HalfDiagonalRadians(view.fieldOfView, view.aspect);
            }
            // The disc array only grows. Clearing it every frame leaves 0 for every slot this
            // frame does not score.
            if (_discs.Length < bodies.Count)
            {
                _discs = new double[bodies.Count];
            }
            Array.Clear(_discs, 0, _discs.Length);

            // The lens's own body, when it fills the frame, is noted so it can outrank the bodies it hides.
            Vector3 lensScaled = (Vector3)ScaledSpace.LocalToScaledSpace(new Vector3d(lens.Point.X, lens.Point.Y, lens.Point.Z));
            Vector3 sunScaled = sun.scaledBody.transform.position;
            int litByLens = -1;
            DVec3 litCentre = default(DVec3);
            for (int m = 0; m < _moved.Count; m++)
            {
                MovedBody rec = _moved[m];
                if (rec.Hidden)
                {
                    continue;
                }
                // LightRim and LightShell take the record by ref and store what they changed, so
                // the record is written back after each call for RestoreScaled.
                LightSources sources = SourcesFor(rec.Body);
                LightRim(ref rec, lightCentre, sources);
                _moved[m] = rec;
                LightShell(ref rec, lightCentre, lensScaled, sunScaled, sources);
                _moved[m] = rec;
                // Stars get no disc and keep 0, so a star is never the body the sun is turned
                // toward.
                if (view != null && !rec.Body.isStar)
                {
                    // ConeFor receives whether this slot was lit last frame. That lets the
                    // previously picked body keep the light under a different cone than its
                    // rivals.
                    _discs[rec.Slot] = BodyLight.DiscInFrame(lens.Point, rec.Centre, rec.Body.Radius, ReachOf(rec.Body), ahead,
                        BodyLight.ConeFor(halfDiagonal, rec.Slot == _litSlot));
                    // The lens's own body is noted only when its disc fills the frame as seen
                    // along the view direction.
                    if (rec.Body == lens.Body && BodyLight.FillsFrame(
                        BodyLight.AngleFrom(lens.Point, rec.Centre, ahead), _discs[rec.Slot], halfDiagonal))
                    {
                        litByLens = rec.Slot;
                        litCentre = rec.Centre;
                    }
                }
            }

            // When the lens body fills the frame, every other scored body is zeroed unless
            // OutranksOwn lets it win over the body underfoot. That test uses the view's field of
            // view and the pixel height of the target texture, or of the camera when there is no
            // target.
            if (litByLens >= 0)
            {
                RenderTexture target = Target ?? view.targetTexture;
                int height = target != null ? target.height : view.pixelHeight;
                for (int m = 0; m < _moved.Count; m++)
                {
                    MovedBody rec = _moved[m];
                    if (rec.Slot != litByLens && _discs[rec.Slot] > 0)
                    {
                        if (!BodyLight.OutranksOwn(lens.Point, litCentre, lens.Body.Radius,
                            rec.Centre, _discs[rec.Slot], view.fieldOfView, height, rec.Slot == _litSlot))
                        {
                            _discs[rec.Slot] = 0;
                        }
                    }
                }
            }

            // Pick chooses the slot from the discs, last frame's choice and the body underfoot.
            // The result is kept for the next frame's cones.
            _litSlot = BodyLight.Pick(_discs, bodies.Count, _litSlot, litByLens);

            // Turn the scene sun to light the picked body.
            for (int i = 0; i < _moved.Count; i++)
            {
                // The sun is turned only toward a picked body that is present and not hidden.
                // Otherwise it keeps its direction.
                if (_moved[i].Slot == _litSlot && !_moved[i].Hidden)
                {
                    TurnSunTo(BodyLight.Direction(lightCentre, _moved[i].Centre, default(DVec3)));
                    break;
                }
            }

            // Other systems in view get lights of their own on spare layers.
            if (view != null)
            {
                LightSystems(bodies, lens, lightCentre, ahead, halfDiagonal, litByLens, litCentre);
            }
        }

        /// <summary>
        /// Groups the bodies by system root and keeps, per root, the largest disc any of its bodies
        /// shows. AssignLayers then hands spare layers to roots other than the main one. Every body
        /// of a lit system is passed to SystemLights with its layer and one shared light direction.
        /// The result is stored in _systemLayer and biases the next frame.
        /// </summary>
        private void LightSystems(List<CelestialBody> bodies, PictureLens lens, DVec3 sun, DVec3 ahead, double halfDiagonal,
            int underfoot, DVec3 ownCentre)
        {
            int count = bodies.Count;
            // All the per-body arrays grow together. The old layer assignments are copied into the
            // larger array and new slots start at -1, so growth never hands a system a light it
            // did not have.
            if (_parents.Length < count)
            {
                _parents = new int[count];
                _stars = new bool[count];
                _best = new double[count];
                _assigned = new int[count];
                _centres = new DVec3[count];
                int[] grown = new int[count];
                for (int g = 0; g < count; g++)
                {
                    grown[g] = g < _systemLayer.Length ? _systemLayer[g] : -1;
                }
                _systemLayer = grown;
            }

            for (int i = 0; i < count; i++)
            {
                CelestialBody b = bodies[i];
                CelestialBody p = b != null ? b.referenceBody : null;
                // A body with no reference body, or one that references itself, gets -1 as its
                // parent and marks the top of a chain.
                _parents[i] = p != null && p != b ? p.flightGlobalsIndex : -1;
                // Null bodies are flagged as stars.
                _stars[i] = b == null || b.isStar;
                _best[i] = 0;
                // Live centres are filled first. The loop below overwrites them with the drawn
                // centres of recorded bodies.
                _centres[i] = b != null ? ToD(b.position) : new DVec3();
            }

            // The main root is the system that holds the body the sun was just turned toward, or
            // -1 when nothing was picked.
            int mainRoot = _litSlot >= 0 ? BodyLight.SystemRoot(_parents, _stars, _litSlot) : -1;
            for (int m = 0; m < _moved.Count; m++)
            {
                MovedBody rec = _moved[m];
                // The drawn centre is stored even for hidden bodies and stars, because a system's
                // light is aimed at its root's centre.
                _centres[rec.Slot] = rec.Centre;
                if (rec.Hidden || rec.Body.isStar)
                {
                    continue;
                }

                int root = BodyLight.SystemRoot(_parents, _stars, rec.Slot);
                if (root < 0)
                {
                    continue;
                }
                // A root already holding a light, the main one or one given a layer last frame,
                // gets the favoured cone.
                bool owner = root == mainRoot || _systemLayer[root] >= 0;
                double solidAngle = BodyLight.DiscInFrame(lens.Point, rec.Centre, rec.Body.Radius, ReachOf(rec.Body), ahead,
                    BodyLight.ConeFor(halfDiagonal, owner));

                // A body behind the limb of the one underfoot is not seen.
                if (solidAngle > 0 && underfoot >= 0 && rec.Slot != underfoot
                    && BodyLight.BehindLimb(lens.Point, ownCentre, lens.Body.Radius, rec.Centre))
                {
                    solidAngle = 0;
                }

                // Each root keeps the largest solid angle among its bodies, not their sum.
                if (solidAngle > _best[root])
                {
                    _best[root] = solidAngle;
                }
            }

            // Spares reports how many of the three slots it filled. AssignLayers writes the chosen
            // layer per root into _assigned, or -1.
            int spares = SystemLights.Spares(_spareLayers);
            BodyLight.AssignLayers(_best, count, mainRoot, _systemLayer, _spareLayers, spares, _assigned);

            _systemBodies.Clear();
            _systemLayers.Clear();
            _systemDirs.Clear();
            for (int m = 0; m < _moved.Count; m++)
            {
                MovedBody rec = _moved[m];
                // Stars never carry a system light, and bodies in unassigned or hidden systems are
                // skipped.
                int root = rec.Body.isStar ? -1 : BodyLight.SystemRoot(_parents, _stars, rec.Slot);
                if (root < 0 || _assigned[root] < 0 || rec.Hidden)
                {
                    continue;
                }

                // The direction is taken from the sun to the root's centre, so every body in one
                // system shares a single light direction.
                DVec3 dir = BodyLight.Direction(sun, _centres[root], default(DVec3));
                // A zero-length direction gives no usable light, so that body is left out.
                if (!(dir.Magnitude <= 0))
                {
                    _systemBodies.Add(rec.Body);
                    _systemLayers.Add(_assigned[root]);
                    _systemDirs.Add(new Vector3((float)dir.X, (float)dir.Y, (float)dir.Z));
                }
            }

            // No system lights: every body keeps the main light.
            if (_systemBodies.Count == 0 || !_systems.Begin(_scaled?.Invoke(), ScaledSunLightHelper.GetScaledSunLight(),
                _systemBodies, _systemLayers, _systemDirs))
            {
                // If there is nothing to light or Begin fails, every assignment is dropped and all
                // bodies keep the main scaled sun light.
                for (int i = 0; i < count; i++)
                {
                    _assigned[i] = -1;
                }
            }

            // Logging runs before the copy, so LogSystems compares this frame's assignments with
            // last frame's.
            LogSystems(bodies, mainRoot);
            Array.Copy(_assigned, _systemLayer, count);
        }

        /// <summary>
        /// Bounds a body's visible extent from its radius, its terrain's maximum radius (0 without
        /// terrain) and its atmosphere depth.
        /// </summary>
        private static double ReachOf(CelestialBody b)
        {
            PQS p = b.pqsController;
            return BodyLight.ReachRadius(b.Radius, p != null ? p.radiusMax : 0, b.atmosphere, b.atmosphereDepth);
        }

        /// <summary>
        /// Writes a line only when the main root or any body's layer differs from what was logged
        /// before. Systems with a light are listed as groups; those scored but sharing the main
        /// light are listed as shared.
        /// </summary>
        private void LogSystems(List<CelestialBody> bodies, int mainRoot)
        {
            bool changed = mainRoot != _loggedMainRoot;
            for (int i = 0; i < bodies.Count && !changed; i++)
            {
                changed = _assigned[i] != _systemLayer[i];
            }
            if (!changed)
            {
                return;
            }
            _loggedMainRoot = mainRoot;

            StringBuilder sb = new StringBuilder();
            sb.Append(string.Format("{0} view={1} event=body-light main={2}@{3}(Scaledspace SunLight)",
                Tag, View != null ? View.name : "none",
                mainRoot >= 0 ? bodies[mainRoot].bodyName : "none", 10));
            for (int i = 0; i < bodies.Count; i++)
            {
                if (_assigned[i] >= 0)
                {
                    sb.Append(string.Format(" group={0}@{1}(Kerbcast system light {2})",
                        bodies[i].bodyName, _assigned[i], _assigned[i]));
                }
                else if (_best[i] > 0 && i != mainRoot)
                {
                    sb.Append(" shared=" + bodies[i].bodyName);
                }
            }
            UnityEngine.Debug.Log(sb.ToString());
        }

        /// <summary>
        /// Saves the sun transform and its local rotation, then applies the smallest rotation that
        /// carries the current forward onto the requested direction. RestoreScaled undoes it
        /// through the saved local rotation. A zero direction or a turn of 0.01 or less, as
        /// SunTurnDeg measures it, leaves the sun untouched.
        /// </summary>
        private void TurnSunTo(DVec3 direction)
        {
            Transform sun = Sun.Instance != null ? Sun.Instance.transform : null;
            if (sun == null || direction.Magnitude <= 0)
            {
                return;
            }

            // Barely off isn't worth the set-and-undo.
            Vector3 f = sun.forward;
            if (CommandCameraMath.SunTurnDeg(new DVec3(f.x, f.y, f.z), direction) <= 0.01)
            {
                return;
            }

            _sunHeld = sun;
            _sunHeldLocal = sun.localRotation;
            Vector3 d = new Vector3((float)direction.X, (float)direction.Y, (float)direction.Z).normalized;
            sun.rotation = Quaternion.FromToRotation(f, d) * sun.rotation;
        }

        // The atmosphere shell, lit from the drawn sun.
        private void LightShell(ref MovedBody m, DVec3 sun, Vector3 lensScaled, Vector3 sunScaled, LightSources sources)
        {
            AtmosphereFromGround afg = m.Body.afg;
            Renderer shell = sources.Shell;
            if (shell == null)
            {
                return;
            }
            shell.GetPropertyBlock(_afgBlock);
            m.ShellLit = shell;
            m.ShellDir = _afgBlock.GetVector(ShellLightDirId);
            m.ShellDot = _afgBlock.GetFloat(ShellLightDotId);

            Vector3 own = afg.sunLightDirection;
            DVec3 lit = BodyLight.Direction(m.Centre, sun, new DVec3(own.x, own.y, own.z));
            _afgBlock.SetVector(ShellLightDirId, new Vector4((float)lit.X, (float)lit.Y, (float)lit.Z, 0));
            Vector3 body = m.Body.scaledBody.transform.position;
            _afgBlock.SetFloat(ShellLightDotId,
                Mathf.Clamp01(Vector3.Dot(body - lensScaled, lensScaled - sunScaled) * afg.dawnFactor));
            shell.SetPropertyBlock(_afgBlock);
        }

        // Records each corona's local and world pose, so it can be held while the star turns and restored after.
        private void HoldCoronas(CelestialBody b)
        {
            // Only active corona children are gathered here (includeInactive is false). Each one
            // is appended to _coronas, which RestoreScaled empties.
            b.scaledBody.GetComponentsInChildren<SunCoronas>(false, _coronaScratch);
            for (int i = 0; i < _coronaScratch.Count; i++)
            {
                Transform t = _coronaScratch[i].transform;
                _coronas.Add(new HeldCorona
                {
                    Transform = t,
                    LocalPosition = t.localPosition,
                    Local = t.localRotation,
                    WorldPosition = t.position,
                    World = t.rotation
                });
            }
            _coronaScratch.Clear();
        }

        // The rim light's direction in the body's axes, toward the drawn sun.
        private void LightRim(ref MovedBody m, DVec3 sun, LightSources sources)
        {
            // Nothing is done without a setter whose target exists, a rim renderer, or a property
            // name.
            MaterialSetDirection setter = sources.Setter;
            Renderer rim = setter != null && setter.target != null ? sources.Rim : null;
            if (rim == null || string.IsNullOrEmpty(setter.valueName))
            {
                return;
            }

            // The property id is looked up again only when the setter's property name changes.
            if (sources.ValueName != setter.valueName)
            {
                sources.ValueName = setter.valueName;
                sources.RimProperty = Shader.PropertyToID(setter.valueName);
            }
            int prop = sources.RimProperty;

            // GetPropertyBlock returns the value already there and SetPropertyBlock
            // replaces it wholesale, so restoring the vector restores the block exactly.
            rim.GetPropertyBlock(_lightBlock);
            m.Lit = rim;
            m.LitProperty = prop;
            m.LitValue = _lightBlock.GetVector(prop);

            // The scaled body's rotation has already been turned by BeforeScaledLayer. The light
            // therefore lands in the axes the body is actually drawn with.
            Quaternion rot = m.Body.scaledBody.transform.rotation;
            Vector3 toward = setter.target.forward;
            // The setter target's forward direction is the fallback when the sun and the body's
            // centre give no direction.
            DVec3 world = BodyLight.Direction(sun, m.Centre, new DVec3(toward.x, toward.y, toward.z));
            DVec3 local = PictureBoundary.LightInBodyAxes(new DQuat(rot.x, rot.y, rot.z, rot.w), world);
            _lightBlock.SetVector(prop, new Vector4((float)local.X, (float)local.Y, (float)local.Z, 0));
            rim.SetPropertyBlock(_lightBlock);
        }

        /// <summary>
        /// Returns the cached components for a body, refreshing only what is stale. The whole cache
        /// is dropped when the loaded scene changes. An entry is refreshed when the scaled body or
        /// atmosphere object differs from the cached one, or when a cached component compares as
        /// null under Unity's equality, as destroyed objects do.
        /// </summary>
        private LightSources SourcesFor(CelestialBody b)
        {
            if (_lightSourcesScene != HighLogic.LoadedScene)
            {
                _lightSourcesScene = HighLogic.LoadedScene;
                _lightSources.Clear();
            }

            LightSources cached;
            if (!_lightSources.TryGetValue(b, out cached))
            {
                cached = new LightSources();
                _lightSources[b] = cached;
            }
            if (cached.Scaled != b.scaledBody || cached.Setter == null || cached.Rim == null)
            {
                cached.Scaled = b.scaledBody;
                cached.Setter = b.scaledBody.GetComponent<MaterialSetDirection>();
                cached.Rim = cached.Setter != null ? cached.Setter.GetComponent<Renderer>() : null;
            }
            if (cached.Afg != b.afg || cached.Shell == null)
            {
                cached.Afg = b.afg;
                cached.Shell = b.afg != null ? b.afg.GetComponent<Renderer>() : null;
            }
            return cached;
        }

        /// <summary>
        /// Body names already logged. The set is static, so each name is logged once per process
        /// across every pass.
        /// </summary>
        private static readonly HashSet<string> s_lightLogged = new HashSet<string>();

        private static void LogBodyLight(List<CelestialBody> bodies)
        {
            // The scan stops once as many names have been logged as there are bodies.
            if (bodies == null || s_lightLogged.Count >= bodies.Count)
            {
                return;
            }

            for (int i = 0; i < bodies.Count; i++)
            {
                CelestialBody b = bodies[i];
                if (b == null || b.scaledBody == null || !s_lightLogged.Add(b.bodyName))
                {
                    continue;
                }

                MaterialSetDirection setter = b.scaledBody.GetComponent<MaterialSetDirection>();
                // This log reads the renderer on the scaled body itself, while SourcesFor takes
                // the rim renderer from the setter's object.
                Renderer rim = b.scaledBody.GetComponent<Renderer>();
                Shader rimShader = rim != null && rim.sharedMaterial != null ? rim.sharedMaterial.shader : null;
                Debug.Log("[Kerbcast] event=body-light"
                    + " body=" + b.bodyName
                    + " valueName=" + (setter != null ? setter.valueName : "none")
                    + " target=" + (setter != null && setter.target != null ? setter.target.name : "none")
                    + " shader=" + (rimShader != null ? rimShader.name : "none"));
                if (b.isStar)
                {
                    LogStarDraw(b, rim);
                }
            }
        }

        // Logs a star's material properties and its coronas, once per star.
        private static void LogStarDraw(CelestialBody b, Renderer mesh)
        {
            Material m = mesh != null ? mesh.sharedMaterial : null;
            StringBuilder sb = new StringBuilder();
            if (m != null)
            {
                sb.Append(string.Format("queue={0}", m.renderQueue));
                Shader sh = m.shader;
                for (int p = 0; p < sh.GetPropertyCount(); p++)
                {
                    string name = sh.GetPropertyName(p);
                    switch (sh.GetPropertyType(p))
                    {
                        case UnityEngine.Rendering.ShaderPropertyType.Color:
                            sb.Append(" " + name + "=" + m.GetColor(name)); break;
                        case UnityEngine.Rendering.ShaderPropertyType.Float:
                        case UnityEngine.Rendering.ShaderPropertyType.Range:
                            sb.Append(" " + name + "=" + m.GetFloat(name).ToString("G4")); break;
                        case UnityEngine.Rendering.ShaderPropertyType.Texture:
                            sb.Append(" " + name + "=" + (m.GetTexture(name) != null ? m.GetTexture(name).name : "none"));
                            break;
                    }
                }
            }
            Debug.Log(string.Format("[Kerbcast] event=star-draw body={0} meshScale={1:G4} {2}",
                b.bodyName, b.scaledBody.transform.localScale.x, sb));
            // Inactive coronas are included here (includeInactive is true), unlike HoldCoronas.
            SunCoronas[] corona = b.scaledBody.GetComponentsInChildren<SunCoronas>(true);
            for (int i = 0; i < corona.Length; i++)
            {
                Renderer r = corona[i].GetComponent<Renderer>();
                Material cm = r != null ? r.sharedMaterial : null;
                Debug.Log(string.Format("[Kerbcast] event=star-draw body={0} corona={1} local={2} scale={3} ",
                    b.bodyName, corona[i].name, corona[i].transform.localPosition, corona[i].transform.localScale)
                    + string.Format("shader={0} queue={1} layer={2} camera={3}",
                    cm != null ? cm.shader.name : "none", cm != null ? cm.renderQueue : -1,
                    corona[i].gameObject.layer, corona[i].m_Camera != null ? corona[i].m_Camera.name : "none"));
            }
        }

        /// <summary>
        /// Only the call that brings the depth back to zero restores anything. Resetting to zero
        /// keeps an extra unpaired call from leaving the counter negative. The system lights end
        /// inside the try so RestoreScaled runs even if End throws.
        /// </summary>
        public void AfterScaledLayer()
        {
            if (--_scaledDepth > 0)
            {
                return;
            }
            _scaledDepth = 0;
            try
            {
                _systems.End();
            }
            finally
            {
                RestoreScaled();
            }
        }

        // Undo everything BeforeScaledLayer did, through a finally: an exception left
        // here would leave the sun pointed at a real body for the rest of the frame.
        private void RestoreScaled()
        {
            // The sun's rotation goes back first, then the corona local poses, then the body
            // records.
            BodiesLit = false;
            if (_sunHeld != null)
            {
                _sunHeld.localRotation = _sunHeldLocal;
                _sunHeld = null;
            }
            for (int i = 0; i < _coronas.Count; i++)
            {
                HeldCorona c = _coronas[i];
                if (c.Transform != null)
                {
                    c.Transform.localPosition = c.LocalPosition;
                    c.Transform.localRotation = c.Local;
                }
            }
            _coronas.Clear();
            // Records are undone newest first. Every changed renderer block gets its saved value
            // back, and each saved transform gets its position, rotation and scale.
            for (int i = _moved.Count - 1; i >= 0; i--)
            {
                MovedBody rec = _moved[i];
                if (rec.Afg != null)
                {
                    rec.Afg.GetPropertyBlock(_afgBlock);
                    _afgBlock.SetVector(AfgOffsetId, rec.AfgOffset);
                    rec.Afg.SetPropertyBlock(_afgBlock);
                }
                if (rec.ShellLit != null)
                {
                    rec.ShellLit.GetPropertyBlock(_afgBlock);
                    _afgBlock.SetVector(ShellLightDirId, rec.ShellDir);
                    _afgBlock.SetFloat(ShellLightDotId, rec.ShellDot);
                    rec.ShellLit.SetPropertyBlock(_afgBlock);
                }
                if (rec.Lit != null)
                {
                    rec.Lit.GetPropertyBlock(_lightBlock);
                    _lightBlock.SetVector(rec.LitProperty, rec.LitValue);
                    rec.Lit.SetPropertyBlock(_lightBlock);
                }
                if (rec.Transform != null)
                {
                    rec.Transform.localPosition = rec.Position;
                    rec.Transform.localRotation = rec.Rotation;
                    rec.Transform.localScale = rec.Scale;
                }
            }
            _moved.Clear();
        }

        // Whether this frame's plan moves, hides or spins any body.
        public bool MovesBodies()
        {
            double? speed = LightTime.LightSpeed;
            PictureLens lens;
            if (!speed.HasValue || !TryFrameLens(out lens))
            {
                return false;
            }

            BodyPlan plan = BodiesFor(lens, speed.Value);
            List<CelestialBody> bodies = FlightGlobals.Bodies;
            if (plan == null || bodies == null)
            {
                return false;
            }

            for (int i = 0; i < bodies.Count; i++)
            {
                CelestialBody b = bodies[i];
                double spin;
                if (b != null && !KeepsPresent(b, lens)
                    && (plan.Moves(b.flightGlobalsIndex) || plan.Hides(b.flightGlobalsIndex)
                        || plan.TrySpin(b.flightGlobalsIndex, out spin)))
                {
                    return true;
                }
            }
            return false;
        }

        // Bodies whose terrain is drawn as stock stay where they are.
        private bool KeepsPresent(CelestialBody b, PictureLens lens)
        {
            return TerrainLocal(b, lens.Point);
        }

        // Whether stock would draw this body's terrain as seen from the eye.
        public bool TerrainLocal(CelestialBody b, DVec3 eye)
        {
            PQS pqs = b != null ? b.pqsController : null;
            if (pqs == null || !pqs.isActive)
            {
                return false;
            }

            double far = _nativeFar != null ? _nativeFar.Invoke() : View != null ? View.farClipPlane : 0f;
            double distance = (eye - ToD(b.position)).Magnitude;
            return FarTerrain.SeenAsStock(distance, Math.Max(b.Radius, pqs.radiusMax), far,
                distance - b.Radius, StockTerrainTo(pqs));
        }

        // The altitude up to which stock keeps a body's terrain; unbounded when forced or unknown.
        private static double StockTerrainTo(PQS pqs)
        {
            PQSMod_CelestialBodyTransform mod;
            if (!s_bodyTransforms.TryGetValue(pqs, out mod) || ((object)mod != null && mod == null))
            {
                s_bodyTransforms[pqs] = mod = pqs.GetComponentInChildren<PQSMod_CelestialBodyTransform>(true);
            }
            if (mod == null || mod.forceActivate)
            {
                return double.PositiveInfinity;
            }
            return FarTerrain.StockTerrainTo(mod.deactivateAltitude, mod.highQualityShaderDeactivateAltitude,
                GameSettings.TERRAIN_SHADER_QUALITY);
        }

        /// <summary>
        /// Keyed by terrain sphere. Entries are added but never removed.
        /// </summary>
        private static readonly Dictionary<PQS, PQSMod_CelestialBodyTransform> s_bodyTransforms
            = new Dictionary<PQS, PQSMod_CelestialBodyTransform>();

        /// <summary>
        /// True only when a light speed and a lens exist, the body is not kept present, and the
        /// plan hides it.
        /// </summary>
        public bool HidesBody(CelestialBody b)
        {
            double? speed = LightTime.LightSpeed;
            PictureLens lens;
            if (b == null || !speed.HasValue || !TryFrameLens(out lens))
            {
                return false;
            }

            BodyPlan plan = BodiesFor(lens, speed.Value);
            return plan != null && !KeepsPresent(b, lens) && plan.Hides(b.flightGlobalsIndex);
        }

        /// <summary>
        /// Returns true only when the plan places the body, with its drawn centre and time offset.
        /// For a body that is only spun it returns false, but dt still carries the spin offset. In
        /// every other case dt is 0.
        /// </summary>
        public bool TryDrawnBody(CelestialBody b, out DVec3 centre, out double dt)
        {
            centre = default(DVec3);
            dt = 0;
            double? speed = LightTime.LightSpeed;
            PictureLens lens;
            if (b == null || !speed.HasValue || !TryFrameLens(out lens))
            {
                return false;
            }

            BodyPlan plan = BodiesFor(lens, speed.Value);
            if (plan == null || KeepsPresent(b, lens))
            {
                return false;
            }
            if (plan.TryDrawn(b.flightGlobalsIndex, out centre, out dt))
            {
                return true;
            }
            plan.TrySpin(b.flightGlobalsIndex, out dt);
            return false;
        }

        /// <summary>
        /// Fills caller arrays indexed like the body list and grows them when they are short. Radii
        /// are shrunk slightly; for example, 600000 × 0.9999999 = 599999.94. Null and hidden bodies
        /// get NaN centres. Placed bodies get their drawn centres, and all others get their live
        /// positions. The return value is the body count.
        /// </summary>
        internal int DrawnBodies(ref DVec3[] centres, ref double[] radii)
        {
            List<CelestialBody> bodies = FlightGlobals.Bodies;
            if (bodies == null)
            {
                return 0;
            }
            if (centres == null || centres.Length < bodies.Count)
            {
                centres = new DVec3[bodies.Count];
            }
            if (radii == null || radii.Length < bodies.Count)
            {
                radii = new double[bodies.Count];
            }

            double? speed = LightTime.LightSpeed;
            PictureLens lens = default(PictureLens);
            // The lens stays default when no plan exists. KeepsPresent is called only when a plan
            // exists, so it never sees that default lens.
            BodyPlan plan = speed.HasValue && TryFrameLens(out lens) ? BodiesFor(lens, speed.Value) : null;
            for (int i = 0; i < bodies.Count; i++)
            {
                CelestialBody b = bodies[i];
                radii[i] = b != null ? b.Radius * 0.9999999 : 0;
                bool kept = b != null && plan != null && KeepsPresent(b, lens);
                if (b == null || (plan != null && !kept && plan.Hides(b.flightGlobalsIndex)))
                {
                    centres[i] = new DVec3(double.NaN, double.NaN, double.NaN);
                }
                else if (plan == null || kept
                    || !plan.TryDrawn(b.flightGlobalsIndex, out centres[i], out double dt))
                {
                    centres[i] = ToD(b.position);
                }
            }
            return bodies.Count;
        }

        public void BeforeLocalLayers()
        {
            _hider.Hide();
            _standIns.Show();
            HideFarTerrain();
            _fog.Apply(_eye.Invoke(), View != null ? View.name : "none");
        }

        /// <summary>
        /// Each restore sits inside the finally of the one before, so an exception in one still
        /// lets the later restores run.
        /// </summary>
        public void AfterLayers()
        {
            try
            {
                _hider.Restore();
            }
            finally
            {
                try
                {
                    _standIns.Restore();
                }
                finally
                {
                    try
                    {
                        RestoreFarTerrain();
                    }
                    finally
                    {
                        _fog.Restore();
                    }
                }
            }
        }

        /// <summary>
        /// With no body list, the far-terrain log state is forgotten. With no lens this frame, no
        /// terrain is touched. For each body with active terrain, FarTerrain.LeftOut decides from
        /// the distance, the stock far and reach distances, the altitude and the stock terrain
        /// limit. A left-out body's sphere and child spheres are switched off.
        /// </summary>
        private void HideFarTerrain()
        {
            List<CelestialBody> bodies = FlightGlobals.Bodies;
            if (bodies == null)
            {
                _farTerrainOff.Clear();
                return;
            }
            PictureLens lens;
            if (!TryFrameLens(out lens))
            {
                return;
            }

            double far = _nativeFar != null ? _nativeFar.Invoke() : View != null ? View.farClipPlane : 0f;
            double reach = _reachFar != null ? _reachFar.Invoke() : View != null ? View.farClipPlane : 0f;
            for (int i = 0; i < bodies.Count; i++)
            {
                CelestialBody b = bodies[i];
                if (b == null)
                {
                    continue;
                }
                PQS pqs = b.pqsController;
                double dist = (lens.Point - ToD(b.position)).Magnitude;
                // The stock limit is computed only for bodies with active terrain. Others log as
                // unbounded and are never switched off.
                double stockTo = pqs != null && pqs.isActive ? StockTerrainTo(pqs) : double.PositiveInfinity;
                bool leftOut = pqs != null && pqs.isActive
                    && FarTerrain.LeftOut(dist, Math.Max(b.Radius, pqs.radiusMax), far, reach, dist - b.Radius, stockTo);
                NoteFarTerrain(b, leftOut, dist, far, reach, stockTo);
                if (!leftOut)
                {
                    continue;
                }
                SwitchOff(pqs);
                PQS[] children = pqs.ChildSpheres;
                if (children != null)
                {
                    for (int c = 0; c < children.Length; c++)
                    {
                        if (children[c] != null)
                        {
                            SwitchOff(children[c]);
                        }
                    }
                }
            }
        }

        // Logs a body's far terrain only when it switches.
        private void NoteFarTerrain(CelestialBody b, bool off, double distance, double native, double reach,
            double stockTo)
        {
            int i = b.flightGlobalsIndex;
            if (off ? !_farTerrainOff.Add(i) : !_farTerrainOff.Remove(i))
            {
                return;
            }
            UnityEngine.Debug.Log(Tag + " view=" + (View != null ? View.name : "none")
                + " event=far-terrain body=" + b.bodyName + " state=" + (off ? "off" : "on")
                + " "
                + string.Format(
                    "distance={0:F0} nativeFar={1:F0} reach={2:F0} altitude={3:F0} stockTerrainTo={4:F0}",
                    distance, native, reach, distance - b.Radius, stockTo));
        }

        /// <summary>
        /// The renderer list comes from the shared walk, given the frame number and the count of
        /// assigned terrain quads. Only renderers still drawing are forced off and remembered, so
        /// one already off is left off by RestoreFarTerrain.
        /// </summary>
        private void SwitchOff(PQS sphere)
        {
            List<Renderer> list = s_terrain.For(sphere, Time.frameCount, QuadsInUse(), s_walkTerrain);
            for (int i = 0; i < list.Count; i++)
            {
                Renderer r = list[i];
                // Only those not already off, so the restore leaves the others as they were.
                if (r != null && !r.forceRenderingOff)
                {
                    r.forceRenderingOff = true;
                    _terrainOff.Add(r);
                }
            }
        }

        /// <summary>
        /// Count of terrain quads assigned from the shared cache, or 0 when there is no cache. It
        /// is handed to the shared walk with the frame number.
        /// </summary>
        private static int QuadsInUse()
        {
            PQSCache cache = PQSCache.Instance;
            return cache != null ? cache.cachePQAssignedCount : 0;
        }

        /// <summary>
        /// Active renderers under the sphere first, then the renderers of parked quads that belong
        /// to this sphere. Into is not cleared here, so the caller supplies the list.
        /// </summary>
        private static void WalkTerrain(PQS sphere, List<Renderer> into)
        {
            sphere.GetComponentsInChildren<Renderer>(false, into);
            AddStoredQuads(sphere, into);
        }

        // Quads parked in the sphere's storage, kept only where they belong to this sphere.
        private static readonly List<PQ> s_storedQuads = new List<PQ>();
        /// <summary>
        /// Static scratch lists for AddStoredQuads. Each is cleared before the method returns.
        /// </summary>
        private static readonly List<PQ> s_ownQuads = new List<PQ>();
        private static readonly List<Renderer> s_quadRenderers = new List<Renderer>();
        /// <summary>
        /// Held in a static field so the same delegate instance is passed to OwnedQuads on every
        /// call.
        /// </summary>
        private static readonly Func<PQ, PQS> s_sphereOf = (PQ q) => q.sphereRoot;

        private static void AddStoredQuads(PQS sphere, List<Renderer> into)
        {
            if (sphere.LocalSpacePQStorage == null)
            {
                return;
            }
            sphere.LocalSpacePQStorage.GetComponentsInChildren<PQ>(false, s_storedQuads);
            // OwnedQuads keeps only the stored quads whose sphere root is this sphere.
            FarTerrain.OwnedQuads(s_storedQuads, sphere, s_sphereOf, s_ownQuads);
            for (int i = 0; i < s_ownQuads.Count; i++)
            {
                s_ownQuads[i].GetComponentsInChildren<Renderer>(false, s_quadRenderers);
                into.AddRange(s_quadRenderers);
            }
            s_storedQuads.Clear();
            s_ownQuads.Clear();
            s_quadRenderers.Clear();
        }

        /// <summary>
        /// Switches back on only the renderers this pass forced off and skips any destroyed since,
        /// then forgets them all.
        /// </summary>
        private void RestoreFarTerrain()
        {
            for (int i = 0; i < _terrainOff.Count; i++)
            {
                if (_terrainOff[i] != null)
                {
                    _terrainOff[i].forceRenderingOff = false;
                }
            }
            _terrainOff.Clear();
        }

        // Adds the tracked craft this view may show to the list; returns how many were culled.
        internal int Candidates(in CullView view, RigDrawn rigDraws, CraftHider hider, List<uint> into)
        {
            // Returns 0 culled and adds nothing when there is no light speed, body list or lens.
            double? speed = LightTime.LightSpeed;
            List<CelestialBody> bodies = FlightGlobals.Bodies;
            PictureLens lens;
            if (!speed.HasValue || bodies == null || !TryFrameLens(out lens))
            {
                return 0;
            }
            // The lens body's index is passed to PictureCull.Skip along with the body centres.
            int skip = lens.Body.flightGlobalsIndex;
            LightHistory ring = LightHistoryHost.History;

            // Every body's centre, once per call.
            if (_bodies.Length != bodies.Count)
            {
                _bodies = new DVec3[bodies.Count];
            }
            for (int i = 0; i < bodies.Count; i++)
            {
                CelestialBody b = bodies[i];
                // A missing body gets a NaN centre.
                _bodies[i] = b != null ? ToD(b.position) : new DVec3(double.NaN, double.NaN, double.NaN);
            }

            QuaternionD rotation = Planetarium.Rotation;
            DQuat turn = new DQuat(rotation.x, rotation.y, rotation.z, rotation.w);
            double ut = Planetarium.GetUniversalTime();
            // The slack is the lens spread plus the larger of that spread and the spread the lens
            // sights hold for this key. For example, a spread of 3 with a stored spread of 5 gives
            // 8, and with a stored 1 it gives 6.
            double slack = lens.Spread + Math.Max(lens.Spread, s_lenses.SpreadOf(lens.Key));
            int culled = 0;

            _walked.Clear();
            for (int i = 0; i < into.Count; i++)
            {
                _walked.Add(into[i]);
            }
            foreach (HistoryTrack track in ring.Tracks)
            {
                // Body tracks, tracks without a pid, craft the rig or scene already draws, and
                // pids already listed are passed over without counting as culled.
                if (track.IsBody || track.Pid == 0
                    || rigDraws.Draws(track.Pid) || hider.SceneDraws(track.Pid)
                    || _walked.Contains(track.Pid))
                {
                    continue;
                }
                // PictureCull.Skip tests the track against the view at this time. Each track it
                // rejects adds one to the culled count.
                if (PictureCull.Skip(ring, track, ut, in view, turn, _bodies, speed.Value, skip, slack))
                {
                    culled++;
                    continue;
                }
                _walked.Add(track.Pid);
                into.Add(track.Pid);
            }
            return culled;
        }

        // Where another vessel is drawn: live, at its past position, or not seen at all.
        public OtherSight Locate(uint pid, out DVec3 world, out double radius)
        {
            world = default(DVec3);
            radius = MinRadiusM;
            double? speed = LightTime.LightSpeed;
            if (!speed.HasValue)
            {
                return OtherSight.Live;
            }

            Vessel overlay;
            if (FlightGlobals.FindVessel(pid, out overlay) && overlay != null && overlay.loaded
                && !_hider.Hides(pid))
            {
                return OtherSight.Live;
            }

            PictureLens lens;
            PastPicture seen;
            if (!TryFrameLens(out lens) || !TrySee(pid, lens, out seen))
            {
                return OtherSight.Unseen;
            }
            world = seen.World;
            // A size of 0 keeps the floor radius.
            if (seen.SizeM > 0)
            {
                radius = Math.Max(MinRadiusM, seen.SizeM);
            }
            return OtherSight.Past;
        }

        /// <summary>
        /// A null vessel and live sights return the given live position, and unseen vessels return
        /// null. Past sights return the past world position narrowed to floats.
        /// </summary>
        public Vector3? Drawn(Vessel v, Vector3 live)
        {
            if (v == null)
            {
                return live;
            }

            DVec3 world;
            double radiusM;
            OtherSight sight = Locate(v.persistentId, out world, out radiusM);
            switch (sight)
            {
                case OtherSight.Past:
                    return new Vector3((float)world.X, (float)world.Y, (float)world.Z);
                case OtherSight.Unseen:
                    return null;
                default:
                    return live;
            }
        }

        /// <summary>
        /// True when the craft's history track exists, has not ended and is not a ghost.
        /// </summary>
        internal bool FliesOn(uint pid)
        {
            HistoryTrack own = LightHistoryHost.History.Track(LightHistory.CraftKey(pid));
            return own != null && !own.Ended && !own.IsGhost;
        }

        /// <summary>
        /// Set from the lens given to Place. A lens built in TryFrameLens leaves it unchanged.
        /// </summary>
        internal uint LastRides { get; private set; }

        internal Vessel Craft { get { return _craft?.Invoke(); } }

        internal DVec3 EyePoint()
        {
            Vector3 eye = _eye.Invoke();
            return new DVec3(eye.x, eye.y, eye.z);
        }

        internal bool TryLens(out PictureLens lens)
        {
            return TryFrameLens(out lens);
        }

        /// <summary>
        /// Light time is the lens time minus the sighting time. For example, 1000 − 998.5 gives 1.5
        /// s. It stays infinite when the vessel is not seen.
        /// </summary>
        internal bool TryPast(uint pid, out PastPicture seen, out double lightS)
        {
            seen = default(PastPicture);
            lightS = double.PositiveInfinity;
            PictureLens lens;
            if (!TryFrameLens(out lens) || !TrySee(pid, lens, out seen))
            {
                return false;
            }
            lightS = lens.Ut - seen.Ut;
            return true;
        }

        // The drawn pivot, and the turn from the craft's live attitude to its drawn one.
        public bool TryCarry(uint pid, DVec3 livePivot, Quaternion liveRotation,
            out DVec3 drawnPivot, out Quaternion turn)
        {
            drawnPivot = default(DVec3);
            turn = Quaternion.identity;
            PastPicture seen;
            double lightS;
            if (!TryPast(pid, out seen, out lightS))
            {
                return false;
            }
            drawnPivot = seen.World;
            DQuat drawnTurn = PictureBoundary.Turn(ToQ(liveRotation), ToQ(seen.Rotation));
            turn = new Quaternion((float)drawnTurn.X, (float)drawnTurn.Y, (float)drawnTurn.Z, (float)drawnTurn.W);
            return true;
        }

        // Where a part of a hidden or stood-in craft is drawn; the owners are gathered once per frame.
        public bool TryHiddenPart(uint partPid, out DVec3 world, out Quaternion rotation, out double radius)
        {
            world = default(DVec3);
            rotation = Quaternion.identity;
            radius = 0;
            if (partPid == 0 || !LightTime.LightSpeed.HasValue)
            {
                return false;
            }
            uint owner;
            if (_ownersFrame != Time.frameCount)
            {
                _ownersFrame = Time.frameCount;
                _owners.Clear();
                foreach (uint pid in _hider.HiddenIds())
                {
                    Own(pid);
                }
                foreach (uint pid in _hider.Lingering.Pids)
                {
                    Own(pid);
                }
                List<uint> solved = _standIns.Solved;
                for (int i = 0; i < solved.Count; i++)
                {
                    Own(solved[i]);
                }
            }
            return _owners.TryOwner(partPid, out owner) && TryDrawnPart(owner, partPid, out world, out rotation, out radius);
        }

        /// <summary>
        /// Maps every part pid in the vessel's past part record to the vessel. Vessels with no
        /// sight or no parts add nothing.
        /// </summary>
        private void Own(uint pid)
        {
            PastPicture seen;
            double unused;
            if (!TryPast(pid, out seen, out unused) || seen.Parts == null || seen.Parts.Parts == null)
            {
                return;
            }
            PartRecord[] records = seen.Parts.Parts;
            for (int i = 0; i < records.Length; i++)
            {
                _owners.Add(records[i].Pid, pid);
            }
        }

        /// <summary>
        /// Finds the part by a linear scan of the owner's part records. Its world position comes
        /// from its recorded offset, the record's centre of mass, the vessel's drawn pivot and
        /// attitude. False when the part is not in the record.
        /// </summary>
        private bool TryDrawnPart(uint pid, uint partPid, out DVec3 world, out Quaternion rotation, out double radius)
        {
            world = default(DVec3);
            rotation = Quaternion.identity;
            radius = 0;
            PastPicture seen;
            double lightS;
            if (!TryPast(pid, out seen, out lightS) || seen.Parts == null || seen.Parts.Parts == null)
            {
                return false;
            }
            PartRecord[] records = seen.Parts.Parts;
            for (int i = 0; i < records.Length; i++)
            {
                if (records[i].Pid != partPid)
                {
                    continue;
                }
                DQuat q = ToQ(seen.Rotation);
                DVec3 com = new DVec3(seen.Parts.ComX, seen.Parts.ComY, seen.Parts.ComZ);
                world = PictureBoundary.PartAt(new DVec3(records[i].Px, records[i].Py, records[i].Pz), com, seen.World, q);
                // The part's own facing through the vessel's attitude.
                rotation = seen.Rotation * new Quaternion(records[i].Qx, records[i].Qy, records[i].Qz, records[i].Qw);
                radius = records[i].RadiusM;
                return true;
            }
            return false;
        }

        private static DQuat ToQ(Quaternion q) { return new DQuat(q.x, q.y, q.z, q.w); }

        // The lens for this frame: as placed, or built from the craft and the eye once per frame.
        private bool TryFrameLens(out PictureLens lens)
        {
            // A lens is built from the craft only when a craft exists and none was built or placed
            // this frame. With no craft, the stored lens counts only if Place set it this frame.
            Vessel v = _craft?.Invoke();
            if (v != null && _lensFrame != Time.frameCount)
            {
                Vector3 eye = _eye.Invoke();
                _lens = PictureLens.OnCraft(v, Planetarium.GetUniversalTime(), new DVec3(eye.x, eye.y, eye.z));
                if (_lens.Valid)
                {
                    // The pad widens only a lens built here, and only when that lens is valid.
                    _lens.Spread += SpreadPadM;
                }
                _lensFrame = Time.frameCount;
            }
            lens = _lens;
            return lens.Valid && _lensFrame == Time.frameCount;
        }

        /// <summary>
        /// Plain sight of a vessel. The drawn pid is copied into a local and discarded.
        /// </summary>
        public bool TrySee(uint pid, PictureLens lens, out PastPicture seen)
        {
            uint unused = pid;
            return TrySee(pid, ref unused, false, lens, out seen);
        }

        /// <summary>
        /// Subject sight. Drawn is passed through by ref to SeeSubject.
        /// </summary>
        public bool TrySeeSubject(uint subject, ref uint drawn, PictureLens lens, out PastPicture seen)
        {
            return TrySee(subject, ref drawn, true, lens, out seen);
        }

        /// <summary>
        /// Solves or reuses the sight of a vessel in the lens's shared sights, in the planetarium
        /// frame relative to the lens body. It then converts the result to a world pose. The time
        /// spent is added to Cost: a call in which the sights' solve count rose counts as solved,
        /// any other as shared.
        /// </summary>
        private bool TrySee(uint pid, ref uint drawn, bool subject, PictureLens lens, out PastPicture seen)
        {
            seen = default(PastPicture);
            seen.Status = PastStatus.Unsolved;
            double? speed = LightTime.LightSpeed;
            List<CelestialBody> bodies = FlightGlobals.Bodies;
            if (!speed.HasValue || pid == 0 || bodies == null || !lens.Valid)
            {
                return false;
            }

            long watch = System.Diagnostics.Stopwatch.GetTimestamp();
            LightHistory ring = LightHistoryHost.History;

            // Invert is the conjugate.
            QuaternionD rotation = Planetarium.Rotation;
            DQuat turn = new DQuat(rotation.x, rotation.y, rotation.z, rotation.w).Conjugate;
            // The lens point is taken relative to the lens body's live position, then turned into
            // the planetarium frame.
            DVec3 lensOffset = turn.Rotate(lens.Point - ToD(lens.Body.position));

            // One set of sights per lens.
            LensSights mine = s_lenses.For(lens.Key, lens.Ut);
            // Cover updates the lens sights with this lens's time and spread before the search.
            mine.Cover(lens.Ut, lens.Spread);
            long solvesBefore = mine.Solves;

            LensSight sight;
            bool offKepler = ring.BodiesOffKepler > 0;
            // When any body's history is off its Kepler orbit, the body tree is wrapped so body
            // positions come from the recorded ring. Otherwise the Kepler tree is used alone.
            if (offKepler)
            {
                RingBodies<KeplerBodyTree> ringTree = new RingBodies<KeplerBodyTree>(ring, new KeplerBodyTree(bodies, turn));
                sight = See(mine, ring, pid, ref drawn, subject, lens, lensOffset, speed.Value, ref ringTree);
            }
            else
            {
                KeplerBodyTree tree = new KeplerBodyTree(bodies, turn);
                sight = See(mine, ring, pid, ref drawn, subject, lens, lensOffset, speed.Value, ref tree);
            }
            seen.Status = sight.Status;
            int center = sight.State.Body;

            // A sight counts only when its body index names an existing body.
            bool found = sight.Found && center >= 0 && center < bodies.Count && bodies[center] != null;
            if (found)
            {
                DQuat back = turn.Conjugate;
                seen.Pid = sight.Pid;
                seen.Body = bodies[center];
                BodyPlan plan = BodiesFor(lens, speed.Value);
                int reference = sight.Frame;
                // When the plan moves or hides the vessel's body, the vessel is placed relative to
                // the live position of the sight's reference body and keeps the sight's attitude
                // turned back to world axes.
                if (plan != null && !KeepsPresent(seen.Body, lens) && (plan.Moves(center) || plan.Hides(center))
                    && reference >= 0 && reference < bodies.Count && bodies[reference] != null)
                {
                    // Held against the reference body's drawn position.
                    seen.World = ToD(bodies[reference].position) + back.Rotate(sight.About);
                    seen.About = bodies[reference];
                    DQuat localAttitude = (back * sight.State.Attitude).Normalized;
                    seen.Rotation = new Quaternion((float)localAttitude.X, (float)localAttitude.Y, (float)localAttitude.Z, (float)localAttitude.W);
                }
                else
                {
                    // The lens body's spin is used for the drawn-body frame.
                    BodySpin spin = ring.SpinOf(lens.Body.flightGlobalsIndex);
                    double ut = lens.Ut;
                    // When the plan spins the vessel's body, the evaluation time is shifted by
                    // that spin offset so the vessel turns with the drawn body.
                    if (plan != null && !KeepsPresent(seen.Body, lens)
                        && plan.TrySpin(center, out double spinDt))
                    {
                        ut += spinDt;
                    }
                    seen.World = ToD(seen.Body.position) + back.Rotate(PastInstant.AboutDrawnBody(in sight.State, ut, in spin));
                    seen.About = seen.Body;
                    DQuat localAttitude = (back * PastInstant.AttitudeAboutDrawnBody(
                        in sight.State, ut, in spin)).Normalized;
                    seen.Rotation = new Quaternion((float)localAttitude.X, (float)localAttitude.Y, (float)localAttitude.Z, (float)localAttitude.W);
                }
                seen.Parts = sight.Parts;
                seen.Ut = sight.Ut;
                seen.SizeM = sight.SizeM;
            }

            // Cost is recorded for every call that reaches the search, found or not.
            PicturePass.Cost.Add(System.Diagnostics.Stopwatch.GetTimestamp() - watch, mine.Solves > solvesBefore);
            return found;
        }

        // Where a point on an orbit was when the light now reaching the lens left it.
        public bool TrySeeOnConic(Orbit orbit, PictureLens lens, out PastPicture seen)
        {
            // Same pattern as TrySee, but the subject is a point on an orbit, and no lens sights
            // or cache are used. The search starts from the common ancestor of the lens body and
            // the orbit's reference body, with a speed bound taken from the orbit. The result
            // carries identity rotation and leaves Pid, Parts and SizeM at their defaults.
            seen = default(PastPicture);
            seen.Status = PastStatus.Unsolved;
            double? speed = LightTime.LightSpeed;
            List<CelestialBody> bodies = FlightGlobals.Bodies;
            CelestialBody body = orbit != null ? orbit.referenceBody : null;
            if (!speed.HasValue || body == null || bodies == null || !lens.Valid)
            {
                return false;
            }
            LightHistory ring = LightHistoryHost.History;

            QuaternionD rotation = Planetarium.Rotation;
            DQuat turn = new DQuat(rotation.x, rotation.y, rotation.z, rotation.w).Conjugate;
            DVec3 lensOffset = turn.Rotate(lens.Point - ToD(lens.Body.position));

            int center = body.flightGlobalsIndex;
            int lensIndex = lens.Body.flightGlobalsIndex;
            BodySpin spin = ring.SpinOf(lensIndex);
            OrbitConic conic = new OrbitConic { Orbit = orbit, Turn = turn };

            PastSight sight;
            if (ring.BodiesOffKepler > 0)
            {
                RingBodies<KeplerBodyTree> ringTree = new RingBodies<KeplerBodyTree>(ring, new KeplerBodyTree(bodies, turn));
                int ringRoot = PastInstant.CommonAncestor(ref ringTree, lensIndex, center);
                sight = PastInstant.OnConic(ref ringTree, conic, center, ringRoot, lensIndex, lensOffset,
                    lens.Ut, speed.Value, ConicSpeedBound(orbit, bodies, ringRoot), in spin);
            }
            else
            {
                KeplerBodyTree tree = new KeplerBodyTree(bodies, turn);
                int root = PastInstant.CommonAncestor(ref tree, lensIndex, center);
                sight = PastInstant.OnConic(ref tree, conic, center, root, lensIndex, lensOffset,
                    lens.Ut, speed.Value, ConicSpeedBound(orbit, bodies, root), in spin);
            }
            seen.Status = sight.Status;
            if (!sight.Found)
            {
                return false;
            }
            DQuat back = turn.Conjugate;
            BodyPlan plan = BodiesFor(lens, speed.Value);
            int reference = sight.Frame;
            seen.Body = body;
            // As in TrySee, a moved or hidden body places the point against the reference body's
            // live position. Otherwise it is drawn about the body itself, shifted by any spin
            // offset.
            if (plan != null && !KeepsPresent(body, lens) && (plan.Moves(center) || plan.Hides(center))
                && reference >= 0 && reference < bodies.Count && bodies[reference] != null)
            {
                seen.World = ToD(bodies[reference].position) + back.Rotate(sight.About);
                seen.About = bodies[reference];
            }
            else
            {
                double ut = lens.Ut;
                if (plan != null && !KeepsPresent(body, lens)
                    && plan.TrySpin(center, out double spinDt))
                {
                    ut += spinDt;
                }
                seen.World = ToD(body.position) + back.Rotate(PastInstant.AboutDrawnBody(in sight.State, ut, in spin));
                seen.About = body;
            }
            seen.Rotation = UnityEngine.Quaternion.identity;
            seen.Ut = sight.Ut;
            return true;
        }

        /// <summary>
        /// The frame body is null when the index is outside the body list.
        /// </summary>
        private static double ConicSpeedBound(Orbit orbit, List<CelestialBody> bodies, int frame)
        {
            return CommandCameraForecast.SpeedBound(BodyMotion.OnOrbit(orbit),
                frame >= 0 && frame < bodies.Count ? bodies[frame] : null, double.NaN, double.NaN);
        }

        /// <summary>
        /// Generic over the body tree, so both the Kepler tree and the ring-wrapped tree are used
        /// without boxing. Plain sights use SeeAsItWas; subject sights use SeeSubject, which may
        /// change drawn.
        /// </summary>
        private static LensSight See<TB>(LensSights sights, LightHistory ring, uint pid,
            ref uint drawn, bool subject, PictureLens lens, DVec3 lensOffset, double c, ref TB tree)
            where TB : IBodyTree
        {
            int lensBody = lens.Body.flightGlobalsIndex;
            if (!subject)
            {
                return sights.SeeAsItWas(ring, pid, lens.Ut, lensBody, lensOffset, c, ref tree);
            }
            return sights.SeeSubject(ring, pid, ref drawn, lens.Ut, lensBody, lensOffset, c, ref tree);
        }

        // Where each body is drawn for this lens, cached per lens and rebuilt when stale.
        private static BodyPlan BodiesFor(PictureLens lens, double c)
        {
            // Null when there is no body list, light history or valid lens.
            List<CelestialBody> bodies = FlightGlobals.Bodies;
            LightHistory ring = LightHistoryHost.History;
            if (bodies == null || ring == null || !lens.Valid)
            {
                return null;
            }
            int frame = Time.frameCount;
            BodyPlan plan;
            // A new key at the cap evicts the least recently used plan first. Every request,
            // cached or rebuilt, stamps the plan with this frame.
            if (!s_bodies.TryGetValue(lens.Key, out plan))
            {
                if (s_bodies.Count >= MaxBodyPlans)
                {
                    EvictOldestPlan();
                }
                s_bodies[lens.Key] = plan = new BodyPlan();
            }
            plan.UsedFrame = frame;
            // A plan is reused only when the lens time, light speed, history generation, lens body
            // and exact lens point all match what it was built for.
            if (plan.IsFor(lens, c, ring.Generation))
            {
                return plan;
            }

            long start = System.Diagnostics.Stopwatch.GetTimestamp();
            QuaternionD rotation = Planetarium.Rotation;
            DQuat turn = new DQuat(rotation.x, rotation.y, rotation.z, rotation.w).Conjugate;
            DVec3 lensOffset = turn.Rotate(lens.Point - ToD(lens.Body.position));
            int lensBody = lens.Body.flightGlobalsIndex;

            plan.Begin(lens, c, ring.Generation, bodies.Count);
            // Begin resets the flags. ReadTracks then revises any trace whose body's history span
            // moved since the last build.
            plan.ReadTracks(ring, bodies);

            // Offer returns the reads this plan may use this frame. Only the reads actually used
            // are returned to the pool through Spend.
            int frameBudget = s_reads.Offer(frame);
            int budget = frameBudget;
            int carriedPlans = 0;

            // The first body read rotates, so a short budget does not starve the same bodies every time.
            int n = plan.NextFirst(bodies.Count);
            for (int k = 0; k < bodies.Count; k++)
            {
                // For example, with 5 bodies and a start of 3 the order is 3, 4, 0, 1, 2.
                int i = (n + k) % bodies.Count;
                CelestialBody body = bodies[i];
                if (body == null || body.scaledBody == null)
                {
                    continue;
                }
                int bodyIndex = body.flightGlobalsIndex;
                BodyTrace trace = plan.Trace(bodyIndex);
                if (trace == null)
                {
                    continue;
                }
                // Each body's read limit is the remaining budget, clamped between 2 and 512. For
                // example, a budget of 100 gives 100, of −5 gives 2, and of 4096 gives 512.
                int wall = Math.Min(512, Math.Max(MinBodyReads, budget));
                PastSight sight;
                if (ring.BodiesOffKepler > 0)
                {
                    RingBodies<KeplerBodyTree> ringTree = new RingBodies<KeplerBodyTree>(ring, new KeplerBodyTree(bodies, turn));
                    sight = PastInstant.Body(ref ringTree, ring, bodyIndex, lensBody, lensOffset, lens.Ut,
                        c, double.NegativeInfinity, trace, wall);
                }
                else
                {
                    KeplerBodyTree tree = new KeplerBodyTree(bodies, turn);
                    sight = PastInstant.Body(ref tree, ring, bodyIndex, lensBody, lensOffset, lens.Ut,
                        c, double.NegativeInfinity, trace, wall);
                }
                // The reads a trace took come off the remaining budget, which may go below zero.
                budget -= trace.Reads;
                if (trace.Carried)
                {
                    carriedPlans++;
                }

                int reference = sight.Frame;
                // A body not found while its reference is another body is hidden. One not found in
                // its own frame is left as it is.
                if (!sight.Found && reference >= 0 && reference != bodyIndex)
                {
                    plan.Hide(bodyIndex);
                }
                if (sight.Found && reference == bodyIndex && body.rotates)
                {
                    // A body found in its own frame only spins back. The offset comes from the
                    // lens's distance to its centre, its radius and the light speed.
                    plan.Spin(bodyIndex, PictureBoundary.SpinBackS((lens.Point - ToD(body.position)).Magnitude, body.Radius, c));
                }
                if (sight.Found && reference != bodyIndex && reference >= 0 && reference < bodies.Count
                    && bodies[reference] != null)
                {
                    // A body found relative to another body is placed at that body's live position
                    // plus the rotated offset. Its time offset is the sighting time minus the lens
                    // time.
                    DVec3 centre = ToD(bodies[reference].position) + turn.Conjugate.Rotate(sight.About);
                    plan.Place(bodyIndex, centre, sight.Ut - lens.Ut);
                }
            }
            s_reads.Spend(frameBudget - budget);

            PicturePass.Cost.AddBodies(System.Diagnostics.Stopwatch.GetTimestamp() - start,
                plan.Moved, carriedPlans, plan.Hidden, frameBudget - budget);
            return plan;
        }

        /// <summary>
        /// Removes the plan with the smallest UsedFrame. On a tie the first one enumerated is
        /// removed.
        /// </summary>
        private static void EvictOldestPlan()
        {
            long oldestKey = 0;
            int oldest = int.MaxValue;
            foreach (KeyValuePair<long, BodyPlan> pair in s_bodies)
            {
                if (pair.Value.UsedFrame < oldest)
                {
                    oldest = pair.Value.UsedFrame;
                    oldestKey = pair.Key;
                }
            }
            s_bodies.Remove(oldestKey);
        }

        /// <summary>
        /// Moves the lens sights kept under one craft key to another.
        /// </summary>
        public static void CraftMerged(uint from, uint to)
        {
            s_lenses.Rekey(from, to);
        }

        public static int LensCount { get { return s_lenses.Count; } }

        // False when the vessel has no position to give.
        public static bool TryCraftPoint(Vessel v, double ut, out Vector3d world, out string source)
        {
            // Sources are tried in this order: centre of mass when the vessel is loaded and
            // unpacked, the surface point from latitude, longitude and altitude when landed or
            // splashed, then the orbit at the given time.
            world = default(Vector3d);
            source = null;
            if (v.loaded && !v.packed)
            {
                world = v.CoMD;
                source = "com";
            }
            else if (v.LandedOrSplashed)
            {
                world = v.mainBody.GetWorldSurfacePosition(v.latitude, v.longitude, v.altitude);
                source = "surface";
            }
            else if (v.orbit != null)
            {
                world = v.orbit.getPositionAtUT(ut);
                source = "orbit";
            }
            else
            {
                return false;
            }
            return true;
        }

        private static DVec3 ToD(Vector3d v) { return new DVec3(v.x, v.y, v.z); }

        /// <summary>
        /// Undo record for one body. A null Transform means its pose was never changed. Null Afg,
        /// Lit or ShellLit means that renderer's block was left alone. Slot indexes the body list
        /// and the disc array.
        /// </summary>
        private struct MovedBody
        {
            public Transform Transform;
            public Vector3 Position;
            public Quaternion Rotation;
            public Vector3 Scale;
            public Renderer Afg;
            public Vector4 AfgOffset;
            public Renderer Lit;
            public int LitProperty;
            public Vector4 LitValue;
            public Renderer ShellLit;
            public Vector4 ShellDir;
            public float ShellDot;
            public CelestialBody Body;
            public int Slot;
            public DVec3 Centre;
            public bool Hidden;
        }

        /// <summary>
        /// Saved local pose, restored afterwards, and world pose, reapplied after the star turns,
        /// for one corona.
        /// </summary>
        private struct HeldCorona
        {
            public Transform Transform;
            public Vector3 LocalPosition;
            public Quaternion Local;
            public Vector3 WorldPosition;
            public Quaternion World;
        }

        // Where each body is drawn for one lens, with the traces its reads reuse.
        private sealed class BodyPlan
        {
            private DVec3[] _centre = new DVec3[0];
            private double[] _dt = new double[0];
            private bool[] _moves = new bool[0];
            private bool[] _hidden = new bool[0];
            private bool[] _spins = new bool[0];
            private double[] _spinDt = new double[0];
            private BodyTrace[] _traces = new BodyTrace[0];
            /// <summary>
            /// NaN time makes IsFor fail until Begin has run, since NaN equals nothing.
            /// </summary>
            private double _t = double.NaN;
            private double _c;
            private long _generation;
            private int _lensBody = -1;
            private DVec3 _point;
            /// <summary>
            /// Start index for the next rebuild, advanced by NextFirst.
            /// </summary>
            private int _first;
            /// <summary>
            /// History span last seen per body track, compared by ReadTracks to find what changed.
            /// NaN means no track.
            /// </summary>
            private double[] _trackStart = new double[0];
            private double[] _trackLast = new double[0];

            /// <summary>
            /// Frame this plan was last requested, read by EvictOldestPlan.
            /// </summary>
            public int UsedFrame;

            /// <summary>
            /// Moved, Hidden and Spun count the distinct bodies flagged since the last Begin.
            /// </summary>
            public int Moved { get; private set; }

            public int Hidden { get; private set; }

            public int Spun { get; private set; }

            /// <summary>
            /// Exact equality on every field, so any movement of the lens point forces a rebuild.
            /// </summary>
            public bool IsFor(PictureLens lens, double c, long generation)
            {
                return lens.Ut == _t && c == _c && generation == _generation
                    && lens.Body.flightGlobalsIndex == _lensBody
                    && lens.Point.X == _point.X && lens.Point.Y == _point.Y && lens.Point.Z == _point.Z;
            }

            /// <summary>
            /// Traces are reset only when the light speed, history generation or lens body changed.
            /// A new time or point keeps them for reuse. Centre and time-offset values are not
            /// cleared, but they are read only where the cleared move flags are set.
            /// </summary>
            public void Begin(PictureLens lens, double c, long generation, int count)
            {
                int lensBody = lens.Body.flightGlobalsIndex;
                // Another light speed, history or home body makes every trace stale.
                if (c != _c || generation != _generation || lensBody != _lensBody)
                {
                    foreach (BodyTrace trace in _traces)
                    {
                        trace?.Reset();
                    }
                }
                _t = lens.Ut;
                _c = c;
                _generation = generation;
                _lensBody = lensBody;
                _point = lens.Point;
                if (_moves.Length < count)
                {
                    _centre = new DVec3[count];
                    _dt = new double[count];
                    _moves = new bool[count];
                    _hidden = new bool[count];
                    _spins = new bool[count];
                    _spinDt = new double[count];
                    // The traces keep their existing entries on growth, while the flag and value
                    // arrays are replaced by new ones.
                    Array.Resize(ref _traces, count);
                }
                Array.Clear(_moves, 0, _moves.Length);
                Array.Clear(_hidden, 0, _hidden.Length);
                Array.Clear(_spins, 0, _spins.Length);
                Moved = Hidden = Spun = 0;
            }

            /// <summary>
            /// Creates a trace lazily for a valid index. Null for an index outside the array.
            /// </summary>
            public BodyTrace Trace(int index)
            {
                if (index < 0 || index >= _traces.Length)
                {
                    return null;
                }
                return _traces[index] ?? (_traces[index] = new BodyTrace(BodyTrace.MaxPoints));
            }

            // When the span a body's history covers changes, every trace of a body within its system is revised.
            public void ReadTracks(LightHistory ring, List<CelestialBody> bodies)
            {
                // New slots start with NaN spans, meaning no track.
                int count = bodies.Count;
                if (_trackStart.Length < count)
                {
                    int old = _trackStart.Length;
                    Array.Resize(ref _trackStart, count);
                    Array.Resize(ref _trackLast, count);
                    for (int i = old; i < count; i++)
                    {
                        _trackStart[i] = _trackLast[i] = double.NaN;
                    }
                }

                bool offKepler = ring.BodiesOffKepler > 0;
                for (int i = 0; i < count; i++)
                {
                    // Body tracks are read only when some body is off its Kepler orbit. Otherwise
                    // every span is NaN.
                    HistoryTrack track = offKepler ? ring.Track(LightHistory.BodyKey(i)) : null;
                    double start = double.NaN;
                    double last = double.NaN;
                    if (track != null && track.HasEntries)
                    {
                        // The span start is clamped to the ring's floor time.
                        start = Math.Max(track.StartUt, ring.FloorUt);
                        last = track.Last.Ut;
                    }
                    double wasStart = _trackStart[i];
                    double wasLast = _trackLast[i];
                    _trackStart[i] = start;
                    _trackLast[i] = last;

                    double changedFrom = double.PositiveInfinity;
                    double trimmedTo = double.NegativeInfinity;
                    // A track that appeared or vanished changes everything from its existing
                    // start. A start moved later only trims up to it, and a start moved earlier
                    // changes from the new start. A new last time changes from the earlier of old
                    // and new last. For example, [100, 200] becoming [120, 205] gives a trim to
                    // 120 and a change from 200.
                    if (double.IsNaN(start) != double.IsNaN(wasStart))
                    {
                        changedFrom = double.IsNaN(start) ? wasStart : start;
                    }
                    else if (!double.IsNaN(start))
                    {
                        if (start > wasStart)
                        {
                            trimmedTo = start;
                        }
                        else if (start < wasStart)
                        {
                            changedFrom = start;
                        }
                        if (last != wasLast)
                        {
                            changedFrom = Math.Min(changedFrom, Math.Min(last, wasLast));
                        }
                    }

                    if (!double.IsPositiveInfinity(changedFrom) || !double.IsNegativeInfinity(trimmedTo))
                    {
                        // Every trace for the body itself and for bodies under it in the reference
                        // chain is revised.
                        for (int t = 0; t < count && t < _traces.Length; t++)
                        {
                            if (_traces[t] != null && Below(bodies, t, i))
                            {
                                _traces[t].Revise(changedFrom, trimmedTo);
                            }
                        }
                    }
                }
            }

            // Whether a body is the ancestor or lies under it in the reference chain.
            private static bool Below(List<CelestialBody> bodies, int body, int ancestor)
            {
                CelestialBody b = bodies[body];
                CelestialBody target = bodies[ancestor];
                CelestialBody parent;
                for (int depth = 0; depth < 16 && b != null; b = parent, depth++)
                {
                    if (b == target)
                    {
                        return true;
                    }
                    parent = b.referenceBody;
                    if (parent == b)
                    {
                        return false;
                    }
                }
                return false;
            }

            /// <summary>
            /// Advances one step per rebuild. For example, with 5 bodies a start of 4 becomes 0.
            /// </summary>
            public int NextFirst(int count)
            {
                if (count <= 0)
                {
                    return 0;
                }
                _first = (_first + 1) % count;
                return _first;
            }

            /// <summary>
            /// Out-of-range indexes and repeats are ignored, so Hidden counts distinct bodies.
            /// </summary>
            public void Hide(int index)
            {
                if (index < 0 || index >= _hidden.Length || _hidden[index])
                {
                    return;
                }
                _hidden[index] = true;
                Hidden++;
            }

            public bool Hides(int index)
            {
                return index >= 0 && index < _hidden.Length && _hidden[index];
            }

            /// <summary>
            /// A repeated placement overwrites the centre and offset but counts once in Moved.
            /// </summary>
            public void Place(int index, DVec3 centre, double dt)
            {
                if (index < 0 || index >= _moves.Length)
                {
                    return;
                }
                _centre[index] = centre;
                _dt[index] = dt;
                if (!_moves[index])
                {
                    Moved++;
                }
                _moves[index] = true;
            }

            /// <summary>
            /// A repeated spin overwrites the offset but counts once in Spun.
            /// </summary>
            public void Spin(int index, double dt)
            {
                if (index < 0 || index >= _spins.Length)
                {
                    return;
                }
                if (!_spins[index])
                {
                    Spun++;
                }
                _spins[index] = true;
                _spinDt[index] = dt;
            }

            /// <summary>
            /// The offset is 0 when the body does not spin or the index is out of range.
            /// </summary>
            public bool TrySpin(int index, out double dt)
            {
                bool spins = index >= 0 && index < _spins.Length && _spins[index];
                dt = spins ? _spinDt[index] : 0;
                return spins;
            }

            public bool Moves(int index)
            {
                return index >= 0 && index < _moves.Length && _moves[index];
            }

            public bool TryDrawn(int index, out DVec3 centre, out double dt)
            {
                bool moves = Moves(index);
                centre = moves ? _centre[index] : default(DVec3);
                dt = moves ? _dt[index] : 0;
                return moves;
            }
        }

        // Per-frame cost of the sights and body plans, summed and logged every few seconds.
        private static class Cost
        {
            /// <summary>
            /// Every counter is static and shared by all passes. A frame's sums are flushed when
            /// the first call of a later frame arrives, so frames with no calls are not counted.
            /// </summary>
            private static int s_frame = -1;

            private static long s_frameTicks;
            private static int s_frameSolves;
            private static int s_frameShared;
            private static int s_frames;
            private static double s_sumMs;
            private static double s_maxMs;
            private static long s_solves;
            private static long s_shared;

            private static long s_frameBodyTicks;
            private static int s_framePlans;
            private static int s_frameMoved;
            private static int s_frameCarried;
            private static int s_frameHidden;
            private static int s_frameReads;
            private static double s_bodySumMs;
            private static double s_bodyMaxMs;
            private static long s_plans;
            private static long s_moved;
            private static long s_carried;
            private static long s_hidden;
            private static long s_reads;

            private static float s_loggedAt;

            /// <summary>
            /// Called once per body-plan rebuild. Reads are those actually spent against the
            /// budget.
            /// </summary>
            public static void AddBodies(long ticks, int moved, int carried, int hidden, int reads)
            {
                Touch();
                s_frameBodyTicks += ticks;
                s_framePlans++;
                s_frameMoved += moved;
                s_frameCarried += carried;
                s_frameHidden += hidden;
                s_frameReads += reads;
            }

            public static void Add(long ticks, bool solved)
            {
                Touch();
                s_frameTicks += ticks;
                if (solved)
                {
                    s_frameSolves++;
                }
                else
                {
                    s_frameShared++;
                }
            }

            /// <summary>
            /// The first call in a new frame closes the previous frame's totals before starting the
            /// new ones.
            /// </summary>
            private static void Touch()
            {
                int frame = Time.frameCount;
                if (frame == s_frame)
                {
                    return;
                }
                EndFrame();
                s_frame = frame;
            }

            private static void EndFrame()
            {
                // Skipped before any frame has started, when s_frame is still -1.
                if (s_frame >= 0)
                {
                    // Stopwatch ticks become milliseconds as ticks × 1000 / Frequency. For
                    // example, 25,000 ticks at 10,000,000 per second give 2.5 ms.
                    double ms = s_frameTicks * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                    if (KerbcastSettings.EnableTelemetry)
                    {
                        Telemetry.Picture.Record(ms);
                    }
                    s_frames++;
                    s_sumMs += ms;
                    if (ms > s_maxMs)
                    {
                        s_maxMs = ms;
                    }
                    s_solves += s_frameSolves;
                    s_shared += s_frameShared;

                    double bodyMs = s_frameBodyTicks * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                    if (KerbcastSettings.EnableTelemetry)
                    {
                        Telemetry.BodySolve.Record(bodyMs);
                        Telemetry.AddBodyCounts(s_frameCarried, s_frameHidden);
                    }
                    s_bodySumMs += bodyMs;
                    if (bodyMs > s_bodyMaxMs)
                    {
                        s_bodyMaxMs = bodyMs;
                    }
                    s_plans += s_framePlans;
                    s_moved += s_frameMoved;
                    s_carried += s_frameCarried;
                    s_hidden += s_frameHidden;
                    s_reads += s_frameReads;
                }
                s_frameTicks = s_frameBodyTicks = 0;
                s_frameSolves = s_frameShared = s_framePlans = s_frameMoved = s_frameCarried = s_frameHidden = s_frameReads = 0;

                float now = Time.realtimeSinceStartup;
                // A line is written at most once every 10 seconds, and only when frames have been
                // counted. The window's totals are then reset.
                if (now - s_loggedAt < CostLogSeconds || s_frames == 0)
                {
                    return;
                }

                // Invariant culture keeps the decimal separator a dot whatever the system locale.
                CultureInfo inv = CultureInfo.InvariantCulture;
                UnityEngine.Debug.Log(
                    string.Format("{0} cost over {1} frames: meanMs={2} ", Tag, s_frames, (s_sumMs / s_frames).ToString("F4", inv))
                    + "maxMs=" + s_maxMs.ToString("F4", inv)
                    + " solves/frame=" + ((double)s_solves / s_frames).ToString("F1", inv)
                    + " " + string.Format("shared/frame={0} lenses={1} ", ((double)s_shared / s_frames).ToString("F1", inv), s_lenses.Count)
                    + "bodyMeanMs=" + (s_bodySumMs / s_frames).ToString("F4", inv)
                    + " bodyMaxMs=" + s_bodyMaxMs.ToString("F4", inv)
                    + " bodyLenses/frame=" + ((double)s_plans / s_frames).ToString("F1", inv)
                    + " bodiesMoved/lens=" + (s_plans > 0 ? (double)s_moved / s_plans : 0.0).ToString("F1", inv)
                    + " bodyReads/lens=" + (s_plans > 0 ? (double)s_reads / s_plans : 0.0).ToString("F1", inv)
                    + " " + string.Format("bodySearchesCarried={0} bodiesHidden={1}", s_carried, s_hidden));
                s_loggedAt = now;
                s_frames = 0;
                s_sumMs = s_maxMs = s_bodySumMs = s_bodyMaxMs = 0;
                s_solves = s_shared = s_plans = s_moved = s_carried = s_hidden = s_reads = 0;
            }
        }

        /// <summary>
        /// Lens sights shared by every pass and keyed by lens. Merged craft are rekeyed through
        /// CraftMerged.
        /// </summary>
        private static readonly LensSightsTable s_lenses = new LensSightsTable();

        /// <summary>
        /// Body plans keyed by lens key, capped by MaxBodyPlans.
        /// </summary>
        private static readonly Dictionary<long, BodyPlan> s_bodies = new Dictionary<long, BodyPlan>();

        /// <summary>
        /// Body reads handed out per frame across every lens and pass.
        /// </summary>
        private static readonly BodyReadPool s_reads = new BodyReadPool(FrameBudget, LensBudget);

        // One walk per sphere per frame serves every view.
        private static readonly SharedWalk<PQS, Renderer> s_terrain = new SharedWalk<PQS, Renderer>();
        /// <summary>
        /// Held in a static field so the same delegate instance is passed to the shared walk on
        /// every call.
        /// </summary>
        private static readonly Action<PQS, List<Renderer>> s_walkTerrain = WalkTerrain;
    }
}
