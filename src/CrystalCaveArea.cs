/*
 * Lays out a cave section of the course. Shape chains five segments whose two arcs bend opposite
 * ways, FloorHeight adds gentle noise bumps to the floor, and Props scatters glowing crystal
 * clusters, dull grey prisms and rock outcrops, then sets the area fog.
 */
using System;
using UnityEngine;

namespace IxraTia
{
    public class CrystalCaveArea : AreaModule
    {
        static readonly Color[] Glow =
        {
            new Color(0.35f, 0.75f, 1.0f),
            new Color(0.65f, 0.45f, 1.0f),
            new Color(0.3f, 1.0f, 0.8f),
            new Color(1.0f, 0.5f, 0.85f),
        };

        public override string Name => "Crystal cave";
        protected override float Widen => 100;
        protected override float BoundaryHeight => 40;
        protected override Color FloorPaint => Nature.RockPaint;
        protected override Color BoundaryPaint => Nature.RockPaint;
        public override Color[] WallColors => new[] { new Color(0.4f, 0.45f, 0.55f), new Color(0.6f, 0.4f, 0.9f) };

        protected override void Shape(PathBuilder path, System.Random rng, float width)
        {
            float side = Side(rng);
            // Both arcs draw their own magnitude but share the sign from side, with the second
            // negated, so the path swings out and then back in an S-bend.
            path.Straight(Range(rng, 110, 150), width)
                .Arc(Range(rng, 120, 160), Range(rng, 55, 80) * side, width)
                .Straight(Range(rng, 70, 100), width)
                .Arc(Range(rng, 120, 160), -Range(rng, 55, 80) * side, width)
                .Straight(Range(rng, 110, 150), width);
        }

        protected override float FloorHeight(CourseData c, GroundQuery q)
            => (Mathf.PerlinNoise(q.Point.x * 0.06f + 20, q.Point.y * 0.06f) - 0.45f) * 5;

        protected override void Props(ModuleSite site, PropBuilder props, MeshBuild rocks)
        {
            var rng = site.Random;
            foreach (var p in Spots(site, 260, 10, 4))
            {
                var glow = Glow[rng.Next(Glow.Length)];
                float h = site.Range(5, 18);
                props.Prism(p, h, site.Range(1.2f, 2.6f), glow, 6, 0.05f);
                // rng.Next's upper bound is exclusive, so each cluster gets 3, 4 or 5 satellite
                // crystals.
                int n = rng.Next(3, 6);
                for (int i = 0; i < n; i++)
                {
                    // Satellites are spread evenly round the main crystal, with up to 0.3 radians
                    // of jitter; with n = 4 the base angles are 0, 1.57, 3.14 and 4.71.
                    float a = (float)i / n * 6.283f + site.Range(-0.3f, 0.3f);
                    var q = p + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * site.Range(1.2f, 2.4f);
                    // Each satellite sits 0.2 lower than the main crystal, is 30 to 65 percent of
                    // its height, and draws its own colour from Glow.
                    props.Prism(q - Vector3.up * 0.2f, h * site.Range(0.3f, 0.65f),
                        site.Range(0.7f, 1.5f), Glow[rng.Next(Glow.Length)], 6, 0.04f);
                }
                if (rng.NextDouble() < 0.4)
                    Nature.Outcrop(rocks, p + new Vector3(site.Range(-3, 3), 0, site.Range(-3, 3)),
                        site.Range(1.5f, 3.5f), rng, Nature.RockPaint);
            }

            foreach (var p in Spots(site, 120, 8, 4))
                props.Prism(p, site.Range(3, 10), site.Range(1.2f, 3),
                    new Color(0.30f, 0.30f, 0.36f), 7, 0.1f);

            AreaFog(site, new Color(0.25f, 0.30f, 0.50f), 0.007f);
        }
    }
}
