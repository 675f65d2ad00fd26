/*
 * Exercises the command side of the core through ICommand and KerbcastControl in a running flight
 * scene. Each test calls Start, which enters flight, runs a tenth of a second and takes the single
 * command feed listed. Most changes show only after frames run, so the tests run 0.1 s between a
 * change and its check. Meta subscribes a feed and returns its newest frame's metadata as UTF-8
 * text. Request drops a JSON request into the inbox and runs frames so the core reads it. Results
 * are checked through the API's result values, the rig's state and the files the core writes under
 * the ring directory and the save folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Kerbcast.Api;
using KerbcastHost;
using UnityEngine;
using Xunit;

namespace Kerbcast.Tests
{
    // The command cameras as the running core answers for them in flight: aims, networks, optics,
    // line of sight, the viewers' saved networks, created cameras, anchors, blanks and the detailed
    // ground at stations.
    public class CommandTests : IDisposable
    {
        /// <summary>
        /// CraftPid is the small game craft. UnknownPid matches no vessel.
        /// </summary>
        private const uint CraftPid = 1001, UnknownPid = 4242;
        /// <summary>
        /// Home is the body index the vantages and aims use.
        /// </summary>
        private const int Home = 1;
        /// <summary>
        /// A station vantage found by name, 30 m up.
        /// </summary>
        private static readonly NetworkVantage Ksc = new NetworkVantage { Kind = SiteKind.Station, Name = "KSC", Height = 30 };
        /// <summary>
        /// A surface vantage given by latitude and longitude on Home, 5 m up.
        /// </summary>
        private static readonly NetworkVantage FarSide = new NetworkVantage { Kind = SiteKind.Surface, BodyIndex = Home, Latitude = 10, Longitude = 100, Height = 5 };
        private readonly Flight _flight = new Flight();

        public void Dispose() => _flight.Dispose();

        private static ICommand Command => KerbcastApi.Instance.Command;
        private static string Ring => KerbcastCore.Instance.RingDir;

        // Flight with its default command feed up; its id.
        private uint Start()
        {
            _flight.Enter();
            _flight.Run(0.1);
            // Single fails unless flight starts with exactly one command feed.
            return Command.Feeds().Single().FlightId;
        }

        // The feed subscribed by a viewer for a second: its newest frame's metadata.
        private string Meta(uint id)
        {
            _flight.Subscribe(id);
            _flight.Run(1);
            // The frame is read one second after subscribing, so the ring has had frames written
            // to it.
            return Encoding.UTF8.GetString(FrameRing.ReadNewest(SidecarFiles.RingPath(Ring, id)).Meta);
        }

        // A viewer's request, as the sidecar leaves it in the inbox, read by the core's next frames.
        private void Request(string json)
        {
            // AppendInbox returns false when it could not write, so the test stops there instead
            // of waiting on a request that was never left.
            Assert.True(SidecarFiles.AppendInbox(Ring, SidecarFiles.RequestKind, json));
            _flight.Run(0.1);
        }

        [Fact]
        public void SetAimPointsACommandFeedAtAVesselAnOrbitAndASurfacePoint()
        {
            uint feed = Start();
            // One aim of each kind is tried: the craft, an orbit with its epoch at the current
            // time, and a point on Home's surface.
            foreach (Aim aim in new[] { Aim.Vessel(CraftPid), Aim.Orbit(Home, 0, 0, 700000, 0, 0, 0, _flight.Ut), Aim.Surface(Home, 0, -74, 0) })
            {
                // A null owner is accepted while no one holds the lock.
                Assert.Equal(AimResult.Ok, Command.SetAim(feed, aim, null));
                // The kinds are compared by name, and the rig must take on each new aim as it is
                // set.
                Assert.Equal(aim.Kind.ToString(), ((CommandCameraRig)KerbcastControl.Find(feed).Rig).Aim.Kind.ToString());
            }
            Assert.Equal(AimResult.Ok, Command.SetAim(feed, Aim.Vessel(CraftPid), null));
            // Once aimed at the craft, the feed lists it among its targets.
            Assert.Contains(Command.Targets(feed), t => t.PersistentId == CraftPid);
        }

        [Theory]
        [InlineData("non-holder", AimResult.NotLockHolder)]
        [InlineData("part camera", AimResult.NotCommandFeed)]
        [InlineData("unknown craft", AimResult.UnknownCraft)]
        [InlineData("bad number", AimResult.BadNumber)]
        public void SetAimIsRefusedWithItsDocumentedValue(string refused, AimResult expected)
        {
            uint id = Start();
            Aim aim = Aim.Vessel(CraftPid);
            string owner = null;
            // For the lock case, one owner takes the lock and the call is made as a different
            // owner.
            if (refused == "non-holder")
            {
                Command.TakeLock("holder", LockOptions.None);
                owner = "other";
            }
            // A part camera is a feed, but not a command feed.
            if (refused == "part camera") id = KerbcastApi.Instance.Cameras.CamerasFor(CraftPid).First(v => v.Kind == CameraKind.Part).FlightId;
            if (refused == "unknown craft") aim = Aim.Vessel(UnknownPid);
            // A NaN latitude gives BadNumber and not UnknownCraft, because the aim names a body
            // and not a craft.
            if (refused == "bad number") aim = Aim.Surface(Home, double.NaN, -74, 0);
            Assert.Equal(expected, Command.SetAim(id, aim, owner));
        }

        [Fact]
        public void NetworkCameraIsDescribedChangedAndDestroyed()
        {
            Start();
            Assert.Equal(NetworkResult.Ok, Command.CreateNetworkCamera(new[] { Ksc, FarSide }, "Net", null, null, null, out uint id));
            _flight.Run(0.1);
            // The status lists the sites in the order the vantages were given.
            Assert.Equal(new[] { SiteKind.Station, SiteKind.Surface }, Command.NetworkStatus(id).Select(s => s.SiteKind));
            var pad = new NetworkVantage { Kind = SiteKind.LaunchSite, Name = "LaunchPad", Distance = 500, Bearing = 180, Height = 5 };
            // The new set replaces the old one: the two sites give way to the one launch site.
            Assert.Equal(NetworkResult.Ok, Command.SetNetworkVantages(id, new[] { pad }, null, null));
            _flight.Run(0.1);
            Assert.Equal(new[] { SiteKind.LaunchSite }, Command.NetworkStatus(id).Select(s => s.SiteKind));
            Assert.Equal(NetworkResult.Ok, Command.DestroyNetworkCamera(id, null));
            _flight.Run(0.1);
            // A destroyed network returns an empty status and not null, and its feed leaves the
            // feed list.
            Assert.Empty(Command.NetworkStatus(id));
            Assert.DoesNotContain(Command.Feeds(), f => f.FlightId == id);
            // An empty vantage list is refused before any camera is made.
            Assert.Equal(NetworkResult.NoVantages, Command.CreateNetworkCamera(new NetworkVantage[0], "Net", null, null, null, out id));
        }

        [Fact]
        public void SetOpticsChangesTheLensAndRefusesANonFiniteValue()
        {
            uint feed = Start();
            Assert.Equal(OpticsResult.Ok, Command.SetOptics(feed, new OpticsSettings { ResolutionArcsec = 2 }, null));
            // An infinite seeing value is refused, and the resolution set before it is kept.
            Assert.Equal(OpticsResult.BadNumber, Command.SetOptics(feed, new OpticsSettings { SeeingArcsec = double.PositiveInfinity }, null));
            Assert.Equal(2, KerbcastCore.Instance.CommandAuthority.OpticsFor(feed).ResolutionArcsec);
            // The viewers read the lens levels the settings give beside the sites.
            string sites = File.ReadAllText(Path.Combine(Ring, GroundStationList.FileName));
            // The lens levels are written into the ground-station list file for the viewers, with
            // the game mode first.
            Assert.Contains("\"lensLevels\":{\"gameMode\":\"sandbox\"", sites);
            Assert.Contains("{\"level\":1,\"lensArcsec\":15,\"fovMinDeg\":10}", sites);
        }

        [Fact]
        public void PlanningListsTheStationResolvesVantagesAndSeesAPointOverheadButNotOneBehindTheBody()
        {
            Start();
            // The small game has one ground station.
            Assert.Equal("KSC", Command.GroundStations().Single().NodeName);
            VantageResolution station = Command.VantageResolution(Ksc);
            VantageResolution pad = Command.VantageResolution(new NetworkVantage { Kind = SiteKind.LaunchSite, Name = "LaunchPad", Distance = 500, Height = 5 });
            // The station resolves with a finer minimum fov, 0.5°, than the launch site, 10°.
            Assert.Equal((true, 0.5, true, 10.0), (station.Known, station.FovMinDeg, pad.Known, pad.FovMinDeg));
            // 100 km over the station, and as high over the far side, in the body-relative Z-up axes.
            Vector3d up = ((Vector3d)SmallGame.Station.transform.position - SmallGame.Home.position).normalized * 700000;
            // Swapping y and z turns Unity's Y-up vector into the body-relative Z-up axes that
            // LineOfSight takes.
            LineOfSightResult over = Command.LineOfSight(Ksc, _flight.Ut, Home, new Vec3d(up.x, up.z, up.y));
            // The negated vector is the same height over the far side of the body.
            LineOfSightResult behind = Command.LineOfSight(Ksc, _flight.Ut, Home, new Vec3d(-up.x, -up.z, -up.y));
            Assert.Equal((true, true), (over.Known, over.Visible));
            // The body the station stands on hides it under the station's horizon.
            Assert.Equal((true, false, true), (behind.Known, behind.Visible, behind.BelowHorizon));
        }

        [Fact]
        public void AViewersSavedNetworkIsWrittenSurvivesAReloadAndIsDeleted()
        {
            Start();
            // Each request has a fresh token. This one names two vantages, the station and the
            // launch pad, and watches the craft.
            Request("{\"op\":\"create\",\"token\":\"" + Guid.NewGuid() + "\",\"name\":\"Pad watch\",\"vantages\":["
                + "{\"vantage\":{\"kind\":\"station\",\"station\":\"KSC\",\"height\":30}},{\"vantage\":{\"kind\":\"launchSite\",\"site\":\"LaunchPad\"}}],"
                + "\"watch\":{\"kind\":\"vessel\",\"persistentId\":1001}}");
            // The saved networks go into the save's own folder, under a Kerbcast folder.
            string cfg = Path.Combine(_flight.Root, "saves", SmallGame.SaveFolder, "Kerbcast", SavedNetworkSet.FileName);
            Assert.Contains("Pad watch", File.ReadAllText(cfg));
            // The core lists the created network as a saved feed.
            uint feed = Command.Feeds().Single(f => f.Saved).FlightId;
            var network = (Dictionary<string, object>)Networks().Single();
            // MiniJson reads numbers as double, so the feed id is compared as a double.
            Assert.Equal(("Pad watch", (double)feed), (network["name"], network["flightId"]));

            // The game is saved, then the scene is left, the small game rebuilt and flight entered
            // again.
            GamePersistence.SaveGame("persistent", SmallGame.SaveFolder, GamePersistence.SaveMode.OVERWRITE);
            _flight.Leave();
            SmallGame.Reset();
            _flight.Enter();
            _flight.Run(0.1);
            // The saved network comes back under the same flight id after the reload.
            Assert.Equal(feed, Command.Feeds().Single(f => f.Saved).FlightId);

            // The destroy request names the network by the id the JSON file gave it.
            Request("{\"op\":\"destroy\",\"token\":\"" + Guid.NewGuid() + "\",\"networkId\":\"" + network["networkId"] + "\"}");
            Assert.DoesNotContain("Pad watch", File.ReadAllText(cfg));
            Assert.DoesNotContain(Command.Feeds(), f => f.FlightId == feed);
            // Deleting a network clears it from the save file, the feed list and the viewers' JSON
            // file together.
            Assert.Empty(Networks());
        }

        /// <summary>
        /// Parses the viewers' networks file and returns its networks array.
        /// </summary>
        private static List<object> Networks()
            => (List<object>)((Dictionary<string, object>)MiniJson.Parse(File.ReadAllText(Path.Combine(Ring, SavedNetworkSet.JsonFileName))))["networks"];

        [Fact]
        public void CreateCommandCameraStandsAFeedOnTheSurfaceAndDestroyTakesItDown()
        {
            Start();
            // The vantage is given by body name, latitude and longitude.
            uint id = KerbcastControl.CreateCommandCamera(CommandVantage.Surface("Kerbin", 1, -74));
            // An unknown body name makes no camera and returns 0.
            Assert.Equal(0u, KerbcastControl.CreateCommandCamera(CommandVantage.Surface("Nowhere", 1, -74)));
            _flight.Run(0.1);
            Assert.Contains(Command.Feeds(), f => f.FlightId == id && f.SiteKind == SiteKind.Surface);
            // DestroyCommandCamera returns true, and the feed is gone from the list after the next
            // frames.
            Assert.True(KerbcastControl.DestroyCommandCamera(id));
            _flight.Run(0.1);
            Assert.DoesNotContain(Command.Feeds(), f => f.FlightId == id);
        }

        [Fact]
        public void SetAnchorsPutsAFeedsAnchorsIntoItsFrameMetadata()
        {
            uint feed = Start();
            AnchorSpec craft = AnchorSpec.ForVessel("craft", CraftPid);
            Assert.True(KerbcastControl.SetAnchors(feed, new[] { craft }, "tool", out string error));
            // The metadata carries each anchor with its id and the owner that set it.
            Assert.Contains("{\"id\":\"craft\",\"owner\":\"tool\"", Meta(feed));
            // A list that repeats an anchor id is refused, with the id named in the error.
            Assert.False(KerbcastControl.SetAnchors(feed, new[] { craft, craft }, "tool", out error));
            Assert.Equal("anchor id craft is used twice", error);
        }

        [Fact]
        public void AFeedsRenderLeavesAScaledBodyWithNoPropertyBlockToItsMaterial()
        {
            uint feed = Start();
            // Without planet phases the scene sun is turned to the lens for the feed's scaled render.
            KerbcastSettings.PlanetPhases = false;
            var mesh = SmallGame.Home.scaledBody.AddComponent<MeshRenderer>();
            // The scaled body gets a renderer and a direction component that names the light
            // direction property, as a planet's material would.
            SmallGame.Home.scaledBody.AddComponent<MaterialSetDirection>().valueName = "_localLightDirection";
            Meta(feed);
            var block = new MaterialPropertyBlock();
            mesh.GetPropertyBlock(block);
            // After the feed has rendered for a second, the renderer is left with an empty
            // property block.
            Assert.True(block.isEmpty);
        }

        [Fact]
        public void SetCommandBlankBlanksAFeedWithItsReason()
        {
            uint feed = Start();
            // The blank is set as the owner that holds the lock.
            Command.TakeLock("tool", LockOptions.None);
            Assert.True(KerbcastControl.SetCommandBlank(feed, "Briefing", "tool"));
            // The blank's reason shows in the feed's frame metadata.
            Assert.Contains("\"blank\":\"Briefing\"", Meta(feed));
        }

        [Fact]
        public void DetailedGroundLiftsTheQuadUnderAStationCameraPastTheSpeedCapUntilTheSceneEnds()
        {
            Start();
            // Detailed ground at stations is a per-game setting, so it is set on the current game
            // before the station camera is made.
            HighLogic.CurrentGame.Parameters.CustomParams<KerbcastGameParameters>().StationDetailedGround = true;
            // A station camera 30 m up at KSC.
            uint id = KerbcastControl.CreateCommandCamera(CommandVantage.Station("KSC", 30));
            _flight.Run(0.1);
            _flight.Subscribe(id);
            // The terrain follows a target racing round the body, so the stock speed cap stays
            // under the sphere's deepest level.
            PQS pqs = SmallGame.Home.pqsController;
            pqs.target = new GameObject("racer").transform;
            for (int i = 1; i <= 100; i++)
            {
                // Each step moves the target 0.01 rad round a 700000 m circle, about 7000 m in a
                // 0.02 s frame, or 350 km/s. The 100 steps cover 1 rad in 2 s.
                pqs.target.position = SmallGame.Home.position + new Vector3d(Math.Cos(i * 0.01), 0, Math.Sin(i * 0.01)) * 700000;
                _flight.Run(0.02);
            }
            // This finds the point on the sphere under the station.
            StationTerrain.StationInSphere(pqs, SmallGame.Home, SmallGame.Station.transform.position, out Vector3d under, out _);
            // One station detail is registered for the subscribed station camera.
            Assert.Equal(1, StationDetail.Count);
            // The quad under the station is split to the sphere's deepest level, past the speed cap.
            int level = StationTerrain.LeafAt(pqs, under).Level;
            // The quad under the station is split to the sphere's deepest level, past the level
            // the target's speed allows.
            Assert.Equal(pqs.maxLevel, level);
            Assert.True(level > pqs.maxLevelAtCurrentTgtSpeed);
            _flight.Leave();
            // Leaving the scene removes the station detail.
            Assert.Equal(0, StationDetail.Count);
        }
    }
}
