namespace Kerbcast
{
    /// <summary>
    /// A point picked on a craft at a given time, kept with the body it belongs to.
    /// </summary>
    internal struct PictureLens
    {
        public long Key; public double Ut; public DVec3 Point;
        public CelestialBody Body;
        public double Spread;      // the distance from the eye to the point
        public uint Rides;         // the craft the lens rides on

        /// <summary>
        /// A default lens has no body, so that marks the empty result.
        /// </summary>
        public bool Valid { get { return Body != null; } }

        /// <summary>
        /// Maps an id to a negative key, e.g. 0 to -1 and 5 to -6, clear of keys set from a
        /// non-negative persistent id.
        /// </summary>
        public static long OwnKey(uint flightId) { return -1 - flightId; }

        /// <summary>Where the craft is at that time; empty when it cannot be found.</summary>
        public static PictureLens OnCraft(Vessel v, double ut, DVec3 eye)
        {
            // Returns the empty default whenever the craft, its body or its point at that time is
            // missing.
            if (v == null || v.mainBody == null || !PicturePass.TryCraftPoint(v, ut, out Vector3d p, out _)) return default;
            DVec3 pt = new DVec3(p.x, p.y, p.z);
            return new PictureLens { Key = v.persistentId, Ut = ut, Point = pt, Body = v.mainBody,
                                     Spread = (eye - pt).Magnitude, Rides = v.persistentId };
        }
    }
}
