using System;

namespace Kerbcast
{
    // The checkpoint half of Past Sight, pure: no part, vessel or body is touched.
    internal struct PastSight
    {
        public PastStatus Status;
        public double Ut;
        public HistoryState State;
        public HistoryTrack Track;
        public int Frame;
        public DVec3 About;

        /// <summary>
        /// Only PastStatus.Found counts as found.
        /// </summary>
        public bool Found => Status == PastStatus.Found;
    }

    // A body's spin and the altitude band above it.
    internal struct BodySpin
    {
        public const double MinBandFraction = 0.1;   // floor on the band's share of the radius

        public bool Turns;
        public int Body;
        public DVec3 Rate;
        public double Radius;
        public double FromAltitudeM;    // band bottom ABOVE the radius, not absolute
        public double BandM;            // thickness above it
        public double TopRadiusM => Radius + FromAltitudeM + BandM;

        // The band is at least a tenth of the radius thick; both parts shrink together to fit inside the SOI.
        public static BodySpin Of(int body, DVec3 rate, double radius, double threshold, double soiRadius = double.PositiveInfinity)
        {
            // Spinning needs a positive rate, a positive radius, a finite positive threshold, and
            // an SOI beyond the radius.
            bool turns = rate.Magnitude > 0.0 && radius > 0.0 && threshold > 0.0 && !double.IsInfinity(threshold) && !(soiRadius <= radius);
            double from = threshold;
            // For example, radius 600 km with threshold 70 km gives a band of max(70, 60) = 70 km
            // and a top at 740 km.
            double to = Math.Max(threshold, MinBandFraction * radius);
            if (turns && radius + from + to > soiRadius)
            {
                // For example, an SOI of 700 km scales both parts by 100/140, giving 50 km each.
                // Only a spinning body is shrunk.
                double f = (soiRadius - radius) / (from + to);
                from *= f;
                to *= f;
            }
            return new BodySpin { Turns = turns, Body = body, Rate = rate, Radius = radius, FromAltitudeM = from, BandM = to };
        }
    }
}
