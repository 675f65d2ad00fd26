namespace Kerbcast
{
    // The shared aim rule for the track modes: whether the camera aims at a fix, holds the last
    // one, or does nothing, and how the FOV follows distance.
    public static class TrackAim
    {
        public const int ModeNone = 0;
        public const int ModeActiveVessel = 1;
        public const int ModeTarget = 2;

        public enum TrackAction
        {
            None,
            Aim,
            HoldLast
        }

        // Track modes only exist on a camera that can both pan and zoom.
        public static bool ShouldAim(int mode, bool supportsPan, bool supportsZoom) =>
            mode != ModeNone && supportsPan && supportsZoom;

        public static TrackAction Decide(
            int mode,
            bool supportsPan,
            bool supportsZoom,
            bool targetResolved,
            bool hasHeld)
        {
            if (!ShouldAim(mode, supportsPan, supportsZoom)) return TrackAction.None;
            if (targetResolved) return TrackAction.Aim;
            // With no fix and no earlier aim to hold, the camera is left alone.
            if (!hasHeld) return TrackAction.None;
            return TrackAction.HoldLast;
        }

        // The FOV scales with referenceDistance / distance, clamped to [fovMin, fovMax].
        // referenceDistance <= 0 disables distance zoom, and a non-positive distance means no
        // valid fix; both give fovMax.
        public static float FovForDistance(
            float distanceMeters,
            float fovMin,
            float fovMax,
            float referenceDistanceMeters,
            float referenceFovDeg)
        {
            if (distanceMeters <= 0f || referenceDistanceMeters <= 0f) return fovMax;
            // For example, a 30 degree reference at 100 m gives 15 degrees at 200 m, so a subject
            // further away is shown at a narrower field of view.
            float raw = referenceFovDeg * (referenceDistanceMeters / distanceMeters);
            if (raw < fovMin) return fovMin;
            if (raw > fovMax) return fovMax;
            return raw;
        }

        // A Down command is applied only when its seq differs from the last one applied.
        public static bool ShouldApplyDown(uint incomingSeq, uint lastAppliedSeq) =>
            incomingSeq != lastAppliedSeq;

        // Applying a Down command leaves the report seq as it is; a kOS set advances it by one.
        public static uint ReportSeqAfterDownApply(uint currentReportSeq) => currentReportSeq;

        /// <summary>
        /// uint arithmetic wraps, so the largest value goes back to zero.
        /// </summary>
        public static uint ReportSeqAfterKosSet(uint currentReportSeq) => currentReportSeq + 1u;
    }
}
