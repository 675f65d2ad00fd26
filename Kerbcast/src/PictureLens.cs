using UnityEngine;

namespace Kerbcast
{
	// The lens accompanying a stationary picture.
	//
	// A picture shows one instant, so the lens is placed where the craft was
	// at that instant, relative to the body it orbited.
	struct PictureLens
	{
		// Keys below zero, one per craft flight id.
		public static long OwnKey(uint flightId) { return -1 - (long)flightId; }

		/// <summary>
		/// From OnCraft the key is a persistentId, never negative, so it cannot equal an OwnKey
		/// key.
		/// </summary>
		public long Key;
		public double Ut;
		// The craft's point at Ut: where the lens stands.
		public DVec3 Point;
		public CelestialBody Body;
		// The distance from the eye to Point.
		public double Spread;
		// The persistentId of the craft the lens stands in.
		public uint Rides;

		/// <summary>
		/// The default value returned on failure has no Body, so check Valid before use.
		/// </summary>
		public bool Valid => Body != null;

		// Where the craft is, then, as PicturePass.TryCraftPoint gives it.
		public static PictureLens OnCraft(Vessel v, double ut, DVec3 eye)
		{
			if (v == null || v.mainBody == null ||
				!PicturePass.TryCraftPoint(v, ut, out var p, out var src))
				return default(PictureLens);
			var point = new DVec3(p.x, p.y, p.z);
			return new PictureLens
			{
				Key = v.persistentId,
				Ut = ut,
				Point = point,
				Body = v.mainBody,
				Spread = (eye - point).Magnitude,
				Rides = v.persistentId,
			};
		}
	}
}
