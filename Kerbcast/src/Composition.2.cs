using System;

namespace Kerbcast
{
	// A craft's parts at an instant, with its centre of mass and the radius that
	// encloses every part about it.
	internal sealed class Composition
	{
		public double Ut;
		public PartRecord[] Parts;
		public float ComX;
		public float ComY;
		public float ComZ;
		public float SizeM;

		public bool SameParts(Composition o)
		{
			// Compares part ids in order, so the same parts listed in another order count as
			// different.
			if (o == null || o.Parts.Length != Parts.Length)
			{
				return false;
			}

			for (int i = 0; i < Parts.Length; i++)
			{
				if (Parts[i].Pid != o.Parts[i].Pid)
				{
					return false;
				}
			}

			return true;
		}

		public static float Size(PartRecord[] parts, float comX, float comY, float comZ)
		{
			double size = 0;
			foreach (PartRecord p in parts)
			{
				double dx = p.Px - comX;
				double dy = p.Py - comY;
				double dz = p.Pz - comZ;
				// Each part reaches its distance from the centre plus its own radius; a part 3 m
				// out with a 1 m radius gives 4 m. An empty array gives 0.
				size = Math.Max(size, Math.Sqrt(dx * dx + dy * dy + dz * dz) + p.RadiusM);
			}

			return (float)size;
		}
	}
}
