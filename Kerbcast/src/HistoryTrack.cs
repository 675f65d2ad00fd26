/*
 * Stores one subject's recorded history as a time-ordered list of entry chunks, with its
 * compositions, identity events and track-wide body spheres. Find binary-searches chunk start
 * times and then the entries inside the chosen chunk, and Next steps to the following entry across
 * a chunk boundary. First, Last and both searches rely on entries being sorted by Ut within and
 * across chunks and on each chunk holding at least one entry. MergeSpheres rebuilds the track
 * spheres from each chunk's own maxima.
 */
namespace Kerbcast
{
    using System.Collections.Generic;

    internal sealed class HistoryTrack
    {
        public readonly long Key;

        public bool IsGhost { get; internal set; }

        public double GhostedUt { get; internal set; }

        /// <summary>The pid this track split from; 0 where none was named.</summary>
        public uint ParentPid { get; internal set; }

        /// <summary>How this life came to its end, by the ending record itself.</summary>
        public IdentityKind EndKind { get; internal set; }

        public readonly uint Pid;

        public readonly bool IsBody;

        internal bool HasPrev;
        internal HistoryState Prev;

        internal readonly List<EntryChunk> Chunks = new List<EntryChunk>();
        internal readonly List<Composition> Compositions = new List<Composition>();
        internal readonly List<HistoryEvent> Events = new List<HistoryEvent>();
        internal readonly List<BodySphere> Spheres = new List<BodySphere>();

        internal HistoryTrack(long key, uint pid, bool isBody)
        {
            Key = key;
            Pid = pid;
            IsBody = isBody;
        }

        /// <summary>
        /// Positive infinity means the track has not ended, which is exactly what Ended tests.
        /// </summary>
        public double EndUt { get; internal set; } = double.PositiveInfinity;

        public bool Ended
        {
            get { return !double.IsPositiveInfinity(EndUt); }
        }

        public IReadOnlyList<HistoryEvent> Identity
        {
            get { return Events; }
        }

        public IReadOnlyList<BodySphere> BodySpheres
        {
            get { return Spheres; }
        }

        public double MaxSizeM { get; internal set; }

        public int EntryCount { get; internal set; }

        public bool HasEntries
        {
            get { return EntryCount > 0; }
        }

        /// <summary>
        /// Last and First index the chunks directly and throw when there are no chunks or the last
        /// chunk is empty, so check HasEntries first.
        /// </summary>
        public HistoryEntry Last
        {
            get
            {
                EntryChunk chunk = Chunks[Chunks.Count - 1];
                return chunk.Items[chunk.Count - 1];
            }
        }

        public HistoryEntry First
        {
            get { return Chunks[0].Items[0]; }
        }

        /// <summary>
        /// Positive infinity when there are no entries, matching the unended EndUt.
        /// </summary>
        public double StartUt
        {
            get { return EntryCount > 0 ? First.Ut : double.PositiveInfinity; }
        }

        /// <summary>Needs Compositions.</summary>
        public int PartRecordCount
        {
            // Sums the part records of every composition and is recomputed on each read.
            get
            {
                int count = 0;
                foreach (Composition composition in Compositions)
                {
                    count += composition.Parts.Length;
                }

                return count;
            }
        }

        /// <summary>
        /// Finds the last entry at or before ut. It first picks the last chunk whose first entry is
        /// not after ut, then the last entry in that chunk not after ut. For example, with chunks
        /// starting at 10 and 50 and ut 49, it picks chunk 0 and its latest entry at or before 49.
        /// Returns false when ut precedes the first chunk; otherwise index ends at least 0, because
        /// that chunk's first entry already qualifies.
        /// </summary>
        internal bool Find(double ut, out int chunk, out int index)
        {
            chunk = -1;
            index = -1;
            int low = 0;
            int high = Chunks.Count - 1;
            while (low <= high)
            {
                int mid = (low + high) >> 1;
                if (Chunks[mid].Items[0].Ut <= ut)
                {
                    chunk = mid;
                    low = mid + 1;
                }
                else
                {
                    high = mid - 1;
                }
            }

            if (chunk < 0)
            {
                return false;
            }

            HistoryEntry[] items = Chunks[chunk].Items;
            low = 0;
            high = Chunks[chunk].Count - 1;
            while (low <= high)
            {
                int mid = (low + high) >> 1;
                if (items[mid].Ut <= ut)
                {
                    index = mid;
                    low = mid + 1;
                }
                else
                {
                    high = mid - 1;
                }
            }

            return true;
        }

        /// <summary>
        /// Gives the entry after (chunk, index), moving to the next chunk's first entry at the end
        /// of this one; returns false after the track's last entry.
        /// </summary>
        internal bool Next(int chunk, int index, out HistoryEntry next)
        {
            if (index + 1 < Chunks[chunk].Count)
            {
                next = Chunks[chunk].Items[index + 1];
                return true;
            }

            if (chunk + 1 < Chunks.Count)
            {
                next = Chunks[chunk + 1].Items[0];
                return true;
            }

            next = default(HistoryEntry);
            return false;
        }

        /// <summary>
        /// Clears first so repeated calls start fresh; the result holds the largest radius and
        /// speed per body over all chunks.
        /// </summary>
        internal void MergeSpheres()
        {
            Spheres.Clear();
            foreach (EntryChunk chunk in Chunks)
            {
                foreach (BodySphere sphere in chunk.Spheres)
                {
                    EntryChunk.Fold(Spheres, sphere.Body, sphere.RadiusM, sphere.SpeedMs);
                }
            }
        }
    }
}
