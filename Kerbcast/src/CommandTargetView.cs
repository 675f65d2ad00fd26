using System;
using UnityEngine;

namespace Kerbcast
{
    /// <summary>
    /// One entry of the command satellite's target list.
    /// </summary>
    public sealed class CommandTargetView
    {
        /// <summary>Persistent id of the target vessel.</summary>
        public uint PersistentId;
        /// <summary>Name of the target vessel.</summary>
        public string VesselName;
        /// <summary>Vessel type of the target.</summary>
        public string VesselType;
        /// <summary>Range to the target in metres.</summary>
        public double RangeM;
        /// <summary>
        /// The refusal pair is internal, so only code in this assembly sets or reads it; the
        /// eligibility pair is public.
        /// </summary>
        public string Eligibility;
        public string EligibilityText;
        internal string RefusalCode;
        internal string RefusalText;
    }
}
