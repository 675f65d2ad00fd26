/*
 * Builds JSON text for the command camera into a caller's StringBuilder, always with
 * invariant-culture number formatting so the decimal mark stays '.' in any locale.
 * AppendCameraFields writes indented, comma-terminated property lines that sit inside an object
 * the caller opens and closes. Append writes one complete compact object per track frame, with a
 * nested array of events. The three key arrays list the property names each writer emits, in the
 * order it writes them.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Kerbcast
{
    // Json for the command station's camera-state track. "hasFix" and the fix
    // fields tell whether the camera has the subject in hand.
    internal static class CommandTrackJson
    {
        // Written even when hasFix is false; rangeM and elevationDeg are null
        // while hasFix is false.
        public static void AppendCameraFields(StringBuilder sb, CommandFrameState s, double elevationDeg, string subjectName)
        {
            var inv = CultureInfo.InvariantCulture;
            // Every line here, the last included, ends with ",\n", so the caller must write at
            // least one more property before closing the enclosing object.
            sb.Append("      \"occluded\": ").Append(s.Occluded ? "true" : "false").Append(",\n");
            sb.Append("      \"blocker\": ");
            // A null occluder is written as an empty string, so "blocker" is never JSON null.
            AnchorJson.AppendString(sb, s.Occluder ?? "");
            sb.Append(",\n");
            // The value is null both without a fix and when RangeM is NaN despite a fix; 1234.567
            // is written as 1234.6.
            sb.Append("      \"rangeM\": ")
              .Append(s.HasFix && !double.IsNaN(s.RangeM) ? s.RangeM.ToString("F1", inv) : "null")
              .Append(",\n");
            // F3 keeps three decimals, so 12.3456 becomes 12.346.
            sb.Append("      \"elevationDeg\": ")
              .Append(s.HasFix && !double.IsNaN(elevationDeg) ? elevationDeg.ToString("F3", inv) : "null")
              .Append(",\n");
            sb.Append("      \"sunlit\": ").Append(s.Sunlit ? "true" : "false").Append(",\n");
            sb.Append("      \"subjectName\": ");
            AnchorJson.AppendString(sb, subjectName ?? "");
            sb.Append(",\n");
            sb.Append("      \"subjectPersistentId\": ").Append(s.SubjectPersistentId.ToString(inv)).Append(",\n");
        }

        // One framed command-track snapshot. ut serialises with "R" so a reader
        // gets back the exact double.
        public static void Append(StringBuilder sb, double ut, CommandFrameState s,
            IReadOnlyList<CommandTrackEvent> events)
        {
            var inv = CultureInfo.InvariantCulture;
            // Each frame opens its own object here and closes it with the "]}" at the end, so
            // frames can be written back to back by the caller.
            sb.Append("{\"ut\":").Append(ut.ToString("R", inv));
            sb.Append(",\"hasFix\":").Append(s.HasFix ? "true" : "false");
            sb.Append(",\"rangeM\":").Append(s.HasFix && !double.IsNaN(s.RangeM) ? s.RangeM.ToString("F1", inv) : "null");
            sb.Append(",\"occluded\":").Append(s.Occluded ? "true" : "false");
            sb.Append(",\"occluder\":");
            AnchorJson.AppendString(sb, s.Occluder ?? "");
            sb.Append(",\"sunlit\":").Append(s.Sunlit ? "true" : "false");
            // "0.###" drops trailing zeros: 3.0 is written as 3, 12.5 as 12.5 and 0.12345 as
            // 0.123.
            sb.Append(",\"bracketHalfPx\":").Append(s.HasFix && !double.IsNaN(s.BracketHalfPx) ? s.BracketHalfPx.ToString("0.###", inv) : "null");
            sb.Append(",\"frameHeightPx\":").Append(s.FrameHeightPx.ToString(inv));
            sb.Append(",\"framingFits\":").Append(s.FramingFits ? "true" : "false");
            // Unlike rangeM and bracketHalfPx, this does not depend on HasFix; only NaN gives
            // null.
            sb.Append(",\"trueOffsetPx\":").Append(!double.IsNaN(s.TrueOffsetPx) ? s.TrueOffsetPx.ToString("0.###", inv) : "null");
            sb.Append(",\"blank\":");
            // Blank keeps null as JSON null, while a null occluder becomes an empty string.
            if (s.Blank == null) sb.Append("null"); else AnchorJson.AppendString(sb, s.Blank);
            sb.Append(",\"authority\":");
            // Authority is an object holding only the owner when one is set, and null otherwise.
            if (s.AuthorityOwner == null)
                sb.Append("null");
            else
            {
                sb.Append("{\"owner\":");
                AnchorJson.AppendString(sb, s.AuthorityOwner);
                sb.Append('}');
            }
            sb.Append(",\"events\":[");
            // A null events list yields an empty array.
            for (int i = 0; i < (events?.Count ?? 0); i++)
            {
                var ev = events[i];
                if (i > 0) sb.Append(',');
                sb.Append("{\"ut\":").Append(ev.Ut.ToString("R", inv));
                sb.Append(",\"occluded\":").Append(ev.Occluded ? "true" : "false");
                sb.Append(",\"occluder\":");
                AnchorJson.AppendString(sb, ev.Occluder ?? "");
                sb.Append(",\"sunlit\":").Append(ev.Sunlit ? "true" : "false");
                sb.Append(",\"blank\":");
                if (ev.Blank == null) sb.Append("null"); else AnchorJson.AppendString(sb, ev.Blank);
                // The key is left out when false, so a reader should treat a missing "predicted"
                // as false.
                if (ev.Predicted) sb.Append(",\"predicted\":true");
                sb.Append('}');
            }
            sb.Append("]}");
        }

        // Every property the frame may carry, in written order.
        public static readonly string[] TrackKeys = new[]
        {
            "ut", "hasFix", "rangeM", "occluded", "occluder", "sunlit",
            "bracketHalfPx", "frameHeightPx", "framingFits", "trueOffsetPx", "blank",
            "authority", "events",
        };

        public static readonly string[] EventKeys = new[]
        {
            "ut", "occluded", "occluder", "sunlit", "blank", "predicted",
        };

        /// <summary>
        /// Matches AppendCameraFields, which names the occluder "blocker" where the track frame
        /// uses "occluder".
        /// </summary>
        public static readonly string[] CameraKeys = new[]
        {
            "occluded", "blocker", "rangeM", "elevationDeg", "sunlit", "subjectName", "subjectPersistentId",
        };
    }
}
