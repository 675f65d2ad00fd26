/*
 * Holds part ids noted as hidden until culling takes them or they miss too often. Ids that neither
 * the scene nor the rig draws are collected for the caller. Each miss outside the scene's draws
 * counts toward dropping, and Seen resets the count.
 */
using System.Collections.Generic;

namespace Kerbcast
{
    internal sealed class Lingering
    {
        public const int MissesToDrop = 3;

        private readonly HashSet<uint> _pids = new HashSet<uint>();
        private readonly Dictionary<uint, int> _misses = new Dictionary<uint, int>();

        public int Count { get { return _pids.Count; } }
        public bool Contains(uint pid) { return _pids.Contains(pid); }
        public HashSet<uint> Pids { get { return _pids; } }

        public void Note(List<uint> hidden)
        {
            for (int i = 0; i < hidden.Count; i++) _pids.Add(hidden[i]);
        }

        public void Collect(HashSet<uint> sceneDraws, RigDrawn rig, List<uint> into)
        {
            foreach (var p in _pids)
                if (!sceneDraws.Contains(p) && !rig.Draws(p)) into.Add(p);
        }

        public void LeaveToCull(uint pid) { Drop(pid); }

        public void Seen(uint pid) { _misses.Remove(pid); }

        public void Missed(uint pid, HashSet<uint> sceneDraws)
        {
            // Ids the scene draws, or ones not tracked, don't count as misses.
            if (sceneDraws.Contains(pid) || !_pids.Contains(pid)) return;
            int m;
            _misses.TryGetValue(pid, out m);
            // An absent count starts at 0, so with MissesToDrop at 3 the counts go 1, 2 and then
            // the id is dropped.
            if (++m >= MissesToDrop) { Drop(pid); return; }
            _misses[pid] = m;
        }

        private void Drop(uint pid)
        {
            _pids.Remove(pid);
            _misses.Remove(pid);
        }

        public void Clear()
        {
            _pids.Clear();
            _misses.Clear();
        }
    }
}
