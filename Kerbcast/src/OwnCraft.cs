using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace Kerbcast
{
	// What the craft a lens stands in is made of, per loaded craft.
	//
	// Gathering the set is a part walk followed by a renderer walk per part,
	// so the result is kept per craft and only gathered again when the
	// craft's composition changes, a renderer in it was destroyed, or the
	// reread interval has passed.
	static class OwnCraft
	{
		public static Vessel Hidden;

		const float RereadSeconds = 10f;

		// One entry per craft asked about.
		static readonly Dictionary<Vessel, Entry> s_craft = new Dictionary<Vessel, Entry>();
		static readonly HashSet<int> s_ids = new HashSet<int>();
		static readonly List<Renderer> s_scratch = new List<Renderer>();
		static readonly List<Vessel> s_dead = new List<Vessel>();
		static int s_prunedFrame = -1;

		sealed class Entry
		{
			/// <summary>
			/// -1 never equals a real part count, so the first call for a craft always reads.
			/// </summary>
			public int PartCount = -1;
			public ulong PartSum;
			public uint PartXor;
			public float ReadAt;
			public bool Broken;
			public readonly List<Renderer> Renderers = new List<Renderer>();
		}

		// The part count, the sum of the parts' flightIDs and a xor of their
		// scrambled flightIDs fingerprint the craft's composition, so a craft
		// that gains or loses parts is read again at once.
		public static List<Renderer> Renderers(Vessel v)
		{
			Prune();
			Entry e;
			if (!s_craft.TryGetValue(v, out e)) s_craft[v] = e = new Entry();
			var parts = v.parts;
			int count = parts != null ? parts.Count : 0;
			ulong sum = 0;
			uint xor = 0;
			for (int i = 0; i < count; i++)
			{
				var p = parts[i];
				if (p == null) continue;
				sum += p.flightID;
				// Both fingerprints wrap without error: the sum in ulong, the scrambled id in
				// uint. For example, flightID 1 scrambles to 2654435761.
				xor ^= p.flightID * 2654435761u;
			}
			// Real time, so the reread interval runs in wall seconds whatever the game's time
			// scale.
			float now = Time.realtimeSinceStartup;
			// A change the fingerprint does not catch is caught by the
			// periodic reread.
			if (e.Broken || count != e.PartCount || sum != e.PartSum || xor != e.PartXor || now - e.ReadAt >= RereadSeconds)
			{
				var t0 = Stopwatch.GetTimestamp();
				Read(parts, e);
				// The fingerprint is stored even when Read failed. A failed read is then tried
				// again only after a change in the craft or once the interval passes.
				e.PartCount = count; e.PartSum = sum; e.PartXor = xor;
				e.ReadAt = now;
				e.Broken = false;
				HideCost.Prepared(Stopwatch.GetTimestamp() - t0);
			}
			else
			{
				// A renderer destroyed in place marks the set for a reread on
				// the next call.
				for (int i = 0; i < e.Renderers.Count && !e.Broken; i++)
					if (e.Renderers[i] == null) e.Broken = true;
			}
			// This is the entry's own list, cleared and refilled by the next read, so callers
			// should not hold it across calls.
			return e.Renderers;
		}

		// Ids rather than instances, so each renderer is added once.
		static void Read(List<Part> parts, Entry e)
		{
			e.Renderers.Clear();
			s_ids.Clear();
			if (parts == null) return;
			try
			{
				for (int p = 0; p < parts.Count; p++)
				{
					var part = parts[p];
					if (part == null || part.transform == null) continue;
					// Refills s_scratch for each part, inactive children included, so renderers
					// that are switched off are gathered too.
					part.GetComponentsInChildren(true, s_scratch);
					for (int i = 0; i < s_scratch.Count; i++)
						if (s_scratch[i] != null && s_ids.Add(s_scratch[i].GetInstanceID()))
							e.Renderers.Add(s_scratch[i]);
				}
			}
			catch (System.Exception x)
			{
				UnityEngine.Debug.LogWarning("[Kerbcast][PICTURE] cannot read the parts of the craft a lens stands in: " + x.GetType().Name + ": " + x.Message);
			}
		}

		// A vessel that unloaded leaves its entry behind; pruned once a while,
		// not every frame.
		static void Prune()
		{
			int f = Time.frameCount;
			// Runs only on every 300th frame, and only if a craft is asked about on that frame.
			if (f == s_prunedFrame || f % 300 != 0) return;
			s_prunedFrame = f;
			s_dead.Clear();
			foreach (var kv in s_craft)
				if (kv.Key == null || !kv.Key.loaded) s_dead.Add(kv.Key);
			for (int i = 0; i < s_dead.Count; i++) s_craft.Remove(s_dead[i]);
		}
	}
}
