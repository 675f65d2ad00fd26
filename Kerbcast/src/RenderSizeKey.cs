namespace Kerbcast
{
    public static class RenderSizeKey
    {
        // Width in the high 32 bits, height in the low 32 bits.
        public static long Pack(int width, int height)
        {
            // Casting height to uint stops a negative height's sign bits from overwriting the
            // width.
            return ((long)width << 32) | (uint)height;
        }

        public static int Width(long key) { return (int)(key >> 32); }

        public static int Height(long key) { return (int)(key & 0xffffffffL); }
    }
}
