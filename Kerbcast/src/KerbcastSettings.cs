/*
 * Reads settings.cfg into a fresh instance on each Load, filling every field through a Reader that
 * hands back the given default when a key is absent, blank or unreadable. The file's absence, a
 * read or parse failure and a missing Settings node all leave the node null, so every key then
 * takes its default. Until a Load runs, the static switches hold their initializers; each Load
 * overwrites all of them, while the instance fields belong only to the returned object. IsLoopback
 * only inspects the address string it is given and does not use the settings file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;

namespace Kerbcast
{
    // The mod's settings: the Settings node of GameData/Kerbcast/PluginData/settings.cfg. A key the
    // file leaves out takes its default; a value that does not read is logged and takes it too.
    // The switches read everywhere are static and set by every Load; the rest is the loaded copy.
    internal sealed class KerbcastSettings
    {
        /// <summary>
        /// Prefix on every warning this class logs, from both Load and Reader.Bad.
        /// </summary>
        private const string Tag = "[Kerbcast][SETTINGS]";
        /// <summary>
        /// Only values inside this child node are read; keys written at the file's top level are
        /// not seen.
        /// </summary>
        private const string NodeName = "Settings";

        /// <summary>
        /// Load sets each static switch from a literal default, not its current value, so a key
        /// removed from the file returns it to that default on the next Load.
        /// </summary>
        public static bool EnableTelemetry;
        public static bool DebugCameraLogging;
        public static bool DebugShowOwnCraft;
        public static bool DebugSkyProbe;
        public static bool PlanetPhases = true;
        // What a save's StationDetailedGround starts at (KerbcastGameParameters).
        public static bool SeedStationDetailedGround = true;
        public static int StationDetailLevelsShort;
        public static bool StationTerrainLogEverySecond;

        // The streaming sidecar: where it serves, what it is given, and its executable (relative to
        // the mod's GameData folder unless rooted).
        public string BindAddress = "127.0.0.1";
        public int Port = 8080;
        public int Width = 1280;
        public int Height = 720;
        // 0 leaves the choice to the sidecar.
        public int BitrateBps;
        public bool ManualStreamTierTesting;
        public bool LighterStreamsForSlowViewers;
        public string SidecarPath = "Sidecar/kerbcast-sidecar";

        // Used only with the dev marker (LightHistoryHost); 0 is unset.
        public double DevLightSpeedMps;

        // The default command feed: where it stands ("launchsite", "vessel" or the home station)
        // and how it frames its subject.
        public string CommandCameraAnchor = "launchsite";
        public string CommandCameraVantageName = "";
        public string CommandCameraTargetName = "";
        public double CommandCameraPadDistance = 2000.0;
        public double CommandCameraPadBearing;
        public double CommandCameraPadHeight = 2.0;
        public double CommandCameraAltitudeOffset;
        public double CommandCameraFrameFraction = 0.5;
        public double CommandCameraFovMax = 60.0;
        public double CommandCameraFovMin = 0.5;
        public double CommandCameraFovMinLevel1 = 10.0;
        public double CommandCameraFovMinLevel2 = 2.0;
        public bool CommandCameraTargetMarker = true;
        public bool CommandCameraTargetModel = true;
        public bool CommandCameraDebugUtStripe;

        // The optics: the tracking station's lens at its three levels (arcsec), the space-lens
        // ladder, and the daylight penalty a network scores vantages with.
        public bool DeepSpaceOptics;
        public double OpticsResolutionLevel1 = 15.0;
        public double OpticsResolutionLevel2 = 4.0;
        public double OpticsResolutionLevel3 = 1.0;
        /// <summary>
        /// Empty unless spaceLensSteps parses completely; any bad pair leaves it empty.
        /// </summary>
        public SpaceLensStep[] SpaceLensSteps = new SpaceLensStep[0];
        public double NetworkDaylightStops = OpticsModel.DaySkyStops;

        /// <summary>
        /// Rebuilt from the game's root path on each access.
        /// </summary>
        internal static string ModFolder => Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "Kerbcast");
        internal static string FilePath => Path.Combine(ModFolder, "PluginData", "settings.cfg");

        // The optics model's defaults, seen through a lens of the given arcsec.
        public OpticsKnobs OpticsDefaults(double arcsec)
        {
            OpticsKnobs k = OpticsModel.Defaults;
            k.ResolutionArcsec = arcsec;
            return k;
        }

        public static KerbcastSettings Load()
        {
            // This instance's field initializers are the defaults passed to the Reader below.
            var s = new KerbcastSettings();
            ConfigNode n = null;
            try
            {
                // A missing file is not logged; a parse result or Settings node that comes back
                // null also leaves n null.
                if (File.Exists(FilePath)) n = ConfigNode.Parse(File.ReadAllText(FilePath))?.GetNode(NodeName);
            }
            catch (Exception e)
            {
                // Load carries on after the warning, with n still null.
                UnityEngine.Debug.LogWarning(Tag + " " + FilePath + " not read, so every setting takes its default: " + e.Message);
            }
            // With a null node every Raw call yields "", so each read below quietly returns its
            // default.
            var r = new Reader(n);

            EnableTelemetry = r.Bool("enableTelemetry", false);
            DebugCameraLogging = r.Bool("debugCameraLogging", false);
            DebugShowOwnCraft = r.Bool("debugShowOwnCraft", false);
            DebugSkyProbe = r.Bool("debugSkyProbe", false);
            PlanetPhases = r.Bool("planetPhases", true);
            SeedStationDetailedGround = r.Bool("seedStationDetailedGround", true);
            StationDetailLevelsShort = r.Int("stationDetailLevelsShort", 0);
            StationTerrainLogEverySecond = r.Bool("stationTerrainLogEverySecond", false);

            // For instance fields the default is the initializer, so changing an initializer above
            // also changes what an absent key means.
            s.BindAddress = r.Str("bindAddress", s.BindAddress);
            s.Port = r.Int("port", s.Port);
            s.Width = r.Int("width", s.Width);
            s.Height = r.Int("height", s.Height);
            s.BitrateBps = r.Int("bitrateBps", s.BitrateBps);
            s.ManualStreamTierTesting = r.Bool("manualStreamTierTesting", s.ManualStreamTierTesting);
            s.LighterStreamsForSlowViewers = r.Bool("lighterStreamsForSlowViewers", s.LighterStreamsForSlowViewers);
            s.SidecarPath = r.Str("sidecarPath", s.SidecarPath);
            s.DevLightSpeedMps = r.Num("devLightSpeedMps", s.DevLightSpeedMps);

            s.CommandCameraAnchor = r.Str("commandCameraAnchor", s.CommandCameraAnchor);
            s.CommandCameraVantageName = r.Str("commandCameraVantageName", s.CommandCameraVantageName);
            s.CommandCameraTargetName = r.Str("commandCameraTargetName", s.CommandCameraTargetName);
            s.CommandCameraPadDistance = r.Num("commandCameraPadDistance", s.CommandCameraPadDistance);
            s.CommandCameraPadBearing = r.Num("commandCameraPadBearing", s.CommandCameraPadBearing);
            s.CommandCameraPadHeight = r.Num("commandCameraPadHeight", s.CommandCameraPadHeight);
            s.CommandCameraAltitudeOffset = r.Num("commandCameraAltitudeOffset", s.CommandCameraAltitudeOffset);
            s.CommandCameraFrameFraction = r.Num("commandCameraFrameFraction", s.CommandCameraFrameFraction);
            s.CommandCameraFovMax = r.Num("commandCameraFovMax", s.CommandCameraFovMax);
            s.CommandCameraFovMin = r.Num("commandCameraFovMin", s.CommandCameraFovMin);
            s.CommandCameraFovMinLevel1 = r.Num("commandCameraFovMinLevel1", s.CommandCameraFovMinLevel1);
            s.CommandCameraFovMinLevel2 = r.Num("commandCameraFovMinLevel2", s.CommandCameraFovMinLevel2);
            s.CommandCameraTargetMarker = r.Bool("commandCameraTargetMarker", s.CommandCameraTargetMarker);
            s.CommandCameraTargetModel = r.Bool("commandCameraTargetModel", s.CommandCameraTargetModel);
            s.CommandCameraDebugUtStripe = r.Bool("commandCameraDebugUtStripe", s.CommandCameraDebugUtStripe);

            s.DeepSpaceOptics = r.Bool("deepSpaceOptics", s.DeepSpaceOptics);
            s.OpticsResolutionLevel1 = r.Num("opticsResolutionLevel1", s.OpticsResolutionLevel1);
            s.OpticsResolutionLevel2 = r.Num("opticsResolutionLevel2", s.OpticsResolutionLevel2);
            s.OpticsResolutionLevel3 = r.Num("opticsResolutionLevel3", s.OpticsResolutionLevel3);
            // A single malformed pair rejects the whole list and keeps the default.
            s.SpaceLensSteps = r.Steps("spaceLensSteps", s.SpaceLensSteps);
            s.NetworkDaylightStops = r.Num("networkDaylightStops", s.NetworkDaylightStops);
            return s;
        }

        // Loopback: reachable from this machine only. A name other than localhost is not looked up.
        public static bool IsLoopback(string address)
        {
            // A null or empty address counts as not loopback.
            if (string.IsNullOrEmpty(address)) return false;
            // Whitespace is trimmed first so the brackets are reached, and the brackets are
            // removed so an IPv6 literal parses: " [::1] " becomes "::1", which is loopback.
            string a = address.Trim().TrimStart('[').TrimEnd(']');
            // The name comparison ignores case, so "LOCALHOST" passes, while a name such as
            // "my-pc" fails TryParse below and returns false.
            if (string.Equals(a, "localhost", StringComparison.OrdinalIgnoreCase)) return true;
            IPAddress ip;
            return IPAddress.TryParse(a, out ip) && IPAddress.IsLoopback(ip);
        }

        // Reads the node's values; "" (absent) is the default without a word.
        private struct Reader
        {
            /// <summary>
            /// May be null when the file or its Settings node was not read.
            /// </summary>
            private readonly ConfigNode _n;
            public Reader(ConfigNode n) { _n = n; }

            /// <summary>
            /// Trimming makes a value of only spaces the same as an absent key, so it takes the
            /// default without a warning.
            /// </summary>
            private string Raw(string key) => _n?.GetValue(key)?.Trim() ?? "";

            public string Str(string key, string def)
            {
                string v = Raw(key);
                return v.Length == 0 ? def : v;
            }

            public bool Bool(string key, bool def)
            {
                string v = Raw(key);
                bool b;
                if (v.Length == 0) return def;
                // bool.TryParse accepts "true" or "false" in any case; "1" or "yes" is logged and
                // gives the default.
                if (bool.TryParse(v, out b)) return b;
                Bad(key, v, "true or false");
                return def;
            }

            public int Int(string key, int def)
            {
                string v = Raw(key);
                int i;
                if (v.Length == 0) return def;
                // Invariant culture with the Integer style allows a sign but no separators or
                // decimals, so "1,000" and "8080.0" are both rejected.
                if (int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out i)) return i;
                Bad(key, v, "a whole number");
                return def;
            }

            public double Num(string key, double def)
            {
                string v = Raw(key);
                double d;
                if (v.Length == 0) return def;
                // The Float style allows a decimal point and an exponent, so "2e3" reads as 2000;
                // with invariant culture "0,5" is rejected instead of being read by the machine's
                // locale.
                if (double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
                Bad(key, v, "a number");
                return def;
            }

            // "techId:arcsec, techId:arcsec", in ladder order.
            public SpaceLensStep[] Steps(string key, SpaceLensStep[] def)
            {
                string v = Raw(key);
                if (v.Length == 0) return def;
                var steps = new List<SpaceLensStep>();
                // For "tA:4, tB:1" the parts are "tA:4" and " tB:1", which become (tA, 4) and (tB,
                // 1) in that order; a trailing comma leaves an empty part that fails the pair
                // check.
                foreach (string part in v.Split(','))
                {
                    // A tech id that contains ':' splits into more than two pieces and fails the
                    // check.
                    string[] pair = part.Split(':');
                    double arcsec;
                    if (pair.Length != 2 || !double.TryParse(pair[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out arcsec))
                    {
                        Bad(key, v, "techId:arcsec pairs separated by commas");
                        // Steps parsed before the bad pair are dropped along with it.
                        return def;
                    }
                    steps.Add(new SpaceLensStep(pair[0].Trim(), arcsec));
                }
                return steps.ToArray();
            }

            /// <summary>
            /// Only logs the problem; each caller then returns its own default.
            /// </summary>
            private static void Bad(string key, string value, string want)
            {
                UnityEngine.Debug.LogWarning(Tag + " settings.cfg: " + key + " = '" + value + "' is not " + want
                    + "; using the default");
            }
        }
    }
}
