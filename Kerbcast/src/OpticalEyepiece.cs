/*
 * Describes a camera's optics and output limits. In OpticsKnobs a NaN field means "use the optical
 * system's own value", and Over lays one set of knobs over another. LensLimits combines the
 * measured pixel scale with the blur that OpticsModel.Assess reports to give an effective
 * resolution. SameAs and Valid compare and range-check knobs, with NaN treated as a real value.
 */
using System;

namespace Kerbcast
{
    /// <summary>
    /// Each field is a number or NaN, and NaN defers that one value to a default.
    /// </summary>
    internal struct OpticsKnobs
    {
        public double ResolutionArcsec;  // NaN = the optical system's own
        public double SeeingArcsec;      // NaN = the optical system's own
        public double SeeingAirmassPower; // NaN = ditto
        public double BrightnessHold;    // NaN = ditto
        public double DaySkyStrength;    // NaN = ditto

        public static OpticsKnobs Unset
        {
            get
            {
                return new OpticsKnobs
                {
                    ResolutionArcsec = double.NaN,
                    SeeingArcsec = double.NaN,
                    SeeingAirmassPower = double.NaN,
                    BrightnessHold = double.NaN,
                    DaySkyStrength = double.NaN,
                };
            }
        }

        public bool IsUnset
        {
            get
            {
                // True only when all five values are NaN; a single set value makes it false.
                return double.IsNaN(ResolutionArcsec) && double.IsNaN(SeeingArcsec)
                    && double.IsNaN(SeeingAirmassPower) && double.IsNaN(BrightnessHold)
                    && double.IsNaN(DaySkyStrength);
            }
        }

        // Each value this one leaves unset defers to the other, per value.
        public OpticsKnobs Over(OpticsKnobs defaults)
        {
            // E.g. this has SeeingArcsec 1.5 and the rest NaN, over defaults with ResolutionArcsec
            // 2: the result has seeing 1.5 and resolution 2. A value NaN in both stays NaN.
            return new OpticsKnobs
            {
                ResolutionArcsec = double.IsNaN(ResolutionArcsec) ? defaults.ResolutionArcsec : ResolutionArcsec,
                SeeingArcsec = double.IsNaN(SeeingArcsec) ? defaults.SeeingArcsec : SeeingArcsec,
                SeeingAirmassPower = double.IsNaN(SeeingAirmassPower) ? defaults.SeeingAirmassPower : SeeingAirmassPower,
                BrightnessHold = double.IsNaN(BrightnessHold) ? defaults.BrightnessHold : BrightnessHold,
                DaySkyStrength = double.IsNaN(DaySkyStrength) ? defaults.DaySkyStrength : DaySkyStrength,
            };
        }

        public bool SameAs(OpticsKnobs o)
        {
            return Same(ResolutionArcsec, o.ResolutionArcsec)
                && Same(SeeingArcsec, o.SeeingArcsec)
                && Same(SeeingAirmassPower, o.SeeingAirmassPower)
                && Same(BrightnessHold, o.BrightnessHold)
                && Same(DaySkyStrength, o.DaySkyStrength);
        }

        private static bool Same(double a, double b)
        {
            // NaN never equals NaN, so two unset values need their own case to count as the same.
            return a == b || (double.IsNaN(a) && double.IsNaN(b));
        }

        public bool Valid
        {
            get
            {
                // NaN always passes. Numbers must be finite and at least 0, and BrightnessHold
                // must also lie between 0 and 1, e.g. 1.2 is invalid.
                return NaNOrAtLeast(ResolutionArcsec, 0d) && NaNOrAtLeast(SeeingArcsec, 0d)
                    && NaNOrAtLeast(SeeingAirmassPower, 0d)
                    && (double.IsNaN(BrightnessHold) || (BrightnessHold >= 0d && BrightnessHold <= 1d))
                    && NaNOrAtLeast(DaySkyStrength, 0d);
            }
        }

        private static bool NaNOrAtLeast(double v, double min)
        {
            // Infinities fail even though +Infinity is not below min.
            return double.IsNaN(v) || (!double.IsInfinity(v) && v >= min);
        }

        public override string ToString()
        {
            return "res=" + Show(ResolutionArcsec) + " seeing=" + Show(SeeingArcsec)
                + " power=" + Show(SeeingAirmassPower) + " hold=" + Show(BrightnessHold)
                + " daySky=" + Show(DaySkyStrength);
        }

        private static string Show(double v)
        {
            // Four significant digits in the invariant culture, e.g. 1.23456 shows as "1.235"; NaN
            // shows as "default".
            return double.IsNaN(v) ? "default" : v.ToString("G4", System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    internal struct OpticsLens
    {
        public OpticsKnobs Defaults;
        public string Label;
        public bool Space;

        public OpticsLens(OpticsKnobs defaults, string label, bool space = false)
        {
            Defaults = defaults;
            Label = label;
            Space = space;
        }
    }

    internal struct LensChoice
    {
        public double Arcsec;   // NaN when unknown
        public LensKind Kind;
        public int Level;
        public string Name;
        public string Label;

        public LensChoice(double arcsec, LensKind kind, int level,
            string name, string label)
        {
            Arcsec = arcsec;
            Kind = kind;
            Level = level;
            Name = name;
            Label = label;
        }

        public static LensChoice Unknown
        {
            // NaN arcsec, the TrackingStation kind, level 0 and null name and label.
            get { return new LensChoice(double.NaN, LensKind.TrackingStation, 0, null, null); }
        }
    }

    internal struct LensLimits
    {
        public bool Known;
        public double FovMinDeg;
        public int WidthPx;
        public int HeightPx;
        public bool OpticsOn;
        public OpticsKnobs Knobs;
        public LensChoice Lens;

        public static LensLimits Unknown
        {
            get
            {
                // Known is false here, so PixelArcsec and LensArcsec stay NaN until measured
                // limits replace this value.
                return new LensLimits
                {
                    Knobs = OpticsKnobs.Unset,
                    Lens = LensChoice.Unknown,
                };
            }
        }

        // Arcseconds per device pixel; NaN until the output has been measured.
        public double PixelArcsec
        {
            get { return Known ? OpticsModel.PixelArcsec(FovMinDeg, HeightPx) : double.NaN; }
        }

        // What the lens resolves; NaN when unknown or with optics off.
        public double LensArcsec
        {
            get
            {
                if (!Known || !OpticsOn) return double.NaN;
                // A negative resolution is clamped to 0.
                return Math.Max(0d, Knobs.ResolutionArcsec);
            }
        }

        // The coarser of the pixel scale and the optics' blur at this elevation.
        public double ResolutionArcsec(double airFactor, double elevationDeg)
        {
            double pixel = PixelArcsec;
            // With optics off only the pixel scale counts; before the output is measured this
            // returns NaN.
            if (!OpticsOn || double.IsNaN(pixel)) return pixel;
            // The sun elevation and the second argument are NaN, with DaySkyStops as the day-sky
            // setting.
            var reading = OpticsModel.Assess(new OpticsSite
            {
                ResolutionArcsec = Knobs.ResolutionArcsec,
                ZenithSeeingArcsec = Knobs.SeeingArcsec,
                SeeingAirmassPower = Knobs.SeeingAirmassPower,
                AirFactor = airFactor,
                ElevationDeg = elevationDeg,
                SunElevationDeg = double.NaN,
            }, double.NaN, OpticsModel.DaySkyStops);
            // Coarser means the larger arcsec value, e.g. a pixel scale of 2.0 and a blur of 3.5
            // give 3.5.
            return Math.Max(pixel, reading.BlurArcsec);
        }
    }
}
