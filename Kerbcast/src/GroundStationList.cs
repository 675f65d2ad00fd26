/*
 * Builds one JSON document of ground stations, optionally followed by a capped vessel catalog and
 * a caller-supplied lensLevels value. Json writes each station that has a name and finite
 * coordinates as an object. When vessels are given, Kept orders them by priority and trims them to
 * MaxVessels before they are written. Every string value passes through Esc, and the text ends
 * with a newline.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Kerbcast
{
    internal static class GroundStationList
    {
        public const string FileName = "global.sites.json";
        /// <summary>
        /// Upper bound on vessel entries written; Kept trims the list to this count and reports the
        /// rest as vesselsOmitted.
        /// </summary>
        public const int MaxVessels = 300;

        public static string Json(IList<GroundStation> stations)
        {
            // Null vessels leaves the vessels and vesselsOmitted keys out entirely, and the
            // defaulted null lensLevels leaves that key out too.
            return Json(stations, null);
        }

        /// <summary>
        /// Stations must not be null, since its Count is read at once; vessels and lensLevels each
        /// add keys only when non-null.
        /// </summary>
        public static string Json(IList<GroundStation> stations, IList<CatalogVessel> vessels, string lensLevels = null)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            // The capacity is only an estimate of about 160 characters per station, and the
            // builder grows past it when needed.
            StringBuilder b = new StringBuilder(64 + (stations.Count * 160));
            b.Append("{\"stations\":[");

            bool first = true;
            for (int i = 0; i < stations.Count; i++)
            {
                GroundStation s = stations[i];
                // Skipped rather than written: NaN or Infinity would print as non-JSON tokens, and
                // an empty node name would leave the entry without a key.
                if (string.IsNullOrEmpty(s.NodeName) || !Finite(s.Latitude) || !Finite(s.Longitude) || !Finite(s.Altitude))
                {
                    continue;
                }
                // A first flag is used instead of i > 0 because skipped stations would otherwise
                // leave a leading comma.
                if (!first) b.Append(',');
                first = false;
                // displayName falls back to nodeName when empty, and a null body becomes an empty
                // string. "R" keeps each double round-trippable, and the invariant culture always
                // gives the '.' decimal separator that JSON needs.
                b.Append("{\"nodeName\":\"").Append(Esc(s.NodeName)).Append("\",\"displayName\":\"")
                    .Append(Esc(string.IsNullOrEmpty(s.DisplayName) ? s.NodeName : s.DisplayName)).Append("\",\"body\":\"")
                    .Append(Esc(s.Body ?? "")).Append("\",\"latitude\":")
                    .Append(s.Latitude.ToString("R", inv)).Append(",\"longitude\":")
                    .Append(s.Longitude.ToString("R", inv)).Append(",\"altitude\":")
                    .Append(s.Altitude.ToString("R", inv)).Append(",\"enabled\":")
                    .Append(s.Enabled ? "true" : "false");
                // disabledReason is written only for disabled stations, so an enabled station
                // never carries it even if the field is set.
                if (!s.Enabled && !string.IsNullOrEmpty(s.DisabledReason))
                {
                    b.Append(",\"disabledReason\":\"").Append(Esc(s.DisabledReason)).Append('"');
                }
                b.Append('}');
            }

            b.Append(']');
            if (vessels != null)
            {
                int omitted;
                List<CatalogVessel> kept = Kept(vessels, out omitted);
                b.Append(",\"vessels\":[");
                for (int i = 0; i < kept.Count; i++)
                {
                    CatalogVessel v = kept[i];
                    // Unlike the station loop, nothing is skipped here, so i > 0 is enough to
                    // place the commas.
                    if (i > 0)
                    {
                        b.Append(',');
                    }

                    // persistentId is written as an unquoted number; the remaining string fields
                    // are quoted and escaped.
                    b.Append("{\"persistentId\":")
                        .Append(v.PersistentId.ToString(CultureInfo.InvariantCulture))
                        .Append(",\"name\":\"").Append(Esc(v.Name ?? ""))
                        .Append("\",\"vesselType\":\"").Append(Esc(v.VesselType ?? ""))
                        .Append("\",\"body\":\"").Append(Esc(v.Body ?? ""))
                        .Append("\",\"situation\":\"").Append(Esc(v.Situation ?? ""))
                        .Append("\",\"loaded\":").Append(v.Loaded ? "true" : "false")
                        .Append(",\"active\":").Append(v.Active ? "true" : "false")
                        .Append('}');
                }

                b.Append(']');
                // The key appears only when something was cut, so its absence means the list is
                // complete.
                if (omitted > 0)
                {
                    b.Append(",\"vesselsOmitted\":")
                        .Append(omitted.ToString(CultureInfo.InvariantCulture));
                }
            }
            // lensLevels is appended verbatim with no escaping or quoting, so it must already be a
            // complete JSON value for the output to parse.
            if (lensLevels != null) b.Append(",\"lensLevels\":").Append(lensLevels);
            b.Append("}\n");
            return b.ToString();
        }

        /// <summary>
        /// Order is all active craft, then other craft, then craft marked CutFirst, each group in
        /// input order. Trimming from the end therefore drops CutFirst craft first and active craft
        /// last. With 310 craft, 10 are omitted.
        /// </summary>
        private static List<CatalogVessel> Kept(IList<CatalogVessel> vessels, out int omitted)
        {
            List<CatalogVessel> kept = new List<CatalogVessel>(vessels.Count);

            foreach (CatalogVessel v in vessels)
            {
                if (v.Active)
                {
                    kept.Add(v);
                }
            }
            foreach (CatalogVessel v in vessels)
            {
                if (!v.Active && !v.CutFirst)
                {
                    kept.Add(v);
                }
            }
            foreach (CatalogVessel v in vessels)
            {
                // A craft with both Active and CutFirst set lands only in the first group, because
                // this loop and the previous one require !Active.
                if (!v.Active && v.CutFirst)
                {
                    kept.Add(v);
                }
            }

            // With 250 craft, Max(0, 250 - 300) gives 0 and nothing is removed.
            omitted = Math.Max(0, kept.Count - MaxVessels);
            if (omitted > 0)
            {
                // Removes everything from index MaxVessels to the end, which is the
                // lowest-priority tail.
                kept.RemoveRange(MaxVessels, omitted);
            }
            return kept;
        }

        private static bool Finite(double v)
        {
            // Rejects NaN and both infinities; every other double passes, however large.
            return !double.IsNaN(v) && !double.IsInfinity(v);
        }

        private static string Esc(string s)
        {
            // s must not be null, so callers pass ?? "" for optional fields.
            StringBuilder b = new StringBuilder(s.Length + 8);
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (ch == '"')
                {
                    b.Append("\\\"");
                }
                else if (ch == '\\')
                {
                    b.Append("\\\\");
                }
                else if (ch < 0x20)
                {
                    b.Append("\\u").Append(((int)ch).ToString("X4", CultureInfo.InvariantCulture));
                }
                else
                {
                    b.Append(ch);
                }
            }
            return b.ToString();
        }
    }
}
