using System.Collections.Generic;

namespace Kerbcast
{
    /// <summary>
    /// One conic's offset from its body at a time, in the frame the sights are solved in. False
    /// where the conic gives no usable offset.
    /// </summary>
    internal interface IConic
    {
        bool Offset(double ut, out DVec3 offset);
    }

    /// <summary>
    /// The bodies as their orbits place them: each body's offset from its parent at any time is its
    /// orbit's relative position, turned into the tree's frame. Bodies are indexed by their place in
    /// the list, which is their flightGlobalsIndex. World has no turn, so offsets are in world axes.
    /// </summary>
    internal struct KeplerBodyTree : IBodyTree
    {
        private readonly List<CelestialBody> _bodies;
        private readonly DQuat _turn;

        public KeplerBodyTree(List<CelestialBody> bodies, DQuat turn)
        {
            _bodies = bodies;
            _turn = turn;
        }

        public static KeplerBodyTree World
        {
            get { return new KeplerBodyTree(FlightGlobals.Bodies, DQuat.Identity); }
        }

        /// <summary>Null for an index outside the list, -1 included.</summary>
        public CelestialBody Body(int body)
        {
            return _bodies != null && body >= 0 && body < _bodies.Count ? _bodies[body] : null;
        }

        /// <summary>
        /// A body without an orbit, or that is its own reference, is a root and has no parent.
        /// </summary>
        public bool TryParent(int body, out int parent)
        {
            CelestialBody b = Body(body);
            CelestialBody up = b != null && b.orbit != null ? b.referenceBody : null;
            parent = up != null && up != b ? up.flightGlobalsIndex : -1;
            return parent >= 0;
        }

        public bool TryOffset(int body, double ut, out DVec3 offset)
        {
            offset = default(DVec3);
            CelestialBody b = Body(body);
            return b != null && b.orbit != null && new PicturePass.OrbitConic { Orbit = b.orbit, Turn = _turn }.Offset(ut, out offset);
        }
    }
}
