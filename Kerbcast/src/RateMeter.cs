namespace Kerbcast
{
    internal sealed class RateMeter
    {
        private long _lastTotal = -1L;
        private double _lastSeconds;

        // Per-second rate of a running total since the previous call; 0 on the first call or a reset total.
        public double TakeInterval(long total, double nowSeconds)
        {
            double rate = 0d;
            // The first call, a total that went down, or time that did not advance yields 0, never
            // a negative or infinite rate.
            if (_lastTotal >= 0L && nowSeconds > _lastSeconds && total >= _lastTotal)
            {
                // For example, 100 rising to 160 over 2 seconds gives 30 per second.
                rate = (total - _lastTotal) / (nowSeconds - _lastSeconds);
            }
            _lastTotal = total;
            _lastSeconds = nowSeconds;
            return rate;
        }
    }
}
