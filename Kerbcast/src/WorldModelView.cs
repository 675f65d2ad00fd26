namespace Kerbcast
{
    /// <summary>
    /// Capture picks these: Truth when not governed, Waiting when governed with no snapshot, Model
    /// for a current snapshot, and Stale for a snapshot kept while invalidated.
    /// </summary>
    internal enum WorldModelMode
    {
        Truth = 0,
        Waiting = 1,
        Model = 2,
        Stale = 3,
    }

    /// <summary>What one capture hands the readers: the mode, the snapshot (when there is one) and the tenure it was taken under.</summary>
    internal struct WorldModelView
    {
        public WorldModelMode Mode;
        public WorldModelSnapshot Snapshot;
        public long Tenure;
    }
}
