/*
 * Process-wide set of named cost and rate meters, plus three event counters. The counters are
 * updated with Interlocked calls, so any thread can add to them. Each counter's total is exposed
 * as a long that only grows by non-negative adds, the kind of running total RateMeter.TakeInterval
 * turns into a per-second rate.
 */
using System.Diagnostics;
using System.Threading;

namespace Kerbcast
{
    internal static class Telemetry
    {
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

        private static long s_bodyCarries;
        private static long s_bodyHides;
        private static long s_galaxySkips;

        public static void AddBodyCounts(int carried, int hidden)
        {
            // The two adds are separate atomic steps, so a reader between them can see the new
            // carried count alongside the old hidden count.
            Interlocked.Add(ref s_bodyCarries, carried);
            Interlocked.Add(ref s_bodyHides, hidden);
        }

        public static long BodyCarriesTotal
        {
            // Interlocked.Read returns an untorn 64-bit value even where plain long reads are not
            // atomic.
            get { return Interlocked.Read(ref s_bodyCarries); }
        }

        public static long BodyHidesTotal
        {
            get { return Interlocked.Read(ref s_bodyHides); }
        }

        public static void AddGalaxySkip()
        {
            Interlocked.Increment(ref s_galaxySkips);
        }

        public static long GalaxySkipsTotal
        {
            get { return Interlocked.Read(ref s_galaxySkips); }
        }

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds using the timer's frequency. For example, at
        /// 10,000,000 ticks per second, 25,000 ticks give 2.5 ms.
        /// </summary>
        public static double Ms(long ticks)
        {
            return ticks * 1000d / Stopwatch.Frequency;
        }
    }
}
