// Part of a stand-in for Unity's engine, written for IxraTia from what the game calls. This is not Unity.
// Random: the engine's shared random sequence.
using System;

namespace UnityEngine
{
    /// <summary>The engine's shared random numbers (one sequence for the whole program, main thread only).</summary>
    public static class Random
    {
        // xorshift128: small, fast and fully determined by its seed, which is what InitState promises.
        private static uint s0;
        private static uint s1;
        private static uint s2;
        private static uint s3;

        static Random()
        {
            // Like a fresh player, each run starts from a different seed unless InitState is called.
            InitState(Environment.TickCount ^ (int)(DateTime.UtcNow.Ticks >> 20));
        }

        /// <summary>Restarts the sequence from a seed, so the numbers that follow repeat for the same seed.</summary>
        public static void InitState(int seed)
        {
            // Each state word is spread from the seed with a Knuth multiplier; none may be zero together.
            s0 = (uint)seed;
            s1 = s0 * 1812433253u + 1u;
            s2 = s1 * 1812433253u + 1u;
            s3 = s2 * 1812433253u + 1u;
            if ((s0 | s1 | s2 | s3) == 0u)
            {
                s0 = 1u;
            }
        }

        /// <summary>A float from minInclusive to maxInclusive, both ends included.</summary>
        public static float Range(float minInclusive, float maxInclusive)
        {
            // 0..1 with both ends reachable, from the top 24 bits (a float's precision).
            float t = (Next() >> 8) / 16777215f;
            return minInclusive + (maxInclusive - minInclusive) * t;
        }

        /// <summary>An int from minInclusive up to but not including maxExclusive; minInclusive when the range is empty.</summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive)
            {
                return minInclusive;
            }
            ulong span = (ulong)((long)maxExclusive - minInclusive);
            // A 64-bit draw keeps the modulo bias below 2^-32 for any int range.
            ulong draw = ((ulong)Next() << 32) | Next();
            return (int)(minInclusive + (long)(draw % span));
        }

        /// <summary>The next 32 random bits.</summary>
        private static uint Next()
        {
            uint t = s0 ^ (s0 << 11);
            s0 = s1;
            s1 = s2;
            s2 = s3;
            s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
            return s3;
        }
    }
}
