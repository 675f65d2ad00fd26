/*
 * Turns a camera's anchors into per-frame screen positions and encodes them into a reusable JSON
 * metadata slot that travels with the frame. Build picks the field of view, clears the shared
 * result list and calls Project. Project gathers anchors from the camera's rig and then from the
 * shared registry, fixes the eye pose and projection terms once in a Frame value, and hands each
 * anchor to TryProject until 64 results exist. TryProject resolves a world point by anchor kind,
 * projects it, sizes it, orients it and tests occlusion. Encode then serialises whatever _results
 * holds, so Project has to run before Encode. Part and vessel radii are cached by persistent id
 * across frames.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using UnityEngine;


namespace Kerbcast
{
    /// <summary>
    /// The results list, string builder, byte buffer and radius caches are all instance state
    /// reused across calls, so each Build or BuildBlank overwrites what the previous call produced.
    /// </summary>
    internal sealed class AnchorProjector
    {
        /// <summary>
        /// Passed to FrameMetaJson.Encode as the largest number of bytes the encoded slot may take.
        /// </summary>
        public const int MetaSlotBytes = 32768;
        /// <summary>
        /// Project stops adding once _results holds this many. Rig anchors are gathered before
        /// registry anchors, so they take the cap first. Anchors that fail to project do not count
        /// toward it.
        /// </summary>
        private const int MaxAnchorsPerFrame = 64;
        // Padding around the vessel's farthest part so the venting line does not lie exactly on
        // the hull, and a floor so an under-loaded vessel still carries a usable marker.
        private const double MinVesselRadius = 2.0;
        /// <summary>
        /// Both values are passed to CommandCameraMath.BoundingRadius in VesselRadius.
        /// MinVesselRadius is also the whole radius of a vessel with no loaded part positions.
        /// </summary>
        private const double PartPad = 1.5;
        /// <summary>
        /// A cached part radius lives this long, measured on Time.unscaledTime so time warp does
        /// not stretch it. A vessel radius lives this long unless something is unfolding.
        /// </summary>
        private const float RadiusRefreshSeconds = 0.5f;
        /// <summary>
        /// The shorter lifetime used for a vessel radius while _canopies reports an unfolding part:
        /// 0.1 s rather than 0.5 s, so the radius follows a deploying part more closely.
        /// </summary>
        private const float UnfoldingRefreshSeconds = 0.1f;
        /// <summary>
        /// Points farther from the eye than 5000 m get no physics ray, so only the drawn-body test
        /// can hide them.
        /// </summary>
        private const double PhysicsRayMaxM = 5000.0;
        /// <summary>
        /// The ray ends 0.5 m short of the anchored point. A point within 0.5 m of the eye is not
        /// raycast at all.
        /// </summary>
        private const float RayStopShortM = 0.5f;
        // The layers a ray tests between a camera and a part: the default layer and the local scenery.
        private const int OcclusionLayers = (1 << 0) | (1 << 15);

        /// <summary>
        /// Identifies this camera to the anchor registry and the command authority, and tags the
        /// one-time warning log.
        /// </summary>
        private readonly uint _flightId;

        // Holds the metadata slot.
        private byte[] _buffer;
        /// <summary>
        /// Once set, later projection exceptions on this instance are swallowed without any further
        /// log line.
        /// </summary>
        private bool _failLogged;

        // Reusable per-frame scratch.
        private DVec3[] _bodyCentres;
        private double[] _bodyRadii;

        /// <summary>
        /// Pairs an owner string with its spec. It is rebuilt on every Project call: the rig's own
        /// anchors first, then the registry's for _flightId.
        /// </summary>
        private readonly List<KeyValuePair<string, AnchorSpec>> _anchors =
            new List<KeyValuePair<string, AnchorSpec>>();

        /// <summary>
        /// Filled by Project and read by Encode. It is cleared at the start of Build and BuildBlank
        /// and whenever projection throws.
        /// </summary>
        private readonly List<AnchorResult> _results = new List<AnchorResult>();
        private readonly StringBuilder _sb = new StringBuilder(1024);

        /// <summary>
        /// Maps a vessel persistentId to (expiry time, radius). Here the key is the unscaled time
        /// at which the entry stops being valid.
        /// </summary>
        private readonly Dictionary<uint, KeyValuePair<float, double>> _vesselRadii =
            new Dictionary<uint, KeyValuePair<float, double>>();

        /// <summary>
        /// Supplies the reach of deployable parts. Its Unfolding flag is read straight after Reach
        /// for the same vessel, to choose that vessel's cache lifetime.
        /// </summary>
        private readonly CommandCameraCanopies _canopies = new CommandCameraCanopies();

        /// <summary>
        /// Maps a part persistentId to (time computed, radius). Unlike _vesselRadii, the key is
        /// when the value was measured, and it is compared against RadiusRefreshSeconds.
        /// </summary>
        private readonly Dictionary<uint, KeyValuePair<float, double>> _partRadii =
            new Dictionary<uint, KeyValuePair<float, double>>();
        /// <summary>
        /// Scratch list of loaded part positions, cleared before each vessel radius is measured.
        /// </summary>
        private readonly List<DVec3> _partScratch = new List<DVec3>();

        public AnchorProjector(uint flightId)
        {
            _flightId = flightId;
        }

        /// <summary>
        /// One frame's worth of spatial metadata. Called on the main thread from the grab callback,
        /// before the widths are recorded, so the anchors describe the frame they arrive with rather
        /// than the one before it.
        /// <para>
        /// The camera supplies its own anchors through <see cref="IAnchorRig"/> when it still has a
        /// valid projection, because that projection is expressed in chained simulation coordinates
        /// and the engine's position queries reassemble a different floating origin. A camera without
        /// one, such as a fixed hullcam, projects through the engine as before.
        /// </para>
        /// </summary>
        public FrameMeta Build(KerbcastCamera cam, int width, int height)
        {
            // NearLayer may be null. The field of view then falls back to cam.Fov, and Project
            // derives its projection terms from that value.
            Camera near = cam.NearLayer;
            var meta = new FrameMeta { FovDeg = near != null ? near.fieldOfView : cam.Fov };

            // Project only appends and returns early without clearing, so the list must be emptied
            // here first.
            _results.Clear();
            // Must precede Encode, which serialises _results as Project left it.
            Project(cam, near, width, height, meta.FovDeg);
            return Encode(cam, meta);
        }

        /// <summary>
        /// The metadata an empty slot means: no anchors, and the stated vertical field of view.
        /// <para>
        /// Once a consumer has read the slot the producer has to overwrite it on every frame, or
        /// the last set of anchors stays there until the next one arrives. A stale anchor list is
        /// worse than none: a consumer treats the presence of anchors as the supply of geometry, so
        /// it would keep vetoing its own wide-angle for frames in which the producer had stopped
        /// describing the camera. Overwriting is only safe once a consumer has had its chance to see
        /// a frame at all, so this is used from the frame after the first read onwards.
        /// </para>
        /// </summary>
        public FrameMeta BuildBlank(KerbcastCamera cam)
        {
            // Skips Project entirely, so the slot is written with no anchors and only the camera's
            // own field of view.
            _results.Clear();
            return Encode(cam, new FrameMeta { FovDeg = cam.Fov });
        }

        private FrameMeta Encode(KerbcastCamera cam, FrameMeta meta)
        {
            // Camera motion is supplied only when the rig is a CommandCameraRig. For any other rig
            // the encoder receives null.
            CommandFrameState? cameraMotion =
                (cam.Rig as CommandCameraRig)?.FrameState;
            // Both branches encode with the same arguments. The telemetry branch also records how
            // long encoding took and how many bytes it produced.
            if (KerbcastSettings.EnableTelemetry)
            {
                long start = Stopwatch.GetTimestamp();
                meta.Length = FrameMetaJson.Encode(
                    LiveLightTime.BoundaryM,
                    cameraMotion,
                    _results,
                    _sb,
                    ref _buffer,
                    MetaSlotBytes);
                Telemetry.MetaEncode.Record(Telemetry.Ms(Stopwatch.GetTimestamp() - start));
                Telemetry.MetaBytes.Record(meta.Length);
            }
            else
            {
                meta.Length = FrameMetaJson.Encode(
                    LiveLightTime.BoundaryM,
                    cameraMotion,
                    _results,
                    _sb,
                    ref _buffer,
                    MetaSlotBytes);
            }
            // A length of zero or less leaves Json null, so the frame carries no payload.
            // Otherwise Json is the shared _buffer, with Length giving how many bytes the encoder
            // reported.
            meta.Json = meta.Length > 0 ? _buffer : null;
            return meta;
        }

        private void Project(KerbcastCamera cam, Camera near, int width, int height, float fovDeg)
        {
            // With no core instance there is no registry, so only the rig's own anchors are
            // gathered.
            AnchorRegistry registry = KerbcastCore.Instance != null
                ? KerbcastCore.Instance.Anchors
                : null;
            var rig = cam.Rig as IAnchorRig;

            _anchors.Clear();
            if (rig != null)
            {
                rig.AddOwnAnchors(_anchors);
            }
            registry?.AddForCamera(_flightId, _anchors);

            // Nothing to project. _results stays empty because the caller already cleared it.
            if (_anchors.Count == 0 || width <= 0 || height <= 0)
            {
                return;
            }

            try
            {
                DVec3 eye;
                DVec3 forward;
                DVec3 up;

                // The rig's pose is preferred. Without it the near layer's transform gives the
                // pose, and with neither this frame carries no anchors.
                if (rig == null || !rig.TryRenderPose(out eye, out forward, out up))
                {
                    Transform t = near != null ? near.transform : null;
                    if (t == null)
                    {
                        return;
                    }
                    eye = ToD(t.position);
                    forward = ToD(t.forward).Normalized;
                    up = ToD(t.up).Normalized;
                }

                double m00;
                double m11;
                double m02 = 0.0;
                double m12 = 0.0;
                // With a Unity camera, the four projection terms come straight from its matrix,
                // including the off-centre terms m02 and m12. Without one, only the symmetric
                // terms are derived and the off-centre terms stay zero.
                if (near != null)
                {
                    Matrix4x4 pm = near.projectionMatrix;
                    m00 = pm.m00;
                    m11 = pm.m11;
                    m02 = pm.m02;
                    m12 = pm.m12;
                }
                else
                {
                    // Aspect is width over height, for example 1920/1080 ≈ 1.778. The field of
                    // view computed next comes from m11: m11 = 1 gives 2·atan(1) = 90°.
                    CommandCameraMath.PerspectiveTerms(fovDeg, width / (double)height, out m00, out m11);
                }

                // The vertical field of view the projection actually carries.
                double fov = 2.0 * Math.Atan(1.0 / m11) * 180.0 / Math.PI;

                CommandAuthority authority =
                    KerbcastCore.Instance != null ? KerbcastCore.Instance.CommandAuthority : null;
                // With no registered authority the policy is ObservedOnly but lockHeld is false.
                // By AnchorRules.Observed, only owners named exactly "kerbcast" can then be
                // observed, and no "peer:" owner can.
                bool authoritative = authority != null && authority.Registered;
                // No binding, no value: the umbilical never declared one.
                AnchorPolicy policy = authoritative
                    ? authority.BrowserAnchorPolicy(_flightId)
                    : AnchorPolicy.ObservedOnly;

                // Returns how many bodies the picture drew and fills the centre and radius arrays
                // the body occlusion test walks.
                int drawn = cam.Picture.DrawnBodies(ref _bodyCentres, ref _bodyRadii);

                // Bundles this frame's pose, projection terms and drawn bodies so that TryProject
                // and Hidden read one consistent set for every anchor.
                var frame = new Frame
                {
                    Cam = cam,
                    Rig = rig,
                    Registry = registry,
                    Eye = eye,
                    Forward = forward,
                    Up = up,
                    M00 = m00,
                    M11 = m11,
                    M02 = m02,
                    M12 = m12,
                    Width = width,
                    Height = height,
                    Fov = fov,
                    BodyCentres = _bodyCentres,
                    BodyRadii = _bodyRadii,
                    BodyCount = drawn
                };

                for (int i = 0; i < _anchors.Count && _results.Count < MaxAnchorsPerFrame; i++)
                {
                    string owner = _anchors[i].Key;
                    // Observed needs the spec not to be NeverObserved and the rules to agree. A
                    // kinematic anchor is never observed; a non-kinematic "kerbcast" anchor always
                    // is, unless it is marked NeverObserved.
                    AnchorKind kind = _anchors[i].Value.Kind;
                    // An anchor that declares itself never observed stays unobserved.
                    bool observed = !_anchors[i].Value.NeverObserved
                        && AnchorRules.Observed(owner, authoritative, policy, kind);

                    AnchorResult result;
                    // PoseWithheld is set only on results that projected. It is true exactly for a
                    // kinematic anchor whose owner the rules would otherwise observe.
                    if (TryProject(frame, owner, _anchors[i].Value, observed, out result))
                    {
                        result.PoseWithheld = AnchorRules.PoseWithheld(
                            owner, authoritative, policy, kind);
                        _results.Add(result);
                    }
                }
            }
            catch (Exception ex)
            {
                // Partial results are dropped, so a failing frame carries no anchors rather than a
                // subset.
                _results.Clear();
                if (!_failLogged)
                {
                    _failLogged = true;
                    UnityEngine.Debug.LogWarning(
                        $"[Kerbcast][ANCHOR] cam={_flightId} projection threw (logged once): {ex}");
                }
            }
        }

        /// <summary>
        /// Returns false to drop the anchor. On true, r holds the projected result. Direction
        /// anchors return early. The other kinds each resolve a world point, radius and optional
        /// orientation, then share the projection, sizing and occlusion steps at the end.
        /// </summary>
        private bool TryProject(
            Frame f,
            string owner,
            AnchorSpec a,
            bool observed,
            out AnchorResult r)
        {
            r = default(AnchorResult);
            DVec3 world = default(DVec3);
            double radius = 0.0;
            bool haveOrientation = false;
            DVec3 orientForward = default(DVec3);
            DVec3 orientUp = default(DVec3);
            Part occludePart = null;
            Vessel occludeVessel = null;
            // Set when the rig itself located the vessel.
            bool exactSubject = false;
            // Only the rig's TryLocateVessel sets this. When set, it counts as occluded without
            // any further test.
            bool lightTimeHidden = false;

            // A direction anchor has no position. It carries an inertial bearing the consumer
            // reorients between publications, and is judged against the bodies the camera drew.
            if (a.Kind == AnchorKind.Direction)
            {
                // TryDirection yields a unit bearing or fails, in which case the anchor is
                // dropped.
                DVec3 bearing;
                if (!TryDirection(a, f.Registry, f.Cam.Picture, out bearing))
                {
                    return false;
                }
                // Direction anchors are projected from a camera-space direction alone. Result then
                // records a NaN distance and a zero apparent radius.
                FrameProjection dp = CommandCameraMath.ProjectCameraSpace(
                    CommandCameraMath.ToCameraSpace(bearing, f.Forward, f.Up),
                    f.M00, f.M11, f.M02, f.M12, f.Width, f.Height);
                r = Result(owner, a, dp, double.NaN, 0.0);
                r.Observed = observed;
                // Occlusion is computed when the anchor asks for it, or whenever the anchor is
                // observed.
                if (a.Occlusion || observed)
                {
                    r.HasOcclusion = true;
                    // The bearing is tested at a point 1e13 m away, against drawn bodies only. No
                    // part or vessel is excluded, and the physics ray is switched off.
                    r.Occluded = Hidden(f, f.Eye + bearing * 1.0e13, null, null, true, false);
                }
                return true;
            }

            switch (a.Kind)
            {
                case AnchorKind.Part:
                    // The spec's offset is in the anchored part's own frame and is narrowed to
                    // float for the engine rotations.
                    var offset = new Vector3(
                        (float)a.OffsetX, (float)a.OffsetY, (float)a.OffsetZ);
                    Quaternion partTurn;
                    double halfAngle;
                    Vector3 hiddenAt;
                    Quaternion hiddenTurn;
                    // When the picture holds this part hidden, the picture supplies its position
                    // and rotation, and the value it returns is used as the radius. occludePart
                    // stays null on this path, so the physics ray excludes no part.
                    if (f.Cam.Picture.TryHiddenPart(a.Part, out world, out partTurn, out halfAngle))
                    {
                        radius = halfAngle;
                        // A docking face found on the live part is moved into the picture's pose
                        // by applying the part-local offset and rotation from HiddenPartFace.
                        if (HiddenPartFace(a.Part, out hiddenAt, out hiddenTurn))
                        {
                            world += ToD(partTurn * hiddenAt);
                            partTurn = partTurn * hiddenTurn;
                            orientForward = ToD(partTurn * Vector3.forward);
                            orientUp = ToD(partTurn * Vector3.up);
                        }
                        else
                        {
                            // Without a docking face the part's +Y is taken as forward and −Z as
                            // up, the same convention the live branch uses below.
                            orientForward = ToD(partTurn * Vector3.up);
                            orientUp = ToD(partTurn * Vector3.back);
                        }
                        // The spec offset is applied in the final rotation, after any docking-face
                        // turn.
                        world += ToD(partTurn * offset);
                        haveOrientation = true;
                        break;
                    }
                    Part part;
                    // The live branch drops the anchor when the part is not loaded or has no
                    // transform.
                    if (!FlightGlobals.FindLoadedPart(a.Part, out part) || part == null ||
                        part.transform == null)
                    {
                        return false;
                    }
                    // A part the camera's picture hides has no anchor.
                    if (f.Cam.Picture.Hides(part.vessel))
                    {
                        return false;
                    }
                    // The radius comes from renderer bounds, cached per part. The part is also
                    // remembered so its own colliders do not hide the anchor.
                    radius = PartRadius(part);
                    occludePart = part;
                    // An anchor on a docking port means the mating face, not the large transform the
                    // port happens to be parented to.
                    Transform face = DockingFace(part) ?? part.transform;
                    // The offset is rotated by the face's rotation. On a docking port it is
                    // therefore measured from the mating face.
                    world = ToD(face.position) + ToD(face.rotation * offset);
                    if (face != part.transform)
                    {
                        orientForward = ToD(face.forward);
                        orientUp = ToD(face.up);
                    }
                    else
                    {
                        orientForward = ToD(part.transform.up);     // KSP part +Y is the nose
                        orientUp = ToD(- part.transform.forward);   // +Z is flight-back
                    }
                    haveOrientation = true;
                    break;

                case AnchorKind.Vessel:
                    // The registry may map the spec's vessel id to another id. Without a registry
                    // the id is used as it stands.
                    uint vessel = f.Registry != null ? f.Registry.Resolve(a.Vessel) : a.Vessel;
                    bool withheld = false;
                    Vessel foundVessel = null;
                    // When the rig locates the vessel itself, the rig supplies the position,
                    // radius and light-time hiding. The vessel is still looked up so orientation
                    // and occlusion exclusion can use it.
                    if (f.Rig != null &&
                        f.Rig.TryLocateVessel(vessel, out world, out radius,
                            out lightTimeHidden, out withheld))
                    {
                        exactSubject = true;
                        FlightGlobals.FindVessel(vessel, out foundVessel);
                    }
                    else
                    {
                    // A vessel the rig reports as withheld is dropped, even though the picture or
                    // the live lookup might place it.
                    if (withheld)
                    {
                        return false;
                    }
                    // The source camera's own picture answers where it drew the vessel; a vessel it
                    // does not place is taken live.
                    OtherSight sight = f.Cam.Picture.Locate(vessel, out world, out radius);
                    if (sight == OtherSight.Unseen)
                    {
                        return false;
                    }
                    // For a vessel the picture placed in the past, position and radius come from
                    // the picture. The lookup only feeds orientation and occlusion exclusion, and
                    // may leave foundVessel null.
                    if (sight == OtherSight.Past)
                    {
                        FlightGlobals.FindVessel(vessel, out foundVessel);
                    }
                    else
                    {
                    Vessel live;
                    if (!FlightGlobals.FindVessel(vessel, out live) || live == null)
                    {
                        return false;
                    }
                    // A packed vessel has no live centre of mass, so its world position from
                    // GetWorldPos3D is used instead.
                    world = ToD(live.packed ? live.GetWorldPos3D() : live.CoMD);
                    radius = VesselRadius(live, world);
                    foundVessel = live;
                    }
                    }
                    // May be null. The physics ray then excludes only the camera's own parts and
                    // vessels the picture hides.
                    occludeVessel = foundVessel;
                    Transform vTransform =
                        foundVessel != null && foundVessel.loaded ? foundVessel.ReferenceTransform : null;
                    // A vessel the picture hides takes the orientation the picture carries it with
                    // rather than its own reference transform.
                    if (vTransform != null && !f.Cam.Picture.Hides(foundVessel))
                    {
                        orientForward = ToD(vTransform.up);
                        orientUp = ToD(- vTransform.forward);
                        haveOrientation = true;
                    }
                    else
                    {
                        Quaternion fromSource;
                        DVec3 sourceWorld;
                        // For a hidden vessel, TryCarry gives the rotation from the vessel's live
                        // pose to the picture's. That rotation is applied to the same two axes. If
                        // TryCarry fails, the anchor carries no orientation.
                        if (vTransform != null &&
                            f.Cam.Picture.TryCarry(
                                vessel, ToD(foundVessel.CoMD),
                                foundVessel.transform.rotation,
                                out sourceWorld, out fromSource))
                        {
                            orientForward = ToD(fromSource * vTransform.up);
                            orientUp = ToD(fromSource * - vTransform.forward);
                            haveOrientation = true;
                        }
                    }
                    break;

                case AnchorKind.Surface:
                    CelestialBody body = FlightGlobals.GetBodyByName(a.Body);
                    if (body == null)
                    {
                        return false;
                    }
                    // A site on a body the camera's picture hides has no anchor.
                    if (f.Cam.Picture.HidesBody(body))
                    {
                        return false;
                    }
                    // Latitude, longitude and altitude are converted to a live world point.
                    // OnDrawnBody then moves that point with the body as the picture drew it.
                    world = ToD(body.GetWorldSurfacePosition(
                        a.Latitude, a.Longitude, a.Altitude));
                    world = OnDrawnBody(f.Cam.Picture, body, world);
                    break;

                case AnchorKind.Kinematic:
                    // Kinematic anchors carry no radius and no orientation, so only the spec's
                    // margin sizes them.
                    if (!TryKinematic(a, f.Eye, f.Cam.Picture, out world))
                    {
                        return false;
                    }
                    break;
            }

            FrameProjection p = CommandCameraMath.Project(
                f.Eye, f.Forward, f.Up, f.M00, f.M11, f.M02, f.M12, f.Width, f.Height, world);
            // The apparent size uses the object's radius plus the spec's margin at the projected
            // distance. A kinematic anchor with MarginM 10 is sized as a 10 m sphere.
            double apparent = CommandCameraMath.ApparentRadiusPx(
                radius + a.MarginM, p.Distance, f.Fov, f.Height);

            r = Result(owner, a, p, p.Distance, apparent);
            r.Observed = observed;

            // Orientation is reported only when the spec asks for it and some branch found axes.
            // Both axes are given in camera space.
            if (a.Orientation && haveOrientation)
            {
                r.HasOrientation = true;
                r.Forward = CommandCameraMath.ToCameraSpace(orientForward.Normalized, f.Forward, f.Up);
                r.Up = CommandCameraMath.ToCameraSpace(orientUp.Normalized, f.Forward, f.Up);
            }

            if (a.Occlusion || observed)
            {
                r.HasOcclusion = true;
                // For a rig-located vessel the drawn-body test is skipped and lightTimeHidden
                // stands in for it. Every other anchor tests drawn bodies and then the physics
                // ray.
                r.Occluded = exactSubject
                    ? lightTimeHidden || Hidden(f, world, occludePart, occludeVessel, false, true)
                    : Hidden(f, world, occludePart, occludeVessel, true, true);
            }

            return true;
        }

        /// <summary>
        /// Copies the projection fields. Distance is passed in separately so that direction anchors
        /// can report NaN rather than the projection's distance.
        /// </summary>
        private static AnchorResult Result(
            string owner, AnchorSpec a, FrameProjection p,
            double distance, double apparent)
        {
            var r = new AnchorResult();
            r.Id = a.Id;
            r.Owner = owner;
            r.X = p.X;
            r.Y = p.Y;
            r.InFrame = p.InFrame;
            r.Behind = p.Behind;
            r.DistanceM = distance;
            r.ApparentRadiusPx = apparent;
            r.AngleOffAxisDeg = p.AngleOffAxisDeg;
            return r;
        }

        /// <summary>
        /// Places a kinematic anchor, either a surface point or a Kepler path about a named body.
        /// The world position is found at the instant its light left it when light speed is finite,
        /// and at the current instant otherwise. Returns false whenever a step fails.
        /// </summary>
        private static bool TryKinematic(
            AnchorSpec a, DVec3 eye, PicturePass picture, out DVec3 world)
        {
            world = default(DVec3);
            CelestialBody body = FlightGlobals.GetBodyByName(a.Body);
            if (body == null)
            {
                return false;
            }
            // Takes a snapshot of body kinematics. A body the snapshot does not know drops the
            // anchor.
            KinematicsWorld snapshot = KinematicsWorld.Now();
            KinematicsBody kb = snapshot.Of(body);
            if (!kb.Known)
            {
                return false;
            }
            // Surface motion needs no path. Any other motion builds its path once and records it
            // on the spec: Conic from orbital elements, anything else from a position and
            // velocity. A failed build is remembered too and is not retried for that spec.
            if (a.Motion != AnchorMotion.Surface)
            {
                if (!a.PathTried)
                {
                    a.PathTried = true;
                    a.PathOk = a.Motion == AnchorMotion.Conic
                        ? KeplerPath.TryFromElements(
                            a.Inclination, a.Eccentricity, a.SemiMajorAxis, a.Lan,
                            a.ArgumentOfPeriapsis, a.MeanAnomalyAtEpoch, a.Epoch, kb.Mu,
                            out a.Path)
                        : KeplerPath.TryFromState(
                            a.Position, a.Velocity, a.Ut, kb.Mu, out a.Path, kb.Radius);
                }
                if (!a.PathOk)
                {
                    return false;
                }
            }

            ZupFrame zup = snapshot.Zup;
            double now = Planetarium.GetUniversalTime();

            // With a finite light speed an anchor that is placed at the light instant is solved
            // for the time its light left it.
            double untilUt = now;
            double? speed = LightTime.LightSpeed;
            var solveSpin = default(BodySpin);
            // The solve runs only with a finite light speed and a motion that is not Surface.
            if (speed.HasValue && AnchorRules.PlacedAtLightInstant(a.Motion))
            {
                // The body the camera is currently near is found from the eye position.
                CelestialBody camBody = FlightGlobals.getMainBody(
                    new Vector3d(eye.X, eye.Y, eye.Z));
                if (camBody == null)
                {
                    return false;
                }
                KeplerBodyTree inertial = KeplerBodyTree.World;
                // The solve works in the frame of the nearest body that is an ancestor of both the
                // camera's body and the anchor's body.
                int frame = PastInstant.CommonAncestor<KeplerBodyTree>(
                    ref inertial, camBody.flightGlobalsIndex, body.flightGlobalsIndex);
                CelestialBody onFrame = inertial.Body(frame);
                if (onFrame == null)
                {
                    return false;
                }

                solveSpin = CommandCameraRig.SpinOf(camBody);
                BodyMotion pathMotion = BodyMotion.OnPath(body, a.Path, zup);
                double pathSpeed = CommandCameraForecast.SpeedBound(
                    pathMotion, onFrame, double.NaN, double.NaN);
                double lowestRadiusM;
                double highestRadiusM;
                bool hasRadii = a.Path.TryRadii(out lowestRadiusM, out highestRadiusM);
                // A turning-speed bound is added whenever the path has no radii, the spin does not
                // turn, or the path's lowest radius is below the spin's top radius. A NaN lowest
                // radius fails the >= test, so it also adds the bound.
                if (!hasRadii || !solveSpin.Turns || !(lowestRadiusM >= solveSpin.TopRadiusM))
                {
                    pathSpeed += PastInstant.TurnSpeedBoundAbout(
                        in solveSpin, body.flightGlobalsIndex, pathSpeed,
                        double.PositiveInfinity, hasRadii ? highestRadiusM : double.NaN,
                        (eye - ToD(camBody.position)).Magnitude, speed.Value, 0.0);
                }

                var solving = new KinematicPath
                {
                    Spec = a,
                    Body = kb,
                    Zup = zup,
                    Tree = inertial,
                    BodyIndex = body.flightGlobalsIndex,
                    Frame = frame,
                    Spin = solveSpin,
                    T = now
                };
                // The solve searches back from now for the emission instant and writes it to
                // untilUt. Any status other than Found drops the anchor.
                if (PastInstant.Solve(
                        ref solving, eye - ToD(onFrame.position), now, speed.Value, pathSpeed,
                        double.NegativeInfinity, now, out untilUt) != PastStatus.Found)
                {
                    return false;
                }

                // A body the picture hides or draws takes the path's own position at the found
                // instant.
                double drawnDt;
                DVec3 drawnCentre;
                // For a body the picture hides or draws, the solved path position relative to the
                // common frame body is used directly, and OnDrawnBody is not applied.
                if (picture.HidesBody(body) ||
                    picture.TryDrawnBody(body, out drawnCentre, out drawnDt))
                {
                    DVec3 onSurface;
                    if (!solving.TryAt(untilUt, out onSurface))
                    {
                        return false;
                    }
                    world = ToD(onFrame.position) + onSurface;
                    return true;
                }
            }
            else if (speed.HasValue && picture.HidesBody(body))
            {
                return false;
            }

            DVec3 inertialPosition;
            // Reached for every remaining case. untilUt is now unless the solve above ran.
            if (!KinematicAt(a, in kb, untilUt, out inertialPosition))
            {
                return false;
            }
            // The position is rotated by solveSpin between untilUt and now. solveSpin is still its
            // default when no solve ran.
            DVec3 bodyFixed = PastInstant.Turned(
                in solveSpin, body.flightGlobalsIndex,
                zup.ToWorld(inertialPosition), false, untilUt, now);
            world = OnDrawnBody(picture, body, ToD(body.position) + bodyFixed);
            return true;
        }

        // A surface point carried by the limb sphere the camera drew, so a receiver smaller than
        // the frame shows its baked terrain bent round the rim rather than truncated at it.
        private static DVec3 OnDrawnBody(PicturePass picture, CelestialBody b, DVec3 live)
        {
            DVec3 center;
            double dt;
            // When the picture did not draw this body, the live point is returned unchanged.
            if (!picture.TryDrawnBody(b, out center, out dt))
            {
                return live;
            }
            // The body-relative offset is carried onto the drawn centre, using the body's spin
            // over the picture's time difference dt.
            return CommandCameraMath.CarriedByBody(
                live - ToD(b.position), center,
                CommandCameraOcclusion.Spin(b), dt);
        }

        /// <summary>
        /// Gives the body-relative inertial position at ut, either from the body's surface model or
        /// from the cached path. Velocity is computed but discarded.
        /// </summary>
        private static bool KinematicAt(AnchorSpec a, in KinematicsBody kb, double ut,
                                        out DVec3 rel)
        {
            DVec3 velocity;
            if (a.Motion == AnchorMotion.Surface)
            {
                rel = kb.SurfaceAt(a.Latitude, a.Longitude, a.Altitude, ut, out velocity);
                return true;
            }
            return a.Path.TryAt(ut, out rel, out velocity);
        }

        // The docking face of a loaded part, expressed in the part's own frame.
        private static bool HiddenPartFace(
            uint partPid, out Vector3 at, out Quaternion turn)
        {
            at = Vector3.zero;
            turn = Quaternion.identity;
            Part part;
            if (!FlightGlobals.FindLoadedPart(partPid, out part) ||
                part == null || part.transform == null)
            {
                return false;
            }
            Transform face = DockingFace(part);
            if (face == null)
            {
                return false;
            }
            // Dividing out the part's rotation expresses the face in the part's own frame. A face
            // 1 m along the part's +Y gives at = (0, 1, 0) whatever the part's world rotation.
            Quaternion inv = Quaternion.Inverse(part.transform.rotation);
            at = inv * (face.position - part.transform.position);
            turn = inv * face.rotation;
            return true;
        }

        /// <summary>
        /// Uses the first module implementing ModuleDockingNode. Returns null when there is no such
        /// module or it has no node transform.
        /// </summary>
        private static Transform DockingFace(Part part)
        {
            ModuleDockingNode port = part.FindModuleImplementing<ModuleDockingNode>();
            return port != null && port.nodeTransform != null ? port.nodeTransform : null;
        }

        /// <summary>
        /// Resolves an inertial unit bearing for a direction anchor from an explicit vector, the
        /// subject vessel's orbit, its first manoeuvre node, the sun, its target or its relative
        /// velocity. Returns false when the subject or what it needs is missing, not admitted, or
        /// gives a near-zero vector.
        /// </summary>
        private static bool TryDirection(
            AnchorSpec a, AnchorRegistry registry, PicturePass picture, out DVec3 dir)
        {
            dir = default(DVec3);

            // An explicit vector is sent as it is.
            if (a.HasVector)
            {
                // The Y and Z components are swapped on the way in, as they are for the orbital
                // directions below.
                dir = new DVec3(a.VectorX, a.VectorZ, a.VectorY).Normalized;
                return true;
            }

            Vessel vessel = null;
            // A vessel id of zero means the active vessel. Any other id goes through the registry
            // when there is one.
            if (a.Vessel != 0)
            {
                uint subject = registry != null ? registry.Resolve(a.Vessel) : a.Vessel;
                FlightGlobals.FindVessel(subject, out vessel);
            }
            else
            {
                vessel = FlightGlobals.ActiveVessel;
            }
            if (vessel == null)
            {
                return false;
            }
            // With a finite light speed an unloaded vessel gives no bearing.
            bool lightHolds = LightTime.LightSpeed.HasValue;
            if (lightHolds && !vessel.loaded)
            {
                return false;
            }
            // Nor does a vessel the camera's picture hides.
            if (picture.Hides(vessel))
            {
                return false;
            }

            Orbit orbit = vessel.orbit;
            DVec3 origin = ToD(vessel.packed ? vessel.GetWorldPos3D() : vessel.CoMD);

            switch (a.Direction)
            {
                case AnchorDirection.Prograde:
                case AnchorDirection.Retrograde:
                case AnchorDirection.Normal:
                case AnchorDirection.Antinormal:
                case AnchorDirection.RadialIn:
                case AnchorDirection.RadialOut:
                    if (orbit == null)
                    {
                        return false;
                    }
                    // normal is pos × vel and radialOut is prograde × normal. For a circular
                    // prograde orbit, radialOut points away from the body.
                    DVec3 pos = new DVec3(orbit.pos.x, orbit.pos.y, orbit.pos.z);
                    DVec3 vel = new DVec3(orbit.vel.x, orbit.vel.y, orbit.vel.z);
                    DVec3 prograde = vel.Normalized;
                    DVec3 normal = DVec3.Cross(pos, vel).Normalized;
                    DVec3 radialOut = DVec3.Cross(prograde, normal).Normalized;

                    DVec3 chosen;
                    switch (a.Direction)
                    {
                        case AnchorDirection.Prograde: chosen = prograde; break;
                        case AnchorDirection.Retrograde: chosen = prograde * -1.0; break;
                        case AnchorDirection.Normal: chosen = normal; break;
                        case AnchorDirection.Antinormal: chosen = normal * -1.0; break;
                        case AnchorDirection.RadialOut: chosen = radialOut; break;
                        default: chosen = radialOut * -1.0; break;
                    }
                    // Y and Z are swapped when the chosen orbital vector leaves the orbit's frame.
                    dir = new DVec3(chosen.X, chosen.Z, chosen.Y);
                    break;

                case AnchorDirection.Maneuver:
                    PatchedConicSolver solver = vessel.patchedConicSolver;
                    if (solver == null || solver.maneuverNodes == null ||
                        solver.maneuverNodes.Count == 0 || orbit == null)
                    {
                        return false;
                    }
                    // Only the first manoeuvre node is used.
                    Vector3d burn = solver.maneuverNodes[0].GetBurnVector(orbit);
                    dir = ToD(burn);
                    break;

                case AnchorDirection.Sun:
                    CelestialBody star = Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
                    if (star == null)
                    {
                        return false;
                    }
                    // The sun's bearing is measured from the vessel's position, not from the
                    // camera.
                    dir = ToD(star.position) - origin;
                    break;

                case AnchorDirection.Target:
                    ITargetable target = vessel.targetObject;
                    if (target == null || target.GetTransform() == null)
                    {
                        return false;
                    }
                    // The target has to share the vessel's light-time state.
                    if (lightHolds && target.GetVessel() != null && !target.GetVessel().loaded)
                    {
                        return false;
                    }
                    // Nor may a target the source's own camera cannot see become a bearing.
                    if (picture.Hides(target.GetVessel()))
                    {
                        return false;
                    }
                    dir = ToD(target.GetTransform().position) - origin;
                    break;

                case AnchorDirection.TargetRelativeVelocity:
                    ITargetable rel = vessel.targetObject;
                    if (rel == null)
                    {
                        return false;
                    }
                    if (lightHolds && rel.GetVessel() != null && !rel.GetVessel().loaded)
                    {
                        return false;
                    }
                    if (picture.Hides(rel.GetVessel()))
                    {
                        return false;
                    }
                    // The vessel's orbital velocity minus the target's. Matched velocities produce
                    // a near-zero vector, which the magnitude check below rejects.
                    dir = ToD(vessel.obt_velocity) - ToD(rel.GetObtVelocity());
                    break;

                default:
                    return false;
            }

            // Vectors shorter than 1e-9 cannot be normalised meaningfully, so the anchor is
            // dropped instead.
            if (dir.Magnitude < 1.0e-9)
            {
                return false;
            }
            dir = dir.Normalized;
            return true;
        }

        // Whether a drawn body or a collider lies between the eye and the point.
        private static bool Hidden(Frame f, DVec3 point, Part ignorePart, Vessel ignoreVessel,
                                   bool bodies, bool physics)
        {
            // Drawn bodies are tested first. The trailing −1 is passed as the body index not to
            // skip.
            if (bodies && DrawnSpheres.Blocked(
                    f.Eye, point, f.BodyCentres, f.BodyRadii, f.BodyCount, -1))
            {
                return true;
            }

            DVec3 d = point - f.Eye;
            double dist = d.Magnitude;
            // A point 6000 m away gets no ray and is judged by bodies alone. A point 0.3 m away is
            // never hidden by colliders.
            if (!physics || dist <= RayStopShortM || dist > PhysicsRayMaxM)
            {
                return false;
            }

            var origin = new Vector3((float)f.Eye.X, (float)f.Eye.Y, (float)f.Eye.Z);
            var direction = new Vector3((float)(d.X / dist), (float)(d.Y / dist), (float)(d.Z / dist));
            // RaycastAll does not guarantee hit order, so every hit is examined until one
            // qualifies as a blocker.
            RaycastHit[] hits = Physics.RaycastAll(
                origin, direction, (float)dist - RayStopShortM,
                OcclusionLayers, QueryTriggerInteraction.Ignore);

            for (int i = 0; i < hits.Length; i++)
            {
                Collider c = hits[i].collider;
                if (c == null)
                {
                    continue;
                }
                // Colliders are attributed to the nearest Part up their hierarchy. A collider with
                // no Part, such as scenery, blocks at once.
                Part hitPart = c.GetComponentInParent<Part>();
                if (hitPart != null)
                {
                    // The anchored part, or the anchored vessel, does not hide itself.
                    if (hitPart == ignorePart ||
                        (ignoreVessel != null && hitPart.vessel == ignoreVessel))
                    {
                        continue;
                    }
                    // A part of the camera's own vessel does not hide the anchor.
                    if (f.Cam.OwnsPart(hitPart))
                    {
                        continue;
                    }
                    // Nor does a vessel the camera's picture hides.
                    if (f.Cam.Picture.Hides(hitPart.vessel))
                    {
                        continue;
                    }
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Approximates a part's radius as half the diagonal of the world-space box enclosing its
        /// enabled, non-particle renderers. For a 2×2×2 box the extents are (1, 1, 1), giving a
        /// radius of about 1.732. A part with no such renderer gets 0, which is cached too.
        /// </summary>
        private double PartRadius(Part part)
        {
            float now = UnityEngine.Time.unscaledTime;
            KeyValuePair<float, double> cached;
            if (_partRadii.TryGetValue(part.persistentId, out cached) && now - cached.Key < RadiusRefreshSeconds)
            {
                return cached.Value;
            }

            double radius = 0.0;
            List<Renderer> renderers = part.FindModelComponents<Renderer>();
            if (renderers != null && renderers.Count > 0)
            {
                bool any = false;
                // The box is seeded from the first counted renderer rather than the default empty
                // bounds, which sit at the origin and would stretch the union toward it.
                UnityEngine.Bounds box = new UnityEngine.Bounds();
                for (int i = 0; i < renderers.Count; i++)
                {
                    Renderer r = renderers[i];
                    if (r == null || !r.enabled)
                    {
                        continue;
                    }
                    // Particle emitters register as renderers but say where the engine emits, not
                    // what the part is, so they do not count.
                    if (r is ParticleSystemRenderer)
                    {
                        continue;
                    }
                    if (!any)
                    {
                        box = r.bounds;
                        any = true;
                    }
                    else
                    {
                        box.Encapsulate(r.bounds);
                    }
                }
                if (any)
                {
                    radius = box.extents.magnitude;
                }
            }

            _partRadii[part.persistentId] = new KeyValuePair<float, double>(now, radius);
            return radius;
        }

        /// <summary>
        /// Returns a cached radius until its expiry time. Otherwise it bounds the loaded part
        /// positions around the given centre with padding and a floor, takes the larger of that and
        /// the deployable reach, and caches the result with a 0.1 s or 0.5 s lifetime.
        /// </summary>
        private double VesselRadius(Vessel v, DVec3 com)
        {
            float now = UnityEngine.Time.unscaledTime;
            KeyValuePair<float, double> cached;
            if (_vesselRadii.TryGetValue(v.persistentId, out cached) && now < cached.Key)
            {
                return cached.Value;
            }

            _partScratch.Clear();
            // An unloaded vessel contributes no positions, so it gets MinVesselRadius unless
            // deployable reach is larger.
            if (v.loaded && v.parts != null)
            {
                for (int i = 0; i < v.parts.Count; i++)
                {
                    Part p = v.parts[i];
                    if (p != null && p.transform != null)
                    {
                        _partScratch.Add(ToD(p.transform.position));
                    }
                }
            }

            double radius = _partScratch.Count > 0
                ? CommandCameraMath.BoundingRadius(_partScratch, com, PartPad, MinVesselRadius)
                : MinVesselRadius;
            // Deployable parts can reach beyond the part positions.
            radius = Math.Max(radius, _canopies.Reach(v, com, null));

            float next = now + (_canopies.Unfolding ? UnfoldingRefreshSeconds : RadiusRefreshSeconds);
            _vesselRadii[v.persistentId] = new KeyValuePair<float, double>(next, radius);
            return radius;
        }

        private static DVec3 ToD(Vector3d v) { return new DVec3(v.x, v.y, v.z); }
        private static DVec3 ToD(Vector3 v) { return new DVec3(v.x, v.y, v.z); }

        // An anchored path as the light-instant solver samples it.
        private struct KinematicPath : IPastPath
        {
            public AnchorSpec Spec;
            public KinematicsBody Body;
            public ZupFrame Zup;
            public KeplerBodyTree Tree;
            public int BodyIndex;
            public int Frame;
            public BodySpin Spin;
            public double T;

            /// <summary>
            /// Gives the path's position at ut relative to the common frame. It adds the anchor
            /// body's position about that frame at ut to the body-relative point, rotated by Spin
            /// between ut and T.
            /// </summary>
            public bool TryAt(double ut, out DVec3 position)
            {
                position = default(DVec3);
                DVec3 rel;
                if (!KinematicAt(Spec, in Body, ut, out rel))
                {
                    return false;
                }
                DVec3 about;
                // Fails when the body tree cannot place the anchor's body relative to the common
                // frame at ut.
                if (!PastInstant.TryAbout<KeplerBodyTree>(ref Tree, BodyIndex, Frame, ut, out about))
                {
                    return false;
                }
                position = about + PastInstant.Turned(
                    in Spin, BodyIndex, Zup.ToWorld(rel), false, ut, T);
                return true;
            }
        }

        /// <summary>
        /// Copied by value into each TryProject and Hidden call. The body arrays are shared
        /// references to the projector's scratch arrays.
        /// </summary>
        private struct Frame
        {
            public KerbcastCamera Cam;
            public IAnchorRig Rig;
            public AnchorRegistry Registry;
            public DVec3 Eye;
            public DVec3 Forward;
            public DVec3 Up;
            public double M00, M11, M02, M12;
            public int Width, Height;
            public double Fov;
            // Bodies this frame drew.
            public DVec3[] BodyCentres;
            public double[] BodyRadii;
            public int BodyCount;
        }
    }
}
