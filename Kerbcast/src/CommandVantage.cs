/*
 * Describes where the command station camera stands, checks that description and names the feed it
 * produces. A CommandVantage is immutable and is built only through four factories, one per kind,
 * each filling just the fields its kind uses and leaving the rest zero or empty. Invalid applies
 * that kind's rules and returns the first broken one, and ToString gives an invariant-culture
 * summary for logs. CommandCameraNaming.FeedName picks the display name from a caller's request
 * or, failing that, from the kind and site names.
 */
using System;
using System.Globalization;
using Kerbcast.Api;

namespace Kerbcast
{
    // Where the command station camera stands.
    public sealed class CommandVantage
    {
        /// <summary>
        /// The factories repeat these values as literal defaults rather than reading these
        /// constants, so the two sets must be kept in step by hand.
        /// </summary>
        public const double DefaultPadDistance = 500d;
        public const double DefaultPadBearing = 180d;
        public const double DefaultPadHeight = 5d;
        public const double DefaultStationHeight = 30d;
        public const double DefaultSurfaceHeight = 5d;

        /// <summary>
        /// Kind decides which of the other properties carry meaning; the rest stay at their
        /// defaults.
        /// </summary>
        public CommandVantageKind Kind { get; }
        // LaunchSite: a stand name - the active craft's launch site when empty.
        // Station: the station's node name.
        public string Name { get; }
        // LaunchSite: metres from the site toward `Bearing`.
        public double Distance { get; }
        // LaunchSite: degrees.
        public double Bearing { get; }
        // Metres of height above the stand.
        public double Height { get; }
        // Surface vantages.
        public string Body { get; }
        /// <summary>
        /// Degrees, since Invalid bounds latitude to -90..90 while longitude only has to be finite.
        /// </summary>
        public double Latitude { get; }
        public double Longitude { get; }
        // Vessel vantages: the craft's own persistentId.
        public uint PersistentId { get; }

        /// <summary>
        /// Name and Body are trimmed and null becomes "", so the Length checks in Invalid and the
        /// output of ToString never meet null.
        /// </summary>
        private CommandVantage(CommandVantageKind kind, string name = null, double distance = 0,
            double bearing = 0, double height = 0, string body = null, double lat = 0, double lon = 0, uint pid = 0)
        {
            Kind = kind;
            Name = name?.Trim() ?? "";
            Distance = distance;
            Bearing = bearing;
            Height = height;
            Body = body?.Trim() ?? "";
            Latitude = lat;
            Longitude = lon;
            PersistentId = pid;
        }

        /// <summary>
        /// A null or blank site leaves Name empty, which ToString shows as the active craft's
        /// launch site.
        /// </summary>
        public static CommandVantage LaunchSite(string site = null, double distance = 500, double bearing = 180, double height = 5)
            => new CommandVantage(CommandVantageKind.LaunchSite, site, distance, bearing, height);

        public static CommandVantage Station(string nodeName, double height = 30)
            => new CommandVantage(CommandVantageKind.Station, nodeName, height: height);

        public static CommandVantage Surface(string body, double latitude, double longitude, double height = 5)
            => new CommandVantage(CommandVantageKind.Surface, body: body, lat: latitude, lon: longitude, height: height);

        /// <summary>
        /// A persistentId of 0 builds but fails Invalid.
        /// </summary>
        public static CommandVantage Vessel(uint persistentId)
            => new CommandVantage(CommandVantageKind.Vessel, pid: persistentId);

        // A reason the vantage cannot be trusted, or null. NaN compares false
        // to every bound, so each rule leads with a finite check.
        public string Invalid()
        {
            // Only the first broken rule is reported: a LaunchSite with Distance NaN and Bearing
            // infinite reports the distance message, and Distance 0 passes.
            switch (Kind)
            {
                case CommandVantageKind.LaunchSite:
                    if (!Finite(Distance) || Distance < 0) return "distance must be a finite number of metres, 0 or more";
                    if (!Finite(Bearing)) return "bearing must be finite";
                    if (!Finite(Height)) return "height must be finite";
                    break;
                case CommandVantageKind.Station:
                    if (Name.Length == 0) return "a station vantage needs the station's node name";
                    if (!Finite(Height)) return "height must be finite";
                    break;
                case CommandVantageKind.Surface:
                    if (Body.Length == 0) return "a surface vantage needs a body name";
                    // 90 is accepted and 90.5 is rejected; NaN fails the finite check first,
                    // because every comparison with NaN is false.
                    if (!Finite(Latitude) || Latitude < -90 || Latitude > 90) return "latitude must be within -90..90";
                    if (!Finite(Longitude)) return "longitude must be finite";
                    if (!Finite(Height)) return "height must be finite";
                    break;
                case CommandVantageKind.Vessel:
                    // Only the persistentId is checked; distance, bearing and height are not used
                    // for this kind.
                    if (PersistentId == 0) return "a vessel vantage needs the craft's persistentId";
                    break;
                default:
                    // Reached by an enum value outside the four named kinds.
                    return "unknown vantage kind";
            }
            return null;
        }

        private static bool Finite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);

        public override string ToString()
        {
            var inv = CultureInfo.InvariantCulture;
            switch (Kind)
            {
                case CommandVantageKind.LaunchSite:
                    // F0 rounds, so a distance of 499.6 is shown as 500.
                    return string.Format(inv, "LaunchSite('{0}' distance={1:F0} bearing={2:F0} height={3:F1})",
                        Name.Length > 0 ? Name : "launch site of the active craft", Distance, Bearing, Height);
                case CommandVantageKind.Station:
                    return string.Format(inv, "Station('{0}' height={1:F1})", Name, Height);
                case CommandVantageKind.Surface:
                    return string.Format(inv, "Surface({0} {1:F4},{2:F4} height={3:F1})",
                        Body, Latitude, Longitude, Height);
                default:
                    // Covers Vessel and any other kind value.
                    return string.Format(inv, "Vessel({0})", PersistentId);
            }
        }
    }

    // Names the command station's virtual feed.
    public static class CommandCameraNaming
    {
        // A caller-chosen name wins; the rest describe the vantage, and the
        // launch pad is called "Launchpad camera".
        public static string FeedName(string requested, CommandVantageKind kind, string siteNodeName,
            string siteDisplayName, string body)
        {
            // A blank or whitespace-only request falls through to the vantage-based name; "  Pad
            // cam " becomes "Pad cam".
            if (!string.IsNullOrEmpty(requested) && requested.Trim().Length > 0) return requested.Trim();
            // The display name is preferred, then the node name, then an empty string.
            string siteName = !string.IsNullOrEmpty(siteDisplayName) ? siteDisplayName : siteNodeName ?? "";
            switch (kind)
            {
                case CommandVantageKind.LaunchSite:
                    // The test is an exact, case-sensitive match on the node name, not the display
                    // name.
                    return siteNodeName == "LaunchPad" ? "Launchpad camera" : siteName + " camera";
                case CommandVantageKind.Station:
                    return siteName + " tracking";
                case CommandVantageKind.Vessel:
                    return siteName + " camera";
                default:
                    // Surface and any unlisted kind land here; with no body the name is "Surface
                    // camera", with "Mun" it is "Mun surface camera".
                    return !string.IsNullOrEmpty(body) ? body + " surface camera" : "Surface camera";
            }
        }
    }
}
