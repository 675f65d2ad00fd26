/*
 * Checks the core's lifetime and its shared controls in a flight scene run by Flight. The API
 * exists only while flight runs. The command lock passes between owners, and each loss is reported
 * through the static LockLost event into _lost. Further tests cover the readback gate that keeps
 * the mod off, a reservation kept across scenes, world-model publishing by the holder alone, and
 * the main-screen throttle that shrinks the game's near camera while a viewer watches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Kerbcast.Api;
using KerbcastHost;
using UnityEngine;
using Xunit;

namespace Kerbcast.Tests
{
    // The core as the loader starts it in flight: the API, the command lock, the readback gate, the
    // reservation, the world model and the main-screen throttle.
    public class CoreTests : IDisposable
    {
        private readonly Flight _flight = new Flight();
        /// <summary>
        /// Lock losses, in the order they are raised.
        /// </summary>
        private readonly List<LockLostEvent> _lost = new List<LockLostEvent>();

        /// <summary>
        /// LockLost is static, so each test instance subscribes here and unsubscribes in Dispose.
        /// Otherwise one test's losses would land in another test's list.
        /// </summary>
        public CoreTests() => KerbcastApi.LockLost += _lost.Add;

        public void Dispose()
        {
            KerbcastApi.LockLost -= _lost.Add;
            _flight.Dispose();
        }

        [Fact]
        public void TheApiAnswersInFlightAndNotOnceItEnds()
        {
            _flight.Enter();
            Assert.NotNull(KerbcastApi.Instance);
            Assert.True(KerbcastApi.Supports(ApiFeature.NetworkCameras));
            _flight.Leave();
            // Once the scene changes, both the core and the API instance are null, and Supports
            // reports no features.
            Assert.Null(KerbcastCore.Instance);
            Assert.Null(KerbcastApi.Instance);
            Assert.False(KerbcastApi.Supports(ApiFeature.NetworkCameras));
        }

        [Fact]
        public void TheLockIsOneOwnersUntilItIsReleased()
        {
            _flight.Enter();
            ICommand command = KerbcastApi.Instance.Command;
            Assert.Equal(LockResult.Taken, command.TakeLock("first", LockOptions.None));
            // While the lock is held, a second owner is refused, and the refusal raises no loss
            // event.
            Assert.Equal(LockResult.HeldByOther, command.TakeLock("second", LockOptions.None));
            command.ReleaseLock("first");
            Assert.Equal(LockResult.Taken, command.TakeLock("second", LockOptions.None));
            // The release raises the only loss event, with the first owner and the player's
            // release as the reason.
            Assert.Equal(("first", LockLossReason.ReleasedByPlayer), (_lost.Single().Owner, _lost.Single().Reason));
        }

        [Fact]
        public void ASilentHolderBlanksItsFeedsAndLosesTheLockWithTheScene()
        {
            _flight.Enter();
            // Half a second brings the command rig up before the lock is taken.
            _flight.Run(0.5);
            var rig = (CommandCameraRig)KerbcastCore.Instance.Cameras.OfType<KerbcastCamera>().Single(c => c.Rig is CommandCameraRig).Rig;
            KerbcastApi.Instance.Command.TakeLock("quiet", LockOptions.None, "Quiet for now");
            _flight.Run(4.5);
            Assert.Null(rig.Blank);
            _flight.Run(1);
            // The blank appears somewhere between 4.5 and 5.5 s after the lock was taken, and it
            // uses the message given to TakeLock.
            Assert.Equal("Quiet for now", rig.Blank);
            // Blanking the feeds does not take the lock from its holder.
            Assert.Empty(_lost);
            _flight.Leave();
            Assert.Equal(("quiet", LockLossReason.SceneEnded), (_lost.Single().Owner, _lost.Single().Reason));
        }

        [Fact]
        public void WithoutAFrameReadbackTheModStaysOff()
        {
            FieldInfo checkedOnce = typeof(ReadbackGate).GetField("ready", BindingFlags.NonPublic | BindingFlags.Static);
            // The gate keeps its answer in the static field ready. Clearing the field makes it
            // check again with readback off, and the finally block clears it again so later tests
            // check with readback on.
            checkedOnce.SetValue(null, null);
            SystemInfo.supportsAsyncGPUReadback = false;
            try
            {
                // Without readback, entering flight starts no core.
                Assert.Null(_flight.Enter());
                _flight.Run(0.5);
                Assert.Null(KerbcastApi.Instance);
                // No camera of the mod's own is made. Every camera left is one of the game's.
                Assert.All(UnityEngine.Object.FindObjectsOfType<Camera>(), c => Assert.Contains(c.name, SmallGame.GameCameras));
            }
            finally
            {
                SystemInfo.supportsAsyncGPUReadback = true;
                checkedOnce.SetValue(null, null);
            }
        }

        [Fact]
        public void AReservationLocksEverySceneUntilItIsCleared()
        {
            _flight.Enter();
            // The test assembly is added to the loader before a reservation is made under its
            // name.
            AssemblyLoader.Add(typeof(CoreTests).Assembly);
            try
            {
                KerbcastApi.Instance.Command.Reserve("keeper", "Kerbcast.Tests");
                _flight.Leave();
                _flight.Enter();
                // After leaving and entering flight again, the reservation still holds the lock
                // against any other owner.
                Assert.Equal(LockResult.HeldByOther, KerbcastApi.Instance.Command.TakeLock("other", LockOptions.None));
                KerbcastApi.Instance.Command.ClearReservation("keeper");
                _flight.Leave();
                // Once the reservation is cleared, the next scene's core starts with no lock
                // owner.
                Assert.Null(_flight.Enter().CommandAuthority.Owner);
            }
            finally
            {
                // The reservation is cleared even on failure, so it does not lock the scenes of
                // later tests.
                LockReservationStore.Reservation.ClearForPlayer();
            }
        }

        [Fact]
        public void OnlyTheHolderPublishesAWorldModelAndInOrder()
        {
            _flight.Enter();
            ICommand command = KerbcastApi.Instance.Command;
            command.TakeLock("model", LockOptions.WorldModelRequired);
            // An owner that does not hold the lock gets no publisher.
            Assert.Null(command.AttachWorldModel("other"));
            IWorldModelPublisher publisher = command.AttachWorldModel("model");
            Assert.Equal(PublishResult.Accepted, publisher.Publish(publisher.Begin(2, 1, _flight.Ut), out _));
            // A publish begun with 1 after one begun with 2 is refused as out of order.
            Assert.Equal(PublishResult.OutOfOrder, publisher.Publish(publisher.Begin(1, 1, _flight.Ut), out _));
        }

        [Fact]
        public void TheMainScreenThrottleShrinksTheGameCamerasWhileAViewerWatches()
        {
            string ring = _flight.Enter().RingDir;
            Camera near = KerbcastCamera.FindKspCamerasByName("Camera 00")[0];
            KerbcastApi.Instance.Cameras.Throttle.SetMainScreen(true);
            _flight.Run(0.1);
            // With the throttle on but no viewer, the near camera keeps the full screen and every
            // layer.
            Assert.Equal((0f, 0f, 1f, 1f, -1), (near.rect.x, near.rect.y, near.rect.width, near.rect.height, near.cullingMask));

            // A viewer subscribes the part camera: 8 pixels of the screen each way, drawing nothing.
            _flight.Subscribe(SmallGame.CameraPart.persistentId);
            _flight.Run(0.1);
            // The 8 pixel sliver is shown as a fraction of a 1920×1080 screen, and the culling
            // mask of 0 draws no layer.
            Assert.Equal((0f, 0f, 8f / 1920, 8f / 1080, 0), (near.rect.x, near.rect.y, near.rect.width, near.rect.height, near.cullingMask));
            // A camera made meanwhile copies the game camera as it was, not the sliver.
            uint made = KerbcastControl.CreateCommandCamera(CommandVantage.Station("KSC", 30));
            _flight.Run(0.1);
            Camera copy = KerbcastControl.Find(made).NearLayer;
            // The new camera copies the full rect and a non-zero culling mask from before the
            // throttle.
            Assert.Equal((1f, 1f), (copy.rect.width, copy.rect.height));
            Assert.NotEqual(0, copy.cullingMask);

            // The unsubscribe uses Seq 2, after the subscription's Seq 1.
            SidecarFiles.WriteControl(SidecarFiles.ControlPath(ring, SmallGame.CameraPart.persistentId), new ControlSnapshot { Subscribed = false, Seq = 2 });
            _flight.Run(0.1);
            // With no viewer left, the near camera gets back its full rect and all layers.
            Assert.Equal((0f, 0f, 1f, 1f, -1), (near.rect.x, near.rect.y, near.rect.width, near.rect.height, near.cullingMask));
        }
    }
}
