/*
 * Positions reach the light-time solver through layered adapters. A counted read is tallied and
 * passed to a body path, which resolves it with PastInstant.TryAbout over a body tree. That tree
 * takes offsets from the light history ring when it holds a state for that body and instant, else
 * from the Kepler tree.
 */
namespace Kerbcast
{
    internal struct CountedPath<T> : IPastPath
        where T : IPastPath
    {
        public T Inner;
        public int Reads;

        public bool TryAt(double ut, out DVec3 position)
        {
            // Counted before the inner call, so failed reads also spend budget.
            Reads++;
            return Inner.TryAt(ut, out position);
        }
    }

    internal struct BodyPath<TB> : IPastPath
        where TB : IBodyTree
    {
        public TB Tree;
        public int Body;
        public int Frame;

        public bool TryAt(double ut, out DVec3 position)
        {
            return PastInstant.TryAbout(ref Tree, Body, Frame, ut, out position);
        }
    }

    internal struct RingBodies<TK> : IBodyTree
        where TK : IBodyTree
    {
        public LightHistory Ring;
        public TK Kepler;

        public RingBodies(LightHistory ring, TK kepler)
        {
            Ring = ring;
            Kepler = kepler;
        }

        public bool TryParent(int body, out int parent)
        {
            return Kepler.TryParent(body, out parent);
        }

        public bool TryOffset(int body, double ut, out DVec3 offset)
        {
            // A null ring sends every lookup to the Kepler tree; only the recorded position is
            // taken from the state.
            HistoryState state; if (Ring != null && Ring.TryBodyStateAt(body, ut, out state)) { offset = state.Position; return true; }
            return Kepler.TryOffset(body, ut, out offset);
        }
    }
}
