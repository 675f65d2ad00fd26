/*
 * Drives the core's cameras through the public ICameras API and through the files shared with the
 * sidecar, in a flight scene that Flight runs frame by frame. Each test starts with Fly, which
 * enters flight, names the camera part as the launch camera, sets a light speed and runs five
 * frames before it returns the craft's one part camera. Frames turns a count of frames into
 * seconds at 0.02 s a frame. Cameras and Ring read the current core on each use, so a value needed
 * after the scene ends must be copied first.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Kerbcast.Api;
using KerbcastHost;
using Xunit;

namespace Kerbcast.Tests
{
    // The cameras as the core makes them: the small game's craft (a pod with its kerbal and a
    // camera part that pans and zooms) in flight, with the game's own cameras to copy from.
    public class CameraTests : IDisposable
    {
        /// <summary>
        /// CraftPid is the small game craft's persistent id. UnknownId matches no camera.
        /// </summary>
        private const uint CraftPid = 1001, UnknownId = 12345;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a fresh game folder, and
        /// Dispose tears it down.
        /// </summary>
        private readonly Flight _flight = new Flight();

        public void Dispose() => _flight.Dispose();

        private static ICameras Cameras => KerbcastApi.Instance.Cameras;

        private void Frames(int n) => _flight.Run(n * 0.02);

        // Flight, with the camera part made the launch camera (which pans) and a light speed known.
        private CameraView Fly()
        {
            _flight.Enter();
            // The name must be set before any frame runs, so the core lists the part with the
            // launch camera's limits and name.
            SmallGame.CameraPart.partInfo.name = "hc.launchcam";
            LightHistoryHost.History.SetLightSpeed(100000);
            Frames(5);
            // Single fails the test unless the craft lists exactly one part camera.
            return Cameras.CamerasFor(CraftPid).Single(v => v.Kind == CameraKind.Part);
        }

        private static string Ring => KerbcastCore.Instance.RingDir;

        [Fact]
        public void VesselListsItsPartCameraWithThePartsLimits()
        {
            CameraView cam = Fly();
            Assert.Equal("hc.launchcam", cam.PartName);
            Assert.Equal("Pad Cam", cam.Name);
            Assert.Equal((5.0, 60.0), (cam.FovMin, cam.FovMax));
            Assert.Equal((-180.0, 180.0, -45.0, 60.0), (cam.PanYawMin, cam.PanYawMax, cam.PanPitchMin, cam.PanPitchMax));
            Assert.True(cam.SupportsPan && cam.SupportsZoom);
            // The kerbal aboard has a camera of its own.
            Assert.Equal("Jebediah Kerman", Cameras.CamerasFor(CraftPid).Single(v => v.Kind == CameraKind.Kerbal).Name);
        }

        [Fact]
        public void SetFovAndSetPanMoveAPartCameraOnly()
        {
            uint id = Fly().FlightId;
            Assert.True(Cameras.SetFov(id, 20));
            Assert.True(Cameras.SetPan(id, 30, 10));
            Frames(100);
            CameraView moved = Cameras.View(id);
            // After two seconds of frames the view reports exactly the values that were asked for.
            Assert.Equal((20.0, 30.0, 10.0), (moved.Fov, moved.PanYaw, moved.PanPitch));

            // The command feed comes from the core's own camera list. Both it and an id with no
            // camera are refused, because only a part camera takes fov and pan.
            uint command = KerbcastCore.Instance.Cameras.OfType<KerbcastCamera>().Single(c => c.Rig is CommandCameraRig).FlightId;
            foreach (uint refused in new[] { UnknownId, command })
            {
                Assert.False(Cameras.SetFov(refused, 20));
                Assert.False(Cameras.SetPan(refused, 30, 10));
            }
        }

        [Fact]
        public void TrackModeNeedsACameraThatPansAndZooms()
        {
            uint part = Fly().FlightId;
            uint kerbal = Cameras.CamerasFor(CraftPid).Single(v => v.Kind == CameraKind.Kerbal).FlightId;
            // The kerbal's camera is refused, and its mode stays None instead of being half set.
            Assert.False(Cameras.SetTrackMode(kerbal, TrackMode.ActiveVessel));
            Assert.Equal(TrackMode.None, Cameras.GetTrackMode(kerbal));
            Assert.True(Cameras.SetTrackMode(part, TrackMode.ActiveVessel));
            Assert.Equal(TrackMode.ActiveVessel, Cameras.GetTrackMode(part));
        }

        [Fact]
        public void SubscribedCameraFillsItsRingAndAnUnsubscribedOneNothing()
        {
            CameraView cam = Fly();
            uint kerbal = Cameras.CamerasFor(CraftPid).Single(v => v.Kind == CameraKind.Kerbal).FlightId;
            // The control is written as a viewer's sidecar would write it: subscribed, with a fov
            // of 30 under its own FovSeq.
            SidecarFiles.WriteControl(SidecarFiles.ControlPath(Ring, cam.FlightId),
                new ControlSnapshot { Subscribed = true, Seq = 1, Fov = 30f, FovSeq = 1 });
            Frames(60);

            // After 60 frames the newest ring frame carries the full 1280×720 size and the fov
            // that was asked for, and the info file carries the part's display name.
            RingFrame frame = FrameRing.ReadNewest(SidecarFiles.RingPath(Ring, cam.FlightId));
            Assert.NotNull(frame);
            Assert.Equal((1280, 720), (frame.Width, frame.Height));
            Assert.Equal(30f, frame.FovDeg);
            Assert.Contains("\"boundaryM\"", Encoding.UTF8.GetString(frame.Meta));
            Assert.Contains("\"name\": \"Pad Cam\"", File.ReadAllText(SidecarFiles.InfoPath(Ring, cam.FlightId)));
            // With no subscription the kerbal camera's ring holds no frame.
            Assert.Null(FrameRing.ReadNewest(SidecarFiles.RingPath(Ring, kerbal)));
        }

        [Fact]
        public void DestroyedCameraLeavesATombstoneWhileTheSceneRunsOnly()
        {
            uint part = Fly().FlightId;
            uint kerbal = Cameras.CamerasFor(CraftPid).Single(v => v.Kind == CameraKind.Kerbal).FlightId;
            // The ring directory is copied now, because Ring reads the core, and the core is gone
            // once the scene changes.
            string ring = Ring;
            SmallGame.Craft.parts.Remove(SmallGame.CameraPart);
            // The part is taken off the craft's list and its object destroyed, as the game does
            // when a part is lost.
            UnityEngine.Object.Destroy(SmallGame.CameraPart.gameObject);
            Frames(2);
            Assert.Null(Cameras.View(part));
            Assert.False(File.Exists(SidecarFiles.RingPath(ring, part)));
            // The ring file is deleted, but the info file stays, marked as a tombstone, while the
            // scene runs.
            Assert.Contains("\"tombstone\": true", File.ReadAllText(SidecarFiles.InfoPath(ring, part)));

            // The scene's end takes the other cameras down without one.
            Assert.True(File.Exists(SidecarFiles.InfoPath(ring, kerbal)));
            // Loading another scene ends flight, which removes the kerbal's info file with no
            // tombstone.
            HighLogic.LoadScene(GameScenes.LOADING);
            Assert.False(File.Exists(SidecarFiles.InfoPath(ring, kerbal)));
        }

        [Fact]
        public void SlowFramesShrinkASubscribedCamerasCaptureUntilFramesAreFastAgain()
        {
            uint id = Fly().FlightId;
            // The camera must be subscribed, or no capture size is kept for it to shed.
            _flight.Subscribe(id);
            Frames(5);
            KerbcastCamera cam = KerbcastControl.Find(id);
            Assert.Equal((1280, 720), (cam.RenderWidth, cam.RenderHeight));
            // Five frames a second, far under the 15 the first step sheds below: three quarters.
            _flight.Run(4, 0.2f);
            // Three quarters of 1280×720 is 960×540, and the height comes out as 544, so the
            // scaled size is rounded up.
            Assert.Equal((960, 544), (cam.RenderWidth, cam.RenderHeight));
            // Fast frames again, for longer than the restore dwell: full size.
            _flight.Run(16);
            Assert.Equal((1280, 720), (cam.RenderWidth, cam.RenderHeight));
        }
    }
}
