/*
 * Declares a three-flag edit plan, with every flag false by default, and a watch-start enum whose
 * default member is None.
 */
using UnityEngine;

namespace Kerbcast
{
    struct SavedNetworkEditPlan
    {
        public bool Rebuild;
        public bool ApplyWatch;
        public bool CarryLiveAim;
    }

    enum SavedWatchStart { None, Aim, Wait, Missing }
}
