using System;
using System.Collections.Generic;

namespace Kerbcast
{
	/// <summary>
	/// A bounded, sorted chunk of history entries.
	/// </summary>
	internal sealed class EntryChunk
	{
		public const int MaxSize = 256;

		public readonly HistoryEntry[] Items;
		public int Count;

		// Folded as entries are added, so drawing needs no sweep.
		public readonly List<BodySphere> Spheres = new List<BodySphere>(2);

		public EntryChunk(int capacity)
		{
			Items = new HistoryEntry[capacity];
		}

		public bool Full
		{
			// Full depends on the capacity given at construction, which may be less than MaxSize.
			get { return Count == Items.Length; }
		}

		internal static void Fold(List<BodySphere> spheres, int body, double radius, double speed)
		{
			for (int i = 0; i < spheres.Count; i++)
			{
				// At most one sphere per body; a repeat only widens radius and speed to the larger
				// values.
				if (spheres[i].Body == body)
				{
					BodySphere f = spheres[i];
					if (radius > f.RadiusM)
					{
						f.RadiusM = radius;
					}

					if (speed > f.SpeedMs)
					{
						f.SpeedMs = speed;
					}

					spheres[i] = f;
					return;
				}
			}

			spheres.Add(new BodySphere { Body = body, RadiusM = radius, SpeedMs = speed });
		}
	}

	/// <summary>
	/// One recorded life of one craft or body: its entries in chunks, its
	/// compositions, and its identity events.
	/// </summary>
	internal sealed class HistoryTrack
	{
		public readonly long Key;
		public readonly uint Pid;
		public readonly bool IsBody;
		public bool IsGhost { get; internal set; }
		public double GhostedUt { get; internal set; }
		public uint ParentPid { get; internal set; }
		public IdentityKind EndKind { get; internal set; }

		internal readonly List<EntryChunk> Chunks = new List<EntryChunk>();
		internal readonly List<Composition> Compositions = new List<Composition>();
		internal readonly List<HistoryEvent> Events = new List<HistoryEvent>();
		internal readonly List<BodySphere> Spheres = new List<BodySphere>();

		internal bool HasPrev;
		internal HistoryState Prev;

		/// <summary>
		/// Positive infinity marks a life still running, which Ended relies on.
		/// </summary>
		public double EndUt { get; internal set; } = double.PositiveInfinity;
		public double MaxSizeM { get; internal set; }
		public int EntryCount { get; internal set; }

		public bool Ended
		{
			get { return !double.IsPositiveInfinity(EndUt); }
		}

		internal HistoryTrack(long key, uint pid, bool isBody)
		{
			Key = key;
			Pid = pid;
			IsBody = isBody;
		}

		/// <summary>
		/// The identity events of this track, each naming the other craft involved.
		/// </summary>
		public IReadOnlyList<HistoryEvent> Identity { get { return Events; } }

		/// <summary>The spheres folded over all chunks.</summary>
		public IReadOnlyList<BodySphere> BodySpheres { get { return Spheres; } }

		public bool HasEntries
		{
			get { return EntryCount > 0; }
		}

		public HistoryEntry Last
		{
			get
			{
				// Last and First assume at least one entry; check HasEntries first.
				EntryChunk c = Chunks[Chunks.Count - 1];
				return c.Items[c.Count - 1];
			}
		}

		public HistoryEntry First
		{
			get { return Chunks[0].Items[0]; }
		}

		public double StartUt
		{
			// An empty track starts at positive infinity so it never compares as before any
			// instant.
			get { return EntryCount > 0 ? First.Ut : double.PositiveInfinity; }
		}

		public int PartRecordCount
		{
			get
			{
				int n = 0;
				foreach (Composition c in Compositions)
				{
					n += c.Parts.Length;
				}

				return n;
			}
		}

		// Where ut lands: <paramref name="chunk"/> holds the nearest instant at or
		// before it (found by each chunk's first), and <paramref name="index"/>
		// within that chunk is the one to interpolate from.
		internal bool Find(double ut, out int chunk, out int index)
		{
			chunk = -1;
			index = -1;

			int lo = 0;
			int hi = Chunks.Count - 1;
			while (lo <= hi)
			{
				int mid = (lo + hi) >> 1;
				// Chunks are searched by their first instant, so entries must be sorted across
				// chunks as well as within each; an ut before the first entry returns false.
				if (Chunks[mid].Items[0].Ut <= ut)
				{
					chunk = mid;
					lo = mid + 1;
				}
				else
				{
					hi = mid - 1;
				}
			}

			if (chunk < 0)
			{
				return false;
			}

			HistoryEntry[] es = Chunks[chunk].Items;
			lo = 0;
			hi = Chunks[chunk].Count - 1;
			while (lo <= hi)
			{
				int mid = (lo + hi) >> 1;
				if (es[mid].Ut <= ut)
				{
					index = mid;
					lo = mid + 1;
				}
				else
				{
					hi = mid - 1;
				}
			}

			return true;
		}

		// The entry after the one at (chunk, index), which may sit in the next.
		internal bool Next(int chunk, int index, out HistoryEntry next)
		{
			if (index + 1 < Chunks[chunk].Count)
			{
				next = Chunks[chunk].Items[index + 1];
				return true;
			}

			// At a chunk's last entry the next comes from the following chunk's first, so
			// interpolation crosses chunk borders.
			if (chunk + 1 < Chunks.Count)
			{
				next = Chunks[chunk + 1].Items[0];
				return true;
			}

			next = default(HistoryEntry);
			return false;
		}

		// Rebuilds the merged set from every chunk's spheres.
		internal void MergeSpheres()
		{
			Spheres.Clear();
			foreach (EntryChunk c in Chunks)
			{
				foreach (BodySphere s in c.Spheres)
				{
					EntryChunk.Fold(Spheres, s.Body, s.RadiusM, s.SpeedMs);
				}
			}
		}
	}
}
