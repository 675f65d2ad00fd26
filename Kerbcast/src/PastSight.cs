namespace Kerbcast;

using Kerbcast.Api;

/// <summary>
/// What a reading at a past instant found: its status, the state and track, and the frame.
/// </summary>
internal struct PastSight {
    public PastStatus Status;
    /// <summary>The instant asked about.</summary>
    public double Ut;

    public HistoryState State;
    public HistoryTrack Track;

    public int Frame;
    public DVec3 About;

    /// <summary>
    /// Every status other than Found reads as not found.
    /// </summary>
    public bool Found => Status == PastStatus.Found;
}
