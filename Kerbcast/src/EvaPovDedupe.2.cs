namespace Kerbcast
{
    public static class EvaPovDedupe
    {
        /// <summary>
        /// Pure decision, testable without a live scene: does a vessel carrying this flight id have its
        /// own pod card to surface?
        /// <para>
        /// A Kerbal's own first-person head camera (<see cref="CameraId.IsKerbalId"/>) always does — it is
        /// the EVA's own point of view.
        /// </para>
        /// <para>
        /// Any other camera is surfaced only when its owner vessel is not on EVA.
        /// </para>
        /// </summary>
        public static bool ShouldSurface(uint flightId, bool ownerVesselIsEva)
        {
            // A Kerbal's head camera always shows. Any other camera is hidden while its vessel is
            // on EVA, so the spacewalk keeps a single card.
            if (CameraId.IsKerbalId(flightId)) return true;
            return !ownerVesselIsEva;
        }
    }
}
