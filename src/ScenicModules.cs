/*
 * Provides the shared colours and helpers used by two course modules, a coastal cliff and a dam.
 * Each module describes its road with a PathBuilder, shapes the nearby terrain and paint per
 * GroundQuery, and fills the site with props in Decorate. Both modules pick a side of the road
 * from the course layout with Scenic.Bias. They cache that sign for each course object and
 * placement start, so repeated ground and paint queries reuse it until either changes. Decorate
 * collects shapes into a PropBuilder and a MeshBuild and then hands them to the site to spawn.
 */
using UnityEngine;

namespace IxraTia
{
    // Geometry helpers shared by the modules.
    static class Scenic
    {
        public static readonly Color Water = new Color(0.10f, 0.38f, 0.58f, 0.82f);
        public static readonly Color Concrete = new Color(0.62f, 0.63f, 0.64f);
        public static readonly Color Steel = new Color(0.42f, 0.45f, 0.5f);
        public static readonly Color Lava = new Color(1f, 0.34f, 0.05f);

        // A flat strip of water along the samples, in steps of four.
        public static void WaterStrip(PropBuilder props, ModuleSite site, int k0, int k1, float near, float far, System.Func<int, float> y, Color color)
        {
            // Quads cover four samples each, and the last one is cut short at k1. With k0=0 and
            // k1=10 the quads are 0–4, 4–8 and 8–10. The near and far across-offsets are signed by
            // the caller, which picks the side.
            for (int j = k0; j < k1; j += 4)
            {
                int k = Mathf.Min(j + 4, k1);
                // Each end of a quad takes its height from y at that sample, so the strip can step
                // with the terrain.
                var a = site.Point(j, near, 0f); a.y = y(j);
                var b = site.Point(j, far, 0f); b.y = y(j);
                var c = site.Point(k, far, 0f); c.y = y(k);
                var d = site.Point(k, near, 0f); d.y = y(k);
                props.Panel(a, b, c, d, Vector3.up, color, true, false, true);
            }
        }

        // Which edge a fitted placement is biased towards (water, wall, cliff) at a reference sample.
        public static float Bias(CourseData c, CourseData.Placement p, int reference)
        {
            // Projects every second sample's horizontal offset from the reference point onto the
            // right vector there. It keeps the signed offset with the largest magnitude and
            // returns its sign. If the samples swing 30 to the left (-30) and 10 to the right, the
            // result is -1. A zero result maps to +1.
            var along = c.Points[reference];
            var across = c.Right(reference);
            float net = 0f;
            for (int m = c.Wrap(p.To - p.From), t = 0; t <= m; t += 2)
            {
                var o = c.Points[c.Wrap(p.From + t)] - along;
                float s = o.x * across.x + o.z * across.z;
                if (Mathf.Abs(s) > Mathf.Abs(net)) net = s;
            }
            return net >= 0f ? 1f : -1f;
        }

        /// <summary>
        /// Returns the sample with the highest Lift between From and To. Because the comparison is
        /// strict, the earliest sample wins a tie.
        /// </summary>
        public static int Crest(CourseData c, CourseData.Placement p)
        {
            int best = p.From;
            for (int k = 0; k <= c.Wrap(p.To - p.From); k++)
            {
                int i = c.Wrap(p.From + k);
                if (c.Lift[i] > c.Lift[best]) best = i;
            }
            return best;
        }

        /// <summary>
        /// The sample halfway along the placement. Integer division rounds the half span down.
        /// </summary>
        public static int Middle(CourseData c, CourseData.Placement p) => c.Wrap(p.From + c.Wrap(p.To - p.From) / 2);

        // A shipping container.
        public static void Container(PropBuilder props, Vector3 center, Quaternion rot, System.Random rng)
        {
            // Each container draws one colour from the fixed palette below.
            props.Box(center, rot, new Vector3(2.6f, 2.6f, 12f), Containers[rng.Next(Containers.Length)], true);
        }

        static readonly Color[] Containers =
        {
            new Color(0.72f, 0.20f, 0.16f), new Color(0.15f, 0.36f, 0.62f), new Color(0.88f, 0.62f, 0.12f),
            new Color(0.20f, 0.50f, 0.32f), new Color(0.78f, 0.78f, 0.74f), new Color(0.45f, 0.30f, 0.20f),
        };

        // A dock gantry: twin legs each side and an arm leaning out over the quay.
        public static void Crane(PropBuilder props, Vector3 quay, Vector3 along, Vector3 outward, float height, float reach)
        {
            // Four legs sit at ±7 along and ±5 outward from the quay point, taking unit-length
            // along and outward vectors.
            var gauge = outward * 5f;
            foreach (float a in new[] { -1f, 1f })
                foreach (float g in new[] { -1f, 1f })
                {
                    var leg = quay + along * (a * 7f) + gauge * g;
                    Scenery.Beam(props, leg, leg + Vector3.up * height, 0.9f, Steel, true);
                }
            var top = quay + Vector3.up * height;
            // The cab box is oriented to face outward and sits on top of the legs.
            props.Box(top + Vector3.up * 0.5f, Quaternion.LookRotation(outward, Vector3.up), new Vector3(16f, 1f, 12f), new Color(0.85f, 0.45f, 0.1f), true);
            // The boom rises from the cab to 20% of height above the top at full reach outward.
            // The shorter arm on the next line points back 40% of reach.
            Scenery.Beam(props, top + Vector3.up * 1.5f, top + outward * reach + Vector3.up * (height * 0.2f), 0.9f, new Color(0.85f, 0.45f, 0.1f));
            Scenery.Beam(props, top + Vector3.up * 1.5f, top - outward * (reach * 0.4f) + Vector3.up * 3f, 0.9f, new Color(0.85f, 0.45f, 0.1f));
        }
    }

    // Coast: the terrain drops away to the sea on one side; a lighthouse stands on the landward side and rocks lie offshore.
    public class CoastalModule : CourseModule
    {
        public override string Name => "Coastal cliff";
        public override float Valley => 60f;
        public override float GroundReach => 110f;
        public override Color[] WallColors => new[] { new Color(0.90f, 0.90f, 0.90f), new Color(0.2f, 0.4f, 0.7f) };

        /// <summary>
        /// side flips every arc together. The first and third arcs bend one way and the middle arc
        /// the other.
        /// </summary>
        public override ModulePath Path(System.Random rng)
        {
            float side = Side(rng);
            return new PathBuilder()
                .Straight(40f)
                .Arc(Range(rng, 110f, 150f), Range(rng, 35f, 55f) * side)
                .Straight(70f)
                .Arc(Range(rng, 120f, 170f), -Range(rng, 45f, 70f) * side)
                .Straight(50f)
                .Arc(Range(rng, 100f, 140f), Range(rng, 30f, 50f) * side)
                .Straight(50f)
                .Build(14f, ModuleFlags.None);
        }

        /// <summary>
        /// Cache for SeaSide, keyed by course reference and placement start.
        /// </summary>
        CourseData cachedCourse;
        int cachedFrom;
        float cachedSea;

        // Sea side of the module, cached per placement.
        float SeaSide(CourseData c, CourseData.Placement p)
        {
            if (cachedCourse != c || cachedFrom != p.From)
            {
                cachedCourse = c; cachedFrom = p.From;
                cachedSea = Scenic.Bias(c, p, Scenic.Middle(c, p));
            }
            return cachedSea;
        }

        public override float Ground(CourseData c, CourseData.Placement p, GroundQuery q)
        {
            // A negative Edge leaves the ground unchanged.
            if (q.Edge < 0f) return 0f;
            // fade rises from 0 at OtherEdge 4 to 1 at OtherEdge 24.
            float fade = Mathf.Clamp01((q.OtherEdge - 4f) / 20f);
            // Mathf.Sign returns 1 for zero, so points exactly on the centre line count as the +1
            // side.
            if (Mathf.Sign(q.Across) == SeaSide(c, p))
                return -34f * Mathf.SmoothStep(0f, 1f, (q.Edge - 3f) / 22f) * fade;
            // Land side rises toward 14 between Edge 2 and Edge 32. Perlin noise scales it by 0.7
            // to 1.3, so the peak varies from 9.8 to 18.2.
            return 14f * Mathf.SmoothStep(0f, 1f, (q.Edge - 2f) / 30f) * fade * (0.7f + Mathf.PerlinNoise(q.Point.x * 0.03f, q.Point.y * 0.03f) * 0.6f);
        }

        // Sea side gets its own ground paint.
        public override Color? PaintAt(CourseData c, CourseData.Placement p, GroundQuery q)
            => q.Edge >= 0f && Mathf.Sign(q.Across) == SeaSide(c, p) ? new Color(0f, 0.25f, 0.75f, 0f) : (Color?)null;

        /// <summary>
        /// The water strip and offshore rocks sit this far below each sample's base height.
        /// </summary>
        const float WaterLevel = 24f;

        public override void Decorate(ModuleSite site)
        {
            var course = site.Course;
            var props = new PropBuilder();
            var rocks = new MeshBuild();
            int mid = site.SampleCount / 2;
            float sea = SeaSide(course, site.Placement);

            // Water runs from 6 to 200 units past the road's half-width on the sea side. The
            // half-width at the middle sample sets both offsets for the whole strip.
            Scenic.WaterStrip(props, site, 0, site.SampleCount - 1,
                sea * (site.Half(mid) + 6f), sea * (site.Half(mid) + 200f), k => site.BaseHeight(k) - WaterLevel, Scenic.Water);

            // Offshore rocks.
            for (int k = 0; k < 26; k++)
            {
                // 26 rocks, each at a random sample, 20 to 110 past the edge and one unit below
                // the water surface.
                int j = site.Random.Next(site.SampleCount);
                var at = site.Beside(j, sea * (site.Half(j) + site.Range(20f, 110f)));
                Nature.Outcrop(rocks, new Vector3(at.x, site.BaseHeight(j) - WaterLevel - 1f, at.z), site.Range(4f, 14f), site.Random, Nature.RockPaint);
            }

            // Lighthouse on the landward side, near the middle.
            int dj = Mathf.Clamp(mid + site.Random.Next(-30, 30), 0, site.SampleCount - 1);
            // Next(-30,30) excludes 30, so the lighthouse sample falls between mid-30 and mid+29,
            // clamped to the samples. It stands 22 past the edge on the side away from the sea.
            var foot = site.OnGround(site.Beside(dj, -sea * (site.Half(dj) + 22f)));
            // Tower: stacked tapering bands.
            props.Prism(foot, 7f, 3.6f, new Color(0.94f, 0.94f, 0.92f), 12, 3f);
            // The bands stack at 0–7, 7–12 and 12–18, then a dark gallery at 18. The lamp box is
            // centred at 20, and the cap starts at 21.2.
            props.Prism(foot + Vector3.up * 7f, 5f, 3f, new Color(0.8f, 0.14f, 0.12f), 12, 2.7f);
            props.Prism(foot + Vector3.up * 12f, 6f, 2.7f, new Color(0.94f, 0.94f, 0.92f), 12, 2.3f);
            props.Prism(foot + Vector3.up * 18f, 1.2f, 3.2f, new Color(0.2f, 0.2f, 0.22f), 12, 3.2f);
            props.Box(foot + Vector3.up * 20f, Quaternion.identity, new Vector3(2.2f, 2.2f, 2.2f), new Color(1f, 0.92f, 0.5f));
            props.Prism(foot + Vector3.up * 21.2f, 1.6f, 2.8f, new Color(0.8f, 0.14f, 0.12f), 12, 0.2f);

            // Boulders on the sea side, bushes inland.
            ModuleScatter.Beside(site, 6f, 4f, 60f, (p, s) =>
            {
                // s is compared with sea exactly. Sea-side points get an outcrop 15% of the time,
                // and every other point gets a bush.
                if (s == sea)
                {
                    if (site.Random.NextDouble() < 0.15) Nature.Outcrop(rocks, p, site.Range(1.5f, 4f), site.Random, Nature.RockPaint);
                }
                else
                    Scenery.Bush(props, p, site.Range(0.5f, 1.2f), site.Random, new Color(0.3f, 0.45f, 0.2f));
            }, 2f);

            // Rocks and props are spawned separately, each under its own label.
            site.SpawnNature(rocks, "sea stacks", true);
            site.Spawn(props, "props");
        }
    }

    // Dam: the road climbs onto a concrete crest with a reservoir on the upstream side.
    public class DamModule : CourseModule
    {
        /// <summary>
        /// The road height the path climbs to for the crest. Other thresholds below sit just under
        /// it.
        /// </summary>
        const float CrestLift = 16f;

        public override string Name => "Dam";
        public override float Valley => 50f;
        public override float GroundReach => 160f;
        public override Color[] WallColors => new[] { new Color(0.70f, 0.70f, 0.72f), new Color(0.88f, 0.88f, 0.90f) };

        public override ModulePath Path(System.Random rng)
        {
            float side = Side(rng);
            // The two half turns use opposite signs, so the net turn is zero and the road leaves
            // heading the way the crest ran.
            return new PathBuilder()
                .Straight(30f)
                .Rise(175f, CrestLift)
                .Straight(Range(rng, 170f, 230f))
                .ArcRise(34f, 180f * side, 9f, 0f, 5f)
                .Straight(14f)
                .ArcRise(34f, -180f * side, 0f, 0f, 5f)
                .Straight(30f)
                .Build(14f, ModuleFlags.None);
        }

        /// <summary>
        /// Cache for Downstream, keyed like the coastal module's sea side, but judged at the crest
        /// sample.
        /// </summary>
        CourseData cachedCourse;
        int cachedFrom;
        float cachedDown;

        // Downstream side of the module, judged at the crest.
        float Downstream(CourseData c, CourseData.Placement p)
        {
            if (cachedCourse != c || cachedFrom != p.From)
            {
                cachedCourse = c; cachedFrom = p.From;
                cachedDown = Scenic.Bias(c, p, Scenic.Crest(c, p));
            }
            return cachedDown;
        }

        /// <summary>
        /// CrestEnd has its own cache key, so it is recomputed independently of Downstream.
        /// </summary>
        CourseData endCourse;
        int endFrom;
        int cachedEnd = -1;

        // Last step of the module that is still up on the crest.
        int CrestEnd(CourseData c, CourseData.Placement p)
        {
            if (endCourse != c || endFrom != p.From)
            {
                endCourse = c; endFrom = p.From;
                cachedEnd = 0;
                // Keeps the last step whose Lift is at least 15.7, just under CrestLift. If no
                // step reaches it, the result stays 0.
                for (int m = c.Wrap(p.To - p.From), t = 0; t <= m; t++)
                    if (c.Lift[c.Wrap(p.From + t)] >= 15.7f) cachedEnd = t;
            }
            return cachedEnd;
        }

        public override float Ground(CourseData c, CourseData.Placement p, GroundQuery q)
        {
            // No change off the road, where the road is lower than 3, or past the crest's end.
            if (q.Edge < 0f || c.Lift[q.Sample] < 3f || q.Step > CrestEnd(c, p)) return 0f;
            // The downstream side stays flat, and only the upstream side is raised.
            if (Mathf.Sign(q.Across) == Downstream(c, p)) return 0f;
            float fade = Mathf.Clamp01((q.OtherEdge - 4f) / 20f);
            // Near the road the bank sits 6 below min(lift, 16). It blends toward 22 between Edge
            // 45 and 95 and is ramped in over the first 6 units of Edge. Lift 16 at Edge 20 with
            // full fade gives 10.
            return Mathf.Lerp(Mathf.Min(c.Lift[q.Sample], CrestLift) - 6f, 22f, Mathf.SmoothStep(0f, 1f, (q.Edge - 45f) / 50f))
                   * Mathf.SmoothStep(0f, 1f, q.Edge / 6f) * fade;
        }

        // Upstream banks along the crest get their own ground paint.
        public override Color? PaintAt(CourseData c, CourseData.Placement p, GroundQuery q)
            => q.Edge > 0f && c.Lift[q.Sample] > 3f && q.Step <= CrestEnd(c, p) && Mathf.Sign(q.Across) != Downstream(c, p)
                ? new Color(0.1f, 0f, 0.4f, 0f) : (Color?)null;

        public override void Decorate(ModuleSite site)
        {
            var course = site.Course;
            var props = new PropBuilder();
            var rocks = new MeshBuild();
            int count = site.SampleCount;
            float down = Downstream(course, site.Placement);

            // Concrete wall under the raised road.
            for (int j = 0; j < count; j += 3)
            {
                // The wall is checked every third sample and skipped where the road is lower than
                // 1.5.
                float lift = course.Lift[site.At(j)];
                if (lift < 1.5f) continue;
                float tall = lift + 0.7f;
                var at = site.Point(j, 0f, 0f);
                // A wall of height lift + 0.7, centred so its top is 0.05 under the road point. It
                // is four units wider than the road.
                props.Box(new Vector3(at.x, at.y - 0.05f - tall * 0.5f, at.z), site.Facing(j),
                          new Vector3(site.Half(j) * 2f + 4f, tall, 6.4f), Scenic.Concrete, true);
            }

            // Reservoir on the upstream side, from where the road is high up to the crest's end.
            int first = 0;
            // CrestEnd returns a step count and is clamped here into the sample range, with a
            // minimum of 1.
            int last = Mathf.Clamp(CrestEnd(course, site.Placement), 1, count - 1);
            while (first < count - 1 && course.Lift[site.At(first)] < 10f) first++;
            // The water surface is 12.5 above the base height at the midpoint between first and
            // last (16 - 3.5).
            float level = site.BaseHeight(Mathf.Clamp((first + last) / 2, 0, count - 1)) + CrestLift - 3.5f;
            // The reservoir lies on the -down (upstream) side, from 5 to 110 past the half-width
            // at first.
            Scenic.WaterStrip(props, site, first, last,
                -down * (site.Half(first) + 5f), -down * (site.Half(first) + 110f), k => level, Scenic.Water);

            // Pillars down the downstream face, each topped by a steel pole.
            for (int k = first; k < last; k += 14)
            {
                // Pillars are placed every 14 samples, only where the road is near full crest
                // height.
                if (course.Lift[site.At(k)] < 15f) continue;
                var top = site.Point(k, down * (site.Half(k) + 1.2f), 0f);
                // Each pillar hangs 14 units down from 1.2 past the downstream edge, and a 6-unit
                // steel pole rises from the same point.
                props.Box(new Vector3(top.x, top.y - 7f, top.z), site.Facing(k), new Vector3(1.6f, 14f, 1.6f), Scenic.Concrete, true);
                Scenery.Beam(props, top, top + Vector3.up * 6f, 0.2f, Scenic.Steel);
            }

            // Intake tower standing in the reservoir.
            int mid = Mathf.Clamp((first + last) / 2, 0, count - 1);
            var tower = site.Point(mid, -down * (site.Half(mid) + 10f), 0f);
            // The tower base starts 6 below the water surface, 10 past the upstream edge at the
            // middle sample. Its cap box sits 9 above the surface.
            props.Prism(new Vector3(tower.x, level - 6f, tower.z), 14f, 4.5f, Scenic.Concrete, 10, 4.2f, true);
            props.Box(new Vector3(tower.x, level + 9f, tower.z), site.Facing(mid), new Vector3(5f, 3f, 5f), new Color(0.55f, 0.58f, 0.6f), true);

            // Pines below the dam.
            ModuleScatter.Beside(site, 7f, 6f, 60f, (p, s) =>
            {
                // Pines grow only on the downstream side, where Ground leaves the terrain flat.
                if (s == down) Scenery.Pine(props, p, site.Range(8f, 14f), site.Random);
            }, 2f);

            site.SpawnNature(rocks, "rocks", true);
            site.Spawn(props, "props");
        }
    }
}
