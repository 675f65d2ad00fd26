// An example consumer of Kerbcast.API: in flight, once Kerbcast is up, it asks what the API offers,
// lists the active vessel's cameras, takes the command lock, aims the command feed at the vessel and
// makes a network camera over the ground station and the launch pad, logging each answer.
using System.Collections.Generic;
using Kerbcast.Api;
using UnityEngine;

namespace KerbcastConsumer
{
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class ConsumerAddon : MonoBehaviour
    {
        private const string Owner = "KerbcastConsumer";
        private int _frames;

        private void Update()
        {
            // A few frames in, the mod's cameras have been made; after that, the lock is renewed
            // every second, as a holder that is still there does.
            IKerbcast k = KerbcastApi.Instance;
            if (++_frames > 10 && _frames % 50 == 0) k?.Command.TakeLock(Owner, LockOptions.None);
            if (_frames != 10) return;
            Log("Supports(CommandAim) = " + KerbcastApi.Supports(ApiFeature.CommandAim)
                + ", Supports(NetworkCameras) = " + KerbcastApi.Supports(ApiFeature.NetworkCameras)
                + ", Instance " + (k == null ? "null" : "set"));
            if (k == null) return;
            uint vessel = FlightGlobals.ActiveVessel.persistentId;
            foreach (CameraView v in k.Cameras.CamerasFor(vessel))
                Log("camera " + v.FlightId + " " + v.Kind + " '" + v.Name + "' fov " + v.Fov + " (" + v.FovMin + ".." + v.FovMax + ")");
            Log("TakeLock: " + k.Command.TakeLock(Owner, LockOptions.None));
            foreach (CommandFeed f in k.Command.Feeds())
                Log("feed " + f.FlightId + " '" + f.DisplayName + "' SetAim(Vessel " + vessel + "): " + k.Command.SetAim(f.FlightId, Aim.Vessel(vessel), Owner));
            var vantages = new List<NetworkVantage>
            {
                new NetworkVantage { Kind = SiteKind.Station, Name = "KSC", Label = "ground station" },
                new NetworkVantage { Kind = SiteKind.LaunchSite, Name = "LaunchPad", Distance = 500, Height = 10, Label = "launch pad" },
            };
            NetworkResult r = k.Command.CreateNetworkCamera(vantages, "Consumer network", Aim.Vessel(vessel), new NetworkOptions(), Owner, out uint id);
            Log("CreateNetworkCamera: " + r + ", flight id " + id);
        }

        private static void Log(string line) => Debug.Log("[KerbcastConsumer] " + line);
    }
}
