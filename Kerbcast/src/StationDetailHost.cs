/*
 * Each frame, while StationDetail holds centres, ticks it with unscaled time and the
 * detailed-ground setting, and releases every centre when destroyed at scene end.
 */
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Kerbcast
{
    [KSPAddon(KSPAddon.Startup.EveryScene, false)]
    internal sealed class StationDetailHost : MonoBehaviour
    {
        private void Update()
        {
            if (StationDetail.Count > 0) StationDetail.Tick(Time.unscaledTime, StationTerrain.DetailedGround);
        }

        private void OnDestroy()
        {
            StationDetail.ReleaseAll("scene-end");
        }
    }
}
