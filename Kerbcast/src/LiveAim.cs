/*
 * Bundles a CommandAim with an Orbit and a Shown number.
 */
using KSP.UI.Screens;
using UnityEngine;

namespace Kerbcast
{
    internal sealed class LiveAim
    {
        /// <summary>
        /// Shown starts as NaN, which compares unequal to every number, itself included.
        /// </summary>
        public CommandAim Aim; public Orbit Orbit; public double Shown = double.NaN;
    }
}
