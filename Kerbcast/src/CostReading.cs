/*
 * Keeps one running cost reading: the last value, Ema, the maximum, a count, and whether any value
 * has been seen.
 */
namespace Kerbcast
{
    internal struct CostReading
    {
        public double Last;
        public double Ema;
        public double Max;
        public int Count;
        public bool Seen;
    }
}
