/*
 * Stateless math and decision helpers for a remote camera view, with no mutable state, only
 * constants. They cover geometry (surface positions, great-circle destinations, aim bases, look
 * quaternions, projection to pixels), field-of-view framing and smoothing, and sight-line tests
 * against a body's core sphere and sampled terrain. They also plan clip planes for near, mid and
 * far render layers and map small states to codes and text for parachutes, light-time delay,
 * blanking and tracking eligibility. Several helpers chain: FramingTan feeds FovForTan,
 * BracketHalfPx and FramingFits; SegmentClearOfTerrain builds on SegmentClearOfSphere and
 * SegmentInsideSphere; Project runs ToCameraSpace into ProjectCameraSpace. Angles cross the API in
 * degrees and become radians inside.
 */
using System;
using System.Collections.Generic;

namespace Kerbcast
{
    public static class CommandCameraMath
    {
        public enum ChuteState
        {
            Stowed,
            Active,
            SemiDeployed,
            Deployed,
            Cut
        }
        /// <summary>
        /// Added to twice the craft radius in ClipSpan; a 3 m craft gives a 56 m span on each side
        /// of the subject distance.
        /// </summary>
        public const double ClipSlackMeters = 50;
        /// <summary>
        /// SplitOnRatio and SplitOffRatio give PlanClips hysteresis. A split starts only when the
        /// subject's front exceeds twice the far layer's native near. Once split, it ends only when
        /// the front drops below 1.5 times that near, so a distance near one threshold does not
        /// flip the split on every call.
        /// </summary>
        public const double SplitOnRatio = 2.0;
        public const double SplitOffRatio = 1.5;
        public const double SunTurnMinDeg = 0.01;
        /// <summary>
        /// DaylightAtLens ramps from 0 at this sun elevation up to 1 at LensTwilightToDeg.
        /// </summary>
        public const double LensTwilightFromDeg = -6;
        public const double LensTwilightToDeg = 6;
        /// <summary>
        /// Caps how deep below the sampled surface an endpoint counts in LandedGroundLowering.
        /// </summary>
        public const double LandedGroundSlackM = 30;
        public const double SurfaceTolerance = 1E-06;
        /// <summary>
        /// SubjectAsModel switches a marker to a model once its full bracket reaches 6 px. It keeps
        /// the model until the bracket falls below ModelLeaveBelowPx, which is 4 px.
        /// </summary>
        public const double PointBelowPx = 6;
        public const double ModelLeaveBelowPx = 4;
        internal const double NominalCraftRadiusM = 2;
        public static bool CanopyOpen(CommandCameraMath.ChuteState state) => state == CommandCameraMath.ChuteState.SemiDeployed || state == CommandCameraMath.ChuteState.Deployed;
        /// <summary>
        /// The canopy counts as unfolding while the animation time is below 1 and differs exactly
        /// from the last sample. For example, 0.4 after 0.3 is true, 0.4 after 0.4 is false, and 1
        /// is always false.
        /// </summary>
        public static bool CanopyUnfolding(float animTime, float lastAnimTime) => animTime < 1f && !(animTime == lastAnimTime);
        /// <summary>
        /// The cached chute list is stale if any one of these holds: the part count changed, the
        /// root differs, a cached part is gone, or a chute opened.
        /// </summary>
        public static bool ChutesStale(int cachedParts, int parts, bool sameRoot, bool anyGone, bool opened) => cachedParts != parts || !sameRoot | anyGone || opened;
        /// <summary>
        /// Gives a distance bound from `from` to the box's farthest reach by adding each axis's
        /// absolute half-extent to the absolute centre offset. For example, centre (10,0,0),
        /// extents (1,1,1) and from at the origin give sqrt(121+1+1) ≈ 11.09.
        /// </summary>
        public static double BoxReach(DVec3 centre, DVec3 extents, DVec3 from)
        {
            var dx = System.Math.Abs(centre.X - from.X) + System.Math.Abs(extents.X);
            var dy = System.Math.Abs(centre.Y - from.Y) + System.Math.Abs(extents.Y);
            var dz = System.Math.Abs(centre.Z - from.Z) + System.Math.Abs(extents.Z);
            return System.Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
        public const double StationGroundUnitsBelowLens = 2;
        public const double StationGroundClearanceM = 5;
        public const double StationGroundOnMarginDeg = 0.05;
        public const double StationGroundOffMarginDeg = 0.15;
        /// <summary>
        /// A NaN ground altitude means no ground reading, so the stored altitude is used.
        /// </summary>
        public static double StationGroundAltitude(double storedAlt, double groundAlt) => double.IsNaN(groundAlt) ? storedAlt : groundAlt;
        /// <summary>
        /// Trims slashes at both ends and splits at the first remaining slash. For example,
        /// "/a/b/c/" gives model "a" and inModel "b/c". A path with no slash gives the whole string
        /// as model and an empty inModel. A null path gives two empty strings.
        /// </summary>
        public static void SplitSpawnPath(string path, out string model, out string inModel)
        {
            var trimmed = (path ?? "").Trim('/');
            var slash = trimmed.IndexOf('/');
            model = slash < 0 ? trimmed : trimmed.Substring(0, slash);
            inModel = slash < 0 ? "" : trimmed.Substring(slash + 1);
        }
        /// <summary>
        /// Maps a 0..1 value onto bucket indices 0..levels-1. For example, 0.5 with 3 levels gives
        /// floor(1.5) = 1, and 1.0 gives floor(3) = 3, which is clamped to 2. NaN is read as 0, and
        /// levels ≤ 0 returns 0.
        /// </summary>
        public static int FacilityLevelIndex(double normalised, int levels)
        {
            if (levels <= 0)
                return 0;
            if (double.IsNaN(normalised))
                normalised = 0;
            var x = System.Math.Max(0.0, System.Math.Min(1.0, normalised));
            return System.Math.Max(0, System.Math.Min(levels - 1, (int)System.Math.Floor(x * levels)));
        }
        /// <summary>
        /// The surface radius in metres minus the lens's distance from the centre; this is positive
        /// when the lens lies inside that radius. For example, 600 units at 1000 m per unit with
        /// the lens 599990 m out gives 10.
        /// </summary>
        public static double LensDepthM(double lensFromCentreM, double surfaceUnits, double metresPerUnit) => surfaceUnits * metresPerUnit - lensFromCentreM;
        /// <summary>
        /// Sums three independent terms: sun glare, daylight scaled by pressure, and the medium's
        /// own term. Each term is zero when its condition (sun visible, pressure above zero) fails.
        /// </summary>
        public static double GalaxyFade(double pressureAtm, double sunZenithDeg, bool sunVisible, double sunOffAxisDeg, double fovDeg, double atmosLimit, double daytimeLimit, double airPressureFade, double glareLimit)
        {
            var fromGlare = 0.0;
            if (sunVisible)
            {
                var halfFov = fovDeg * 0.5;
                // With the sun inside half the field of view, framed is 0 and the full glareLimit
                // applies. At the edge, framed jumps to 0.5 and reaches 1 ten degrees beyond it.
                // For a 60° view, an off-axis angle of 29° gives full glare, 30° gives half and
                // 40° gives none.
                var framed = sunOffAxisDeg < halfFov ? 0.0 : Clamp01((sunOffAxisDeg + 10 - halfFov) * 0.05);
                fromGlare = glareLimit * (1 - framed);
            }
            var fromDaylight = 0.0;
            var fromMedium = 0.0;
            if (pressureAtm > 0)
            {
                // Darkness is 0 at a sun zenith of 75° or less and rises by 0.025 per degree to 1
                // at 115°. The medium term saturates once pressureAtm × airPressureFade reaches 1.
                var dark = Clamp01((sunZenithDeg - 75) * 0.025);
                fromDaylight = pressureAtm * daytimeLimit * (1 - dark);
                fromMedium = atmosLimit * Clamp01(pressureAtm * airPressureFade);
            }
            return fromMedium + fromDaylight + fromGlare;
        }
        private static double Clamp01(double v)
        {
            if (v < 0)
                return 0;
            return v > 1 ? 1 : v;
        }
        public static double SunTurnDeg(DVec3 forward, DVec3 sunToLens) => AngleBetween(forward, sunToLens) * 57.29577951308232;
        /// <summary>
        /// Builds the point from latitude, longitude and radius plus altitude as a weighted sum of
        /// the three frame axes. The sum then has its Y and Z components swapped before the body
        /// centre is added. For example, latitude 0, longitude 0 and altitude 0 give frameX ×
        /// radius with Y and Z exchanged.
        /// </summary>
        public static DVec3 SurfacePosition(DVec3 bodyCentre, DVec3 frameX, DVec3 frameY, DVec3 frameZ, double radius, double latDeg, double lonDeg, double alt)
        {
            var lat = latDeg * 0.017453292519943295;
            var lon = lonDeg * 0.017453292519943295;
            var cosLat = System.Math.Cos(lat);
            var r = radius + alt;
            var ex = cosLat * System.Math.Cos(lon) * r;
            var ey = cosLat * System.Math.Sin(lon) * r;
            var ez = System.Math.Sin(lat) * r;
            var up = frameX * ex + frameY * ey + frameZ * ez;
            var body = new DVec3(up.X, up.Z, up.Y);
            return body + bodyCentre;
        }
        /// <summary>
        /// Great-circle destination: the angular distance is distance/radius, so both must share a
        /// unit. Longitude is wrapped into [-180, 180) by adding 540 before the modulo so the
        /// operand stays positive. For example, from (0,0) with bearing 90 over a quarter
        /// circumference, the result is (0, 90).
        /// </summary>
        public static void Destination(double latDeg, double lonDeg, double bearingDeg, double distance, double radius, out double outLatDeg, out double outLonDeg)
        {
            var lat = latDeg * 0.017453292519943295;
            var lon = lonDeg * 0.017453292519943295;
            var brg = bearingDeg * 0.017453292519943295;
            var angular = distance / radius;
            var outLat = System.Math.Asin(System.Math.Sin(lat) * System.Math.Cos(angular) + System.Math.Cos(lat) * System.Math.Sin(angular) * System.Math.Cos(brg));
            var outLon = lon + System.Math.Atan2(System.Math.Sin(brg) * System.Math.Sin(angular) * System.Math.Cos(lat), System.Math.Cos(angular) - System.Math.Sin(lat) * System.Math.Sin(outLat));
            outLatDeg = outLat * 57.29577951308232;
            outLonDeg = (outLon * 57.29577951308232 + 540) % 360 - 180;
        }
        /// <summary>
        /// Removes from upHint its component along forward. If the hint is nearly parallel to
        /// forward (remaining length below 1e-6), it tries fallbackUp and then world +Y, and
        /// normalises whichever survives.
        /// </summary>
        public static void AimBasis(DVec3 from, DVec3 to, DVec3 upHint, DVec3 fallbackUp, out DVec3 forward, out DVec3 up)
        {
            forward = (to - from).Normalized;
            up = CommandCameraMath.Reject(upHint, forward);
            if (up.Magnitude < 1E-06)
                up = CommandCameraMath.Reject(fallbackUp, forward);
            if (up.Magnitude < 1E-06)
                up = CommandCameraMath.Reject(new DVec3(0, 1, 0), forward);
            up = up.Normalized;
        }
        /// <summary>
        /// Subtracts the projection onto unitAxis; the result is perpendicular only when unitAxis
        /// has unit length.
        /// </summary>
        private static DVec3 Reject(DVec3 v, DVec3 unitAxis) => v - unitAxis * DVec3.Dot(v, unitAxis);
        /// <summary>
        /// Returns the elevation, in degrees above the local horizontal, of the lowest ray in the
        /// view frustum. It builds an orthonormal right/up from lensUp and forward. If straight
        /// down lies inside the frustum, the answer is -90. Otherwise the minimum lies on one of
        /// the four frustum edges.
        /// </summary>
        public static double LowestViewElevationDeg(DVec3 forward, DVec3 lensUp, DVec3 localUp, double verticalFovDeg, double aspect)
        {
            var f = forward.Normalized;
            var lo = localUp.Normalized;
            var right = DVec3.Cross(lensUp, f).Normalized;
            var up = DVec3.Cross(f, right).Normalized;
            var tanHalfV = System.Math.Tan(verticalFovDeg * 0.5 / 57.29577951308232);
            var tanHalfH = tanHalfV * aspect;
            // centreSin is the forward component of the down direction. Dividing the right and up
            // components by it projects straight-down onto the image plane, where it is compared
            // with the half-tangents.
            var centreSin = -DVec3.Dot(lo, f);
            if (centreSin > 0 && System.Math.Abs(-DVec3.Dot(lo, right) / centreSin) <= tanHalfH && System.Math.Abs(-DVec3.Dot(lo, up) / centreSin) <= tanHalfV)
                return -90;
            var worst = double.MaxValue;
            // side -1 and +1 cover the bottom/top edges, which run along right, and the left/right
            // edges, which run along up. Each edge is written as mid + half·t with t in [-1, 1].
            for (var side = -1; side <= 1; side += 2)
            {
                worst = System.Math.Min(worst, LowestOnEdge(f + up * (side * tanHalfV), right * tanHalfH, lo));
                worst = System.Math.Min(worst, LowestOnEdge(f + right * (side * tanHalfH), up * tanHalfV, lo));
            }
            // Clamped because rounding can push the sine slightly past ±1, which would make Asin
            // return NaN.
            return System.Math.Asin(System.Math.Max(-1, System.Math.Min(1, worst))) * 57.29577951308232;
        }
        /// <summary>
        /// Along the ray mid + half·t, the sine of elevation is (a + b·t)/|mid + half·t|. Setting
        /// its derivative to zero gives t = (a·mh − b·mm)/(b·mh − a·hh). The minimum is therefore
        /// at t = ±1 or at that point when it falls strictly inside. A zero denominator means there
        /// is no interior extremum.
        /// </summary>
        private static double LowestOnEdge(DVec3 mid, DVec3 half, DVec3 up)
        {
            var a = DVec3.Dot(mid, up);
            var b = DVec3.Dot(half, up);
            var mm = DVec3.Dot(mid, mid);
            var mh = DVec3.Dot(mid, half);
            var hh = DVec3.Dot(half, half);
            double SinAt(double t) => (a + b * t) / System.Math.Sqrt(mm + 2 * mh * t + hh * t * t);
            var worst = System.Math.Min(SinAt(-1), SinAt(1));
            var stationary = b * mh - a * hh;
            if (stationary != 0)
            {
                var t = (a * mh - b * mm) / stationary;
                if (t > -1 && t < 1)
                    worst = System.Math.Min(worst, SinAt(t));
            }
            return worst;
        }
        /// <summary>
        /// Plans a scaled-down ground sphere placed so the surface sits 2 units below the lens. The
        /// ground radius is the body radius but at least 5 m below the eye. Magnify is 2/eyeUnits,
        /// and the horizon dip is acos(ground/eye). For example, metresPerUnit 10 and an eye 10 m
        /// above a 600000 m body give eyeUnits 1 and magnify 2. Drawing needs magnify &gt; 1 and
        /// the lowest view ray within the margin of the dipped horizon; the margin is 0.05° to
        /// start and 0.15° to keep drawing.
        /// </summary>
        public static StationGroundPlan PlanStationGround(double eyeRadiusM, double bodyRadiusM, double metresPerUnit, DVec3 forward, DVec3 lensUp, DVec3 localUp, double verticalFovDeg, double aspect, bool wasDrawing)
        {
            var groundRadiusM = System.Math.Min(bodyRadiusM, eyeRadiusM - StationGroundClearanceM);
            var eyeUnits = (eyeRadiusM - groundRadiusM) / metresPerUnit;
            var magnify = StationGroundUnitsBelowLens / eyeUnits;
            var dip = System.Math.Acos(groundRadiusM / eyeRadiusM) * 57.29577951308232;
            var lowest = CommandCameraMath.LowestViewElevationDeg(forward, lensUp, localUp, verticalFovDeg, aspect);
            var margin = wasDrawing ? StationGroundOffMarginDeg : StationGroundOnMarginDeg;
            return new StationGroundPlan
            {
                Draw = magnify > 1 && lowest < -dip + margin,
                GroundRadiusM = groundRadiusM,
                HorizonDipDeg = dip,
                LowestDeg = lowest,
                Magnify = magnify,
                EyeToCentreScale = magnify / metresPerUnit,
                SphereRadiusUnits = groundRadiusM / metresPerUnit * magnify
            };
        }
        /// <summary>
        /// A smoothstep between -6° and +6° of sun elevation. For example, 0° gives 0.5 and 3°
        /// gives x = 0.75, so 0.5625 × 1.5 ≈ 0.84. NaN elevation is treated as full daylight.
        /// </summary>
        public static double DaylightAtLens(double sunElevationDeg)
        {
            if (double.IsNaN(sunElevationDeg))
                return 1.0;
            var x = (sunElevationDeg - LensTwilightFromDeg) / (LensTwilightToDeg - LensTwilightFromDeg);
            if (x <= 0)
                return 0.0;
            if (x >= 1)
                return 1.0;
            return x * x * (3 - 2 * x);
        }
        public static double ElevationDeg(DVec3 forward, DVec3 localUp)
        {
            // The dot product is clamped because rounding after normalising can exceed ±1 and make
            // Asin NaN.
            var s = DVec3.Dot(forward.Normalized, localUp.Normalized);
            if (s > 1)
                s = 1;
            if (s < -1)
                s = -1;
            return System.Math.Asin(s) * 57.29577951308232;
        }
        /// <summary>
        /// Full angular diameter of a sphere; radius 1 at distance 2 gives 2·asin(0.5) = 60°. At or
        /// inside the sphere it reports 180°.
        /// </summary>
        public static double AngularDiameterDeg(double radius, double distance)
        {
            if (radius <= 0.0)
                return 0.0;
            return distance <= radius ? 180.0 : 2 * System.Math.Asin(radius / distance) * 57.29577951308232;
        }
        /// <summary>
        /// The field of view at which the sphere's half-angle tangent fills `fraction` of the
        /// half-frame. A non-positive fraction, or a camera at or inside the sphere, falls back to
        /// fovMax.
        /// </summary>
        public static double FovForFraction(double radius, double distance, double fraction, double fovMin, double fovMax)
        {
            if (fraction <= 0 || distance <= radius)
                return fovMax;
            return CommandCameraMath.FovForTan(CommandCameraMath.FramingTan(radius, distance), fraction, fovMin, fovMax);
        }
        /// <summary>
        /// Zero, negative, infinite and NaN values come back as NaN, which EaseFraming reads as
        /// "hold the current value".
        /// </summary>
        public static double CarriedFov(double shown) => UsableFov(shown) ? shown : double.NaN;
        private static bool UsableFov(double fov) => fov > 0 && !double.IsInfinity(fov);
        /// <summary>
        /// Direction-only aims, and points without a positive margin, use fovMax. Otherwise the
        /// margin is framed as a sphere.
        /// </summary>
        public static double PointFov(bool direction, double marginM, double distance, double fraction, double fovMin, double fovMax) => !direction && marginM > 0.0 ? CommandCameraMath.FovForFraction(marginM, distance, fraction, fovMin, fovMax) : fovMax;
        /// <summary>
        /// The tangent of the half-angle a sphere subtends, r/sqrt(d² − r²), which equals
        /// tan(asin(r/d)). For example, r 3 and d 5 give 0.75. A non-positive radius gives 0, and a
        /// camera at or inside the sphere gives +∞.
        /// </summary>
        public static double FramingTan(double radius, double distance)
        {
            if (radius <= 0)
                return 0;
            if (distance <= radius)
                return double.PositiveInfinity;
            return radius / System.Math.Sqrt(distance * distance - radius * radius);
        }
        /// <summary>
        /// The inverse of FovForTan: the half-angle tangent that fills `fraction` of the frame at
        /// the given field of view.
        /// </summary>
        public static double FramingTanAt(double fovDeg, double fraction) => fraction * System.Math.Tan(fovDeg * 0.5 * 0.017453292519943295);
        /// <summary>
        /// Computes fov = 2·atan(halfTan/fraction) and clamps it to [fovMin, fovMax]. For example,
        /// 0.75 with fraction 0.5 gives 2·atan(1.5) ≈ 112.6° before clamping. A non-finite tangent
        /// or a non-positive fraction gives fovMax.
        /// </summary>
        public static double FovForTan(double halfTan, double fraction, double fovMin, double fovMax)
        {
            if (fraction <= 0 || !CommandCameraMath.Finite(halfTan))
                return fovMax;
            var fov = 2 * System.Math.Atan(System.Math.Max(0.0, halfTan) / fraction) * 57.29577951308232;
            if (fov < fovMin)
                return fovMin;
            return fov > fovMax ? fovMax : fov;
        }
        /// <summary>
        /// A NaN target holds the current value. An infinite target, or a non-finite current,
        /// returns the target directly. Only finite pairs reach SmoothFov.
        /// </summary>
        public static double EaseFraming(double current, double target, double dt, double tau, double snapAfter)
        {
            if (double.IsNaN(target))
                return current;
            if (!CommandCameraMath.Finite(current) || !CommandCameraMath.Finite(target))
                return target;
            return CommandCameraMath.SmoothFov(current, target, dt, tau, snapAfter);
        }
        /// <summary>
        /// Exponential approach in log space, so zoom moves by equal ratios per unit time, with a =
        /// 1 − e^(−dt/tau). For example, going from 60 to 15 with dt = tau gives a ≈ 0.632, and
        /// 60·0.25^0.632 ≈ 25. Non-positive values (where the log is undefined), dt ≤ 0, dt beyond
        /// snapAfter, and tau ≤ 0 all return the target at once.
        /// </summary>
        public static double SmoothFov(double current, double target, double dt, double tau, double snapAfter)
        {
            if (!CommandCameraMath.Finite(target))
                return current;
            if (current <= 0 || target <= 0 || dt <= 0 || dt > snapAfter || tau <= 0)
                return target;
            var a = 1 - System.Math.Exp(-dt / tau);
            return System.Math.Exp(System.Math.Log(current) + a * (System.Math.Log(target) - System.Math.Log(current)));
        }
        /// <summary>
        /// The ray is limited to reachM and half the distance. When it rises, it is also limited so
        /// that ray·rise stays within ceilingM. For example, distance 1000, reach 800, rise 0.5 and
        /// ceiling 100 give min(800, 500, 200) = 200. Rays shorter than 1 m, and non-finite inputs,
        /// give 0.
        /// </summary>
        public static double SceneryRayM(double distanceM, double rise, double reachM, double ceilingM)
        {
            if (!CommandCameraMath.Finite(distanceM) || !CommandCameraMath.Finite(rise))
                return 0.0;
            var ray = System.Math.Min(reachM, 0.5 * distanceM);
            if (rise > 0)
                ray = System.Math.Min(ray, ceilingM / rise);
            return ray >= 1.0 ? ray : 0.0;
        }
        /// <summary>
        /// Finds the closest point by projecting the centre onto the segment with the parameter
        /// clamped to [0,1]; a zero-length segment uses a. A segment that only touches the sphere
        /// counts as clear, and a non-positive radius is always clear.
        /// </summary>
        public static bool SegmentClearOfSphere(DVec3 a, DVec3 b, DVec3 centre, double radius)
        {
            if (radius <= 0)
                return true;
            var seg = b - a;
            var len2 = DVec3.Dot(seg, seg);
            var s = len2 > 0 ? DVec3.Dot(centre - a, seg) / len2 : 0.0;
            s = System.Math.Max(0.0, System.Math.Min(1.0, s));
            var near = a + seg * s;
            var d = (centre - near).Magnitude;
            return d >= radius;
        }
        /// <summary>
        /// First tests the shortened segment against the solid core sphere. Then it samples terrain
        /// only where the segment lies inside the radiusMax sphere, at samples+1 evenly spaced
        /// points. A sample below surfaceRadiusAt minus a local lowering blocks the sight line. The
        /// lowering applies near a landed end and lets ground under a craft sitting on the surface
        /// not count against it.
        /// </summary>
        public static bool SegmentClearOfTerrain(DVec3 a, DVec3 b, DVec3 centre, double radius, double radiusMax, System.Func<DVec3, double> surfaceRadiusAt, int samples, double targetRadius = 0, double stationRadius = 0)
        {
            // The lowerings are taken from the original endpoints, because the trimming below
            // moves a and b.
            var lowerEnd = CommandCameraMath.LandedGroundLowering(b, centre, radiusMax, surfaceRadiusAt, targetRadius);
            var lowerStart = CommandCameraMath.LandedGroundLowering(a, centre, radiusMax, surfaceRadiusAt, stationRadius);
            var span = b - a;
            var length = span.Magnitude;
            // Pulls the target end back by targetRadius and the start forward by stationRadius so
            // each subject's own extent does not block the line. If a trim is longer than the
            // segment, the segment collapses to a single point.
            if (targetRadius > 0)
                b = length > targetRadius ? b - span * (targetRadius / length) : a;
            if (stationRadius > 0)
            {
                var run = b - a;
                var runLength = run.Magnitude;
                a = runLength > stationRadius ? a + run * (stationRadius / runLength) : b;
            }
            if (!CommandCameraMath.SegmentClearOfSphere(a, b, centre, radius))
                return false;
            // Without a sampler, with no samples, or with no band between the core and radiusMax,
            // the sphere test alone decides.
            if (surfaceRadiusAt == null || samples < 1 || radiusMax <= radius)
                return true;
            double t0;
            double t1;
            // A segment that never enters the radiusMax sphere cannot meet terrain.
            if (!CommandCameraMath.SegmentInsideSphere(a, b, centre, radiusMax, out t0, out t1))
                return true;
            var seg = b - a;
            var trimmedLength = seg.Magnitude;
            var reach = CommandCameraMath.LandedGroundReach(lowerEnd);
            var reachAtStart = CommandCameraMath.LandedGroundReach(lowerStart);
            for (var i = 0; i <= samples; i++)
            {
                var t = t0 + (t1 - t0) * i / samples;
                var p = a + seg * t;
                var down = 0.0;
                if (lowerEnd > 0)
                    down = System.Math.Max(down, lowerEnd * System.Math.Max(0.0, System.Math.Min(1.0, 2 - (1 - t) * trimmedLength / reach)));
                if (lowerStart > 0)
                    down = System.Math.Max(down, lowerStart * System.Math.Max(0.0, System.Math.Min(1.0, 2 - t * trimmedLength / reachAtStart)));
                if ((p - centre).Magnitude < surfaceRadiusAt(p) - down)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// For an endpoint inside radiusMax, gives its depth below the sampled surface (capped at
        /// LandedGroundSlackM) plus the craft radius, floored at 0. For example, 10 m deep with a 2
        /// m craft gives 12, and 50 m above ground gives 0. A non-positive or NaN craft radius
        /// gives 0.
        /// </summary>
        private static double LandedGroundLowering(DVec3 end, DVec3 centre, double radiusMax, System.Func<DVec3, double> surfaceRadiusAt, double craftRadius)
        {
            if (!(craftRadius > 0) || surfaceRadiusAt == null)
                return 0.0;
            var endRadius = (end - centre).Magnitude;
            if (endRadius >= radiusMax)
                return 0.0;
            return System.Math.Max(0.0, System.Math.Min(surfaceRadiusAt(end) - endRadius, LandedGroundSlackM) + craftRadius);
        }
        /// <summary>
        /// The taper distance is at least 200 m, or four times the lowering when that is larger.
        /// </summary>
        public static double LandedGroundReach(double lower) => System.Math.Max(200, 4 * lower);
        /// <summary>
        /// A target at or above the capping sphere, plus a relative epsilon, is returned unchanged.
        /// Otherwise the sight end is pulled back toward `from` by twice the terrain band plus
        /// epsilon; a view shorter than that returns `from`. For example, radius 600000 and
        /// radiusMax 606000 give an inset of about 12000.6 m.
        /// </summary>
        public static DVec3 SurfaceSightEnd(DVec3 from, DVec3 target, DVec3 centre, double radius, double radiusMax)
        {
            var capping = System.Math.Max(radius, radiusMax);
            var epsilon = radius * 1E-06;
            if ((target - centre).Magnitude >= capping + epsilon)
                return target;
            var inset = 2 * (capping - radius) + epsilon;
            var toTarget = target - from;
            var viewLength = toTarget.Magnitude;
            if (viewLength <= inset)
                return from;
            return target - toTarget * (inset / viewLength);
        }
        /// <summary>
        /// Solves |a + t·seg − centre|² = r² and returns the overlap clipped to [0,1]. A tangent
        /// touch (disc ≤ 0) and a sphere wholly before or after the segment report no overlap. A
        /// zero-length segment reports whether a lies strictly inside, with t0 = t1 = 0.
        /// </summary>
        public static bool SegmentInsideSphere(DVec3 a, DVec3 b, DVec3 centre, double radius, out double t0, out double t1)
        {
            t0 = t1 = 0.0;
            var seg = b - a;
            var oc = a - centre;
            var aa = DVec3.Dot(seg, seg);
            var bb = 2 * DVec3.Dot(seg, oc);
            var cc = DVec3.Dot(oc, oc) - radius * radius;
            if (aa <= 0.0)
                return cc < 0.0;
            var disc = bb * bb - 4 * aa * cc;
            if (disc <= 0)
                return false;
            var sq = System.Math.Sqrt(disc);
            var lo = (-bb - sq) / (2 * aa);
            var hi = (-bb + sq) / (2 * aa);
            if (hi < 0.0 || lo > 1.0)
                return false;
            t0 = System.Math.Max(lo, 0.0);
            t1 = System.Math.Min(hi, 1.0);
            return true;
        }
        /// <summary>
        /// Gives the farthest part distance from the centre plus pad, but never less than min. A
        /// null or empty list gives max(pad, min).
        /// </summary>
        public static double BoundingRadius(System.Collections.Generic.IList<DVec3> partPositions, DVec3 centre, double pad, double min)
        {
            var max = 0.0;
            if (partPositions != null)
                for (var i = 0; i < partPositions.Count; ++i)
                {
                    var d = (partPositions[i] - centre).Magnitude;
                    if (d > max)
                        max = d;
                }
            max += pad;
            return max < min ? min : max;
        }
        public static bool Finite(DVec3 v) => CommandCameraMath.Finite(v.X) && CommandCameraMath.Finite(v.Y) && CommandCameraMath.Finite(v.Z);
        public static bool Finite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);
        /// <summary>
        /// Eases linearly by the fraction 1 − e^(−dt/tau). A non-finite target holds the current
        /// value. dt ≤ 0, dt beyond snapAfter, or tau ≤ 0 jumps straight to the target.
        /// </summary>
        public static DVec3 EaseToward(DVec3 current, DVec3 target, double dt, double tau, double snapAfter)
        {
            if (!CommandCameraMath.Finite(target))
                return current;
            if (dt <= 0 || dt > snapAfter || tau <= 0)
                return target;
            var a = 1 - System.Math.Exp(-dt / tau);
            return current + (target - current) * a;
        }
        /// <summary>
        /// Another craft always uses Source. For this craft, an undrawn aim gives NoFix only when
        /// aiming at a craft whose light is gone. A drawn aim gives Drawn only when it is drawn in
        /// the past; otherwise it gives Source.
        /// </summary>
        public static TruthAimPlace TruthAimPlaceFor(bool aimIsCraft, bool sameCraft, bool drawn, bool drawnPast, bool lightGone)
        {
            if (!sameCraft)
                return TruthAimPlace.Source;
            if (!drawn)
                return aimIsCraft && lightGone ? TruthAimPlace.NoFix : TruthAimPlace.Source;
            return !drawnPast ? TruthAimPlace.Source : TruthAimPlace.Drawn;
        }
        /// <summary>
        /// A solve at or after the path start, or a NaN time, always holds. Before the start, the
        /// body known at solve time is used, or else the body before the path. A negative body
        /// means unknown and is accepted; any other value must match pathBody.
        /// </summary>
        public static bool TruthPathHolds(double solvedUt, double pathFromUt, int pathBody, int bodyAtSolved, int bodyBeforePath)
        {
            if (!(solvedUt < pathFromUt))
                return true;
            var before = bodyAtSolved >= 0 ? bodyAtSolved : bodyBeforePath;
            return before < 0 || before == pathBody;
        }
        /// <summary>
        /// Fails only when the light time exceeds one forecast step, horizonUt/samples; a NaN light
        /// time passes.
        /// </summary>
        public static bool ForecastHoldsAtLightTime(double lightTimeS, double horizonUt, int samples) => !(lightTimeS > horizonUt / samples);
        /// <summary>
        /// One sixtieth of a second; it serves as the lower bound for LiveLightTimeS and, times
        /// light speed, as BoundaryM.
        /// </summary>
        public const double BoundaryLightTimeS = 0.016666666666666666;
        /// <summary>
        /// Without a positive light speed there is no delay, so the result is 0. Otherwise it is
        /// the farthest part's light time, never below the boundary. For example, 100 m at 3e8 m/s
        /// is far below 1/60 s, so the result is 1/60.
        /// </summary>
        public static double LiveLightTimeS(System.Nullable<double> lightSpeed, double farthestOwnPartM)
        {
            if (!lightSpeed.HasValue || !(lightSpeed.Value > 0))
                return 0.0;
            var geometry = farthestOwnPartM > 0 && !double.IsInfinity(farthestOwnPartM) ? farthestOwnPartM / lightSpeed.Value : 0.0;
            return System.Math.Max(BoundaryLightTimeS, geometry);
        }
        /// <summary>
        /// NaN signals that there is no light speed; for example, 3e8 m/s gives 5e6 m.
        /// </summary>
        public static double BoundaryM(System.Nullable<double> lightSpeed)
        {
            if (!lightSpeed.HasValue || !(lightSpeed.Value > 0))
                return double.NaN;
            return lightSpeed.Value * BoundaryLightTimeS;
        }
        /// <summary>
        /// Each part counts as its origin's distance plus its radius. Missing, short or
        /// non-positive radii count as 0, and null origins give 0.
        /// </summary>
        public static double FarthestPartM(DVec3 lens, System.Collections.Generic.IList<DVec3> origins, System.Collections.Generic.IList<double> radii)
        {
            var farthest = 0.0;
            if (origins == null)
                return farthest;
            for (var i = 0; i < origins.Count; i++)
            {
                var r = radii != null && i < radii.Count && radii[i] > 0 ? radii[i] : 0.0;
                var d = (origins[i] - lens).Magnitude + r;
                if (d > farthest)
                    farthest = d;
            }
            return farthest;
        }
        /// <summary>
        /// Single-precision machine epsilon.
        /// </summary>
        public const double FloatEpsilon = 1.1920929E-07;
        /// <summary>
        /// The floor is the distance at which distance·sizeAtUnit spans minUlps single-precision
        /// steps at magnitude worldExtent. The result is the larger of preferred and the floor, but
        /// never beyond range. For example, minUlps 4, extent 1e6 and size 0.001 give a floor of
        /// about 477; preferred 100 then becomes 477, and a range of 300 caps it at 300.
        /// </summary>
        public static double ImpostorDistance(double range, double preferred, double sizeAtUnit, double worldExtent, double minUlps)
        {
            var floor = sizeAtUnit > 0 ? minUlps * FloatEpsilon * worldExtent / sizeAtUnit : 0.0;
            var target = System.Math.Max(preferred, floor);
            return range < target ? range : target;
        }
        /// <summary>
        /// The height of one pixel at unit distance, 2·tan(fov/2)/pixels; for example, 90° over
        /// 1000 pixels gives 0.002. The pixel count is floored at 1.
        /// </summary>
        public static double PixelSizeAtUnit(double fovDeg, int pixels) => 2 * System.Math.Tan(fovDeg * 0.5 * 0.017453292519943295) / System.Math.Max(1, pixels);
        public static double BracketHalfPx(double radius, double distance, double fovDeg, int rows) => radius <= 0 ? 0 : CommandCameraMath.BracketHalfPxForTan(CommandCameraMath.FramingTan(radius, distance), fovDeg, rows);
        /// <summary>
        /// The half-tangent divided by the pixel size, capped at the row count. For example, 0.01
        /// at 90° over 1000 rows gives 5 px. An infinite tangent fills every row, and zero,
        /// negative or NaN gives 0.
        /// </summary>
        public static double BracketHalfPxForTan(double halfTan, double fovDeg, int rows)
        {
            var rowCount = System.Math.Max(1, rows);
            if (!(halfTan > 0))
                return 0;
            if (double.IsInfinity(halfTan))
                return rowCount;
            var pixelSize = CommandCameraMath.PixelSizeAtUnit(fovDeg, rowCount);
            return !(pixelSize > 0) ? rowCount : System.Math.Min(halfTan / pixelSize, rowCount);
        }
        /// <summary>
        /// Prefers the model radius, then the parts size, then the supplied fallback; a value
        /// counts only when positive.
        /// </summary>
        public static double SubjectSizeM(double modelRadiusM, double partsSizeM, double unknownM) => modelRadiusM > 0 ? modelRadiusM : partsSizeM > 0 ? partsSizeM : unknownM;
        public const double PlaceholderSiteHeightM = 10;
        /// <summary>
        /// The model setting forces a model, and non-markers never switch. A marker becomes a model
        /// when its full bracket (twice the half) reaches 6 px, and one that was a model stays so
        /// down to 4 px.
        /// </summary>
        public static bool SubjectAsModel(bool modelSetting, bool marker, bool wasModel, double radius, double distance, double fovDeg, int rows)
        {
            if (modelSetting)
                return true;
            if (!marker)
                return false;
            var bracketPx = 2 * CommandCameraMath.BracketHalfPx(radius, distance, fovDeg, rows);
            return bracketPx >= (wasModel ? ModelLeaveBelowPx : PointBelowPx);
        }
        /// <summary>
        /// Needs a decision and a matching model, then either the forcing setting or a size that
        /// was not guessed.
        /// </summary>
        public static bool ShowsModel(bool decided, bool modelMatches, bool modelSetting, bool sizeGuessed) => decided & modelMatches && (modelSetting || !sizeGuessed);
        /// <summary>
        /// Fits when the half-angle asin(r/d) is within half of fovMax. No radius always fits, and
        /// a camera at or inside the sphere never does.
        /// </summary>
        public static bool FramingFits(double radius, double distance, double fovMaxDeg)
        {
            if (radius <= 0)
                return true;
            if (distance <= radius)
                return false;
            return System.Math.Asin(radius / distance) <= fovMaxDeg * 0.5 * 0.017453292519943295;
        }
        /// <summary>
        /// UtStripeValue packs time into this many bits, and UtStripeBit reads them with index 0 as
        /// the most significant.
        /// </summary>
        public const int UtStripeBits = 48;
        public const string BlankVantageGone = "vantage craft gone";
        public const string BlankNoVantage = "no vantage";
        [System.Obsolete("A silent holder's feeds show its own silence text, or DefaultSilentText")]
        public const string BlankNotResponding = DefaultSilentText;
        public const string DefaultSilentText = "Authority not responding";
        /// <summary>
        /// Passes a null silent text, so a timeout shows DefaultSilentText.
        /// </summary>
        public static string BlankReason(bool governed, bool timedOut, string explicitBlank, bool vantageGone = false) => BlankReason(governed, timedOut, explicitBlank, vantageGone, null);
        /// <summary>
        /// Priority order: vantage gone, then ungoverned (null, meaning no blank), then timed out
        /// with the silent text, then the explicit text. An empty string is treated as absent.
        /// </summary>
        public static string BlankReason(bool governed, bool timedOut, string explicitBlank, bool vantageGone, string silentText)
        {
            if (vantageGone)
                return BlankVantageGone;
            if (!governed)
                return null;
            if (timedOut)
                return !string.IsNullOrEmpty(silentText) ? silentText : DefaultSilentText;
            return !string.IsNullOrEmpty(explicitBlank) ? explicitBlank : null;
        }
        /// <summary>
        /// Codes: -1 means light speed is off, 0 means not placed or NaN time, 1 means a zero or
        /// negative delay (live), and 2 means a positive delay (past). DrawnLightName maps these
        /// same values to names.
        /// </summary>
        public static int DrawnLightState(bool lightSpeed, bool placed, double lightS)
        {
            if (!lightSpeed)
                return -1;
            return !placed || double.IsNaN(lightS) ? 0 : lightS > 0 ? 2 : 1;
        }
        public static string DrawnLightName(int state)
        {
            switch (state)
            {
                case 0:
                    return "none";
                case 1:
                    return "live";
                case 2:
                    return "past";
                default:
                    return "off";
            }
        }
        /// <summary>
        /// Logs on any change of state, and also on a new aim unless light speed is off.
        /// </summary>
        public static bool AimLightLogDue(int state, int logged, bool newAim) => state != logged || (newAim && state != -1);
        /// <summary>
        /// Returns NaN while visible. When occluded it keeps the first occlusion time, so repeated
        /// calls do not reset it.
        /// </summary>
        public static double OccludedSince(bool occluded, double since, double ut)
        {
            if (!occluded)
                return double.NaN;
            return double.IsNaN(since) ? ut : since;
        }

        /// <summary>
        /// Makes north and east orthonormal against up and each other (east is also made
        /// perpendicular to north). It then measures azimuth from north toward east and elevation
        /// toward up; for example, azimuth 90 and elevation 0 give east.
        /// </summary>
        public static DVec3 DirectionVector(DVec3 up, DVec3 north, DVec3 east, double azimuthDeg, double elevationDeg)
        {
            var u = up.Normalized;
            var n = (north - u * DVec3.Dot(north, u)).Normalized;
            var e = east - u * DVec3.Dot(east, u);
            e = (e - n * DVec3.Dot(e, n)).Normalized;
            var az = azimuthDeg * Math.PI / 180.0;
            var el = elevationDeg * Math.PI / 180.0;
            return (n * (Math.Cos(el) * Math.Cos(az)) + e * (Math.Cos(el) * Math.Sin(az)) + u * Math.Sin(el)).Normalized;
        }

        // normLevel spans the whole ladder (low .. middle .. top). Each half
        // interpolates geometrically between its ends.
        public static double LensFovMin(double normLevel, double lowest, double middle, double top)
        {
            if (double.IsNaN(normLevel))
                normLevel = 0;
            var x = Math.Max(0.0, Math.Min(1.0, normLevel));
            // Forces lowest ≥ middle ≥ top before interpolating. For example, x = 0.25 with lowest
            // 60 and middle 15 gives t = 0.5 and 60·sqrt(0.25) = 30.
            middle = Math.Max(middle, top);
            lowest = Math.Max(lowest, middle);
            var from = x <= 0.5 ? lowest : middle;
            var to = x <= 0.5 ? middle : top;
            var t = x <= 0.5 ? x * 2 : (x - 0.5) * 2;
            return from * Math.Pow(to / from, t);
        }

        /// <summary>
        /// Follows a merge only when the watched id equals the old id and the new id is non-zero; a
        /// watched id of 0 stays 0.
        /// </summary>
        public static uint MergedPersistentId(uint watched, uint oldPid, uint newPid)
        {
            if (watched == 0 || watched != oldPid || newPid == 0)
                return watched;
            return newPid;
        }

        public static bool SavedRecordCounts(bool liveVesselsAuthoritative, bool vesselBuilt, bool vesselDestroyed) => !liveVesselsAuthoritative && !(vesselBuilt && vesselDestroyed);

        public const double PlaceholderSiteRadiusM = 20;
        public const double PlaceholderSiteFraction = 0.5;
        public const double PlaceholderAzimuthDeg = 90;

        public static PlaceholderAim PlaceholderFor(bool ridesCraft, bool besideLaunchSite)
        {
            if (ridesCraft)
                return PlaceholderAim.MountForward;
            return besideLaunchSite ? PlaceholderAim.LaunchSite : PlaceholderAim.Horizon;
        }

        /// <summary>
        /// Returns a 1-based level. A max index below 1 defaults to 2, and NaN is read as 0.
        /// Math.Round rounds midpoints to even, so 0.25 with max 2 gives round(0.5) = 0, which is
        /// level 1, and 0.5 gives level 2.
        /// </summary>
        public static int TrackingLevel(double normLevel, int maxLevelIndex)
        {
            if (maxLevelIndex < 1)
                maxLevelIndex = 2;
            if (double.IsNaN(normLevel))
                normLevel = 0;
            var x = Math.Max(0.0, Math.Min(1.0, normLevel));
            return (int)Math.Round(x * maxLevelIndex) + 1;
        }

        public const string EligibleOk = "ok";
        public const string EligibleTooFar = "tooFar";
        public const string EligibleLevelTooLow = "levelTooLow";
        public const string EligibleNotTrackable = "notTrackable";
        internal const string EligibleNotPositioned = "notPositioned";
        internal const string EligibleRefused = "refused";
        internal const string EligibleStale = "stale";
        internal const string EligibleTooUncertain = "tooUncertain";
        internal const string RefusalStale = "stale";

        /// <summary>
        /// Being ungated with no tracked-object allowance for an unowned target ranks first, then
        /// untrackable. Ungated targets are otherwise always ok, and gated ones are checked against
        /// the range.
        /// </summary>
        public static string Eligibility(bool gated, bool trackable, bool unowned, int trackedObjectLimit, double rangeM, double maxRangeM)
        {
            if (gated && unowned && trackedObjectLimit <= 0)
                return EligibleLevelTooLow;
            if (!trackable)
                return EligibleNotTrackable;
            if (!gated)
                return EligibleOk;
            return rangeM > maxRangeM ? EligibleTooFar : EligibleOk;
        }

        /// <summary>
        /// A positioned craft takes the career code, but a career "ok" becomes tooUncertain when
        /// flagged. A refusal maps to stale or refused, a listed craft uses the career rules only
        /// when allowed, and any other state gives null.
        /// </summary>
        internal static string TargetEligibility(CraftFixState state, string refusalCode, bool listedTakesCareerRules, string careerCode, bool tooUncertain = false)
        {
            switch (state)
            {
                case CraftFixState.Positioned:
                    return careerCode == EligibleOk && tooUncertain ? EligibleTooUncertain : careerCode;
                case CraftFixState.Refused:
                    return refusalCode == RefusalStale ? EligibleStale : EligibleRefused;
                case CraftFixState.Listed:
                    return listedTakesCareerRules ? careerCode : EligibleNotPositioned;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Unknown and null codes give an empty string.
        /// </summary>
        public static string EligibilityText(string code)
        {
            switch (code)
            {
                case EligibleOk:
                    return "Trackable";
                case EligibleTooFar:
                    return "Out of tracking range";
                case EligibleLevelTooLow:
                    return "Upgrade the Tracking Station";
                case EligibleNotTrackable:
                    return "Not tracked";
                case EligibleNotPositioned:
                    return "Position not known";
                case EligibleRefused:
                    return "Refused";
                case EligibleStale:
                    return "Out of date";
                case EligibleTooUncertain:
                    return "Position too uncertain";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Scales to the given significant digits; for example, 12345 with 2 digits gives a
        /// magnitude of 10^(4+1−2) = 1000 and a result of 12000. Zero, NaN and infinities pass
        /// through.
        /// </summary>
        public static double RoundSignificant(double v, int digits)
        {
            if (v == 0 || double.IsNaN(v) || double.IsInfinity(v))
                return v;
            var magnitude = Math.Pow(10, Math.Floor(Math.Log10(Math.Abs(v))) + 1 - digits);
            return Math.Round(v / magnitude) * magnitude;
        }

        /// <summary>
        /// Rodrigues' rotation formula; the axis must be unit length, and the angle is in radians.
        /// </summary>
        public static DVec3 RotateAbout(DVec3 v, DVec3 unitAxis, double angle)
        {
            var cos = Math.Cos(angle);
            var sin = Math.Sin(angle);
            return v * cos + DVec3.Cross(unitAxis, v) * sin + unitAxis * (DVec3.Dot(unitAxis, v) * (1 - cos));
        }

        /// <summary>
        /// Turns the body-relative offset by spin magnitude × dt about the spin axis, then adds the
        /// centre. Zero spin or zero dt simply translates.
        /// </summary>
        public static DVec3 CarriedByBody(DVec3 relNow, DVec3 centreAtT, DVec3 spin, double dt)
        {
            var s = spin.Magnitude;
            if (s <= 0.0 || dt == 0.0)
                return centreAtT + relNow;
            return centreAtT + RotateAbout(relNow, spin * (1.0 / s), s * dt);
        }

        /// <summary>
        /// Undoes the body's turn over dt by rotating with the negative angle, then re-anchors the
        /// point to the current centre.
        /// </summary>
        public static DVec3 ToBodyFrameNow(DVec3 worldAtT, DVec3 centreAtT, DVec3 centreNow, DVec3 spin, double dt)
        {
            var rel = worldAtT - centreAtT;
            var s = spin.Magnitude;
            if (s <= 0.0 || dt == 0.0)
                return centreNow + rel;
            return centreNow + RotateAbout(rel, spin * (1.0 / s), -s * dt);
        }

        /// <summary>
        /// Removes the body's turn as ToBodyFrameNow does, then takes dot products with the three
        /// axes; this is a true coordinate change only if the axes are orthonormal.
        /// </summary>
        public static DVec3 ToBodyLocal(DVec3 worldAtT, DVec3 centreAtT, DVec3 spin, double dt, DVec3 axisX, DVec3 axisY, DVec3 axisZ)
        {
            var rel = worldAtT - centreAtT;
            var s = spin.Magnitude;
            if (s > 0.0 && dt != 0.0)
                rel = RotateAbout(rel, spin * (1.0 / s), -s * dt);
            return new DVec3(DVec3.Dot(rel, axisX), DVec3.Dot(rel, axisY), DVec3.Dot(rel, axisZ));
        }

        /// <summary>
        /// Clamped projection onto the segment; a zero-length segment measures from a.
        /// </summary>
        public static double DistanceToSegment(DVec3 p, DVec3 a, DVec3 b)
        {
            var seg = b - a;
            var len2 = DVec3.Dot(seg, seg);
            var s = len2 > 0.0 ? DVec3.Dot(p - a, seg) / len2 : 0.0;
            if (s < 0)
                s = 0;
            if (s > 1)
                s = 1;
            return (p - (a + seg * s)).Magnitude;
        }

        /// <summary>
        /// A lower bound on the closest approach during the span when the distance changes at most
        /// `rate`. The distance can fall no lower than d0 − rate·span, and it must still climb back
        /// to d1, so it stays at least (d0 + d1 − rate·span)/2. For example, 100, 100, 10 and 10
        /// give 50.
        /// </summary>
        public static bool MayReach(double d0, double d1, double rate, double span, double radius)
        {
            var closest = Math.Max(d0 - rate * span, 0.5 * (d0 + d1 - rate * span));
            return closest <= radius;
        }

        /// <summary>
        /// atan2 of the cross length and the dot product stays accurate near 0 and π and needs no
        /// normalising.
        /// </summary>
        public static double AngleBetween(DVec3 a, DVec3 b) => Math.Atan2(DVec3.Cross(a, b).Magnitude, DVec3.Dot(a, b));
        /// <summary>
        /// A linear degrees-per-row conversion; for example, 0.01 rad (about 0.573°) at 60° over
        /// 1080 rows gives about 10.3 px.
        /// </summary>
        public static double AngleInPixels(double angleRad, double fovDeg, int rows)
        {
            if (fovDeg <= 0)
                return 0;
            return angleRad * 57.29577951308232 / (fovDeg / Math.Max(1, rows));
        }

        /// <summary>
        /// right = up × forward, giving axes X right, Y up and Z forward; the inputs are assumed
        /// orthonormal.
        /// </summary>
        public static DVec3 ToCameraSpace(DVec3 v, DVec3 forward, DVec3 up)
        {
            var right = DVec3.Cross(up, forward);
            return new DVec3(DVec3.Dot(v, right), DVec3.Dot(v, up), DVec3.Dot(v, forward));
        }

        /// <summary>
        /// Builds a rotation matrix whose columns are right, up and forward and converts it to a
        /// quaternion. The branch is chosen on the trace or the largest diagonal term so the
        /// divisor s stays well away from zero. When up is parallel to forward, world Y, or X if
        /// forward is near Y, stands in as the up reference.
        /// </summary>
        public static void LookRotation(DVec3 forward, DVec3 up, out double x, out double y, out double z, out double w)
        {
            var f = forward.Normalized;
            var r = DVec3.Cross(up, f);
            if (!(r.Magnitude > 1E-12))
                r = DVec3.Cross(Math.Abs(f.Y) < 0.9 ? new DVec3(0.0, 1.0, 0.0) : new DVec3(1.0, 0.0, 0.0), f);
            var right = r.Normalized;
            var u = DVec3.Cross(f, right);
            var m00 = right.X;
            var m01 = u.X;
            var m02 = f.X;
            var m10 = right.Y;
            var m11 = u.Y;
            var m12 = f.Y;
            var m20 = right.Z;
            var m21 = u.Z;
            var m22 = f.Z;
            var trace = m00 + m11 + m22;
            double s;
            if (trace > 0.0)
            {
                s = 0.5 / Math.Sqrt(trace + 1.0);
                w = 0.25 / s;
                x = (m21 - m12) * s;
                y = (m02 - m20) * s;
                z = (m10 - m01) * s;
            }
            else if (m00 > m11 && m00 > m22)
            {
                s = 2.0 * Math.Sqrt(1.0 + m00 - m11 - m22);
                w = (m21 - m12) / s;
                x = 0.25 * s;
                y = (m01 + m10) / s;
                z = (m02 + m20) / s;
            }
            else if (m11 > m22)
            {
                s = 2.0 * Math.Sqrt(1.0 + m11 - m00 - m22);
                w = (m02 - m20) / s;
                x = (m01 + m10) / s;
                y = 0.25 * s;
                z = (m12 + m21) / s;
            }
            else
            {
                s = 2.0 * Math.Sqrt(1.0 + m22 - m00 - m11);
                w = (m10 - m01) / s;
                x = (m02 + m20) / s;
                y = (m12 + m21) / s;
                z = 0.25 * s;
            }
        }

        public static void PerspectiveTerms(double fovDeg, double aspect, out double m00, out double m11)
        {
            // m11 = cot(fov/2) and m00 = m11/aspect; tiny floors avoid division by zero. For
            // example, 90° and aspect 2 give 1 and 0.5.
            m11 = 1.0 / Math.Tan(Math.Max(1e-6, fovDeg) * 0.5 * 0.017453292519943295);
            m00 = m11 / Math.Max(1e-6, aspect);
        }

        /// <summary>
        /// Points ahead go through a perspective divide, have the m02/m12 offsets subtracted, and
        /// map to pixels with Y flipped so row 0 is the top. Points behind or on the eye plane are
        /// marked Behind and pushed a full frame diagonal from the centre along their X and −Y
        /// direction. A point dead behind is sent straight down.
        /// </summary>
        public static FrameProjection ProjectCameraSpace(DVec3 c, double m00, double m11, double m02, double m12, int width, int height)
        {
            var w = (double)Math.Max(1, width);
            var h = (double)Math.Max(1, height);
            var p = new FrameProjection();
            p.AngleOffAxisDeg = AngleBetween(new DVec3(0.0, 0.0, 1.0), c) * 57.29577951308232;
            // The forward threshold scales with the sideways size so near-plane points are not
            // divided by almost nothing.
            if (c.Z > 1e-9 * Math.Max(1.0, Math.Abs(c.X) + Math.Abs(c.Y)))
            {
                var ndcX = m00 * c.X / c.Z - m02;
                var ndcY = m11 * c.Y / c.Z - m12;
                p.X = (ndcX + 1.0) * 0.5 * w;
                p.Y = (1.0 - ndcY) * 0.5 * h;
                p.InFrame = p.X >= 0.0 && p.X <= w && p.Y >= 0.0 && p.Y <= h;
                return p;
            }
            p.Behind = true;
            var sx = c.X;
            var sy = -c.Y;
            var len = Math.Sqrt(sx * sx + sy * sy);
            if (len < 1e-6 * Math.Max(1e-12, c.Magnitude))
            {
                sx = 0.0;
                sy = 1.0;
                len = 1.0;
            }
            var span = Math.Sqrt(w * w + h * h);
            p.X = w * 0.5 + sx / len * span;
            p.Y = h * 0.5 + sy / len * span;
            return p;
        }

        public static FrameProjection Project(DVec3 eye, DVec3 forward, DVec3 up, double m00, double m11, double m02, double m12, int width, int height, DVec3 point)
        {
            var offset = point - eye;
            var cam = ToCameraSpace(offset, forward, up);
            var p = ProjectCameraSpace(cam, m00, m11, m02, m12, width, height);
            p.Distance = offset.Magnitude;
            return p;
        }

        public static double ApparentRadiusPx(double radius, double distance, double fovDeg, int rows)
        {
            if (!(radius > 0) || !(distance > 0))
                return 0.0;
            return BracketHalfPx(radius, distance, fovDeg, rows);
        }

        /// <summary>
        /// Samples the state at even steps. Wherever two neighbours differ, it bisects, keeping `a`
        /// in the previous state and `b` in a different one, until the gap reaches tolerance or
        /// maxSteps. It records b with its state. If that state is not the interval's end state,
        /// more than one change happened, so the interval end is also recorded.
        /// </summary>
        public static void FindEdges<T>(double from, double to, int samples, int maxSteps, double tolerance, Func<double, T> stateAt, Func<T, T, bool> same, List<KeyValuePair<double, T>> edges)
        {
            edges.Clear();
            if (samples < 1 || !(to > from))
                return;
            var span = (to - from) / samples;
            var prev = stateAt(from);
            var prevT = from;
            for (var i = 1; i <= samples; i++)
            {
                // The last sample uses `to` exactly, so rounding in span·i cannot miss the end.
                var t = i == samples ? to : from + span * i;
                var cur = stateAt(t);
                if (!same(prev, cur))
                {
                    var a = prevT;
                    var b = t;
                    var bState = cur;
                    for (var s = 0; s < maxSteps && b - a > tolerance; s++)
                    {
                        var m = 0.5 * (a + b);
                        var ms = stateAt(m);
                        if (same(ms, prev))
                            a = m;
                        else
                        {
                            b = m;
                            bState = ms;
                        }
                    }
                    edges.Add(new KeyValuePair<double, T>(b, bState));
                    if (!same(bState, cur))
                        edges.Add(new KeyValuePair<double, T>(t, cur));
                }
                prev = cur;
                prevT = t;
            }
        }

        /// <summary>
        /// Converts time to rounded milliseconds; for example, 12.5 gives 12500. Non-positive and
        /// NaN give 0, and values at or beyond 2^48 saturate to all 48 bits set.
        /// </summary>
        public static ulong UtStripeValue(double ut)
        {
            if (!(ut > 0))
                return 0UL;
            var ms = Math.Round(ut * 1000.0);
            if (!(ms < 281474976710656.0))
                return (1UL << UtStripeBits) - 1;
            return (ulong)ms;
        }
        /// <summary>
        /// Index 0 reads the most significant of the 48 bits, and index 47 the least.
        /// </summary>
        public static bool UtStripeBit(ulong value, int i) => ((value >> (47 - i)) & 1UL) != 0UL;

        public static double ClipSpan(double craftRadius) => 2 * craftRadius + ClipSlackMeters;

        /// <summary>
        /// Without a far layer, the single near camera either stops at the subject's front when
        /// occluded (but not below twice its native near) or reaches past its back. With a far
        /// layer, the near camera keeps its native far. When occluded, the far camera is off and a
        /// mid camera covers up to the front. When visible, the far camera reaches past the back
        /// and, if split, starts at the front with the mid camera covering the gap. For example,
        /// distance 1000 and radius 5 give a front of 940, which splits against a far native near
        /// of 300 (940 &gt; 600).
        /// </summary>
        public static CommandClipPlan PlanClips(double distance, double craftRadius, bool occluded, bool hasFarLayer, bool wasSplit, float nearNativeNear, float nearNativeFar, float farNativeNear, float farNativeFar)
        {
            var plan = default(CommandClipPlan);
            var span = ClipSpan(craftRadius);
            var front = distance - span;
            var back = distance + span;
            if (!hasFarLayer)
            {
                plan.NearFar = occluded ? (float)Math.Max(nearNativeNear * 2.0, front) : (float)Math.Max(nearNativeFar, back);
                return plan;
            }
            plan.NearFar = nearNativeFar;
            var ratio = wasSplit ? SplitOffRatio : SplitOnRatio;
            var split = front > farNativeNear * ratio;
            plan.Split = split;
            if (occluded)
            {
                plan.FarRender = false;
                plan.MidActive = front > farNativeNear;
                plan.MidNear = farNativeNear;
                plan.MidFar = (float)Math.Min(front, farNativeFar);
                if (front < nearNativeFar)
                    plan.NearFar = (float)Math.Max(nearNativeNear * 2.0, front);
                return plan;
            }
            plan.FarRender = true;
            plan.FarFar = (float)Math.Max(farNativeFar, back);
            if (split)
            {
                plan.MidActive = true;
                plan.MidNear = farNativeNear;
                plan.MidFar = (float)front;
                plan.FarNear = (float)front;
            }
            else
                plan.FarNear = farNativeNear;
            return plan;
        }
    }
}
