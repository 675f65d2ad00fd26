using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Kerbcast
{
    /// <summary>
    /// Per-entity histories of where craft and natural bodies were.
    ///
    /// Craft are keyed by their persistent pid, bodies by index above the
    /// 32-bit range, and earlier lifetimes of a pid by ghost keys. Each track
    /// holds its entries in chunks, its part compositions over time and its
    /// identity events (splits, merges, part losses, ends).
    ///
    /// Memory is bounded by a horizon and a byte cap; any ut earlier than the
    /// newest rewinds the history to it.
    /// </summary>
    internal sealed class LightHistory
    {
        public const double SpeedOfLight = 299792458.0;
        public const long DefaultMemoryCapBytes = 64L << 20; // 64 MiB
        public const int EntryBytes = 96;
        public const int PartBytes = 48;
        public const int CompositionBytes = 48;
        public const int EventBytes = 24;
        public const int TrackBytes = 256;
        public const int ChunkBytes = 96;

        // Body histories are keyed apart from craft pids, above the 32-bit range.
        private const long BodyKeyBase = 1L << 32;
        // Earlier lifetimes of a pid that came back after its end.
        private const long GhostKeyBase = 1L << 40;
        private const double RewindEpsilonS = 1e-6;
        private const double FloorMarginS = 0.001;
        private const int ChunkPoolMax = 64;
        // A composition's CoM moving at most this is the same composition.
        private const float ComToleranceM = 0.1f;

        private readonly Dictionary<long, HistoryTrack> _tracks = new Dictionary<long, HistoryTrack>();
        private readonly Dictionary<uint, List<HistoryTrack>> _ghosts = new Dictionary<uint, List<HistoryTrack>>();
        private readonly HashSet<int> _offKepler = new HashSet<int>();
        private readonly List<long> _scratch = new List<long>();
        private readonly Stack<EntryChunk> _pool = new Stack<EntryChunk>();
        private HistoryBody[] _bodies = new HistoryBody[0];
        private long _bytes;
        private double _latestUt = double.NegativeInfinity;
        private long _ghostSeq;
        private long _capBlockedAt = -1;
        private bool _reservation;
        private double? _lightSpeed;

        // The persistent record: header, then tracks.
        public const int SaveFormat = 1;
        /// <summary>
        /// Magic, format, floor, latest, ghost sequence and track count: 36 bytes.
        /// </summary>
        private const int HeaderBytes = 4 + 4 + 8 + 8 + 8 + 4;
        /// <summary>
        /// Key, pid, two flags, ghosted ut, parent pid, end ut and end kind: 35 bytes.
        /// </summary>
        private const int TrackHeaderBytes = 8 + 4 + 1 + 1 + 8 + 4 + 8 + 1;
        // ut + rx,ry,rz + vx,vy,vz + qx,qy,qz,qw + wx,wy,wz + body + kind + reason
        private const int SavedEntryBytes = 8 + 24 * 2 + 16 + 12 + 4 + 2;
        /// <summary>
        /// 21 bytes per composition header, counting the shared flag.
        /// </summary>
        private const int CompositionHeaderBytes = 8 + 3 * 4 + 1;
        private const int PartFixedBytes = 4 + 8 * 4; // pid, 8 floats
        /// <summary>
        /// 13 bytes per event.
        /// </summary>
        private const int SavedEventBytes = 8 + 1 + 4;
        private const int MaxBodyIndex = 4096;          // far beyond any stock install
        private static readonly byte[] SaveMagic = { 0x4B, 0x43, 0x4C, 0x48 }; // "KCLH"

        /// <summary>Raised after the history is rewound to a ut.</summary>
        public event Action<double> Rewound;

        /// <summary>c as the history records it, in m/s; null is no lag.</summary>
        public double? LightSpeed { get { return _lightSpeed; } }

        /// <summary>The slowest light speed set since the last clear; the horizon falls
        /// back to it when no speed is set.</summary>
        public double? SlowestLightSpeed { get; private set; }

        /// <summary>True while the reservation is held or a light speed is set.</summary>
        public bool Active { get { return _reservation || _lightSpeed.HasValue; } }

        /// <summary>The system's span in metres, from which the horizon is measured;
        /// 0 before it is known.</summary>
        public double SystemDiameterM { get; set; }

        /// <summary>Bodies found off Kepler.</summary>
        public int BodiesOffKepler { get { return _offKepler.Count; } }

        /// <summary>How far back the history reaches, in seconds, at the current light
        /// speed or else the slowest one seen.</summary>
        public double HorizonS
        {
            // The horizon uses the current speed, or the slowest one seen, or else real light
            // speed.
            get { double? s = _lightSpeed; return LightHistoryMath.HorizonS(SystemDiameterM, s.HasValue ? s.Value : (SlowestLightSpeed ?? SpeedOfLight)); }
        }

        /// <summary>The newest ut the history holds, before any prediction past it.</summary>
        public double LatestUt { get { return _latestUt; } }

        /// <summary>The oldest ut the history answers about.</summary>
        public double FloorUt { get; private set; } = double.NegativeInfinity;

        public long MemoryCapBytes { get; set; } = DefaultMemoryCapBytes;

        public long Bytes { get { return _bytes; } }
        public int TrackCount { get { return _tracks.Count; } }

        public static long CraftKey(uint pid) { return pid; }
        public static long BodyKey(int index) { return BodyKeyBase + index; }
        public static bool IsBodyKey(long key) { return key >= BodyKeyBase && key < GhostKeyBase; }

        public Dictionary<long, HistoryTrack>.ValueCollection Tracks { get { return _tracks.Values; } }

        /// <summary>Holds the history open while the feature is reserved.</summary>
        internal void SetReservationHeld(bool held)
        {
            bool was = Active;
            _reservation = held;
            OnActiveChanged(was);
        }

        /// <summary>Sets the light speed; zero or less is none.</summary>
        internal void SetLightSpeed(double? mps)
        {
            // A zero speed is no speed.
            if (mps.HasValue && !(mps.Value > 0)) { mps = null; }
            bool was = Active;
            _lightSpeed = mps;
            // The slowest speed only falls until the next Clear, and the horizon uses it when no
            // speed is set.
            if (mps.HasValue && (!SlowestLightSpeed.HasValue || mps.Value < SlowestLightSpeed.Value))
            { SlowestLightSpeed = mps; }
            OnActiveChanged(was);
        }

        /// <summary>Turning on or off clears the history, unless a restored record waits.</summary>
        private void OnActiveChanged(bool was)
        {
            // Nothing is cleared when the state does not change. Turning on while a loaded record
            // waits keeps that record instead of wiping it.
            if (Active == was || (Active && RestoredUt.HasValue)) { return; }

            ClearHistory();
        }

        /// <summary>Natural bodies and where each stands on its curve.</summary>
        public void SetBodies(HistoryBody[] bodies)
        {
            // Null stands for no bodies.
            _bodies = bodies ?? new HistoryBody[0];
            // The bounds depend on the bodies.
            if (_tracks.Count > 0) { RebuildSpheres(); }
        }

        public bool TryBody(int index, out HistoryBody body)
        {
            // The index must also match the entry's own Index, so an unfilled slot in the table
            // does not count as a body.
            if (index >= 0 && index < _bodies.Length && _bodies[index].Index == index)
            { body = _bodies[index]; return true; }
            body = default(HistoryBody); return false;
        }

        private double Mu(int body) { HistoryBody b; return TryBody(body, out b) ? b.Mu : 0.0; }

        public HistoryTrack Track(long key)
        {
            HistoryTrack track;
            return _tracks.TryGetValue(key, out track) ? track : null;
        }

        /// <summary>The track of a craft's lifetime at ·ut·: a pid recorded, lost and back
        /// holds one track per lifetime.</summary>
        public HistoryTrack TrackFor(uint pid, double ut)
        {
            HistoryTrack live = Track(CraftKey(pid));
            // The live track answers whenever it started at or before ut, or when the pid never
            // had an earlier lifetime.
            if (live != null && (live.StartUt <= ut || !_ghosts.ContainsKey(pid)))
            { return live; }
            List<HistoryTrack> gs;
            if (_ghosts.TryGetValue(pid, out gs))
            {
                // The newest earlier lifetime covering ·ut· answers first.
                for (int i = gs.Count - 1; i >= 0; --i)
                {
                    // Ghosts are listed oldest first, so scanning backwards finds the newest
                    // lifetime covering ut.
                    if (gs[i].StartUt <= ut && ut <= gs[i].EndUt) { return gs[i]; }
                }
            }
            // No lifetime covers ·ut·: the live track is the answer.
            return live;
        }

        /// <summary>The lifetime before ·t·, if there is one.</summary>
        public HistoryTrack EarlierLife(HistoryTrack t)
        {
            if (t == null || t.IsBody) { return null; }
            List<HistoryTrack> gs;
            if (!_ghosts.TryGetValue(t.Pid, out gs)) { return null; }
            // The live track's earlier life is the newest ghost. For a ghost it is the one listed
            // before it.
            int at = t.IsGhost ? gs.IndexOf(t) : gs.Count;
            return at > 0 ? gs[at - 1] : null;
        }

        // === recording =========================================================

        private HistoryTrack GetOrCreate(long key, double ut)
        {
            HistoryTrack track;
            if (_tracks.TryGetValue(key, out track)) { return track; }
            bool body = IsBodyKey(key);
            // Body tracks carry pid 0. A craft key is the pid itself, so the cast gives the pid
            // back.
            track = new HistoryTrack(key, body ? 0u : (uint)key, body)
                { Events = { new HistoryEvent { Ut = ut, Kind = IdentityKind.Begin } } };
            _tracks[key] = track;
            // This charge matches what Recount charges for a track and one event.
            _bytes += TrackBytes + EventBytes; // register plus its beginning event
            return track;
        }

        private HistoryTrack Live(long key, double ut)
        {
            HistoryTrack track = GetOrCreate(key, ut);
            if (!track.Ended) { return track; }

            // A craft coming back after its end is a new lifetime behind its pid:
            // the ended track moves to a ghost key, and the pid gets a fresh one.
            _tracks.Remove(key);
            // Ghost keys count up from GhostKeyBase + 1; the pre-increment never yields the base
            // itself. ReadTrack relies on this by rejecting ghost keys that are not above the
            // base.
            long ghostKey = GhostKeyBase + ++_ghostSeq;
            HistoryTrack ghost = Rekey(track, ghostKey);
            ghost.IsGhost = true;
            ghost.GhostedUt = ut;
            _tracks[ghostKey] = ghost;
            List<HistoryTrack> lifetimes;
            if (!_ghosts.TryGetValue(track.Pid, out lifetimes))
            { _ghosts[track.Pid] = lifetimes = new List<HistoryTrack>(); }
            lifetimes.Add(ghost);
            // The pid's key is free again now, so this makes a fresh track with its own Begin
            // event.
            return GetOrCreate(key, ut);
        }

        /// <summary>A copy of a track under a new key.</summary>
        private static HistoryTrack Rekey(HistoryTrack t, long key)
        {
            HistoryTrack r = new HistoryTrack(key, t.Pid, t.IsBody)
            {
                ParentPid = t.ParentPid,
                EndUt = t.EndUt, EndKind = t.EndKind,
                MaxSizeM = t.MaxSizeM, EntryCount = t.EntryCount,
                IsGhost = t.IsGhost, GhostedUt = t.GhostedUt,
            };
            r.Chunks.AddRange(t.Chunks);
            r.Compositions.AddRange(t.Compositions);
            r.Events.AddRange(t.Events);
            r.Spheres.AddRange(t.Spheres);
            return r;
        }

        /// <summary>Entries appended since creation; never reset.</summary>
        public long EntriesWritten { get; private set; }

        /// <summary>The entries the tracks hold now.</summary>
        public long EntryTotal
        {
            get
            {
                long total = 0;
                foreach (HistoryTrack t in _tracks.Values) { total += t.EntryCount; }
                return total;
            }
        }

        private void Arrive(double ut)
        {
            // Arrivals up to RewindEpsilonS (1 µs) behind the newest ut are treated as the same
            // instant and do not rewind.
            if (ut < _latestUt - RewindEpsilonS) { Rewind(ut); }
            else if (ut > _latestUt) { _latestUt = ut; }

            // Any arrival ends the restored record's wait.
            RestoredUt = null;
        }

        // === sampling ==========================================================

        /// <summary>Craft: records ·now· on the pid's live track. Returns whether an
        /// entry was added.</summary>
        public bool Sample(long key, in HistoryState now, bool gated, bool checkAttitude)
        {
            Arrive(now.Ut);

            return SampleInto(Live(key, now.Ut), in now, gated, checkAttitude);
        }

        /// <summary>Body: sampled once it has been seen more than a metre off its
        /// Kepler orbit.</summary>
        public bool ObserveBody(int index, in HistoryState s, double offKeplerM)
        {
            if (!_offKepler.Contains(index))
            {
                if (!(offKeplerM > 1.0)) { return false; }

                // Once off Kepler, a body stays sampled.
                _offKepler.Add(index);
            }

            return SampleBody(index, in s);
        }

        public bool IsOffKepler(int index) { return _offKepler.Contains(index); }

        public bool SampleBody(int index, in HistoryState s)
        {
            HistoryTrack track = GetOrCreate(BodyKey(index), s.Ut);
            // Body samples only move forward. An older or equal ut is dropped rather than
            // rewinding the history, which is why Arrive is not called here.
            if (track.HasEntries && s.Ut <= track.Last.Ut) { return false; }
            if (s.Ut > _latestUt) { _latestUt = s.Ut; }

            return SampleInto(track, in s, gated: true, checkAttitude: false);
        }

        private bool SampleInto(HistoryTrack t, in HistoryState now, bool gated, bool checkAttitude)
        {
            bool wrote = false;
            if (!t.HasEntries)
            {
                Append(t, now.ToEntry(HistoryReason.Start));
                wrote = true;
            }
            else
            {
                HistoryEntry last = t.Last;

                if (now.Body != last.Body)
                {
                    ChangeBody(t, in now);
                    wrote = true;
                }
                else if (gated && now.Ut - last.Ut >= 0.1
                         && LightHistoryMath.Departs(in last, Mu(last.Body), in now, checkAttitude))
                {
                    // When more than a second has passed since the last entry, the previous
                    // frame's state is written instead of the current one. That happens only if
                    // the previous frame is newer than the last entry, on the same body, and at
                    // least 0.1 s after it. This closes the coast just before the departure. The
                    // current state is not written then; the next sample tests against the entry
                    // just added.
                    if (now.Ut - last.Ut > 1.0 && t.HasPrev && t.Prev.Ut > last.Ut
                        && t.Prev.Body == last.Body && t.Prev.Ut - last.Ut >= 0.1)
                    {
                        // After a long coast, the last sample before the departure closes it.
                        Append(t, t.Prev.ToEntry(HistoryReason.CoastEnd));
                    }
                    else
                    {
                        Append(t, now.ToEntry(HistoryReason.Departure));
                    }
                    wrote = true;
                }
            }

            // The next departure test starts from this frame's state.
            t.Prev = now;
            // Only gated samples seed the next departure test. An ungated frame leaves HasPrev
            // false, so a coast end is never built from it.
            t.HasPrev = gated;

            return wrote;
        }

        /// <summary>Craft body change: the conic ends at the crossing.</summary>
        public void BodyChanged(long key, in HistoryState atChange, double nowUt)
        {
            Arrive(nowUt);

            HistoryTrack t = Live(key, nowUt);
            if (!t.HasEntries)
            {
                Append(t, atChange.ToEntry(HistoryReason.Start));
                return;
            }
            if (t.Last.Body == atChange.Body) { return; }

            // A change older than the newest entry is an event arriving late: it is
            // placed between the newest entry and now.
            HistoryState at = atChange;
            // The change ut is clamped between the newest entry and now. For example, with the
            // last entry at 100 and now at 110, a change reported at 95 is placed at 100 and one
            // at 120 at 110.
            at.Ut = Math.Min(Math.Max(at.Ut, t.Last.Ut), nowUt);
            ChangeBody(t, in at);
            // The new span's first sample re-engages the gates from scratch.
            t.HasPrev = false;
        }

        private void ChangeBody(HistoryTrack t, in HistoryState s)
        {
            HistoryEntry last = t.Last;

            // The old conic closes at the crossing, predicted from its last entry.
            if (s.Ut > last.Ut)
            { Append(t, LightHistoryMath.Predict(in last, Mu(last.Body), s.Ut).ToEntry(HistoryReason.SoiExit)); }
            Append(t, s.ToEntry(HistoryReason.SoiChange));
        }

        /// <summary>Records now, replacing any sample at or after that ut on the same body.</summary>
        public void Record(long key, in HistoryState now, HistoryReason reason)
        {
            Arrive(now.Ut);

            HistoryTrack t = Live(key, now.Ut);
            if (t.HasEntries && t.Last.Ut >= now.Ut && t.Last.Body == now.Body)
            { RemoveLastEntry(t); }
            if (t.HasEntries && t.Last.Body != now.Body)
            { ChangeBody(t, in now); }
            else
            { Append(t, now.ToEntry(t.HasEntries ? reason : HistoryReason.Start)); }

            // The next sample starts the gates afresh.
            t.HasPrev = false;
        }

        /// <summary>The body a live track's newest entry lives on.</summary>
        public bool LastBody(long key, out int body)
        {
            HistoryTrack t = Track(key);
            if (t != null && t.HasEntries && !t.Ended)
            { body = t.Last.Body; return true; }
            body = -1; return false;
        }

        public bool SetComposition(uint pid, double ut, PartRecord[] parts,
                                   float comX, float comY, float comZ)
        {
            Arrive(ut);

            HistoryTrack t = Live(CraftKey(pid), ut);
            var record = new Composition
            { Ut = ut, Parts = parts ?? new PartRecord[0], ComX = comX, ComY = comY, ComZ = comZ };
            record.SizeM = Composition.Size(record.Parts, comX, comY, comZ);

            if (t.Compositions.Count > 0)
            {
                Composition last = t.Compositions[t.Compositions.Count - 1];
                // The same parts with a new CoM is a CoM move, not a new composition. This returns
                // false even when MoveCom records the move.
                if (record.SameParts(last)) { MoveCom(pid, ut, comX, comY, comZ); return false; }
                // A composition at or before the newest ut replaces the newest one, so each
                // instant has at most one composition.
                if (last.Ut >= ut)
                {
                    _bytes -= CompositionCost(t, t.Compositions.Count - 1);
                    t.Compositions.RemoveAt(t.Compositions.Count - 1);
                }
            }
            t.Compositions.Add(record);
            _bytes += CompositionBytes + record.Parts.Length * (long)PartBytes;
            if (record.SizeM > t.MaxSizeM) { t.MaxSizeM = record.SizeM; }
            CheckCap();
            return true;
        }

        /// <summary>Center of mass migrating between evaluations of the same parts.</summary>
        public bool MoveCom(uint pid, double ut, float comX, float comY, float comZ)
        {
            Arrive(ut);

            HistoryTrack t = Track(CraftKey(pid));
            if (t == null || t.Ended || t.Compositions.Count == 0) { return false; }
            Composition last = t.Compositions[t.Compositions.Count - 1];
            float dx = comX - last.ComX, dy = comY - last.ComY, dz = comZ - last.ComZ;
            // Moves within ComToleranceM (0.1 m) are ignored. The test compares squared lengths,
            // so 0.01 m² is the limit.
            if (dx * dx + dy * dy + dz * dz <= ComToleranceM * ComToleranceM) { return false; }

            float size = Composition.Size(last.Parts, comX, comY, comZ);
            if (last.Ut >= ut)
            {
                // A second CoM at the same instant overwrites — the last read that
                // tick is the state of record. MaxSizeM may then shrink.
                last.ComX = comX; last.ComY = comY; last.ComZ = comZ; last.SizeM = size;
                float max = 0f;
                foreach (Composition c in t.Compositions) { max = Math.Max(max, c.SizeM); }
                t.MaxSizeM = max;
                return true;
            }
            t.Compositions.Add(new Composition
            { Ut = ut, Parts = last.Parts, ComX = comX, ComY = comY, ComZ = comZ, SizeM = size });
            _bytes += CompositionBytes;
            if (size > t.MaxSizeM) { t.MaxSizeM = size; }
            CheckCap();
            return true;
        }

        private static long CompositionCost(HistoryTrack t, int index)
        {
            Composition c = t.Compositions[index];
            // A composition that reuses the previous one's parts array is charged only its header,
            // because the parts were already counted once.
            bool shared = index > 0 && t.Compositions[index - 1].Parts == c.Parts;
            return CompositionBytes + (shared ? 0 : c.Parts.Length * (long)PartBytes);
        }

        public void PartLost(uint pid, uint partPid, double ut)
        {
            Arrive(ut);

            HistoryTrack t = Track(CraftKey(pid));
            if (t == null || t.Ended) { return; }
            AddEvent(t, ut, IdentityKind.PartLoss, partPid);
        }

        public void Split(uint parent, uint child, double ut)
        {
            if (parent == child) { return; }
            Arrive(ut);

            HistoryTrack c = Live(CraftKey(child), ut);
            c.ParentPid = parent;
            AddEvent(c, ut, IdentityKind.SplitFrom, parent);
            AddEvent(Live(CraftKey(parent), ut), ut, IdentityKind.SplitOff, child);
        }

        public void Merge(uint absorbed, uint survivor, double ut)
        {
            if (absorbed == survivor) { return; }
            Arrive(ut);

            HistoryTrack gone = Track(CraftKey(absorbed));
            // An absorbed craft that has already ended stays ended. The merge records nothing on
            // either side.
            if (gone != null && gone.Ended) { return; }

            // GetOrCreate rather than Live: a missing track is made only so that it can end at
            // once.
            gone = GetOrCreate(CraftKey(absorbed), ut);
            AddEvent(gone, ut, IdentityKind.MergedInto, survivor);
            End(gone, ut, IdentityKind.MergedInto);
            AddEvent(Live(CraftKey(survivor), ut), ut, IdentityKind.Absorbed, absorbed);
        }

        public void Recovered(uint pid, double ut) { Arrive(ut); Finish(pid, ut, IdentityKind.Recovered); }

        // The history's era: every rewind and clear advances it, so an end reported
        // under an earlier era is dropped.
        public long Generation { get; private set; }

        /// <summary>
        /// A destruction from an earlier era is ignored. A current one only moves the newest ut
        /// forward and never rewinds.
        /// </summary>
        public void Destroyed(uint pid, double ut, long generation)
        { if (generation == Generation) { if (ut > _latestUt) { _latestUt = ut; } Finish(pid, ut, IdentityKind.Destroyed); } }
        public void Recovered(uint pid, double ut, long generation)
        { if (generation == Generation) { Recovered(pid, ut); } }

        /// <summary>Craft the game no longer holds end at ·ut· as removed.</summary>
        public int EndMissing(HashSet<uint> present, double ut)
        {
            Arrive(ut);

            _scratch.Clear();
            foreach (HistoryTrack t in _tracks.Values)
            {
                // Ghosts and ended tracks are skipped, so each lifetime ends only once.
                if (!t.IsBody && !t.IsGhost && !t.Ended && !present.Contains(t.Pid)) { _scratch.Add(t.Key); }
            }
            // These keys are live craft keys, and a craft key equals its pid.
            foreach (long key in _scratch) { Finish((uint)key, ut, IdentityKind.Removed); }
            return _scratch.Count;
        }

        private void Finish(uint pid, double ut, IdentityKind kind)
        {
            HistoryTrack t = Track(CraftKey(pid));
            if (t == null || t.Ended) { return; }
            AddEvent(t, ut, kind, 0);
            End(t, ut, kind);
        }

        private static void End(HistoryTrack t, double ut, IdentityKind kind)
        { t.EndUt = ut; t.EndKind = kind; t.HasPrev = false; }

        private void AddEvent(HistoryTrack t, double ut, IdentityKind kind, uint other)
        {
            if (t.Events.Count > 0)
            {
                HistoryEvent last = t.Events[t.Events.Count - 1];
                // A repeated part loss of the same part is dropped whatever its ut. Any other kind
                // counts as a repeat only at the same ut.
                if (last.Kind == kind && last.Other == other
                    && (kind == IdentityKind.PartLoss || last.Ut == ut))
                { return; } // a repeat of the last event
            }
            t.Events.Add(new HistoryEvent { Ut = ut, Kind = kind, Other = other });
            _bytes += EventBytes;
        }

        private void Append(HistoryTrack t, HistoryEntry e)
        {
            HistoryEntry prev = default(HistoryEntry);
            bool hasPrev = t.HasEntries;
            if (hasPrev) { prev = t.Last; }

            EntryChunk chunk = t.Chunks.Count > 0 ? t.Chunks[t.Chunks.Count - 1] : null;
            if (chunk == null || chunk.Full)
            {
                chunk = NewChunk(t.EntryCount);
                t.Chunks.Add(chunk);
                _bytes += ChunkBytes + chunk.Items.Length * (long)EntryBytes;
            }
            chunk.Items[chunk.Count++] = e;
            t.EntryCount++;
            EntriesWritten++;

            if (hasPrev) { FoldSpan(t, chunk, in prev, in e); }
            FoldEntry(t, chunk, in e);
            CheckCap();
        }

        private EntryChunk NewChunk(int entriesSoFar)
        {
            // Chunk capacity grows with the track: it is the entry count so far, at least 4 and at
            // most 256. A new track gets 4, one holding 10 entries gets 10, and one holding 1000
            // gets 256. Capacity therefore roughly doubles until it reaches the largest size.
            int size = Math.Min(EntryChunk.MaxSize, Math.Max(4, entriesSoFar));
            if (size == EntryChunk.MaxSize && _pool.Count > 0)
            {
                EntryChunk chunk = _pool.Pop();
                chunk.Count = 0;
                chunk.Spheres.Clear();
                return chunk;
            }
            return new EntryChunk(size);
        }

        /// <summary>Returns full-size chunks to the pool for reuse.</summary>
        private void Release(EntryChunk c)
        {
            // Only largest-size chunks are pooled, because NewChunk takes from the pool only when
            // it wants that size. The pool holds at most ChunkPoolMax chunks; any others are left
            // to the garbage collector.
            if (c.Items.Length == EntryChunk.MaxSize && _pool.Count < ChunkPoolMax) { _pool.Push(c); }
        }

        /// <summary>Removes the newest entry so a sample at the same ut can replace it;
        /// drops its chunk if that empties it.</summary>
        private void RemoveLastEntry(HistoryTrack t)
        {
            EntryChunk chunk = t.Chunks[t.Chunks.Count - 1];
            chunk.Count--;
            t.EntryCount--;
            if (chunk.Count == 0)
            {
                t.Chunks.RemoveAt(t.Chunks.Count - 1);
                _bytes -= ChunkBytes + chunk.Items.Length * (long)EntryBytes;
                Release(chunk);
            }
        }

        /// <summary>Folds an entry into its chunk's and its track's bounds.</summary>
        private void FoldEntry(HistoryTrack t, EntryChunk chunk, in HistoryEntry e)
        {
            FoldEntryInto(chunk.Spheres, in e);
            FoldEntryInto(t.Spheres, in e);
        }

        private static void FoldSpan(HistoryTrack t, EntryChunk chunk, in HistoryEntry a, in HistoryEntry b)
        {
            FoldSpanInto(chunk.Spheres, in a, in b);
            FoldSpanInto(t.Spheres, in a, in b);
        }

        // === reads ==============================================================

        public bool TryStateAt(uint pid, double ut, out HistoryState state)
        { return TryStateAt(TrackFor(pid, ut), ut, out state); }

        public bool TryBodyStateAt(int body, double ut, out HistoryState state)
        { return TryStateAt(Track(BodyKey(body)), ut, out state); }

        public bool TryStateAt(HistoryTrack t, double ut, out HistoryState state)
        {
            // A craft is nowhere after its end, and nothing is known below the floor.
            state = default(HistoryState);
            // A live track's EndUt is positive infinity, so the end test only ever excludes ended
            // tracks.
            if (t == null || ut < FloorUt || ut > t.EndUt) { return false; }

            int ci, i;
            if (!t.Find(ut, out ci, out i)) { return false; }
            HistoryEntry usedEntry = t.Chunks[ci].Items[i];

            // Between two entries interpolate; past the last, follow its conic.
            HistoryEntry e;
            // The two entries are interpolated only when LightHistoryMath.Hermite accepts the
            // pair. Otherwise, and past the last entry, the state comes from the found entry's
            // conic.
            if (t.Next(ci, i, out e) && LightHistoryMath.Hermite(in usedEntry, in e))
            { state = LightHistoryMath.Interpolate(in usedEntry, in e, ut); }
            else
            { state = LightHistoryMath.Predict(in usedEntry, Mu(usedEntry.Body), ut); }
            return true;
        }

        /// <summary>The part set and frame transform current at ·ut·.</summary>
        public Composition CompositionAt(HistoryTrack t, double ut)
        {
            if (t == null || ut < FloorUt) { return null; }
            Composition current = null;
            // Compositions are in ut order, so the scan stops at the first one after ut. Null
            // means ut lies before the first composition or below the floor.
            foreach (Composition c in t.Compositions) { if (c.Ut > ut) { break; } current = c; }
            return current;
        }

        public Composition CompositionAt(uint pid, double ut)
        { return CompositionAt(TrackFor(pid, ut), ut); }

        /// <summary>Split / merge / part-loss markers of the craft's track at ·ut·.</summary>
        public IReadOnlyList<HistoryEvent> IdentityOf(uint pid, double ut)
        { HistoryTrack t = TrackFor(pid, ut); return t == null ? null : t.Events; }

        /// <summary>Worst case across a track's bounds of its own speed plus the orbital
        /// speeds of the bodies it was at, in m/s.</summary>
        public double MaxInertialSpeed(HistoryTrack t)
        {
            double max = 0;
            foreach (BodySphere s in t.Spheres)
            { max = Math.Max(max, s.SpeedMs + BodySpeedBound(s.Body)); }
            return max;
        }

        public double MaxSpeedAbout(HistoryTrack t, int frame)
        {
            double max = 0;
            foreach (BodySphere s in t.Spheres)
            { max = Math.Max(max, s.SpeedMs + BodySpeedBound(s.Body, frame)); }
            return max;
        }

        /// <summary>·MaxSpeedAbout· plus the turn speed a body's rotation adds.</summary>
        public double MaxSpeedAbout(HistoryTrack t, int frame, in BodySpin spin,
                double span, double lensDistanceM, double c)
        {
            double max = 0;
            foreach (BodySphere s in t.Spheres)
            {
                double bodyOrbit = BodySpeedBound(s.Body, frame);
                double speed = s.SpeedMs + bodyOrbit
                    + PastInstant.TurnSpeedBoundAbout(in spin, s.Body, s.SpeedMs, span,
                                                      s.RadiusM, lensDistanceM, c, bodyOrbit);
                max = Math.Max(max, speed);
            }
            return max;
        }

        /// <summary>A body's rotation state: rate, radius and thresholds.</summary>
        public BodySpin SpinOf(int index)
        {
            HistoryBody b;
            return TryBody(index, out b)
                ? BodySpin.Of(index, b.Spin, b.Radius, b.RotThresholdM, b.SoiRadius) : new BodySpin();
        }

        /// <summary>Updates a body's rotation rate.</summary>
        public void SetSpin(int index, DVec3 rate)
        {
            if (index >= 0 && index < _bodies.Length && _bodies[index].Index == index)
            { _bodies[index].Spin = rate; }
        }

        public double BodySpeedBound(int index) { return BodySpeedBound(index, -1); }

        /// <summary>Worst-case inertial orbital speed of a body, in its frame:
        /// each ancestor's maximum orbital speed, summed.</summary>
        public double BodySpeedBound(int index, int frame)
        {
            double bound = 0;
            // The walk climbs at most 16 parents, so a parent cycle cannot loop forever.
            for (int hops = 0; hops < 16 && index != frame; ++hops)
            {
                HistoryBody body;
                // The root is reached without meeting the frame. The frame's own bound up to the
                // root is then added, so the sum covers both chains.
                if (!TryBody(index, out body) || body.Parent < 0) { return frame < 0 ? bound : bound + BodySpeedBound(frame); }
                double orbital = body.MaxOrbitalSpeed;
                HistoryTrack t = Track(BodyKey(index));
                if (t != null)
                {
                    // A body with a recorded history may have moved faster than its nominal orbit,
                    // so its recorded speeds also count.
                    foreach (BodySphere s in t.Spheres) { orbital = Math.Max(orbital, s.SpeedMs); }
                }
                bound += orbital;
                index = body.Parent;
            }
            return bound;
        }

        /// <summary>Worst-case magnitude of a body's trajectory acceleration in its
        /// host's frame: parent mu over periapsis squared for each ancestor.
        /// Infinite where a periapsis is unknown or a body has a recorded history.</summary>
        public double BodyAccelBound(int index, int frame)
        {
            double bound = 0;
            for (int hops = 0; hops < 16 && index != frame; ++hops)
            {
                HistoryBody body;
                if (!TryBody(index, out body) || body.Parent < 0) { return frame < 0 ? bound : bound + BodyAccelBound(frame, -1); }
                // A recorded body or one with no periapsis has no usable bound, so the whole
                // result becomes infinite.
                if (!(body.PeriapsisM > 0) || Track(BodyKey(index)) != null) { return double.PositiveInfinity; }
                // Gravity is strongest at periapsis, so mu / periapsis² is the largest
                // acceleration on the orbit.
                bound += Mu(body.Parent) / (body.PeriapsisM * body.PeriapsisM);
                index = body.Parent;
            }
            return bound;
        }

        // === trimming and memory cap =============================================

        /// <summary>Everything past the horizon leaves, oldest first; the floor rises.</summary>
        public void Trim(double nowUt)
        {
            Arrive(nowUt);

            TrimTo(Math.Max(FloorUt, nowUt - HorizonS));
            if (_bytes > MemoryCapBytes) { TrimToCap(); }
        }

        private void CheckCap()
        {
            if (_bytes <= MemoryCapBytes) { return; }
            // Trimming to the cap cannot always get below it; retrying on every
            // append would be futile. Retry only once appending has added an
            // eighth of the cap.
            if (_capBlockedAt >= 0 && _bytes < _capBlockedAt + MemoryCapBytes / 8) { return; }
            TrimToCap();
        }

        private void TrimToCap()
        {
            const int MaxFloorRaises = ChunkPoolMax;
            // Trimming aims 10% below the cap so the next few appends do not trip it again. With
            // the 64 MiB default the target is about 57.6 MiB.
            long target = MemoryCapBytes - MemoryCapBytes / 10;
            long fixedCost = FixedBytes();
            double newest = _latestUt - FloorMarginS;

            // FixedBytes is what trimming cannot remove. If that alone reaches the target, the
            // floor jumps straight to just below the newest ut.
            if (fixedCost >= target)
            {
                TrimTo(newest); // nothing older can fit
            }
            else
            {
                for (int i = 0; i < MaxFloorRaises && _bytes > target; ++i)
                {
                    double here = double.IsNegativeInfinity(FloorUt) ? OldestUt() : FloorUt;
                    if (!(here < newest)) { break; }

                    // Raise the floor a tenth of the way to the newest at a time.
                    TrimTo(Math.Min(here + Math.Max((newest - here) * 0.1, FloorMarginS), newest));
                }
            }

            // Still over the cap: wait for another eighth before trying again.
            _capBlockedAt = _bytes > MemoryCapBytes ? _bytes : -1;
        }

        private long FixedBytes()
        {
            long cost = 0;
            foreach (HistoryTrack t in _tracks.Values)
            {
                cost += TrackBytes;
                // The two newest chunks...
                for (int i = Math.Max(0, t.Chunks.Count - 2); i < t.Chunks.Count; ++i)
                { cost += ChunkBytes + t.Chunks[i].Items.Length * (long)EntryBytes; }
                // ...and the newest composition.
                if (t.Compositions.Count > 0)
                {
                    Composition newest = t.Compositions[t.Compositions.Count - 1];
                    cost += CompositionBytes + newest.Parts.Length * (long)PartBytes;
                }
            }
            return cost;
        }

        private double OldestUt()
        {
            double oldest = _latestUt;
            foreach (HistoryTrack t in _tracks.Values)
            { if (t.HasEntries && t.First.Ut < oldest) { oldest = t.First.Ut; } }
            return oldest;
        }

        // === rewinding and the floor ==============================================

        private void TrimTo(double floor)
        {
            if (!(floor > FloorUt)) { return; }
            // The floor never passes the newest ut, even when asked to.
            FloorUt = Math.Min(floor, _latestUt);

            _scratch.Clear();
            foreach (KeyValuePair<long, HistoryTrack> kv in _tracks)
            {
                HistoryTrack t = kv.Value;
                // A track that ended before the floor holds nothing anyone can read, so it is
                // removed whole.
                if (t.EndUt < FloorUt) { _scratch.Add(kv.Key); continue; }

                bool thinned = false;
                // The oldest chunk goes only when the next chunk begins at or before the floor. An
                // entry at or before the floor therefore always stays, so reads right at the floor
                // still have a state to start from.
                while (t.Chunks.Count >= 2 && t.Chunks[1].Items[0].Ut <= FloorUt)
                {
                    EntryChunk gone = t.Chunks[0];
                    t.Chunks.RemoveAt(0);
                    t.EntryCount -= gone.Count;
                    Release(gone);
                    thinned = true;
                }

                int first = 0;
                // Likewise the newest composition at or before the floor stays, since it is the
                // one current at the floor.
                while (first + 1 < t.Compositions.Count && t.Compositions[first + 1].Ut <= FloorUt) { ++first; }
                if (first > 0)
                {
                    t.Compositions.RemoveRange(0, first);
                    float max = 0f;
                    foreach (Composition c in t.Compositions) { max = Math.Max(max, c.SizeM); }
                    t.MaxSizeM = max;
                }

                int firstEvent = 0;
                // Events strictly before the floor are dropped; an event exactly at the floor
                // stays.
                while (firstEvent < t.Events.Count && t.Events[firstEvent].Ut < FloorUt) { ++firstEvent; }
                if (firstEvent > 0) { t.Events.RemoveRange(0, firstEvent); }

                if (!t.HasEntries && t.Events.Count == 0) { _scratch.Add(kv.Key); }
                else if (thinned) { t.MergeSpheres(); }
            }
            foreach (long key in _scratch) { RemoveTrack(key); }
            // The byte count is rebuilt rather than adjusted, because dropping compositions can
            // change which ones share a parts array.
            Recount();
        }

        private void RemoveTrack(long key)
        {
            HistoryTrack gone = Detach(key);
            if (gone != null) { foreach (EntryChunk c in gone.Chunks) { Release(c); } }
        }

        /// <summary>Unlinks a track from both maps and returns it with its chunks intact.</summary>
        private HistoryTrack Detach(long key)
        {
            HistoryTrack t;
            if (!_tracks.TryGetValue(key, out t)) { return null; }
            _tracks.Remove(key);

            List<HistoryTrack> lives;
            if (t.IsGhost && _ghosts.TryGetValue(t.Pid, out lives))
            {
                lives.Remove(t);
                if (lives.Count == 0) { _ghosts.Remove(t.Pid); }
            }
            return t;
        }

        private void Recount()
        {
            long cost = 0;
            foreach (HistoryTrack t in _tracks.Values)
            {
                cost += TrackBytes + t.Events.Count * (long)EventBytes;
                foreach (EntryChunk c in t.Chunks) { cost += ChunkBytes + c.Items.Length * (long)EntryBytes; }
                for (int i = 0; i < t.Compositions.Count; ++i)
                { cost += CompositionCost(t, i); }
            }
            _bytes = cost;
        }

        /// <summary>Hard floor at ·ut·; entries past it leave, tracks entirely past it
        /// are gone.</summary>
        public void Rewind(double ut)
        {
            // Only an earlier ut rewinds; equal or later ones change nothing, and the era stays
            // the same.
            if (!(ut < _latestUt)) { return; }
            Generation++;

            _scratch.Clear();
            foreach (KeyValuePair<long, HistoryTrack> kv in _tracks)
            {
                HistoryTrack t = kv.Value;
                Truncate(t, ut);

                int c = t.Compositions.Count;
                while (c > 0 && t.Compositions[c - 1].Ut > ut) { --c; }
                if (c < t.Compositions.Count) { t.Compositions.RemoveRange(c, t.Compositions.Count - c); }
                float size = 0;
                foreach (Composition cm in t.Compositions) { size = Math.Max(size, cm.SizeM); }
                t.MaxSizeM = size;

                int e = t.Events.Count;
                while (e > 0 && t.Events[e - 1].Ut > ut)
                {
                    --e;
                    // Removing the split that made this track also clears its parent link.
                    if (t.Events[e].Kind == IdentityKind.SplitFrom) { t.ParentPid = 0; }
                }
                if (e < t.Events.Count) { t.Events.RemoveRange(e, t.Events.Count - e); }

                // An end after the rewind point is undone, and the track becomes live again.
                if (t.EndUt > ut) { t.EndUt = double.PositiveInfinity; }
                t.HasPrev = false;
                if (!t.HasEntries && t.Events.Count == 0) { _scratch.Add(kv.Key); }
            }
            foreach (long key in _scratch) { RemoveTrack(key); }

            // A ghost whose lifetime ended after ·ut· returns to its pid when no
            // live track holds the pid.
            _scratch.Clear();
            foreach (HistoryTrack t in _tracks.Values)
            {
                // Only a ghost retired after the rewind point, whose pid has no live track, is
                // restored. At most one track per pid can ever be live.
                if (t.IsGhost && t.GhostedUt > ut && !_tracks.ContainsKey(CraftKey(t.Pid)))
                { _scratch.Add(t.Key); }
            }
            foreach (long key in _scratch)
            {
                // Detach rather than Track: the track sits at its ghost key.
                HistoryTrack t = Detach(key);
                HistoryTrack live = Rekey(t, CraftKey(t.Pid));
                live.IsGhost = false;
                live.GhostedUt = 0;
                _tracks[live.Key] = live;
            }

            // The newest ut is set to the rewind point even when no track held anything that late.
            _latestUt = ut;
            if (FloorUt > ut) { FloorUt = ut; }
            // A rewind frees memory, so any block on cap retries is lifted.
            _capBlockedAt = -1;
            Recount();
            Rewound?.Invoke(ut);
        }

        private void Truncate(HistoryTrack t, double ut)
        {
            if (!t.HasEntries) { return; }

            int ci, i;
            // When Find fails, ut lies before the first entry. ci 0, i -1 then empties the track.
            if (!t.Find(ut, out ci, out i)) { ci = 0; i = -1; } // ·ut· lies before the first entry
            // The newest entry is already at or before ut, so there is nothing to cut.
            if (ci == t.Chunks.Count - 1 && i == t.Chunks[ci].Count - 1) { return; }

            for (int c = t.Chunks.Count - 1; c > ci; --c)
            {
                t.EntryCount -= t.Chunks[c].Count;
                Release(t.Chunks[c]);
                t.Chunks.RemoveAt(c);
            }

            EntryChunk chunk = t.Chunks[ci];
            // Entries up to index i stay. With Count 10 and i 3, four remain and six are removed.
            t.EntryCount -= chunk.Count - (i + 1);
            chunk.Count = i + 1;
            if (chunk.Count == 0)
            { t.Chunks.RemoveAt(ci); Release(chunk); }
            else
            {
                // Rebuild the chunk's bounds from the entries it keeps.
                chunk.Spheres.Clear();
                for (int k = 0; k < chunk.Count; ++k)
                {
                    // The first kept entry's span starts from the last entry of the previous
                    // chunk, matching how Append folded it.
                    if (k > 0) { FoldSpanInto(chunk.Spheres, in chunk.Items[k - 1], in chunk.Items[k]); }
                    else if (ci > 0)
                    { FoldSpanInto(chunk.Spheres, in t.Chunks[ci - 1].Items[t.Chunks[ci - 1].Count - 1], in chunk.Items[0]); }
                    FoldEntryInto(chunk.Spheres, in chunk.Items[k]);
                }
            }
            t.MergeSpheres();
        }

        private void FoldEntryInto(List<BodySphere> spheres, in HistoryEntry e)
        {
            HistoryBody body;
            if (!TryBody(e.Body, out body))
            { body = new HistoryBody { Index = e.Body, SoiRadius = double.PositiveInfinity }; }
            double reach, pair;
            LightHistoryMath.EntryBound(in e, in body, out reach, out pair);
            EntryChunk.Fold(spheres, e.Body, reach, pair);
        }

        private static void FoldSpanInto(List<BodySphere> spheres, in HistoryEntry a, in HistoryEntry b)
        {
            // Spans that Hermite rejects add no bound; their entries are still folded one by one.
            if (!LightHistoryMath.Hermite(in a, in b)) { return; }
            double reach, pair;
            LightHistoryMath.HermiteBound(in a, in b, out reach, out pair);
            EntryChunk.Fold(spheres, a.Body, reach, pair);
        }

        // === save / load ===================================================================

        /// <summary>Drops all history and the off-Kepler marks.</summary>
        public void Clear()
        {
            ClearHistory();
            _offKepler.Clear();
            // The slowest speed restarts from the current setting, which may be null.
            SlowestLightSpeed = _lightSpeed; // a fresh record begins under the settings
        }

        private void ClearHistory()
        {
            Generation++;
            foreach (HistoryTrack t in _tracks.Values)
            { foreach (EntryChunk c in t.Chunks) { Release(c); } }
            _tracks.Clear();
            _ghosts.Clear();
            _bytes = 0;
            _capBlockedAt = -1;
            _latestUt = FloorUt = double.NegativeInfinity;
            RestoredUt = null;
        }

        /// <summary>The ut a loaded record waits at until the next arrival.</summary>
        public double? RestoredUt { get; private set; }

        /// <summary>Saves written.</summary>
        public int SaveWrites { get; private set; }

        public byte[] Save(double nowUt, int capBytes, out double floorUt)
        { int dropped; return Save(nowUt, capBytes, out floorUt, out dropped); }

        /// <summary>The record holding this history: the floor rises until it fits the cap,
        /// then whole tracks are dropped, lowest rank last. Null when nothing fits.</summary>
        public byte[] Save(double nowUt, int capBytes, out double floorUt, out int dropped)
        {
            const int MaxFloorRaises = ChunkPoolMax;
            dropped = 0;
            // The saved span reaches now even when nothing was recorded that late.
            double newest = Math.Max(_latestUt, nowUt);
            floorUt = SystemDiameterM > 0 ? Math.Max(FloorUt, nowUt - HorizonS) : FloorUt;
            // A NaN or +∞ horizon result falls back to the current floor.
            if (double.IsNaN(floorUt) || double.IsPositiveInfinity(floorUt)) { floorUt = FloorUt; }

            // A parts array shared by many compositions is sized once per pass.
            var partBytes = new Dictionary<PartRecord[], long>();
            long size = SizeAt(floorUt, partBytes);
            double oldest = double.IsNegativeInfinity(floorUt) ? OldestUt() : floorUt;
            // At most ChunkPoolMax floor raises, each a tenth of the remaining gap. Null means the
            // floor reached the newest ut and the record still does not fit.
            for (int i = 0; i < MaxFloorRaises && size > capBytes; ++i)
            {
                if (!(oldest < newest)) { return null; }
                oldest = Math.Min(oldest + Math.Max((newest - oldest) * 0.1, FloorMarginS), newest);
                floorUt = oldest;
                size = SizeAt(floorUt, partBytes);
            }

            List<HistoryTrack> fitting = null;
            // When raising the floor was not enough, whole tracks are dropped next.
            if (size > capBytes)
            {
                fitting = Fitting(floorUt, capBytes, partBytes, out dropped);
                if (fitting.Count == 0) { return null; }
            }
            SaveWrites++;
            return Write(floorUt, newest, fitting);
        }

        private List<HistoryTrack> Fitting(double floor, long capBytes,
                                           Dictionary<PartRecord[], long> partBytes, out int dropped)
        {
            var sized = new List<KeyValuePair<long, HistoryTrack>>();
            foreach (HistoryTrack t in _tracks.Values)
            {
                if (t.EndUt >= floor) { sized.Add(new KeyValuePair<long, HistoryTrack>(TrackSize(t, floor, partBytes), t)); }
            }
            // Each pair's key is the track's saved size. The order is rank first, then size, then
            // track key, so the same history always drops the same tracks.
            sized.Sort(delegate (KeyValuePair<long, HistoryTrack> a, KeyValuePair<long, HistoryTrack> b) {
                int rank = SaveRank(a.Value).CompareTo(SaveRank(b.Value));
                // Within a rank, smallest first.
                if (rank != 0) { return rank; }
                int bySize = a.Key.CompareTo(b.Key);
                return bySize == 0 ? a.Value.Key.CompareTo(b.Value.Key) : bySize;
            });

            var kept = new List<HistoryTrack>();
            long size = HeaderBytes;
            foreach (KeyValuePair<long, HistoryTrack> kv in sized)
            {
                // A track that does not fit is skipped, not a stopping point: a smaller one later
                // in the list may still fit.
                if (size + kv.Key > capBytes) { continue; }
                size += kv.Key;
                kept.Add(kv.Value);
            }
            dropped = sized.Count - kept.Count;
            return kept;
        }

        /// <summary>Bodies ahead of live craft ahead of ended and ghost tracks.</summary>
        private static int SaveRank(HistoryTrack t)
        {
            if (t.IsBody) { return 0; }
            return t.IsGhost || t.Ended ? 2 : 1;
        }

        /// <summary>The size a save would have at ·floor·, caching each distinct parts
        /// array's share of it.</summary>
        internal long SizeAt(double floor, Dictionary<PartRecord[], long> partBytes)
        {
            long size = HeaderBytes;
            foreach (HistoryTrack t in _tracks.Values)
            { if (t.EndUt >= floor) { size += TrackSize(t, floor, partBytes); } }
            return size;
        }

        private static long TrackSize(HistoryTrack t, double floor,
                                      Dictionary<PartRecord[], long> partBytes)
        {
            // The extra 3 × 4 bytes are the entry, composition and event counts.
            long size = TrackHeaderBytes + 3 * 4;
            int chunk; int i;
            FirstEntry(t, floor, out chunk, out i);
            for (int c = chunk; c < t.Chunks.Count; ++c)
            { size += (t.Chunks[c].Count - (c == chunk ? i : 0)) * (long)SavedEntryBytes; }

            int first = FirstComposition(t, floor);
            for (int ci = first; ci < t.Compositions.Count; ++ci)
            {
                size += CompositionHeaderBytes;

                PartRecord[] parts = t.Compositions[ci].Parts;
                // A shared composition costs its header only; the header already includes the
                // shared flag byte.
                if (ci > first && t.Compositions[ci - 1].Parts == parts) { continue; }

                long allocation;
                if (!partBytes.TryGetValue(parts, out allocation))
                {
                    // The 4 bytes are the parts array's length.
                    allocation = 4;
                    foreach (PartRecord p in parts) { allocation += PartFixedBytes + StringBytes(p.Name ?? ""); }
                    partBytes[parts] = allocation;
                }
                size += allocation;
            }
            size += (t.Events.Count - FirstEvent(t, floor)) * (long)SavedEventBytes;
            return size;
        }

        /// <summary>BinaryWriter's 7-bit length prefix plus the UTF-8 payload.</summary>
        private static int StringBytes(string s)
        {
            int payload = Encoding.UTF8.GetByteCount(s);
            int prefix = 1;
            // One prefix byte per 7 bits of length. A 100-byte name takes 1 prefix byte, and a
            // 200-byte name takes 2.
            for (int v = payload >> 7; v != 0; v >>= 7) { ++prefix; }
            return prefix + payload;
        }

        private static void FirstEntry(HistoryTrack t, double floor, out int chunk, out int index)
        {
            chunk = 0; index = 0;
            if (!t.HasEntries) { return; }
            int ci, i;
            // Find returns the entry at or before the floor, so the saved span starts one entry
            // early. A read at the floor can then still interpolate.
            if (t.Find(floor, out ci, out i)) { chunk = ci; index = i; }
            // else the whole track
        }

        private static int FirstComposition(HistoryTrack t, double floor)
        {
            int first = 0;
            while (first + 1 < t.Compositions.Count && t.Compositions[first + 1].Ut <= floor) { ++first; }
            return first;
        }

        private static int FirstEvent(HistoryTrack t, double floor)
        {
            int first = 0;
            while (first < t.Events.Count && t.Events[first].Ut < floor) { ++first; }
            return first;
        }

        /// <summary>Writes the record of the kept tracks from ·floor· on; all tracks
        /// reaching the floor when none are given.</summary>
        internal byte[] Write(double floor, double latest, List<HistoryTrack> keep = null)
        {
            using (var stream = new MemoryStream())
            using (var w = new BinaryWriter(stream, Encoding.UTF8))
            {
                w.Write(SaveMagic);
                w.Write(SaveFormat);
                w.Write(floor);
                w.Write(latest);
                w.Write(_ghostSeq);

                if (keep == null)
                {
                    keep = new List<HistoryTrack>();
                    foreach (HistoryTrack t in _tracks.Values) { if (t.EndUt >= floor) { keep.Add(t); } }
                }
                else
                {
                    // The list is copied so that sorting it does not reorder the caller's list.
                    keep = new List<HistoryTrack>(keep);
                }

                // Key order keeps the record deterministic.
                keep.Sort(delegate (HistoryTrack a, HistoryTrack b) { return a.Key.CompareTo(b.Key); });

                w.Write(keep.Count);
                foreach (HistoryTrack t in keep) { WriteTrack(w, t, floor); }
                w.Flush();
                return stream.ToArray();
            }
        }

        private static void WriteTrack(BinaryWriter w, HistoryTrack t, double floor)
        {
            w.Write(t.Key);
            w.Write(t.Pid);
            w.Write(t.IsBody);
            w.Write(t.IsGhost);
            w.Write(t.GhostedUt);
            w.Write(t.ParentPid);
            w.Write(t.EndUt);
            w.Write((byte)t.EndKind);

            int chunk; int i;
            FirstEntry(t, floor, out chunk, out i);
            int count = 0;
            for (int c = chunk; c < t.Chunks.Count; ++c) { count += t.Chunks[c].Count - (c == chunk ? i : 0); }
            w.Write(count);
            for (int c = chunk; c < t.Chunks.Count; ++c)
            {
                EntryChunk ch = t.Chunks[c];
                for (int k = c == chunk ? i : 0; k < ch.Count; ++k) { WriteEntry(w, in ch.Items[k]); }
            }

            int comp = FirstComposition(t, floor);
            w.Write(t.Compositions.Count - comp);
            for (int ci = comp; ci < t.Compositions.Count; ++ci)
            {
                Composition c = t.Compositions[ci];
                w.Write(c.Ut);
                w.Write(c.ComX);
                w.Write(c.ComY);
                w.Write(c.ComZ);
                bool shared = ci > comp && t.Compositions[ci - 1].Parts == c.Parts;
                w.Write(shared);
                if (!shared)
                {
                    w.Write(c.Parts.Length);
                    foreach (PartRecord p in c.Parts)
                    {
                        w.Write(p.Pid);
                        w.Write(p.Name ?? "");
                        w.Write(p.Px); w.Write(p.Py); w.Write(p.Pz);
                        w.Write(p.Qx); w.Write(p.Qy); w.Write(p.Qz); w.Write(p.Qw);
                        w.Write(p.RadiusM);
                    }
                }
            }

            int ev = FirstEvent(t, floor);
            w.Write(t.Events.Count - ev);
            for (int k = ev; k < t.Events.Count; ++k)
            {
                HistoryEvent e = t.Events[k];
                w.Write(e.Ut);
                w.Write((byte)e.Kind);
                w.Write(e.Other);
            }
        }

        private static void WriteEntry(BinaryWriter w, in HistoryEntry e)
        {
            w.Write(e.Ut);
            w.Write(e.Rx); w.Write(e.Ry); w.Write(e.Rz);
            w.Write(e.Vx); w.Write(e.Vy); w.Write(e.Vz);
            w.Write(e.Qx); w.Write(e.Qy); w.Write(e.Qz); w.Write(e.Qw);
            w.Write(e.Wx); w.Write(e.Wy); w.Write(e.Wz);
            w.Write(e.Body);
            w.Write((byte)e.Kind);
            w.Write((byte)e.Reason);
        }

        /// <summary>True when no rewind or clear has happened since the save was taken and
        /// the floor has not risen past the saved one.</summary>
        public bool HoldsSave(long savedGeneration, double savedFloor)
        {
            // A rewind or clear changes Generation. A higher floor means entries the save holds
            // may already be gone.
            return savedGeneration == Generation && FloorUt <= savedFloor;
        }

        private double NewestUt()
        {
            double newest = double.NegativeInfinity;
            foreach (HistoryTrack t in _tracks.Values)
            {
                if (t.HasEntries) { newest = Math.Max(newest, t.Last.Ut); }
                // Compositions are included because they can be newer than the last entry.
                if (t.Compositions.Count > 0) { newest = Math.Max(newest, t.Compositions[t.Compositions.Count - 1].Ut); }
                if (t.Events.Count > 0) { newest = Math.Max(newest, t.Events[t.Events.Count - 1].Ut); }
                // End and retirement uts count too, so the newest ut covers events that carried no
                // entry.
                if (t.Ended) { newest = Math.Max(newest, t.EndUt); }
                if (t.IsGhost) { newest = Math.Max(newest, t.GhostedUt); }
            }
            return newest;
        }

        /// <summary>Takes a saved record as this history. Any failure — an unknown magic
        /// or format, a count past the data's length, a non-finite or out-of-order value,
        /// a kind outside its enumeration, a track key not matching its track — discards
        /// it whole and leaves history empty. ·loadUt· is where play resumes: nothing
        /// past it may stand.</summary>
        public bool Load(byte[] data, double loadUt, out string error)
        {
            error = null;
            // Loading always starts from an empty history, so a failed load never leaves old state
            // behind.
            ClearHistory();
            if (data != null && data.Length != 0)
            {
                try
                {
                    Read(data);

                    // The newest thing any track holds counts as the latest ut.
                    double newest = NewestUt();
                    // The newest ut is at least the saved one and covers anything a track holds
                    // past it.
                    if (newest > _latestUt) { _latestUt = newest; }

                    // Nothing past where play resumes may stand.
                    if (loadUt < _latestUt) { Rewind(loadUt); }
                }
                catch (Exception e)
                {
                    error = e.GetType().Name + ": " + e.Message;
                }

                // A record that fails partway is dropped whole, including any tracks already read.
                if (error != null) { ClearHistory(); }
            }

            // After loading, the newest ut is at least where play resumes. Otherwise a first
            // arrival at loadUt could count as a rewind.
            if (!double.IsNaN(loadUt) && !(_latestUt >= loadUt)) { _latestUt = loadUt; }
            RestoredUt = double.IsNaN(loadUt) ? (double?)null : loadUt;
            return error == null;
        }

        private void Read(byte[] data)
        {
            using (var s = new MemoryStream(data, writable: false))
            using (var r = new BinaryReader(s, Encoding.UTF8))
            {
                var magic = r.ReadBytes(SaveMagic.Length);
                for (int i = 0; i < SaveMagic.Length; ++i)
                {
                    if (magic.Length != SaveMagic.Length || magic[i] != SaveMagic[i])
                    { throw new InvalidDataException("not a light-time history"); }
                }

                int format = r.ReadInt32();
                if (format != SaveFormat)
                {
                    throw new InvalidDataException(string.Format(
                        "history format {0}, expected {1}", format, SaveFormat));
                }

                double floor = r.ReadDouble();
                double latest = r.ReadDouble();
                if (double.IsNaN(floor) || double.IsPositiveInfinity(floor)
                    || !Finite(latest) || floor > latest)
                { throw new InvalidDataException(string.Format("history span {0} to {1}", floor, latest)); }

                long ghostSeq = r.ReadInt64();
                if (ghostSeq < 0) { throw new InvalidDataException(string.Format("ghost sequence {0}", ghostSeq)); }

                // Each count is checked against the bytes left, using the smallest size one item
                // can take, before anything is allocated.
                int tracks = Count(r, TrackHeaderBytes + 3 * 4);
                var names = new Dictionary<string, string>();
                for (int i = 0; i < tracks; ++i) { ReadTrack(r, names); }

                FloorUt = floor;
                _latestUt = latest;
                _ghostSeq = ghostSeq;
            }

            // Each pid's ghost lifetimes, in key order.
            foreach (HistoryTrack t in _tracks.Values)
            {
                if (!t.IsGhost) { continue; }
                List<HistoryTrack> lives;
                if (!_ghosts.TryGetValue(t.Pid, out lives)) { _ghosts[t.Pid] = lives = new List<HistoryTrack>(); }
                lives.Add(t);
            }
            foreach (List<HistoryTrack> lives in _ghosts.Values)
            { lives.Sort(delegate (HistoryTrack a, HistoryTrack b) { return a.Key.CompareTo(b.Key); }); }

            Recount();
        }

        private void ReadTrack(BinaryReader r, Dictionary<string, string> names)
        {
            long key = r.ReadInt64();
            uint pid = r.ReadUInt32();
            bool body = r.ReadBoolean();
            bool ghost = r.ReadBoolean();
            // Body tracks need a body key, ghosts a key above GhostKeyBase, and live craft a key
            // equal to their pid.
            bool keyOk = body ? IsBodyKey(key) : (ghost ? key > GhostKeyBase : key == (long)pid);
            if (!keyOk || (body && ghost))
            { throw new InvalidDataException(string.Format("track key {0}", key)); }

            var track = new HistoryTrack(key, body ? 0u : pid, body)
            {
                IsGhost = ghost,
                GhostedUt = r.ReadDouble(),
                ParentPid = r.ReadUInt32(),
                EndUt = r.ReadDouble(),
                EndKind = (IdentityKind)r.ReadByte(),
            };
            if (!Finite(track.GhostedUt) || double.IsNaN(track.EndUt) || double.IsNegativeInfinity(track.EndUt)
                || !Enum.IsDefined(typeof(IdentityKind), track.EndKind))
            { throw new InvalidDataException(string.Format("track {0} header", key)); }

            if (_tracks.ContainsKey(key)) { throw new InvalidDataException(string.Format("track {0} twice", key)); }
            _tracks[key] = track;

            int entries = Count(r, SavedEntryBytes);
            for (int i = 0; i < entries; ++i)
            {
                HistoryEntry e = ReadEntry(r);
                if (!Valid(in e))
                { throw new InvalidDataException(string.Format("track {0} entry {1}", key, i)); }
                // Equal uts are accepted, but a ut going backwards is not.
                if (track.HasEntries && !(e.Ut >= track.Last.Ut))
                { throw new InvalidDataException(string.Format("track {0} entries out of order", key)); }
                // Append is used so that chunks and bounds are rebuilt as when recording. Read
                // then recounts the bytes from scratch.
                Append(track, e);
            }

            int compositions = Count(r, CompositionHeaderBytes);
            for (int i = 0; i < compositions; ++i)
            {
                var c = new Composition { Ut = r.ReadDouble(), ComX = r.ReadSingle(), ComY = r.ReadSingle(), ComZ = r.ReadSingle() };
                if (!Finite(c.Ut) || !Finite(c.ComX) || !Finite(c.ComY) || !Finite(c.ComZ)
                    || (track.Compositions.Count > 0
                        && c.Ut < track.Compositions[track.Compositions.Count - 1].Ut))
                { throw new InvalidDataException(string.Format("track {0} parts record {1}", key, i)); }

                if (r.ReadBoolean())
                {
                    if (track.Compositions.Count == 0)
                    { throw new InvalidDataException(string.Format("track {0} shares parts with no record before", key)); }
                    c.Parts = track.Compositions[track.Compositions.Count - 1].Parts;
                }
                else
                {
                    // One part takes at least its fixed fields plus a 1-byte empty name.
                    c.Parts = new PartRecord[Count(r, PartFixedBytes + 1)];
                    for (int p = 0; p < c.Parts.Length; ++p)
                    {
                        uint partPid = r.ReadUInt32();
                        var name = r.ReadString();
                        // An empty name is read back as null, matching how null was written.
                        // Repeated names share one string instance.
                        if (name.Length == 0) { name = null; }
                        else { string canonical; if (names.TryGetValue(name, out canonical)) { name = canonical; } else { names[name] = name; } }
                        var part = new PartRecord
                        {
                            Pid = partPid, Name = name,
                            Px = r.ReadSingle(), Py = r.ReadSingle(), Pz = r.ReadSingle(),
                            Qx = r.ReadSingle(), Qy = r.ReadSingle(), Qz = r.ReadSingle(), Qw = r.ReadSingle(),
                            RadiusM = r.ReadSingle(),
                        };
                        if (!Finite(part.Px) || !Finite(part.Py) || !Finite(part.Pz)
                            || !Finite(part.Qx) || !Finite(part.Qy) || !Finite(part.Qz) || !Finite(part.Qw)
                            || !Finite(part.RadiusM) || part.RadiusM < 0f)
                        { throw new InvalidDataException(string.Format("track {0} part {1}", key, partPid)); }
                        c.Parts[p] = part;
                    }
                }
                c.SizeM = Composition.Size(c.Parts, c.ComX, c.ComY, c.ComZ);
                track.Compositions.Add(c);
                if (c.SizeM > track.MaxSizeM) { track.MaxSizeM = c.SizeM; }
            }

            int events = Count(r, SavedEventBytes);
            for (int i = 0; i < events; ++i)
            {
                var ev = new HistoryEvent { Ut = r.ReadDouble(), Kind = (IdentityKind)r.ReadByte(), Other = r.ReadUInt32() };
                if (!Finite(ev.Ut) || !Enum.IsDefined(typeof(IdentityKind), ev.Kind)
                    || (track.Events.Count > 0 && ev.Ut < track.Events[track.Events.Count - 1].Ut))
                { throw new InvalidDataException(string.Format("track {0} event {1}", key, i)); }
                track.Events.Add(ev);
            }
        }

        private bool Valid(in HistoryEntry e)
        {
            // While no bodies are known, any index below MaxBodyIndex is accepted.
            int bodies = _bodies.Length > 0 ? _bodies.Length : MaxBodyIndex;
            return Finite(e.Ut) && Finite(e.Rx) && Finite(e.Ry) && Finite(e.Rz)
                && Finite(e.Vx) && Finite(e.Vy) && Finite(e.Vz)
                && Finite(e.Qx) && Finite(e.Qy) && Finite(e.Qz) && Finite(e.Qw)
                && Finite(e.Wx) && Finite(e.Wy) && Finite(e.Wz)
                && e.Body >= 0 && e.Body < bodies
                && Enum.IsDefined(typeof(HistoryKind), e.Kind)
                && Enum.IsDefined(typeof(HistoryReason), e.Reason);
        }

        private static bool Finite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }
        private static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }

        private static HistoryEntry ReadEntry(BinaryReader r)
        {
            return new HistoryEntry
            {
                Ut = r.ReadDouble(),
                Rx = r.ReadDouble(), Ry = r.ReadDouble(), Rz = r.ReadDouble(),
                Vx = r.ReadDouble(), Vy = r.ReadDouble(), Vz = r.ReadDouble(),
                Qx = r.ReadSingle(), Qy = r.ReadSingle(), Qz = r.ReadSingle(), Qw = r.ReadSingle(),
                Wx = r.ReadSingle(), Wy = r.ReadSingle(), Wz = r.ReadSingle(),
                Body = r.ReadInt32(),
                Kind = (HistoryKind)r.ReadByte(),
                Reason = (HistoryReason)r.ReadByte(),
            };
        }

        private static int Count(BinaryReader r, int minBytes)
        {
            int count = r.ReadInt32();
            long left = r.BaseStream.Length - r.BaseStream.Position;
            // The product is taken in long, so a huge count cannot overflow past the check.
            if (count < 0 || (long)count * minBytes > left)
            { throw new InvalidDataException(string.Format("count {0} with {1} bytes left", count, left)); }
            return count;
        }

        /// <summary>Rebuilds every bound from the surviving entries.</summary>
        private void RebuildSpheres()
        {
            foreach (HistoryTrack t in _tracks.Values)
            {
                bool has = false; HistoryEntry prev = default(HistoryEntry);
                foreach (EntryChunk c in t.Chunks)
                {
                    c.Spheres.Clear();
                    for (int i = 0; i < c.Count; ++i)
                    {
                        if (has) { FoldSpanInto(c.Spheres, in prev, in c.Items[i]); }
                        FoldEntryInto(c.Spheres, in c.Items[i]);
                        prev = c.Items[i];
                        has = true;
                    }
                }
                // Track bounds are merged from the rebuilt chunk bounds.
                t.MergeSpheres();
            }
        }

        /// <summary>Lowers the slowest light speed to ·mps· when it is a finite, positive,
        /// slower speed.</summary>
        public void RestoreSlowest(double? mps)
        {
            // A null speed compares false here and changes nothing.
            if (mps > 0 && !double.IsInfinity(mps.Value))
            { if (SlowestLightSpeed == null || mps.Value < SlowestLightSpeed.Value) { SlowestLightSpeed = mps; } }
        }

        /// <summary>A restored record the feature does not hold is dropped.</summary>
        public void DropRestored() { if (RestoredUt.HasValue && !Active) { ClearHistory(); } }

        /// <summary>The save's opaque, line-safe form: unpadded base64url.</summary>
        public static string ToSaveText(byte[] data)
        {
            // Padding is trimmed and '+' and '/' become '-' and '_', so the text holds only
            // letters, digits, '-' and '_'.
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static byte[] FromSaveText(string text)
        {
            var s = new StringBuilder(text.Length + 3);
            s.Append(text).Replace('-', '+').Replace('_', '/');
            // The padding trimmed on save is restored, up to a multiple of 4 characters.
            while (s.Length % 4 != 0) { s.Append('='); }
            return Convert.FromBase64String(s.ToString());
        }

        public static uint Crc32(byte[] data)
        {
            uint[] table = s_crcTable;
            if (table == null)
            {
                table = new uint[256];
                for (uint i = 0; i < 256; ++i)
                {
                    uint v = i;
                    // The table is built on first use, one entry per byte value, using the
                    // reflected CRC-32 polynomial. Rebuilding it twice gives the same table.
                    for (int b = 0; b < 8; ++b) { v = ( v & 1 ) != 0 ? 0xEDB88320u ^ ( v >> 1 ) : v >> 1; }
                    table[i] = v;
                }
                s_crcTable = table;
            }
            // CRC-32 starts from all ones and inverts the result at the end.
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in data) { crc = table[(crc ^ b) & 0xFF] ^ ( crc >> 8 ); }
            return ~crc;
        }

        private static uint[] s_crcTable;
    }
}
