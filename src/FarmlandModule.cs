/*
 * Builds the farmland course section: its path, the height and paint of the ground beside the
 * track, and the props placed on it. Ground and PaintAt are asked once per ground point, and
 * Decorate once per placement through a ModuleSite. Ground and Decorate both call Yard, which
 * works out the farmyard spot from the placement's midpoint and caches it in instance fields, so
 * the flattened hollow and the buildings land in the same place. Decorate gathers hedges,
 * farmstead, bales, cows, flowers and trees into one PropBuilder and stones into a MeshBuild, then
 * spawns each of them once at the end.
 */
using System;
using UnityEngine;

namespace IxraTia
{
    // Farmland: rolling fields and hedgerows on either side of the track, with a farmyard -
    // barn, silo, hay - set beside the middle of the section.
    public class FarmlandModule : SceneryModule
    {
        static readonly Color Wheat = new Color(0.86f, 0.74f, 0.32f);
        static readonly Color Crop = new Color(0.35f, 0.55f, 0.2f);
        static readonly Color BarnRed = new Color(0.62f, 0.16f, 0.12f);
        static readonly Color BarnRoof = new Color(0.3f, 0.3f, 0.32f);
        static readonly Color Silo = new Color(0.75f, 0.76f, 0.78f);
        static readonly Color SiloCap = new Color(0.55f, 0.18f, 0.14f);
        static readonly Color Trim = new Color(0.94f, 0.92f, 0.88f);
        static readonly Color Hay = new Color(0.88f, 0.76f, 0.3f);
        static readonly Color WoodDark = new Color(0.32f, 0.2f, 0.12f);
        static readonly Color CowWhite = new Color(0.95f, 0.95f, 0.93f);
        static readonly Color CowBlack = new Color(0.12f, 0.12f, 0.12f);
        static readonly Color CowPink = new Color(0.9f, 0.62f, 0.62f);
        /// <summary>
        /// One of these colours is picked per flower patch, and all seven boxes in that patch share
        /// it.
        /// </summary>
        static readonly Color[] Flowers = { new Color(1f, 0.85f, 0.2f), new Color(0.95f, 0.95f, 0.98f), new Color(0.9f, 0.35f, 0.5f), new Color(0.6f, 0.45f, 0.9f) };

        // The yard position is found once per placement and reused until the cached
        // course or placement changes.
        CourseData cachedCourse;
        int cachedFrom;
        Vector2 cachedYard;
        Vector3 cachedDir;

        /// <summary>
        /// Runs once before the class is first used and pairs nine of the colours with surface
        /// kinds; the cow and flower colours are not registered.
        /// </summary>
        static FarmlandModule()
        {
            Surfaces.Register(Wheat, SurfaceKind.Straw);
            Surfaces.Register(Hay, SurfaceKind.Straw);
            Surfaces.Register(Crop, SurfaceKind.Leaves);
            Surfaces.Register(BarnRed, SurfaceKind.Wood);
            Surfaces.Register(WoodDark, SurfaceKind.Wood);
            Surfaces.Register(Trim, SurfaceKind.Wood);
            Surfaces.Register(BarnRoof, SurfaceKind.Corrugated);
            Surfaces.Register(Silo, SurfaceKind.Galvanized);
            Surfaces.Register(SiloCap, SurfaceKind.Galvanized);
        }

        public override string Name => "Farmland";
        public override float Valley => 60f;
        public override float GroundReach => 120f;
        public override Color? GroundPaint => new Color(0.18f, 0f, 0f, 0f);
        protected override ModuleFlags TrackFlags => ModuleFlags.Dirt | ModuleFlags.GroundRoad;
        protected override float WidthChange => -5f;

        /// <summary>
        /// The PathBuilder gets its own seed drawn from rng, and the wiggle's length argument is
        /// drawn between 150 and 230, so each seed gives a different middle stretch between two
        /// fixed 45 m straights.
        /// </summary>
        public override ModulePath Path(System.Random rng)
        {
            // Straights at both ends, with a wiggle between them.
            return new PathBuilder(rng.Next()).Bumpy(0.14f, 12f).Straight(45f, WidthChange).
                Wiggle(rng, CourseModule.Range(rng, 150f, 230f), 38f, 75f, WidthChange).
                Straight(45f, WidthChange).Build(14f, TrackFlags);
        }

        // The farmyard sits beside the middle of the placement, on a side chosen from the seed.
        void Yard(CourseData c, CourseData.Placement p, out Vector2 xz, out Vector3 along)
        {
            // The cache is keyed on the course object's identity and on p.From, so Ground can call
            // this for every ground point without redoing the work each time.
            if (!ReferenceEquals(cachedCourse, c) || cachedFrom != p.From)
            {
                cachedCourse = c;
                cachedFrom = p.From;
                // The span To - From is wrapped before it is halved, and the sum is wrapped again,
                // so a placement that runs past the end of the point list still gets a midpoint
                // index inside it.
                int mid = c.Wrap(p.From + c.Wrap(p.To - p.From) / 2);
                // Mixes the course seed with the placement start and takes bit 7 of the product: 0
                // puts the yard on the right (+1), 1 on the left (-1).
                float side = ((c.Seed + p.From) * -1640531535 >> 7 & 1) == 0 ? 1f : -1f;
                // The yard centre is 38 m sideways from the midpoint along the course's right
                // vector; only its x and z are kept, because Decorate finds the height later.
                Vector3 at = c.Points[mid] + c.Right(mid) * (side * 38f);
                cachedYard = new Vector2(at.x, at.z);
                // The midpoint tangent becomes the farmstead's forward direction in Decorate.
                cachedDir = c.Tangents[mid];
            }
            xz = cachedYard;
            along = cachedDir;
        }

        public override float Ground(CourseData c, CourseData.Placement p, GroundQuery q)
        {
            // A negative Edge gets no added height at all.
            if (q.Edge < 0f) return 0f;
            // Scales the hills down where the other track edge is close: 0 at OtherEdge 4 m or
            // less, 1 from 24 m, and 0.5 at 14 m.
            float yield = Mathf.Clamp01((q.OtherEdge - 4f) / 20f);
            // SmoothStep clamps its input, so hills start 5 m from the edge and reach full height
            // at 27 m.
            float fade = Mathf.SmoothStep(0f, 1f, (q.Edge - 5f) / 22f);
            // Rolling fields rising away from the track.
            float roll = Mathf.PerlinNoise(q.Point.x * 0.012f + 40f, q.Point.y * 0.012f) * 0.75f +
                         Mathf.PerlinNoise(q.Point.x * 0.03f, q.Point.y * 0.03f + 9f) * 0.25f;
            // Noise below 0.28 leaves flat ground; a roll of 0.5 gives (0.5 - 0.28) * 22 = 4.84 m.
            float field = Mathf.Max(0f, roll - 0.28f) * 22f;
            // The ground stays flat around the farmyard.
            Yard(c, p, out var yard, out _);
            // 0 within 26 m of the yard and 1 beyond 46 m, so the farmstead stands on flat ground
            // that eases back into the hills.
            float hollow = Mathf.SmoothStep(0f, 1f, (Vector2.Distance(q.Point, yard) - 26f) / 20f);
            // Each factor is in 0..1 apart from field, so any one of them at zero flattens the
            // ground there.
            return field * fade * yield * hollow;
        }

        public override Color? PaintAt(CourseData c, CourseData.Placement p, GroundQuery q)
        {
            if (q.Edge < 8f) return null;
            // Paint is applied only from 8 m out and where this noise reaches 0.58. The strips run
            // across the unit direction (0.8, 0.6) with a 3.4 m period, half at red 0.9 and half
            // at 0.55.
            if (Mathf.PerlinNoise(q.Point.x * 0.02f + 100f, q.Point.y * 0.02f) < 0.58f) return null;
            // Alternating diagonal crop strips.
            return Mathf.Repeat((q.Point.x * 0.8f + q.Point.y * 0.6f) / 3.4f, 1f) < 0.5f
                ? new Color(0.9f, 0f, 0f, 0f)
                : new Color(0.55f, 0f, 0f, 0f);
        }

        // Grade around `p`, as the steepest rise over distance `r` in the four axis directions.
        static float Grade(ModuleSite site, Vector3 p, float r)
        {
            // Five height samples in all: the centre and one at distance r along each of ±x and
            // ±z.
            float here = site.GroundY(p);
            float worst = 0f;
            // Gives rise over run; with r = 8 a neighbour 1 m higher scores 0.125, which fails the
            // farmstead's 0.12 limit.
            foreach (Vector3 d in new[] { Vector3.right, Vector3.left, Vector3.forward, Vector3.back })
                worst = Mathf.Max(worst, Mathf.Abs(site.GroundY(p + d * r) - here) / r);
            return worst;
        }

        public override void Decorate(ModuleSite site)
        {
            CourseData c = site.Course;
            PropBuilder props = new PropBuilder();
            MeshBuild rocks = new MeshBuild();
            System.Random rng = site.Random;

            // Hedging along both sides, skipping tunnels and other roads.
            int n = site.SampleCount;
            // Hedges go from sample i to sample i + 4; stopping at n - 4 keeps i + 4 a valid
            // index.
            for (int i = 0; i < n - 4; i += 4)
                foreach (float side in new[] { -1f, 1f })
                {
                    if (site.InTunnel(i) || site.InTunnel(i + 4)) continue;
                    // Every eleventh segment is left open (i = 20, 64, 108, ...), on both sides at
                    // once.
                    if (i / 4 % 11 == 5) continue; // a gap for a gate
                    // Each end sits 3.5 m beyond the road's half-width at its own sample, so the
                    // hedge follows changes in road width.
                    Vector3 a = site.Beside(i, side * (site.Half(i) + 0.5f + 3f));
                    Vector3 b = site.Beside(i + 4, side * (site.Half(i + 4) + 0.5f + 3f));
                    // A segment is dropped if either end is within 2 m of another road.
                    if (site.NearOtherRoad(a, 2f) || site.NearOtherRoad(b, 2f)) continue;
                    Scenery.Fence(props, a, b, Scenery.Wood, 1.2f, 3f);
                }

            // The farmstead is only built away from roads and on fairly level ground.
            Yard(c, site.Placement, out Vector2 xy, out Vector3 along);
            // The yard only gets its height here; every farmstead part except the shed and paddock
            // posts is placed at this height.
            Vector3 yard = site.OnGround(new Vector3(xy.x, 0f, xy.y));
            // Any road within 12 m, or a grade of 0.12 or more over 8 m, means no farmstead; the
            // flattened hollow from Ground is still there.
            bool scrapeable = !site.NearAnyRoad(yard, 12f) && Grade(site, yard, 8f) < 0.12f;
            if (scrapeable)
                Farmstead(site, props, yard, Quaternion.LookRotation(along, Vector3.up), rng);

            // Straw bales in the fields.
            ModuleScatter.Beside(site, 24f, 8f, 70f, (p, s) =>
            {
                // Bales need fairly level ground under their footprint, or they would float or
                // sink on one side.
                if (Grade(site, p, 1.6f) > 0.16f) return;
                Bale(props, p, site.Range(0f, 360f));
            }, 2f);

            // Small herds of cows, facing roughly the same way.
            ModuleScatter.Beside(site, 38f, 14f, 80f, (p, s) =>
            {
                if (Grade(site, p, 2.5f) > 0.14f) return;
                // The upper bound of Next is exclusive, so a herd has 2 to 4 cows.
                int herd = rng.Next(2, 5);
                float faces = site.Range(0f, 360f);
                for (int i = 0; i < herd; i++)
                {
                    // Each cow is placed within a 12 m square around the herd point and dropped
                    // onto the ground.
                    Vector3 at = site.OnGround(p + new Vector3(site.Range(-6f, 6f), 0f, site.Range(-6f, 6f)));
                    // Single cows are checked again, so a herd can come out smaller than drawn.
                    if (Grade(site, at, 1.4f) > 0.2f) continue;
                    if (site.NearAnyRoad(at, 6f)) continue;
                    // Cows turn up to 70 degrees either way from the shared heading, so a herd
                    // faces roughly one way.
                    Cow(props, at, faces + site.Range(-70f, 70f), rng);
                }
            }, 6f);

            // Flower patches and trees.
            ModuleScatter.Beside(site, 9f, 6f, 60f, (p, s) =>
            {
                Color colour = Flowers[rng.Next(Flowers.Length)];
                // Seven boxes 0.36 m tall, centred 0.18 m up so each base rests on the ground,
                // within a 5 m square.
                for (int i = 0; i < 7; i++)
                    props.Box(site.OnGround(p + new Vector3(site.Range(-2.5f, 2.5f), 0f, site.Range(-2.5f, 2.5f))) +
                              Vector3.up * 0.18f, Quaternion.Euler(0f, site.Range(0f, 90f), 0f), new Vector3(0.22f, 0.36f, 0.22f), colour, false);
            }, 3f);
            // Trees are Leafy props from Scenery, 7 to 11 in size, all in the same leaf green.
            ModuleScatter.Beside(site, 26f, 30f, 90f, (p, s) => Scenery.Leafy(props, p, site.Range(7f, 11f), rng, Scenery.LeafGreen), 2f);

            // Scattered stones.
            ModuleScatter.Beside(site, 40f, 12f, 50f, (p, s) => Nature.Outcrop(rocks, p, site.Range(0.8f, 2f), rng, Nature.RockPaint), 2f);

            // Stones and props become two separate objects, with the stones going through the
            // nature spawner.
            site.SpawnNature(rocks, "stones");
            site.Spawn(props, "props");
        }

        static void Bale(PropBuilder props, Vector3 ground, float yaw)
        {
            // Pitching 90 degrees about x turns the prism's axis horizontal, so the bale lies on
            // its side facing yaw.
            var lie = Quaternion.Euler(90f, yaw, 0f);
            Vector3 up = lie * Vector3.up;
            // Stepping back half the 1.2 m length along the tilted axis centres the bale on the
            // ground point, with its axis 0.7 m up.
            props.Prism(ground + Vector3.up * 0.7f - up * 0.6f, 1.2f, 0.8f, Hay, 10, -1f, true, lie);
        }

        // A cow, built from boxes.
        static void Cow(PropBuilder props, Vector3 g, float yaw, System.Random rng)
        {
            var rot = Quaternion.Euler(0f, yaw, 0f);
            // Maps cow-local coordinates (x to the side, y up, z toward the head) through the yaw
            // to world positions.
            Vector3 W(float x, float y, float z) => g + rot * new Vector3(x, y, z);
            props.Box(W(0f, 1.15f, 0f), rot, new Vector3(0.9f, 0.85f, 1.9f), CowWhite, true);
            props.Box(W(0f, 1.3f, 1.2f), rot, new Vector3(0.55f, 0.5f, 0.55f), CowWhite, false);
            props.Box(W(0f, 1.1f, 1.5f), rot, new Vector3(0.4f, 0.28f, 0.2f), CowPink, false);
            props.Box(W(-0.18f, 1.62f, 1.1f), rot, new Vector3(0.1f, 0.1f, 0.14f), CowBlack, false);
            props.Box(W(0.18f, 1.62f, 1.1f), rot, new Vector3(0.1f, 0.1f, 0.14f), CowBlack, false);
            // Four legs at the body's corners, 0.76 m tall and centred at 0.38 m so they reach
            // down to the ground.
            foreach (float lx in new[] { -0.3f, 0.3f })
                foreach (float lz in new[] { -0.7f, 0.7f })
                    props.Box(W(lx, 0.38f, lz), rot, new Vector3(0.18f, 0.76f, 0.18f), CowWhite, false);
            // Two or three black patches on the back, swapping sides and stepping 0.55 m along the
            // body from the rear.
            int patches = rng.Next(2, 4);
            for (int i = 0; i < patches; i++)
                props.Box(W((i % 2 == 0 ? 1f : -1f) * 0.2f, 1.45f, -0.6f + i * 0.55f), rot, new Vector3(0.55f, 0.1f, 0.5f), CowBlack, false);
            props.Box(W(0f, 1.1f, -1f), rot, new Vector3(0.1f, 0.5f, 0.1f), CowBlack, false);
        }

        // Barn, silo, hay stack, a small shed and a fenced paddock, laid out around the yard.
        static void Farmstead(ModuleSite site, PropBuilder props, Vector3 yard, Quaternion rot, System.Random rng)
        {
            // Farmstead-local frame: +z along the course tangent, y up from the yard height.
            Vector3 W(float x, float y, float z) => yard + rot * new Vector3(x, y, z);

            // Barn block, about 11 x 15.
            props.Box(W(0f, 2.5f, 0f), rot, new Vector3(11f, 5f, 15f), BarnRed, true);
            // s = -1 and 1 give the two roof slopes, the two gable ends and the two pairs of
            // corner posts.
            foreach (float s in new[] { -1f, 1f })
            {
                // Each slope runs from eaves at x = ±6.3, 4.5 m up, to the ridge at 9.2 m, and
                // stretches to z = ±8.3, past the walls at ±7.5, so the roof overhangs both ends.
                props.Panel(W(s * 6.3f, 4.5f, -8.3f), W(s * 6.3f, 4.5f, 8.3f), W(0f, 9.2f, 8.3f), W(0f, 9.2f, -8.3f),
                    rot * new Vector3(s * 4.2f, 6.3f, 0f).normalized, BarnRoof, false, true, true);
                // The last two corners are the same point, so this quad is the triangular gable,
                // set 0.02 m outside the wall face.
                props.Panel(W(-5.5f, 5f, s * 7.52f), W(5.5f, 5f, s * 7.52f), W(0f, 8.9f, s * 7.52f), W(0f, 8.9f, s * 7.52f),
                    rot * new Vector3(0f, 0f, s), BarnRed, false, true, true);
                foreach (float x in new[] { -1f, 1f })
                    props.Box(W(x * 5.5f, 2.5f, s * 7.5f), rot, new Vector3(0.4f, 5f, 0.4f), Trim, false);
            }
            // Ridge beam, 17 m long, reaching just past the roof panels at each end.
            props.Box(W(0f, 9.25f, 0f), rot, new Vector3(0.5f, 0.3f, 17f), WoodDark, false);
            // The door, loft hatch, trim and crossed braces are built only on the +z end.
            props.Box(W(0f, 2.1f, 7.58f), rot, new Vector3(4.4f, 4.2f, 0.12f), WoodDark, false);
            props.Box(W(-1.08f, 2.1f, 7.61f), rot, new Vector3(0.12f, 4.2f, 0.1f), Trim, false);
            props.Box(W(1.08f, 2.1f, 7.61f), rot, new Vector3(0.12f, 4.2f, 0.1f), Trim, false);
            props.Box(W(0f, 4.4f, 7.58f), rot, new Vector3(1.6f, 1.4f, 0.12f), WoodDark, false);
            Scenery.Beam(props, W(-2.1f, 0.2f, 7.64f), W(-0.1f, 4.1f, 7.64f), 0.1f, Trim, false);
            Scenery.Beam(props, W(2.1f, 0.2f, 7.64f), W(0.1f, 4.1f, 7.64f), 0.1f, Trim, false);

            // Silo: stepped polygonal tiers tapering to a cone.
            Vector3 silo = W(10f, 0f, -5.5f);
            // Silo tiers stack from the base upward: 12 m, then the cap at 12 m, then the tip at
            // 13.6 m, each starting where the previous one ends.
            props.Prism(silo, 12f, 2.5f, Silo, 14, 2.4f, true);
            props.Prism(silo + Vector3.up * 12f, 1.6f, 2.5f, SiloCap, 14, 1.4f, true);
            props.Prism(silo + Vector3.up * 13.6f, 1f, 1.4f, SiloCap, 14, 0.2f, true);

            // Hay bales in a pyramid beside the barn.
            for (int row = 0; row < 3; row++)
                for (int i = 0; i < 4 - row; i++)
                    props.Box(W(-9.5f, 0.5f + row * 1f, -6f + i * 1.7f + row * 0.85f), rot, new Vector3(1.6f, 1f, 0.9f), Hay, true);

            // A small round shed with four vanes, only on level ground.
            Vector3 shed = site.OnGround(W(-21.5f, 0f, -17.5f));
            // The shed is dropped onto the ground on its own and left out if the ground there is
            // too steep.
            if (Grade(site, shed, 4f) < 0.2f)
            {
                props.Prism(shed, 9f, 2.2f, Trim, 8, 1.3f, true);
                props.Prism(shed + Vector3.up * 9f, 1.4f, 1.5f, BarnRoof, 8, 0.2f, true);
                // The vane hub is 8 m up and 1.5 m in front of the shed along the farmstead's
                // forward axis.
                Vector3 hub = shed + Vector3.up * 8f + rot * Vector3.forward * 1.5f;
                foreach (float angle in new[] { 10f, 100f, 190f, 280f })
                {
                    // Each arm is world-up turned by its angle about the farmstead's forward axis,
                    // so the four vanes are 90 degrees apart in that plane.
                    Vector3 d = rot * (Quaternion.AngleAxis(angle, Vector3.forward) * Vector3.up);
                    Scenery.Beam(props, hub, hub + d * 5.2f, 0.12f, WoodDark, false);
                    // Each sail runs from 1.2 m to 5 m along its arm and is 0.9 m wide, offset to
                    // one side of the arm.
                    props.Panel(hub + d * 1.2f, hub + d * 5f,
                        hub + d * 5f + rot * Quaternion.AngleAxis(angle, Vector3.forward) * Vector3.right * 0.9f,
                        hub + d * 1.2f + rot * Quaternion.AngleAxis(angle, Vector3.forward) * Vector3.right * 0.9f,
                        rot * Vector3.forward, Trim, false, false, true);
                }
            }

            // Post fence around the paddock in front, with a trough.
            var posts = new[] { W(-12f, 0f, 10f), W(-12f, 0f, 28f), W(6f, 0f, 28f), W(6f, 0f, 10f) };
            // Only three sides get fences: posts 0 to 1, 1 to 2 and 2 to 3. The side at z = 10
            // facing the barn stays open.
            for (int i = 0; i < 3; i++) Scenery.Fence(props, site.OnGround(posts[i]), site.OnGround(posts[i + 1]), Scenery.Wood, 1.2f, 3f);
            // The trough sits at the paddock's centre, halfway between x -12 and 6 and between z
            // 10 and 28.
            props.Box(W(-3f, 0.35f, 19f), rot, new Vector3(0.8f, 0.7f, 3f), WoodDark, true);
        }
    }
}
