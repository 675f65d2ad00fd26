using System;

namespace Kerbcast
{
    // Paces captures against a requested rate, the primary rate and a background ceiling.
    public struct CapturePacing
    {
        // null means "no cap".
        public float? RequestedFps;

        float nextDueTime;

        /// The rate captures are paced at.
        /// Precedence: a request below the primary rate wins, but never above the
        /// background ceiling; primary is never exceeded.
        public float Effective(float primaryFps, float backgroundCeilingFps)
        {
            if (!RequestedFps.HasValue) {
                return primaryFps;
            }
            var request = RequestedFps.Value;
            // Examples with primary 60 and ceiling 15: request 60 gives 60, 30 gives 15, 10 gives
            // 10.
            if (request >= primaryFps) {
                return primaryFps;
            }
            // request = 0 means no captures until it changes.
            if (request <= 0f) {
                return 0f;
            }
            // The ceiling never lifts the rate above primary.
            var background = Math.Min(backgroundCeilingFps, primaryFps);
            return request < background ? request : background;
        }

        /// Whether the effective interval has elapsed.
        public bool Due(float now, float effectiveFps)
        {
            if (effectiveFps <= 0f) {
                return false;
            }
            return now >= Deadline(now, 1f / effectiveFps);
        }

        /// Seconds past the deadline. Negative while the deadline is still ahead.
        public float Overdue(float now, float effectiveFps)
        {
            if (effectiveFps <= 0f) {
                return float.NegativeInfinity;
            }
            return now - Deadline(now, 1f / effectiveFps);
        }

        /// The held deadline, or now when the held one lies more than 1.5 intervals ahead.
        float Deadline(float now, float interval) =>
            nextDueTime - now > 1.5f * interval ? now : nextDueTime;

        /// Schedules the next deadline: one interval after the held one when this grant
        /// came within an interval of it, otherwise one interval from now.
        public void MarkGranted(float now, float effectiveFps)
        {
            if (effectiveFps <= 0f) {
                return;
            }
            var interval = 1f / effectiveFps;
            var sinceDeadline = now - nextDueTime;
            // With interval 0.1 and deadline 10.0, a grant at 10.03 schedules 10.1, keeping the
            // cadence; a grant at 10.25 schedules 10.35, so a late grant brings no catch-up burst.
            var basis = sinceDeadline >= 0f && sinceDeadline < interval
                ? nextDueTime
                : now;
            nextDueTime = basis + interval;
        }

        /// Holds while the game runs, UT is unchanged since the last capture and less
        /// than an interval is overdue.
        public static bool WaitForTick(double ut, double lastCaptureUt, bool gameRunning,
                                       float overdue, float effectiveFps)
        {
            if (!gameRunning || effectiveFps <= 0f) {
                return false;
            }
            // Once a full interval is overdue it releases even with UT unchanged, so a still UT
            // cannot hold captures off forever.
            return ut == lastCaptureUt && overdue < 1f / effectiveFps;
        }

        /// Whether this rate is below the primary rate.
        public bool IsBackground(float effectiveFps, float primaryFps)
        {
            // A zero rate is never background.
            return effectiveFps > 0f && effectiveFps < primaryFps;
        }

        public void Reset()
        {
            // Minus infinity makes the next Due true at once.
            nextDueTime = float.NegativeInfinity;
        }
    }
}
