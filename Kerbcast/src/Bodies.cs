/*
 * Declares how a celestial body moves, a body's radius and speed by index, and two views of the
 * body tree: one gives a parent and an offset at a UT, the other walks children by index.
 */
namespace Kerbcast
{
    internal enum BodyMotionKind
    {
        Orbit = 0,
        Surface = 1,
        Path = 2,
    }

    internal struct BodySphere
    {
        public int Body;
        public double RadiusM;
        public double SpeedMs;
    }

    internal interface IBodyTree
    {
        bool TryParent(int body, out int parent);
        bool TryOffset(int body, double ut, out DVec3 offset);
    }

    internal interface IBodyWalk
    {
        int ChildCount(int body);
        int Child(int body, int i);
        int Parent(int body);
        bool Reversed(int body);
    }
}
