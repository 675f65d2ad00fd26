using System;
using System.Collections.Generic;

namespace Kerbcast
{
    // Pure math for the external command camera, kept free of Unity types.
    // Body-local frames put the polar axis on +Z; world double vectors swap
    // to Unity's Y-up order only where a position is produced. Angles are in
    // degrees at the boundary and radians internally.
    public static class CommandCameraMath
    {
        const double Deg2Rad = Math.PI / 180.0;
        const double Rad2Deg = 180.0 / Math.PI;

        // Clip slack beyond the craft, sized to the craft rather than to
        // planet scale. The split opens at two ratios and closes at 1.5, so a
        // value near the line cannot flicker the switch.
        public const double ClipSlackMeters = 50.0;
        public const double SplitOnRatio = 2.0;
        public const double SplitOffRatio = 1.5;
        public const double BoundaryLightTimeS = 1.0 / 60.0;
        public const double FloatEpsilon = 1.1920929E-07;
        public const double PointBelowPx = 6.0;
        public const double ModelLeaveBelowPx = 4.0;
        public const string DefaultSilentText = "Authority not responding";

        [Obsolete("A silent holder's feeds show its own silence text, or DefaultSilentText")]
        public const string BlankNotResponding = DefaultSilentText;

        public const string BlankVantageGone = "vantage craft gone";

        public const string EligibleOk = "ok";
        public const string EligibleTooFar = "tooFar";
        public const string EligibleLevelTooLow = "levelTooLow";
        public const string EligibleNotTrackable = "notTrackable";
        internal const string EligibleNotPositioned = "notPositioned";
        internal const string EligibleRefused = "refused";
        internal const string RefusalStale = "stale";
        internal const string EligibleStale = "stale";
        internal const string EligibleTooUncertain = "tooUncertain";
        internal const double NominalCraftRadiusM = 2.0;
        public const double PlaceholderSiteRadiusM = 20.0;
        public const double PlaceholderSiteFraction = 0.5;
        public const double PlaceholderSiteHeightM = 10.0;
        public const double PlaceholderAzimuthDeg = 90.0;
        public const int UtStripeBits = 48;

        // Surface point from latitude, longitude and altitude about a body centre.
        // frame{X,Y,Z} are the body's local basis vectors.
        public static DVec3 SurfacePosition(DVec3 bodyCentre, DVec3 frameX, DVec3 frameY, DVec3 frameZ,
                                            double radius, double latDeg, double lonDeg, double alt)
        {
            double lat = latDeg * Deg2Rad, lon = lonDeg * Deg2Rad;
            // Height is measured from the radius, so the point sits at radius + alt from the
            // centre; a negative alt below -radius flips it through the centre.
            double c = Math.Cos(lat), r = radius + alt;
            double cx = c * Math.Cos(lon) * r, cy = c * Math.Sin(lon) * r, cz = Math.Sin(lat) * r;
            DVec3 yb = frameX * cx + frameY * cy + frameZ * cz;
            // The local sum is built as X, Y, Z with Z polar, then Y and Z swap into Unity's Y-up
            // order before the centre is added.
            return new DVec3(yb.X, yb.Z, yb.Y) + bodyCentre;
        }

        // Great-circle destination from a point along a bearing (degrees, 0=N,
        // 90=E) at an arc distance. Longitude wrapped to [-180, 180); latitude
        // is not wrapped across the poles.
        public static void Destination(double latDeg, double lonDeg, double bearingDeg,
                                       double distance, double radius,
                                       out double outLatDeg, out double outLonDeg)
        {
            double lat = latDeg * Deg2Rad, lon = lonDeg * Deg2Rad;
            double b = bearingDeg * Deg2Rad;
            // Arc length over radius gives the central angle in radians, e.g. 600 m on a 600 km
            // body is 0.001 rad.
            double d = distance / radius;
            double lat2 = Math.Asin(Math.Sin(lat) * Math.Cos(d)
                                  + Math.Cos(lat) * Math.Sin(d) * Math.Cos(b));
            double lon2 = lon + Math.Atan2(Math.Sin(b) * Math.Sin(d) * Math.Cos(lat),
                                           Math.Cos(d) - Math.Sin(lat) * Math.Sin(lat2));
            outLatDeg = lat2 * Rad2Deg;
            // Adding 540 before the modulo keeps the left operand positive for inputs down to
            // -540, since C# % keeps the sign of the dividend; 190 becomes (730 % 360) - 180 =
            // -170.
            outLonDeg = (lon2 * Rad2Deg + 540.0) % 360.0 - 180.0;
        }

        // Forward plus an up that is never parallel to it: the hint, else the
        // fallback, else world Y, each with its forward component removed.
        public static void AimBasis(DVec3 from, DVec3 to, DVec3 upHint, DVec3 fallbackUp,
                                   out DVec3 forward, out DVec3 up)
        {
            forward = (to - from).Normalized;
            // Removing the forward component makes up perpendicular; a hint parallel to forward
            // leaves a near-zero vector, which is why the fallbacks follow.
            up = Reject(upHint, forward);
            if (up.Magnitude < 1e-6) up = Reject(fallbackUp, forward);
            if (up.Magnitude < 1e-6) up = Reject(new DVec3(0, 1, 0), forward);
            up = up.Normalized;
        }

        static DVec3 Reject(DVec3 v, DVec3 unitAxis) { return v - unitAxis * DVec3.Dot(v, unitAxis); }

        // Elevation of a forward vector above (+) or below (-) the local horizon
        // defined by localUp. 90 is straight up.
        public static double ElevationDeg(DVec3 forward, DVec3 localUp)
        {
            double s = DVec3.Dot(forward.Normalized, localUp.Normalized);
            // Rounding can push the dot of two unit vectors slightly past ±1, where Asin returns
            // NaN.
            if (s > 1.0) s = 1.0; else if (s < -1.0) s = -1.0;
            return Math.Asin(s) * Rad2Deg;
        }

        // Full angular diameter of a target from a distance. 180 when the camera
        // is at or inside the target.
        public static double AngularDiameterDeg(double radius, double distance)
        {
            if (radius <= 0) return 0.0;
            if (distance <= radius) return 180.0;
            return 2.0 * Math.Asin(radius / distance) * Rad2Deg;
        }

        // The vertical FoV that frames the object at the requested fraction of
        // the view, clamped to the given bounds.
        public static double FovForFraction(double radius, double distance, double fraction, double fovMin, double fovMax)
        {
            // A camera at or inside the object cannot frame it, so the widest view is used.
            if (fraction <= 0.0 || distance <= radius) return fovMax;
            return FovForTan(FramingTan(radius, distance), fraction, fovMin, fovMax);
        }

        // Tangent of the half-angle an object of this radius subtends.
        public static double FramingTan(double radius, double distance)
        {
            if (radius <= 0.0) return 0.0;
            if (distance <= radius) return double.PositiveInfinity;
            // The tangent of the true tangent-line half-angle, r / sqrt(d² - r²), not r / d; for r
            // = 3, d = 5 it is 0.75.
            return radius / Math.Sqrt(distance * distance - radius * radius);
        }

        // The content's tangent at the current FoV.
        public static double FramingTanAt(double fovDeg, double fraction)
        {
            // Scaling by fraction gives the tangent the content fills, e.g. a 60° FoV at 0.5 gives
            // 0.5 * tan 30° ≈ 0.289.
            return fraction * Math.Tan(fovDeg * 0.5 * Deg2Rad);
        }

        public static double FovForTan(double halfTan, double fraction, double fovMin, double fovMax)
        {
            // An infinite tangent comes from a camera inside the object, and the widest view is
            // the only answer.
            if (fraction <= 0.0 || !Finite(halfTan)) return fovMax;
            // Dividing by fraction widens the view so the object fills that share; a 0.289 tangent
            // at 0.5 gives 2 * atan(0.577) = 60°.
            double fov = 2.0 * Math.Atan(Math.Max(0.0, halfTan) / fraction) * Rad2Deg;
            if (fov < fovMin) return fovMin;
            if (fov > fovMax) return fovMax;
            return fov;
        }

        // Eases the framing FoV; a NaN target keeps the current value and a
        // non-finite current jumps to the target.
        public static double EaseFraming(double current, double target, double dt, double tau, double snapAfter)
        {
            if (double.IsNaN(target)) return current;
            // An infinite target reaches here only when not NaN, and is handed back as is.
            if (!Finite(current) || !Finite(target)) return target;
            return SmoothFov(current, target, dt, tau, snapAfter);
        }

        // FoV eases exponentially in log space, so equal ratios take equal time.
        // Gaps longer than snapAfter, or unusable inputs, land on the target.
        public static double SmoothFov(double current, double target, double dt,
                                       double tau, double snapAfter)
        {
            if (!Finite(target)) return current;
            // Logarithms need positive FoVs, and a zero or negative dt or tau has no decay to
            // apply.
            if (current <= 0 || target <= 0 || dt <= 0 || dt > snapAfter || tau <= 0) return target;
            double frac = 1.0 - Math.Exp(-dt / tau);
            // Interpolating logarithms makes 20°→40° take as long as 40°→80°; frac is the share of
            // the gap closed this step, e.g. dt = tau closes about 63%.
            return Math.Exp(Math.Log(current) + frac * (Math.Log(target) - Math.Log(current)));
        }

        // Does the segment a-b stay outside the sphere (centre, radius)? A zero
        // or negative radius is always clear.
        public static bool SegmentClearOfSphere(DVec3 a, DVec3 b, DVec3 centre, double radius)
        {
            if (radius <= 0) return true;
            DVec3 ab = b - a;
            double denom = DVec3.Dot(ab, ab);
            // A zero-length segment is treated as the point a.
            double t = denom > 0 ? DVec3.Dot(centre - a, ab) / denom : 0.0;
            if (t < 0) t = 0; else if (t > 1) t = 1;
            DVec3 closest = a + ab * t;
            // Touching the sphere exactly counts as clear.
            return (centre - closest).Magnitude >= radius;
        }

        // As SegmentClearOfSphere, then samples the part of the segment inside
        // the sphere of radiusMax against the surface radius reported there.
        public static bool SegmentClearOfTerrain(DVec3 a, DVec3 b, DVec3 centre,
                                                 double radius, double radiusMax,
                                                 Func<DVec3, double> surfaceRadiusAt,
                                                 int samples)
        {
            if (!SegmentClearOfSphere(a, b, centre, radius)) return false;
            // Terrain never rises above radiusMax, so with no higher band, sampler or sample count
            // the sphere test is the whole answer.
            if (surfaceRadiusAt == null || samples < 1 || radiusMax <= radius) return true;
            double t0, t1;
            if (!SegmentInsideSphere(a, b, centre, radiusMax, out t0, out t1)) return true;
            DVec3 d = b - a;
            // samples + 1 points include both ends of the span inside radiusMax, so a hill at the
            // segment's end is still tested.
            for (int i = 0; i <= samples; i++)
            {
                DVec3 p = a + d * (t0 + (t1 - t0) * (double)i / samples);
                if ((p - centre).Magnitude < surfaceRadiusAt(p)) return false;
            }
            return true;
        }

        // Segment against sphere: the parameter span [t0, t1] of a-b inside it.
        // The out params are zero when the return is false.
        public static bool SegmentInsideSphere(DVec3 a, DVec3 b, DVec3 centre, double radius,
                                               out double t0, out double t1)
        {
            t0 = t1 = 0.0;
            DVec3 d = b - a;
            DVec3 m = a - centre;
            double A = DVec3.Dot(d, d);
            double B = 2.0 * DVec3.Dot(d, m);
            double C = DVec3.Dot(m, m) - radius * radius;
            // A zero-length segment is inside only when its point lies strictly inside the sphere.
            if (A <= 0) return C < 0;
            double disc = B * B - 4.0 * A * C;
            // A zero discriminant is a tangent graze, treated as not entering.
            if (disc <= 0) return false;
            double s = Math.Sqrt(disc);
            double u0 = (-B - s) / (2.0 * A), u1 = (-B + s) / (2.0 * A);
            // Both roots behind a, or both beyond b, mean the sphere misses the segment's span.
            if (u1 < 0 || u0 > 1) return false;
            t0 = Math.Max(u0, 0.0);
            t1 = Math.Min(u1, 1.0);
            return true;
        }

        // The framing radius a craft contributes around a centre: the farthest
        // part from that centre plus a fixed pad, floored at min.
        public static double BoundingRadius(IList<DVec3> partPositions, DVec3 centre, double pad, double min)
        {
            double r = 0.0;
            if (partPositions != null)
                for (int i = 0; i < partPositions.Count; i++)
                {
                    double m = (partPositions[i] - centre).Magnitude;
                    if (m > r) r = m;
                }
            // The pad is added even with no parts, so an empty list gives max(pad, min).
            r += pad;
            return r < min ? min : r;
        }

        // A canopy is open when semi-deployed or deployed.
        public static bool CanopyOpen(ChuteState state)
        {
            return state == ChuteState.SemiDeployed || state == ChuteState.Deployed;
        }

        public static bool CanopyUnfolding(float animTime, float lastAnimTime)
        {
            // The animation is still unfolding while below its end value of 1 and changed since
            // the last frame.
            return animTime < 1f && animTime != lastAnimTime;
        }

        // The cached chute scan needs refreshing when the part count or root
        // changed, a cached part is gone, or a canopy opened.
        public static bool ChutesStale(int cachedParts, int parts, bool sameRoot,
                                       bool anyGone, bool opened)
        {
            return cachedParts != parts || !sameRoot || anyGone || opened;
        }

        // Reach to the far corner of an axis-aligned box from a point: per axis
        // the absolute offset plus the absolute half-extent.
        public static double BoxReach(DVec3 centre, DVec3 extents, DVec3 from)
        {
            // Offset plus half-extent per axis bounds the farthest corner from any side, e.g.
            // centre 3 away with half-extent 1 gives 4 on that axis.
            double dx = Math.Abs(centre.X - from.X) + Math.Abs(extents.X);
            double dy = Math.Abs(centre.Y - from.Y) + Math.Abs(extents.Y);
            double dz = Math.Abs(centre.Z - from.Z) + Math.Abs(extents.Z);
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        public static bool Finite(DVec3 v)
        {
            return Finite(v.X) && Finite(v.Y) && Finite(v.Z);
        }

        public static bool Finite(double v)
        {
            return !double.IsNaN(v) && !double.IsInfinity(v);
        }

        // World position smoothing, frame rate independent: exponential decay
        // toward the target over the elapsed time with time constant tau. Gaps
        // longer than snapAfter set the target exactly.
        public static DVec3 EaseToward(DVec3 current, DVec3 target, double dt, double tau, double snapAfter)
        {
            if (!Finite(target)) return current;
            if (dt <= 0 || dt > snapAfter || tau <= 0) return target;
            double frac = 1.0 - Math.Exp(-dt / tau);
            return current + (target - current) * frac;
        }

        public static TruthAimPlace TruthAimPlaceFor(bool aimIsCraft, bool sameCraft, bool drawn, bool drawnPast, bool lightGone)
        {
            // Only a view from the same craft can use the drawn position; otherwise the source
            // position stands.
            if (!sameCraft) return TruthAimPlace.Source;
            // With nothing drawn, a craft aim whose light is gone has no position at all.
            if (!drawn) return aimIsCraft && lightGone ? TruthAimPlace.NoFix : TruthAimPlace.Source;
            return drawnPast ? TruthAimPlace.Drawn : TruthAimPlace.Source;
        }

        // A solve at or after the path's start holds. An earlier one holds only
        // when the body it sat on (else the body before the path) is unknown or
        // is the path's body.
        public static bool TruthPathHolds(double solvedUt, double pathFromUt, int pathBody,
                                          int bodyAtSolved, int bodyBeforePath)
        {
            // Written as not-less-than so a NaN time counts as holding.
            if (!(solvedUt < pathFromUt)) return true;
            int body = bodyAtSolved >= 0 ? bodyAtSolved : bodyBeforePath;
            return body < 0 || body == pathBody;
        }

        // Holds while the light time does not exceed one sample step of the horizon.
        public static bool ForecastHoldsAtLightTime(double lightTimeS, double horizonUt, int samples)
        {
            // Negated so a NaN comparison holds; e.g. a 600 s horizon over 60 samples allows up to
            // 10 s of light time.
            return !(lightTimeS > horizonUt / samples);
        }

        // Light time to the farthest own part, never below the boundary figure.
        // Zero without a positive light speed.
        public static double LiveLightTimeS(double? lightSpeed, double farthestOwnPartM)
        {
            if (!lightSpeed.HasValue || !(lightSpeed.Value > 0.0)) return 0.0;
            // Infinite or non-positive reach falls back to zero, and the boundary figure then sets
            // the floor.
            double geometric = farthestOwnPartM > 0.0 && !double.IsInfinity(farthestOwnPartM)
                ? farthestOwnPartM / lightSpeed.Value : 0.0;
            return Math.Max(BoundaryLightTimeS, geometric);
        }

        // Distance light covers in the boundary light time; NaN without a
        // positive light speed.
        public static double BoundaryM(double? lightSpeed)
        {
            if (!lightSpeed.HasValue || !(lightSpeed.Value > 0.0)) return double.NaN;
            return lightSpeed.Value * BoundaryLightTimeS;
        }

        // Reach of the farthest part from the lens: distance to each origin plus
        // its own radius where one is given.
        public static double FarthestPartM(DVec3 lens, IList<DVec3> origins, IList<double> radii)
        {
            double max = 0.0;
            if (origins == null) return max;
            for (int i = 0; i < origins.Count; i++)
            {
                double own = radii != null && i < radii.Count && radii[i] > 0.0 ? radii[i] : 0.0;
                double reach = (origins[i] - lens).Magnitude + own;
                if (reach > max) max = reach;
            }
            return max;
        }

        public static double ImpostorDistance(double range, double preferred,
                                              double sizeAtUnit, double worldExtent,
                                              double minUlps)
        {
            // The nearest distance at which minUlps float steps across the world extent still fit
            // within one pixel, so a far impostor keeps pixel-level precision.
            double floor = sizeAtUnit > 0.0
                ? minUlps * FloatEpsilon * worldExtent / sizeAtUnit
                : 0.0;
            double dist = Math.Max(preferred, floor);
            // The impostor never goes beyond the object's real range.
            return range < dist ? range : dist;
        }

        public static double PixelSizeAtUnit(double fovDeg, int pixels)
        {
            // Width of one pixel on a plane one unit ahead; a 90° FoV over 1000 rows gives 0.002.
            return 2.0 * Math.Tan(fovDeg * 0.5 * Deg2Rad) / Math.Max(1, pixels);
        }

        // Half the bracket's span in pixels for an object of this radius at
        // this distance, capped at the frame's row count.
        public static double BracketHalfPx(double radius, double distance, double fovDeg, int rows)
        {
            if (radius <= 0.0) return 0.0;
            return BracketHalfPxForTan(FramingTan(radius, distance), fovDeg, rows);
        }

        // The same reckoning from a cached tangent rather than the radius and
        // distance.
        public static double BracketHalfPxForTan(double halfTan, double fovDeg, int rows)
        {
            int n = Math.Max(1, rows);
            if (!(halfTan > 0.0)) return 0.0;
            // An infinite tangent means the camera is inside the object, so the bracket fills the
            // frame.
            if (double.IsInfinity(halfTan)) return n;
            double pixel = PixelSizeAtUnit(fovDeg, n);
            // A zero or NaN pixel size from a degenerate FoV is read as filling the frame.
            if (!(pixel > 0.0)) return n;
            return Math.Min(halfTan / pixel, n);
        }

        // The subject's size: the measured model, else the craft's part span,
        // else a stated fallback.
        public static double SubjectSizeM(double modelRadiusM, double partsSizeM, double unknownM)
        {
            if (modelRadiusM > 0.0) return modelRadiusM;
            return partsSizeM > 0.0 ? partsSizeM : unknownM;
        }

        // Whether a subject draws its model or a point. The model setting always
        // models; without a marker it never does. Otherwise the bracket decides,
        // with a lower threshold to leave model mode than to enter it so the
        // choice does not chatter.
        public static bool SubjectAsModel(bool modelSetting, bool marker, bool wasModel,
                                          double radius, double distance,
                                          double fovDeg, int rows)
        {
            if (modelSetting) return true;
            if (!marker) return false;
            double bracket = 2.0 * BracketHalfPx(radius, distance, fovDeg, rows);
            // Entering model mode needs a 6 px bracket but leaving needs it below 4 px, so a size
            // between keeps the previous choice.
            return bracket >= (wasModel ? ModelLeaveBelowPx : PointBelowPx);
        }

        // Body mesh versus point per body. A guessed size never draws the mesh
        // unless the model setting forces it.
        public static bool ShowsModel(bool decided, bool modelMatches, bool modelSetting, bool sizeGuessed)
        {
            return decided && modelMatches && (modelSetting || !sizeGuessed);
        }

        // Whether a subject's angular half-size fits within half the widest FoV.
        public static bool FramingFits(double radius, double distance, double fovMaxDeg)
        {
            if (radius <= 0.0) return true;
            if (distance <= radius) return false;
            // Compares the true half-angle asin(r/d), not the tangent, to half the widest FoV.
            return Math.Asin(radius / distance) <= fovMaxDeg * 0.5 * Deg2Rad;
        }

        /// <summary>
        /// Keeps the four-argument form working, with no silent text of its own.
        /// </summary>
        public static string BlankReason(bool governed, bool timedOut, string explicitBlank,
                                         bool vantageGone = false)
        {
            return BlankReason(governed, timedOut, explicitBlank, vantageGone, null);
        }

        // A timed-out governor blanks with its own silent text when it has one,
        // else the default wording.
        public static string BlankReason(bool governed, bool timedOut, string explicitBlank,
                                         bool vantageGone, string silentText)
        {
            // The vantage leaving the game blanks the feed whether or not
            // anything governs it.
            if (vantageGone) return BlankVantageGone;
            // An ungoverned feed never blanks except for a lost vantage.
            if (!governed) return null;
            if (timedOut)
                return !string.IsNullOrEmpty(silentText) ? silentText : DefaultSilentText;
            if (!string.IsNullOrEmpty(explicitBlank)) return explicitBlank;
            return null;
        }

        // The UT an occlusion began: kept while it holds, set to now when it
        // starts, NaN once the path opens.
        public static double OccludedSince(bool occluded, double since, double ut)
        {
            // NaN marks "not occluded", so the first occluded frame takes the current UT and later
            // ones keep it.
            return occluded ? (double.IsNaN(since) ? ut : since) : double.NaN;
        }

        public static DVec3 DirectionVector(DVec3 up, DVec3 north, DVec3 east, double azimuthDeg, double elevationDeg)
        {
            DVec3 u = up.Normalized;
            // North and east are made perpendicular to up and to each other so the result is unit
            // length even from skewed inputs.
            DVec3 n = (north - u * DVec3.Dot(north, u)).Normalized;
            DVec3 e = east - u * DVec3.Dot(east, u);
            e = (e - n * DVec3.Dot(e, n)).Normalized;
            double az = azimuthDeg * Math.PI / 180.0, el = elevationDeg * Math.PI / 180.0;
            // Azimuth turns from north toward east, elevation from the horizon toward up.
            return (n * (Math.Cos(el) * Math.Cos(az)) + e * (Math.Cos(el) * Math.Sin(az)) + u * Math.Sin(el)).Normalized;
        }

        // The lens's minimum FoV for a normalised level: geometric interpolation
        // from lowest to middle over the lower half and middle to top over the
        // upper half, with the stops forced into order.
        public static double LensFovMin(double normLevel, double lowest, double middle, double top)
        {
            if (double.IsNaN(normLevel)) normLevel = 0.0;
            if (normLevel < 0.0) normLevel = 0.0; else if (normLevel > 1.0) normLevel = 1.0;
            // The stops are forced non-increasing from lowest to top, so the ratio hi / lo never
            // exceeds 1 and the power never grows.
            middle = Math.Max(middle, top);
            lowest = Math.Max(lowest, middle);
            double lo = normLevel <= 0.5 ? lowest : middle;
            double hi = normLevel <= 0.5 ? middle : top;
            double u = normLevel <= 0.5 ? normLevel * 2.0 : (normLevel - 0.5) * 2.0;
            // Geometric interpolation; lowest 60, middle 15 at level 0.25 gives 60 * (15/60)^0.5 =
            // 30.
            return lo * Math.Pow(hi / lo, u);
        }

        public static uint MergedPersistentId(uint watched, uint oldPid, uint newPid)
        {
            // The watched id follows a merge only when it is set, matches the old id, and the new
            // id is set.
            return watched != 0 && watched == oldPid && newPid != 0 ? newPid : watched;
        }

        // The saved record counts only while live vessels are not authoritative
        // and the vessel was not both built and destroyed.
        public static bool SavedRecordCounts(bool liveVesselsAuthoritative,
                                             bool vesselBuilt, bool vesselDestroyed)
        {
            return !liveVesselsAuthoritative && !(vesselBuilt && vesselDestroyed);
        }

        public static PlaceholderAim PlaceholderFor(bool ridesCraft, bool besideLaunchSite)
        {
            if (ridesCraft) return PlaceholderAim.MountForward;
            return besideLaunchSite ? PlaceholderAim.LaunchSite : PlaceholderAim.Horizon;
        }

        // A widget slider position to a one-based tracking level number.
        public static int TrackingLevel(double normLevel, int maxLevelIndex)
        {
            // A maximum below one falls back to two, giving levels 1 to 3.
            if (maxLevelIndex < 1) maxLevelIndex = 2;
            if (double.IsNaN(normLevel)) normLevel = 0.0;
            if (normLevel < 0.0) normLevel = 0.0; else if (normLevel > 1.0) normLevel = 1.0;
            // Math.Round uses banker's rounding, so 0.25 of a maximum of 2 gives 0.5 and rounds to
            // 0.
            int index = (int)Math.Round(normLevel * maxLevelIndex);
            return index + 1;
        }

        // The reason code a watched craft can or cannot be tracked now.
        public static string Eligibility(bool gated, bool trackable, bool unowned,
                                         int trackedObjectLimit, double rangeM, double maxRangeM)
        {
            // This check comes first, so a gated unowned craft with no tracking allowance reports
            // the level before trackability.
            if (gated && unowned && trackedObjectLimit <= 0) return EligibleLevelTooLow;
            if (!trackable) return EligibleNotTrackable;
            if (!gated) return EligibleOk;
            return rangeM > maxRangeM ? EligibleTooFar : EligibleOk;
        }

        // The eligibility code for a craft's fix state: a refusal maps to stale
        // or refused, a listed craft to the career code or not positioned, and a
        // positioned one to the career code unless it is too uncertain.
        internal static string TargetEligibility(CraftFixState state, string refusalCode,
                                                 bool listedTakesCareerRules,
                                                 string careerCode,
                                                 bool tooUncertain = false)
        {
            switch (state)
            {
                case CraftFixState.Refused:
                    return refusalCode == RefusalStale ? EligibleStale : EligibleRefused;
                case CraftFixState.Listed:
                    return listedTakesCareerRules ? careerCode : EligibleNotPositioned;
                case CraftFixState.Positioned:
                    // Uncertainty overrides only an ok code; a career refusal keeps its own
                    // reason.
                    return careerCode == EligibleOk && tooUncertain ? EligibleTooUncertain : careerCode;
                default:
                    return null;
            }
        }

        // The widget tooltip a reason code reads as.
        public static string EligibilityText(string code)
        {
            switch (code)
            {
                case EligibleOk: return "Trackable";
                case EligibleTooFar: return "Out of tracking range";
                case EligibleLevelTooLow: return "Upgrade the Tracking Station";
                case EligibleNotTrackable: return "Not tracked";
                case EligibleNotPositioned: return "Position not known";
                case EligibleRefused: return "Refused";
                case RefusalStale: return "Out of date";
                case EligibleTooUncertain: return "Position too uncertain";
                // An unknown code reads as no tooltip.
                default: return "";
            }
        }

        // Rounds a value to a number of significant digits so values that should
        // be equal compare equal.
        public static double RoundSignificant(double v, int digits)
        {
            if (v == 0.0 || double.IsNaN(v) || double.IsInfinity(v)) return v;
            // The unit is ten to the power of (magnitude digits − digits); 12345 at 3 digits uses
            // 100 and becomes 12300.
            double unit = Math.Pow(10.0, Math.Floor(Math.Log10(Math.Abs(v))) + 1.0 - digits);
            return Math.Round(v / unit) * unit;
        }

        // Rotate a vector about an axis already normalised by the caller.
        public static DVec3 RotateAbout(DVec3 v, DVec3 unitAxis, double angle)
        {
            double c = Math.Cos(angle), s = Math.Sin(angle);
            // Rodrigues' rotation; the axis must already be unit length or the result is scaled.
            return v * c + DVec3.Cross(unitAxis, v) * s + unitAxis * (DVec3.Dot(unitAxis, v) * (1 - c));
        }

        public static DVec3 CarriedByBody(DVec3 relNow, DVec3 centreAtT, DVec3 spin, double dt)
        {
            double w = spin.Magnitude;
            if (w <= 0 || dt == 0) return centreAtT + relNow;
            // The offset is turned forward by the spin over dt about the body's centre at T.
            return centreAtT + RotateAbout(relNow, spin * (1.0 / w), w * dt);
        }

        // A world point recorded at time T, carried back by the body's spin
        // over dt and placed about the body's centre now.
        public static DVec3 ToBodyFrameNow(DVec3 worldAtT, DVec3 centreAtT, DVec3 centreNow, DVec3 spin, double dt)
        {
            DVec3 rel = worldAtT - centreAtT;
            double w = spin.Magnitude;
            if (w <= 0 || dt == 0) return centreNow + rel;
            // The negative angle undoes the spin over dt that ToBodyFrameNow's counterpart
            // applies.
            return centreNow + RotateAbout(rel, spin * (1.0 / w), -w * dt);
        }

        // World-to-body-local: the offset from the body centre, unspun over dt,
        // as projections on the body's own axes.
        public static DVec3 ToBodyLocal(DVec3 worldAtT, DVec3 centreAtT, DVec3 spin, double dt,
                                        DVec3 axisX, DVec3 axisY, DVec3 axisZ)
        {
            DVec3 rel = worldAtT - centreAtT;
            double w = spin.Magnitude;
            if (w > 0 && dt != 0)
                rel = RotateAbout(rel, spin * (1.0 / w), -w * dt);
            return new DVec3(DVec3.Dot(rel, axisX), DVec3.Dot(rel, axisY), DVec3.Dot(rel, axisZ));
        }

        public static double DistanceToSegment(DVec3 p, DVec3 a, DVec3 b)
        {
            DVec3 ab = b - a;
            double denom = DVec3.Dot(ab, ab);
            double t = denom > 0 ? DVec3.Dot(p - a, ab) / denom : 0.0;
            if (t < 0) t = 0; else if (t > 1) t = 1;
            return (p - (a + ab * t)).Magnitude;
        }

        // Whether a distance moving at a bounded rate over a span can come
        // within the radius, from its values at both ends.
        public static bool MayReach(double d0, double d1, double rate, double span, double radius)
        {
            // The distance cannot fall faster than rate; the two terms bound the dip from the
            // start alone and from both ends meeting in the middle. With d0 = d1 = 10, rate 2 and
            // span 4 the minimum is 6.
            double minimal = Math.Max(d0 - rate * span, 0.5 * (d0 + d1 - rate * span));
            return minimal <= radius;
        }

        public static double AngleBetween(DVec3 a, DVec3 b)
        {
            // Atan2 of cross and dot stays accurate near 0 and π, where acos of the dot loses
            // precision.
            return Math.Atan2(DVec3.Cross(a, b).Magnitude, DVec3.Dot(a, b));
        }

        // Angular displacement in display pixels, rows across the vertical field
        // of view.
        public static double AngleInPixels(double angleRad, double fovDeg, int rows)
        {
            // Rows over FoV gives pixels per degree; 1° at a 60° FoV on 1080 rows is 18 px.
            return fovDeg <= 0 ? 0.0 : angleRad * Rad2Deg / (fovDeg / Math.Max(1, rows));
        }

        // Camera-local axes from the world basis: x right, y up, z depth along
        // the forward.
        public static DVec3 ToCameraSpace(DVec3 v, DVec3 forward, DVec3 up)
        {
            // up × forward gives right in Unity's left-handed frame.
            DVec3 right = DVec3.Cross(up, forward);
            return new DVec3(DVec3.Dot(v, right), DVec3.Dot(v, up), DVec3.Dot(v, forward));
        }

        // The two diagonal terms of a symmetric perspective matrix from the FoV
        // and aspect.
        public static void PerspectiveTerms(double fovDeg, double aspect, out double m00, out double m11)
        {
            // The FoV and aspect are floored to avoid an infinite tangent or division by zero.
            m11 = 1.0 / Math.Tan(Math.Max(1e-6, fovDeg) * 0.5 * Deg2Rad);
            m00 = m11 / Math.Max(1e-6, aspect);
        }

        public static FrameProjection ProjectCameraSpace(DVec3 cameraSpace,
            double m00, double m11, double m02, double m12,
            int width, int height)
        {
            double w = Math.Max(1, width), h = Math.Max(1, height);
            double cx = cameraSpace.X, cy = cameraSpace.Y, cz = cameraSpace.Z;
            var r = new FrameProjection { AngleOffAxisDeg = AngleBetween(new DVec3(0, 0, 1), cameraSpace) * Rad2Deg };
            // The depth test scales with the lateral size, so a point nearly on the camera plane
            // is treated as behind.
            if (cz > 1e-9 * Math.Max(1.0, Math.Abs(cx) + Math.Abs(cy)))
            {
                double ndcX = m00 * cx / cz - m02;
                double ndcY = m11 * cy / cz - m12;
                r.X = (ndcX + 1.0) * 0.5 * w;
                // Screen Y grows downward, so NDC Y is flipped.
                r.Y = (1.0 - ndcY) * 0.5 * h;
                r.InFrame = r.X >= 0.0 && r.X <= w && r.Y >= 0.0 && r.Y <= h;
                return r;
            }
            r.Behind = true;
            // Behind or on the camera plane: place the point past the frame's
            // edge along its own lateral direction, cast from the centre.
            double px = cx, py = -cy, d = Math.Sqrt(px * px + py * py);
            if (d < 1e-6 * Math.Max(1e-12, cameraSpace.Magnitude))
            {
                // Dead astern: no lateral direction, so point straight down.
                px = 0; py = 1.0; d = 1.0;
            }
            // The frame's diagonal from the centre always lands the point outside the frame.
            double radius = Math.Sqrt(w * w + h * h);
            r.X = w * 0.5 + px / d * radius;
            r.Y = h * 0.5 + py / d * radius;
            return r;
        }

        // Projects a world point through the camera basis and matrix terms,
        // recording its distance from the eye.
        public static FrameProjection Project(DVec3 eye, DVec3 forward, DVec3 up,
            double m00, double m11, double m02, double m12,
            int width, int height, DVec3 point)
        {
            var rel = point - eye;
            var r = ProjectCameraSpace(ToCameraSpace(rel, forward, up), m00, m11, m02, m12, width, height);
            r.Distance = rel.Magnitude;
            return r;
        }

        // Apparent radius in pixels; zero without a positive radius and distance.
        public static double ApparentRadiusPx(double radius, double distance, double fovDeg, int rows)
        {
            if (!(radius > 0.0) || !(distance > 0.0)) return 0.0;
            return BracketHalfPx(radius, distance, fovDeg, rows);
        }

        // Walks forward in samples steps and reports every transition of the
        // classifier with a bisected moment.
        public static void FindEdges<T>(double from, double to, int samples, int maxSteps,
            double tolerance, Func<double, T> stateAt, Func<T, T, bool> same,
            List<KeyValuePair<double, T>> edges)
        {
            edges.Clear();
            if (samples < 1 || !(to > from)) return;
            double h = (to - from) / samples;
            T state = stateAt(from);
            double stateUt = from;
            for (int i = 1; i <= samples; i++)
            {
                // The last step lands exactly on to, with no rounding drift.
                double ut = i == samples ? to : from + h * i;
                T next = stateAt(ut);
                if (!same(state, next))
                {
                    double lowUt = stateUt, highUt = ut;
                    T highState = next;
                    // Bisection keeps lowUt in the old state and highUt out of it; each step
                    // halves the gap until within tolerance or maxSteps.
                    for (int step = 0; step < maxSteps && highUt - lowUt > tolerance; step++)
                    {
                        double mid = 0.5 * (lowUt + highUt);
                        T probe = stateAt(mid);
                        if (same(probe, state)) lowUt = mid;
                        else { highUt = mid; highState = probe; }
                    }
                    edges.Add(new KeyValuePair<double, T>(highUt, highState));
                    // When the bisection settled on a state other than the one
                    // at the sample, the sample's state is a further edge.
                    if (!same(highState, next)) edges.Add(new KeyValuePair<double, T>(ut, next));
                }
                state = next;
                stateUt = ut;
            }
        }

        // The UT in whole milliseconds, clamped to UtStripeBits bits.
        public static ulong UtStripeValue(double ut)
        {
            // Negative, zero and NaN UTs all give zero.
            if (!(ut > 0.0)) return 0UL;
            double ms = Math.Round(ut * 1000.0);
            // 281474976710655 is 2^48 − 1, the largest value that fits in the stripe.
            return ms >= 281474976710655.0 ? 281474976710655UL : (ulong)ms;
        }

        // Bit i of the stripe, most significant first.
        public static bool UtStripeBit(ulong value, int i)
        {
            // i = 0 reads bit 47, the top of the 48-bit stripe.
            return (value >> (UtStripeBits - 1 - i) & 1UL) != 0UL;
        }

        // Clip margin around the craft: its diameter plus the fixed slack.
        public static double ClipSpan(double craftRadius)
        {
            return 2.0 * craftRadius + ClipSlackMeters;
        }

        public static CommandClipPlan PlanClips(double distance, double craftRadius,
            bool occluded, bool hasFarLayer, bool wasSplit,
            float nearNativeNear, float nearNativeFar, float farNativeNear, float farNativeFar)
        {
            var p = new CommandClipPlan();
            double span = ClipSpan(craftRadius), nearC = distance - span, farC = distance + span;
            if (!hasFarLayer)
            {
                // With no far layer the single camera's far plane stops short of the craft when
                // occluded, else reaches past it; never below twice the native near.
                p.NearFar = occluded ? (float)Math.Max(nearNativeNear * 2.0, nearC) : (float)Math.Max(nearNativeFar, farC);
                return p;
            }
            p.NearFar = nearNativeFar;
            double onRatio = wasSplit ? SplitOffRatio : SplitOnRatio;
            // The threshold depends on the last state: opening needs nearC past 2× the far native
            // near, staying open only 1.5×.
            bool split = nearC > farNativeNear * onRatio;
            p.Split = split;
            if (occluded)
            {
                p.FarRender = false;
                p.MidActive = nearC > farNativeNear;
                p.MidNear = farNativeNear;
                // When occluded the mid layer ends before the craft, capped at the far layer's
                // native far.
                p.MidFar = (float)Math.Min(nearC, farNativeFar);
                if (nearC < nearNativeFar) p.NearFar = (float)Math.Max(nearNativeNear * 2.0, nearC);
            }
            else
            {
                p.FarRender = true;
                p.FarFar = (float)Math.Max(farNativeFar, farC);
                if (split)
                {
                    p.MidActive = true;
                    p.MidNear = farNativeNear;
                    p.MidFar = (float)nearC;
                    // When split, the far layer starts where the mid layer stops so the two ranges
                    // meet without a gap.
                    p.FarNear = (float)nearC;
                }
                else p.FarNear = farNativeNear;
            }
            return p;
        }

        public enum ChuteState { Stowed, Active, SemiDeployed, Deployed, Cut }
    }
}
