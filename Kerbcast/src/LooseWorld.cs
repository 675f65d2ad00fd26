using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Kerbcast
{
	// Objects that are in the scene but are not vessels: the game's physical
	// objects and the explosion, debris and firework effect objects that
	// FXMonger keeps in its lists.
	//
	// The effect lists are read by reflection off the game's own state.
	static class LooseWorld
	{
		const System.Reflection.BindingFlags Fields =
			System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic |
			System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static;

		/// <summary>
		/// Looked up once. A field the game lacks leaves null here, and its list is skipped.
		/// </summary>
		static readonly System.Reflection.FieldInfo s_fetch = typeof(FXMonger).GetField("fetch", Fields);
		static readonly System.Reflection.FieldInfo s_explosions = typeof(FXMonger).GetField("explosionObjects", Fields);
		static readonly System.Reflection.FieldInfo s_debris = typeof(FXMonger).GetField("debrisExplosions", Fields);
		static readonly System.Reflection.FieldInfo s_fireworks = typeof(FXMonger).GetField("fireworks", Fields);
		static System.Reflection.FieldInfo s_effectObj;

		// Renderers and lights under a loose object.
		public sealed class Parts
		{
			public int Frame = -1;
			public readonly List<Renderer> Renderers = new List<Renderer>();
			public readonly List<Light> Lights = new List<Light>();
		}

		static readonly List<GameObject> s_objects = new List<GameObject>();
		static readonly Dictionary<GameObject, Parts> s_parts = new Dictionary<GameObject, Parts>();
		static readonly List<GameObject> s_dead = new List<GameObject>();
		static int s_frame = -1;
		static bool s_warned;

		// The loose objects in the scene. Rebuilt once a frame however often
		// it is asked.
		public static List<GameObject> Objects()
		{
			// The same list is returned on every call and refilled on the next frame, so callers
			// should not keep it across frames.
			if (s_frame == Time.frameCount) return s_objects;
			s_frame = Time.frameCount;
			s_objects.Clear();

			var physics = FlightGlobals.physicalObjects;
			if (physics != null)
				for (int i = 0; i < physics.Count; i++)
					if (physics[i] != null) s_objects.Add(physics[i].gameObject);

			try
			{
				var fetch = s_fetch != null ? s_fetch.GetValue(null) : null;
				if (fetch != null)
				{
					AddAll(s_explosions != null ? s_explosions.GetValue(fetch) : null);
					AddAll(s_debris != null ? s_debris.GetValue(fetch) : null);
					AddAll(s_fireworks != null ? s_fireworks.GetValue(fetch) : null);
				}
			}
			catch (Exception x)
			{
				// Warns once per session. Objects added before a failure stay in this frame's
				// list.
				if (!s_warned) Debug.LogWarning("[Kerbcast][PICTURE] cannot read the game's effects to hide (logged once): " + x.GetType().Name + ": " + x.Message);
				s_warned = true;
			}
			// Removes only destroyed objects, and only once more than 256 are tracked.
			if (s_parts.Count > 256) Prune();
			return s_objects;
		}

		// The game's effects live as a GameObject, a Component, or an object
		// carrying one in a field ("effectObj").
		static void AddAll(object list)
		{
			var seq = list as System.Collections.IEnumerable;
			if (seq == null) return;
			foreach (var item in seq)
			{
				GameObject o = null;
				var go = item as GameObject;
				// A reference check, so a destroyed GameObject stays in this branch instead of
				// falling to the effectObj lookup. The Unity null check at the end then drops it.
				if ((object)go != null) o = go;
				else
				{
					var c = item as Component;
					// The Unity null check comes first because reading gameObject off a destroyed
					// component throws.
					if ((object)c != null) o = c != null ? c.gameObject : null;
					else if (item != null)
					{
						// Looked up on the type of the first item that is neither GameObject nor
						// Component, then reused for every such item after.
						if (s_effectObj == null)
							s_effectObj = item.GetType().GetField("effectObj", Fields);
						o = s_effectObj != null ? s_effectObj.GetValue(item) as GameObject : null;
					}
				}
				if (o != null) s_objects.Add(o);
			}
		}

		// A loose object's renderers and lights, gathered at most once a frame.
		public static Parts Of(GameObject o)
		{
			Parts p;
			if (!s_parts.TryGetValue(o, out p)) s_parts[o] = p = new Parts();
			if (p.Frame != Time.frameCount)
			{
				p.Frame = Time.frameCount;
				// Each call clears and refills the list, inactive children included.
				o.GetComponentsInChildren(true, p.Renderers);
				o.GetComponentsInChildren(true, p.Lights);
			}
			return p;
		}

		// How far the object reaches from from: the distance to its transform
		// when that is clearly inside or outside the boundary, otherwise the
		// farthest extent of any of its renderers' bounds.
		public static double Reach(GameObject o, DVec3 from, double boundaryM)
		{
			var tp0 = o.transform.position;
			double dist = (new DVec3(tp0.x, tp0.y, tp0.z) - from).Magnitude;
			if (dist < LoadedCraft.QuickBelow(boundaryM) || dist > boundaryM) return dist;
			var parts = Of(o);
			var rs = parts.Renderers;
			for (int i = 0; i < rs.Count; i++)
			{
				var r = rs[i];
				if (r == null) continue;
				var b = r.bounds;
				var bc0 = b.center;
				// extents.magnitude is half the box diagonal, so far reaches every point of the
				// box. A center 100 m away with extents magnitude 5 gives 105. The result is never
				// below the transform distance.
				double far = (new DVec3(bc0.x, bc0.y, bc0.z) - from).Magnitude + b.extents.magnitude;
				if (far > dist) dist = far;
			}
			return dist;
		}

		static void Prune()
		{
			s_dead.Clear();
			foreach (var kv in s_parts)
			{
				if (kv.Key != null) continue;
				s_dead.Add(kv.Key);
			}
			for (int i = 0; i < s_dead.Count; i++) s_parts.Remove(s_dead[i]);
		}
	}
}
