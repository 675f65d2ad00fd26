using System;
using System.Collections.Generic;

namespace Kerbcast
{
    // Horizon mask for anchored cameras.
    //
    // For each azimuth bin around the station, it holds the running maximum of the
    // terrain's elevation angle along the arc. The elevation angle is measured from the
    // station. Bins are built lazily. When a bin cannot be built, the mask falls back to
    // the sea surface.
    public sealed class HorizonMask
    {
        // Samples along the arc. They start at FirstSampleM. Each step is StepFraction
        // of the distance covered so far, clamped between MinStepM and MaxStepM.
        public const double FirstSampleM = 20.0;
        public const double MinStepM = 10.0;
        public const double MaxStepM = 1000.0;
        public const double StepFraction = 0.04;

        private readonly double _rs, _seaRadius, _binRad;
        private readonly double[] _arcs;          // ascending; last is the arc limit
        private readonly double[][] _bins;        // built lazily, indexed by azimuth bin
        private readonly double[] _sea;           // per-arc sea-surface elevation envelope
        private readonly Func<DVec3, double> _terrainRadius;

        public int BinsBuilt { get; private set; }
        public int Fallbacks { get; private set; }
        public int SampleCount => _arcs.Length;
        public double ArcLimitRad { get; }

        // How many more bins may be built. Once it is spent, bins that are not built yet
        // use the sea surface.
        public int Budget = int.MaxValue;

        public HorizonMask(double stationRadius, double seaRadius, double radiusMax,
            double binDeg, Func<DVec3, double> terrainRadius)
        {
            _rs = stationRadius;
            _seaRadius = seaRadius;
            _binRad = binDeg * Math.PI / 180.0;
            _terrainRadius = terrainRadius;

            // The limit uses at least the sea radius, so a body whose terrain never rises above
            // the sea still gets the station's own horizon arc.
            ArcLimitRad = ArcLimit(stationRadius, seaRadius, Math.Max(radiusMax, seaRadius));

            _arcs = SampleArcs(seaRadius, ArcLimitRad);
            // Bin count rounds to the nearest whole number, so bins may not span exactly binDeg.
            // With binDeg 1 there are 360 bins; a bin wider than a full turn still yields one.
            int bins = Math.Max(1, (int)Math.Round(2.0 * Math.PI / _binRad));
            _bins = new double[bins][];
            _sea = new double[_arcs.Length];
            double m = double.NegativeInfinity;
            for (int j = 0; j < _arcs.Length; j++)
            {
                // The envelope is a running maximum.
                m = Math.Max(m, ElevationOf(_rs, seaRadius, _arcs[j]));
                _sea[j] = m;
            }
        }

        // The arc past which nothing can rise above the sea horizon. It is the sum of two
        // horizon arcs: the one from the station and the one from the highest terrain.
        public static double ArcLimit(double stationRadius, double seaRadius, double radiusMax)
        {
            // A station at or below sea level sees no horizon arc of its own, so this term is zero
            // rather than the NaN Acos would give for a ratio above one.
            double fromStation = stationRadius > seaRadius ? Math.Acos(seaRadius / stationRadius) : 0.0;
            double fromHighest = radiusMax > seaRadius ? Math.Acos(seaRadius / radiusMax) : 0.0;
            return Math.Min(Math.PI, fromStation + fromHighest);
        }

        // The last sample is exactly arcLimit.
        public static double[] SampleArcs(double radius, double arcLimit)
        {
            var arcs = new List<double>();
            double limitM = arcLimit * radius;
            // Steps grow with distance: 10 m steps up to 250 m, then 4% of the distance, capped at
            // 1000 m from 25 km on. At 1000 m the next sample is 40 m further.
            for (double x = FirstSampleM; x < limitM;
                x += Math.Min(MaxStepM, Math.Max(MinStepM, x * StepFraction)))
                arcs.Add(x / radius);
            // Added even when it is below the last stepped sample or when no stepped sample fits,
            // so the array is never empty.
            arcs.Add(arcLimit);
            return arcs.ToArray();
        }

        /// <summary>
        /// The elevation of a point at radius r, an arc away, seen from radius rs. At arc zero with
        /// r below rs it is minus a right angle.
        /// </summary>
        public static double ElevationOf(double rs, double r, double arc) =>
            Math.Atan2(r * Math.Cos(arc) - rs, r * Math.Sin(arc));

        // Builds up first, then north and east perpendicular to it. Azimuth is measured
        // relative to the station.
        public static void Basis(DVec3 relStation, DVec3 axis, out DVec3 up, out DVec3 north, out DVec3 east)
        {
            up = relStation.Normalized;
            north = axis - up * DVec3.Dot(axis, up);
            // When the axis is parallel to up, north has no length; any direction not parallel to
            // up stands in for it.
            if (north.Magnitude < 1e-9)
            {
                DVec3 other = Math.Abs(up.X) < 0.9 ? new DVec3(1, 0, 0) : new DVec3(0, 1, 0);
                north = other - up * DVec3.Dot(other, up);
            }
            north = north.Normalized;
            east = DVec3.Cross(up, north);
        }

        public static void Locate(DVec3 relStation, DVec3 relTarget, DVec3 up, DVec3 north,
            DVec3 east, out double azimuth, out double arc, out double elevation)
        {
            DVec3 rel = relTarget - relStation;
            double vertical = DVec3.Dot(rel, up);
            DVec3 tangential = rel - up * vertical;
            double tangentialLength = tangential.Magnitude;
            azimuth = Math.Atan2(DVec3.Dot(tangential, east), DVec3.Dot(tangential, north));
            // Azimuth is kept in [0, 2π) so bin indices stay non-negative.
            if (azimuth < 0.0) azimuth += 2.0 * Math.PI;
            arc = CommandCameraMath.AngleBetween(relStation, relTarget);
            elevation = Math.Atan2(vertical, tangentialLength);
        }

        public bool Blocks(DVec3 relStation, DVec3 relTarget, DVec3 axis, double targetRadius = 0.0)
        {
            Basis(relStation, axis, out DVec3 up, out DVec3 north, out DVec3 east);
            Locate(relStation, relTarget, up, north, east, out double azimuth, out double arc, out double elevation);
            if (targetRadius > 0.0)
            {
                double range = (relTarget - relStation).Magnitude;
                // Raises the target's elevation by its angular radius, so only a target wholly
                // below the mask is blocked. A target whose radius reaches the station counts as a
                // right angle above.
                elevation += range > targetRadius ? Math.Asin(targetRadius / range) : Math.PI / 2.0;
            }
            return elevation < MaskAt(azimuth, arc, up, north, east);
        }

        // Interpolates between the two neighbouring azimuth bins. It uses the last sample
        // that lies below the target's arc. Nothing masks a target nearer than the first
        // sample.
        public double MaskAt(double azimuth, double arc, DVec3 up, DVec3 north, DVec3 east)
        {
            int k = CountBelow(_arcs, arc);
            // No sample lies below the arc, so the mask is minus infinity and blocks nothing.
            if (k == 0) return double.NegativeInfinity;
            int n = _bins.Length;
            double modded = azimuth / _binRad;
            double floored = Math.Floor(modded);
            double f = modded - floored;
            // The double modulo keeps the index in range even when floored is negative or at least
            // n.
            int lo = ((int)floored % n + n) % n;
            int hi = (lo + 1) % n;
            // Uses sample k-1, the last one strictly below the target's arc, so terrain at or past
            // the target never masks it.
            double a = Bin(lo, up, north, east)[k - 1];
            double b = Bin(hi, up, north, east)[k - 1];
            return a + (b - a) * f;
        }

        public static int CountBelow(double[] arcs, double x)
        {
            int a = 0, b = arcs.Length;
            while (a < b)
            {
                int mid = (a + b) >> 1;
                if (arcs[mid] < x) a = mid + 1; else b = mid;
            }
            return a;
        }

        private double[] Bin(int i, DVec3 up, DVec3 north, DVec3 east)
        {
            double[] bin = _bins[i];
            if (bin != null) return bin;
            // A fallback is not stored, so a later call with budget left still builds this bin.
            if (Budget <= 0 || _terrainRadius == null)
            {
                Fallbacks++;
                return _sea;
            }
            Budget--;

            double az = i * _binRad;
            DVec3 dir = north * Math.Cos(az) + east * Math.Sin(az);
            bin = new double[_arcs.Length];
            double m = double.NegativeInfinity;
            for (int j = 0; j < _arcs.Length; j++)
            {
                double arc = _arcs[j];
                // The terrain callback is given a unit direction from the body's centre, tilted
                // arc radians from up towards this bin's azimuth.
                double s = _terrainRadius(up * Math.Cos(arc) + dir * Math.Sin(arc));
                m = Math.Max(m, ElevationOf(_rs, s, arc));
                bin[j] = m;
            }
            _bins[i] = bin;
            BinsBuilt++;
            return bin;
        }
    }
}
