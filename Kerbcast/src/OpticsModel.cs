using System;

namespace Kerbcast
{
    // The optics block's arithmetic. Pure: every function is a function of its arguments alone, so it tests without Unity.
    // Given a range there is a blur on target.
    internal static class OpticsModel
    {
        /// <summary>
        /// Radians to arcseconds: 180 * 3600 / pi. BlurOnTarget, FovForBlurPx and PixelArcsec all
        /// convert through it.
        /// </summary>
        public const double ArcsecPerRadian = 206264.80624709636;
        /// <summary>
        /// For a Gaussian, FWHM = sigma * 2 sqrt(2 ln 2). PsfProfile uses it to turn a seeing FWHM
        /// into a sigma.
        /// </summary>
        public const double FwhmPerSigma = 2.3548200450309493;
        public const double MinBlurPx = 1.0;

        /// <summary>
        /// Per-channel coefficient. ExtinctionStops clamps the channel index into 0..2, so any int
        /// is accepted.
        /// </summary>
        public static readonly double[] ExtinctionPerAirmass = { 0.10, 0.18, 0.30 };

        public const double ReferencePressureKPa = 101.325;

        /// <summary>
        /// The four tables run in parallel. Entry i of each belongs to MotionLens[i], which
        /// descends from 15 to 1 arcsec.
        /// </summary>
        private static readonly double[] MotionLens = { 15.0, 4.0, 1.0 };
        private static readonly double[] MotionWobble = { 1.57, 1.26, 1.0 };
        private static readonly double[] MotionBoil = { 0.7, 1.0, 1.3 };
        private static readonly double[] MotionTwinkle = { 0.25, 0.12, 0.05 };

        // Seeing wobble, boil and twinkle against the working resolution, interpolated across the table above.
        public static void SeeingMotion(double resolutionArcsec, out double wobble, out double boil, out double twinkle)
        {
            double[] lens = MotionLens, wob = MotionWobble, boilTab = MotionBoil, twk = MotionTwinkle;
            // Floored at 1e-3 so a zero or negative resolution still gives a finite log.
            double f = Math.Log(Math.Max(resolutionArcsec, 1e-3));

            // Interpolate in log-lens, clamped at both ends.
            int seg = f >= Math.Log(lens[1]) ? 0 : 1;
            // For example, 2 arcsec picks segment 1 with g = 0.5: wobble 1.13, boil 1.15, twinkle
            // 0.085. Above 15 or below 1 arcsec, the end values hold.
            double g = Math.Max(0.0, Math.Min(1.0, (f - Math.Log(lens[seg])) / (Math.Log(lens[seg + 1]) - Math.Log(lens[seg]))));
            wobble = wob[seg] + (wob[seg + 1] - wob[seg]) * g;
            boil = boilTab[seg] + (boilTab[seg + 1] - boilTab[seg]) * g;
            twinkle = twk[seg] + (twk[seg + 1] - twk[seg]) * g;
        }

        public const double DaySkyStops = 1.5;   // Assess's default daylight penalty

        /// <summary>
        /// A new instance is built on every read, so a caller editing its copy leaves later reads
        /// at these values.
        /// </summary>
        public static OpticsKnobs Defaults => new OpticsKnobs { ResolutionArcsec = 1.0, SeeingArcsec = 1.0, SeeingAirmassPower = 0.6, BrightnessHold = 1.0, DaySkyStrength = 0.30 };

        // --- the atmosphere ---------------------------------------------------------------------------

        public static double AirFactor(double pressureKPa)
        {
            // The negated test also rejects NaN. A factor of 0 switches off seeing, extinction and
            // daylight downstream.
            if (!(pressureKPa > 0.0) || double.IsInfinity(pressureKPa)) return 0.0;
            // Capped at 1, so pressure above the reference never adds air. For example, 50.66 kPa
            // gives sqrt(0.5) = 0.707.
            return Math.Sqrt(Math.Min(1.0, pressureKPa / ReferencePressureKPa));
        }

        // Kasten-Young: 1 at the zenith, about 38 at the horizon.
        public static double Airmass(double elevationDeg)
        {
            // A NaN elevation is taken as the zenith. Anything outside 0..90 deg is clamped, so
            // the result stays between 1 and about 38.
            double h = double.IsNaN(elevationDeg) ? 90.0 : Math.Max(0.0, Math.Min(90.0, elevationDeg));
            // For example, 30 deg gives about 1.99.
            return 1.0 / (Math.Sin(h * Math.PI / 180.0) + 0.50572 * Math.Pow(h + 6.07995, -1.6364));
        }

        public static double Seeing(double zenithArcsec, double airmass, double power, double airFactor)
        {
            // Zero, negative or NaN zenith seeing, or no air, means no seeing at all.
            if (!(zenithArcsec > 0.0) || !(airFactor > 0.0)) return 0.0;
            // Airmass is floored at 1. For example, 1 arcsec at airmass 2 with power 0.6 and air
            // factor 1 gives 2^0.6 = 1.52 arcsec.
            return zenithArcsec * airFactor * Math.Pow(Math.Max(1.0, airmass), power);
        }

        // --- the blur ---------------------------------------------------------------------------------

        public static double CombinedBlur(double resolutionArcsec, double seeingArcsec)
        {
            // Added in quadrature. For example, 1 and 1.52 arcsec combine to 1.82 arcsec. Negative
            // inputs count as 0.
            return Math.Sqrt(Sq(Math.Max(0.0, resolutionArcsec)) + Sq(Math.Max(0.0, seeingArcsec)));
        }

        // What a blur means at a range, in metres.
        public static double BlurOnTarget(double rangeM, double blurArcsec)
        {
            // NaN rather than 0, so an unusable range stays distinguishable. Assess maps it to 0
            // stops.
            if (!(rangeM > 0.0) || double.IsInfinity(rangeM)) return double.NaN;
            // For example, 1 arcsec at 10 km spans 0.048 m.
            return rangeM * blurArcsec / ArcsecPerRadian;
        }

        // --- throughput -------------------------------------------------------------------------------

        // Extinction beyond the zenith's airmass, in stops: 0.4 * log2(10) stops per magnitude.
        public static double ExtinctionStops(double airmass, double airFactor, int channel = 1)
        {
            if (!(airFactor > 0.0)) return 0.0;
            // The coefficient scales with the air factor squared, which is the pressure ratio.
            double k = ExtinctionPerAirmass[Math.Max(0, Math.Min(2, channel))] * airFactor * airFactor;
            // Only airmass beyond 1 counts, so the zenith costs nothing. For example, airmass 2,
            // channel 1, air factor 1 gives 0.4 * 0.18 * 3.32 = 0.24 stops.
            return 0.4 * k * Math.Max(0.0, airmass - 1.0) * Math.Log(BodyGainCap, 2.0);
        }

        /// <summary>
        /// For example, 0.24 stops passes 2^-0.24 = 0.85 of the light.
        /// </summary>
        public static double Transmission(double airmass, double airFactor, int channel) =>
            Math.Pow(2.0, -ExtinctionStops(airmass, airFactor, channel));

        // --- the daylight sky --------------------------------------------------------------------------

        // The normalized daylight term: 0 with the Sun below -6 deg, 1 at and above +6 deg, smoothstep between.
        // Scaled by the air factor, so airless bodies get none.
        public static double DaySky(double sunElevationDeg, double airFactor)
        {
            if (!(airFactor > 0.0) || double.IsNaN(sunElevationDeg)) return 0.0;
            // Maps -6..+6 deg onto 0..1. A Sun on the horizon gives t = 0.5 and a smoothstep of
            // 0.5.
            double t = Math.Max(0.0, Math.Min(1.0, (sunElevationDeg + 6.0) / 12.0));
            // The air factor is capped at 1 so it can only thin the sky, never brighten it.
            return t * t * (3.0 - 2.0 * t) * Math.Min(1.0, airFactor);
        }

        // The whole reading for a site at a range. ClarityStops falls with the blur on target, extinction and daylight;
        // without air the airmass is 1.
        public static OpticsReading Assess(OpticsSite site, double rangeM, double daySkyStops = DaySkyStops)
        {
            // Without air, Airmass is never evaluated, and extinction and seeing stay at 0.
            double a = site.AirFactor > 0.0 ? Airmass(site.ElevationDeg) : 1.0;
            double seeing = Seeing(site.ZenithSeeingArcsec, a, site.SeeingAirmassPower, site.AirFactor);
            double blur = CombinedBlur(site.ResolutionArcsec, seeing);
            double onTarget = BlurOnTarget(rangeM, blur);
            double ext = ExtinctionStops(a, site.AirFactor, 1);
            double day = DaySky(site.SunElevationDeg, site.AirFactor);
            return new OpticsReading
            {
                ResolutionArcsec = Math.Max(0.0, site.ResolutionArcsec),
                Airmass = a,
                SeeingArcsec = seeing,
                BlurArcsec = blur,
                BlurOnTargetM = onTarget,
                ExtinctionStops = ext,
                DaySky = day,
                ClarityStops = -Math.Log(Math.Max(double.IsNaN(onTarget) ? 1.0 : onTarget, 1e-9), 2.0) - ext - daySkyStops * day
            };
        }

        // --- the knobs, as the board reads them -------------------------------------------------------

        // Log-linear from level1 to level2 over the lower half and from level2 to level3 over the upper half; linear
        // where a level is zero.
        public static double ResolutionForLevel(double normLevel, double level1, double level2, double level3)
        {
            if (double.IsNaN(normLevel)) normLevel = 0.0;
            double n = Math.Max(0.0, Math.Min(1.0, normLevel));
            // The levels are forced non-increasing and non-negative, so level1 >= level2 >= level3
            // >= 0 before interpolating.
            level3 = Math.Max(level3, 0.0);
            level2 = Math.Max(level2, level3);
            level1 = Math.Max(level1, level2);
            double a = n <= 0.5 ? level1 : level2, b = n <= 0.5 ? level2 : level3;
            double t = n <= 0.5 ? n * 2.0 : (n - 0.5) * 2.0;
            // The log form needs both ends positive, so a zero end falls back to a straight line.
            if (a <= 0.0 || b <= 0.0) return a + (b - a) * t;
            // For example, levels 15, 4, 1 at n = 0.25 give 15 * (4/15)^0.5 = 7.75.
            return a * Math.Pow(b / a, t);
        }

        // The field of view in which the blur spans exactly px pixels. NaN when the inputs are not usable.
        public static double FovForBlurPx(double blurArcsec, int rows, double px)
        {
            if (!(blurArcsec > 0.0) || rows <= 0 || !(px > 0.0) || double.IsInfinity(blurArcsec)) return double.NaN;
            double pixelRad = blurArcsec / px / ArcsecPerRadian;
            // For example, 1 arcsec over 2 px at 1080 rows gives about 0.15 deg.
            return 2.0 * Math.Atan(pixelRad * rows / 2.0) * 180.0 / Math.PI;
        }

        // The narrowest field a view lets you reach: 2 px of blur. A coarser resolution extends the floor.
        public const double FloorBlurPx = 2.0;
        public static double OpticsFovFloor(double fovMinDeg, double blurArcsec, int rows)
        {
            double opticsFloor = FovForBlurPx(blurArcsec, rows, FloorBlurPx);
            // When the blur is unusable, the view's own minimum stands.
            return double.IsNaN(opticsFloor) ? fovMinDeg : Math.Max(fovMinDeg, opticsFloor);
        }

        public static double PixelArcsec(double verticalFovDeg, int rows)
        {
            if (rows <= 0 || !(verticalFovDeg > 0.0)) return double.NaN;
            // This is the inverse of FovForBlurPx at one pixel. It is NaN for no rows or a
            // non-positive field.
            return 2.0 * Math.Tan(verticalFovDeg / 2.0 * Math.PI / 180.0) / rows * ArcsecPerRadian;
        }

        /// <summary>
        /// The result is NaN whenever PixelArcsec is.
        /// </summary>
        public static double BlurSpanPx(double blurArcsec, double verticalFovDeg, int rows) =>
            blurArcsec / PixelArcsec(verticalFovDeg, rows);

        // --- the blur stage, per-body --------------------------------------------------------------------------------
        // RampPx fades the blur in over the first pixels.

        public const double RampPx = 1.5;

        // The angular radius of a body seen from fromCentreM; at or inside its radius, a right angle.
        public static double HomeAngularRadius(double fromCentreM, double radiusM) =>
            fromCentreM > radiusM ? Math.Asin(radiusM / fromCentreM) : Math.PI / 2.0;

        // One axis's overscan: a shifted quad widens by |shift| + 1 on both sides, with UVs reaching past [0, 1] to match.
        public static void OverscanAxis(float shift, float size, out float x0, out float x1, out float u0, out float u1)
        {
            // A zero shift adds no margin. For example, shift 3 on size 100 gives x -1..107 and u
            // -0.04..1.04.
            float ext = shift != 0.0f ? Math.Abs(shift) + 1.0f : 0.0f;
            x0 = shift - ext; x1 = size + shift + ext;
            u0 = -ext / size; u1 = 1.0f + ext / size;
        }

        /// <summary>
        /// A NaN blur fails the first test, so it is never worthwhile.
        /// </summary>
        public static bool Worthwhile(double blurPx) => blurPx >= 1.0 && !double.IsInfinity(blurPx);

        // 0 below one px, a Hermite curve across RampPx, 1 from 2.5 px on.
        public static double Ramp(double blurPx)
        {
            // The negated test sends NaN to 0 as well.
            if (!(blurPx > 1.0)) return 0.0;
            // For example, 1.75 px gives t = 0.5 and a ramp of 0.5. The ramp reaches 1 at 2.5 px.
            double t = Math.Min(1.0, (blurPx - 1.0) / RampPx);
            return t * t * (3.0 - 2.0 * t);
        }

        // Enough mips for the blur to meet one texel, capped at eight.
        public static int MaxLevelFor(int width, int height)
        {
            // Starts at 1, so even a tiny texture gets one level. For example, 16x16 gives 3 and
            // 1920x1080 hits the cap of 8.
            int level = 1;
            while (level < MaxPyramidLevel && (width >> (level + 1)) >= 2 && (height >> (level + 1)) >= 2) level++;
            return level;
        }

        public const int MaxPyramidLevel = 8;

        // sigma^2 = (4^L - 1)/4.
        public static double PyramidSigma(int level) => level <= 0 ? 0.0 : Math.Sqrt((Math.Pow(4.0, level) - 1.0) / 4.0);

        // (level, nextShare) whose two supports interpolate to the blur's variance. Past the top level the share holds at 1.
        public static void PyramidPlan(double sigmaPx, int maxLevel, out int level, out double nextShare)
        {
            // At least one level, so the loop always runs once.
            maxLevel = Math.Max(1, maxLevel);
            level = 0; nextShare = 0.0;
            // A zero, negative or NaN sigma plans no blur: level 0, share 0.
            if (!(sigmaPx > 0.0)) return;
            double v = sigmaPx * sigmaPx;
            for (int i = 0; i < maxLevel; i++)
            {
                // Level variances run 0, 0.75, 3.75, 15.75.
                double v0 = Sq(PyramidSigma(i)), v1 = Sq(PyramidSigma(i + 1));
                // The last level takes any larger variance. Its share then clamps to 1.
                if (v < v1 || i == maxLevel - 1)
                {
                    level = i;
                    // For example, sigma 1.5 (variance 2.25) gives level 1 with share (2.25 -
                    // 0.75) / 3 = 0.5.
                    nextShare = Math.Max(0.0, Math.Min(1.0, (v - v0) / (v1 - v0)));
                    return;
                }
            }
        }

        // The gain for a target of brightness peak: peak^-hold * (1 + boost*(1-peak)^2), clamped to [1, cap].
        // At hold 1/boost 0 it is exactly peak^-1.
        public static double Gain(double peak, double hold, double boost, double cap)
        {
            // The floor keeps the power finite for a zero or negative peak.
            peak = Math.Max(peak, 1e-6);
            // The boost only acts on peaks below 1. For example, peak 0.25 with hold 1 and
            // BodyBoost gives 4 * 2.24 = 8.95.
            double gain = Math.Pow(peak, -Math.Max(0.0, hold)) * (1.0 + boost * Sq(1.0 - Math.Min(peak, 1.0)));
            // Never below 1, so a bright target is never dimmed.
            return Math.Max(1.0, Math.Min(cap, gain));
        }

        public const double BodyBoost = 2.2;
        public const double BodyGainCap = 10.0;
        public const double CraftHoldShare = 0.55;
        public const double CraftGainCap = 6.0;

        // Daylight kills the gain: 1 + (g - 1)(1 - day). Unlit space passes the gain untouched.
        public static double DayGain(double gain, double daySky)
        {
            // For example, gain 9 at day 0.5 gives 5. Day is clamped to 0..1.
            return 1.0 + (gain - 1.0) * (1.0 - Math.Max(0.0, Math.Min(1.0, daySky)));
        }

        public static double Airy(double r)
        {
            // r is in units of the FWHM, so r = 0.5 lands on the half maximum.
            double v = Math.Abs(r) * 2.0 * 1.6163;
            // The limit at the centre is 1. Returning it directly avoids 0/0.
            if (v < 1e-6) return 1.0;
            double j = 2.0 * BesselJ1(v) / v;
            return j * j;
        }

        // The diffraction-limited point: an Airy disc of width diffFwhm under a Gaussian of FWHM seeingFwhm (0 = none).
        // diffFwhm = 0 gives the pure Gaussian profile.
        public static double[] PsfProfile(double diffFwhm, double seeingFwhm, double maxRadius, int samples)
        {
            // At least two samples, so the radius step never divides by zero.
            samples = Math.Max(2, samples);
            var p = new double[samples];
            double seeingSigma = Math.Max(0.0, seeingFwhm) / FwhmPerSigma;
            bool diff = diffFwhm > 1e-9;
            for (int i = 0; i < samples; i++)
            {
                // r is in the same units as the FWHMs.
                double r = maxRadius * i / (samples - 1);   // arcsec
                // With no seeing and no diffraction, only the centre sample is lit.
                if (!diff) { p[i] = seeingSigma > 0 ? Math.Exp(-r * r / (2.0 * seeingSigma * seeingSigma)) : (i == 0 ? 1.0 : 0.0); continue; }
                // Below 2% of the disc width, the Gaussian changes nothing visible.
                if (seeingSigma < diffFwhm * 0.02) { p[i] = Airy(r / diffFwhm); continue; }   // Gaussian negligible: bare Airy
                p[i] = AiryUnderGauss(r, diffFwhm, seeingSigma);                               // 7-sigma truncated convolution
            }
            double peak = 0; foreach (double v in p) peak = Math.Max(peak, v);
            // Normalised to a peak of 1. An all-zero profile is left as it is.
            if (peak > 0) for (int i = 0; i < samples; i++) p[i] /= peak;
            return p;
        }

        private static double AiryUnderGauss(double r, double diffFwhm, double sigma)
        {
            double s2 = sigma * sigma;
            double lo = Math.Max(0.0, r - 7.0 * sigma), hi = r + 7.0 * sigma;   // truncate the Gaussian at 7 sigma
            // N must stay even for Simpson's rule.
            const int N = 128; double h = (hi - lo) / N, sum = 0;
            for (int k = 0; k <= N; k++)
            {
                double t = lo + k * h;
                // The I0e factor times this exponent equals exp(-(r^2+t^2)/2s^2) I0(rt/s^2),
                // without I0 overflowing at large rt/s^2.
                double f = Airy(t / diffFwhm) * t / s2 * Math.Exp(-(r - t) * (r - t) / (2.0 * s2)) * BesselI0e(r * t / s2);
                sum += (k == 0 || k == N) ? f : (k % 2 == 1 ? 4 * f : 2 * f);
            }
            return sum * h / 3.0;
        }

        // Bessel J1: a rational approximation below 8 and its asymptotic form above.
        public static double BesselJ1(double x)
        {
            double ax = Math.Abs(x);
            if (ax < 8.0)
            {
                double y = x * x;
                double num = x * (72362614232.0 + y * (-7895059235.0 + y * (242396853.1 + y * (-2972611.439 + y * (15704.48260 + y * -30.16036606)))));
                double den = 144725228442.0 + y * (2300535178.0 + y * (18583304.74 + y * (99447.43394 + y * (376.9991397 + y))));
                return num / den;
            }
            double z = 8.0 / ax, z2 = z * z, xx = ax - 2.356194491;
            double p = 1.0 + z2 * (0.183105e-2 + z2 * (-0.3516396496e-4 + z2 * (0.2457520174e-5 + z2 * -0.240337019e-6)));
            double q = 0.04687499995 + z2 * (-0.2002690873e-3 + z2 * (0.8449199096e-5 + z2 * (-0.88228987e-6 + z2 * 0.105787412e-6)));
            double ans = Math.Sqrt(0.636619772 / ax) * (Math.Cos(xx) * p - z * Math.Sin(xx) * q);
            // J1 is odd. The large-argument branch works on |x| and restores the sign here.
            return x < 0.0 ? -ans : ans;
        }

        // exp(-|x|) * I0(|x|): the Bessel factor of the Gaussian-convolved radial integrals.
        public static double BesselI0e(double x)
        {
            double ax = Math.Abs(x);
            // The two polynomial branches meet at 3.75.
            if (ax < 3.75) { double t = x / 3.75; t *= t; double i0 = 1.0 + t * (3.5156229 + t * (3.0899424 + t * (1.2067492 + t * (0.2659732 + t * (0.0360768 + t * 0.0045813))))); return i0 * Math.Exp(-ax); }
            double u = 3.75 / ax;
            return (0.39894228 + u * (0.01328592 + u * (0.00225319 + u * (-0.00157565 + u * (0.00916281 + u * (-0.02057706 + u * (0.02635537 + u * (-0.01647633 + u * 0.00392377)))))))) / Math.Sqrt(ax);
        }

        // A disc of angular radius R under a Gaussian blur of sigma s.
        //   peak      1 - e^(-R^2/2 s^2): the blurred disc's brightness at its centre.
        //   coverage  the blurred disc's brightness at r; exact at s = 0.
        public static double DiscPeak(double radius, double sigma)
        {
            // With zero sigma the disc is hard: fully lit if it has any radius.
            if (!(sigma > 0.0)) return radius > 0.0 ? 1.0 : 0.0;
            return 1.0 - Math.Exp(-Sq(radius) / (2.0 * Sq(sigma)));
        }

        public static double DiscCoverage(double r, double radius, double sigma)
        {
            r = Math.Abs(r);
            if (!(radius > 0.0)) return 0.0;
            // A point exactly on the rim of a hard disc gets half.
            if (!(sigma > 0.0)) return r < radius ? 1.0 : (r == radius ? 0.5 : 0.0);
            // Integrate only within 7 sigma of r.
            double lo = Math.Max(0.0, r - 7.0 * sigma), hi = Math.Min(radius, r + 7.0 * sigma);
            // A point more than 7 sigma beyond the rim sees nothing.
            if (hi <= lo) return 0.0;
            const int N = 64;
            double h = (hi - lo) / N, sum = 0.0;
            double s2 = sigma * sigma;
            for (int k = 0; k <= N; k++)
            {
                double rp = lo + k * h;
                double f = rp / s2 * Math.Exp(-Sq(r - rp) / (2.0 * s2)) * BesselI0e(r * rp / s2);
                sum += (k == 0 || k == N) ? f : (k % 2 == 1 ? 4 * f : 2 * f);
            }
            // The clamp absorbs quadrature error at the disc centre and edge.
            return Math.Max(0.0, Math.Min(1.0, sum * h / 3.0));
        }

        private static double Sq(double v) => v * v;
    }

    // One reachable step of the orbital optics ladder: the tech that authors it, and its arcsec.
    internal struct SpaceLensStep
    {
        public string TechId;
        public double Arcsec;
        public SpaceLensStep(string techId, double arcsec) { TechId = techId; Arcsec = arcsec; }
        /// <summary>
        /// A NaN arcsec fails the positive test, so it is invalid too.
        /// </summary>
        public bool Valid => !string.IsNullOrEmpty(TechId) && Arcsec > 0.0 && !double.IsInfinity(Arcsec);
    }

    // The Space Lens: the finest arcsec the player owns, and whether a frame from outside the atmosphere beats the ground.
    // Pure, so it tests without Unity.
    internal static class SpaceLens
    {
        public const double NarrowestFovDeg = 0.001;

        // The sharpest step whose tech is researched, or -1. researched is injected so no Unity node is consulted here; a
        // null steps, a null researched, or no researched step is -1, and 0 is a real step, never a sentinel.
        public static int BestStep(SpaceLensStep[] steps, Func<string, bool> researched)
        {
            int best = -1;
            if (steps == null || researched == null) return best;
            for (int i = 0; i < steps.Length; i++)
                if (steps[i].Valid && researched(steps[i].TechId) && (best < 0 || steps[i].Arcsec < steps[best].Arcsec)) best = i;
            return best;
        }

        // True when the body has no atmosphere or the craft is above it.
        public static bool OutsideAir(double fromCentreM, double radiusM, bool hasAtmosphere, double atmosphereDepthM) =>
            !hasAtmosphere || fromCentreM - radiusM >= atmosphereDepthM;

        // A space step beats the ground only when it is finer, or the ground has no arcsec.
        public static bool Beats(double spaceArcsec, double groundArcsec) =>
            spaceArcsec > 0.0 && !double.IsInfinity(spaceArcsec) && (double.IsNaN(groundArcsec) || spaceArcsec < groundArcsec);

        // The ground floor narrowed to where the step's blur spans two pixels, never below NarrowestFovDeg.
        public static double FovMin(double fovMinDeg, double arcsec, int rows)
        {
            double blurFov = OpticsModel.FovForBlurPx(arcsec, rows, 2.0);
            // The Min lets a step only narrow the field, never below 0.001 deg.
            return double.IsNaN(blurFov) ? fovMinDeg : Math.Max(NarrowestFovDeg, Math.Min(fovMinDeg, blurFov));
        }

        // The floor as shown: FovMin, held to the step's own optics floor.
        public static double ShownFovMin(double fovMinDeg, double arcsec, int rows) =>
            OpticsModel.OpticsFovFloor(FovMin(fovMinDeg, arcsec, rows), arcsec, rows);
    }

    // The seeing wobble: a sum of four sines per axis, with phases fixed by the seed.
    internal sealed class SeeingNoise
    {
        /// <summary>
        /// All four are multiples of 0.5 Hz, so the pattern repeats every 2 s.
        /// </summary>
        private static readonly double[] Frequencies = { 0.5, 1.0, 1.5, 2.5 };   // Hz

        private readonly double[,] _phase;

        public SeeingNoise(int seed)
        {
            // The same seed always gives the same phases.
            var rnd = new System.Random(seed);
            // Three axes, so At accepts c from 0 to 2.
            _phase = new double[Frequencies.Length, 3];
            for (int i = 0; i < Frequencies.Length; i++)
                for (int c = 0; c < 3; c++)
                    _phase[i, c] = rnd.NextDouble() * 2.0 * Math.PI;   // decorrelated per axis, fixed for the session
        }

        // One unit-variance sample for axis c at seconds t: the four-sine sum over sqrt(F/2).
        public double At(double t, int c)
        {
            double s = 0.0;
            for (int i = 0; i < Frequencies.Length; i++)
                s += Math.Sin(2.0 * Math.PI * Frequencies[i] * t + _phase[i, c]);
            // Each unit sine has variance 1/2, so four sum to 2, and dividing by sqrt(2) gives 1.
            return s / Math.Sqrt(Frequencies.Length / 2.0);
        }
    }

}
