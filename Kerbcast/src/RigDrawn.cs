/*
 * Holds a rig's subject part id and the id it is drawn as; a pid counts as drawn if it matches
 * either, and 0 never does.
 */
namespace Kerbcast
{
    internal struct RigDrawn
    {
        public uint Subject;
        public uint DrawnAs;

        public RigDrawn(uint subject, uint drawnAs)
        {
            Subject = subject; DrawnAs = drawnAs;
        }

        public bool Draws(uint pid) { return pid != 0 && (pid == Subject || pid == DrawnAs); }

        public bool Draws(uint pid, uint seenPid) { return Draws(pid) || Draws(seenPid); }
    }
}
