/*
 * Holds a fixed-capacity block of history entries together with per-body maxima of radius and
 * speed. A track can keep its entries in chunks and merge these maxima instead of rescanning every
 * entry. Fold is the shared merge step, used here for one chunk and by HistoryTrack.MergeSpheres
 * for the whole track.
 */
namespace Kerbcast
{
    using System.Collections.Generic;

    internal sealed class EntryChunk
    {
        public const int MaxSize = 256;

        public readonly HistoryEntry[] Items;
        public int Count;

        /// <summary>Radius and speed maxima in this chunk only; body chunks merge these rather than scanning entries.</summary>
        public readonly List<BodySphere> Spheres = new List<BodySphere>(2);

        public EntryChunk(int capacity)
        {
            Items = new HistoryEntry[capacity];
        }

        public bool Full
        {
            get { return Count == Items.Length; }
        }

        /// <summary>
        /// Keeps one sphere per body: an existing body's values only ever grow, and an unknown body
        /// is appended with the given values.
        /// </summary>
        internal static void Fold(List<BodySphere> spheres, int body, double radius, double speed)
        {
            for (int i = 0; i < spheres.Count; i++)
            {
                if (spheres[i].Body == body)
                {
                    BodySphere sphere = spheres[i];
                    if (radius > sphere.RadiusM)
                    {
                        sphere.RadiusM = radius;
                    }

                    if (speed > sphere.SpeedMs)
                    {
                        sphere.SpeedMs = speed;
                    }

                    spheres[i] = sphere;
                    return;
                }
            }

            spheres.Add(new BodySphere { Body = body, RadiusM = radius, SpeedMs = speed });
        }
    }
}
