/*
 * Rate-limits log lines keyed by camera id. Each Due call first forgets cameras not seen within
 * seenS and marks this one seen, then allows at most one true per gapS across all cameras. In
 * every-second mode a camera is due only if no seen camera was logged less recently. Otherwise it
 * is due when new, when its signature changed, or after quietS seconds.
 */
using System.Collections.Generic;

namespace Kerbcast
{
    internal sealed class TerrainLinePace
    {
        private readonly double _gap;
        private readonly double _quiet;
        private readonly double _seenFor;
        private readonly Dictionary<uint, double> _seen = new Dictionary<uint, double>();
        private readonly Dictionary<uint, double> _logged = new Dictionary<uint, double>();
        private readonly Dictionary<uint, int> _signature = new Dictionary<uint, int>();
        private readonly List<uint> _gone = new List<uint>();
        private double _next = double.NegativeInfinity;

        public TerrainLinePace(double gapS, double quietS, double seenS)
        {
            _gap = gapS;
            _quiet = quietS;
            _seenFor = seenS;
        }

        public bool Due(uint cam, double now, int signature, bool everySecond)
        {
            _gone.Clear();
            foreach (var kv in _seen)
                if (now - kv.Value > _seenFor) _gone.Add(kv.Key);
            for (int i = 0; i < _gone.Count; i++) Forget(_gone[i]);
            _seen[cam] = now;
            // The gap is shared, so after any true every camera gets false until _next.
            if (now < _next) return false;

            double lastAt;
            bool seenBefore = _logged.TryGetValue(cam, out lastAt);
            bool due;
            if (everySecond)
            {
                // Never-logged cameras count as −infinity and so come first; equal times do not
                // block.
                double myLast = seenBefore ? lastAt : double.NegativeInfinity;
                due = true;
                foreach (var kv in _seen)
                {
                    double oneLast, v = _logged.TryGetValue(kv.Key, out oneLast) ? oneLast : double.NegativeInfinity;
                    if (v < myLast) { due = false; break; }
                }
            }
            else
            {
                int lastSig;
                // lastAt is valid only when seenBefore is true, which the first test checks.
                due = !seenBefore || !_signature.TryGetValue(cam, out lastSig) || lastSig != signature
                    || now - lastAt >= _quiet;
            }
            if (!due) return false;
            _logged[cam] = now;
            _signature[cam] = signature;
            _next = now + _gap;
            return true;
        }

        public void Forget(uint cam)
        {
            _seen.Remove(cam);
            _logged.Remove(cam);
            _signature.Remove(cam);
        }
    }
}
