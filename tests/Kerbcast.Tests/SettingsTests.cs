/*
 * Checks how KerbcastSettings loads its config file. The shipped file must read as the defaults
 * and every key must be read. A bad value is logged and falls back to its default, and loopback
 * addresses are recognised. A lock reservation must leave the file's other nodes intact and be
 * cleared by the player's game parameter. The constructor creates the settings folder and sends
 * Unity warnings into _warnings; Dispose unhooks the sink before disposing the Flight.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using Xunit;

namespace Kerbcast.Tests
{
    public class SettingsTests : IDisposable
    {
        // A game folder of its own, no scene entered.
        private readonly Flight _flight = new Flight();
        /// <summary>
        /// Filled by the LogSink set in the constructor.
        /// </summary>
        private readonly List<string> _warnings = new List<string>();

        public SettingsTests()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(KerbcastSettingsPath));
            // Only warnings are kept; every other log type is dropped.
            UnityEngine.Debug.LogSink = (t, text) => { if (t == LogType.Warning) _warnings.Add(text); };
        }

        public void Dispose()
        {
            // The sink is unhooked first, so later tests do not write into this list.
            UnityEngine.Debug.LogSink = null;
            _flight.Dispose();
        }

        private static string KerbcastSettingsPath => KerbcastSettings.FilePath;

        /// <summary>
        /// CallerFilePath is filled in at compile time with this source file's path, so the shipped
        /// file is found in the source tree, not the build output.
        /// </summary>
        private static string Shipped([CallerFilePath] string here = null)
            => Path.Combine(Path.GetDirectoryName(here), "..", "..", "Kerbcast", "GameData", "Kerbcast", "PluginData", "settings.cfg");

        [Fact]
        public void ShippedFileHoldsEveryDefaultAndEveryKeyIsRead()
        {
            // The shipped file reads as the defaults, field for field.
            File.Copy(Shipped(), KerbcastSettingsPath);
            KerbcastSettings shipped = KerbcastSettings.Load(), d = new KerbcastSettings();
            FieldInfo[] fields = typeof(KerbcastSettings).GetFields(BindingFlags.Public | BindingFlags.Instance);
            foreach (FieldInfo f in fields)
                if (f.FieldType != typeof(SpaceLensStep[]))
                    Assert.Equal(f.GetValue(d), f.GetValue(shipped));
            // No warnings means every line of the shipped file parsed.
            Assert.Empty(_warnings);

            // Every key of the shipped file, set to another value, moves its field.
            var text = new List<string>();
            foreach (string line in File.ReadAllLines(Shipped()))
            {
                int eq = line.IndexOf('=');
                // Comment lines and lines without '=' are copied unchanged.
                if (eq < 0 || line.TrimStart().StartsWith("//")) { text.Add(line); continue; }
                string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                // Booleans flip, numbers gain 3 (0.5 becomes 3.5), spaceLensSteps gets a two-step
                // list, and any other text gets an x appended.
                text.Add(key + " = " + (value == "true" ? "false" : value == "false" ? "true"
                    : key == "spaceLensSteps" ? "scienceTech:0.5, advScienceTech:0.1"
                    : double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double n)
                        ? (n + 3).ToString(CultureInfo.InvariantCulture) : value + "x"));
            }
            File.WriteAllLines(KerbcastSettingsPath, text);
            KerbcastSettings s = KerbcastSettings.Load();
            // Every non-array field now differs from its default, so every key in the file reaches
            // a field.
            foreach (FieldInfo f in fields)
                if (f.FieldType != typeof(SpaceLensStep[]))
                    Assert.NotEqual(f.GetValue(d), f.GetValue(s));
            Assert.Equal(new[] { "scienceTech", "advScienceTech" }, Array.ConvertAll(s.SpaceLensSteps, x => x.TechId));
            Assert.Equal(0.1, s.SpaceLensSteps[1].Arcsec);
            // These static values are set by the same Load, so flipping their keys in the file
            // flips them too.
            Assert.True(KerbcastSettings.EnableTelemetry && KerbcastSettings.DebugCameraLogging && KerbcastSettings.DebugShowOwnCraft
                && KerbcastSettings.DebugSkyProbe && KerbcastSettings.StationTerrainLogEverySecond);
            Assert.False(KerbcastSettings.PlanetPhases || KerbcastSettings.SeedStationDetailedGround);
            Assert.Equal(3, KerbcastSettings.StationDetailLevelsShort);
        }

        [Fact]
        public void BadValueIsLoggedAndTakesItsDefault()
        {
            // Only the Settings node counts: port in Other is ignored, and "eighty" fails to
            // parse.
            File.WriteAllText(KerbcastSettingsPath, "Other\n{\n\tport = 1\n}\nSettings\n{\n\tport = eighty\n\twidth = 640\n}\n");
            KerbcastSettings s = KerbcastSettings.Load();
            // Port falls back to the default, not to Other's 1, while the valid width in the same
            // node still loads.
            Assert.Equal(new KerbcastSettings().Port, s.Port);
            Assert.Equal(640, s.Width);
            // The warning quotes the key together with its raw value.
            Assert.Contains(_warnings, w => w.Contains("port = 'eighty'"));
        }

        [Theory]
        [InlineData("localhost", true)]
        [InlineData("0.0.0.0", false)]
        public void IsLoopback(string address, bool loopback)
        {
            Assert.Equal(loopback, KerbcastSettings.IsLoopback(address));
        }

        [Fact]
        public void ReservationKeepsTheOtherNodesAndThePlayersSwitchClearsIt()
        {
            // A comment, a Settings node and another mod's node, all of which must survive.
            const string others = "// players' notes\nSettings\n{\n\twidth = 640\n}\nOtherMod\n{\n\tkeep = me\n}\n";
            File.WriteAllText(KerbcastSettingsPath, others);
            // The cached reservation is cleared, so none is carried over from an earlier test.
            ResetReservation();

            LockReservationStore.Reservation.Reserve("Tenant", "TenantAssembly");
            // Reserving rewrites the file but keeps OtherMod's value.
            Assert.Equal("me", ConfigNode.Parse(File.ReadAllText(KerbcastSettingsPath)).GetNode("OtherMod").GetValue("keep"));

            // The player's switch in the save's settings clears it.
            var p = new KerbcastGameParameters { ReleaseCommandLock = true };
            // Calling Interactible for the ReleaseCommandLock field triggers the release and turns
            // the switch back off.
            p.Interactible(typeof(KerbcastGameParameters).GetField(nameof(KerbcastGameParameters.ReleaseCommandLock)), null);
            Assert.False(p.ReleaseCommandLock);
            Assert.False(LockReservationStore.Reservation.Held);
            // Reserving and then releasing leaves the file exactly as it was written.
            Assert.Equal(others, File.ReadAllText(KerbcastSettingsPath));
        }

        /// <summary>
        /// Nulls the private static _reservation field by reflection.
        /// </summary>
        private static void ResetReservation()
            => typeof(LockReservationStore).GetField("_reservation", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
    }
}
