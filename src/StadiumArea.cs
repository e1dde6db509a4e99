/*
 * Builds a stadium section on a dirt floor. The static constructor registers the prop colours with
 * Surfaces, and FloorHeight raises two terrace bumps beside c.Line. Props finds the widest open
 * stretch, lines both sides with tiered stands, closes both ends with stands around a gate, and
 * adds a scoreboard, floodlights, mud patches and cones. Stand and the end-stand loop share Tiers,
 * TierDepth and Seat, so side and end stands match in profile and colour bands.
 */
using System;
using UnityEngine;

namespace IxraTia
{
    public class StadiumArea : AreaModule
    {
        static readonly Color Dirt = new Color(1, 0, 0, 0);
        static readonly Color Concrete = new Color(0.62f, 0.62f, 0.64f);
        static readonly Color ConcreteDark = new Color(0.40f, 0.40f, 0.43f);
        static readonly Color Roof = new Color(0.86f, 0.86f, 0.90f);
        static readonly Color[] Seats =
        {
            new Color(0.75f, 0.15f, 0.12f),
            new Color(0.94f, 0.94f, 0.94f),
            new Color(0.15f, 0.26f, 0.62f),
        };

        /// <summary>
        /// C# runs this once before the type is first used, so these colours are registered before
        /// any Props call.
        /// </summary>
        static StadiumArea()
        {
            Surfaces.Register(Concrete, SurfaceKind.Concrete);
            Surfaces.Register(ConcreteDark, SurfaceKind.Concrete);
            Surfaces.Register(Roof, SurfaceKind.Corrugated);
            foreach (var s in Seats) Surfaces.Register(s, SurfaceKind.Plastic);
        }

        public override string Name => "Stadium";
        protected override float Widen => 150;
        protected override float BoundaryHeight => 6;
        protected override Color FloorPaint => Dirt;
        protected override Color BoundaryPaint => Nature.RockPaint;

        protected override void Shape(PathBuilder path, System.Random rng, float width)
        {
            float side = Side(rng);
            path.Straight(Range(rng, 200, 240), width)
                .Arc(Range(rng, 90, 110), Range(rng, 20, 35) * side, width)
                .Straight(Range(rng, 120, 160), width);
        }

        const int Tiers = 7;
        const float TierDepth = 3;
        const float GateHalf = 19;

        protected override float FloorHeight(CourseData c, GroundQuery q)
        {
            // along and ring are the sample index and the sample count, each doubled; terraces
            // centre at 100 + ring × 0.33 and 100 + ring × 0.66, so Steps = 300 (ring 400) puts
            // them at 232 and 364.
            float along = q.Step * 2;
            float ring = q.Steps * 2f - 200f;
            // Noise only raises the floor: values under 0.45 clamp to 0, so this term runs from 0
            // to about 1.3.
            float n = Mathf.Max(0,
                Mathf.PerlinNoise(q.Point.x * 0.05f + 3, q.Point.y * 0.05f) - 0.45f) * 2.4f;
            float terrace = 0;
            foreach (float phase in new[] { 0.33f, 0.66f })
            {
                float loop = along - (100 + ring * phase);
                // inTier climbs between loop -22 and -6 and falls between 8 and 16, leaving a flat
                // top 14 long; inStand fades it out between 17 and 25 from c.Line, and the peak
                // height is 3.4.
                float inTier = Mathf.SmoothStep(0, 1, (loop + 22) / 16f)
                             * Mathf.SmoothStep(1, 0, (loop - 8) / 8f);
                float inStand = Mathf.SmoothStep(1, 0,
                    (Mathf.Abs(q.Across - c.Line[q.Sample]) - 17) / 8f);
                terrace = Mathf.Max(terrace, inTier * inStand * 3.4f);
            }
            return n + terrace;
        }

        protected override void Props(ModuleSite site, PropBuilder props, MeshBuild rocks)
        {
            var c = site.Course;
            int n = site.SampleCount;
            var rng = site.Random;

            // The stadium covers samples whose half-width is within 3 of the widest open sample,
            // from the first to the last such sample.
            float half = 0;
            for (int k = 0; k < n; k++)
                if (IsOpen(site, k)) half = Mathf.Max(half, site.Half(k));
            int s0 = -1, s1 = -1;
            for (int k = 0; k < n; k++)
                if (IsOpen(site, k) && site.Half(k) >= half - 3)
                { if (s0 < 0) s0 = k; s1 = k; }
            // Requiring 20 samples also keeps rng.Next(s0 + 10, s1 - 10) below from getting a
            // lower bound above its upper bound.
            if (s0 < 0 || s1 - s0 < 20) return;

            var muddy = new Color(0.2f, 0.13f, 0.08f, 0.94f);
            foreach (var p in Spots(site, 60, 0, 6))
            {
                float u = site.Range(2.5f, 6), v = site.Range(3, 9);
                var yaw = Quaternion.Euler(0, site.Range(0, 360), 0);
                // Corners are turned about p by a random yaw and raised 0.08, giving a patch of up
                // to 12 by 18.
                Vector3 V(float x, float z) => p + yaw * new Vector3(x, 0.08f, z);
                props.MudPanel(V(-u, -v), V(u, -v), V(u, v), V(-u, v), muddy);
            }

            for (int k = s0; k < s1; k += 4)
            {
                var facing = site.Facing(k);
                foreach (float side in new[] { -1f, 1f })
                    Stand(site, props, k, side * (site.Half(k) + 1.5f), side, facing,
                        8, (k / 4) % 6 == 5);
            }

            foreach (bool start in new[] { true, false })
            {
                int k = start ? s0 : s1;
                float dir = start ? -1 : 1;
                // f faces up the course at the start and back down it at the end, so both end
                // stands face the field.
                var f = Quaternion.LookRotation(c.Tangents[site.At(k)] * (start ? 1 : -1), Vector3.up);
                for (float a = -site.Half(k) - 3; a < site.Half(k) + 3; a += 8)
                {
                    float b = a + 4;
                    // Skipping column centres within 19 of the middle leaves a gate 38 wide.
                    if (Mathf.Abs(b) < GateHalf) continue;
                    for (int tier = 0; tier < Tiers; tier++)
                    {
                        // Rows sit 3, 6 and on up to 21 from the end, with heights 1.2 to 9; each
                        // box is h + 3 tall centred at h / 2 - 1.5, so its top is h above the
                        // ground point and its base 3 below.
                        float offset = 1.5f + tier * TierDepth + TierDepth / 2;
                        var pos = site.OnGround(site.Point(k, b, 0) + c.Tangents[site.At(k)] * (dir * offset));
                        float h = 1.2f + tier * 1.3f;
                        props.Box(pos + Vector3.up * (h / 2 - 1.5f), f,
                            new Vector3(8, h + 3, TierDepth), Seat(a, tier), true);
                    }
                    // The back wall at 24.5 is just past the last row's outer edge at 22.5; the
                    // roof at 18, 10 deep, covers 13 to 23.
                    var wall = site.OnGround(site.Point(k, b, 0) + c.Tangents[site.At(k)] * (dir * 24.5f));
                    props.Box(wall + Vector3.up * 6, f,
                        new Vector3(8, 18, 1.6f), Concrete, true);
                    var roofAt = site.OnGround(site.Point(k, b, 0) + c.Tangents[site.At(k)] * (dir * 18));
                    props.Box(roofAt + Vector3.up * 13.4f, f,
                        new Vector3(8, 0.5f, 10), Roof, false);
                }

                var pier = site.OnGround(site.Point(k, 0, 0) + c.Tangents[site.At(k)] * (dir * 6));
                foreach (float side in new[] { -1f, 1f })
                    props.Box(pier + f * new Vector3(side * 20.5f, 7, 0), f,
                        new Vector3(3, 15, 6), ConcreteDark, true);
                props.Box(pier + Vector3.up * 14.2f, f,
                    new Vector3(44, 3.2f, 6), ConcreteDark, true);
                props.Box(pier + Vector3.up * 10.5f + f * Vector3.back * 3.2f,
                    f, new Vector3(38, 1.2f, 0.2f),
                    new Color(0.9f, 0.75f, 0.1f), false);
            }

            int far = s1;
            var dir2 = c.Tangents[site.At(far)];
            // The scoreboard stands 35 across and 2 along at the far end, facing back up the
            // course; its legs reach from the ground to 16, overlapping the board's lower edge at
            // 15.5.
            var board = site.OnGround(site.Point(far, 35, 0) + dir2 * 2);
            var gf = Quaternion.LookRotation(-dir2, Vector3.up);
            props.Box(board + Vector3.up * 20, gf, new Vector3(26, 9, 1.2f),
                new Color(0.08f, 0.09f, 0.12f));
            // Five panels 4.6 apart on the board's front (+z, up the course); the 0.7 offset is
            // just past the board's 0.6 half-thickness, so the faces don't overlap.
            for (int k = -2; k <= 2; k++)
                props.Box(board + Vector3.up * 20 + gf * new Vector3(k * 4.6f, 0, 0.7f),
                    gf, new Vector3(3.4f, 5.4f, 0.1f), new Color(1f, 0.8f, 0.2f), false);
            foreach (float side in new[] { -9f, 9f })
                props.Box(board + Vector3.up * 8 + gf * new Vector3(side, 0, 0),
                    gf, new Vector3(1.4f, 16, 1.4f), ConcreteDark, true);

            foreach (int k in new[] { s0, s1 })
                foreach (float side in new[] { -1f, 1f })
                {
                    // Floodlight towers stand at all four corners, 24 beyond the half-width at s0
                    // and s1, with the lamp box at their 40-high top.
                    var lp = site.OnGround(site.Point(k, side * (site.Half(k) + 24), 0));
                    Scenery.Beam(props, lp, lp + Vector3.up * 40, 0.6f, ConcreteDark);
                    var lf = Quaternion.LookRotation(c.Tangents[site.At(k)], Vector3.up);
                    props.Box(lp + Vector3.up * 40.5f, lf, new Vector3(7, 3.2f, 0.8f),
                        new Color(1f, 0.98f, 0.82f), false);
                }

            for (int i = 0; i < 24; i++)
            {
                // The 24 cones keep at least 10 samples from each end and 8 from each edge.
                int k = rng.Next(s0 + 10, s1 - 10);
                float a = site.Range(-site.Half(k) + 8, site.Half(k) - 8);
                props.Prism(site.OnGround(site.Point(k, a, 0)), 0.6f, 0.4f,
                    new Color(0.95f, 0.45f, 0.10f), 8, 0.05f);
            }
        }

        static Color Seat(float x, int tier)
            => Seats[(Mathf.FloorToInt(x / 16f) + tier / 3 + 30) % Seats.Length];

        static void Stand(ModuleSite site, PropBuilder props, int k,
                          float across0, float side, Quaternion facing, float length, bool aisle)
        {
            var dir = site.Course.Right(site.At(k));
            for (int tier = 0; tier < Tiers; tier++)
            {
                // Rows step 3 outward from across0, the same spacing as the end stands.
                float across = across0 + side * (tier * TierDepth + TierDepth / 2);
                var pos = site.OnGround(site.Point(k, across, 0));
                float h = 1.2f + tier * 1.3f;
                var c = aisle ? ConcreteDark : Seat(k * 2, tier);
                props.Box(pos + Vector3.up * (h / 2 - 1.5f), facing,
                    new Vector3(3, h + 3, length), c, true);
            }
            var wall = site.OnGround(site.Point(k, across0 + side * 23, 0));
            props.Box(wall + Vector3.up * 6, facing, new Vector3(1.6f, 18, length), Concrete, true);
            // A thin dark panel 0.9 inward of the wall goes on every other stand and a roof post
            // on every third, both keyed to k / 4.
            if ((k / 4) % 2 == 0)
                props.Box(wall + Vector3.up * 11 - dir * side * 0.9f, facing,
                    new Vector3(0.1f, 3.5f, length * 0.6f), new Color(0.10f, 0.12f, 0.16f), false);

            // The roof, centred 16.5 out and 10 wide, covers 11.5 to 21.5 from across0, over the
            // outer tiers.
            var roofAt = site.OnGround(site.Point(k, across0 + side * 16.5f, 0));
            props.Box(roofAt + Vector3.up * 13.4f, facing,
                new Vector3(10, 0.5f, length), Roof, false);
            if ((k / 4) % 3 == 0)
            {
                var post = site.OnGround(site.Point(k, across0 + side * 15, 0));
                Scenery.Beam(props, post, post + Vector3.up * 13.2f, 0.28f, ConcreteDark);
            }
        }
    }
}
