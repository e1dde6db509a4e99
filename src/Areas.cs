using System.Collections.Generic;
using UnityEngine;

namespace IxraTia
{
    //A themed whole where the course is loose: the track barely rises, the world is set dressing around
    //it instead of a wall. Each subclass is one place.
    public abstract class AreaModule : CourseModule
    {
        public override bool IsArea => true;
        public override float Weight => 0.7f;

        //How far out the scenery is laid, in meters.
        public override float GroundReach => 110f;

        public override float Valley => 30f;

        //The run at the first and last end of the area, dressed lightly so it lands as a plain road.
        protected const float Neck = 70f;
        protected const float OpenFrom = 100f;
        protected virtual float Widen => 110f;

        //How high the ground lifts past the floor's edge.
        protected virtual float BoundaryHeight => 22f;

        protected virtual Color FloorPaint => Color.clear;
        protected virtual Color BoundaryPaint => FloorPaint;

        protected virtual ModuleFlags NeckFlags => ModuleFlags.NoWalls | ModuleFlags.Dirt;

        protected abstract void Shape(PathBuilder path, System.Random rng, float width);

        public override ModulePath Path(System.Random rng)
        {
            // The opening neck uses NeckFlags, and the middle switches to open ground with no road
            // or walls.
            var path = new PathBuilder(rng.Next()).With(NeckFlags)
                .Straight(Neck).With(ModuleFlags.NoRoad | ModuleFlags.NoWalls | ModuleFlags.Open);
            Shape(path, rng, Widen);
            // The closing neck reuses NeckFlags so both ends match.
            path.With(NeckFlags).Toward(0f).Straight(Neck);
            return path.Build(30f);
        }

        //How far from the nearer end of the built floor a point sits, in meters.
        protected static float FromEnd(GroundQuery q)
            => Mathf.Min(q.Step, q.Steps - 1 - q.Step) * 2f;

        protected virtual float FloorHeight(CourseData c, GroundQuery q) => 0f;

        //The boundary lifting by how far past the edge it is, rounded off where the floor ends.
        protected virtual float Boundary(CourseData c, GroundQuery q)
        {
            if (BoundaryHeight <= 0f) return 0f;
            // Climbs over the first 25 m past the edge and fades out between 60 and 105 m.
            float up = Mathf.SmoothStep(0f, 1f, q.Edge / 25f)
                * Mathf.SmoothStep(1f, 0f, (q.Edge - 60f) / 45f);

            //Where the other edge is close the crest gives way, so the track's channel stays one floor
            //instead of walling itself in.
            float yield = Mathf.Clamp01((q.OtherEdge - 4f) / 20f);
            // FromEnd counts 2 m per step. The crest is flat within 30 m of an end and full by 80
            // m, and it yields fully when the other edge is within 4 m, full height at 24 m.
            float end = Mathf.SmoothStep(0f, 1f, (FromEnd(q) - 30f) / 50f);

            // Scales the height by about 0.55 to 1.45.
            float vary = 0.55f + Mathf.PerlinNoise(q.Point.x * 0.025f + 11f, q.Point.y * 0.025f) * 0.9f;
            return BoundaryHeight * vary * up * yield * end;
        }

        public override float Ground(CourseData c, CourseData.Placement p, GroundQuery q)
        {
            // Negative Edge is on the floor. Zero and beyond is boundary.
            if (q.Edge >= 0f) return Boundary(c, q);

            //The floor's relief fades in away from the ends and from the edge.
            float seam = Mathf.SmoothStep(0f, 1f, (FromEnd(q) - OpenFrom + 10f) / 40f)
                * Mathf.Clamp01(-q.Edge / 6f);

            //Kept low near the centerline so the track itself stays level.
            seam *= Mathf.Lerp(0.12f, 1f, Mathf.SmoothStep(0f, 1f,
                (Mathf.Abs(q.Across - c.Line[q.Sample]) - 5f) / 25f));

            // Relief starts 90 m from an end and is full by 130 m, and it is full 6 m in from the
            // edge. It keeps 0.12 of its height within 5 m of the line and is full by 30 m away.
            // Zero seam skips FloorHeight.
            return seam <= 0f ? 0f : FloorHeight(c, q) * seam;
        }

        public override Color? PaintAt(CourseData c, CourseData.Placement p, GroundQuery q)
            => q.Edge < 0f ? FloorPaint : BoundaryPaint;

        //A world around nothing: props and background.
        public override void Decorate(ModuleSite site)
        {
            var props = new PropBuilder();
            var rocks = new MeshBuild();
            Props(site, props, rocks);
            site.SpawnNature(rocks, "rocks", true);
            site.Spawn(props, "props");
        }

        protected virtual void Props(ModuleSite site, PropBuilder props, MeshBuild rocks) { }

        //Whether a sample lies in the open part of the area, well clear of both ends.
        protected static bool IsOpen(ModuleSite site, int k)
            => site.Course.Has(site.At(k), ModuleFlags.Open)
                && Mathf.Min(k, site.SampleCount - 1 - k) * 2f > 110f;

        //Scatter points over the accessible ground only, clear of the track, its walls and the edge.
        protected static IEnumerable<Vector3> Spots(ModuleSite site, int tries, float clearOfLine, float wallGap = 4f)
        {
            var c = site.Course;
            // Each try yields at most one point, and rejected tries are dropped, so fewer than
            // tries points may come back.
            for (int i = 0; i < tries; i++)
            {
                int k = site.Random.Next(site.SampleCount);
                // Open samples carry the Open flag and lie more than 55 samples (110 m) from
                // either end.
                if (!IsOpen(site, k)) continue;

                int s = site.At(k);
                float half = site.Half(k) - wallGap;
                float across = site.Range(-half, half);
                if (Mathf.Abs(across - c.Line[s]) < clearOfLine) continue;

                var at = site.OnGround(site.Point(k, across));
                if (site.NearOtherRoad(at, 2f)) continue;
                yield return at;
            }
        }

        //Pulls distance fog in past the widest part of the floor.
        protected static void AreaFog(ModuleSite site, Color color, float density)
        {
            float depth = 0f;
            for (int k = 0; k < site.SampleCount; k++)
                depth = Mathf.Max(depth, site.Half(k));
            // Fog distance is the widest half-width plus 30 m.
            site.Fog(site.Along(5), depth + 30f, color, density,
                float.PositiveInfinity);
        }
    }

    //A stretch of dunes with cacti and sandstone outcrops.
    public class DunesArea : AreaModule
    {
        public override string Name => "Desert dunes";

        protected override Color FloorPaint => Nature.SandPaint;
        protected override float BoundaryHeight => 20f;

        protected override void Shape(PathBuilder path, System.Random rng, float width)
        {
            float side = Side(rng);
            // The second arc's bend is negated so the arcs turn opposite ways, but separate draws
            // mean they need not cancel exactly.
            path.Straight(40f, width).Arc(Range(rng, 150, 190f), Range(rng, 50, 70f)  * side, width).Straight(60f, width).Arc(Range(rng, 150, 190f), -Range(rng, 50, 70f)*side, width).Straight(30f, width);
        }

        protected override float FloorHeight(CourseData c, GroundQuery q)
        {
            var p = q.Point;
            float wave = Mathf.PerlinNoise(p.x * 0.010f + 5f, p.y * 0.010f);
            float crest = 1f - Mathf.Abs(Mathf.Sin(p.x * 0.060f + p.y * 0.028f + wave * 6f));
            // crest is 0 to 1, so its cube stays near 0 except along sharp ridges. This gives
            // about 0 to 8 m of dune, 0 to 4 m of swell and ±0.4 m of ripple.
            return crest * crest * crest * 8f /* big waves */
                + wave * 4f
                + (Mathf.PerlinNoise(p.x * 0.08f, p.y * 0.08f + 3f) - 0.5f) * 0.8f; /* ripples */
        }

        protected override void Props(ModuleSite site, PropBuilder props, MeshBuild rocks)
        {
            foreach (var p in Spots(site, 70, 10f))
                Nature.Outcrop(rocks, p, site.Range(3f, 9f), site.Random, Sandstone, Nature.SandPaint);

            foreach (var spot in Spots(site, 110, 6f))
            {
                // About 60% cacti, the rest bushes.
                if (site.Random.NextDouble() < 0.6) Scenery.Cactus(props, spot, site.Range(2.5f, 5f), site.Random);
                else Scenery.Bush(props, spot, site.Range(0.5f, 1f), site.Random,
                     new Color(0.55f, 0.5f, 0.3f));
            }

            ModuleScatter.Beside(site, 30f, 15f, 70f, (p, s) =>
            {
                Nature.Rock(rocks, p + Vector3.up * 4f,
                    new Vector3(site.Range(12f, 24f), site.Range(14f, 26f), site.Range(12f, 24f)),
                    site.Range(0f, 360f),
                    site.Range(0f, 100f), Sandstone, 0.3f, Nature.SandPaint);
            });
            ModuleScatter.Beside(site, 12f, 2f, 40f, (p, s) => Scenery.Cactus(props, p, site.Range(3f, 6f), site.Random));
        }

        private static readonly Color Sandstone = new Color(0f, 0.55f, 0.45f, 0f);
    }

    //A snow-covered highland: pine groves, rock outcrops, flat ice slabs and whiteout fog.
    public class TundraArea : AreaModule
    {
        public override string Name => "Snowy tundra";

        protected override Color FloorPaint => Nature.SnowPaint;
        protected override float BoundaryHeight => 26f;

        protected override void Shape(PathBuilder path, System.Random rng, float width)
        {
            float side = Side(rng);
            path.Straight(30f, width)
                .Arc(Range(rng, 140, 170f), Range(rng, 55, 75f)*side, width)
                .Arc(Range(rng, 140, 170f), -Range(rng, 90, 110f)*side, width)
                .Arc(Range(rng, 150, 180f), Range(rng, 35, 50f)*side, width)
                .Straight(20f, width);
        }

        protected override float FloorHeight(CourseData c, GroundQuery q)
        {
            var p = q.Point;
            // Roughly -2.1 to 3.9 m of rolling ground, plus ±0.6 m of hummocks.
            return (Mathf.PerlinNoise(p.x * 0.018f + 2f, p.y * 0.018f) - 0.35f) * 6f
                + (Mathf.PerlinNoise(p.x * 0.07f, p.y * 0.07f + 9f) - 0.5f) * 1.2f; /* snow hummocks */
        }

        protected override void Props(ModuleSite site, PropBuilder props, MeshBuild rocks)
        {
            foreach (var spot in Spots(site, 45, 15f, 6f))
            {
                // The upper bound is exclusive: 3 to 8 pines per grove, each snapped to the ground
                // within 7 m of the spot.
                int count = site.Random.Next(3, 9);
                for (int i = 0; i < count; i++)
                {
                    var at = site.OnGround(spot + new Vector3(site.Range(-7f, 7f), 0f, site.Range(-7f, 7f)));
                    Scenery.Pine(props, at, site.Range(7f, 14f), site.Random, snowy: true);
                }
            }

            foreach (var spot in Spots(site, 50, 9f, 4f))
                Nature.Outcrop(rocks, spot, site.Range(2.5f, 7f), site.Random, Nature.RockPaint, Nature.SnowPaint);

            foreach (var spot in Spots(site, 25, 8f, 10f))
            {
                //A straight slab lying flat, raised just above its highest corner.
                float width = site.Range(6f, 12f), depth = site.Range(9f, 18f);
                // A rectangle repeats every 180 degrees, so this range covers every heading.
                var rot = Quaternion.Euler(0f, site.Range(0f, 180f), 0f);
                var corners = new[] {
                    new Vector3(-width, 0f, -depth), new Vector3(width, 0f, -depth),
                    new Vector3(width, 0f, depth), new Vector3(-width, 0f, depth)
                };
                float min = float.MaxValue, max = float.MinValue;
                for (int i = 0; i < 4; i++)
                {
                    // Corners are scaled by 0.5, so the slab measures 6 to 12 m by 9 to 18 m.
                    corners[i] = site.OnGround(spot + rot * corners[i] * 0.5f);
                    min = Mathf.Min(min, corners[i].y);
                    max = Mathf.Max(max, corners[i].y);
                }
                //Skip ground that is too uneven for a flat slab.
                if (max - min > 0.8f) continue;
                // Raising instead of averaging keeps every corner at or above the ground, by up to
                // 0.88 m at the lowest.
                for (int i = 0; i < 4; i++) corners[i].y = max + 0.08f;
                props.Panel(corners[0], corners[1], corners[2], corners[3], Vector3.up, Ice);
            }

            ModuleScatter.Beside(site, 5f, 4f, 70f, (p, s) => Scenery.Pine(props, p, site.Range(8f, 15f), site.Random,
                snowy: true));
            AreaFog(site, Whiteout, 0.02f);
        }

        private static readonly Color Ice = new Color(0.7f, 0.88f, 1f, 0.55f);
        private static readonly Color Whiteout = new Color(0.86f, 0.89f, 0.93f);
    }

    //A cave: walls and a roof closing over the stretch, pillars, stalagmites underfoot and dark fog.
    public class CavesArea : AreaModule
    {
        public override string Name => "Caves";
        /// <summary>
        /// Overrides the base 30 with 0.
        /// </summary>
        public override float Valley => 0f;
        protected override float Widen => 50f;
        const float ROOF = 15f;
        const float WALLTOP = ROOF + 12f;
        const float LIP = 16f;
        const float Overhang = 0.5f;

        protected override Color FloorPaint => FloorRock;
        protected override Color BoundaryPaint => Nature.RockPaint;

        protected override void Shape(PathBuilder path, System.Random rng, float width)
        {
            float side = Side(rng);
            path.Straight(30f, width).Toward(side * 20f)
                .Arc(Range(rng, 150f, 200f), 30f*side, width)
                .Straight(50f, width).Toward(side*-7f)
                .Straight(70f, width).Toward(0f).Arc(Range(rng, 150f, 200f), -40f*side, width).Straight(30f, width);
        }

        //Roofed over the neck at each end.
        public override bool Roofed(CourseData c, CourseData.Placement p, int k)
        {
            int count = c.Count;
            // Wraps the span when the placement runs past the end of the loop. With 100 samples,
            // From 90 and To 10 give (-80 % 100 + 100) % 100 + 1 = 21 samples.
            int length = ((p.To - p.From) % count + count) % count + 1;
            // Roofed within 35 samples (70 m) of either end of the placement.
            return Mathf.Min(k, length - 1 - k) * 2f < Neck;
        }

        //The pillars beside a sample's centerline: one against the wall when the line runs far to a side,
        //a pair either side of it when it runs slightly off center.
        readonly List<Vector2> pillars = new();

        static void Pillars(CourseData c, int sample, List<Vector2> into)
        {
            into.Clear();
            float line = c.Line[sample];

            //The line is shifting here: no pillars.
            if (Mathf.Abs(c.Line[c.Wrap(sample - 8)] - c.Line[c.Wrap(sample + 8)]) > 1.5f) return;

            // No pillars where the line moves more than 1.5 m between 8 samples before and 8
            // after.
            float absolute = Mathf.Abs(line);
            float sign = Mathf.Sign(line);

            if (absolute > 17f)
            {
                // Past 17 m off center there is one pillar, 22 m (LIP + 6) back toward center from
                // the line. Its size climbs from 0 at 17 m to 10 at 19 m.
                into.Add(new Vector2(line - sign * (LIP + 6f), 10f * Mathf.Clamp01((absolute - 17f) / 2f)));
                return;
            }

            if (absolute > 4.5f && absolute < 9.5f)
            {
                // Between 4.5 and 9.5 m there is a pair 16 m (LIP) either side. Their size peaks
                // at 5 when the line sits 7 m off and falls to 0 at both bounds.
                float height = 5f * Mathf.Clamp01(1f - Mathf.Abs(absolute - 7f) / 2.5f);
                into.Add(new Vector2(line + LIP, height));
                into.Add(new Vector2(line - LIP, height));
            }
        }

        //Brings the roof and walls down toward the ends of the area.
        static float RoofEase(float fromEnd) => Mathf.SmoothStep(0f, 1f, (fromEnd - 30f) / 25f);

        protected override float FloorHeight(CourseData c, GroundQuery q)
        {
            var p = q.Point;
            // About ±0.6 m plus ±0.2 m, so the floor stays nearly flat.
            return (Mathf.PerlinNoise(p.x * 0.12f, p.y * 0.12f) - 0.5f) * 1.2f
                + (Mathf.PerlinNoise(p.x * 0.35f + 4f, p.y * 0.35f) - 0.5f) * 0.4f; /* stalagmites */
        }

        protected override float Boundary(CourseData c, GroundQuery q)
        {
            //Undulating rock past the lip.
            float vary = (Mathf.PerlinNoise(q.Point.x * 0.030f, q.Point.y * 0.030f + 5f) - 0.3f) * 10f
                * Mathf.Clamp01((q.Edge - LIP) / ROOF);
            // Past the 16 m lip, noise adds about -3 to 7 m, faded in over the next 15 m. The rock
            // rises fully within 14 m of the edge and fades between 60 and 110 m out.
            float up = Mathf.SmoothStep(0f, 1f, q.Edge / 14f)
                * Mathf.SmoothStep(1f, 0f, (q.Edge - 60f) / 50f);

            //Where the other edge is close it yields, so the track's channel stays one floor instead of
            //walling itself in.
            float yield = Mathf.Clamp01((q.OtherEdge - 4f) / 20f);

            // 29 m base height, eased to nothing near the ends like the walls.
            return (29f + vary) * up * yield * RoofEase(FromEnd(q));
        }

        public override void Decorate(ModuleSite site)
        {
            // Base spawns props and loose rocks first. Walls, pillars and roof then go into their
            // own mesh.
            base.Decorate(site);
            int count = site.SampleCount;
            var c = site.Course;

            //The vertical wall, floor-colored at its foot, rock above.
            var m = new MeshBuild();
            // RoofEase is 0 within 30 m of an end and reaches 1 at 55 m, so walls rise from
            // nothing to WALLTOP, 27 m. Paint below 2 m is floor rock.
            Cliffs.Walls(site, m, k => WALLTOP * RoofEase(Mathf.Min(k, count - 1 - k) * 2f),
                LIP, up => up < 2f ? FloorRock : Nature.RockPaint, Nature.RockPaint);

            //Pillars over the open part of the cave.
            for (int k = 0; k < count; k += 4)
            {
                // Pillars clears the shared list first, so each sample sees only its own pillars.
                Pillars(c, site.At(k), pillars);
                if (!IsOpen(site, k)) continue;

                foreach (var v in pillars)
                {
                    // With the scales above, a single pillar shows only past about 17.3 m and a
                    // pair only between about 5.25 and 8.75 m.
                    if (v.y < 1.5f) continue;

                    float facing = site.Facing(k).eulerAngles.y + site.Range(-10f, 10f);
                    float height = 25f;
                    // Centered 8.75 m up, 36.25 m tall, 2.2 times the pillar size wide, with
                    // facing jittered by ±10 degrees.
                    Nature.Rock(m, site.Point(k, v.x, height * 0.35f),
                        new Vector3(v.y * 2.2f, height * 1.45f, 11f), facing, site.Range(0f, 100f), Nature.RockPaint, 0.25f);
                }
            }
            BuildRoof(site, m);
            site.SpawnNature(m, "rock", true);

            //Darker from just past the run-up all the way through.
            site.Fog(site.Along(5), ROOF + 45f, Gloom, 0.011f);
        }

        //The roof's underside height at a point: higher in the middle, lower toward the sides, ragged.
        float RoofY(ModuleSite site, int k, float x, float reach)
        {
            var c = site.Point(k, x);

            float across = Mathf.Clamp01(Mathf.Abs(x) / reach);
            // The lobe runs from 17.25 m at the center to 11.25 m at reach, and the noise below
            // adds up to ±3 m and ±0.9 m.
            float lobe = ROOF * Mathf.Lerp(1.15f, 0.75f, across * across);

            return lobe
                + (Mathf.PerlinNoise(c.x * 0.07f, c.z * 0.07f) - 0.5f) * 6f
                + (Mathf.PerlinNoise(c.x * 0.22f + 3f, c.z * 0.22f) - 0.5f) * 1.8f;
        }

        //A few scattered openings in the ceiling where a noise field comes up, over the open part only.
        bool Skylight(ModuleSite site, int k, float x, float reach)
        {
            // No skylights within LIP (16 m) of the roof's outer edge, so the sides stay closed.
            if (Mathf.Abs(x) > reach - LIP || !IsOpen(site, k)) return false;
            var c = site.Point(k, x);
            return Mathf.PerlinNoise(c.x * 0.035f + 40f, c.z * 0.035f - 12f) > 0.72f;
        }

        //The roof over each run of covered samples: outside tunnels and clear of the very ends.
        void BuildRoof(ModuleSite site, MeshBuild m)
        {
            int count = site.SampleCount;
            // A sample is covered outside tunnels and at least 15 samples (30 m) from either end.
            bool Covered(int k) => !site.InTunnel(k) && Mathf.Min(k, count - 1 - k) * 2f >= 30f;

            float widest = 0f;
            for (int k = 0; k < count; k++)
                widest = Mathf.Max(widest, site.Half(k));
            // Columns are about 3 m apart across the widest sample plus overhang. A widest half of
            // 50 gives ceil(60.5 * 2 / 3) + 1 = 42.
            int cols = Mathf.CeilToInt((widest + Overhang + 10f) * 2f / 3f) + 1;

            int from = 0;
            while (from < count)
            {
                if (!Covered(from))
                {
                    from++;
                    continue;
                }
                int to = from;
                while (to + 1 < count && Covered(to + 1)) to++;
                // A run shorter than three samples gets no roof.
                if (to - from >= 2) RoofRun(site, m, from, to, cols);
                from = to + 1;
            }
        }

        //One stretch of roof: an underside and a top surface over a grid, walled around skylights and at both
        //ends, with spikes hanging from the underside.
        void RoofRun(ModuleSite site, MeshBuild m, int k0, int k1, int cols)
        {
            int rows = k1 - k0 + 1;
            var under = new int[rows, cols];
            var over = new int[rows, cols];
            var hole = new bool[rows, cols];

            // Duplicates a vertex with its own normal, so shaft and cap walls get hard edges
            // instead of sharing the roof's up or down normals.
            int Copy(int vertex, Vector3 normal) => m.Vertex(m.VertexAt(vertex), normal, Vector2.zero, Nature.RockPaint);

            for (int r = 0; r < rows; r++)
            {
                int k = k0 + r;
                float reach = site.Half(k) + Overhang + 10f;
                for (int j = 0; j < cols; j++)
                {
                    // cols is the same for every row so indices line up between rows, and narrower
                    // rows just pack their columns closer.
                    float x = Mathf.Lerp(-reach, reach, j / (cols - 1f));
                    Vector3 at = site.Point(k, x, RoofY(site, k, x, reach));
                    under[r, j] = m.Vertex(at, Vector3.down, Vector2.zero, Nature.RockPaint);
                    // The roof is 4 to 9 m thick.
                    float thickness = 4f + Mathf.PerlinNoise(at.x * 0.05f + 9f, at.z * 0.05f) * 5f;
                    over[r, j] = m.Vertex(at + Vector3.up * thickness, Vector3.up, Vector2.zero, RoofTop);
                    // hole[r, j] stands for the cell that starts at grid point (r, j).
                    hole[r, j] = Skylight(site, k, x, reach);
                }
            }

            for (int r = 0; r < rows - 1; r++)
            {
                for (int j = 0; j < cols - 1; j++)
                {
                    // Skylight cells get no underside or top, and the solid cells around them wall
                    // their edges.
                    if (hole[r, j]) continue;

                    //Closes the edge between two grid points when the neighbouring cell is a skylight.
                    void Shaft(int ar, int aj, int br, int bj, int nr, int nj)
                    {
                        // Cells run from 0 to rows-2 and cols-2. An edge is walled only when the
                        // cell across it is in range and is a skylight.
                        if (nr < 0 || nr >= rows - 1 || nj < 0 || nj >= cols - 1 || !hole[nr, nj]) return;
                        Vector3 toward = m.VertexAt(under[nr, nj]) - m.VertexAt(under[r, j]);
                        // Flattened so the shaft wall's normal is horizontal and points into the
                        // hole.
                        toward.y = 0f;
                        int a = Copy(under[ar, aj], toward);
                        int b = Copy(under[br, bj], toward);
                        int topA = Copy(over[ar, aj], toward);
                        int topB = Copy(over[br, bj], toward);
                        m.TriFacing(a, b, topB, topA, toward);
                    }

                    m.TriFacing(under[r, j], under[r + 1, j], under[r + 1, j + 1], under[r, j + 1], Vector3.down);
                    m.TriFacing(over[r, j], over[r + 1, j], over[r + 1, j + 1], over[r, j + 1], Vector3.up);
                    // These are the four edges of this solid cell, each checked against the cell
                    // on that side: previous row, next row, previous column, next column.
                    Shaft(r, j, r, j + 1, r - 1, j);
                    Shaft(r + 1, j, r + 1, j + 1, r + 1, j);
                    Shaft(r, j, r + 1, j, r, j - 1);
                    Shaft(r, j + 1, r + 1, j + 1, r, j + 1);
                }
            }

            //Caps at both ends of the run.
            foreach (int r in new[] { 0, rows - 1 })
            {
                // Caps face back along the tangent at the first row and forward at the last.
                Vector3 outward = site.Course.Tangents[site.At(k0 + r)] * (r == 0 ? -1f : 1f);
                for (int j = 0; j < cols - 1; j++)
                {
                    int a = Copy(under[r, j], outward);
                    int b = Copy(under[r, j + 1], outward);
                    int topA = Copy(over[r, j], outward);
                    int topB = Copy(over[r, j + 1], outward);
                    m.TriFacing(a, b, topB, topA, outward);
                }
            }

            //Spikes hanging from the underside, away from the skylights.
            for (int r = 0; r < rows; r += 2)
            {
                // Every second row and every odd column.
                for (int j = 1; j < cols - 1; j += 2)
                {
                    // Hole flags exist only for cells up to rows-2 and cols-2, so the last row and
                    // column read the cell beside them. About 22% of points get a spike.
                    if (hole[Mathf.Min(r, rows - 2), Mathf.Min(j, cols - 2)] || site.Random.NextDouble() > 0.22) continue;
                    // The root starts 0.6 m up inside the roof's underside.
                    Vector3 root = m.VertexAt(under[r, j]) + Vector3.up * 0.6f;
                    Nature.Spike(m, root, site.Range(1.5f, 5f), site.Range(0.5f, 1.6f), true, site.Range(0f, 100f), Nature.RockPaint);
                }
            }
        }

        //Stalagmites and small outcrops on the floor.
        protected override void Props(ModuleSite site, PropBuilder props, MeshBuild rocks)
        {
            foreach (var spot in Spots(site, 90, 7f, 2f))
            {
                // 55% stalagmites sunk 0.5 m into the floor, the rest outcrops.
                if (site.Random.NextDouble() < 0.55)
                    Nature.Spike(rocks, spot + Vector3.down * 0.5f, site.Range(2f, 6f), site.Range(0.8f, 2f), false, site.Range(0f, 100f), FloorRock);
                else
                    Nature.Outcrop(rocks, spot, site.Range(1.5f, 4f), site.Random, Nature.RockPaint, null);
            }
        }

        private static readonly Color FloorRock = new Color(0.35f, 0f, 0.65f, 0f);
        private static readonly Color Gloom = new Color(0.16f, 0.15f, 0.14f);
        private static readonly Color RoofTop = new Color(0.3f, 0f, 0.4f, 0f);
    }
}
