/*
 * Thread-safe gauge for one measured cost. Each finite sample passes through Record, which updates
 * the latest value, a moving average, an interval maximum and a sample count under a single lock.
 * TakeInterval reads all of these under that same lock.
 */
namespace Kerbcast
{
    internal sealed class CostMeter
    {
        private const double EmaAlpha = 0.1;

        private readonly object _gate = new object();
        private double _last;
        private double _ema;
        private double _max;
        private int _count;
        private bool _seen;

        public void Record(double value)
        {
            // NaN and infinite samples are dropped before the lock, so they never reach any field.
            if (double.IsNaN(value) || double.IsInfinity(value)) return;
            lock (_gate)
            {
                _last = value;
                // The first sample seeds the average. Each later sample moves it a tenth of the
                // way: average 10 and sample 20 give 11.
                _ema = _seen ? _ema + EmaAlpha * (value - _ema) : value;
                _seen = true;
                if (value > _max) _max = value;
                _count++;
            }
        }

        // Reads the meter and starts a new interval: max and count reset, last and the average carry on.
        public CostReading TakeInterval()
        {
            lock (_gate)
            {
                CostReading reading = new CostReading
                {
                    Last = _last,
                    Ema = _ema,
                    Max = _max,
                    Count = _count,
                    Seen = _seen
                };
                // Max restarts at 0, so an interval holding only negative samples reports a max of
                // 0.
                _max = 0d;
                _count = 0;
                return reading;
            }
        }
    }
}
