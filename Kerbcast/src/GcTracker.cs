/*
 * Turns cumulative per-generation collection counts, sampled once a frame, into per-frame deltas
 * and running interval sums. It also tracks the slowest frame and the slowest frame in which any
 * collection ran. ResetInterval clears the interval figures but keeps the last counts, so deltas
 * continue across it.
 */
namespace Kerbcast
{
    internal struct GcTracker
    {
        private int _lastGen0;
        private int _lastGen1;
        private int _lastGen2;
        private bool _seeded;

        public int FrameDelta0 { get; private set; }
        public int FrameDelta1 { get; private set; }
        public int FrameDelta2 { get; private set; }

        public int IntervalGen0 { get; private set; }
        public int IntervalGen1 { get; private set; }
        public int IntervalGen2 { get; private set; }

        public double WorstFrameMs { get; private set; }
        public double WorstGcFrameMs { get; private set; }
        public bool WorstFrameWasGc { get; private set; }

        public void Sample(int gen0, int gen1, int gen2, double frameSeconds)
        {
            // The first sample only records baselines, so it yields no deltas or worst frames.
            if (!_seeded)
            {
                _lastGen0 = gen0; _lastGen1 = gen1; _lastGen2 = gen2;
                _seeded = true;
                return;
            }
            FrameDelta0 = gen0 - _lastGen0;
            FrameDelta1 = gen1 - _lastGen1;
            FrameDelta2 = gen2 - _lastGen2;
            _lastGen0 = gen0; _lastGen1 = gen1; _lastGen2 = gen2;

            IntervalGen0 += FrameDelta0;
            IntervalGen1 += FrameDelta1;
            IntervalGen2 += FrameDelta2;

            double frameMs = frameSeconds * 1000.0;
            // The OR is non-zero when any generation's count changed; for example deltas 0, 1, 0
            // mark the frame.
            bool wasGc = (FrameDelta0 | FrameDelta1 | FrameDelta2) != 0;
            if (frameMs > WorstFrameMs)
            {
                WorstFrameMs = frameMs;
                // Tells whether the slowest frame so far coincided with a collection.
                WorstFrameWasGc = wasGc;
            }
            if (wasGc && frameMs > WorstGcFrameMs)
            {
                WorstGcFrameMs = frameMs;
            }
        }

        public void ResetInterval()
        {
            IntervalGen0 = IntervalGen1 = IntervalGen2 = 0;
            WorstFrameMs = 0.0;
            WorstGcFrameMs = 0.0;
            WorstFrameWasGc = false;
        }
    }
}
