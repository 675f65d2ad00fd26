/*
 * Checks that the light-time history records craft samples during flight and reloads them
 * unchanged from a save, and that it places a distant craft where it was one light time earlier. A
 * third test checks that dock, undock and recovery events raise identity events and fill the id
 * maps both ways. Fly writes the dev marker and a slow light speed into a fresh game folder, adds
 * an orbiting craft and steps the flight in 0.02 s ticks. Entries flattens each history track into
 * one array per key, so two runs can be compared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Kerbcast.Api;
using KerbcastHost;
using UnityEngine;
using Xunit;

namespace Kerbcast.Tests
{
    public class LightHistoryTests : IDisposable
    {
        /// <summary>
        /// At 100000 m/s, 200 km of distance takes 2 s of light time, so the delay shows within a
        /// few seconds of flight.
        /// </summary>
        private const double StartUt = Flight.StartUt, LightMps = 100000;
        /// <summary>
        /// The orbiting craft's persistent id, used again as its history key and for the lookup by
        /// PastInstant.Craft.
        /// </summary>
        private const uint FarPid = 1002;
        private readonly Flight _flight = new Flight();
        /// <summary>
        /// Set by Fly, so it is null until Fly has run.
        /// </summary>
        private Vessel _far;

        public void Dispose() => _flight.Dispose();

        // The game as the loader starts it, with the dev marker and a light speed in the settings,
        // the pad craft and one in a 300 km orbit, flown for some seconds in flight; the orbiting
        // craft burns prograde for the first two.
        private double Fly(double seconds)
        {
            string plugin = Path.Combine(_flight.Root, "GameData", "Kerbcast", "PluginData");
            Directory.CreateDirectory(plugin);
            File.WriteAllText(Path.Combine(plugin, "dev"), "");
            // 100000 has no fraction, so the text written does not depend on the culture's decimal
            // separator.
            File.WriteAllText(Path.Combine(plugin, "settings.cfg"), "Settings\n{\n\tdevLightSpeedMps = " + LightMps + "\n}\n");
            // Both files are written first, so they are in place when Enter starts the game.
            _flight.Enter();
            _far = new GameObject("Far").AddComponent<Vessel>();
            // Unity keeps objects marked this way across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(_far.gameObject);
            _far.persistentId = FarPid;
            _far.situation = Vessel.Situations.ORBITING;
            _far.mainBody = SmallGame.Home;
            // A circular equatorial orbit with a 900 km semi-major axis around the home body.
            _far.orbit = new Orbit(0, 0, 900000, 0, 0, 0, 0, SmallGame.Home);
            // Listing it in FlightGlobals.Vessels lets the recording find it, as the key check for
            // FarPid in the first test requires.
            FlightGlobals.Vessels.Add(_far);
            // 50 ticks make one second, so Fly(5) runs 250 ticks.
            for (int i = 1; i <= seconds * 50; i++)
            {
                // The first 100 ticks are the first 2 s, the burn.
                if (i <= 100)
                {
                    // State is taken at the instant the coming tick ends, and the orbit is rebuilt
                    // from it.
                    double ut = _flight.Ut + 0.02;
                    Vector3d r = _far.orbit.getRelativePositionAtUT(ut), v = _far.orbit.getOrbitalVelocityAtUT(ut);
                    // Adding 0.2 m/s along the velocity each tick gives 20 m/s over the 100 ticks
                    // and reshapes the conic.
                    _far.orbit.UpdateFromStateVectors(r, v + v.normalized * 0.2, SmallGame.Home, ut);
                }
                _flight.Run(0.02);
            }
            // The universal time after the last tick.
            return _flight.Ut;
        }

        private static Dictionary<long, HistoryEntry[]> Entries()
        {
            var all = new Dictionary<long, HistoryEntry[]>();
            foreach (HistoryTrack t in LightHistoryHost.History.Tracks)
                all[t.Key] = t.Chunks.SelectMany(c => c.Items.Take(c.Count)).ToArray();
            return all;
        }

        [Fact]
        public void SavedHistoryLoadsBackTheSameCraftAndSamples()
        {
            Fly(5);
            Dictionary<long, HistoryEntry[]> flown = Entries();
            Assert.Contains(LightHistory.CraftKey(SmallGame.Craft.persistentId), flown.Keys);
            Assert.Contains(LightHistory.CraftKey(FarPid), flown.Keys);

            // Writes the game the same way a player's save does, overwriting persistent.sfs in the
            // save folder.
            GamePersistence.SaveGame("persistent", SmallGame.SaveFolder, GamePersistence.SaveMode.OVERWRITE);
            // Single throws unless exactly one scenario node has this name.
            ConfigNode saved = ConfigNode.Load(Path.Combine(_flight.Root, "saves", SmallGame.SaveFolder, "persistent.sfs"))
                .GetNode("GAME").GetNodes("SCENARIO").Single(n => n.GetValue("name") == "LightHistoryScenario");
            Assert.NotEmpty(saved.GetValues("d"));

            // A fresh history, then the save loaded as the game loads it.
            LightHistoryHost.History.Clear();
            // Emptying the history first means every track found later came from the load.
            Assert.Equal(0, LightHistoryHost.History.TrackCount);
            HighLogic.CurrentGame = GamePersistence.LoadGame("persistent", SmallGame.SaveFolder, true, true);
            // Entering the flight scene is the step that loads the scenarios, as in the game.
            HighLogic.LoadScene(GameScenes.FLIGHT);

            Dictionary<long, HistoryEntry[]> loaded = Entries();
            // Both key lists are sorted, so dictionary order plays no part.
            Assert.Equal(flown.Keys.OrderBy(k => k), loaded.Keys.OrderBy(k => k));
            foreach (long key in flown.Keys)
                Assert.Equal(flown[key], loaded[key]);
        }

        [Fact]
        public void DistantCraftIsSeenWhereItWasOneLightTimeEarlier()
        {
            // The instant sought is near t minus 2 s, about 3 s into the flight, which is after
            // the burn. The final orbit therefore tells where the craft was.
            double t = Fly(5);
            // The dev marker's light speed is the one the drawing reads.
            Assert.Equal(LightMps, LightTime.LightSpeed);
            double c = LightTime.LightSpeed.Value;

            // A lens 200 km north of where the orbiting craft is now: light takes about 2 s.
            Vector3d now = _far.orbit.getRelativePositionAtUT(t).xzy;
            // 200 km along y is 2 s at 100000 m/s. The craft moves in the meantime, so the true
            // delay is only close to 2 s.
            DVec3 lens = new DVec3(now.x, now.y + 200000, now.z);
            var tree = new KeplerBodyTree(FlightGlobals.Bodies, DQuat.Identity);
            int home = SmallGame.Home.flightGlobalsIndex;
            PastSight sight = PastInstant.Craft(LightHistoryHost.History, FarPid, t, home, lens, c, ref tree);

            Assert.True(sight.Found);
            Assert.InRange(sight.Ut, t - 2.1, t - 1.9);
            Vector3d then = _far.orbit.getRelativePositionAtUT(sight.Ut).xzy;
            // The history sample must lie within 1 m of the orbit's position at the same instant.
            Assert.True((sight.About - new DVec3(then.x, then.y, then.z)).Magnitude < 1.0);
            // The light-time equation holds to 4 decimals: the delay equals the distance from lens
            // to seen position divided by c, about 200000 / 100000 = 2 s.
            Assert.Equal(t - sight.Ut, (lens - sight.About).Magnitude / c, 4);

            // Drawn from its orbit instead of the history, it is seen at the same instant.
            PastSight onConic = PastInstant.OnConic(ref tree, new FarConic { Orbit = _far.orbit }, home, home, home, lens,
                t, c, 3000, LightHistoryHost.History.SpinOf(home));
            Assert.True(onConic.Found);
            // The conic and the history must agree on the instant to 3 decimals.
            Assert.Equal(sight.Ut, onConic.Ut, 3);
        }

        /// <summary>
        /// Feeds the test orbit to OnConic as an offset from home, using the same y/z swap. It
        /// returns true at every ut, so it never reports a missing position.
        /// </summary>
        private struct FarConic : IConic
        {
            public Orbit Orbit;

            public bool Offset(double ut, out DVec3 offset)
            {
                Vector3d p = Orbit.getRelativePositionAtUT(ut).xzy;
                offset = new DVec3(p.x, p.y, p.z);
                return true;
            }
        }

        [Fact]
        public void DockUndockAndRecoveryRaiseIdentityAndIdsMapBothWays()
        {
            // Builds the small game at the start time without entering flight.
            SmallGame.Build(StartUt);
            // The hooks must be in place before the events below are fired.
            VesselIdentity.EnsureHooked();
            // The other craft, pid 3001, is a single part that couples to SmallGame.Pod.
            Part port = new GameObject("Other").AddComponent<Part>();
            Vessel other = port.gameObject.AddComponent<Vessel>();
            other.persistentId = 3001;
            port.vessel = other;
            var seen = new List<IdentityEvent>();
            // The delegate is kept in a variable, so the same instance is removed in the finally
            // block.
            Action<IdentityEvent> note = seen.Add;
            KerbcastApi.Identity += note;
            try
            {
                GameEvents.onPartCouple.Fire(new GameEvents.FromToAction<Part, Part>(port, SmallGame.Pod));
                GameEvents.onVesselsUndocking.Fire(SmallGame.Craft, other);
                GameEvents.onVesselRecovered.Fire(new ProtoVessel(other), false);
            }
            finally
            {
                // Removed even when a Fire throws, so the handler does not outlive the test.
                KerbcastApi.Identity -= note;
            }

            // One identity event per game event, in firing order.
            Assert.Equal(new[] { IdentityChange.Merge, IdentityChange.Split, IdentityChange.Recover }, seen.Select(e => e.Change));
            Assert.All(seen, e => Assert.Equal(3001u, e.PersistentId));
            Assert.All(seen, e => Assert.Equal(other.id, e.VesselId));
            // The merge names the pad craft as the other party.
            Assert.Equal(SmallGame.Craft.persistentId, seen[0].OtherPersistentId);
            Assert.True(VesselIdentity.TryGet(3001, out Guid id) && id == other.id);
            // The maps work in both directions: from pid to Guid for the other craft and from Guid
            // to pid for the pad craft.
            Assert.True(VesselIdentity.TryGetPersistentId(SmallGame.Craft.id, out uint pid) && pid == SmallGame.Craft.persistentId);
        }
    }
}
