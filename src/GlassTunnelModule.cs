/*
 * Builds a course module whose road dips below a round lake and runs through a glass tube along
 * its bed. Path sets the road's shape; Features, Ground and PaintAt shape and paint the terrain;
 * Decorate places the water, the tube and the lake life. Center and Land both read the placement's
 * middle sample, so the basin, the shore wall, the sand disc, the water height and the bed scatter
 * all centre on the same point. The static constructor gives the module's colours their surface
 * kinds in Surfaces, so materials later built for those colours pick up the matching textures.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = System.Random;

namespace IxraTia
{
    /// <summary>
    /// A level road that dips into a round lake and runs along its bed through a glass tube, then climbs back out.
    /// The lake bed is dressed with rocks, coral, kelp and schools of fish under a murky fog.
    /// </summary>
    public class GlassTunnelModule : CourseModule
    {
        public override string Name => "Glass tunnel";
        public override float Valley => 110f;
        public override bool LevelGround => true;

        /// <summary>
        /// The first Rise is given -Depth and the last Rise is given 0, with two Arc calls and a 30
        /// m straight between them. Each Arc gets a random value in 90–120 and a random value in
        /// 35–50 whose sign comes from Side. The path is built with width 14 and the NoWalls flag.
        /// </summary>
        public override ModulePath Path(Random rng)
        {
            return new PathBuilder()
                .Straight(20f)
                .Rise(150f, -Depth)
                .Arc(Range(rng, 90f, 120f), Range(rng, 35f, 50f) * Side(rng), 0f)
                .Straight(30f)
                .Arc(Range(rng, 90f, 120f), Range(rng, 35f, 50f) * Side(rng), 0f)
                .Rise(150f, 0f)
                .Straight(20f)
                .Build(14f, ModuleFlags.NoWalls);
        }

        // ── the lake ──────────────────────────────────────────────────────────
        //
        // A round lake centred on the middle of the placement.
        private const float Depth = 18f;
        /// <summary>
        /// Height of the tube's crown above the road. Ring uses it and so does the roof threshold
        /// in Roofed.
        /// </summary>
        private const float TubeHeight = 6.5f;
        /// <summary>
        /// Gap between land height at the middle sample and the water surface. Decorate, Roofed and
        /// the basin level in Features all subtract it.
        /// </summary>
        private const float WaterBelowLand = 1.2f;

        private const float LakeRadius = 175f;

        /// <summary>
        /// 148.75 m, inside the 175 m basin, so the sand disc stops short of the shore.
        /// </summary>
        private const float LakeOuter = LakeRadius * 0.85f;

        /// <summary>
        /// Fog density handed to site.Fog at the end of Decorate, together with Murk and the water
        /// height.
        /// </summary>
        private const float WaterFog = 0.022f;

        /// <summary>
        /// Alpha 0.18 keeps the tube see-through. The glass panels in Decorate use this colour.
        /// </summary>
        private static readonly Color Glass = new Color(0.7f, 0.88f, 0.95f, 0.18f);
        private static readonly Color WaterColor = new Color(0.1f, 0.38f, 0.5f, 0.6f);
        private static readonly Color WaterBelow = new Color(0.25f, 0.55f, 0.6f, 0.88f);
        private static readonly Color Rib = new Color(0.5f, 0.53f, 0.57f);
        private static readonly Color Murk = new Color(0.08f, 0.32f, 0.38f);

        private static readonly Color[] CoralColors =
        {
            new Color(0.95f, 0.45f, 0.55f), new Color(1f, 0.6f, 0.25f), new Color(0.65f, 0.35f, 0.85f),
            new Color(0.98f, 0.85f, 0.3f), new Color(0.3f, 0.75f, 0.7f), new Color(0.9f, 0.3f, 0.35f),
        };

        private static readonly Color[] FishColors =
        {
            new Color(1f, 0.55f, 0.1f), new Color(0.95f, 0.85f, 0.2f), new Color(0.35f, 0.6f, 0.95f), new Color(0.85f, 0.85f, 0.9f),
        };

        private static readonly Color Kelp = new Color(0.35f, 0.42f, 0.12f);
        private static readonly Color KelpDark = new Color(0.25f, 0.32f, 0.1f);

        /// <summary>
        /// Kelp and KelpDark map to Straw and Rib maps to Galvanized, which Surfaces.For gives a
        /// metallic value of 0.6. Every coral colour maps to Coral, which tiles at 1 m, and every
        /// fish colour maps to Plastic. Registration is keyed on the colour value, so these exact
        /// Color values must be the ones later passed to the prop builders.
        /// </summary>
        static GlassTunnelModule()
        {
            foreach (Color coral in CoralColors) Surfaces.Register(coral, SurfaceKind.Coral);
            foreach (Color fish in FishColors) Surfaces.Register(fish, SurfaceKind.Plastic);
            Surfaces.Register(Kelp, SurfaceKind.Straw);
            Surfaces.Register(KelpDark, SurfaceKind.Straw);
            Surfaces.Register(Rib, SurfaceKind.Galvanized);
        }

        /// <summary>
        /// The road point at the placement's middle sample, as found by ModuleScatter.Middle.
        /// </summary>
        private static Vector3 Center(CourseData c, CourseData.Placement p) => c.Points[ModuleScatter.Middle(c, p)];

        /// <summary>
        /// The road height at the middle sample minus that sample's Lift. The water level and the
        /// shore wall are measured from this value.
        /// </summary>
        private static float Land(CourseData c, CourseData.Placement p)
        {
            int m = ModuleScatter.Middle(c, p);
            return c.Points[m].y - c.Lift[m];
        }

        /// <summary>
        /// Adds one basin feature of radius LakeRadius at the middle sample. Its floor sits
        /// WaterBelowLand below that sample's road height.
        /// </summary>
        public override void Features(CourseData c, CourseData.Placement p, List<TerrainFeature> features)
        {
            Vector3 centre = Center(c, p);
            features.Add(new TerrainFeature
            {
                Center = new Vector2(centre.x, centre.z), Radius = LakeRadius, Flat = 0.5f, Basin = true,
                BasinY = centre.y - WaterBelowLand,
            });
        }

        public override float GroundReach => 400f;

        // Road below the water surface, less the tube and a margin, is roofed.
        public override bool Roofed(CourseData c, CourseData.Placement p, int k)
        {
            // The threshold is land − 1.2 − 6.5 − 0.5, that is land − 8.2. With land at 100, a
            // sample returns true when its height is above 91.8.
            return c.Points[c.Wrap(p.From + k)].y > Land(c, p) - WaterBelowLand - TubeHeight - 0.5f;
        }

        public override float Ground(CourseData c, CourseData.Placement p, GroundQuery q)
        {
            // Queries with a negative Edge get no added ground.
            if (q.Edge < 0f) return 0f;
            Vector3 centre = Center(c, p);
            float distance = Vector2.Distance(q.Point, new Vector2(centre.x, centre.z));
            // Perlin noise lies in [0,1], so the wall top ranges from land − 0.3 to land + 5.7.
            // The result is how far that top stands above the query height. Where the top is
            // already at or below the ground, nothing is added.
            float wall = Land(c, p) + 1.5f + (Mathf.PerlinNoise(q.Point.x * 0.03f, q.Point.y * 0.03f) - 0.3f) * 6f - q.Height;
            if (wall <= 0f) return 0f;
            // The first SmoothStep is 0 within 105 m of the centre (0.6 R) and 1 beyond 157.5 m
            // (0.9 R). The second is 0 at Edge ≤ 1 and 1 at Edge ≥ 7. The shore wall therefore
            // rises only near the rim and away from the road.
            return wall * Mathf.SmoothStep(0f, 1f, (distance - LakeRadius * 0.6f) / (LakeRadius * 0.3f)) * Mathf.SmoothStep(0f, 1f, (q.Edge - 1f) / 6f);
        }

        // Sand inside the lake's shore.
        public override Color? PaintAt(CourseData c, CourseData.Placement p, GroundQuery q)
        {
            Vector3 centre = Center(c, p);
            // Null leaves the ground paint outside the sand disc to other painters.
            return Vector2.Distance(q.Point, new Vector2(centre.x, centre.z)) < LakeOuter ? Nature.SandPaint : (Color?)null;
        }

        // ── decoration ────────────────────────────────────────────────────────
        public override void Decorate(ModuleSite site)
        {
            CourseData c = site.Course;
            Vector3 center = Center(c, site.Placement);
            // Water surface height. The tube, the bed spots, the kelp caps and the fog all measure
            // from it.
            float waterY = Land(c, site.Placement) - WaterBelowLand;

            // A spot on the lake bed with at least minDepth of water over it, clear of the road.
            Vector3? BedSpot(float minDepth, float clearOfRoad)
            {
                // Gives up after 12 random tries, so callers must handle null. This is why the
                // scatter loops below place fewer items than their counts.
                for (int tries = 0; tries < 12; tries++)
                {
                    float angle = site.Range(0f, Mathf.PI * 2f);
                    // Taking the square root of a uniform value spreads the spots evenly by area
                    // over a disc of radius 161 m (0.92 × 175), not crowding them at the centre.
                    float r = Mathf.Sqrt(site.Range(0f, 1f)) * LakeRadius * 0.92f;
                    Vector3 spot = new Vector3(center.x + Mathf.Cos(angle) * r, 0f, center.z + Mathf.Sin(angle) * r);
                    if (site.NearAnyRoad(spot, clearOfRoad) || !site.HasGround(spot)) continue;
                    spot.y = site.GroundY(spot, float.NaN);
                    // Rejects bed that is shallower than minDepth below the water surface.
                    if (spot.y > waterY - minDepth) continue;
                    return spot;
                }
                return null;
            }

            // ── tube geometry ──
            // A half circle over the road, from one edge to the other.
            Vector3 Ring(int k, float half, float angle) => c.Edge(k, -Mathf.Cos(angle) * half) + Vector3.up * (Mathf.Sin(angle) * TubeHeight);

            PropBuilder p = new PropBuilder();
            float plate = 0.5f;                                            // glass stands clear of the road edge

            int n = site.SampleCount;

            // Water surface, seen from above and from below.
            MeshBuild surface = p.Clear(WaterColor);
            MeshBuild water = p.Clear(WaterBelow);
            // A fan of 48 wedges forms a disc of radius LakeRadius at waterY. The same triangles
            // go into two meshes, one with an upward normal and one with a downward normal.
            for (int t = 0; t < 48; t++)
            {
                float a0 = t * Mathf.PI * 2f / 48f, a1 = (t + 1) * Mathf.PI * 2f / 48f;
                Vector3 o = new Vector3(center.x, waterY, center.z);
                Vector3 p0 = o + new Vector3(Mathf.Cos(a0), 0f, Mathf.Sin(a0)) * LakeRadius;
                Vector3 p1 = o + new Vector3(Mathf.Cos(a1), 0f, Mathf.Sin(a1)) * LakeRadius;
                surface.Triangle(o, p0, p1, Vector3.up);
                water.Triangle(o, p0, p1, Vector3.down);
            }

            for (int k = 0; k < n - 1; k++)
            {
                int a = site.At(k), b = site.At(k + 1);
                // Sections in a tunnel, or wholly above the water, get no tube.
                if (site.InTunnel(k) || site.InTunnel(k + 1)) continue;
                // Skips a section only when both of its ends are more than 0.3 m above the water.
                // A section crossing the surface still gets glass.
                if (c.Points[a].y > waterY + 0.3f && c.Points[b].y > waterY + 0.3f) continue;
                // The tube's half width at each end is that sample's road half width plus 0.5 m.
                float half0 = site.Half(k) + plate, half1 = site.Half(k + 1) + plate;

                const int Segs = 12;
                for (int s = 0; s < Segs; s++)
                {
                    // Twelve steps over π sweep the half circle from one road edge, over the
                    // crown, to the other edge.
                    float a0 = Mathf.PI * s / Segs, a1 = Mathf.PI * (s + 1) / Segs;
                    Vector3 I0 = Ring(a, half0, a0), I1 = Ring(b, half1, a0);
                    Vector3 O1 = Ring(b, half1, a1), O0 = Ring(a, half0, a1);
                    // The normal hint points from 1 m above the road centre to the panel's middle,
                    // so it points outward from the tube.
                    p.Panel(I0, I1, O1, O0, (I0 + O1) * 0.5f - (c.Points[a] + Vector3.up), Glass, true, true, true);

                    // A rib is drawn on every fourth section, 0.15 m outside the glass both across
                    // and above. It uses only the near end's half width.
                    if (k % 4 == 0)
                    {
                        Vector3 r0 = c.Edge(a, -Mathf.Cos(a0) * (half0 + 0.15f)) + Vector3.up * (Mathf.Sin(a0) * (TubeHeight + 0.15f));
                        Vector3 r1 = c.Edge(a, -Mathf.Cos(a1) * (half0 + 0.15f)) + Vector3.up * (Mathf.Sin(a1) * (TubeHeight + 0.15f));
                        Scenery.Beam(p, r0, r1, 0.3f, Rib, false);
                    }
                }

                // On every second section, a pier goes under each side where the road stands more
                // than 0.3 m above the ground. Its height is the gap plus 0.6 and its centre sits
                // 0.2 m below the gap's middle. Its colour is registered in Surfaces as Concrete.
                if (k % 2 == 0)
                    foreach (float side in new[] { -1f, 1f })
                    {
                        Vector3 foot = c.Edge(a, side * (half0 + 0.4f));
                        float land = site.GroundY(foot, float.NaN);
                        if (foot.y - land <= 0.3f) continue;
                        p.Box(new Vector3(foot.x, (foot.y + land) * 0.5f - 0.2f, foot.z), site.Facing(k),
                            new Vector3(1f, foot.y - land + 0.6f, 4.2f), new Color(0.45f, 0.47f, 0.46f), true);
                    }
            }

            // ── lake bed ──
            MeshBuild rocks = new MeshBuild();
            // Rocks need 2 m of water over them and must be 2 m clear of the road. Coral below
            // needs 2.5 m of water and only 0.5 m of clearance.
            for (int i = 0; i < 30; i++) { Vector3? spot = BedSpot(2f, 2f); if (spot != null) Nature.Outcrop(rocks, spot.Value, site.Range(2f, 6f), site.Random, Nature.RockPaint, Nature.SandPaint); }

            for (int i = 0; i < 140; i++) { Vector3? spot = BedSpot(2.5f, 0.5f); if (spot != null) Coral(p, spot.Value, site); }

            for (int i = 0; i < 16; i++)
            {
                Vector3? spot = BedSpot(6f, 1.5f);
                if (spot == null) continue;
                GameObject patch = new GameObject("Kelp");
                patch.transform.SetParent(site.Root, false);
                patch.transform.localPosition = spot.Value;
                PropBuilder kelp = new PropBuilder();
                // Next's upper bound is exclusive, so a patch gets 6 to 13 strands.
                int strands = site.Random.Next(6, 14);
                for (int s = 0; s < strands; s++)
                {
                    Vector3 at = new Vector3(site.Range(-5f, 5f), 0f, site.Range(-5f, 5f));
                    // Caps each strand 1 m below the surface. BedSpot(6, …) guarantees at least 6
                    // m of water, so the cap is never below 5 m.
                    float height = Mathf.Min(site.Range(6f, 14f), waterY - spot.Value.y - 1f);
                    KelpStrand(kelp, at, height, site);
                }
                kelp.Spawn(patch.transform, "Kelp");
                // The whole patch sways as one object about a random horizontal axis. Each patch
                // has its own amplitude, period and phase.
                Sway sway = patch.AddComponent<Sway>();
                sway.Axis = new Vector3(site.Range(-1f, 1f), 0f, site.Range(-1f, 1f)).normalized;
                sway.Degrees = site.Range(2f, 4f);
                sway.Period = site.Range(4f, 7f);
                sway.Phase = site.Range(0f, 1f);
            }

            for (int i = 0; i < 12; i++)
            {
                Vector3? spot = BedSpot(5f, 0f);
                if (spot == null) continue;
                float deep = waterY - spot.Value.y;
                GameObject school = new GameObject("Fish");
                school.transform.SetParent(site.Root, false);
                // The school floats between 1.5 m and max(2, depth − 2) above the bed. The bed is
                // at least 5 m deep here, so the upper bound is at least 3.
                school.transform.localPosition = spot.Value + Vector3.up * site.Range(1.5f, Mathf.Max(2f, deep - 2f));
                PropBuilder shoal = new PropBuilder();
                Color hue = FishColors[site.Random.Next(FishColors.Length)];
                float radius = site.Range(3f, 9f);
                int fish = site.Random.Next(8, 22);
                float size = site.Range(0.25f, 0.5f);
                for (int f = 0; f < fish; f++)
                {
                    float ang = f * Mathf.PI * 2f / fish + site.Range(-0.15f, 0.15f);
                    // Fish are spaced evenly round a ring of the school's radius, with small
                    // jitter in angle, height and radius.
                    Vector3 at = new Vector3(Mathf.Cos(ang), site.Range(-0.6f, 0.6f), Mathf.Sin(ang)) * (radius + site.Range(-1f, 1f));
                    // (−sin, 0, cos) is the ring's tangent, so each fish faces along the circle.
                    Quaternion heading = Quaternion.LookRotation(new Vector3(-Mathf.Sin(ang), 0f, Mathf.Cos(ang)));
                    Fish(shoal, at, heading, size * site.Range(0.8f, 1.2f), hue);
                }
                shoal.Spawn(school.transform, "School");
                // Dividing by the radius keeps linear speed fixed. Range × 6 × π/180 gives about
                // 0.84–1.88 m/s. For example, 12 at radius 6 is −12°/s, or about 1.26 m/s.
                school.AddComponent<Spin>().DegreesPerSecond = -site.Range(8f, 18f) * 6f / radius;
            }

            site.SpawnNature(rocks, "lake bed rocks", true);

            site.Spawn(p, "props");
            // Fog is added after everything is spawned. It uses the lake centre, the lake radius
            // and the water height.
            site.Fog(new[] { center }, LakeRadius, Murk, WaterFog, waterY);
        }

        /// <summary>
        /// Picks one palette colour and one of four shapes. Shape 0 is a single prism set 0.2 m
        /// into the bed. Shape 1 is five thin prisms, each tilted up to 35°. Shape 2 is a 0.08 m
        /// thick plate standing on the spot. Shape 3 is four prisms jittered within 0.5 m.
        /// </summary>
        private static void Coral(PropBuilder p, Vector3 at, ModuleSite site)
        {
            Color hue = CoralColors[site.Random.Next(CoralColors.Length)];
            int kind = site.Random.Next(4);
            if (kind == 0) { float h = site.Range(0.6f, 1.5f); p.Prism(at + Vector3.down * 0.2f, h * 0.9f, h, hue, 9, h * 0.55f, false); }
            else if (kind == 1)
            {
                for (int b = 0; b < 5; b++)
                {
                    p.Prism(at, site.Range(0.8f, 2f), 0.12f, hue, 5, 0.05f, false,
                        Quaternion.Euler(site.Range(-35f, 35f), site.Range(0f, 360f), site.Range(-35f, 35f)));
                }
            }
            else if (kind == 2)
            {
                float h = site.Range(1f, 2.2f);
                p.Box(at + Vector3.up * h * 0.5f, Quaternion.Euler(site.Range(-10f, 10f), site.Range(0f, 360f), 0f), new Vector3(h, h, 0.08f), hue, false);
            }
            else
                for (int b = 0; b < 4; b++) p.Prism(at + new Vector3(site.Range(-0.5f, 0.5f), -0.1f, site.Range(-0.5f, 0.5f)), site.Range(0.6f, 1.8f), site.Range(0.15f, 0.3f), hue, 6, -1f, false);
        }

        // A strand is a leaning, wobbling chain of beams with a leaf on every second joint.
        private static void KelpStrand(PropBuilder p, Vector3 foot, float height, ModuleSite site)
        {
            Vector3 prev = foot;
            // The strand has roughly 1.4 m segments and at least 2. For example, a 10 m strand
            // gets 7 segments of about 1.43 m each.
            int steps = Mathf.Max(2, Mathf.RoundToInt(height / 1.4f));
            Vector3 lean = new Vector3(site.Range(-0.25f, 0.25f), 1f, site.Range(-0.25f, 0.25f));
            for (int s = 0; s < steps; s++)
            {
                Vector3 wobble = new Vector3(Mathf.Sin(s * 0.9f) * 0.2f, 0f, Mathf.Cos(s * 0.7f) * 0.2f);
                Vector3 dir = (lean + wobble).normalized;
                // Each direction is normalised, so the segment lengths sum to the full height. The
                // lean and wobble make the tip end lower than that.
                Vector3 next = prev + dir * (height / steps);
                Scenery.Beam(p, prev, next, 0.12f, s % 2 == 0 ? Kelp : KelpDark, false);

                if (s % 2 == 1)
                    p.Box(next, Quaternion.Euler(site.Range(-30f, 30f), site.Range(0f, 360f), site.Range(20f, 60f)),
                        new Vector3(0.05f, 0.9f, 0.35f), Kelp, false);
                prev = next;
            }
        }

        /// <summary>
        /// A narrow body box, 2 × size long, plus a thin tail box behind it.
        /// </summary>
        private static void Fish(PropBuilder p, Vector3 at, Quaternion heading, float size, Color color)
        {
            p.Box(at, heading, new Vector3(size * 0.45f, size, size * 2f), color, false);
            // Rotating the offset by heading places the tail 1.25 × size behind the body centre,
            // whichever way the fish faces.
            p.Box(at + heading * new Vector3(0f, 0f, -size * 1.25f), heading,
                new Vector3(size * 0.1f, size * 0.9f, size * 0.6f), color, false);
        }
    }
}
