using UnityEngine;

namespace Kerbcast
{
    // One row of the camera's vessel list.
    internal struct CatalogVessel
    {
        public uint PersistentId;
        public string Name;
        public string VesselType;
        public string Body;
        public string Situation;
        public bool Loaded;
        public bool Active;

        // Debris and space objects.
        public bool CutFirst
        {
            // Exact, case-sensitive match. Any other type, or null, gives false.
            get { return VesselType == "Debris" || VesselType == "SpaceObject"; }
        }
    }
}
