/*
 * Keeps per-phase render timings indexed by the RenderPhase value: last value, moving average and
 * maximum. Averages take raw values until FrameComplete is first called, then move a tenth of the
 * way to each sample.
 */
namespace Kerbcast
{
    internal sealed class PhaseTimings
    {
        private const double EmaAlpha = 0.1;

        /// <summary>
        /// Six slots, so each phase cast to int must fall in 0 to 5.
        /// </summary>
        private readonly double[] _last = new double[6];
        private readonly double[] _ema = new double[6];
        private readonly double[] _max = new double[6];
        private bool _emaSeeded;

        public void BeginFrame()
        {
            // Phases not recorded this frame read back as 0.
            for (int i = 0; i < _last.Length; i++) _last[i] = 0.0;
        }

        public void Record(RenderPhase phase, double ms)
        {
            int i = (int)phase;
            _last[i] = ms;
            // For example an average of 10 ms and a sample of 20 ms give 11 ms.
            if (!_emaSeeded) _ema[i] = ms;
            else _ema[i] = _ema[i] + EmaAlpha * (ms - _ema[i]);
            if (ms > _max[i]) _max[i] = ms;
        }

        public void FrameComplete() { _emaSeeded = true; }

        public double Last(RenderPhase phase) { return _last[(int)phase]; }
        public double Ema(RenderPhase phase) { return _ema[(int)phase]; }
        public double Max(RenderPhase phase) { return _max[(int)phase]; }
        public void ResetMax() { for (int i = 0; i < _max.Length; i++) _max[i] = 0.0; }
    }
}
