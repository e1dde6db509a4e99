/*
 * Builds a harbor section. Shape lays a straight, a gentle arc and a straight. Props finds the run
 * of open samples and places a water strip, a quay edge with bollards, cranes and a moored ship on
 * one side, and a container yard, warehouses and lamps elsewhere. All placement is relative to
 * that open run, its midpoint sample and the signed multiplier b, so the layout stretches with the
 * length of the open run.
 */
using System;
using UnityEngine;

namespace IxraTia
{
    public class DocksArea : AreaModule
    {
        static readonly Color[] Palette =
        {
            new Color(0.72f, 0.20f, 0.16f),
            new Color(0.15f, 0.36f, 0.62f),
            new Color(0.88f, 0.62f, 0.12f),
            new Color(0.20f, 0.50f, 0.32f),
            new Color(0.78f, 0.78f, 0.74f),
            new Color(0.45f, 0.30f, 0.20f),
        };

        public override string Name => "Harbor";
        protected override float Widen => 130;
        protected override float BoundaryHeight => 8;
        protected override Color FloorPaint => Nature.RockPaint;
        protected override Color BoundaryPaint => Color.clear;
        protected override ModuleFlags NeckFlags => ModuleFlags.None;

        protected override void Shape(PathBuilder path, System.Random rng, float width)
        {
            float side = Side(rng);
            path.Straight(Range(rng, 150, 190), width)
                .Arc(Range(rng, 170, 210), Range(rng, 25, 40) * side, width)
                .Straight(Range(rng, 120, 160), width);
        }

        protected override void Props(ModuleSite site, PropBuilder props, MeshBuild rocks)
        {
            var c = site.Course;
            int n = site.SampleCount;
            // The pier spans from the first to the last open sample; closed samples between them
            // do not split it.
            int pierStart = -1;
            int pierEnd = -1;
            for (int k = 0; k < n; k++)
                if (IsOpen(site, k))
                {
                    if (pierStart < 0) pierStart = k;
                    pierEnd = k;
                }
            // With no open sample there is no pier, so nothing is placed.
            if (pierStart < 0) return;
            int mid = (pierStart + pierEnd) / 2;
            // Bias is negated and then multiplies every across offset, so its sign picks the pier
            // side; warehouses use -b to land on the other side.
            float b = Scenic.Bias(c, site.Placement, site.At(mid)) * -1f;
            var rng = site.Random;
            // The quay edge is 22 in from the half-width at the midpoint, and this single value is
            // used along the whole pier even where the half-width differs.
            float pierIn = site.Half(mid) - 22;

            Scenic.WaterStrip(props, site, pierStart, pierEnd, b * pierIn, b * (site.Half(mid) + 60),
                k => site.BaseHeight(k) + 0.12f, Scenic.Water);

            for (int k = pierStart; k < pierEnd; k += 4)
            {
                var post = site.OnGround(site.Point(k, b * (pierIn - 0.4f), 0));
                props.Box(post + Vector3.up * 0.2f, site.Facing(k),
                    new Vector3(1, 0.5f, 8.4f), new Color(0.30f, 0.30f, 0.32f));
                // Posts come every 4 samples, so this test puts a bollard on every third post, 1.4
                // in from it toward the course.
                if ((k - pierStart) % 12 == 0)
                    props.Prism(post - 1.4f * b * c.Right(site.At(k)), 0.7f, 0.35f,
                        new Color(0.15f, 0.15f, 0.15f), 8, 0.30f);
            }

            // Cranes start and stop 20 samples inside the pier and are 70 apart, so a pier
            // spanning 40 samples or fewer gets none.
            for (int k = pierStart + 20; k < pierEnd - 20; k += 70)
            {
                var spot = site.OnGround(site.Point(k, b * (pierIn - 3), 0));
                Scenic.Crane(props, spot, c.Tangents[site.At(k)],
                    c.Right(site.At(k)) * b, 24, 24);
            }

            // The ship lies 14 past the quay edge, over the water, aligned with the tangent at the
            // midpoint; the white block sits 38 back, and the five deck containers land at -16,
            // -4, 8, 20 and 32 along the tangent.
            var ship = site.Point(mid, b * (pierIn + 14), 0);
            var facing = Quaternion.LookRotation(c.Tangents[site.At(mid)], Vector3.up);
            float bh = site.BaseHeight(mid) + 0.12f;
            props.Box(new Vector3(ship.x, bh + 3, ship.z), facing,
                new Vector3(18, 8, 110), new Color(0.16f, 0.20f, 0.30f));
            props.Box(new Vector3(ship.x, bh + 7.5f, ship.z)
                    - c.Tangents[site.At(mid)] * 38, facing,
                new Vector3(14, 9, 18), new Color(0.9f, 0.9f, 0.9f));
            for (int k = -2; k <= 2; k++)
                Scenic.Container(props, new Vector3(ship.x, bh + 8.4f, ship.z)
                                        + c.Tangents[site.At(mid)] * (k * 12 + 8), facing, rng);

            for (int k = pierStart + 14; k < pierEnd - 14; k += 6)
            {
                float along = (k - pierStart) * 2f;
                // Rows come in bands of 44, the first 14 of each left empty; k - pierStart = 26
                // gives along 52, and 52 mod 44 = 8 is skipped, while 20 gives 40 and is kept.
                if (Mathf.Repeat(along, 44) < 14) continue;
                int localK = site.At(k);
                float ww = site.Half(k) - 6;
                for (float a = -ww; a < ww; a += 7.5f)
                {
                    // a runs across the whole width and the pier's side is skipped, so each yard
                    // column is laid once, on the side away from the pier.
                    float across = a;
                    if (b * across > 0) continue;
                    if (Mathf.Abs(across - c.Line[localK]) < 12) continue;
                    // Drops columns whose |a| / 7.5 falls within half a step of a multiple of 4,
                    // leaving lanes across the yard.
                    if (Mathf.Repeat(Mathf.Abs(a) / 7.5f, 4) < 0.5f) continue;
                    var s = site.OnGround(site.Point(k, across, 0));
                    if (site.NearOtherRoad(s, 2)) continue;
                    if (rng.NextDouble() < 0.18) continue;
                    // Stacks are 1 to 3 high; centres at 1.3, 3.9 and 6.5 set each 2.6-tall box on
                    // the one below, and the 90-degree turn lays the 6-long side across the
                    // course.
                    int stack = rng.Next(1, 4);
                    for (int j = 0; j < stack; j++)
                        props.Box(s + Vector3.up * (1.3f + j * 2.6f),
                            site.Facing(k) * Quaternion.Euler(0, 90, 0),
                            new Vector3(2.6f, 2.6f, 6), ContainerColor(rng));
                }
            }

            for (int k = pierStart + 20; k < pierEnd - 20; k += 50)
            {
                // Warehouses sit 8 in from the edge on the side away from the pier, every 50
                // samples; the 0.8-thick roof centred at 9.3 caps the 9-tall body and overhangs it
                // by 0.3 per side.
                var s = site.OnGround(site.Point(k, -b * (site.Half(k) - 8), 0));
                props.Box(s + Vector3.up * 4.5f, site.Facing(k),
                    new Vector3(10, 9, 34), new Color(0.55f, 0.58f, 0.60f));
                props.Box(s + Vector3.up * 9.3f, site.Facing(k),
                    new Vector3(10.6f, 0.8f, 34.6f), new Color(0.30f, 0.32f, 0.36f));
            }
            for (int k = pierStart + 6; k < pierEnd - 6; k += 24)
            {
                // Lamps stand 13 across from c.Line whatever the sign of b, with the light box
                // just above the 9-tall pole.
                var lamp = site.OnGround(site.Point(k, c.Line[site.At(k)] + 13, 0));
                Scenery.Beam(props, lamp, lamp + Vector3.up * 9, 0.14f,
                    new Color(0.25f, 0.25f, 0.28f), false);
                props.Box(lamp + Vector3.up * 9.2f, site.Facing(k),
                    new Vector3(1.2f, 0.3f, 0.5f), new Color(1, 0.95f, 0.7f), false);
            }
        }

        /// <summary>
        /// Each container draws its own colour, so one stack can mix colours.
        /// </summary>
        static Color ContainerColor(System.Random rng) => Palette[rng.Next(Palette.Length)];
    }
}
