using UnityEngine;

namespace IxraTia
{
    // A bump added to the ground. Lift() is the height it contributes at a world
    // position. The world is built in layers — every module adds its own.
    public struct TerrainFeature
    {
        public Vector2 Center;
        public float Radius;
        public float Height;
        public float Clearance;   // how thick the ground is underneath
        public float Flat;        // fraction of the radius left dead flat at the top
        public float Rough;
        public float Seed;
        public bool Basin;        // flatten to a level plateau instead of adding
        public float BasinY;

        public float Lift(float x, float z)
        {
            // A basin never adds height through Lift, whatever its Height.
            if (Basin) return 0f;

            float shape = Shape(x, z);
            if (shape <= 0f) return 0f;

            // Two octaves of noise: broad shapes plus small detail. Varied, but
            // never so craggy that you can't see where you're going.
            float n1 = Mathf.PerlinNoise(x * 0.018f + Seed, z * 0.018f - Seed) - 0.5f;
            float n2 = Mathf.PerlinNoise(x * 0.060f - Seed, z * 0.060f + Seed) - 0.5f;
            // Each noise term lies in about -0.5..0.5, so jitter stays within about 1 ± 0.9 ×
            // Rough; with Rough 1 a bump swings between a tenth and nearly twice its Height.
            float jitter = 1f + Rough * (n1 * 1.3f + n2 * 0.5f);

            // The 1.25 power drops the shoulders a little below the eased curve: a shape of 0.5
            // gives 0.42 of Height before jitter.
            return Height * Mathf.Pow(shape, 1.25f) * jitter;
        }

        // 0..1 falloff out to the edge, eased.
        public float Shape(float x, float z)
        {
            float d = Vector2.Distance(Center, new Vector2(x, z));
            if (d >= Radius) return 0f;

            // Dead flat across the inner part, then a span to fall away over.
            float t = 1f - Mathf.InverseLerp(Flat * Radius, Radius, d);
            // Smoothstep has zero slope at both ends, so there is no crease at the plateau edge or
            // where the bump meets the ground.
            return t * t * (3f - 2f * t);
        }
    }
}
