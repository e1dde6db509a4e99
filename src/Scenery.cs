/*
 * Builds natural and man-made props (pines, round trees, jungle trees, boulders, bushes, cacti,
 * fences and struts) by adding boxes and prisms to a caller's PropBuilder. Each method places its
 * shapes relative to a ground point. Sizes scale from a height or size argument, and most shapes
 * are varied by draws from the caller's System.Random, so the same seed and the same order of
 * calls give the same shapes. The class keeps no state between calls apart from its read-only
 * palette.
 */
using UnityEngine;

namespace IxraTia
{
    // Natural forms built from boxes and prisms.
    public static class Scenery
    {
        public static readonly Color Bark = new Color(0.36f, 0.24f, 0.15f);
        public static readonly Color DarkBark = new Color(0.25f, 0.17f, 0.11f);
        public static readonly Color PineGreen = new Color(0.12f, 0.33f, 0.18f);
        public static readonly Color LeafGreen = new Color(0.22f, 0.50f, 0.2f);
        public static readonly Color JungleGreen = new Color(0.10f, 0.42f, 0.16f);
        public static readonly Color JungleLight = new Color(0.30f, 0.60f, 0.18f);
        public static readonly Color Stone = new Color(0.50f, 0.50f, 0.52f);
        public static readonly Color DarkStone = new Color(0.36f, 0.36f, 0.38f);
        public static readonly Color Snow = new Color(0.93f, 0.95f, 0.98f);
        public static readonly Color Wood = new Color(0.55f, 0.38f, 0.22f);
        public static readonly Color Steel = new Color(0.45f, 0.48f, 0.52f);

        /// <summary>
        /// Maps NextDouble's [0,1) onto [a,b); for example, a=2 and b=6 with a draw of 0.5 gives 4.
        /// If b is below a, the result falls in (b,a] instead.
        /// </summary>
        static float Range(System.Random rng, float a, float b) => a + (float)rng.NextDouble() * (b - a);
        /// <summary>
        /// Turns only about the vertical axis, so yawed shapes stay upright.
        /// </summary>
        static Quaternion Yaw(System.Random rng) => Quaternion.Euler(0f, Range(rng, 0f, 360f), 0f);

        // Conifer: trunk plus stacked tapering boughs.
        public static void Pine(PropBuilder p, Vector3 ground, float height, System.Random rng,
                                bool snowy = false, Color? needles = null)
        {
            var leaf = needles ?? PineGreen;
            // The trunk starts one unit below the ground point, and the extra 1f added to its
            // length makes up for that drop.
            p.Prism(ground + Vector3.down, height * 0.30f + 1f, height * 0.045f, Bark, 6);
            var width = height * 0.30f;
            // Three tiers: t=0,1,2 give bases at 22%, 44% and 66% of height, and widths of 100%,
            // 75% and 50% of width. With height 10 the bases are at 2.2, 4.4 and 6.6, and the
            // widths are 3, 2.25 and 1.5.
            for (int t = 0; t < 3; t++)
            {
                float y = height * (0.22f + t * 0.22f);
                float w = width * (1f - t * 0.25f);
                // Only the bottom tier (t == 0) passes true as the final flag.
                p.Prism(ground + Vector3.up * y, height * 0.38f, w, leaf, 7, 0.05f, t == 0);
                // Each snow cap sits 28% of height above its tier's base and is 28% of that tier's
                // width.
                if (snowy) p.Prism(ground + Vector3.up * (y + height * 0.28f), height * 0.1f, w * 0.28f, Snow, 7, 0.04f, false);
            }
        }

        // Round tree: overlapping blobs around a trunk.
        public static void Leafy(PropBuilder p, Vector3 ground, float height, System.Random rng, Color leaves, Color? second = null)
        {
            p.Prism(ground + Vector3.down, height * 0.55f + 1f, height * 0.06f, Bark, 6);
            // Next(0,3) yields 0 to 2, so a tree gets 3 to 5 blobs.
            int blobs = 3 + rng.Next(0, 3);
            for (int b = 0; b < blobs; b++)
            {
                float size = height * Range(rng, 0.32f, 0.5f);
                // Blobs spread up to ±18% of height sideways and sit 55% to 85% of height up.
                var offset = new Vector3(Range(rng, -1, 1) * height * 0.18f, height * Range(rng, 0.55f, 0.85f), Range(rng, -1, 1) * height * 0.18f);
                // Blob colours alternate: odd blobs use second when it is given. Only the first
                // blob passes true as the final flag.
                p.Box(ground + offset, Yaw(rng), new Vector3(size, size * 0.75f, size), (b % 2 == 0 || second == null) ? leaves : second.Value, b == 0);
            }
        }

        // Jungle tangle: splayed buttress trunk with drooping flat sheets.
        public static void Jungle(PropBuilder p, Vector3 ground, float height, System.Random rng)
        {
            // The trunk girth is drawn from 0.45 to 0.75 and does not depend on height. The trunk
            // starts two units underground, and its length is padded by the same amount.
            p.Prism(ground + Vector3.down * 2f, height + 2f, Range(rng, 0.45f, 0.75f), DarkBark, 7, 0.35f);
            for (int b = 0; b < 3; b++)
            {
                // Three buttress slabs sit 120° apart with ±20° jitter. Each is pushed 0.9 out
                // from the trunk and tilted 35° about its own x axis.
                var rot = Quaternion.Euler(0f, b * 120f + Range(rng, -20f, 20f), 0f);
                p.Box(ground + rot * new Vector3(0f, 0.6f, 0.9f), rot * Quaternion.Euler(-35f, 0f, 0f),
                      new Vector3(0.3f, 1.6f, 1.6f), DarkBark);
            }
            // The canopy spread is 7 to 11 units. Four sheets around the top alternate the two
            // jungle greens.
            float spread = Range(rng, 7f, 11f);
            var top = ground + Vector3.up * height;
            for (int f = 0; f < 4; f++)
            {
                var offset = new Vector3(Range(rng, -0.4f, 0.4f) * spread, Range(rng, -1.2f, 1.2f), Range(rng, -0.4f, 0.4f) * spread);
                p.Box(top + offset, Yaw(rng), new Vector3(spread * Range(rng, 0.5f, 0.8f), Range(rng, 1.4f, 2.4f), spread * Range(rng, 0.5f, 0.8f)),
                      f % 2 == 0 ? JungleGreen : JungleLight);
            }
            // Next(2,6) gives 2 to 5 hanging strands.
            int drapes = rng.Next(2, 6);
            for (int d = 0; d < drapes; d++)
            {
                // The upper bound is min(6, height-4). Height 12 gives lengths of 2 to 6, and
                // height 7 gives 2 to 3. Below height 6 the bound drops under 2, so Range returns
                // a value between that bound and 2.
                float len = Range(rng, 2f, Mathf.Min(6f, height - 4f));
                // The strand's centre sits 1 + len/2 below top, so its upper end lies one unit
                // under the canopy centre height.
                var hang = top + new Vector3(Range(rng, -0.4f, 0.4f) * spread, -1f - len * 0.5f, Range(rng, -0.4f, 0.4f) * spread);
                p.Box(hang, Quaternion.identity, new Vector3(0.12f, len, 0.12f), JungleLight);
            }
        }

        // Boulders: lumpy irregular stones, optionally snow-capped.
        public static void Rock(PropBuilder p, Vector3 ground, float size, System.Random rng, Color? color = null, bool snowCap = false)
        {
            var tone = color ?? Stone;
            // Next(0,3) gives 2 to 4 lumps.
            int lumps = 2 + rng.Next(0, 3);
            for (int l = 0; l < lumps; l++)
            {
                float s = size * Range(rng, 0.55f, 1f);
                var off = new Vector3(Range(rng, -0.35f, 0.35f) * size, s * 0.3f, Range(rng, -0.35f, 0.35f) * size);
                var rot = Quaternion.Euler(Range(rng, -18, 18), Range(rng, 0, 360), Range(rng, -18, 18));
                // Only the first lump uses the base tone and passes true. The others are blended
                // 35% toward DarkStone.
                p.Box(ground + off, rot, new Vector3(s, s * Range(rng, 0.55f, 0.9f), s * Range(rng, 0.8f, 1.2f)),
                      l == 0 ? tone : Color.Lerp(tone, DarkStone, 0.35f), l == 0);
                // The snow slab shares the first lump's rotation and sits just above its centre.
                if (snowCap && l == 0)
                    p.Box(ground + off + Vector3.up * s * 0.32f, rot, new Vector3(s * 0.9f, s * 0.15f, s * 1.05f), Snow);
            }
        }

        public static void Bush(PropBuilder p, Vector3 ground, float size, System.Random rng, Color color)
        {
            p.Prism(ground + Vector3.down * 0.2f, size, size * 0.8f, color, 6, size * 0.2f, false);
        }

        // Saguaro cactus: squat trunk plus armed-out branches.
        public static void Cactus(PropBuilder p, Vector3 ground, float height, System.Random rng)
        {
            var green = new Color(0.25f, 0.5f, 0.25f);
            float girth = height * 0.08f;
            p.Prism(ground + Vector3.down * 0.5f, height + 0.5f, girth, green, 6, -1f);
            // One or two arms. Each arm gets its own random yaw, so the ±side flip does not force
            // the two arms onto opposite sides.
            int arms = 1 + rng.Next(0, 2);
            for (int a = 0; a < arms; a++)
            {
                float side = a == 0 ? 1f : -1f;
                var rot = Quaternion.Euler(0f, Range(rng, 0f, 360f), 0f);
                float armHeight = height * Range(rng, 0.35f, 0.6f);
                float reach = height * 0.22f;
                float upLen = height * Range(rng, 0.2f, 0.32f);
                var baseAt = ground + Vector3.up * armHeight;
                // A horizontal box reaches out from the trunk, centred half the reach away. An
                // upright prism then starts at the arm's tip, 0.8 girth lower.
                p.Box(baseAt + rot * new Vector3(side * reach * 0.5f, 0f, 0f), rot,
                      new Vector3(reach, girth * 1.6f, girth * 1.6f), green);
                p.Prism(baseAt + rot * new Vector3(side * reach, -girth * 0.8f, 0f), upLen, girth * 0.8f, green, 6, -1f, false);
            }
        }

        // Fence run along a ground-following edge: posts and two rails.
        public static void Fence(PropBuilder p, Vector3 a, Vector3 b, Color color, float height = 1.2f, float postEvery = 3f)
        {
            var run = b - a;
            float length = run.magnitude;
            // Runs shorter than 0.1 add nothing.
            if (length < 0.1f) return;
            // The posts face along the horizontal part of the run, so they stand upright on
            // slopes. For a purely vertical run the normalized vector is zero, and Vector3.forward
            // is used instead.
            var rot = Quaternion.LookRotation(new Vector3(run.x, 0f, run.z).normalized == Vector3.zero ? Vector3.forward : new Vector3(run.x, 0f, run.z).normalized);
            // Length 10 with postEvery 3 rounds 3.33 to 3 segments, giving 4 posts at fractions 0,
            // 1/3, 2/3 and 1. The minimum of one segment still gives a post at each end.
            int posts = Mathf.Max(1, Mathf.RoundToInt(length / postEvery));
            for (int k = 0; k <= posts; k++)
            {
                var at = Vector3.Lerp(a, b, k / (float)posts);
                // Centre at height/2 - 0.3 with size height + 0.6, so each post spans from 0.6
                // below the line to height above it.
                p.Box(at + Vector3.up * (height * 0.5f - 0.3f), rot, new Vector3(0.18f, height + 0.6f, 0.18f), color);
            }
            var mid = (a + b) * 0.5f;
            // The rails use the full 3D direction, so they follow the slope from a to b at 80% and
            // 40% of the post height.
            var along = Quaternion.LookRotation(run.normalized);
            p.Box(mid + Vector3.up * height * 0.8f, along, new Vector3(0.1f, 0.14f, length), color);
            p.Box(mid + Vector3.up * height * 0.4f, along, new Vector3(0.1f, 0.14f, length), color);
        }

        // Thin struts between two points: gantry legs, barriers, frameworks.
        public static void Beam(PropBuilder p, Vector3 a, Vector3 b, float thickness, Color color, bool collide = false)
        {
            var run = b - a;
            // Skips degenerate struts whose ends nearly coincide.
            if (run.sqrMagnitude < 0.0001f) return;
            // A nearly vertical strut uses forward as its up hint, because LookRotation cannot use
            // an up vector parallel to the look direction.
            var rot = Quaternion.LookRotation(run.normalized, Mathf.Abs(run.normalized.y) > 0.95f ? Vector3.forward : Vector3.up);
            // The box is centred at the midpoint, and its z size equals the distance, so it spans
            // exactly from a to b.
            p.Box((a + b) * 0.5f, rot, new Vector3(thickness, thickness, run.magnitude), color, collide);
        }
    }
}
