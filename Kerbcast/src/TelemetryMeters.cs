using System.Diagnostics;
using UnityEngine;

namespace Kerbcast
{
    // What the camera path costs: the last value, an exponential moving average with alpha 0.1,
    // the peak and the count. Values are recorded and read under one lock, since the writer and
    // the reader need not be on the same thread.
    sealed class CostMeter
    {
        readonly object _gate = new object();
        /// <summary>
        /// Each sample moves the average a tenth of the way toward itself: an average of 10 and a
        /// sample of 20 give 11.
        /// </summary>
        const double EmaAlpha = 0.1;

        double _last, _ema, _max;
        int _count;
        bool _seen;

        public void Record(double value)
        {
            // Non-finite samples are dropped before anything is touched, so they change neither
            // the count nor the peak.
            if (double.IsNaN(value) || double.IsInfinity(value)) return;
            lock (_gate)
            {
                _last = value;
                // The first sample seeds the average directly, so it does not start from zero.
                _ema = _seen ? _ema + EmaAlpha * (value - _ema) : value;
                _seen = true;
                if (value > _max) _max = value;
                _count++;
            }
        }

        // The window since the previous call. The shared fields are read under the same lock
        // that records them; resetting the maximum and count outside it would let a sample
        // recorded in between vanish.
        public CostReading TakeInterval()
        {
            lock (_gate)
            {
                var r = new CostReading
                {
                    Last = _last, Ema = _ema, Max = _max, Count = _count, Seen = _seen
                };
                // Only the peak and the count are per window; the last value and the average carry
                // across windows.
                _max = 0;
                _count = 0;
                return r;
            }
        }
    }

    // The rate of a running total between two reads, per second. The first read, a clock that
    // did not move and a total that went back all give zero.
    sealed class RateMeter
    {
        /// <summary>
        /// Minus one marks that no read has happened yet; the real totals are never negative.
        /// </summary>
        long _lastTotal = -1;
        double _lastSeconds;

        public double TakeInterval(long total, double nowSeconds)
        {
            double rate = 0;
            if (_lastTotal >= 0 && nowSeconds > _lastSeconds && total >= _lastTotal)
                rate = (total - _lastTotal) / (nowSeconds - _lastSeconds);
            _lastTotal = total;
            _lastSeconds = nowSeconds;
            return rate;
        }
    }

    static class Telemetry
    {
        // The ms of a tick count at the Stopwatch frequency.
        public static double Ms(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;

        public static readonly CostMeter RingTick = new CostMeter();
        public static readonly CostMeter Picture = new CostMeter();
        public static readonly CostMeter BodySolve = new CostMeter();
        public static readonly RateMeter BodyCarries = new RateMeter();
        public static readonly RateMeter BodyHides = new RateMeter();

        public static readonly CostMeter MetaBytes = new CostMeter();
        public static readonly CostMeter MetaEncode = new CostMeter();

        public static readonly CostMeter WorldModelFill = new CostMeter();

        public static readonly CostMeter LiveLight = new CostMeter();

        public static readonly CostMeter Save = new CostMeter();
        public static readonly CostMeter Load = new CostMeter();

        public static readonly RateMeter RingEntries = new RateMeter();

        public static readonly CostMeter FrameCopy = new CostMeter();

        public static readonly CostMeter ReadbackIssue = new CostMeter();

        public static readonly RateMeter GalaxySkips = new RateMeter();

        /// <summary>
        /// These totals are only ever changed through Interlocked calls, so producers on any thread
        /// can add to them without a lock.
        /// </summary>
        static long s_bodyCarries, s_bodyHides, s_galaxySkips;

        public static void AddBodyCounts(int carried, int hidden)
        {
            System.Threading.Interlocked.Add(ref s_bodyCarries, carried);
            System.Threading.Interlocked.Add(ref s_bodyHides, hidden);
        }

        /// <summary>
        /// Interlocked.Read keeps a 64-bit read whole even on a 32-bit runtime.
        /// </summary>
        public static long BodyCarriesTotal => System.Threading.Interlocked.Read(ref s_bodyCarries);
        public static long BodyHidesTotal => System.Threading.Interlocked.Read(ref s_bodyHides);

        public static void AddGalaxySkip() => System.Threading.Interlocked.Increment(ref s_galaxySkips);
        public static long GalaxySkipsTotal => System.Threading.Interlocked.Read(ref s_galaxySkips);
    }
}
