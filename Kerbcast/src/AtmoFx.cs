/*
 * Fixes the layer atmospheric effects draw on, names each effect layer as a bit flag, and declares
 * the interface every effect implements against the near camera.
 */
using System;
using UnityEngine;

namespace Kerbcast
{
    internal static class AtmoFxConstants
    {
        public const int Layer = 22;
        /// <summary>
        /// The single bit for layer 22, the form a Unity culling mask takes.
        /// </summary>
        public const int LayerMask = 1 << Layer;
    }

    [Flags]
    internal enum AtmoFxLayers
    {
        None = 0,
        Core = 1,
        Bowshock = 2,
        Trail = 4,
        Embers = 8,
        Firefly = 16,
        /// <summary>
        /// All is 1|2|4|8 = 15, so it leaves out Firefly (16).
        /// </summary>
        All = Core | Bowshock | Trail | Embers,
    }

    /// <summary>One atmospheric effect drawn on the near camera.</summary>
    internal interface IAtmoFxEffect
    {
        AtmoFxLayers Layer { get; }
        bool TryInitialize(Camera nearCam);
        void OnVesselChanged(Vessel vessel);
        void Render(in FxFrameState state);
        void Dispose();
    }
}
