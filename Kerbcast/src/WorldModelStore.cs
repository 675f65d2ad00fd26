using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Kerbcast.Api;

namespace Kerbcast
{
    /// <summary>
    /// The world model's store, event rules, and reader-visible lifecycle: one lock serialises every writer-side state change, a pool recycles snapshot shells, and retired snapshots wait a capture before reuse (at most <see cref="RetiredCap"/> of them).
    /// </summary>
    internal sealed class WorldModelStore
    {
        /// <summary>
        /// Bounds both the snapshot pool and the builder-storage stack. Anything past it is dropped
        /// to the garbage collector.
        /// </summary>
        public const int PoolCap = 4;
        public const int RetiredCap = 8;

        private readonly Action<string> _log;
        private readonly Action<IReadOnlyDictionary<string, string>> _bind;
        /// <summary>
        /// Bumped by Attach and EndTenure. A publisher holds the lock only while its Token equals
        /// this.
        /// </summary>
        private int  _attachToken;
        private bool _closed;
        private bool _governed;
        private long _lastEpoch;
        private bool _hasEpoch;
        private bool _invalid;
        private long _invalidEpoch;
        private bool _pendingLoad;
        // The governance tenure: bumped whenever a tenure ends, so a governance round-trip inside one UT is seen as a round-trip, not read as "nothing changed".
        private long      _tenure;
        private readonly  object          _gate = new object();
        private readonly  ConcurrentQueue<WorldModelSnapshot> _retired = new ConcurrentQueue<WorldModelSnapshot>();
        private readonly  ConcurrentStack<WorldModelSnapshot> _pool = new ConcurrentStack<WorldModelSnapshot>();
        private readonly  ConcurrentStack<BuilderStorage>    _storage = new ConcurrentStack<BuilderStorage>();
        /// <summary>
        /// Touched only by Recycle, which only Capture calls, so no lock guards it. It holds
        /// snapshots dequeued but not yet a capture old.
        /// </summary>
        private readonly  List<WorldModelSnapshot>           _toRecycle = new List<WorldModelSnapshot>();
        // The frame last captured: a second Capture for the same frame returns the same view. Require, Attach and EndTenure reset it so the next Capture reads afresh.
        private long _capturedFrame = long.MinValue;
        private WorldModelSnapshot _current;
        // The view handed out for the captured frame.
        private WorldModelView _view;

        private long _frame;
        private long _heartbeat;
        private long _generation;
        private int  _retiredCount;
        /// <summary>Snapshot shells allocated because the pool was empty.</summary>
        public int Allocated;
        private readonly Dictionary<string, SiteKind> _siteKinds = new Dictionary<string, SiteKind>(StringComparer.Ordinal);
        private readonly HashSet<string> _clashes = new HashSet<string>(StringComparer.Ordinal);

        // Last UT handed to Capture — a UT moving backwards invalidates the snapshot.
        private double _lastUt = double.NaN;

        // Content memos keyed by the query's argument VALUES — immutable snapshot, so a memo needs no invalidation; one entry per distinct argument set.
        public readonly  Dictionary<string, object> Memos = new Dictionary<string, object>(StringComparer.Ordinal);

        public WorldModelStore(Action<string> log, Action<IReadOnlyDictionary<string, string>> bind) { _log = log; _bind = bind; }

        /// <summary>Snapshots sitting free for the next publish — the pool's depth.</summary>
        public int Pooled => _pool.Count;

        /// <summary>Where a publisher's FILL cost is recorded (ms), for published snapshots only.</summary>
        public CostMeter FillMeter { get; set; }
        /// <summary>Records in the snapshot the readers see (0 when there is none).</summary>
        public int CurrentRecords => Volatile.Read(ref _current)?.RecordCount ?? 0;
        /// <summary>Retired snapshots still waiting before their shell may be reused.</summary>
        public int Retired => Volatile.Read(ref _retiredCount);
        public bool Governed => Volatile.Read(ref _governed);

        // --- heartbeat: the owner's liveness, poll only --------------------
        public bool HeardWithin(double seconds) { var t = Interlocked.Read(ref _heartbeat); return t != 0 && Stopwatch.GetTimestamp() - t < seconds * Stopwatch.Frequency; }

        // --- contract ------------------------------------------------------

        /// <summary>The lock requires a world model: every craft unknown until a publish. No effect when already governed.</summary>
        public void Require()
        {
            lock (_gate)
            {
                if (_governed) return;
                _governed = true;
                _log?.Invoke("[Kerbcast][WORLD] the lock requires a world model; every craft unknown until one is published");
            }
            // Reset outside the gate. An early return for an already governed store skips it,
            // since the view would not change.
            _capturedFrame = long.MinValue;
        }

        public WorldModelPublisher Attach(string owner)
        {
            lock (_gate)
            {
                _attachToken++;   // the right to publish is the token the publisher was dealt
                _governed = true;
                DropCurrent();    // the previous owner's world model must not survive a new attachment
                Beat();           // the heartbeat begins with the attachment, not with the first publish
                _log?.Invoke("[Kerbcast][WORLD] " + owner + " attached a world model; feeds read it from now on");
                _capturedFrame = long.MinValue;
                return new WorldModelPublisher(this, owner, _attachToken);
            }
        }

        /// <summary>The sim ended: a writer is gone until the next loads, and no snapshot from this game's past may be served in the next one.</summary>
        public void EndTenure()
        {
            lock (_gate)
            {
                _attachToken++;  // every publisher of this game is refused from now on
                _tenure++;       // the governance round-trip the same-UT change gate reads
                // Read before clearing so the log fires only when a tenure really ended.
                var wasGoverned = _governed;
                _governed = false;        // governance is the sim's lifetime; an outliving publisher must not force tomorrow's world
                _hasEpoch = false;        // a new game's epochs count from zero
                // Clearing these means a load during the ended game cannot mark the next game's
                // first publish stale.
                _invalid = false;
                _pendingLoad = false;
                DropCurrent();
                if (wasGoverned) _log?.Invoke("[Kerbcast][WORLD] world model tenure ended; feeds read truth");
            }
            _capturedFrame = long.MinValue;
        }

        /// <summary>Asked after the store closed whether Kerbcast still runs, to tell a stopped Kerbcast from a changed scene.</summary>
        public Func<bool> Running { get; set; }

        /// <summary>The store closes: every publisher is refused from now on, the tenure ends and the memos are cleared.</summary>
        public void Close()
        {
            // _closed is set under its own lock before EndTenure. A publish landing in between is
            // refused as closed rather than admitted.
            lock (_gate) _closed = true;
            EndTenure();
            // Cleared outside the gate.
            Memos.Clear();
        }

        /// <summary>A fresh simulation load (quicksave, revert, new game): snapshots from before the load are stale until a publish arrives with a newer epoch.</summary>
        public void InvalidateForLoad() { Invalidate("game state loaded"); }

        // --- reader --------------------------------------------------------

        /// <summary>Called once per frame, BEFORE any work that would publish: recycles retired snapshots, takes one snapshot reference for the whole frame, and checks the UT's direction.</summary>
        public WorldModelView Capture(long frame, double ut)
        {
            // One capture per frame: every reader in it observes the same immutable snapshot.
            if (frame == _capturedFrame) return _view;
            _capturedFrame = frame;
            // This token is one past every RetiredAt stamped before it. For example, a snapshot
            // retired while _frame is 7 goes back to the pool on the capture that takes token 8.
            // That is one capture after the last one that could have handed it out.
            var captureToken = Interlocked.Increment(ref _frame);
            Recycle(captureToken);

            // A UT going backwards means state was rolled back — the snapshot is stale.
            if (!double.IsNaN(_lastUt) && ut < _lastUt)
                Invalidate("UT went back from " + _lastUt.ToString("F3") + " to " + ut.ToString("F3"));
            _lastUt = ut;

            lock (_gate)
            {
                var snap = Volatile.Read(ref _current);   // the one read of the frame; the local copy below is the whole frame's truth
                // The flag clears only for an epoch strictly above the invalidation epoch. If
                // invalidated at epoch 5, republishes at 5 stay Stale and the first publish at 6
                // reads as Model.
                if (_invalid && snap != null && snap.Epoch > _invalidEpoch)
                {
                    _invalid = false;
                    _log?.Invoke("[Kerbcast][WORLD] snapshot valid again at epoch " + snap.Epoch);
                }

                // Every view carries the tenure, so readers can tell a round-trip within one UT
                // from no change.
                if (!_governed)          _view = new WorldModelView { Mode = WorldModelMode.Truth,   Tenure = _tenure };
                else if (snap == null)   _view = new WorldModelView { Mode = WorldModelMode.Waiting, Tenure = _tenure };
                else                     _view = new WorldModelView { Mode = _invalid ? WorldModelMode.Stale : WorldModelMode.Model,
                                                                      Snapshot = snap, Tenure = _tenure };
            }
            if (_view.Snapshot != null) _view.Snapshot.ReaderThread = Environment.CurrentManagedThreadId;
            return _view;
        }

        /// <summary>One site, one kind: a second kind under a key already registered is logged once per key.</summary>
        public void NoteSite(string key, SiteKind kind)
        {
            // Null or empty keys are never registered, so they never clash.
            if (string.IsNullOrEmpty(key)) return;
            if (!_siteKinds.TryGetValue(key, out var seen)) { _siteKinds[key] = kind; return; }
            // _clashes.Add is false for a key already logged, so a key logs once however many
            // kinds it meets.
            if (seen != kind && _clashes.Add(key))
                _log?.Invoke("[Kerbcast][WORLD] site key '" + key + "' names both a " + seen + " and a " + kind + " site; both read the scope bound to that key");
        }

        // --- writer (through the publisher only) ---------------------------

        internal bool Holds(WorldModelPublisher p)
        {
            lock (_gate) return !_closed && p.Token == _attachToken && p.Live;
        }

        // Builder storage is reused by the next builder instead of rebuilt from zero; bounded at PoolCap like the snapshot pool.
        internal BuilderStorage RentStorage() => _storage.TryPop(out var s) ? s : new BuilderStorage();
        /// <summary>
        /// Null is ignored. Storage beyond PoolCap is not kept.
        /// </summary>
        internal void ReturnStorage(BuilderStorage s) { if (s != null && _storage.Count < PoolCap) _storage.Push(s); }

        internal PublishResult Admit(WorldModelPublisher p, WorldModelBuilder builder, out string error)
        {
            error = null;
            // The shell is rented only when the builder is valid so far: a builder carrying an error is refused without ever costing a shell.
            var snap = builder.FirstError == null ? Rent() : null;
            // FillMeter is read once, so the timing and the recording use the same meter.
            var meter = FillMeter; long t0 = meter != null ? Stopwatch.GetTimestamp() : 0;
            snap?.Fill(builder);   // the copy runs BEFORE the lock — the whole point of the builder being a private mutable
            double filled = meter != null ? (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency : 0;
            // A null snap reaches AdmitFilled only with FirstError set. Every refusal there
            // returns before Stamp, so a null snap is never stamped or swapped in.
            var r = AdmitFilled(p, builder, snap, out error);
            // Only admitted fills are recorded, so refused publishes do not enter the cost.
            if (meter != null && r == PublishResult.Accepted) meter.Record(filled);

            // A refused publish hands its snapshot back to the pool.
            if (r != PublishResult.Accepted && snap != null && _pool.Count < PoolCap) _pool.Push(snap);
            return r;
        }

        /// <summary>The lock's half of a publish: validate the dealing, validate the data, swap — all under the gate, so a capture sees either the whole old snapshot or the whole new one.</summary>
        private PublishResult AdmitFilled(WorldModelPublisher p, WorldModelBuilder builder, WorldModelSnapshot snap, out string error)
        {
            lock (_gate)
            {
                error = null;

                // With no Running callback a closed store always reports SceneChanged.
                if (_closed)
                { var running = Running; if (running != null && !running()) { error = "Kerbcast is not running"; return PublishResult.NotRunning; } error = "the scene changed since the publisher attached"; return PublishResult.SceneChanged; }
                if (!p.Live || p.Token != _attachToken) { error = p.Owner + " does not hold the lock"; return PublishResult.NotLockHolder; }
                // Sequence before epoch: when both are wrong the sequence is reported.
                if (builder.Sequence <= p.Last) { error = "sequence " + builder.Sequence + " is not after " + p.Last; return PublishResult.OutOfOrder; }
                // < only: a publish may repeat the last epoch.
                if (_hasEpoch && builder.Epoch < _lastEpoch) { error = "epoch " + builder.Epoch + " is older than " + _lastEpoch; return PublishResult.OlderEpoch; }
                if (builder.FirstError != null) { error = builder.FirstError; return PublishResult.Invalid; }

                // The generation advances only on admitted publishes.
                snap.Stamp(Interlocked.Increment(ref _generation));
                p.Last = builder.Sequence;
                _lastEpoch = builder.Epoch;
                _hasEpoch = true;
                if (_pendingLoad)
                {
                    // A load arrived before any publish: this first publish is read as the pre-load state; the first publish of a newer epoch resumes.
                    _pendingLoad = false;
                    _invalid = true;
                    _invalidEpoch = builder.Epoch;
                }
                // The replaced snapshot is retired, not pooled, because readers of the current
                // frame may still hold it.
                Retire(Interlocked.Exchange(ref _current, snap));
                Beat();
                // Runs under the gate, so a capture on another thread waits until the bindings are
                // applied.
                _bind?.Invoke(snap.Bindings);
                return PublishResult.Accepted;
            }
        }

        internal void Detach(WorldModelPublisher p, bool returnToTruth)
        {
            lock (_gate)
            {
                // A detach from a closed store or from a publisher no longer holding the lock
                // changes nothing.
                if (_closed || !p.Live || p.Token != _attachToken) return;
                p.Detached = true;
                DropCurrent();
                // With returnToTruth false the store stays governed with no snapshot, so captures
                // read Waiting.
                if (returnToTruth) _governed = false;
                _log?.Invoke(returnToTruth
                    ? "[Kerbcast][WORLD] " + p.Owner + " detached its world model; feeds read truth"
                    : "[Kerbcast][WORLD] " + p.Owner + " detached its world model; every craft unknown until the lock is released");
            }
        }

        internal void Dispose(WorldModelPublisher p)
        {
            lock (_gate)
            {
                // Idempotent. A publisher that no longer holds the lock is still marked disposed,
                // but it leaves the current snapshot alone.
                if (p.Disposed) return;
                var held = !_closed && p.Live && p.Token == _attachToken;
                p.Disposed = true;
                if (!held) return;
                DropCurrent();
                _log?.Invoke("[Kerbcast][WORLD] " + p.Owner + " disposed its world model; every craft unknown until the lock is released");
            }
        }

        /// <summary>The snapshot becomes stale as of NOW: a load may have rolled state back. No effect when there is no world model to be stale; logged only when it was not stale already.</summary>
        private void Invalidate(string why)
        {
            lock (_gate)
            {
                // In truth mode a load or backward UT records nothing, not even a pending load.
                if (!_governed) return;
                if (!_hasEpoch) { _pendingLoad = true; _log?.Invoke("[Kerbcast][WORLD] " + why + " before any publish: the next snapshot is stale until one with a newer epoch"); return; }
                if (!_invalid) _log?.Invoke("[Kerbcast][WORLD] " + why + ": the snapshot is stale until a publish with an epoch after " + _lastEpoch);
                _invalid = true;
                // The next admitted publish must carry an epoch above this to clear staleness in
                // Capture.
                _invalidEpoch = _lastEpoch;
            }
        }

        private void DropCurrent() { Retire(Interlocked.Exchange(ref _current, null)); }

        private void Retire(WorldModelSnapshot old)
        {
            if (old == null) return;
            // A full queue means the readers have stopped capturing while the writer keeps publishing; dropping this snapshot keeps the queue bounded.
            if (Interlocked.Increment(ref _retiredCount) > RetiredCap) { Interlocked.Decrement(ref _retiredCount); return; }
            // Stamped with the latest capture token; Recycle frees it only on a later capture.
            old.RetiredAt = Interlocked.Read(ref _frame);
            _retired.Enqueue(old);
        }

        private void Beat() { Interlocked.Exchange(ref _heartbeat, Stopwatch.GetTimestamp()); }

        // --- pool ----------------------------------------------------------

        /// <summary>A shell for the next build: from the pool if one has been recycled, a fresh allocation otherwise (counted in <see cref="Allocated"/>).</summary>
        private WorldModelSnapshot Rent()
        {
            if (_pool.TryPop(out var s)) return s;
            Interlocked.Increment(ref Allocated);
            return new WorldModelSnapshot();
        }

        private void Recycle(long captureToken)
        {
            while (_retired.TryDequeue(out var s))
            {
                Interlocked.Decrement(ref _retiredCount);
                _toRecycle.Add(s);
            }
            for (int i = _toRecycle.Count - 1; i >= 0; i--)
            {
                var s = _toRecycle[i];
                // Snapshots retired on or after this capture's token stay in _toRecycle for a
                // later capture.
                if (s.RetiredAt < captureToken)
                {
                    _toRecycle.RemoveAt(i);
                    // Shells beyond PoolCap leave _toRecycle without being pooled.
                    if (_pool.Count < PoolCap) _pool.Push(s);
                }
            }
        }
    }

    /// <summary>One owner's write door into the store — detachable without stopping the feeds.</summary>
    internal sealed class WorldModelPublisher : IWorldModelPublisher, IDisposable
    {
        private readonly WorldModelStore _store;
        internal readonly string Owner;
        internal readonly int Token;      // the attachment this publisher was dealt
        internal bool Detached;
        internal bool Disposed;
        /// <summary>
        /// Read through Interlocked by LastAcceptedSequence but written only under the store's
        /// gate.
        /// </summary>
        internal long Last = long.MinValue;
        internal WorldModelPublisher(WorldModelStore store, string owner, int token) { _store = store; Owner = owner; Token = token; }
        internal bool Live => !Disposed && !Detached;
        public long LastAcceptedSequence => Interlocked.Read(ref Last);   // long.MinValue until the first accepted publish
        public bool Attached => _store.Holds(this);

        public WorldModelBuilder Begin(long sequence, long epoch, double knowledgeUt)
            => new WorldModelBuilder(this, sequence, epoch, knowledgeUt, _store.RentStorage());

        public PublishResult Publish(WorldModelBuilder builder, out string error)
        {
            // Own runs before Consume, so a null, foreign or dead builder throws without being
            // consumed.
            Own(builder); Consume(builder);
            try { return _store.Admit(this, builder, out error); }
            finally { _store.ReturnStorage(builder.Release()); }
        }

        public void Abandon(WorldModelBuilder builder)
        {
            Own(builder); Consume(builder);
            _store.ReturnStorage(builder.Release());
        }

        /// <summary>The builder's consume is ATOMIC: of two racing Publish calls exactly one wins and every later one throws.</summary>
        private static void Consume(WorldModelBuilder builder)
        {
            if (!builder.TryConsume())
                throw new InvalidOperationException("WorldModelBuilder: already published or abandoned");
        }

        public void Detach(bool returnToTruth) => _store.Detach(this, returnToTruth);
        public void Dispose() => _store.Dispose(this);

        private void Own(WorldModelBuilder builder)
        {
            if (builder == null) throw new ArgumentNullException(nameof(builder));
            if (builder.Publisher != this) throw new ArgumentException("the builder came from another publisher", nameof(builder));
            if (!builder.IsLive) throw new InvalidOperationException("WorldModelBuilder: already published or abandoned");
        }
    }
}
