/*
 * Maps part ids to their owning craft; the first owner added for a part wins until Clear.
 */
using System.Collections.Generic;

namespace Kerbcast
{
    internal sealed class PartOwners
    {
        private readonly Dictionary<uint, uint> _owner = new Dictionary<uint, uint>();

        public void Clear() { _owner.Clear(); }

        public void Add(uint part, uint craft)
        {
            if (!_owner.ContainsKey(part)) _owner[part] = craft;
        }

        public bool TryOwner(uint part, out uint craft)
        {
            return _owner.TryGetValue(part, out craft);
        }
    }
}
