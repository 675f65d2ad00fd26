namespace Kerbcast
{
    // Pure routing, kept free of Unity and stock state: actors are registered both under
    // kerbal ids and under EVA vessel ids, so an EVA kerbal could surface twice. This
    // decides which descriptor stays.
    public static class EvaPovDedupe
    {
        // True when the descriptor stays on the shelf: kerbal descriptors always do,
        // vessel descriptors only when the vessel is not an EVA.
        public static bool ShouldSurface(uint flightId, bool ownerVesselIsEva)
        {
            // Kerbal descriptors are always kept; this must come before the EVA test.
            if (CameraId.IsKerbalId(flightId)) return true;
            // A vessel descriptor for an EVA is dropped, since the kerbal descriptor of the same
            // actor already stands for it.
            return !ownerVesselIsEva;
        }
    }
}
