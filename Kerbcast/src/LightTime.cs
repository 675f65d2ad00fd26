using UnityEngine;

namespace Kerbcast
{
    // The running light speed, read live from the history host on every call;
    // null while none is known.
    internal static class LightTime
    {
        /// <summary>
        /// Never cached here, so a changed light speed is seen on the next read.
        /// </summary>
        public static double? LightSpeed => LightHistoryHost.History.LightSpeed;
    }
}
