namespace Kerbcast
{
    internal sealed class Composition
    {
        public double Ut;
        public PartRecord[] Parts;

        /// <summary>True when both hold the same parts in the same order.</summary>
        public bool SameParts(Composition o)
        {
            // Null or a different part count is never the same.
            if (o == null || o.Parts.Length != Parts.Length)
            {
                return false;
            }

            for (int i = 0; i < Parts.Length; i++)
            {
                // Only the pids are compared, in order, so the same parts reordered count as
                // different.
                if (Parts[i].Pid != o.Parts[i].Pid)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>The radius of the ball around the center of mass that holds every part: each part's distance plus its own radius.</summary>
        public static float Size(PartRecord[] parts, float comX, float comY, float comZ)
        {
            // Summed in double. With no parts, the size is 0.
            double size = 0.0;
            for (int i = 0; i < parts.Length; i++)
            {
                PartRecord part = parts[i];
                double dx = part.Px - comX;
                double dy = part.Py - comY;
                double dz = part.Pz - comZ;
                // Example: a part at (3, 4, 0) from the centre with radius 1 gives 5 + 1 = 6.
                size = System.Math.Max(size, System.Math.Sqrt(dx * dx + dy * dy + dz * dz) + part.RadiusM);
            }

            return (float)size;
        }

        public float ComX;
        public float ComY;
        public float ComZ;
        public float SizeM;
    }
}
