namespace Kerbcast {

public static class RenderSizeKey {
    /// <summary>
    /// The dimensions that share one scaled render, packed as (width, height) for an
    /// index table; the group's scale rides alongside per group.
    /// </summary>
    public static long Pack(int width, int height) => ((long)width << 32) | (uint)height;

    public static int Width(long key) => (int)(key >> 32);

    /// <summary>
    /// Casting the low 32 bits back to int restores a negative height packed by Pack.
    /// </summary>
    public static int Height(long key) => (int)(key & 0xFFFFFFFFL);
}
}
