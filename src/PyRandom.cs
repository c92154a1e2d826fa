using System;

namespace IxdeTor
{
    /// <summary>
    /// The random numbers of Python's random.Random(seed) for a seed below 2^32: the Mersenne
    /// Twister seeded through init_by_array, and randrange drawing getrandbits until the value fits.
    /// IntroHook draws its instance IDs with it, so one seed always gives the same IDs.
    /// </summary>
    internal sealed class PyRandom
    {
        readonly uint[] mt = new uint[624];
        int index = 624;

        public PyRandom(uint seed)
        {
            mt[0] = 19650218u;
            for (int i = 1; i < 624; i++) mt[i] = 1812433253u * (mt[i - 1] ^ (mt[i - 1] >> 30)) + (uint)i;
            // init_by_array with the one-word key [seed]
            int j = 1, n = 0;
            for (int k = 624; k > 0; k--)
            {
                mt[j] = (mt[j] ^ ((mt[j - 1] ^ (mt[j - 1] >> 30)) * 1664525u)) + seed + (uint)n;
                j++; n = 0;
                if (j >= 624) { mt[0] = mt[623]; j = 1; }
            }
            for (int k = 623; k > 0; k--)
            {
                mt[j] = (mt[j] ^ ((mt[j - 1] ^ (mt[j - 1] >> 30)) * 1566083941u)) - (uint)j;
                j++;
                if (j >= 624) { mt[0] = mt[623]; j = 1; }
            }
            mt[0] = 0x80000000u;
        }

        uint Next()
        {
            if (index >= 624)
            {
                for (int i = 0; i < 624; i++)
                {
                    uint y = (mt[i] & 0x80000000u) | (mt[(i + 1) % 624] & 0x7fffffffu);
                    mt[i] = mt[(i + 397) % 624] ^ (y >> 1) ^ ((y & 1) != 0 ? 0x9908b0dfu : 0u);
                }
                index = 0;
            }
            uint x = mt[index++];
            x ^= x >> 11;
            x ^= (x << 7) & 0x9d2c5680u;
            x ^= (x << 15) & 0xefc60000u;
            return x ^ (x >> 18);
        }

        /// <summary>A number from start up to, not including, stop (stop - start below 2^32).</summary>
        public long RandRange(long start, long stop)
        {
            ulong width = (ulong)(stop - start);
            int bits = 64 - System.Numerics.BitOperations.LeadingZeroCount(width);
            ulong r;
            do r = Next() >> (32 - bits); while (r >= width);
            return start + (long)r;
        }
    }
}
