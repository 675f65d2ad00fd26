using System.Collections.Generic;

namespace Kerbcast
{
    // A viewer's request to the mod, as the sidecar hands it over. Create makes a saved network,
    // or edits the one NetworkId names; Destroy deletes the saved network NetworkId names; Aim
    // points the network camera FlightId names at Aim (a null Aim clears its watch).
    // NetworkStore.Apply and SavedNetworkSet read it; every field has the value an unsent field
    // reads as.
    internal sealed class CommandCameraRequest
    {
        public CommandRequestOp Op;

        // The sidecar's name for the request, for the log only.
        public string Id = "";

        // The viewer's token: the outcome is reported under it, and a token already handled is
        // answered again instead of applied twice (NetworkStore.Claim, Replay).
        public string Token;

        // Empty for a create; never null.
        public string NetworkId = "";

        // The revision the viewer edited from; below zero skips the stale check.
        public long BaseRevision = -1;

        public string Name;
        public List<NetworkVantageSpec> Vantages = new List<NetworkVantageSpec>();

        // The craft a network watches (a vessel aim), or, for Aim, the new aim.
        public CommandAimSpec Aim;

        // The network camera an Aim request points.
        public uint FlightId;

        // NaN: not sent, so the network keeps the default.
        public double MinHoldUt = double.NaN;
        public double MinHoldRealSeconds = double.NaN;
        public double MarginStops = double.NaN;

        // Set when the request could not be read; it is then refused with these and nothing else
        // is looked at.
        public string RefusalCode;
        public string RefusalText;
    }
}
