using System;
using UnityEngine;

namespace Kerbcast
{
    // The picture's body-lighting rules: which bodies are in frame and how large, which one the
    // scene sun is turned to, which planetary systems get a light of their own on a spare layer,
    // and the layer masks that go with it. Pure, so it tests without Unity.
    internal static class BodyLight
    {
        /// <summary>
        /// A body favoured last frame is judged in a cone this much wider, so it does not drop out
        /// at the frame's edge and come back.
        /// </summary>
        public const double FavouredCone = 1.1;

        /// <summary>
        /// Last frame's pick is kept while its disc is at least this share of the largest.
        /// </summary>
        public const double KeepShare = 0.5;

        /// <summary>
        /// Radius in pixels a body must show to outrank the lens's own body filling the frame; one
        /// that outranked it last frame keeps doing so down to three quarters of it.
        /// </summary>
        public const double OutrankPx = 4.0;

        // Cap on climbing from a body to its system's root.
        private const int MaxDepth = 16;

        // The pass lights bodies when bodies can be drawn where their light left them, or when
        // planet phases are asked for.
        public static bool Applies(bool lightSpeed, bool planetPhases)
        {
            return lightSpeed || planetPhases;
        }

        // Half the diagonal field of view, in radians. For example, 60 deg vertical at 16:9 gives
        // about 0.86 rad.
        public static double HalfDiagonalRadians(float fovDeg, float aspect)
        {
            double halfTan = Math.Tan(fovDeg * 0.5 * Math.PI / 180.0);
            return Math.Atan(halfTan * Math.Sqrt(1.0 + (double)aspect * aspect));
        }

        public static double ConeFor(double halfDiagonal, bool favoured)
        {
            return favoured ? halfDiagonal * FavouredCone : halfDiagonal;
        }

        // The solid angle of a body's disc seen from the lens, or 0 when its reach (terrain and air
        // included) lies wholly outside the cone around `ahead`. A lens inside the reach is always
        // in it, and one inside the body sees a hemisphere.
        public static double DiscInFrame(DVec3 lens, DVec3 centre, double radius, double reach, DVec3 ahead, double cone)
        {
            DVec3 to = centre - lens;
            double d = to.Magnitude;
            if (!(d > 0.0))
            {
                return 0.0;
            }

            double reachAngle = d > reach ? Math.Asin(reach / d) : Math.PI;
            if (CommandCameraMath.AngleBetween(ahead, to) - reachAngle > cone)
            {
                return 0.0;
            }

            return 2.0 * Math.PI * (1.0 - Math.Cos(OpticsModel.HomeAngularRadius(d, radius)));
        }

        // The angle between the view's axis and a body's centre, in radians.
        public static double AngleFrom(DVec3 lens, DVec3 centre, DVec3 ahead)
        {
            return CommandCameraMath.AngleBetween(ahead, centre - lens);
        }

        // Whether a disc covers the whole frame: its angular radius reaches past the far corner.
        public static bool FillsFrame(double angleFrom, double disc, double halfDiagonal)
        {
            return disc > 0.0 && DiscRadius(disc) >= angleFrom + halfDiagonal;
        }

        // While the lens's own body fills the frame, another body outranks it only where it stands
        // clear of that body's limb and shows a disc of OutrankPx or more.
        public static bool OutranksOwn(DVec3 lens, DVec3 ownCentre, double ownRadius, DVec3 centre, double disc,
            float fovDeg, int height, bool favoured)
        {
            if (!(disc > 0.0) || height <= 0 || BehindLimb(lens, ownCentre, ownRadius, centre))
            {
                return false;
            }

            double radiusPx = CommandCameraMath.AngleInPixels(DiscRadius(disc), fovDeg, height);
            return radiusPx >= (favoured ? OutrankPx * 0.75 : OutrankPx);
        }

        // Whether the sight line from the lens to a point passes through the own body.
        public static bool BehindLimb(DVec3 lens, DVec3 ownCentre, double ownRadius, DVec3 centre)
        {
            return !CommandCameraMath.SegmentClearOfSphere(lens, centre, ownCentre, ownRadius);
        }

        // The slot the sun is turned to: the largest disc other than the own body's, or the own
        // body when none is left (own is -1 when the own body does not fill the frame). Last
        // frame's pick is kept while its disc is at least KeepShare of the largest. -1 when nothing
        // is in frame.
        public static int Pick(double[] discs, int count, int last, int own)
        {
            int best = -1;
            for (int i = 0; i < count; i++)
            {
                if (i != own && discs[i] > 0.0 && (best < 0 || discs[i] > discs[best]))
                {
                    best = i;
                }
            }

            if (best < 0)
            {
                return own >= 0 && own < count && discs[own] > 0.0 ? own : -1;
            }

            if (last >= 0 && last < count && last != best && last != own && discs[last] > 0.0
                && discs[last] >= KeepShare * discs[best])
            {
                return last;
            }

            return best;
        }

        // The unit direction from one point to another, or the fallback when they coincide.
        public static DVec3 Direction(DVec3 from, DVec3 to, DVec3 fallback)
        {
            DVec3 d = to - from;
            double m = d.Magnitude;
            return m > 0.0 && !double.IsInfinity(m) ? d * (1.0 / m) : fallback;
        }

        // The root of a body's system: the body in its chain whose parent is a star or that has
        // none. -1 for a star, or a chain that does not end within MaxDepth.
        public static int SystemRoot(int[] parents, bool[] stars, int slot)
        {
            int i = slot;
            for (int k = 0; k < MaxDepth; k++)
            {
                if (i < 0 || i >= parents.Length || stars[i])
                {
                    return -1;
                }

                int up = parents[i];
                if (up < 0 || up >= stars.Length || stars[up])
                {
                    return i;
                }

                i = up;
            }

            return -1;
        }

        // Gives the systems in view other than the main one the spare layers, largest disc first,
        // for as many as there are spares; the rest get -1. A system keeps last frame's layer while
        // that layer is still spare, so its light does not hop between layers.
        public static void AssignLayers(double[] best, int count, int mainRoot, int[] previous, int[] spareLayers,
            int spares, int[] assigned)
        {
            for (int i = 0; i < count; i++)
            {
                assigned[i] = -1;
            }

            // -2 marks a system chosen and still waiting for its layer.
            for (int chosen = 0; chosen < spares; chosen++)
            {
                int pick = -1;
                for (int i = 0; i < count; i++)
                {
                    if (i != mainRoot && assigned[i] == -1 && best[i] > 0.0 && (pick < 0 || best[i] > best[pick]))
                    {
                        pick = i;
                    }
                }

                if (pick < 0)
                {
                    break;
                }

                assigned[pick] = -2;
            }

            // Bit i set: spareLayers[i] is given out.
            int taken = 0;
            for (int i = 0; i < count; i++)
            {
                int slot = assigned[i] == -2 ? Array.IndexOf(spareLayers, previous[i], 0, spares) : -1;
                if (slot >= 0 && (taken & (1 << slot)) == 0)
                {
                    assigned[i] = spareLayers[slot];
                    taken |= 1 << slot;
                }
            }

            for (int i = 0; i < count; i++)
            {
                if (assigned[i] != -2)
                {
                    continue;
                }

                int slot = 0;
                while ((taken & (1 << slot)) != 0)
                {
                    slot++;
                }

                assigned[i] = spareLayers[slot];
                taken |= 1 << slot;
            }
        }

        // How far from its centre a body can be seen: its radius, its highest terrain or the top
        // of its air, whichever is farthest.
        public static double ReachRadius(double radius, double radiusMax, bool atmosphere, double atmosphereDepth)
        {
            return Math.Max(Math.Max(radius, radiusMax), atmosphere ? radius + atmosphereDepth : radius);
        }

        // The candidate layers no renderer uses, as a mask.
        public static int FreeLayers(int[] candidates, int inUse)
        {
            int free = 0;
            for (int i = 0; i < candidates.Length; i++)
            {
                if ((inUse & (1 << candidates[i])) == 0)
                {
                    free |= 1 << candidates[i];
                }
            }

            return free;
        }

        // The layers in a mask, lowest first, written into `layers` as far as it holds; returns
        // how many were written.
        public static int LayersIn(int mask, int[] layers)
        {
            int n = 0;
            for (int i = 0; i < 32 && n < layers.Length; i++)
            {
                if ((mask & (1 << i)) != 0)
                {
                    layers[n++] = i;
                }
            }

            return n;
        }

        // A mask over the spare layers in use made to match its bit for the scaled layer, so a
        // light or projector treats bodies moved onto a spare layer as it treats the scaled layer.
        public static int MirrorMask(int mask, int scaledLayer, int used)
        {
            return (mask & ~used) | ((mask & (1 << scaledLayer)) != 0 ? used : 0);
        }

        // The angular radius of a disc of the given solid angle.
        private static double DiscRadius(double solidAngle)
        {
            return Math.Acos(Math.Max(-1.0, Math.Min(1.0, 1.0 - solidAngle / (2.0 * Math.PI))));
        }
    }

    // The scaled layer's own sun light, found by the name of its object.
    internal static class ScaledSunLightHelper
    {
        private const string LightName = "Scaledspace SunLight";
        private static Light s_light;

        /// <summary>Null while the scene has no such light.</summary>
        public static Light GetScaledSunLight()
        {
            // A destroyed light compares equal to null, so a new scene looks again.
            if (s_light != null)
            {
                return s_light;
            }

            Light[] lights = UnityEngine.Object.FindObjectsOfType<Light>();
            for (int i = 0; i < lights.Length; i++)
            {
                if (lights[i] != null && lights[i].name == LightName)
                {
                    s_light = lights[i];
                    break;
                }
            }

            return s_light;
        }
    }
}
