/*
 * Declares the enums that camera code shares; of them, only QualityTier gives its members explicit
 * integer values.
 */
using UnityEngine;

namespace Kerbcast
{
    public enum ThrottledCameraRole { Local, Scaled }
    public enum SubjectAimMode { Subject, Placeholder, Hold }
    public enum PlaceholderAim { None, LaunchSite, Horizon, MountForward }
    public enum TruthAimPlace { Source, Drawn, NoFix, Kept }

    /// <summary>
    /// The values rise from 0 to 3, so tiers can be compared or cast as plain integers.
    /// </summary>
    public enum QualityTier
    {
        Low = 0,
        Sd = 1,
        Hd = 2,
        FullHd = 3,
    }
}
