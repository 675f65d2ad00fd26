using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace Kerbcast
{
    // what a dish sees of a craft that the player's camera is drawing: a rebuilt model of the
    // vessel, a point of light, or neither
    internal sealed class CraftStandIns : IDisposable
    {
        private struct Drawn
        {
            public uint Pid;
            public PastPicture Seen;
            public double Distance;
            public double RadiusPx;

            // cosine of the sun's phase angle at the vessel from the observer: 1 with the sun
            // behind the dish, -1 with it behind the craft
            public double PhaseCos;

            public CommandCameraTargetModel Model;
        }

        private sealed class Larger : IComparer<Drawn>
        {
            public int Compare(Drawn a, Drawn b) { return b.RadiusPx.CompareTo(a.RadiusPx); }
        }

        private static readonly Larger s_larger = new Larger();

        private readonly PicturePass _pass;
        private PointBatch _points;
        private bool _pointsFailed;
        private bool _pointsOn;

        // this frame's view, for Show's projections
        private CullView _view;
        private DVec3[] _bodyCentres;
        private double[] _bodyRadii;

        private readonly List<uint> _candidates = new List<uint>();
        private readonly List<Drawn> _drawn = new List<Drawn>();
        private readonly List<CommandCameraTargetModel> _shown = new List<CommandCameraTargetModel>();

        public CraftStandIns(PicturePass pass) { _pass = pass; }

        // the craft the last Prepare looked at
        public List<uint> Solved { get { return _candidates; } }

        public void Prepare(CraftHider hider)
        {
            List<uint> hidden = hider.HiddenPids;
            RigDrawn drawn = hider.RigDrawn;
            _drawn.Clear();
            _candidates.Clear();
            // Without a light speed there is no light-time picture to draw from, so nothing is
            // prepared; both lists were cleared first, so Show then does nothing.
            if (LightTime.LightSpeed == null) return;
            Camera cam = _pass.View;
            if (cam == null) return;

            long t0 = Stopwatch.GetTimestamp();

            Transform t = cam.transform;
            // A dish rendering into a texture is measured by that texture, since the camera's own
            // pixel size and aspect need not match it.
            RenderTexture target = _pass.Target ?? cam.targetTexture;
            int pixelHeight = target != null ? target.height : cam.pixelHeight;
            double aspect = target != null && target.height > 0 ? (double)target.width / target.height : cam.aspect;
            _view = CullView.Of(ToD(t.position), ToD(t.forward), ToD(t.up), cam.fieldOfView, aspect, pixelHeight);

            // the hidden craft the rig does not draw, then the lingering ones
            for (int i = 0; i < hidden.Count; i++)
            {
                if (!drawn.Draws(hidden[i])) _candidates.Add(hidden[i]);
            }
            // Lingering craft are added after the hidden ones, so the count taken next marks where
            // the pass's own candidates begin.
            hider.Lingering.Collect(hider.SceneDrawn, drawn, _candidates);
            int candidates = _candidates.Count;

            // Candidates may add to and cull the list, so the list grows by this call; the logged
            // "walked" is the growth, not the total.
            int culled = _pass.Candidates(in _view, drawn, hider, _candidates);

            long t1 = Stopwatch.GetTimestamp();

            CelestialBody sun = Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
            // Bodies are only gathered when some craft survived, which spares that work on an
            // empty frame.
            int bodies = _candidates.Count > 0 ? _pass.DrawnBodies(ref _bodyCentres, ref _bodyRadii) : 0;
            int sunIndex = sun != null && FlightGlobals.Bodies != null ? FlightGlobals.Bodies.IndexOf(sun) : -1;

            for (int i = 0; i < _candidates.Count; i++)
            {
                uint pid = _candidates[i];
                PastPicture seen;
                double lightS;
                if (!_pass.TryPast(pid, out seen, out lightS))
                {
                    // nothing stored in light-time that a dish could have drawn
                    PictureLens unused;
                    // A miss is only reported while a lens exists, so a dish without one does not
                    // age the lingering craft.
                    if (_pass.TryLens(out unused)) hider.Lingering.Missed(pid, hider.SceneDrawn);
                    continue;
                }
                hider.Lingering.Seen(pid);
                // a craft whose real model the rig will draw this frame has nothing to stand in for
                if (drawn.Draws(pid, seen.Pid)) continue;
                // A lingering craft that flies on in its own identity and that the scene does not
                // draw is handed back to normal culling.
                if (seen.Pid == pid && !hider.SceneDraws(pid) && hider.Lingering.Contains(pid)
                    && _pass.FliesOn(pid)) hider.Lingering.LeaveToCull(pid);

                DVec3 offset = seen.World - _view.Eye;
                // A craft with no recorded size is treated as 2 m across, so it still gets a
                // radius and a chance to appear as a point.
                double sizeM = seen.SizeM > 0 ? seen.SizeM : 2;
                // The radius is in pixels: size over distance, divided by the angle one pixel
                // covers in that direction.
                double radius = PictureCull.RadiusPx(sizeM, offset.Magnitude, _view.RadPerPxToward(offset));

                // too small to see, out of view, or behind a body
                if (radius < PictureCull.CutoffPx || PictureCull.OutOfView(in _view, seen.World, sizeM)) continue;
                if (!DrawnSpheres.Shown(_view.Eye, seen.World, _bodyCentres, _bodyRadii, bodies, sunIndex)) continue;
                double phaseCos = 1;
                // For example, with the sun straight behind the dish both directions point the
                // same way and the cosine is 1; it stays 1 when there is no sun.
                if (sun != null) phaseCos = DVec3.Dot((ToD(sun.position) - seen.World).Normalized, (offset * -1).Normalized);
                _drawn.Add(new Drawn
                {
                    Pid = seen.Pid != 0 ? seen.Pid : pid,
                    Seen = seen,
                    Distance = offset.Magnitude,
                    RadiusPx = radius,
                    PhaseCos = phaseCos,
                });
            }

            // largest on screen first: the models go to the biggest, and the loop below stops
            // at the first one too small to be worth a model
            _drawn.Sort(s_larger);

            int models = 0;
            bool mayBuild = true;
            // At most 8 models per dish a frame; everything else is left for a point of light.
            for (int d = 0; d < _drawn.Count && models < PictureCull.ModelCap; d++)
            {
                Drawn entry = _drawn[d];
                // A craft under 6 px across is not worth a model, and because the list is sorted
                // no later one would be either.
                if (2 * entry.RadiusPx < 6) break;
                if (entry.Seen.Parts == null) continue;
                // The pool allows one build per frame, so mayBuild is passed along and cleared
                // once a build is tried; later entries can only reuse.
                entry.Model = StandIns.For(entry.Pid, entry.Seen.Parts, ref mayBuild);
                if (entry.Model == null) continue;
                // Drawn is a struct, so the copy with its model has to be written back into the
                // list.
                _drawn[d] = entry;
                models++;
            }

            StandInCost.Prepared(t1 - t0, Stopwatch.GetTimestamp() - t1, _candidates.Count - candidates, culled, _drawn.Count);
        }

        public void Show()
        {
            if (_drawn.Count == 0) return;

            long t0 = Stopwatch.GetTimestamp();
            int models = 0;
            int points = 0;

            Camera cam = _pass.View;
            // Creation is tried once; after a failure the dish draws models only and never
            // retries.
            if (_points == null && !_pointsFailed && cam != null)
            {
                _points = PointBatch.Create(cam);
                _pointsFailed = _points == null;
            }
            if (_points != null) _points.Begin();

            for (int i = 0; i < _drawn.Count; i++)
            {
                Drawn entry = _drawn[i];

                // A model disposed by the pool since Prepare reads as Gone and falls back to a
                // point.
                if (entry.Model != null && !entry.Model.Gone)
                {
                    // the model is placed at the proxy position and scale, with the craft's
                    // centre of mass on that point and turned as the craft was turned
                    double scale;
                    DVec3 proxy = PictureBoundary.Proxy(_view.Eye, entry.Seen.World, out scale);
                    // The recorded centre of mass is rotated and scaled like the model so that it,
                    // not the model origin, lands on the proxy point.
                    Vector3 comInsideModel = entry.Seen.Rotation * new Vector3(entry.Seen.Parts.ComX, entry.Seen.Parts.ComY, entry.Seen.Parts.ComZ) * (float)scale;
                    entry.Model.Place(true, proxy - new DVec3(comInsideModel.x, comInsideModel.y, comInsideModel.z), entry.Seen.Rotation, (float)scale);
                    // Everything shown is recorded so Restore can hide it again after this
                    // camera's render.
                    _shown.Add(entry.Model);
                    entry.Model.SetVisible(true, false);
                    models++;
                    continue;
                }
                if (_points == null) continue;

                // Distance is never zero here, since a craft at the eye would have an unbounded
                // radius and is not drawn.
                DVec3 toward = (entry.Seen.World - _view.Eye) * (1.0 / entry.Distance);

                // a point of light is never smaller than the floor, however small the craft is
                double acrossPx = Math.Max(PointBatch.MinPx, 2 * entry.RadiusPx);
                _points.Add(in _view, toward, entry.Distance, acrossPx,
                    (float)PictureCull.PointBrightness(entry.RadiusPx, entry.PhaseCos, acrossPx));
                points++;
            }

            // The mesh is only rebuilt and turned on when a point was added, so a stale mesh from
            // another frame never shows.
            if (_points != null && points > 0)
            {
                _points.End();
                _points.SetVisible(true);
                _pointsOn = true;
            }

            StandInCost.Shown(Stopwatch.GetTimestamp() - t0, models, points);
        }

        public void Restore()
        {
            // hides what Show turned on
            for (int i = 0; i < _shown.Count; i++)
            {
                if (!_shown[i].Gone) _shown[i].SetVisible(false, false);
            }
            _shown.Clear();
            // Only a batch this dish turned on is hidden, so a second call does nothing.
            if (_pointsOn && _points != null) _points.SetVisible(false);
            _pointsOn = false;
        }

        public void Dispose()
        {
            if (_points != null) _points.Dispose();
            _points = null;
        }

        private static DVec3 ToD(Vector3d v) { return new DVec3(v.x, v.y, v.z); }
        private static DVec3 ToD(Vector3 v) { return new DVec3(v.x, v.y, v.z); }
    }
}
