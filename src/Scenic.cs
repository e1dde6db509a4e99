/*
 * Holds two scenic modules that find a feature on their own path and decorate around it. The
 * waterfall locates the longest run of samples near the path's highest lift and builds cliffs,
 * water sheets, a pool, mist and a thinned forest around its middle. The volcano derives a crater,
 * meaning a centre plus a rim radius and road height for each bearing bin, from the samples on its
 * arc. It caches that crater in fields, so Ground (terrain shaping) and Decorate share it as long
 * as both are asked about the same course object and start sample.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace IxraTia
{
    public class WaterfallModule : CourseModule
    {
        public override string Name => "Waterfall";
        public override float Valley => 50;
        public override Color[] WallColors => new[] { new Color(0.55f, 0.57f, 0.55f), new Color(0.75f, 0.78f, 0.75f) };

        public override ModulePath Path(System.Random rng)
        {
            // The sign from Side scales both arcs, with the second reversed, so the two half turns
            // always go opposite ways.
            float side = Side(rng);
            return new PathBuilder(0)
                .Straight(40).Rise(95, 9)                                // the river, climbing
                .ArcRise(26, 180 * side, 13, 4, 7)                       // first 180: over the brim
                .Rise(85, 20)                                            // down the cliff face
                .Straight(80).ArcRise(30, -180 * side, 12, 4, 7)
                .Rise(130, 0).Straight(40)
                .Build(14);
        }

        public override void Decorate(ModuleSite site)
        {
            var course = site.Course; var props = new PropBuilder(); var rocks = new MeshBuild();
            int n = site.SampleCount;

            float brim = 0;
            // Brim is the highest lift on the segment, and it starts at 0, so a segment whose
            // lifts are all negative uses 0.
            for (int i = 0; i < n; i++) brim = Mathf.Max(brim, course.Lift[site.At(i)]);

            // the longest run of samples at the brim
            int from = -1, run0 = -1, run1 = -1;
            // Iterating to n closes a run that reaches the last sample. A run replaces the best
            // one only when strictly longer, so on a tie the first run wins, and a single-sample
            // run never counts.
            for (int i = 0; i <= n; i++)
            {
                bool high = i < n && course.Lift[site.At(i)] > brim - 0.6f;
                if (high) { if (from < 0) from = i; }
                else if (from >= 0) { if (i - 1 - from > run1 - run0) { run0 = from; run1 = i - 1; } from = -1; }
            }
            // With no run, or one spanning fewer than 13 samples, the module adds nothing at all,
            // forest included.
            if (run0 < 0 || run1 - run0 < 12) return;

            int mid = (run0 + run1) / 2;
            // The sign of inner, taken opposite to Scenic.Bias at mid, chooses the side for the
            // cliff, water, pool and mist, and the side where the forest is thinned.
            float inner = -Scenic.Bias(course, site.Placement, site.At(mid));
            // Caps the reach at 16 and at half the run, for example a run of 30 gives 15.
            int reach = Mathf.Min(16, (run1 - run0) / 2);

            // cliff face beside the road
            for (int i = mid - reach; i <= mid + reach; i += 3)
                for (int k = 0; k < 3; k++)
                {
                    // Sets three rows out from the road edge at 9, 17 and 25 m, each plus 0 to 3
                    // m, with outer rocks larger by 4 per row and all sunk 3 m.
                    float du = inner * (site.Half(i) + 9 + k * 8 + site.Range(0, 3));
                    var at = site.Beside(i, du);
                    Nature.Outcrop(rocks, at + Vector3.down * 3, site.Range(13, 20) + k * 4, site.Random, Nature.RockPaint);
                }

            // the sheet in light
            var white = new Color(0.9f, 0.95f, 1f, 0.6f);
            foreach (int o in new[] { -10, 0, 10 })
            {
                // Clamping keeps i-2 and i+2, the panel's ends, inside the samples.
                int i = Mathf.Clamp(mid + o, 2, n - 3);
                float du = inner * (site.Half(i) + 8.5f);
                for (int k = 0; k < 2; k++)
                {
                    // Stacks two layers 0.4 m apart.
                    float du2 = du + inner * k * 0.4f;
                    // Each sheet runs from 24 m down to 0.4 m above the road line over samples i-2
                    // to i+2, with its normal set to the course's right vector scaled by -inner.
                    props.Panel(site.Point(i - 2, du2, 24), site.Point(i + 2, du2, 24), site.Point(i + 2, du2, 0.4f), site.Point(i - 2, du2, 0.4f), course.Right(site.At(i)) * -inner, white, true, false, true);
                }
                // The prism stands 0.8 m nearer the road than the sheets, at their foot.
                props.Prism(site.Point(i, du - inner * 0.8f, 0.1f), 0.3f, 2.6f, new Color(0.95f, 0.98f, 1), 12, 2.2f, false);
            }

            // the pool it falls into
            Scenic.WaterStrip(props, site, mid - reach, mid + reach, inner * (site.Half(mid) + 4.2f), inner * (site.Half(mid) + 8),
                i => site.Point(i, 0).y + 0.05f, Scenic.Water);

            // mist over the pool
            var mist = site.Point(mid, inner * (site.Half(mid) + 6), 5);
            site.Fog(new[] { mist }, 45f, new Color(0.85f, 0.9f, 0.95f), 0.02f);

            // a forest, thinner on the inner side
            ModuleScatter.Beside(site, 5f, 4f, 70f, (p, s) =>
                {
                    // Skips 70% of the spots on the inner side; of the spots left on either side,
                    // 60% get a pine and the rest a rock.
                    if (s == inner && site.Random.NextDouble() < 0.7) return;
                    if (site.Random.NextDouble() < 0.6) Scenery.Pine(props, p, site.Range(8, 14), site.Random);
                    else Nature.Outcrop(rocks, p, site.Range(2, 6), site.Random, Nature.RockPaint);
                });

            // Spawns the rocks and the props as separate builds.
            site.SpawnNature(rocks, "rocks", true);
            site.Spawn(props);
        }
    }

    public class VolcanoModule : CourseModule
    {
        /// <summary>
        /// Uses LavaPool's bin count so the crater arrays line up with the component given them at
        /// the end of Decorate.
        /// </summary>
        const int Bins = LavaPool.Bins;
        /// <summary>
        /// Sets how far Ground sinks the ground inside the rim.
        /// </summary>
        const float Drop = 6;
        /// <summary>
        /// Sets how far the lava sits below the smoothed road height.
        /// </summary>
        const float LavaBelow = 1.4f;

        public override string Name => "Volcano rim";
        public override float Valley => 55;
        public override float GroundReach => 90;
        public override Color? GroundPaint => Nature.BasaltPaint;
        public override Color[] WallColors => new[] { new Color(0.25f, 0.24f, 0.24f), new Color(0.85f, 0.4f, 0.12f) };

        public override ModulePath Path(System.Random rng)
        {
            float side = Side(rng);
            // The path is built with walls turned off.
            return new PathBuilder(0)
                .Straight(40).Rise(110, 20).Straight(100)
                .ArcRise(80, 200 * side, 16, 0, 5)    // over the rim, around the lava
                .Straight(14)
                .ArcRise(80, 160 * side, 12, 0, 5)    // and back down the outside
                .Rise(80, 0).Straight(40)
                .Build(14, ModuleFlags.NoWalls);
        }

        /// <summary>Whether sample k lies on the arc around the crater: past the climb to the brim and
        /// a 50-sample run-in, for at most one arc length and short of the last 50 samples.</summary>
        static bool InCircle(CourseData c, CourseData.Placement p, int k, int len)
        {
            float brim = 0;
            // Rescans the whole segment on every call to find the brim.
            for (int j = 0; j <= len; j++) brim = Mathf.Max(brim, c.Lift[c.Wrap(p.From + j)]);
            int lo = 0;
            while (lo < len && c.Lift[c.Wrap(p.From + lo)] < brim - 0.5f) lo++;
            // Lo is the first sample within 0.5 of the brim, plus 50; for example, a brim reached
            // at sample 170 gives lo = 220.
            lo += 50;
            // 80π rounds to 251, the length of an arc whose radius equals the first ArcRise's 80.
            int reach = Mathf.RoundToInt(80 * Mathf.PI);                // the arc's length
            return k >= lo && k <= Mathf.Min(len - 50, lo + reach);
        }

        // Memoised per course and placement: Decorate and Ground both ask for the same crater.
        CourseData cachedCourse;
        int cachedFrom;
        Vector2 cachedCenter;
        float[] cachedEdge;
        float[] cachedRoadY;

        /// <summary>Centre, rim radius and road height for each bearing bin around the crater.</summary>
        void Crater(CourseData c, CourseData.Placement p, out Vector2 center, out float[] edge, out float[] roadY)
        {
            if (cachedCourse == c && cachedFrom == p.From)
            {
                center = cachedCenter; edge = cachedEdge; roadY = cachedRoadY;
                return;
            }
            cachedCourse = c; cachedFrom = p.From;

            int len = c.Wrap(p.To - p.From);
            Vector2 sum = Vector2.zero; int inside = 0;
            for (int k = 0; k <= len; k++)
            {
                var pt = c.Points[c.Wrap(p.From + k)];
                if (!InCircle(c, p, k, len)) continue;
                sum += new Vector2(pt.x, pt.z); inside++;
            }
            // Takes the centre as the mean of the arc's points in the ground plane, or the start
            // point if no sample counts as on the arc.
            cachedCenter = inside > 0 ? sum / inside : new Vector2(c.Points[p.From].x, c.Points[p.From].z);
            center = cachedCenter;

            float[] edges = new float[Bins];
            float[] roads = new float[Bins];
            // MaxValue marks a bin that no arc sample has filled.
            for (int b = 0; b < Bins; b++) edges[b] = float.MaxValue;

            for (int k = 0; k <= len; k++)
            {
                if (!InCircle(c, p, k, len)) continue;
                int idx = c.Wrap(p.From + k);
                var pt = c.Points[idx];
                var q = new Vector2(pt.x, pt.z) - center;
                int bin = LavaPool.BinOf(q);

                // nearest road edge in this wedge
                float dist = q.magnitude - c.Widths[idx] * 0.5f - 0.3f;
                // Keeps the closest sample in each bin, and that sample's height.
                if (dist < edges[bin]) { edges[bin] = dist; roads[bin] = pt.y; }
            }

            // empty bins: interpolate between the nearest filled bins either side
            for (int b = 0; b < Bins; b++)
            {
                if (edges[b] != float.MaxValue) continue;
                // Counts the steps to the nearest filled bin on each side. With bins 3 and 6
                // filled, bin 5 gets dl = 2 and dh = 1, so w = 2/3 and it lands nearer bin 6.
                int lo = b, hi = b, dl = 0, dh = 0;
                while (edges[lo] == float.MaxValue && dl++ < Bins) lo = (lo + Bins - 1) % Bins;
                while (edges[hi] == float.MaxValue && dh++ < Bins) hi = (hi + 1) % Bins;
                // If every bin is empty, each gets a 20 m rim and the start point's height.
                if (edges[lo] == float.MaxValue) { edges[b] = 20; roads[b] = c.Points[p.From].y; continue; }
                float w = dl / (float)(dl + dh);
                edges[b] = Mathf.Lerp(edges[lo], edges[hi], w);
                roads[b] = Mathf.Lerp(roads[lo], roads[hi], w);
            }

            // floor at 12m
            for (int b = 0; b < Bins; b++) edges[b] = Mathf.Max(edges[b], 12);
            // Arrays are stored and returned by reference, so callers share the cached arrays.
            cachedEdge = edges; cachedRoadY = roads;
            edge = cachedEdge; roadY = cachedRoadY;
        }

        /// <summary>Sinks the ground inside the crater rim and raises it outside, both faded out
        /// where other course segments come near.</summary>
        public override float Ground(CourseData c, CourseData.Placement p, GroundQuery q)
        {
            if (q.Edge < 0) return 0;                                               // core: nothing to dig into
            Crater(c, p, out var center, out var edge, out _);
            Vector2 rel = q.Point - center;
            // The fade runs from 0 where another segment's edge is 4 m away to 1 at 24 m.
            float fade = Mathf.Clamp01((q.OtherEdge - 4) / 20f);
            float rim = LavaPool.At(edge, rel);
            // Sinks the ground over the first 5 m inside the rim: 2.5 m in gives SmoothStep 0.5,
            // so -3 times fade.
            if (rel.magnitude < rim) return -Drop * Mathf.SmoothStep(0, 1, (rim - rel.magnitude) / 5) * fade;
            // Outside, the ground rises to 10 m between edge distances of 4 and 44; at 24 it is 5
            // m.
            return 10 * Mathf.SmoothStep(0, 1, (q.Edge - 4) / 40) * fade;
        }

        public override void Decorate(ModuleSite site)
        {
            var course = site.Course; var props = new PropBuilder();
            Crater(course, site.Placement, out var center, out var edge, out var roadY);
            var lavaMesh = props.For(Scenic.Lava);
            var glowMesh = props.For(new Color(1f, 0.8f, 0.2f));

            // each bin's lava level: the road height averaged over seven neighbouring bins, LavaBelow under it
            var level = new float[Bins]; float mean = 0;
            // The double modulo wraps negative neighbours, so bin 0 averages bins 61 to 63 only if
            // Bins is 64; in general it averages the bins from Bins-3 through 3.
            for (int b = 0; b < Bins; b++)
            {
                float r = 0;
                for (int j = -3; j <= 3; j++) r += roadY[((b + j) % Bins + Bins) % Bins];
                level[b] = r / 7 - LavaBelow;
                mean += level[b] / Bins;
            }

            // 10 rings from the vent to 3% past the rim, a fan at the centre
            Vector3 RingPoint(int i, float f, float lift = 0)
            {
                // Wraps i, so i+1 on the last bin closes the ring at bin 0.
                int j = (i % Bins + Bins) % Bins;
                // Points sit at the middle bearing of each bin.
                float a = (j + 0.5f) / Bins * Mathf.PI * 2;
                float d = f * edge[j];
                // The height goes from the mean level at the vent to the bin's own level at the
                // rim and stays there past it; center.y holds the world z.
                return new Vector3(center.x + Mathf.Cos(a) * d, Mathf.Lerp(mean, level[j], Mathf.Min(f, 1)) + lift, center.y + Mathf.Sin(a) * d);
            }
            for (int i = 0; i < Bins; i++)
                for (int k = 0; k < 10; k++)
                {
                    // Pushes the last ring to 1.03 so the lava overlaps the rim a little.
                    float f0 = k / 10f, f1 = k == 9 ? 1.03f : (k + 1) / 10f;
                    Vector3 a = RingPoint(i, f0), b = RingPoint(i, f1), c = RingPoint(i + 1, f0), d = RingPoint(i + 1, f1);
                    // With f0 = 0, a and c both fall on the centre, so the innermost ring needs
                    // only a triangle.
                    if (k == 0) lavaMesh.Triangle(a, b, d, Vector3.up);
                    else lavaMesh.Quad(a, c, d, b, Vector3.up, Vector2.zero, Vector2.right, Vector2.one, Vector2.up);
                }

            // glowing seams around the vent
            for (int i = 0; i < Bins; i++)
            {
                // Raises the seams 0.08 m above the lava, each a wedge from the vent out to 35% of
                // the rim.
                var a0 = RingPoint(i, 0, 0.08f); var b0 = RingPoint(i, 0.35f, 0.08f); var a1 = RingPoint(i + 1, 0.35f, 0.08f);
                glowMesh.Triangle(a0, b0, a1, Vector3.up);
            }

            // flows along the slopes
            ModuleScatter.Beside(site, 30, 8, 40, (p, s) =>
            {
                // Each flow takes a random bearing and is 3 to 8 m long.
                var dir = Quaternion.Euler(0, site.Range(0, 360), 0) * Vector3.forward * site.Range(3, 8);
                // Gives each flow a width of 0.7 m.
                Vector3 side = Vector3.Cross(Vector3.up, dir).normalized * 0.35f;
                // Snaps both ends to the ground and lifts them 0.1 m.
                var head = site.OnGround(p) + Vector3.up * 0.1f;
                var foot = site.OnGround(p + dir) + Vector3.up * 0.1f;
                props.Panel(head - side, head + side, foot + side, foot - side, Vector3.up, Scenic.Lava, false, false, false);
            });

            site.Fog(new List<Vector3> { new Vector3(center.x, roadY[0] + 3, center.y) }, 140f, new Color(0.3f, 0.25f, 0.24f), 0.015f);
            site.Spawn(props);

            var go = new GameObject("Lava");
            go.transform.SetParent(site.Root, false);
            var pool = go.AddComponent<LavaPool>();
            // The LavaPool gets the same centre and arrays that Ground and Decorate used.
            pool.Center = center; pool.Edge = edge; pool.RoadY = roadY;
        }
    }
}
