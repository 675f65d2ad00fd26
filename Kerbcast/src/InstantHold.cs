/*
 * Remembers the last shown retarded instant and returns it as a lower limit while a query has the
 * same generation, light speed and lens body and a time no earlier. Any mismatch yields negative
 * infinity, which limits nothing.
 */
namespace Kerbcast
{
    internal struct InstantHold
    {
        private bool _set;
        private double _t;
        private double _tr;
        private double _c;
        private long _generation;
        private int _lensBody;

        public int Frame { get; private set; }

        public double NotBefore(double t, long generation, double c, int lensBody)
        {
            // A NaN t fails t >= _t and so also yields no limit.
            if (!_set || generation != _generation || !(t >= _t) ||
                                  c != _c || lensBody != _lensBody) return double.NegativeInfinity;
            return _tr;
        }

        public void Shown(double t, double tr, long generation, double c, int lensBody, int frame)
        {
            _set = true;
            _t = t; _tr = tr;
            _generation = generation; _c = c;
            _lensBody = lensBody;
            Frame = frame;
        }

        public void Reset() { _set = false; }
    }
}
