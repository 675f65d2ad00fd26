using System;
using Kerbcast.Api;

namespace Kerbcast
{
    // One vantage of a network as asked for: where it stands, its title, and whether it is the
    // view the network falls back to when none sees the subject.
    internal sealed class NetworkVantageSpec
    {
        public CommandVantage Vantage;

        // Null or blank: the site's display name is the title.
        public string Label;
        public bool Fallback;

        // The vantage's identity before it resolves: the node name its site will carry.
        public string Key => CommandCameraSite.KeyFor(Vantage);
    }

    // A vantage of a saved network as the save keeps it. UnsavedMergeOf is the id of a craft
    // that merged into the one Vantage names, while the save still holds the old id; 0 when none.
    internal sealed class SavedVantage
    {
        public CommandVantage Vantage;
        public string Label;
        public bool Fallback;
        public uint UnsavedMergeOf;
    }

    // One row of a network's last pass, for NetworkStatus.
    internal struct NetworkVantageReading
    {
        public string SiteKey;
        public string Label;
        public SiteKind Kind;
        public uint VantagePersistentId;
        public bool Active;
        public bool Fallback;
        public VantageState State;

        // Clarity in stops; NaN when the row was not scored.
        public double Score;

        // The body in the way while the state is Occluded, else null.
        public string Occluder;
    }

    // Why the network cut to another vantage; None when it stays.
    internal enum CutReason
    {
        None,
        Start,
        Better,
        Lost,
        Forecast,
        Regained,
        Fallback,
        Removed,
        Unplaceable,
    }

    // What a network needs from the provider that owns it: its feed, the lock's world, and the
    // provider's lens rules per site.
    internal sealed class NetworkWiring
    {
        public uint FlightId;
        public SubjectSelection Selection;
        public IFixSource Truth;
        public CommandAuthority Authority;

        // The launch site a vantage resolves from: its own name, else the one the provider follows.
        public Func<CommandVantage, string> LaunchedFrom;
        public Func<CommandCameraSite, Func<double>> FovMin;
        public Func<CommandCameraSite, Func<OpticsLens>> Lens;
        public Func<CommandCameraSite, OpticsKnobs> ScoreKnobs;
        public Func<double> DaylightStops;
        public int TerrainSamples;
    }
}
