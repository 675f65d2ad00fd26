using System;
using System.Collections.Generic;
using UnityEngine;

namespace Kerbcast
{
    /// <summary>
    /// Draws camera-attached craft where their light has reached this camera,
    /// without letting that picture decide anything physical.
    ///
    /// A live craft and its past picture are separate jobs on separate layers.
    /// During the flight-scene cull, the live craft is hidden and solved stand-ins
    /// are added in their place. The stand-ins are ordinary renderers on the local
    /// layers. The scaled layer then moves selected bodies, and both changes are
    /// restored after their layers.
    /// </summary>
    internal sealed class PicturePass
    {
        /// <summary>The log prefix.</summary>
        private const string Tag = "[Kerbcast][PICTURE]";

        /// <summary>The smallest radius reported for a located craft, metres.</summary>
        private const double MinRadiusM = 2.0;

        /// <summary>Margin added to the spread of a lens built for this frame, metres.</summary>
        private const double SpreadPadM = 0.5;

        /// <summary>Seconds between measured-cost log lines.</summary>
        private const float CostLogSeconds = 10f;

        /// <summary>The most body plans kept at once; the least recently used one is evicted.</summary>
        private const int MaxBodyPlans = 32;

        /// <summary>Body reads the shared pool grants per frame.</summary>
        private const int FrameBudget = 4096;

        /// <summary>Body reads one lens may take from the pool per frame.</summary>
        private const int LensBudget = 2048;

        /// <summary>The fewest reads a body search is granted, even once the lens's grant is spent.</summary>
        private const int MinBodyReads = 2;

        private readonly Func<Vessel>  _craft;   // whose picture this lens is, or null: the target's
        private readonly Func<Vector3> _eye;     // the observer's point, where its light can arrive
        private readonly Func<Camera>  _view;    // the view that sets the sight line, or null for none
        private readonly Func<RenderTexture> _target; // where that view draws, or null

        private readonly CraftHider _hider;
        private readonly CraftStandIns _standIns;

        private PictureLens _lens;
        private int _scaledDepth;
        private readonly HashSet<uint> _walked = new HashSet<uint>();
        private DVec3[] _bodies = Array.Empty<DVec3>();
        private int _lensFrame = -1;

        private readonly List<MovedBody> _moved = new List<MovedBody>();
        private readonly MaterialPropertyBlock _afgBlock = new MaterialPropertyBlock();
        private readonly PartOwners _owners = new PartOwners();
        private int _ownersFrame = -1;
        private static readonly LensSightsTable s_lenses = new LensSightsTable();
        private static readonly Dictionary<long, BodyPlan> s_bodies = new Dictionary<long, BodyPlan>();
        private static readonly BodyReadPool s_reads = new BodyReadPool(FrameBudget, LensBudget);
        private static readonly int AfgOffsetId = Shader.PropertyToID("_OffsetTransform");

        private sealed class BodyPlan
        {
            private DVec3[] _centre = Array.Empty<DVec3>();
            private double[] _dt = Array.Empty<double>();
            private bool[] _moves = Array.Empty<bool>();
            private bool[] _hidden = Array.Empty<bool>();
            private BodyTrace[] _traces = Array.Empty<BodyTrace>();
            private double _t = double.NaN;
            private double _c;
            private DVec3 _point;
            private long _generation;
            private int _lensBody = -1;
            private int _first;
            private double[] _trackStart = Array.Empty<double>();
            private double[] _trackLast = Array.Empty<double>();

            public int UsedFrame;
            public int Moved { get; private set; }
            public int Hidden { get; private set; }

            /// <summary>
            /// Exact equality is intended: any change in the instant, the light speed, the history
            /// generation, the lens body or the lens point makes the cached plan stale and forces a
            /// full re-solve.
            /// </summary>
            public bool IsFor(PictureLens lens, double c, long generation) =>
                lens.Ut == _t && c == _c && generation == _generation &&
                lens.Body.flightGlobalsIndex == _lensBody &&
                lens.Point.X == _point.X && lens.Point.Y == _point.Y && lens.Point.Z == _point.Z;

            public void Begin(PictureLens lens, double c, long generation, int count)
            {
                int body = lens.Body.flightGlobalsIndex;
                // Traces are cached walks relative to one lens body, one light speed and one
                // history generation; if any of these changes they are reset, while a change of
                // instant or point alone keeps them for reuse.
                if (c != _c || generation != _generation || body != _lensBody)
                {
                    foreach (BodyTrace trace in _traces) trace?.Reset();
                }
                _t = lens.Ut;
                _c = c;
                _generation = generation;
                _lensBody = body;
                _point = lens.Point;
                // Arrays grow only; a smaller body count reuses the larger arrays, and the flags
                // are cleared over their whole length so indices past the count never report a
                // move or a hide.
                if (_moves.Length < count)
                {
                    _centre = new DVec3[count];
                    _dt = new double[count];
                    _moves = new bool[count];
                    _hidden = new bool[count];
                    // Resize keeps existing traces so their cached walks survive growth; the new
                    // slots stay null until Trace creates them.
                    Array.Resize(ref _traces, count);
                }
                Array.Clear(_moves, 0, _moves.Length);
                Array.Clear(_hidden, 0, _hidden.Length);
                Moved = Hidden = 0;
            }

            /// <summary>
            /// A trace is created lazily on first use; an index outside the array gives null, which
            /// callers treat as "skip this body".
            /// </summary>
            public BodyTrace Trace(int index) =>
                index < 0 || index >= _traces.Length ? null :
                (_traces[index] ?? (_traces[index] = new BodyTrace(1024)));

            /// <summary>
            /// Notes where each body's recorded track starts and ends, and revises the
            /// traces of the bodies below a body whose track extent changed, over the
            /// interval that changed.
            /// </summary>
            public void ReadTracks(LightHistory ring, List<CelestialBody> bodies)
            {
                int n = bodies.Count;
                if (_trackStart.Length < n)
                {
                    int was = _trackStart.Length;
                    Array.Resize(ref _trackStart, n);
                    Array.Resize(ref _trackLast, n);
                    for (int i = was; i < n; i++)
                    {
                        // NaN marks "no track seen yet", so a body's first recorded track counts
                        // as a gained extent and revises the traces below it.
                        _trackStart[i] = _trackLast[i] = double.NaN;
                    }
                }
                bool offKepler = ring.BodiesOffKepler > 0;
                for (int b = 0; b < n; b++)
                {
                    // Tracks are read only while some body is off its conic; otherwise every
                    // extent becomes NaN, which counts as the track being given up.
                    HistoryTrack track = offKepler ? ring.Track(LightHistory.BodyKey(b)) : null;

                    // The extent the track covers: from where it is first known, but
                    // not before the history's floor, to its last sample.
                    double from = double.NaN;
                    double to = double.NaN;
                    if (track != null && track.HasEntries)
                    {
                        // The start is clamped to the history floor, because samples before the
                        // floor are no longer usable even when the track claims them.
                        from = Math.Max(track.StartUt, ring.FloorUt);
                        to = track.Last.Ut;
                    }

                    double beganFrom = _trackStart[b];
                    double beganTo = _trackLast[b];
                    _trackStart[b] = from;
                    _trackLast[b] = to;

                    // The interval that changed: the whole extent where the track was
                    // gained or given up, else the part either extent reached beyond
                    // the other.
                    double lo = double.PositiveInfinity;
                    double hi = double.NegativeInfinity;
                    // Exactly one side NaN means the track appeared or vanished; lo is set to the
                    // known start and hi stays at negative infinity.
                    if (double.IsNaN(from) != double.IsNaN(beganFrom))
                    {
                        lo = double.IsNaN(from) ? beganFrom : from;
                    }
                    else if (!double.IsNaN(from))
                    {
                        // A later start moves hi up to the new start, so the part now cut off is
                        // revised; an earlier start lowers lo to cover the newly gained part.
                        if (from > beganFrom) hi = from; else if (from < beganFrom) lo = from;
                        // A changed end revises from the earlier of the two ends onward. For
                        // example, an end moving from 100 to 120 gives lo = 100.
                        if (to != beganTo) lo = Math.Min(lo, Math.Min(to, beganTo));
                    }
                    // Nothing is revised when both bounds are untouched, that is, when the extent
                    // is unchanged.
                    if (!double.IsPositiveInfinity(lo) || !double.IsNegativeInfinity(hi))
                    {
                        for (int i = 0; i < n && i < _traces.Length; i++)
                        {
                            // Below includes the body itself, so its own trace is revised along
                            // with those of every body that orbits it.
                            if (_traces[i] != null && Below(bodies, i, b))
                            {
                                _traces[i].Revise(lo, hi);
                            }
                        }
                    }
                }
            }

            /// <summary>Whether body <paramref name="i"/> orbits (transitively) body <paramref name="b"/>.</summary>
            private static bool Below(List<CelestialBody> bodies, int i, int b)
            {
                CelestialBody body = bodies[i];
                CelestialBody target = bodies[b];
                // The walk is capped at 16 levels, and a body that is its own reference body ends
                // it, so a cyclic or self-parented tree cannot loop forever.
                for (int depth = 0; depth < 16 && body != null; depth++)
                {
                    if (body == target) return true;
                    CelestialBody parent = body.referenceBody;
                    if (parent == body) break;
                    body = parent;
                }
                return false;
            }

            /// <summary>
            /// The index the next scan starts from, one further round the list each
            /// time, so a budget that ends scans early still reaches every body in turn.
            /// </summary>
            public int NextFirst(int count)
            {
                if (count <= 0) return 0;
                // The start index rotates by one each call, so with 5 bodies successive scans
                // begin at 1, 2, 3, 4, 0.
                _first = (_first + 1) % count;
                return _first;
            }

            public void Hide(int index)
            {
                // A repeated hide is ignored, so Hidden counts distinct bodies.
                if (index < 0 || index >= _hidden.Length || _hidden[index]) return;
                _hidden[index] = true;
                Hidden++;
            }

            public bool Hides(int index) =>
                index >= 0 && index < _hidden.Length && _hidden[index];

            public void Place(int index, DVec3 centre, double dt)
            {
                if (index < 0 || index >= _moves.Length) return;
                _centre[index] = centre;
                _dt[index] = dt;
                // Moved counts distinct bodies; placing the same body again only updates its
                // centre and dt.
                if (!_moves[index]) Moved++;
                _moves[index] = true;
            }

            public bool Moves(int index) =>
                index >= 0 && index < _moves.Length && _moves[index];

            public bool TryDrawn(int index, out DVec3 centre, out double dt)
            {
                bool drawn = Moves(index);
                centre = drawn ? _centre[index] : default(DVec3);
                dt = drawn ? _dt[index] : 0.0;
                return drawn;
            }
        }

        /// <summary>One body's edit, restored in reverse order after the layer.</summary>
        private struct MovedBody
        {
            public Transform Transform;
            public Vector3 Position, Scale;
            public Quaternion Rotation;

            /// <summary>The atmosphere renderer of <see cref="Transform"/>'s body, or null.</summary>
            public Renderer Afg;

            /// <summary>That renderer's <c>_OffsetTransform</c> as it stood before the move.</summary>
            public Vector4 AfgOffset;
        }

        /// <summary>The measured-cost counters behind the logged line.</summary>
        private static class Cost
        {
            private static int s_frame = -1;
            private static long s_frameTicks;
            private static int s_frameSolves;
            private static int s_frameShared;
            private static int s_frames;
            private static double s_sumMs, s_maxMs;
            private static long s_solves, s_shared;
            private static long s_frameBodyTicks;
            private static int s_framePlans, s_frameMoved, s_frameCarried, s_frameHidden, s_frameReads;
            private static double s_bodySumMs, s_bodyMaxMs;
            private static long s_plans, s_moved, s_carried, s_hidden, s_reads;
            private static float s_loggedAt;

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
                if (solved) s_frameSolves++; else s_frameShared++;
            }

            /// <summary>
            /// Closes the previous frame's totals on the first measurement of a new frame.
            /// </summary>
            private static void Touch()
            {
                int frame = Time.frameCount;
                if (frame == s_frame) return;
                EndFrame();
                s_frame = frame;
            }

            private static void EndFrame()
            {
                // s_frame starts at -1, so the first call only zeroes the counters and opens the
                // first frame.
                if (s_frame >= 0)
                {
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
                s_frameTicks = 0;
                s_frameSolves = s_frameShared = 0;
                s_frameBodyTicks = 0;
                s_framePlans = s_frameMoved = s_frameCarried = s_frameHidden = s_frameReads = 0;

                float now = Time.realtimeSinceStartup;
                // The line is written at most once per CostLogSeconds of real time and only after
                // at least one frame has been closed; the averages then restart.
                if (now - s_loggedAt < CostLogSeconds || s_frames == 0) return;
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                UnityEngine.Debug.Log(Tag + " cost over " + s_frames + " frames: meanMs=" +
                    (s_sumMs / s_frames).ToString("F4", inv) + " maxMs=" + s_maxMs.ToString("F4", inv) +
                    " solves/frame=" + ((double)s_solves / s_frames).ToString("F1", inv) +
                    " shared/frame=" + ((double)s_shared / s_frames).ToString("F1", inv) +
                    " lenses=" + s_lenses.Count +
                    " bodyMeanMs=" + (s_bodySumMs / s_frames).ToString("F4", inv) +
                    " bodyMaxMs=" + s_bodyMaxMs.ToString("F4", inv) +
                    " bodyLenses/frame=" + ((double)s_plans / s_frames).ToString("F1", inv) +
                    " bodiesMoved/lens=" + (s_plans > 0 ? (double)s_moved / s_plans : 0).ToString("F1", inv) +
                    " bodyReads/lens=" + (s_plans > 0 ? (double)s_reads / s_plans : 0).ToString("F1", inv) +
                    " bodySearchesCarried=" + s_carried + " bodiesHidden=" + s_hidden);
                s_loggedAt = now;
                s_frames = 0;
                s_sumMs = s_maxMs = 0;
                s_solves = s_shared = 0;
                s_bodySumMs = s_bodyMaxMs = 0;
                s_plans = s_moved = s_carried = s_hidden = s_reads = 0;
            }
        }

        public PicturePass(
            Func<Vessel>   craft,
            Func<Vector3>  eye,
            Func<Camera>   view,
            Func<RenderTexture> target = null)
        {
            _craft  = craft;
            _eye    = eye;
            _view   = view;
            _target = target;
            _hider  = new CraftHider(this);
            _standIns = new CraftStandIns(this);
        }

        /// <summary>The view this picture is drawn for, or null.</summary>
        internal Camera View => _view?.Invoke();

        internal RenderTexture Target => _target?.Invoke();

        /// <summary>Releases the stand-ins.</summary>
        public void Dispose() => _standIns.Dispose();

        /// <summary>Uses this frame's validated lens for all later queries.</summary>
        public void Place(PictureLens lens)
        {
            _lens = lens;
            // Recording the frame makes TryFrameLens use this lens for the rest of the frame and
            // not build its own.
            _lensFrame = Time.frameCount;
            LastRides = lens.Rides;
            _hider.LensPlaced();
        }

        /// <summary>
        /// Runs once before the cull, while the visibility the cull reads is
        /// in its scene state.
        /// </summary>
        public RigFrame Prepare()
        {
            if (!_hider.Prepare())
            {
                return RigFrame.Blank;
            }
            _standIns.Prepare(_hider);
            return RigFrame.Render;
        }

        /// <summary>Whether the rigs should hide <paramref name="v"/> this frame.</summary>
        public bool Hides(Vessel v) => _hider.Hides(v);

        /// <summary>Draws after the culler has filled each candidate's frustum flags.</summary>
        public void RigDraws(RigDrawn drawn) => _hider.RigDraws(drawn);

        /// <summary>
        /// Moves the bodies this camera's lens reaches to where their light left them,
        /// for the scaled-object layer, together with each body's atmosphere. Only the
        /// outermost call acts; the edit is undone in <see cref="AfterScaledLayer"/>.
        /// </summary>
        public void BeforeScaledLayer()
        {
            // The depth counter lets nested or repeated layer calls pair up; only the first call
            // edits transforms, and only the last AfterScaledLayer restores them, so a second pass
            // cannot record already-moved values as the originals.
            if (_scaledDepth++ > 0) return;
            if (!LightTime.LightSpeed.HasValue || !TryFrameLens(out PictureLens lens)) return;
            BodyPlan plan = BodiesFor(lens, LightTime.LightSpeed.Value);
            List<CelestialBody> bodies = FlightGlobals.Bodies;
            if (plan == null || (plan.Moved == 0 && plan.Hidden == 0) || bodies == null) return;
            for (int i = 0; i < bodies.Count; i++)
            {
                CelestialBody body = bodies[i];
                Transform tr = body != null && body.scaledBody != null
                    ? body.scaledBody.transform
                    : null;
                if (tr == null) continue;
                // The local transform is captured before any edit, so the restore puts back
                // exactly the scene's own values rather than rebuilding them from the body.
                MovedBody m = new MovedBody
                {
                    Transform = tr, Position = tr.localPosition,
                    Rotation = tr.localRotation, Scale = tr.localScale,
                };
                // A hidden body is shrunk to zero scale instead of being disabled, so its object
                // state is untouched and the restore only has to reset the scale.
                if (plan.Hides(body.flightGlobalsIndex))
                {
                    _moved.Add(m);
                    tr.localScale = Vector3.zero;
                    continue;
                }
                if (!plan.TryDrawn(body.flightGlobalsIndex, out DVec3 centre, out double dt)) continue;
                // The record is added before the move, so a later failure still leaves an entry
                // that AfterScaledLayer will restore.
                _moved.Add(m);
                tr.position = (Vector3)ScaledSpace.LocalToScaledSpace(new Vector3d(centre.X, centre.Y, centre.Z));
                if (body.rotates && body.bodyTransform != null)
                {
                    // Turned by the body's own spin over the time between the drawn
                    // instant and now.
                    Transform parent = tr.parent;
                    // The body turned through angular velocity times dt; dt is the drawn instant
                    // minus now, so it is negative for a past picture and the spin is wound back.
                    // For example, 0.001 rad/s over dt = -20 s gives a turn of -0.02 rad about the
                    // spin axis.
                    DQuat spin = DQuat.FromRotationVector(ToD(body.angularVelocity) * dt);
                    var turn = new Quaternion((float)spin.X, (float)spin.Y,
                        (float)spin.Z, (float)spin.W);
                    // The turn is applied on top of the parent's world rotation and the live body
                    // rotation, so the drawn body keeps the scene's frame and only gains the spin
                    // difference.
                    tr.rotation = turn * (parent != null ? parent.rotation : Quaternion.identity)
                        * body.bodyTransform.rotation;
                }
                Renderer afg = body.afg != null ? body.afg.GetComponent<Renderer>() : null;
                if (afg != null)
                {
                    // The atmosphere is placed from its offset, so it is set to follow
                    // the moved body.
                    afg.GetPropertyBlock(_afgBlock);
                    m.Afg = afg;
                    // The old offset is stored in the same record before it is overwritten, so the
                    // reverse loop can put it back.
                    m.AfgOffset = _afgBlock.GetVector(AfgOffsetId);
                    // MovedBody is a struct, so the copy in the list must be written back for the
                    // atmosphere fields to be kept.
                    _moved[_moved.Count - 1] = m;
                    _afgBlock.SetVector(AfgOffsetId, body.afg.transform.position);
                    afg.SetPropertyBlock(_afgBlock);
                }
            }
        }

        /// <summary>Undoes the body moves made in <see cref="BeforeScaledLayer"/>.</summary>
        public void AfterScaledLayer()
        {
            // Only the call that brings the depth back to zero restores; the reset to zero guards
            // against an unmatched After call driving the counter negative.
            if (--_scaledDepth > 0) return;
            _scaledDepth = 0;
            // The restore runs in reverse order of the edits, so if one transform was recorded
            // twice the earliest saved value is the one left in place.
            for (int i = _moved.Count - 1; i >= 0; i--)
            {
                MovedBody m = _moved[i];
                if (m.Afg != null)
                {
                    m.Afg.GetPropertyBlock(_afgBlock);
                    _afgBlock.SetVector(AfgOffsetId, m.AfgOffset);
                    m.Afg.SetPropertyBlock(_afgBlock);
                }
                // A transform destroyed since the move is skipped, but its atmosphere offset has
                // already been restored above.
                if (m.Transform == null) continue;
                m.Transform.localPosition = m.Position;
                m.Transform.localRotation = m.Rotation;
                m.Transform.localScale    = m.Scale;
            }
            // Clearing here means a later BeforeScaledLayer starts with an empty list and never
            // restores stale entries.
            _moved.Clear();
        }

        /// <summary>
        /// Whether the bodies stand anywhere but in their live places this frame.
        /// </summary>
        public bool MovesBodies()
        {
            if (!LightTime.LightSpeed.HasValue || !TryFrameLens(out PictureLens lens)) return false;
            BodyPlan plan = BodiesFor(lens, LightTime.LightSpeed.Value);
            return plan != null && (plan.Moved > 0 || plan.Hidden > 0);
        }

        /// <summary>
        /// Whether this picture leaves a body out of the scaled layer.
        /// </summary>
        public bool HidesBody(CelestialBody b)
        {
            if (b == null || !LightTime.LightSpeed.HasValue ||
                !TryFrameLens(out PictureLens lens))
            {
                return false;
            }
            BodyPlan plan = BodiesFor(lens, LightTime.LightSpeed.Value);
            return plan != null && plan.Hides(b.flightGlobalsIndex);
        }

        /// <summary>
        /// Where this picture has <paramref name="b"/>, and the time from now to the drawn
        /// instant; false where the body is drawn in its live place.
        /// </summary>
        public bool TryDrawnBody(CelestialBody b, out DVec3 centre, out double dt)
        {
            centre = default(DVec3);
            dt = 0.0;
            if (b == null || !LightTime.LightSpeed.HasValue ||
                !TryFrameLens(out PictureLens lens))
            {
                return false;
            }
            BodyPlan plan = BodiesFor(lens, LightTime.LightSpeed.Value);
            return plan != null && plan.TryDrawn(
                b.flightGlobalsIndex,
                out centre,
                out dt);
        }

        /// <summary>
        /// Every body's place in this frame's picture: drawn where a camera sees it,
        /// live where none does. A body the picture leaves out of the scaled layer is
        /// written with NaN centres.
        /// </summary>
        internal int DrawnBodies(ref DVec3[] centres, ref double[] radii)
        {
            List<CelestialBody> bodies = FlightGlobals.Bodies;
            if (bodies == null) return 0;
            if (centres == null || centres.Length < bodies.Count) centres = new DVec3[bodies.Count];
            if (radii == null || radii.Length < bodies.Count) radii = new double[bodies.Count];

            BodyPlan plan = LightTime.LightSpeed.HasValue && TryFrameLens(out PictureLens lens)
                ? BodiesFor(lens, LightTime.LightSpeed.Value) : null;
            for (int i = 0; i < bodies.Count; i++)
            {
                CelestialBody body = bodies[i];
                // The radius is shrunk very slightly, which keeps a point lying exactly on the
                // surface from counting as inside.
                radii[i] = body != null ? body.Radius * 0.9999999 : 0.0;
                // NaN centres mark bodies that are absent or hidden, so callers must test for NaN
                // and not use the value directly.
                if (body == null || (plan != null && plan.Hides(body.flightGlobalsIndex)))
                {
                    centres[i] = new DVec3(double.NaN, double.NaN, double.NaN);
                    continue;
                }
                // Bodies that are not moved fall back to their live position, so every slot is
                // written.
                if (plan == null ||
                    !plan.TryDrawn(body.flightGlobalsIndex, out centres[i], out double dt))
                {
                    centres[i] = ToD(body.position);
                }
            }
            return bodies.Count;
        }

        /// <summary>
        /// Before the local layers: hides the live craft and shows the stand-ins.
        /// </summary>
        public void BeforeLocalLayers()
        {
            _hider.Hide();
            _standIns.Show();
        }

        /// <summary>
        /// After both rendered layers: restores the live craft and withdraws the stand-ins.
        /// </summary>
        public void AfterLayers()
        {
            try { _hider.Restore(); }
            finally { _standIns.Restore(); }
        }

        /// <summary>
        /// Adds to <paramref name="into"/> the craft whose past picture may be in view,
        /// and returns how many were culled.
        /// </summary>
        internal int Candidates(
            in CullView view,
            RigDrawn rigDraws,
            CraftHider hider,
            List<uint> into)
        {
            if (!LightTime.LightSpeed.HasValue) return 0;
            List<CelestialBody> list = FlightGlobals.Bodies;
            if (list == null || !TryFrameLens(out PictureLens lens)) return 0;

            int lensBody = lens.Body.flightGlobalsIndex;
            LightHistory history = LightHistoryHost.History;
            // The buffer is reallocated only when the body count changes; missing bodies are
            // stored as NaN.
            if (_bodies.Length != list.Count) _bodies = new DVec3[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                CelestialBody body = list[i];
                _bodies[i] = body != null
                    ? ToD(body.position)
                    : new DVec3(double.NaN, double.NaN, double.NaN);
            }
            UnityEngine.QuaternionD uq = Planetarium.Rotation;
            DQuat lensAttitude = new DQuat(uq.x, uq.y, uq.z, uq.w);
            double now = Planetarium.GetUniversalTime();

            // The spread is the lens's own spread plus the larger of that and the shared lens
            // spread, so the cull margin is at least twice this lens's spread. For example, 3 own
            // and 5 shared give 8.
            double spread = lens.Spread + Math.Max(lens.Spread, s_lenses.SpreadOf(lens.Key));
            int skipped = 0;
            // Ids already in the list are seeded into the set, so repeated calls and duplicate
            // tracks add each craft at most once.
            _walked.Clear();
            for (int i = 0; i < into.Count; i++)
            {
                _walked.Add(into[i]);
            }

            foreach (HistoryTrack track in history.Tracks)
            {
                // Body tracks and tracks with pid 0 are not craft.
                if (track.IsBody || track.Pid == 0) continue;
                // Craft already drawn by a rig or by the scene are left out, so no craft is drawn
                // twice.
                if (rigDraws.Draws(track.Pid) || hider.SceneDraws(track.Pid) || _walked.Contains(track.Pid)) continue;
                if (PictureCull.Skip(history, track, now, view, lensAttitude, _bodies, LightTime.LightSpeed.Value, lensBody, spread))
                {
                    skipped++;
                    continue;
                }
                _walked.Add(track.Pid);
                into.Add(track.Pid);
            }
            return skipped;
        }

        /// <summary>
        /// Where a past thing is for this lens, and how large; live where the craft is
        /// loaded and not hidden. A marker needs <see cref="Drawn"/>.
        /// </summary>
        public OtherSight Locate(uint pid, out DVec3 world, out double radius)
        {
            world = default(DVec3);
            radius = MinRadiusM;
            if (!LightTime.LightSpeed.HasValue) return OtherSight.Live;
            // A loaded craft this pass does not hide is drawn live.
            if (FlightGlobals.FindVessel(pid, out Vessel v) &&
                v != null && v.loaded && !_hider.Hides(pid))
            {
                return OtherSight.Live;
            }
            // No past picture: the craft is not drawn.
            if (!TryFrameLens(out PictureLens lens) || !TrySee(pid, lens, out PastPicture seen))
            {
                return OtherSight.Unseen;
            }
            world = seen.World;
            // A non-positive size keeps the 2 m minimum radius; a positive size is also held to at
            // least 2 m.
            if (seen.SizeM > 0) radius = Math.Max(MinRadiusM, seen.SizeM);
            return OtherSight.Past;
        }

        /// <summary>
        /// Where the marker and offscreen indicator put <paramref name="v"/> this frame: the
        /// past picture where there is one, the vessel's own place where the craft is live,
        /// or hidden where neither holds.
        /// </summary>
        public Vector3? Drawn(Vessel v, Vector3 live)
        {
            // With no vessel the live point is returned, so callers always get a position rather
            // than null.
            if (v == null) return live;
            switch (Locate(v.persistentId, out DVec3 world, out _))
            {
                case OtherSight.Past:  return new Vector3((float)world.X, (float)world.Y, (float)world.Z);
                case OtherSight.Unseen: return null;
                default:               return live;
            }
        }

        /// <summary>
        /// Whether the craft's track in the history is still open and not a ghost.
        /// </summary>
        internal bool FliesOn(uint pid)
        {
            HistoryTrack track = LightHistoryHost.History.Track(LightHistory.CraftKey(pid));
            return track != null && !track.Ended && !track.IsGhost;
        }

        internal uint LastRides { get; private set; }
        internal Vessel Craft => _craft?.Invoke();
        internal DVec3 EyePoint()
        {
            Vector3 eye = _eye.Invoke();
            return new DVec3(eye.x, eye.y, eye.z);
        }
        internal bool TryLens(out PictureLens lens) => TryFrameLens(out lens);
        internal bool TryPast(uint pid, out PastPicture seen, out double lightS)
        {
            seen = default(PastPicture);
            lightS = double.PositiveInfinity;
            if (!TryFrameLens(out PictureLens lens) || !TrySee(pid, lens, out seen)) return false;
            // The light time is the lens instant minus the instant seen, so it is positive for a
            // past picture.
            lightS = lens.Ut - seen.Ut;
            return true;
        }

        public bool TryCarry(
            uint pid,
            DVec3 livePivot,
            Quaternion liveRotation,
            out DVec3 drawnPivot,
            out Quaternion turn)
        {
            drawnPivot = default(DVec3);
            turn = Quaternion.identity;
            if (!TryPast(pid, out PastPicture seen, out double lightS))
            {
                return false;
            }
            drawnPivot = seen.World;
            DQuat t = PictureBoundary.Turn(
                ToQ(liveRotation),
                ToQ(seen.Rotation));
            turn = new Quaternion((float)t.X, (float)t.Y, (float)t.Z, (float)t.W);
            return true;
        }

        public bool TryHiddenPart(
            uint partPid,
            out DVec3 world,
            out Quaternion rotation,
            out double radius)
        {
            world = default(DVec3);
            rotation = Quaternion.identity;
            radius = 0.0;
            if (partPid == 0 || !LightTime.LightSpeed.HasValue) return false;

            // Part owners are rebuilt once per frame from hidden, lingering and solved craft, so
            // every part query in a frame sees the same map.
            if (_ownersFrame != Time.frameCount)
            {
                _ownersFrame = Time.frameCount;
                _owners.Clear();
                foreach (uint pid in _hider.HiddenIds()) Own(pid);
                foreach (uint pid in _hider.Lingering.Pids) Own(pid);
                List<uint> solved = _standIns.Solved;
                for (int i = 0; i < solved.Count; i++) Own(solved[i]);
            }
            return _owners.TryOwner(partPid, out uint owner) &&
                TryDrawnPart(owner, partPid, out world, out rotation, out radius);
        }

        private void Own(uint pid)
        {
            // Craft without a past picture or without a part record contribute no owners.
            if (!TryPast(pid, out PastPicture seen, out _) || seen.Parts?.Parts == null)
            {
                return;
            }
            foreach (PartRecord part in seen.Parts.Parts)
            {
                _owners.Add(part.Pid, pid);
            }
        }

        private bool TryDrawnPart(
            uint pid,
            uint partPid,
            out DVec3 world,
            out Quaternion rotation,
            out double radius)
        {
            world = default(DVec3);
            rotation = Quaternion.identity;
            radius = 0.0;
            if (!TryPast(pid, out PastPicture seen, out _) || seen.Parts?.Parts == null)
            {
                return false;
            }
            foreach (PartRecord part in seen.Parts.Parts)
            {
                if (part.Pid != partPid) continue;
                DQuat q = ToQ(seen.Rotation);
                world = PictureBoundary.PartAt(
                    new DVec3(part.Px, part.Py, part.Pz),
                    new DVec3(
                        seen.Parts.ComX,
                        seen.Parts.ComY,
                        seen.Parts.ComZ),
                    seen.World,
                    q);
                // The part's stored rotation is local to its craft, so it is composed after the
                // craft's drawn rotation.
                rotation = seen.Rotation * new Quaternion(
                    part.Qx,
                    part.Qy,
                    part.Qz,
                    part.Qw);
                radius = part.RadiusM;
                return true;
            }
            return false;
        }

        private static DQuat ToQ(Quaternion q) => new DQuat(q.x, q.y, q.z, q.w);

        /// <summary>
        /// This frame's lens: the one placed for this frame, else one built once per frame
        /// from the craft and the observer's live point.
        /// </summary>
        private bool TryFrameLens(out PictureLens lens)
        {
            Vessel v = _craft?.Invoke();
            // A lens is built at most once per frame, and only when none was placed; with no
            // craft, the last lens is kept but fails the frame check below.
            if (v != null && _lensFrame != Time.frameCount)
            {
                Vector3 eye = _eye.Invoke();
                _lens = PictureLens.OnCraft(v, Planetarium.GetUniversalTime(),
                    new DVec3(eye.x, eye.y, eye.z));
                // The pad is added only to a lens built here; a placed lens keeps its own spread.
                if (_lens.Valid) _lens.Spread += SpreadPadM;
                _lensFrame = Time.frameCount;
            }
            lens = _lens;
            // A lens from an earlier frame never answers, even when it is valid.
            return lens.Valid && _lensFrame == Time.frameCount;
        }

        /// <summary>How a past craft is to be seen: the extent its light has reached (asking
        /// where it had been by then), and whether it could still be there.</summary>
        public bool TrySee(uint pid, PictureLens lens, out PastPicture seen)
        {
            uint ignored = pid;
            return TrySee(pid, ref ignored, false, lens, out seen);
        }

        public bool TrySeeSubject(uint subject, ref uint drawn, PictureLens lens, out PastPicture seen)
        {
            return TrySee(subject, ref drawn, true, lens, out seen);
        }

        private bool TrySee(
            uint pid,
            ref uint drawn,
            bool subject,
            PictureLens lens,
            out PastPicture seen)
        {
            seen = default(PastPicture);
            seen.Status = PastStatus.Unsolved;
            if (!LightTime.LightSpeed.HasValue || pid == 0)
                return false;
            List<CelestialBody> list = FlightGlobals.Bodies;
            if (list == null || !lens.Valid) return false;
            long t0 = System.Diagnostics.Stopwatch.GetTimestamp();

            LightHistory history = LightHistoryHost.History;
            UnityEngine.QuaternionD uq = Planetarium.Rotation;
            // This is the inverse of the planetarium rotation; the lens offset and the body tree
            // work in that frame, and its conjugate maps results back to world space.
            DQuat lensAttitude = new DQuat(uq.x, uq.y, uq.z, uq.w).Conjugate;
            DVec3 lensOffset = lensAttitude.Rotate(lens.Point - ToD(lens.Body.position));
            LensSights sights = s_lenses.For(lens.Key, lens.Ut);
            // Cover takes the lens instant and spread before solving; Solves is sampled around the
            // solve so the cost log can tell a fresh solve from a shared one.
            sights.Cover(lens.Ut, lens.Spread);
            long before = sights.Solves;
            // The body tree also reads the ring's tracks where bodies are off their conics.
            LensSight sight;
            int body;
            bool found;
            // When bodies are off their conics, the tree is wrapped so that positions come from
            // recorded tracks; the two branches differ only in the tree type.
            if (history.BodiesOffKepler > 0)
            {
                var bodies = new RingBodies<KeplerBodyTree>(
                    history, new KeplerBodyTree(list, lensAttitude));
                sight = See(sights, history, pid, ref drawn, subject, lens,
                    lensOffset, LightTime.LightSpeed.Value, ref bodies);
            }
            else
            {
                var bodies = new KeplerBodyTree(list, lensAttitude);
                sight = See(sights, history, pid, ref drawn, subject, lens,
                    lensOffset, LightTime.LightSpeed.Value, ref bodies);
            }
            seen.Status = sight.Status;
            body = sight.State.Body;
            found = sight.Found && body >= 0 && body < list.Count && list[body] != null;
            if (found)
            {
                DQuat toLive = lensAttitude.Conjugate;
                seen.Pid = sight.Pid;
                seen.Body = list[body];

                BodyPlan plan = BodiesFor(lens, LightTime.LightSpeed.Value);
                int frame = sight.Frame;
                DQuat drawnAttitude;
                // If the body the craft was near is moved or hidden in this picture, the craft is
                // placed relative to the frame body the solve used, so it stays with the drawn
                // body.
                if (plan != null && (plan.Moves(body) || plan.Hides(body)) &&
                    frame >= 0 && frame < list.Count && list[frame] != null)
                {
                    DVec3 drawnCentre = ToD(list[frame].position) + toLive.Rotate(sight.About);
                    seen.World = drawnCentre;
                    seen.About = list[frame];
                    drawnAttitude =
                        (toLive * sight.State.Attitude).Normalized;
                }
                else
                {
                    // Otherwise the craft is placed about its live body, adjusted by the lens
                    // body's recorded spin at the lens instant.
                    var spin = history.SpinOf(lens.Body.flightGlobalsIndex);
                    DVec3 drawnCentre = ToD(seen.Body.position) + toLive.Rotate(
                        PastInstant.AboutDrawnBody(in sight.State, lens.Ut, in spin));
                    seen.World = drawnCentre;
                    seen.About = seen.Body;
                    drawnAttitude =
                        (toLive * PastInstant.AttitudeAboutDrawnBody(
                            in sight.State, lens.Ut, in spin)).Normalized;
                }
                seen.Rotation = new Quaternion((float)drawnAttitude.X,
                    (float)drawnAttitude.Y,
                    (float)drawnAttitude.Z, (float)drawnAttitude.W);
                seen.Parts = sight.Parts;
                seen.Ut = sight.Ut;
                seen.SizeM = sight.SizeM;
            }
            // The cost is counted even when nothing is found, so failed searches appear in the
            // timing.
            Cost.Add(System.Diagnostics.Stopwatch.GetTimestamp() - t0, sights.Solves > before);
            return found;
        }

        private static LensSight See<TB>(
            LensSights sights,
            LightHistory ring,
            uint pid,
            ref uint drawn,
            bool subject,
            PictureLens lens,
            DVec3 lensOffset,
            double c,
            ref TB tree)
            where TB : IBodyTree
        {
            int lensBody = lens.Body.flightGlobalsIndex;
            return subject
                ? sights.SeeSubject(ring, pid, ref drawn, lens.Ut, lensBody, lensOffset, c, ref tree)
                : sights.SeeAsItWas(ring, pid, lens.Ut, lensBody, lensOffset, c, ref tree);
        }

        /// <summary>
        /// Where every body's light left it for this lens, measured once per lens state.
        /// Several vessel tracks can share the same bodies; the body side of that solve
        /// must cost one walk of each trace, not one for each of them.
        /// </summary>
        private static BodyPlan BodiesFor(PictureLens lens, double c)
        {
            List<CelestialBody> bodies = FlightGlobals.Bodies;
            LightHistory ring = LightHistoryHost.History;
            if (bodies == null || ring == null || !lens.Valid) return null;
            int frame = Time.frameCount;
            if (!s_bodies.TryGetValue(lens.Key, out BodyPlan plan))
            {
                // Eviction happens before insert, so at most MaxBodyPlans plans exist, and the
                // entry with the smallest UsedFrame goes first.
                if (s_bodies.Count >= MaxBodyPlans) EvictOldestPlan();
                s_bodies[lens.Key] = plan = new BodyPlan();
            }
            // UsedFrame is stamped even on a cache hit, so eviction follows use rather than the
            // last rebuild.
            plan.UsedFrame = frame;
            if (plan.IsFor(lens, c, ring.Generation))
            {
                return plan;
            }
            long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            UnityEngine.QuaternionD uq = Planetarium.Rotation;
            DQuat lensAttitude = new DQuat(uq.x, uq.y, uq.z, uq.w).Conjugate;
            DVec3 lensOffset = lensAttitude.Rotate(lens.Point - ToD(lens.Body.position));
            int lensBody = lens.Body.flightGlobalsIndex;
            plan.Begin(lens, c, ring.Generation, bodies.Count);
            // Tracks are read after Begin, so traces reset for a new lens body or generation are
            // not then revised again.
            plan.ReadTracks(ring, bodies);
            int allowance = s_reads.Offer(frame);
            int remaining = allowance;
            int carried = 0;
            int first = plan.NextFirst(bodies.Count);
            for (int b = 0; b < bodies.Count; b++)
            {
                int index = (first + b) % bodies.Count;
                CelestialBody body = bodies[index];
                // Bodies without a scaled object, with inverse rotation, or with active terrain
                // are not moved and keep their live place.
                if (body == null || body.scaledBody == null ||
                    body.inverseRotation ||
                    (body.pqsController != null && body.pqsController.isActive))
                {
                    continue;
                }
                int source = body.flightGlobalsIndex;
                BodyTrace trace = plan.Trace(source);
                if (trace == null)
                {
                    continue;
                }
                // Each body may read between 2 and 512 samples; the floor of 2 lets a body make
                // progress even after the frame's allowance is used up, so remaining can go
                // negative.
                int bodyBudget = Math.Min(512, Math.Max(2, remaining));
                PastSight bodySight;
                if (ring.BodiesOffKepler > 0)
                {
                    var tree = new RingBodies<KeplerBodyTree>(
                        ring, new KeplerBodyTree(bodies, lensAttitude));
                    bodySight = PastInstant.Body(
                        ref tree, ring, source, lensBody, lensOffset, lens.Ut, c,
                        double.NegativeInfinity, trace, bodyBudget);
                }
                else
                {
                    var tree = new KeplerBodyTree(bodies, lensAttitude);
                    bodySight = PastInstant.Body(
                        ref tree, ring, source, lensBody, lensOffset, lens.Ut, c,
                        double.NegativeInfinity, trace, bodyBudget);
                }
                remaining -= trace.Reads;
                if (trace.Carried) carried++;
                int frameIndex = bodySight.Frame;
                // A search that fails but names another frame body hides the body, rather than
                // leaving it drawn in its live place.
                if (!bodySight.Found && frameIndex >= 0 && frameIndex != source)
                {
                    plan.Hide(source);
                }
                if (!bodySight.Found ||
                    frameIndex == source || frameIndex < 0 ||
                    frameIndex >= bodies.Count || bodies[frameIndex] == null)
                {
                    continue;
                }
                // dt is the seen instant minus the lens instant, so it is negative for a past
                // picture and winds the spin back in BeforeScaledLayer.
                plan.Place(
                    source,
                    ToD(bodies[frameIndex].position) +
                    lensAttitude.Conjugate.Rotate(bodySight.About),
                    bodySight.Ut - lens.Ut);
            }
            // Only the reads actually spent are charged to the shared pool, which may be more than
            // the allowance because of the per-body floor.
            s_reads.Spend(allowance - remaining);
            Cost.AddBodies(System.Diagnostics.Stopwatch.GetTimestamp() - t0,
                plan.Moved, carried, plan.Hidden, allowance - remaining);
            return plan;
        }

        private static void EvictOldestPlan()
        {
            // With no plans, key 0 is removed, which does nothing.
            long oldest = 0;
            int frame = int.MaxValue;
            foreach (KeyValuePair<long, BodyPlan> entry in s_bodies)
            {
                if (entry.Value.UsedFrame < frame)
                {
                    frame = entry.Value.UsedFrame;
                    oldest = entry.Key;
                }
            }
            s_bodies.Remove(oldest);
        }

        public static void CraftMerged(uint from, uint to) => s_lenses.Rekey(from, to);
        public static int LensCount => s_lenses.Count;

        /// <summary>
        /// Where a craft is at <paramref name="ut"/>, in world space, and what the answer
        /// comes from: its centre of mass when loaded and unpacked, its surface point when
        /// landed or splashed, else its orbit.
        /// </summary>
        public static bool TryCraftPoint(Vessel v, double ut, out Vector3d world, out string source)
        {
            world = default(Vector3d);
            source = null;
            // The checks run in priority order: loaded and unpacked craft use the exact centre of
            // mass, landed craft use their surface point, and the orbit is used only for the rest;
            // ut is read only on the orbit path.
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
            else return false;
            return true;
        }

        private static DVec3 ToD(Vector3d v) => new DVec3(v.x, v.y, v.z);
    }
}
