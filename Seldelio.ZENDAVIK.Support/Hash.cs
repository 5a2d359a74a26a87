namespace Seldelio.ZENDAVIK.Support
{
    /// <summary>
    /// Hashes shared by the host and the target.
    /// </summary>
    public static class Hash
    {
        /// <summary>
        /// A 32-bit mixing hash of a seed, used to answer the target's challenges: each input bit
        /// changes about half the output bits, and the same seed always gives the same answer.
        /// </summary>
        public static int SimpleHash(int seed)
        {
            uint x = unchecked((uint)seed);
            x ^= x >> 16;
            x = unchecked(x * 0x7FEB352D);
            x ^= x >> 15;
            x = unchecked(x * 0x846CA68B);
            x ^= x >> 16;
            return unchecked((int)x);
        }
    }
}
