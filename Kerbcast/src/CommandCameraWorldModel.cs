/*
 * Turns the Command Camera's per-frame verdict into JSON, in three forms. CommandFrameState holds
 * the verdict, and Empty seeds it with NaN doubles and a -1 sequence, so AppendJson leaves those
 * keys out of the "command" object until they are set. FrameMetaJson wraps that object with a
 * boundary distance and as many whole anchors as fit, then UTF-8 encodes the result into a
 * reusable buffer under a byte cap. CommandTrackJson writes the same state two more ways: as
 * indented camera fields, and as compact track rows where a missing value is written as null
 * rather than left out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Kerbcast
{
    /// <summary>
    /// The per-frame Command Camera verdict carried into the frame meta and the
    /// "command" object of the /status JSON.
    /// </summary>
    internal struct CommandFrameState
    {
        /// <summary>A world range exists for the subject (false = no line possible).</summary>
        public bool HasFix;
        /// <summary>The fix's world range (m); NaN when !HasFix.</summary>
        public double RangeM;
        /// <summary>The bracket's half size in pixels; NaN when !HasFix.</summary>
        public double BracketHalfPx;
        /// <summary>The frame's pixel height.</summary>
        public int FrameHeightPx;
        /// <summary>Whether the subject's framing fits the frame.</summary>
        public bool FramingFits;
        /// <summary>The true image's offset in pixels; NaN when !HasFix.</summary>
        public double TrueOffsetPx;
        /// <summary>Whether a body occludes the subject.</summary>
        public bool Occluded;
        /// <summary>The occluder body's name; "" when visible.</summary>
        public string Occluder;
        /// <summary>Whether the subject is sunlit.</summary>
        public bool Sunlit;
        /// <summary>The blank reason token, or null.</summary>
        public string Blank;
        /// <summary>Non-null when another owner holds the camera's aim.</summary>
        public string AuthorityOwner;
        /// <summary>
        /// 0 means no subject: RefusalFor returns null for it, and it is still written as 0 in
        /// every JSON form.
        /// </summary>
        public uint SubjectPersistentId;
        public string AimKind;
        public string Refusal;
        public string RefusalCode;
        public string RefusalText;
        /// <summary>
        /// NaN (the Empty value) leaves subjectUt out of the JSON; any finite value is written at
        /// full round-trip precision.
        /// </summary>
        public double SubjectUt;
        public string WorldModel;
        /// <summary>
        /// -1 (the Empty value) leaves worldModelSeq out; 0 and above are written.
        /// </summary>
        public long WorldModelSeq;
        public double KnowledgeUt;
        public string Scope;
        public bool WaitingForTarget;
        public string SiteKey;
        public string SiteLabel;
        public string NetworkState;

        /// <summary>
        /// The two network state values named here; NetworkState is written as whatever string it
        /// holds, or left out when null.
        /// </summary>
        public const string NetworkOk = "ok";
        public const string NetworkNoView = "noView";

        /// <summary>The keys of the "command" JSON object.</summary>
        public static readonly string[] Keys =
        {
            "hasFix", "rangeM", "bracketHalfPx", "frameHeightPx", "framingFits",
            "trueOffsetPx", "occluded", "occluder", "sunlit", "blank", "authority",
            "subjectPersistentId", "aimKind", "refusal", "refusalCode", "refusalText",
            "subjectUt", "worldModel", "worldModelSeq", "knowledgeUt", "scope",
            "waitingForTarget", "siteKey", "siteLabel", "networkState",
        };

        /// <summary>
        /// Every unknown double starts as NaN and the sequence as -1, so Number, Ut and the seq
        /// check all skip them. FramingFits starts true, the other bools false and the strings
        /// null, so Text skips those strings too.
        /// </summary>
        public static CommandFrameState Empty
        {
            get
            {
                return new CommandFrameState
                {
                    RangeM = double.NaN, BracketHalfPx = double.NaN, TrueOffsetPx = double.NaN,
                    SubjectUt = double.NaN, KnowledgeUt = double.NaN, WorldModelSeq = -1,
                    FramingFits = true,
                };
            }
        }

        /// <summary>The "command" object of the /status JSON.</summary>
        public void AppendJson(System.Text.StringBuilder sb)
        {
            // Keys come out in the order of the Keys array. hasFix, frameHeightPx, framingFits,
            // occluded, occluder, sunlit, subjectPersistentId and waitingForTarget are always
            // present. The rest are left out when null, non-finite or, for the sequence, negative.
            sb.Append("{\"hasFix\":").Append(HasFix ? "true" : "false");
            Number(sb, "rangeM", RangeM);
            Number(sb, "bracketHalfPx", BracketHalfPx);
            sb.Append(",\"frameHeightPx\":").Append(FrameHeightPx.ToString(System.Globalization.CultureInfo.InvariantCulture));
            sb.Append(",\"framingFits\":").Append(FramingFits ? "true" : "false");
            Number(sb, "trueOffsetPx", TrueOffsetPx);
            sb.Append(",\"occluded\":").Append(Occluded ? "true" : "false");
            // A null occluder is written as "", so this key is never null or missing.
            sb.Append(",\"occluder\":"); AnchorJson.AppendString(sb, Occluder ?? "");
            sb.Append(",\"sunlit\":").Append(Sunlit ? "true" : "false");
            Text(sb, "blank", Blank);
            // authority is a nested object only when an owner is set; otherwise the key is left
            // out, whereas CommandTrackJson.Append writes null.
            if (AuthorityOwner != null)
            {
                sb.Append(",\"authority\":{\"owner\":"); AnchorJson.AppendString(sb, AuthorityOwner);
                sb.Append('}');
            }
            sb.Append(",\"subjectPersistentId\":")
                .Append(SubjectPersistentId.ToString(System.Globalization.CultureInfo.InvariantCulture));
            Text(sb, "aimKind", AimKind);
            Text(sb, "refusal", Refusal);
            Text(sb, "refusalCode", RefusalCode);
            // Only the first MaxRefusalText characters are forwarded, for example a 250-character
            // text becomes its first 200.
            Text(sb, "refusalText", RefusalText != null && RefusalText.Length > MaxRefusalText
                ? RefusalText.Substring(0, MaxRefusalText) : RefusalText);
            // Ut uses the "R" format rather than AnchorJson.Num, so a UT such as 12345.678901234
            // keeps all its digits.
            Ut(sb, "subjectUt", SubjectUt);
            Text(sb, "worldModel", WorldModel);
            // A negative sequence is the "no sequence" marker set by Empty.
            if (WorldModelSeq >= 0)
            {
                sb.Append(",\"worldModelSeq\":").Append(WorldModelSeq.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            Ut(sb, "knowledgeUt", KnowledgeUt);
            Text(sb, "scope", Scope);
            sb.Append(",\"waitingForTarget\":").Append(WaitingForTarget ? "true" : "false");
            Text(sb, "siteKey", SiteKey);
            Text(sb, "siteLabel", SiteLabel);
            Text(sb, "networkState", NetworkState);
            sb.Append('}');
        }

        /// <summary>
        /// JSON has no literal for NaN or Infinity, so such a value drops the whole key rather than
        /// writing null.
        /// </summary>
        private static void Number(StringBuilder sb, string key, double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) return;
            sb.Append(",\"").Append(key).Append("\":").Append(AnchorJson.Num(v));
        }

        private static void Text(StringBuilder sb, string key, string v)
        {
            if (v == null) return;
            sb.Append(",\"").Append(key).Append("\":"); AnchorJson.AppendString(sb, v);
        }

        private static void Ut(StringBuilder sb, string key, double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) return;
            sb.Append(",\"").Append(key).Append("\":")
                .Append(v.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>Max chars forwarded verbatim for refusalText (longer strings
        /// truncated to this length).</summary>
        public const int MaxRefusalText = 200;

        /// <summary>String code for a non-positioned subject state, or null when positioned
        /// or no subject; stale is named separately, any other refusal is "refused".</summary>
        public static string RefusalFor(uint subjectPersistentId, CraftFixState state, string refusalCode)
        {
            // Example: id 42 in state Refused with code "stale" gives "stale", any other code
            // gives "refused", and a state not listed below gives "unknown".
            if (subjectPersistentId == 0) return null;
            switch (state)
            {
                case CraftFixState.Positioned: return null;
                case CraftFixState.Listed: return "notPositioned";
                case CraftFixState.Refused: return refusalCode == "stale" ? "stale" : "refused";
                default: return "unknown";
            }
        }
    }

    /// <summary>The frame meta JSON: boundary, command verdict and anchors.</summary>
    internal static class FrameMetaJson
    {
        /// <summary>Encodes the frame meta JSON into buffer (compact, no whitespace). Anchors
        /// are taken in order, whole, while they fit maxBytes; when the whole does not fit,
        /// the batch is retried without anchors.</summary>
        /// <returns>The UTF-8 byte count, 0 when there is nothing to say or it does not fit.</returns>
        public static int Encode(double boundaryM, System.Nullable<CommandFrameState> command,
            System.Collections.Generic.List<AnchorResult> anchors,
            System.Text.StringBuilder sb, ref byte[] buffer, int maxBytes)
        {
            // A zero from the first pass with anchors present is retried with none. This lets the
            // boundary and command still go out when the anchors pushed the UTF-8 size past
            // maxBytes, even though the character-count check inside the loop passed.
            int n = EncodeOnce(boundaryM, command, anchors, sb, ref buffer, maxBytes);
            if (n == 0 && anchors != null && anchors.Count > 0)
                n = EncodeOnce(boundaryM, command, null, sb, ref buffer, maxBytes);
            return n;
        }

        private static int EncodeOnce(double boundaryM, System.Nullable<CommandFrameState> command,
            System.Collections.Generic.List<AnchorResult> anchors,
            System.Text.StringBuilder sb, ref byte[] buffer, int maxBytes)
        {
            bool hasBoundary = !double.IsNaN(boundaryM) && !double.IsInfinity(boundaryM);
            int n = anchors != null ? anchors.Count : 0;
            // Returns 0 before touching sb or buffer when there is no finite boundary, no command
            // and no anchors.
            if (!hasBoundary && !command.HasValue && n == 0) return 0;
            // sb is shared scratch; it is cleared here, so its earlier contents are lost.
            sb.Length = 0; sb.Append('{');
            bool first = true;
            if (hasBoundary)
            {
                sb.Append("\"boundaryM\":").Append(AnchorJson.Num(boundaryM));
                first = false;
            }
            if (command.HasValue)
            {
                // A comma goes in only when an earlier member was written.
                sb.Append(first ? "" : ",").Append("\"command\":");
                command.Value.AppendJson(sb);
                first = false;
            }
            if (n > 0)
            {
                // Records where the anchors member starts, so it can be removed with its comma and
                // key if no anchor fits.
                int anchorStart = sb.Length;
                sb.Append(first ? "" : ",").Append("\"anchors\":[");
                int w = 0;
                for (int i = 0; i < n; i++)
                {
                    int entryStart = sb.Length;
                    if (w > 0) sb.Append(',');
                    anchors[i].AppendJson(sb);
                    // The +2 keeps room for the closing "]" and "}". This counts characters, not
                    // bytes. Example: maxBytes 1000 with sb at 990 after an anchor gives 992, so
                    // the anchor stays; at 999 the anchor is cut. The byte check at 548 still
                    // applies afterwards.
                    if (sb.Length + 2 > maxBytes)
                    {
                        // Stop at the first anchor that does not fit (whole-anchor truncation).
                        sb.Length = entryStart;
                        break;
                    }
                    w++;
                }
                // With no anchor kept, the "anchors":[ prefix is cut and first is left as it was.
                if (w == 0) { sb.Length = anchorStart; }
                else { sb.Append(']'); first = false; }
            }
            // Reached only with no boundary, no command and not even one anchor fitting.
            if (first) return 0;
            sb.Append('}');
            string json = sb.ToString();
            int need = System.Text.Encoding.UTF8.GetByteCount(json);
            // Non-ASCII text takes more UTF-8 bytes than characters, so this can fail after the
            // character checks passed. The buffer is left unchanged.
            if (need > maxBytes) return 0;
            // The buffer only grows, to at least 1024 bytes, and ref hands the new array back to
            // the caller for reuse. Bytes past the returned count are leftovers from earlier
            // calls.
            if (buffer == null || buffer.Length < need) buffer = new byte[Math.Max(need, 1024)];
            return System.Text.Encoding.UTF8.GetBytes(json, 0, json.Length, buffer, 0);
        }
    }

    /// <summary>
    /// The Command Camera's per-sample track records and camera fields.
    /// bracketHalfPx and trueOffsetPx use {0:0.###}, all in
    /// CultureInfo.InvariantCulture.
    /// </summary>
    internal static class CommandTrackJson
    {
        /// <summary>
        /// Writes an indented fragment with no braces, and every line ends in ",\n", so the caller
        /// must wrap it and follow it with more fields. The occluder goes under "blocker"; the key
        /// list is CameraKeys.
        /// </summary>
        public static void AppendCameraFields(StringBuilder sb, CommandFrameState s,
            double elevationDeg, string subjectName)
        {
            System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
            sb.Append("      \"occluded\": ").Append(s.Occluded ? "true" : "false").Append(",\n");
            sb.Append("      \"blocker\": "); AnchorJson.AppendString(sb, s.Occluder ?? ""); sb.Append(",\n");
            // The range uses one decimal place, for example 1234.56 becomes "1234.6". It is null
            // when there is no fix or the range is NaN.
            sb.Append("      \"rangeM\": ")
              .Append(s.HasFix && !double.IsNaN(s.RangeM)
                  ? s.RangeM.ToString("F1", inv) : "null").Append(",\n");
            // The elevation uses three decimals and is null without a fix or when NaN.
            sb.Append("      \"elevationDeg\": ")
              .Append(s.HasFix && !double.IsNaN(elevationDeg)
                  ? elevationDeg.ToString("F3", inv) : "null").Append(",\n");
            sb.Append("      \"sunlit\": ").Append(s.Sunlit ? "true" : "false").Append(",\n");
            // Human name immediately before the identity it names.
            sb.Append("      \"subjectName\": "); AnchorJson.AppendString(sb, subjectName ?? ""); sb.Append(",\n");
            sb.Append("      \"subjectPersistentId\": ")
              .Append(s.SubjectPersistentId.ToString(inv)).Append(",\n");
        }

        /// <summary>
        /// Writes one compact track row. Unlike AppendJson, every TrackKeys key is always present,
        /// with null standing for a missing value, and authority is null or an owner object.
        /// </summary>
        public static void Append(StringBuilder sb, double ut, CommandFrameState s,
            IReadOnlyList<CommandTrackEvent> events)
        {
            System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
            sb.Append("{\"ut\":").Append(ut.ToString("R", inv));
            sb.Append(",\"hasFix\":").Append(s.HasFix ? "true" : "false");
            sb.Append(",\"rangeM\":").Append(s.HasFix && !double.IsNaN(s.RangeM)
                ? s.RangeM.ToString("F1", inv) : "null");
            sb.Append(",\"occluded\":").Append(s.Occluded ? "true" : "false");
            sb.Append(",\"occluder\":"); AnchorJson.AppendString(sb, s.Occluder ?? "");
            sb.Append(",\"sunlit\":").Append(s.Sunlit ? "true" : "false");
            sb.Append(",\"bracketHalfPx\":").Append(s.HasFix && !double.IsNaN(s.BracketHalfPx)
                ? s.BracketHalfPx.ToString("0.###", inv) : "null");
            sb.Append(",\"frameHeightPx\":").Append(s.FrameHeightPx.ToString(inv));
            sb.Append(",\"framingFits\":").Append(s.FramingFits ? "true" : "false");
            // Only NaN is checked here, not HasFix. With "0.###", 12.34567 becomes "12.346" and 5
            // becomes "5".
            sb.Append(",\"trueOffsetPx\":").Append(!double.IsNaN(s.TrueOffsetPx)
                ? s.TrueOffsetPx.ToString("0.###", inv) : "null");
            sb.Append(",\"blank\":");
            if (s.Blank == null) sb.Append("null");
            else AnchorJson.AppendString(sb, s.Blank);
            sb.Append(",\"authority\":");
            if (s.AuthorityOwner == null) sb.Append("null");
            else { sb.Append("{\"owner\":"); AnchorJson.AppendString(sb, s.AuthorityOwner); sb.Append('}'); }
            sb.Append(",\"events\":[");
            // A null events list gives an empty array.
            for (int e = 0; events != null && e < events.Count; e++)
            {
                CommandTrackEvent ev = events[e];
                if (e > 0) sb.Append(',');
                sb.Append("{\"ut\":").Append(ev.Ut.ToString("R", inv));
                sb.Append(",\"occluded\":").Append(ev.Occluded ? "true" : "false");
                sb.Append(",\"occluder\":"); AnchorJson.AppendString(sb, ev.Occluder ?? "");
                sb.Append(",\"sunlit\":").Append(ev.Sunlit ? "true" : "false");
                sb.Append(",\"blank\":");
                if (ev.Blank == null) sb.Append("null");
                else AnchorJson.AppendString(sb, ev.Blank);
                // predicted is written only when true, so rows where it is false have no such key
                // even though EventKeys lists it.
                if (ev.Predicted) sb.Append(",\"predicted\":true");
                sb.Append('}');
            }
            sb.Append("]}");
        }

        /// <summary>The track sample row keys.</summary>
        public static readonly string[] TrackKeys =
        {
            "ut", "hasFix", "rangeM", "occluded", "occluder", "sunlit", "bracketHalfPx",
            "frameHeightPx", "framingFits", "trueOffsetPx", "blank", "authority", "events",
        };

        /// <summary>The track event row keys.</summary>
        public static readonly string[] EventKeys =
        {
            "ut", "occluded", "occluder", "sunlit", "blank", "predicted",
        };

        /// <summary>The camera field keys written by AppendCameraFields.</summary>
        public static readonly string[] CameraKeys =
        {
            "occluded", "blocker", "rangeM", "elevationDeg", "sunlit", "subjectName",
            "subjectPersistentId",
        };
    }
}
