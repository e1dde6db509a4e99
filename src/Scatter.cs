/*
 * Turns colours into materials and holds two shared building loops. Surfaces maps each registered
 * colour to a surface kind, with Paint as the default. It builds one material per kind and colour
 * from a base material, adding that kind's textures and mean colour, and caches both the textures
 * and the materials. ModuleScatter walks both roadsides, picking jittered spots away from roads
 * and tunnels, and also finds a placement's middle sample. Cliffs builds a noisy rock wall on each
 * side of the road from rings of vertices, stitching neighbouring rings together and breaking the
 * wall wherever it is too low, in a tunnel or near another road.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Random = System.Random;

namespace IxraTia
{
    public static class Surfaces
    {
        private static Material baseMaterial;
        /// <summary>
        /// Keyed by Color32, so colours that match after 8-bit rounding share one material.
        /// </summary>
        private static readonly Dictionary<(SurfaceKind kind, Color32 color), Material> materials = new Dictionary<(SurfaceKind, Color32), Material>();
        private static readonly Dictionary<SurfaceKind, (Texture2D albedo, Texture2D normal, Texture2D mask, Vector4 mean)> sets =
            new Dictionary<SurfaceKind, (Texture2D, Texture2D, Texture2D, Vector4)>();
        /// <summary>
        /// Holds the colour-to-kind registrations; the static constructor below and module
        /// constructors such as GlassTunnelModule's fill it.
        /// </summary>
        private static readonly Dictionary<Color32, SurfaceKind> byColor = new Dictionary<Color32, SurfaceKind>();
        private static Dictionary<string, Vector4> means;

        static Surfaces()
        {
            Register(Scenery.Bark, SurfaceKind.Bark);
            Register(Scenery.DarkBark, SurfaceKind.Bark);
            Register(Scenery.PineGreen, SurfaceKind.Needles);
            Register(Scenery.LeafGreen, SurfaceKind.Leaves);
            Register(Scenery.JungleGreen, SurfaceKind.Leaves);
            Register(Scenery.JungleLight, SurfaceKind.Leaves);
            Register(Scenery.Stone, SurfaceKind.Stone);
            Register(Scenery.DarkStone, SurfaceKind.Stone);
            Register(Scenery.Snow, SurfaceKind.Snow);
            Register(Scenery.Wood, SurfaceKind.Wood);
            Register(Scenery.Steel, SurfaceKind.Galvanized);
            Register(new Color(0.25f, 0.5f, 0.25f), SurfaceKind.Leaves);
            Register(new Color(0.45f, 0.45f, 0.25f), SurfaceKind.Leaves);
            Register(new Color(0.2f, 0.36f, 0.16f), SurfaceKind.Leaves);
            Register(new Color(0.45f, 0.47f, 0.46f), SurfaceKind.Concrete);
            Register(new Color(0.62f, 0.62f, 0.6f), SurfaceKind.Concrete);
            Register(CourseBuilder.WallRed, SurfaceKind.Wall);
            Register(CourseBuilder.WallWhite, SurfaceKind.Wall);
            Register(CourseBuilder.WallBrown, SurfaceKind.Wood);
            Register(CourseBuilder.WallSand, SurfaceKind.Straw);
            Register(CourseBuilder.GateGrey, SurfaceKind.Galvanized);
        }

        /// <summary>
        /// A later registration of the same colour replaces the earlier kind.
        /// </summary>
        public static void Register(Color color, SurfaceKind kind) => byColor[color] = kind;
        /// <summary>
        /// Colours never registered get SurfaceKind.Paint.
        /// </summary>
        public static SurfaceKind KindOf(Color color) => byColor.TryGetValue(color, out var kind) ? kind : SurfaceKind.Paint;
        public static Material For(Color color) => For(KindOf(color), color);

        public static Material For(SurfaceKind kind, Color color)
        {
            var key = (kind, (Color32)color);
            // The Unity object truth test means a destroyed cached material is rebuilt rather than
            // returned.
            if (materials.TryGetValue(key, out var cached) && cached) return cached;
            if (!baseMaterial) baseMaterial = Resources.Load<Material>("IxraTia/Surface");
            // Without the base resource, the BlockVisuals material is returned and nothing is
            // cached. The load is tried again on the next call.
            if (!baseMaterial) return BlockVisuals.ForColor(color);

            var set = Set(kind);
            var material = new Material(baseMaterial)
            {
                name = $"{kind} {ColorUtility.ToHtmlStringRGB(color)}",
                enableInstancing = true,
            };
            material.SetColor("_BaseColor", color);
            if (set.albedo) material.SetTexture("_BaseMap", set.albedo);
            if (set.normal) material.SetTexture("_BumpMap", set.normal);
            if (set.mask) material.SetTexture("_MaskMap", set.mask);
            material.SetVector("_AlbedoMean", set.mean);
            material.SetFloat("_Tile", Tile(kind));
            // Galvanized gets 0.6, Corrugated 0.25 and every other kind 0.
            material.SetFloat("_Metallic", kind == SurfaceKind.Galvanized ? 0.6f : kind == SurfaceKind.Corrugated ? 0.25f : 0f);
            material.SetFloat("_BumpScale", kind == SurfaceKind.Paint || kind == SurfaceKind.Plastic ? 0.6f : 1f);
            materials[key] = material;
            return material;
        }

        /// <summary>Metres per repeat.</summary>
        private static float Tile(SurfaceKind kind)
        {
            switch (kind)
            {
                case SurfaceKind.Coral: return 1f;
                case SurfaceKind.Bark: case SurfaceKind.Fabric: case SurfaceKind.Straw: return 1.5f;
                case SurfaceKind.Wall: case SurfaceKind.Leaves: return 2.5f;
                case SurfaceKind.Concrete: case SurfaceKind.Stone: case SurfaceKind.Snow: return 3f;
                default: return 2f;
            }
        }

        private static (Texture2D albedo, Texture2D normal, Texture2D mask, Vector4 mean) Set(SurfaceKind kind)
        {
            // Textures and the mean are loaded once per kind and then reused.
            if (sets.TryGetValue(kind, out var cached)) return cached;
            string stem = kind.ToString().ToLowerInvariant();
            // The means table is read only once, the first time any kind needs it.
            if (means == null)
            {
                means = new Dictionary<string, Vector4>();
                var table = Resources.Load<TextAsset>("IxraTia/Surfaces/means");
                if (table)
                    foreach (string line in table.text.Split('\n'))
                    {
                        var bits = line.Trim().Split(' ');
                        // Each usable line holds a stem followed by three numbers, parsed with the
                        // invariant culture. The fourth component is set to 1. Shorter lines are
                        // skipped.
                        if (bits.Length >= 4)
                            means[bits[0]] = new Vector4(float.Parse(bits[1], CultureInfo.InvariantCulture),
                                float.Parse(bits[2], CultureInfo.InvariantCulture), float.Parse(bits[3], CultureInfo.InvariantCulture), 1f);
                    }
            }
            sets[kind] = (Resources.Load<Texture2D>($"IxraTia/Surfaces/{stem}_albedo"),
                Resources.Load<Texture2D>($"IxraTia/Surfaces/{stem}_normal"),
                Resources.Load<Texture2D>($"IxraTia/Surfaces/{stem}_mask"),
                means.TryGetValue(stem, out var mean) ? mean : Vector4.one);
            return sets[kind];
        }
    }

    /// <summary>The shared beside-the-road scatter loops, and the props that go with them.</summary>
    internal static class ModuleScatter
    {
        /// <summary>Spots down each roadside; <paramref name="place"/> gets the spot and which side.</summary>
        public static void Beside(ModuleSite site, float every, float near, float far,
            Action<Vector3, float> place, float margin = 2f)
        {
            // s steps in samples, half of every at a time. With every = 10, spots are tried near
            // samples 0, 5, 10 and so on, on both sides.
            float interval = every / 2f;
            for (float s = 0f; s < site.SampleCount; s += interval)
                foreach (float side in new[] { -1f, 1f })
                {
                    // Each side gets its own jitter of up to half a step, clamped to a valid
                    // sample. With a step of 5, the sample for s = 10 lies between 7.5 and 12.5
                    // before rounding.
                    int k = Mathf.Clamp(Mathf.RoundToInt(s + site.Range(-interval * 0.5f, interval * 0.5f)), 0, site.SampleCount - 1);
                    if (site.InTunnel(k)) continue;
                    // Distance from the centre line is the half width plus 0.5 m plus a random
                    // value in near to far.
                    float distance = site.Half(k) + 0.5f + site.Range(near, far);
                    Vector3 spot = site.Beside(k, side * distance);
                    // Rejects spots within margin of another road or within half of margin of any
                    // road.
                    if (site.NearOtherRoad(spot, margin) || site.NearAnyRoad(spot, margin * 0.5f)) continue;
                    place(spot, side);
                }
        }

        /// <summary>The middle sample of a placement.</summary>
        public static int Middle(CourseData c, CourseData.Placement p) => c.Wrap(p.From + c.Wrap(p.To - p.From) / 2);
    }

    /// <summary>Rough rock walls down both sides of the road, with a lip along the top.</summary>
    internal static class Cliffs
    {
        /// <summary>
        /// For each side, a ring of vertices is built at every sample. The ring is joined to the
        /// previous one only when both exist, so skipped samples leave gaps.
        /// </summary>
        public static void Walls(ModuleSite site, MeshBuild m, Func<int, float> height, float lipDepth, Func<float, Color> paint, Color top)
        {
            CourseData c = site.Course;
            float margin = 0.5f;
            int n = site.SampleCount;
            foreach (float side in new[] { -1f, 1f })
            {
                int[] previous = null;
                for (int k = 0; k < n; k++)
                {
                    float h = height(k);
                    int i = site.At(k);
                    // A height under 1 m, a tunnel sample, or another road within 1 m of a point 8
                    // m beyond the wall base ends the current strip.
                    if (h < 1f || site.InTunnel(k) || site.NearOtherRoad(site.Point(k, side * (site.Half(k) + margin + 8f), 0f), 1f))
                    {
                        previous = null;
                        continue;
                    }

                    int[] ring = new int[11];
                    // Faces the road: on the right side (+1) the normal is −Right.
                    Vector3 normal = -side * c.Right(i);
                    Vector3 at = site.Point(k, 0f, 0f);
                    for (int q = 0; q <= 9; q++)
                    {
                        float t = q / 9f;
                        float y = -1.5f + t * (h + 1.5f);
                        float noise = Mathf.PerlinNoise(at.x * 0.09f + q * 0.61f, at.z * 0.09f + side * 13f);
                        // The base vertex sits at the margin. Higher vertices lean back by 0.8 +
                        // 3.5t and add noise of ±2 m, so the face slopes away from the road.
                        float inset = q == 0 ? 0f : 0.8f + t * 3.5f + (noise - 0.5f) * 4f;
                        ring[q] = m.Vertex(site.Point(k, side * (site.Half(k) + margin + inset), y), normal, Vector2.zero, paint(y));
                    }
                    // The eleventh vertex is the lip, lipDepth out from the road edge and 0.5 m
                    // below the top. It has an upward normal and the top colour.
                    ring[10] = m.Vertex(site.Point(k, side * (site.Half(k) + margin + lipDepth), h - 0.5f), Vector3.up, Vector2.zero, top);

                    if (previous != null)
                        for (int q = 0; q <= 9; q++)
                            m.TriFacing(previous[q], ring[q], ring[q + 1], previous[q + 1], q == 9 ? Vector3.up : normal);
                    previous = ring;
                }
            }
        }
    }
}
