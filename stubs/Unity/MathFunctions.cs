// Part of a stand-in for Unity's engine, written for IxraTia from what the game calls. This is not Unity.
// Mathf: the engine's float maths.
using System;

namespace UnityEngine
{
    /// <summary>Float maths in degrees and radians, with the game-friendly helpers Unity scripts expect.</summary>
    public static class Mathf
    {
        /// <summary>The ratio of a circle's circumference to its diameter.</summary>
        public const float PI = MathF.PI;

        /// <summary>Multiply degrees by this to get radians.</summary>
        public const float Deg2Rad = MathF.PI / 180f;

        /// <summary>Multiply radians by this to get degrees.</summary>
        public const float Rad2Deg = 180f / MathF.PI;

        /// <summary>The smallest positive float.</summary>
        public const float Epsilon = float.Epsilon;

        /// <summary>Sine of an angle in radians.</summary>
        public static float Sin(float f) => MathF.Sin(f);

        /// <summary>Cosine of an angle in radians.</summary>
        public static float Cos(float f) => MathF.Cos(f);

        /// <summary>Tangent of an angle in radians.</summary>
        public static float Tan(float f) => MathF.Tan(f);

        /// <summary>Arc-sine, in radians.</summary>
        public static float Asin(float f) => MathF.Asin(f);

        /// <summary>Arc-cosine, in radians.</summary>
        public static float Acos(float f) => MathF.Acos(f);

        /// <summary>Arc-tangent, in radians.</summary>
        public static float Atan(float f) => MathF.Atan(f);

        /// <summary>The angle in radians of the point (x, y), given as (y, x).</summary>
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);

        /// <summary>Square root.</summary>
        public static float Sqrt(float f) => MathF.Sqrt(f);

        /// <summary>f raised to the power p.</summary>
        public static float Pow(float f, float p) => MathF.Pow(f, p);

        /// <summary>e raised to the power.</summary>
        public static float Exp(float power) => MathF.Exp(power);

        /// <summary>Absolute value.</summary>
        public static float Abs(float f) => MathF.Abs(f);

        /// <summary>Absolute value.</summary>
        public static int Abs(int value) => Math.Abs(value);

        /// <summary>1 for zero or more, -1 below zero.</summary>
        public static float Sign(float f) => f >= 0f ? 1f : -1f;

        /// <summary>The smaller of two values.</summary>
        public static float Min(float a, float b) => a < b ? a : b;

        /// <summary>The smaller of two values.</summary>
        public static int Min(int a, int b) => a < b ? a : b;

        /// <summary>The smallest of the values; 0 when there are none.</summary>
        public static float Min(params float[] values)
        {
            if (values.Length == 0)
            {
                return 0f;
            }
            float m = values[0];
            for (int i = 1; i < values.Length; i++)
            {
                if (values[i] < m)
                {
                    m = values[i];
                }
            }
            return m;
        }

        /// <summary>The larger of two values.</summary>
        public static float Max(float a, float b) => a > b ? a : b;

        /// <summary>The larger of two values.</summary>
        public static int Max(int a, int b) => a > b ? a : b;

        /// <summary>value held to min..max.</summary>
        public static float Clamp(float value, float min, float max)
        {
            if (value < min)
            {
                return min;
            }
            return value > max ? max : value;
        }

        /// <summary>value held to min..max.</summary>
        public static int Clamp(int value, int min, int max)
        {
            if (value < min)
            {
                return min;
            }
            return value > max ? max : value;
        }

        /// <summary>value held to 0..1.</summary>
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);

        /// <summary>Rounds down.</summary>
        public static float Floor(float f) => MathF.Floor(f);

        /// <summary>Rounds up.</summary>
        public static float Ceil(float f) => MathF.Ceiling(f);

        /// <summary>Rounds to the nearest whole number; a half goes to the even neighbour.</summary>
        public static float Round(float f) => MathF.Round(f);

        /// <summary>Rounds down to an int.</summary>
        public static int FloorToInt(float f) => (int)MathF.Floor(f);

        /// <summary>Rounds up to an int.</summary>
        public static int CeilToInt(float f) => (int)MathF.Ceiling(f);

        /// <summary>Rounds to the nearest int; a half goes to the even neighbour.</summary>
        public static int RoundToInt(float f) => (int)MathF.Round(f);

        /// <summary>Interpolates from a to b, with t held to 0..1.</summary>
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);

        /// <summary>Where value lies between a and b, as 0..1; 0 when a equals b.</summary>
        public static float InverseLerp(float a, float b, float value) => a != b ? Clamp01((value - a) / (b - a)) : 0f;

        /// <summary>Interpolates between angles in degrees the short way round, with t held to 0..1.</summary>
        public static float LerpAngle(float a, float b, float t)
        {
            // The difference is wrapped to -180..180 first, so 350 to 10 goes up through 360, not down.
            float delta = Repeat(b - a, 360f);
            if (delta > 180f)
            {
                delta -= 360f;
            }
            return a + delta * Clamp01(t);
        }

        /// <summary>Eases from from to to with a smooth start and finish, with t held to 0..1.</summary>
        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = t * t * (3f - 2f * t);
            return from + (to - from) * t;
        }

        /// <summary>Moves current towards target by at most maxDelta, never past it.</summary>
        public static float MoveTowards(float current, float target, float maxDelta)
        {
            if (MathF.Abs(target - current) <= maxDelta)
            {
                return target;
            }
            return current + Sign(target - current) * maxDelta;
        }

        /// <summary>t wrapped into 0..length, continuing upwards for negative t (unlike %).</summary>
        public static float Repeat(float t, float length) => Clamp(t - MathF.Floor(t / length) * length, 0f, length);

        /// <summary>t bounced back and forth between 0 and length.</summary>
        public static float PingPong(float t, float length)
        {
            t = Repeat(t, length * 2f);
            return length - MathF.Abs(t - length);
        }

        /// <summary>True when two floats differ only by rounding error.</summary>
        public static bool Approximately(float a, float b)
        {
            // A relative tolerance for large values, and a small absolute one so values near zero can match.
            float tolerance = MathF.Max(1e-6f * MathF.Max(MathF.Abs(a), MathF.Abs(b)), Epsilon * 8f);
            return MathF.Abs(b - a) < tolerance;
        }

        /// <summary>Smooth 2D gradient noise in 0..1, repeating every 256 units; 0.5 at whole-number points.</summary>
        public static float PerlinNoise(float x, float y)
        {
            float fx = MathF.Floor(x);
            float fy = MathF.Floor(y);
            int ix = (int)fx;
            int iy = (int)fy;
            float dx = x - fx;
            float dy = y - fy;

            float n00 = Gradient(ix, iy, dx, dy);
            float n10 = Gradient(ix + 1, iy, dx - 1f, dy);
            float n01 = Gradient(ix, iy + 1, dx, dy - 1f);
            float n11 = Gradient(ix + 1, iy + 1, dx - 1f, dy - 1f);

            float u = Fade(dx);
            float v = Fade(dy);
            float nx0 = n00 + (n10 - n00) * u;
            float nx1 = n01 + (n11 - n01) * u;
            float n = nx0 + (nx1 - nx0) * v;

            // With the gradients below the sum stays within -1..1, so this maps it onto 0..1;
            // the clamp only guards against rounding.
            return Clamp01(0.5f + 0.5f * n);
        }

        /// <summary>The noise lattice's shuffle of 0..255, twice over so two lookups need no wrap.</summary>
        private static readonly int[] Lattice = MakeLattice();

        /// <summary>Shuffles 0..255 with a fixed seed, so the noise is the same on every run.</summary>
        private static int[] MakeLattice()
        {
            int[] p = new int[512];
            for (int i = 0; i < 256; i++)
            {
                p[i] = i;
            }
            uint state = 0x1D872B41u;
            for (int i = 255; i > 0; i--)
            {
                // A 32-bit LCG is plenty for a one-off shuffle.
                state = state * 1664525u + 1013904223u;
                int j = (int)((state >> 8) % (uint)(i + 1));
                (p[i], p[j]) = (p[j], p[i]);
            }
            for (int i = 0; i < 256; i++)
            {
                p[256 + i] = p[i];
            }
            return p;
        }

        /// <summary>The lattice point's gradient dotted with the offset (dx, dy) from it.</summary>
        private static float Gradient(int ix, int iy, float dx, float dy)
        {
            int h = Lattice[Lattice[ix & 255] + (iy & 255)] & 7;
            // Diagonals and axes only: with these the sum below can never leave -1..1.
            switch (h)
            {
                case 0: return dx + dy;
                case 1: return -dx + dy;
                case 2: return dx - dy;
                case 3: return -dx - dy;
                case 4: return dx;
                case 5: return -dx;
                case 6: return dy;
                default: return -dy;
            }
        }

        /// <summary>6t^5 - 15t^4 + 10t^3, which makes the noise smooth across lattice lines.</summary>
        private static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);
    }
}
