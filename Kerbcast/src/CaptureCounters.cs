using System;
using System.Globalization;
using System.Text;

namespace Kerbcast
{
    /// The capture policy's own tally, kept away from Unity so TakeReport is testable:
    /// every frame that was not captured is counted by its reason, and the time a
    /// readback takes from issue to landing is observable rather than assumed.
    public sealed class CaptureCounters
    {
        /// How often a window is written — and, separately, what is judged a gap: frames
        /// arriving after more than GapSeconds without one since the last start a new
        /// window.
        public const float ReportSeconds = 5f;
        public const float GapSeconds = 1f;

        /// Buckets are zero to four frames and five or more.
        public const int LatencyBuckets = 6;

        int _frames;
        int _granted;
        int _published;
        int _overlapped;
        long _latencySum;
        int _landed;

        public int Frames => _frames;
        public int Granted => _granted;
        public int Published => _published;
        public int Missed(CaptureMiss why) =>
            _missed[(int)why];
        public int Landed => _landed;
        public int LatencyCount(int bucket) => _latency[bucket];

        public void Frame(float now)
        {
            // A gap over GapSeconds discards the old window, so this frame opens a new one rather
            // than stretching a rate over idle time.
            if (!float.IsNaN(_lastFrame) && now - _lastFrame > GapSeconds) {
                Reset();
            }
            if (float.IsNaN(_windowStart)) {
                _windowStart = now;
            }
            _lastFrame = now;
            _frames++;
        }

        public void Miss(CaptureMiss why)
        {
            _missed[(int)why]++;
        }

        public void Grant()
        {
            _granted++;
        }

        public void Publish(int othersInFlight)
        {
            _published++;
            if (othersInFlight > 0) {
                _overlapped++;
            }
        }

        /// Counts a readback that landed the given number of frames after it was issued.
        public void Land(int frames)
        {
            // A negative lag counts as zero frames.
            if (frames < 0) {
                frames = 0;
            }
            // Late landings share the last bucket but add their full lag to the mean: 7 frames
            // goes in bucket 5 and adds 7.
            _latency[Math.Min(frames, LatencyBuckets - 1)]++;
            _latencySum += frames;
            _landed++;
        }

        /// Writes the window when enough time has passed, and clears it. Returns null
        /// otherwise.
        public string TakeReport(float now, uint flightId)
        {
            // Null before any frame has started a window, and until ReportSeconds have passed
            // since its start.
            if (float.IsNaN(_windowStart) || now - _windowStart < ReportSeconds) {
                return null;
            }
            var span = now - _windowStart;
            var line = new StringBuilder(256);
            line.Append("[Kerbcast] cam=").Append(flightId) .Append(" capture over ")
                .Append(span.ToString("F1", CultureInfo.InvariantCulture))
                .Append(" s at ")
                .Append(Rate(_frames, span))
                .Append(" game fps: captured ")
                .Append(Rate(_published, span))
                .Append("/s; not captured: not due ")
                .Append(Rate(_missed[(int)CaptureMiss.NotDue], span))
                .Append("/s, same UT ")
                .Append(Rate(_missed[(int)CaptureMiss.SameUt], span))
                .Append("/s, no permit ")
                .Append(Rate(_missed[(int)CaptureMiss.NoPermit], span))
                .Append("/s, readback pending ")
                .Append(Rate(_missed[(int)CaptureMiss.ReadbackPending], span))
                .Append("/s, render skipped ")
                .Append(Rate(Math.Max(0, _granted - _published), span))
                .Append("/s; readback landed after 0/1/2/3/4/5+ frames: ");
            for (int i = 0; i < LatencyBuckets; i++) {
                if (i > 0) {
                    line.Append('/');
                }
                line.Append(_latency[i]);
            }
            line.Append(" (mean ")
                .Append(_landed > 0
                    ? ((double)_latencySum / _landed).ToString("F2", CultureInfo.InvariantCulture)
                    : "n/a")
                .Append("), issued with another in flight ")
                .Append(_published > 0 ? 100 * _overlapped / _published : 0)
                .Append('%');
            Reset();
            return line.ToString();
        }

        static string Rate(int count, float span)
        {
            // Tenths, exactly as the span is.
            return (count / span).ToString("F1", CultureInfo.InvariantCulture);
        }

        void Reset()
        {
            Array.Clear(_missed, 0, _missed.Length);
            Array.Clear(_latency, 0, _latency.Length);
            _frames = _granted = _published = _overlapped = _landed = 0;
            _latencySum = 0;
            _windowStart = float.NaN;
            _lastFrame = float.NaN;
        }

        /// <summary>
        /// One slot per CaptureMiss value, indexed by its int cast.
        /// </summary>
        readonly int[] _missed = new int[4];
        readonly int[] _latency = new int[LatencyBuckets];
        float _windowStart = float.NaN;
        float _lastFrame = float.NaN;
    }
}
