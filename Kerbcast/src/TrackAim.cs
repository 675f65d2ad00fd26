/*
 * Pure helpers for a tracking camera. Decide proceeds only when a tracking mode is set and both
 * pan and zoom are supported, then aims at a resolved target, holds the last aim if one exists, or
 * does nothing. FovForDistance scales a field of view inversely with distance. The sequence
 * helpers decide when an incoming value applies and how a report counter advances.
 */
namespace Kerbcast
{
    public static class TrackAim
    {
        public const int ModeNone = 0;
        public const int ModeActiveVessel = 1;
        public const int ModeTarget = 2;

        public enum TrackAction
        {
            None = 0,
            Aim = 1,
            HoldLast = 2,
        }

        public static bool ShouldAim(int mode, bool supportsPan, bool supportsZoom)
        {
            return mode != ModeNone && supportsPan && supportsZoom;
        }

        public static TrackAction Decide(int mode, bool supportsPan, bool supportsZoom, bool targetResolved, bool hasHeld)
        {
            if (!ShouldAim(mode, supportsPan, supportsZoom)) return TrackAction.None;
            if (targetResolved) return TrackAction.Aim;
            if (!hasHeld) return TrackAction.None;
            return TrackAction.HoldLast;
        }

        // Field of view that keeps a subject the same apparent size as at the reference distance, clamped.
        public static float FovForDistance(float distanceMeters, float fovMin, float fovMax, float referenceDistanceMeters, float referenceFovDeg)
        {
            // A non-positive distance would divide by zero or flip the sign, so it falls back to
            // the widest view.
            if (distanceMeters <= 0f || referenceDistanceMeters <= 0f) return fovMax;
            // For example, a 60° reference at 100 m with the subject at 200 m gives 30°, which is
            // then clamped to the given range.
            float fov = referenceFovDeg * (referenceDistanceMeters / distanceMeters);
            if (fov < fovMin) return fovMin;
            if (fov > fovMax) return fovMax;
            return fov;
        }

        public static bool ShouldApplyDown(uint incomingSeq, uint lastAppliedSeq)
        {
            // Any difference applies, not only a larger value, so a restarted or wrapped sequence
            // is still taken.
            return incomingSeq != lastAppliedSeq;
        }

        public static uint ReportSeqAfterDownApply(uint currentReportSeq)
        {
            return currentReportSeq;
        }

        public static uint ReportSeqAfterKosSet(uint currentReportSeq)
        {
            // In an unchecked context, uint.MaxValue wraps to 0 here.
            return currentReportSeq + 1u;
        }
    }
}
