namespace Kerbcast;

using System;

/// <summary>
/// A body's spin: its rate vector, radius, and the band above its surface that the spin
/// applies to.
/// </summary>
internal struct BodySpin {
    /// <summary>The thinnest band allowed, as a fraction of the body's radius.</summary>
    public const double MinBandFraction = 0.1;

    /// <summary>False where no spin applies.</summary>
    public bool Turns;
    public int Body;
    public DVec3 Rate;
    public double Radius;
    public double FromAltitudeM;
    public double BandM;
    public double TopRadiusM => Radius + FromAltitudeM + BandM;

    public static BodySpin Of(int body, DVec3 rate, double radius, double threshold,
            double soiRadius = double.PositiveInfinity) {
        // Scaled down to fit inside the body's sphere of influence.
        bool turns = rate.Magnitude > 0 && radius > 0 && threshold > 0
            && !double.IsInfinity(threshold) && !(soiRadius <= radius);
        double from = threshold;
        // The band is at least a tenth of the radius. For radius 600000 and threshold 10000, the
        // band is 60000.
        double band = Math.Max(threshold, MinBandFraction * radius);
        // Scaling both by f keeps their ratio and puts the top exactly at soiRadius. For example,
        // radius 100, threshold 50 and soi 160 give f 0.6, from 30 and band 30.
        if (turns && radius + from + band > soiRadius) {
            double f = (soiRadius - radius) / (from + band);
            from *= f;
            band *= f;
        }
        return new BodySpin { Turns = turns, Body = body,
            Rate = rate, Radius = radius, FromAltitudeM = from, BandM = band };
    }
}
