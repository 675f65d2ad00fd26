/*
 * Splits a per-frame budget of reads among the lenses that ask for one, using last frame's lens
 * count to save a share for those still to come. Each Offer is meant to be followed by Spend with
 * the reads actually used.
 */
using System;

namespace Kerbcast
{
    internal sealed class BodyReadPool
    {
        private readonly int _total;
        private readonly int _perLens;

        private int _left;
        private int _lenses;
        private int _lastLenses;
        private int _frame = int.MinValue;

        public BodyReadPool(int total, int perLens)
        {
            _total = total;
            _perLens = perLens;
        }

        public int Offer(int frame)
        {
            if (frame != _frame)
            {
                if (_frame != int.MinValue) _lastLenses = _lenses;
                _frame = frame;
                _left  = _total;
                _lenses = 0;
            }
            // Counts the lenses expected after this one from last frame's total. For example, 900
            // left with 3 lenses last frame gives the first asker 300, still capped at perLens.
            int share = Math.Max(1, _lastLenses - _lenses);
            _lenses++;
            return Math.Max(0, Math.Min(_perLens, _left / share));
        }

        public void Spend(int reads) { _left -= reads; }
    }
}
