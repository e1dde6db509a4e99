/*
 * Builds the scene for one generated race course as children of a single root object: the road and
 * dirt strips, start grid and line, gates, kickers, bridge undersides, a terrain grid with
 * noise-driven mountains, and brick-mouthed tunnels wherever the mountain covers plain road.
 * BuildFrom clears any earlier course, then runs the steps in a fixed order. PlanTunnels comes
 * first because it sets the Tunnel flags and strips dirt and jumps beside tunnels, which later
 * steps read. BuildGround fills the terrain feature list and the ground collider, which the tunnel
 * shells and the module decoration then use. A grid of course samples, rebuilt before planning and
 * before the ground pass, serves every nearby-sample lookup.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace IxraTia
{
    public partial class CourseBuilder : MonoBehaviour
    {
        /// <summary>
        /// Only this material's colour is read: the road uses the shared concrete surface material
        /// tinted with it, or with BridgeConcrete grey when no material is set.
        /// </summary>
        public Material RoadMaterial;
        public Material GroundMaterial;
        public float WallHeight = 0.75f;
        /// <summary>
        /// Spacing in metres between ground vertices in both x and z. It also sets TunnelFlat, so
        /// it changes how wide the ground beside a tunnel is kept flat.
        /// </summary>
        public float GroundStep = 4f;
        /// <summary>
        /// How far the ground grid reaches past the course's bounds on each side. The larger of
        /// this and MountainMargin is used.
        /// </summary>
        public float GroundMargin = 260f;

        /// <summary>
        /// Public palette; of these, the gate and kicker colours are turned into surface materials
        /// in this file.
        /// </summary>
        public static readonly Color WallRed = new Color(0.78f, 0.16f, 0.13f);
        public static readonly Color WallWhite = new Color(0.92f, 0.92f, 0.9f);
        public static readonly Color GateGrey = new Color(0.35f, 0.36f, 0.4f);
        public static readonly Color GateYellow = new Color(0.98f, 0.76f, 0.1f);
        public static readonly Color KickerOrange = new Color(0.95f, 0.45f, 0.1f);
        public static readonly Color WallBrown = new Color(0.42f, 0.27f, 0.15f);
        public static readonly Color WallSand = new Color(0.85f, 0.74f, 0.5f);

        /// <summary>
        /// Unity's built-in Ignore Raycast layer, which the gate pillars, beams and banners are
        /// moved onto.
        /// </summary>
        private const int IgnoreRaycastLayer = 2;

        /// <summary>
        /// Parent of every object built for the current course. It is named "Course " plus the seed
        /// so Clear can find it, and it is null after Clear.
        /// </summary>
        private Transform root;
        /// <summary>
        /// Looked up through Surfaces.For on every read rather than cached.
        /// </summary>
        private Material Road => Surfaces.For(SurfaceKind.Concrete,
            RoadMaterial ? RoadMaterial.color : BridgeConcrete);
        /// <summary>
        /// Vertex paints in the ground's channel scheme: red is the channel the ground gets next to
        /// the road, and blue (Rock) the one it gets on steep slopes.
        /// </summary>
        private static readonly Color DirtPaint = new Color(1, 0, 0, 0);
        private static readonly Color BridgeConcrete = new Color(0.62f, 0.62f, 0.6f);
        private static readonly Color Rock = new Color(0f, 0f, 1f, 0f);

        /// <summary>
        /// Set by BuildFrom and reset to null by Clear; WorldPoint, WorldTangent and Nearest
        /// dereference it, so they need a built course.
        /// </summary>
        public CourseData Course { get; private set; }

        /// <summary>
        /// Texture repeats per metre on the kicker faces.
        /// </summary>
        private const float UvPerMeter = 2f;
        /// <summary>
        /// Collider of the ground mesh, filled in by BuildGround and handed to every module when it
        /// decorates.
        /// </summary>
        private MeshCollider groundCollider;

        /// <summary>
        /// Extra ground beyond the course bounds kept for the mountains.
        /// </summary>
        private const float MountainMargin = 260f;
        /// <summary>
        /// Base mountain amplitude before the noise scale of 0.7 to 1.3.
        /// </summary>
        private const float MountainHeight = 110f;
        /// <summary>
        /// Distance past a module's edge over which the mountain tent climbs to full height.
        /// </summary>
        private const float MountainRise = 110f;
        /// <summary>
        /// Metres of ridge height gained per metre away from module road, up to the amplitude.
        /// </summary>
        private const float RidgeSlope = 1.1f;
        /// <summary>
        /// Distance over which a ridge between module road and plain road fades out.
        /// </summary>
        private const float RidgeWidth = 45f;
        /// <summary>
        /// Distance past the road edge over which the mountain fades in; also the drop at the sides
        /// of a tunnel shell and the height of the ground's border rim.
        /// </summary>
        private const float MountainClearance = 12f;
        private const float CellSize = 40f;
        /// <summary>
        /// NearSamples searches ceil(320 / 40) = 8 cells either way, a 17 by 17 block of cells, so
        /// every sample within 320 m is found along with some farther ones in the corners.
        /// </summary>
        private const float NearRadius = 320f;
        /// <summary>
        /// Lists of sample indices per cell, null where a cell holds none; filled by
        /// BuildSampleGrid.
        /// </summary>
        private List<int>[,] cells;
        private float cellMinX, cellMinZ;
        /// <summary>
        /// NearSamples returns this same list each time, so one result must be used up before the
        /// next call.
        /// </summary>
        private readonly List<int> nearBuffer = new List<int>();
        /// <summary>
        /// Scratch arrays for MountainAt, reallocated only when the number of module slots changes.
        /// </summary>
        private float[] edgeScratch;
        private CourseData.Placement[] placementScratch;

        /// <summary>
        /// Terrain features the modules asked for, collected by BuildGround. FeatureLift reads
        /// them, so tunnel shells and mouth walls rely on the ground having been built first.
        /// </summary>
        private List<TerrainFeature> features = new List<TerrainFeature>();

        public Vector3 WorldPoint(int i)
        {
            // The index goes through Course.Wrap before the lookup, and the course-local point is
            // moved into world space by this object's transform.
            return transform.TransformPoint(Course.Points[Course.Wrap(i)]);
        }

        public Vector3 WorldTangent(int i)
        {
            // TransformDirection applies only rotation, so the tangent's length is kept.
            return transform.TransformDirection(Course.Tangents[Course.Wrap(i)]);
        }

        public void Build(int seed, int dirtLevel = 1, int modulePool = -1, IList<int> plan = null)
        {
            // Generates a course from the seed and the given options, then builds it; the seed
            // also names the root and seeds the module decoration.
            BuildFrom(CourseGenerator.Generate(seed, dirtLevel, modulePool, plan), seed);
        }

        public void Build(CourseData data, int seed)
        {
            // Builds already generated data; the seed is used only for the root's name and the
            // module decoration seeds.
            BuildFrom(data, seed);
        }

        public void BuildStrip()
        {
            // Builds the generator's strip course with seed 0.
            BuildFrom(CourseGenerator.GenerateStrip(), 0);
        }

        private void BuildFrom(CourseData data, int seed)
        {
            // Removes the previous course's objects and resets Course before the new data is
            // stored.
            Clear();
            Course = data;
            root = new GameObject("Course " + seed).transform;
            root.SetParent(transform, false);
            // Must run before the road, kickers and ground: it marks Tunnel, turns dirt beside
            // tunnels back into road and drops jumps that reach a tunnel.
            PlanTunnels();
            BuildRoad();
            BuildWalls();
            BuildGates();
            BuildKickers();
            BuildBridges();
            // Runs before BuildTunnels because it fills the feature list used for the tunnel
            // shells' height, and it sets the ground collider passed to modules below.
            BuildGround();
            BuildTunnels();
            // Pushes the new objects' transforms to the physics scene so queries made during
            // decoration see the fresh colliders.
            Physics.SyncTransforms();
            foreach (var p in Course.Modules)
            {
                // Each module gets its own generator seeded from the course seed and its first
                // sample, e.g. seed 5 and From 120 give 275, so a course rebuilt from the same
                // seed is decorated the same way.
                p.Module.Decorate(new ModuleSite
                {
                    Course = Course,
                    Placement = p,
                    Root = root,
                    Ground = GroundMaterial,
                    Road = Road,
                    GroundCollider = groundCollider,
                    Random = new System.Random(seed * 31 + p.From),
                });
            }
        }

        // Concrete underside for every bridge section, with piers down to the
        // ground wherever the deck is lifted high enough and no road runs below.
        private void BuildBridges()
        {
            var c = Course;
            int n = c.Count;
            var props = new PropBuilder();
            // The underside reaches 0.5 m past each road edge.
            float skirt = 0.5f;
            // Piers stand only on every seventh sample, and only where the deck is lifted at least
            // 2.5 m.
            int pierEvery = 7;
            for (int k = 0; k < n; k++)
            {
                if (!c.Has(k, ModuleFlags.Bridge)) continue;
                int next = (k + 1) % n;
                // Half-widths of the underside at both ends of the section; a 10 m road gives 5.5.
                float ha = c.Widths[k] * 0.5f + skirt;
                float hb = c.Widths[next] * 0.5f + skirt;
                // The underside sits 0.7 m below the road edges, facing down.
                var drop = Vector3.down * 0.7f;
                props.For(BridgeConcrete).Quad(
                    c.Edge(k, -ha) + drop, c.Edge(next, -hb) + drop,
                    c.Edge(next, hb) + drop, c.Edge(k, ha) + drop,
                    Vector3.down, Vector2.zero, new Vector2(0f, 4f),
                    new Vector2(hb * 4f, 4f), new Vector2(ha * 4f, 0f));
                // Sample 0, 7, 14 and so on of a bridge can carry piers.
                if (k % pierEvery == 0 && c.Lift[k] >= 2.5f)
                {
                    // Each pier runs from 2 m below the ground level under the deck up to the
                    // underside: a deck at y 20 lifted 6 m gives a box from 12 to 19.3, centred at
                    // 15.65.
                    float bottom = c.Points[k].y - c.Lift[k] - 2f;
                    float top = c.Points[k].y - 0.7f;
                    // One pier either side of the centre line at 55% of the half-width, e.g. plus
                    // and minus 3.025 m for a half-width of 5.5.
                    foreach (float across in new float[] { -ha * 0.55f, ha * 0.55f })
                    {
                        var p = c.Points[k] + c.Right(k) * across;
                        // A pier that would land on another stretch of road is left out.
                        if (OverRoad(p, k)) continue;
                        props.Box(new Vector3(p.x, (bottom + top) * 0.5f, p.z),
                            Quaternion.LookRotation(c.Tangents[k]),
                            new Vector3(1.6f, top - bottom, 1.6f), BridgeConcrete, true);
                    }
                }
            }
            // All undersides and piers go into one "Bridges" object.
            props.Spawn(root, "Bridges");
        }

        // True when p lies over a stretch of road that isn't the one near `near`.
        private bool OverRoad(Vector3 p, int near)
        {
            var c = Course;
            // Samples fewer than 20 steps from near, counted the short way round the loop, belong
            // to the bridge's own stretch and are skipped: with 400 samples, near 5 and k 395 the
            // gap is 10, so k is skipped.
            int gap = 20;
            for (int k = 0; k < c.Count; k++)
            {
                int d = Mathf.Abs(k - near);
                if (Mathf.Min(d, c.Count - d) < gap) continue;
                float dx = c.Points[k].x - p.x;
                float dz = c.Points[k].z - p.z;
                // Only horizontal distance is compared, against half the width plus 2 m; heights
                // are ignored, so any road passing beneath counts.
                float r = c.Widths[k] * 0.5f + 0.5f + 1.5f;
                if (dx * dx + dz * dz < r * r) return true;
            }
            return false;
        }

        public void Clear()
        {
            // Walks the children backwards so indices stay valid while DestroyImmediate removes
            // them in edit mode; children not named "Course " are left alone.
            for (int k = transform.childCount - 1; k >= 0; k--)
            {
                var child = transform.GetChild(k).gameObject;
                if (!child.name.StartsWith("Course ")) continue;
                if (Application.isPlaying)
                {
                    // Destroy only takes effect at the end of the frame, so the object is
                    // deactivated first to hide it and take its colliders out at once.
                    child.SetActive(false);
                    Destroy(child);
                }
                else
                {
                    DestroyImmediate(child);
                }
            }
            root = null;
            Course = null;
        }

        public void SetVisible(bool visible)
        {
            // Does nothing when no course is built.
            if (root) root.gameObject.SetActive(visible);
        }

        /// <summary>
        /// Compares horizontal distance in course-local space. With around below zero every sample
        /// is checked; otherwise only the window either side of around, wrapped over the loop, so
        /// around 2 checks steps -28 to 32. Ties keep the first sample found.
        /// </summary>
        public int Nearest(Vector3 world, int around = -1, int window = 30)
        {
            var local = transform.InverseTransformPoint(world);
            int best = 0;
            float bestDist = float.MaxValue;
            int first = around < 0 ? 0 : around - window;
            int last = around < 0 ? Course.Count - 1 : around + window;
            for (int k = first; k <= last; k++)
            {
                int i = Course.Wrap(k);
                var d = Course.Points[i] - local;
                float dist = d.x * d.x + d.z * d.z;
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = i;
                }
            }
            return best;
        }

        // ----- Tunnels -----

        private readonly List<(int from, int to)> tunnelRuns
            = new List<(int, int)>();

        /// <summary>
        /// Height of the arch's crown above the road centre.
        /// </summary>
        private const float TunnelHeight = 8f;

        // How far the mountain must top a section before it is tunnelled.
        private const float TunnelCover = 10.5f;

        /// <summary>
        /// Decides which sections become tunnel. A section qualifies when it is plain road, not a
        /// bridge, and the mountain would rise at least TunnelCover there; roofed module steps
        /// qualify too and can pull cover on to the next covered stretch. Runs of at least seven
        /// covered sections become tunnels, then dirt and jumps beside them are removed.
        /// </summary>
        private void PlanTunnels()
        {
            var c = Course;
            int n = c.Count;
            // Flags are rebuilt from scratch for each plan.
            c.Tunnel = new bool[n];
            tunnelRuns.Clear();
            // MountainAt looks samples up through the cell grid, so the grid must exist first.
            BuildSampleGrid();
            var fits = new bool[n];
            bool any = false, every = true;
            for (int k = 0; k < n; k++)
            {
                fits[k] = c.ModuleAt[k] < 0 && !c.Has(k, ModuleFlags.Bridge)
                    && MountainAt(c.Points[k].x, c.Points[k].z) >= TunnelCover;
                any |= fits[k];
                every &= fits[k];
            }
            foreach (var p in c.Modules)
            {
                // Module length in samples, allowing for wrap: with 400 samples, From 390 and To
                // 5, (5 - 390) % 400 is -385, +400 and % 400 gives 15, +1 gives 16.
                int count = ((p.To - p.From) % n + n) % n + 1;
                int first = -1, last = -1;
                for (int j = 0; j < count; j++)
                {
                    if (p.Module.Roofed(c, p, j))
                    {
                        fits[c.Wrap(p.From + j)] = true;
                        any = true;
                        if (first < 0) first = j;
                        last = j;
                    }
                }
                // A roofed module whose ends reach its own ends carries the
                // tunnel on towards the next covered stretch.
                if (first >= 0)
                {
                    // Roof at the module's first step extends cover backward from the sample
                    // before it; roof at its last step extends forward from the sample after it.
                    if (first == 0)
                        FillToTunnel(fits, c.Wrap(p.From - 1), -1);
                    if (last == count - 1)
                        FillToTunnel(fits, c.Wrap(p.To + 1), 1);
                }
            }
            if (!any) return;
            // A loop covered end to end has no mouths, so it doesn't tunnel.
            every = true;
            // Recomputed now that roofed modules and their extensions are included.
            for (int k = 0; k < n && every; k++) every &= fits[k];
            if (every) return;

            // A sample that isn't covered exists at this point, so this stops; scanning start+1
            // through start+n then visits every sample once.
            int start = 0;
            while (fits[start]) start++;
            for (int s2 = 1; s2 <= n; s2++)
            {
                int k = c.Wrap(start + s2);
                // Only the first covered sample of each run, one whose predecessor is uncovered,
                // starts a run.
                if (!fits[k] || fits[c.Wrap(k - 1)]) continue;
                int s = start + s2, e = s;
                while (fits[c.Wrap(e + 1)]) e++;
                // Runs of six samples or fewer are dropped: 100 to 105 is dropped, 100 to 106 is
                // kept.
                if (e - s < 6) continue;
                for (int j = s; j <= e; j++) c.Tunnel[c.Wrap(j)] = true;
                tunnelRuns.Add((s, e));
            }
            if (tunnelRuns.Count == 0) return;

            // Dirt stretches beside a tunnel go back to plain road.
            int near = 12;
            for (int k = 0; k < n; k++)
            {
                // Finds each run of dirt outside modules; the e - k < n guard stops a loop that is
                // dirt all round from extending forever.
                if (!c.Dirt[k] || c.ModuleAt[k] >= 0) continue;
                int e = k;
                while (e - k < n && c.Dirt[c.Wrap(e + 1)]
                    && c.ModuleAt[c.Wrap(e + 1)] < 0) e++;
                // A dirt run any part of which comes within 12 samples of a tunnel is turned back
                // to road as a whole.
                if (Near(k, e))
                    for (int s = k; s <= e; s++)
                    {
                        int j = c.Wrap(s);
                        c.Dirt[j] = false;
                        if (c.DirtBump != null)
                        {
                            // The bump is taken back out of the point's height and then zeroed, so
                            // it can't be subtracted twice.
                            c.Points[j].y -= c.DirtBump[j];
                            c.DirtBump[j] = 0f;
                        }
                    }
                // Jumps past the run just handled; the loop's increment then moves beyond it.
                k = e;
            }

            // No jumps whose run-up or landing reaches into a tunnel.
            int lip = Mathf.CeilToInt(4f) + 4;
            int landing = Mathf.CeilToInt(22.5f) + 4;
            c.Jumps.RemoveAll(j => Near(j.Index - lip, j.Index + landing));

            bool Near(int s0, int s1)
            {
                // Checks from near samples before s0 to near samples after s1, inclusive, wrapping
                // round the loop.
                for (int k = s0 - near; k <= s1 + near; k++)
                    if (c.Tunnel[c.Wrap(k)]) return true;
                return false;
            }
        }

        // Marks sections covered from start outward until an already covered
        // one is found, stopping at another module or a bridge; with nothing
        // found the run is a fixed length.
        private void FillToTunnel(bool[] covered, int start, int dir)
        {
            // Looks up to 300 samples along dir for covered ground. Meeting a module or a bridge
            // first marks nothing. Finding cover at step s fills the s samples before it, e.g.
            // start 120 with cover at 135 fills 120 to 134; finding none fills 50. If start itself
            // is covered nothing is filled.
            var c = Course;
            int reach = 300;
            int show = 50;
            int found = -1;
            for (int s = 0; s < reach; s++)
            {
                int j = c.Wrap(start + dir * s);
                if (c.ModuleAt[j] >= 0 || c.Has(j, ModuleFlags.Bridge)) return;
                if (covered[j]) { found = s; break; }
            }
            int push = found >= 0 ? found : show;
            for (int s = 0; s < push; s++)
            {
                int j = c.Wrap(start + dir * s);
                if (c.ModuleAt[j] >= 0 || c.Has(j, ModuleFlags.Bridge)) break;
                covered[j] = true;
            }
        }

        /// <summary>
        /// Width past the road edge kept flat beside a tunnel: 8 m with the default GroundStep of
        /// 4.
        /// </summary>
        private float TunnelFlat => GroundStep * 1.5f + 2f;

        private void BuildTunnels()
        {
            var c = Course;
            // Nothing to build unless PlanTunnels kept a run.
            if (tunnelRuns.Count == 0) return;

            var rock = new MeshBuild();     // inside shell
            var earth = new MeshBuild();    // covering shell
            var lamps = new MeshBuild();    // lamp bars under the roof
            var pool  = new MeshBuild();    // light puddle under the bars
            var portal = new PropBuilder(); // mouth end walls
            // Shell thickness added to the road's half-width for the arch, cover and mouth walls.
            var band = 0.5f;

            foreach (var (from, to) in tunnelRuns)
            {
                BuildTunnel(rock, earth, from, to, band);
                BuildMouthWalls(portal, from, to, band);
                BuildLamps(lamps, pool, from, to, band);
            }
            // With no arch geometry nothing is spawned, mouth walls included.
            if (rock.TriangleCount == 0) return;
            portal.Spawn(root, "Tunnel walls");

            // The arch gets a collider and takes its surface from vertex paint; the covering shell
            // below gets no collider.
            var rockGo = Part("Tunnel rock", rock.ToMesh("Tunnel rock", true), GroundMaterial, true);
            rockGo.AddComponent<Surface>().FromVertexPaint = true;
            Part("Tunnel mountain", earth.ToMesh("Tunnel mountain", true), GroundMaterial, false);
            if (lamps.TriangleCount > 0)
            {
                var lampMR = Part("Tunnel lamps", lamps.ToMesh("Tunnel lamps", false),
                    TunnelLighting.Lamp, false).GetComponent<MeshRenderer>();
                // The lamp bars cast no shadows.
                lampMR.shadowCastingMode = ShadowCastingMode.Off;
            }
            // Light pools are built only when TunnelLighting provides a pool material.
            if (pool.TriangleCount > 0 && TunnelLighting.Pool)
            {
                var poolMR = Part("Tunnel light pools", pool.ToMesh("Tunnel light pools", false),
                    TunnelLighting.Pool, false).GetComponent<MeshRenderer>();
                poolMR.shadowCastingMode = ShadowCastingMode.Off;
                poolMR.receiveShadows = false;
            }
        }

        // Two slanted lamp bars every second sample, well inside the mouths,
        // and a light pool on the road under every fourth.
        private void BuildLamps(MeshBuild lamps, MeshBuild pools, int from, int to, float thick)
        {
            var c = Course;
            // Stays three samples in from each mouth and steps by two: a run from 100 to 130 gets
            // lamps at 103, 105 up to 127.
            for (int k = from + 3; k <= to - 3; k += 2)
            {
                int i = c.Wrap(k);
                float half = c.Widths[i] * 0.5f + thick + 0.3f;
                // Bars sit part way up the arch: sin of the angle times 90% of the crown height,
                // about 4.9 m with TunnelHeight 8.
                float up = Mathf.Sin(0.75398225f) * TunnelHeight * 0.9f;
                var roof = Quaternion.LookRotation(c.Tangents[i], Vector3.up);
                var bar = new Vector3(0.7f, 0.16f, 1.9f);
                foreach (float side in new float[] { -1f, 1f })
                {
                    // The same angle's cosine sets the offset across: a 10 m road gives half 5.8
                    // and about 3.9 m each side of the centre.
                    float across = side * Mathf.Cos(0.75398225f) * half * 0.93f;
                    var at = c.Points[i] + c.Right(i) * across + Vector3.up * up;
                    // Each bar is rolled 35 degrees, in opposite senses on the two sides.
                    var dir = roof * Quaternion.Euler(0f, 0f, side * -35f);
                    lamps.Box(at, dir, bar);
                }

                // True at from + 3, from + 7 and so on, so every second lamp pair gets a pool. The
                // pool spans the road's width from three samples behind to three ahead, 6 cm above
                // the road.
                if ((k - from) % 4 == 3)
                {
                    int back = c.Wrap(k - 3), fwd = c.Wrap(k + 3);
                    float wide = c.Widths[i] * 0.5f;
                    var q0 = c.Edge(back, -wide) + Vector3.up * 0.06f;
                    var q1 = c.Edge(back,  wide) + Vector3.up * 0.06f;
                    var q2 = c.Edge(fwd, -wide) + Vector3.up * 0.06f;
                    var q3 = c.Edge(fwd,  wide) + Vector3.up * 0.06f;
                    pools.Quad(q0, q2, q3, q1, Vector3.up,
                        new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0));
                }
            }
        }

        // Brick end walls closing each mouth: grout backing, stretcher and
        // header courses around the arch, a ring of arch bricks and a coping
        // along the top.
        private const float MouthProud = 1f;
        /// <summary>
        /// The wall's top is set 1.5 m above the highest ground across it.
        /// </summary>
        private const float MouthTopExtra = 1.5f;
        /// <summary>
        /// Four brick shades; the colour chosen for each brick depends only on its position, so a
        /// rebuild gives the same pattern.
        /// </summary>
        private static readonly Color[] Brick = {
            new(0.55f, 0.24f, 0.18f), new(0.62f, 0.29f, 0.21f),
            new(0.49f, 0.21f, 0.16f), new(0.58f, 0.34f, 0.25f) };
        private static readonly Color Grout = new(0.72f, 0.7f, 0.66f);
        private static readonly Color Coping = new(0.62f, 0.6f, 0.58f);

        private void BuildMouthWalls(PropBuilder props, int from, int to, float thick)
        {
            var c = Course;
            // Each brick shade reads as stone and the grout and coping as concrete wherever these
            // colours are looked up.
            foreach (var bc in Brick) Surfaces.Register(bc, SurfaceKind.Stone);
            Surfaces.Register(Coping, SurfaceKind.Concrete);
            Surfaces.Register(Grout, SurfaceKind.Concrete);

            // Per-mouth state shared by the local functions below; it is set at the top of each
            // pass of the mouth loop before any of them is called.
            int i = 0;
            Vector3 outward = Vector3.zero, right = Vector3.zero;
            float roadY = 0f, a = 0f, h = 0f, avg = 0f, reach = 0f, baseY = 0f, topY = 0f;

            // How far (x, y) lies outside the arch's ellipse, roughly in metres.
            float Outside(float x, float y)
            {
                // Below road level the height is taken as road level, so under the road the arch
                // is a straight band |x| < a. With a 5.6, h 7.6 and avg 6.6, a point 8 m across at
                // road height is (8 / 5.6 - 1) x 6.6, about 2.8 m outside.
                float up = Mathf.Max(0f, y - roadY);
                return (Mathf.Sqrt(x * x / (a * a) + up * up / (h * h)) - 1f) * avg;
            }

            // Height of the tunnel's covering ground across the mouth.
            float GroundAt(float x)
            {
                var p = c.Points[i] + right * x;
                // The same height rule as the covering shell in BuildTunnel, so the wall's top
                // follows the shell.
                return Mathf.Max(roadY + TunnelHeight + 1.5f,
                    roadY - 0.6f + FeatureLift(p.x, p.z) + MountainAt(p.x, p.z) + 0.4f);
            }

            Vector3 Point(float x, float y, float proud = 0f)
            {
                // x runs across, y is an absolute height, and proud pushes the point further out
                // from the mouth.
                var p = c.Points[i] + right * x + outward * (MouthProud + proud);
                p.y = y;
                return p;
            }

            // The extent of the whole brick at (row, col), if it clears the arch.
            bool BrickSpan(int row, int col, out float xa, out float xb)
            {
                // Bricks are 3 m by 1 m and odd rows are shifted 1.5 m. Clipped ends narrower than
                // 0.4 m or rows shorter than 0.3 m are rejected.
                float offset = row % 2 * 3f * 0.5f;
                float x0 = -reach - offset + col * 3f;
                xa = Mathf.Max(x0, -reach);
                xb = Mathf.Min(x0 + 3f, reach);
                float lo = baseY + row * 1f;
                float hi = Mathf.Min(lo + 1f, topY - 0.4f);
                if (xb - xa < 0.4f || hi - lo < 0.3f) return false;
                float clear = Mathf.Min(Mathf.Min(Outside(xa, lo), Outside(xb, lo)),
                    Mathf.Min(Outside(xa, hi), Outside(xb, hi)));
                // Clamping 0 into the span picks the brick's point nearest the centre line, which
                // is closest to the arch when the brick straddles it; every checked point must
                // clear the arch by 2.3 m.
                clear = Mathf.Min(clear, Outside(Mathf.Clamp(0f, xa, xb), lo),
                    Outside(Mathf.Clamp(0f, xa, xb), hi));
                return clear >= 2.3f;
            }

            Vector2 Ring(float t, float grow)
                => new Vector2(Mathf.Cos(t) * (a + grow), Mathf.Sin(t) * (h + grow));

            foreach (bool front in new[] { true, false })
            {
                // The front wall stands at the run's first sample facing back along the road, the
                // rear at its last facing forward.
                i = c.Wrap(front ? from : to);
                outward = c.Tangents[i] * (front ? -1f : 1f);
                var rot = Quaternion.LookRotation(outward, Vector3.up);
                right = rot * Vector3.right;
                roadY = c.Points[i].y;
                // For a 10 m road a is 5.6 m, and reach, the wall's half-length, is 21.8 m.
                a = c.Widths[i] * 0.5f + thick + 0.1f;
                h = 7.6f;
                avg = (a + h) * 0.5f;
                reach = a + 0.2f + 16f;
                baseY = roadY - 2.5f;
                topY = 0f;
                // Ground is sampled every metre across the wall; the top is then kept between 10.5
                // m and 45 m above the road.
                for (float x = -reach; x <= reach; x++)
                    topY = Mathf.Max(topY, GroundAt(x));
                topY = Mathf.Clamp(topY + MouthTopExtra, roadY + TunnelHeight + 2.5f, roadY + 45f);

                // Grout backing, in runs wherever the wall clears the arch.
                for (int row = 0; row * 0.5f < topY - 0.4f - baseY; row++)
                {
                    float lo = baseY + row * 0.5f;
                    float hi = Mathf.Min(lo + 0.5f, topY - 0.4f);
                    float y = (lo + hi) * 0.5f;
                    float runStart = float.NaN;
                    // The last x is the first step at or past reach, which need not be reach
                    // itself: 2 x reach is seldom a multiple of 0.5.
                    for (float x = -reach; x < reach + 0.5f; x += 0.5f)
                    {
                        // Each 0.5 m cell is tested at its centre, just under 1 m outside the
                        // arch; the x < reach test closes a run still open at the end.
                        bool inside = x < reach && Outside(x + 0.25f, y) >= 0.99999994f;
                        if (inside && float.IsNaN(runStart))
                        {
                            runStart = x;
                        }
                        else if (!inside && !float.IsNaN(runStart))
                        {
                            // Grout sits 0.15 behind the bricks' face, and ends at reach as they do.
                            float end = Mathf.Min(x, reach);
                            props.Box(Point((runStart + end) * 0.5f, y, -0.15f), rot,
                                new Vector3(end - runStart, hi - lo, 0.7f), Grout, row % 4 == 0);
                            runStart = float.NaN;
                        }
                    }
                }

                // Stretcher courses: whole bricks in staggered rows.
                int rows = Mathf.CeilToInt((topY - baseY) / 1f);
                for (int row = 0; row < rows; row++)
                {
                    float lo = baseY + row * 1f;
                    float hi = Mathf.Min(lo + 1f, topY - 0.4f);
                    // Enough columns to cover the whole length even on shifted rows; ones past the
                    // end are clipped or rejected.
                    for (int col = 0; col < Mathf.CeilToInt(2f * reach / 3f) + 2; col++)
                    {
                        if (!BrickSpan(row, col, out float xa, out float xb)) continue;
                        var clay = Brick[Mathf.Abs(row * 7 + Mathf.RoundToInt((xa + xb) * 0.45f)) % Brick.Length];
                        // Shrinking each brick 5 cm leaves thin joints showing the grout.
                        props.Box(Point((xa + xb) * 0.5f, (lo + hi) * 0.5f, 0f), rot,
                            new Vector3(xb - xa - 0.05f, hi - lo - 0.05f, 1f), clay, true);
                    }
                }

                // Header courses filling the gaps the whole bricks leave
                // nearer the arch.
                int cols = Mathf.CeilToInt(2f * reach / 0.75f);
                // Headers are 0.75 m wide and laid in 0.5 m half-courses.
                int halfRows = Mathf.CeilToInt((topY - 0.4f - baseY) / 0.5f);
                for (int r = 0; r < halfRows; r++)
                {
                    float lo = baseY + r * 0.5f;
                    float hi = Mathf.Min(lo + 0.5f, topY - 0.4f);
                    if (hi - lo < 0.2f) continue;
                    float y = (lo + hi) * 0.5f;
                    // The whole-brick course this half-course lies in; the 0.01 keeps a
                    // half-course starting on a course line from rounding into the course below.
                    int brickRow = Mathf.FloorToInt((lo + 0.01f - baseY) / 1f);
                    float offset = brickRow % 2 * 3f * 0.5f;
                    int col = 0;
                    while (col < cols)
                    {
                        float cx = -reach + (col + 0.5f) * 0.75f;
                        // A cell takes headers when it is at least 1.25 m outside the arch and no
                        // whole brick covers it; inverting BrickSpan's x0 gives the column whose
                        // brick would contain cx.
                        if (!(Outside(cx, y) >= 1.25f
                            && !BrickSpan(brickRow, Mathf.FloorToInt((cx + reach + offset) / 3f), out _, out _)))
                        {
                            col++;
                            continue;
                        }
                        // Extends the gap while cells keep needing headers.
                        int end = col;
                        while (end < cols)
                        {
                            float ex = -reach + (end + 0.5f) * 0.75f;
                            if (Outside(ex, y) < 1.25f
                                || BrickSpan(brickRow, Mathf.FloorToInt((ex + reach + offset) / 3f), out _, out _))
                                break;
                            end++;
                        }
                        // Odd half-courses start with a single 0.75 m header and even ones with a
                        // pair, staggering the joints; the rest go in pairs, the last clipped to
                        // the gap.
                        int start = col, step = (r % 2 == 1) ? 1 : 2;
                        while (start < end)
                        {
                            int hdr = Mathf.Min(start == col ? step : 2, end - start);
                            float x0 = -reach + start * 0.75f;
                            float x1 = Mathf.Min(x0 + hdr * 0.75f, reach);
                            float x = (x0 + x1) * 0.5f;
                            var clay = Brick[Mathf.Abs(r * 5 + Mathf.RoundToInt(x * 1.3f)) % Brick.Length];
                            props.Box(Point(x, y, 0f), rot,
                                new Vector3(x1 - x0 - 0.04f, hi - lo - 0.04f, 1f), clay, false);
                            start += hdr;
                        }
                        col = end;
                    }
                }

                // Arch ring: bricks set along the ellipse, tilted to its normal.
                for (int kk = 0; kk < 36; kk++)
                {
                    float ba = Mathf.PI * kk / 36f, bb = Mathf.PI * (kk + 1) / 36f, bt = (ba + bb) * 0.5f;
                    var ra = Ring(bt, 0.65f);
                    var bd = Ring(bb, 0.65f) - Ring(ba, 0.65f);
                    // (cos t / a, sin t / h) is the ellipse's normal direction; turning it back 90
                    // degrees lays each brick's length along the curve.
                    var oc = new Vector2(Mathf.Cos(bt) / a, Mathf.Sin(bt) / h).normalized;
                    float tilt = Mathf.Atan2(oc.y, oc.x) * Mathf.Rad2Deg - 90f;
                    // Even and odd ring bricks alternate between two shades.
                    var bc = Brick[(kk % 2 == 0) ? 1 : 3];
                    props.Box(Point(ra.x, roadY + ra.y, 0.1f), rot * Quaternion.Euler(0, 0, tilt),
                        new Vector3(bd.magnitude * 1.03f, 1.3f, 1.2f), bc, true);
                }

                // Coping along the top, in 3m pieces.
                for (float x = -reach; x < reach; x += 3f)
                {
                    float w = Mathf.Min(3f, reach - x);
                    props.Box(Point(x + w * 0.5f, topY - 0.2f, 0.15f), rot,
                        new Vector3(w, 0.4f, 1.3f), Coping, true);
                }
            }
        }

        /// <summary>
        /// The tunnel's inner arch, the covering shell on top that follows the
        /// mountain, and a cap at each mouth joining the two.
        /// </summary>
        private void BuildTunnel(MeshBuild arch, MeshBuild cover,
            int from, int to, float thick)
        {
            var c = Course;

            // Each sample's shell half-width, shared by the cover and the caps.
            float CoverHalf(int j) => c.Widths[j] * 0.5f + thick
                + Mathf.Max(14f, TunnelFlat + 7f);

            // Run ends are unwrapped, so this counts the run's samples even when it crosses the
            // loop's start.
            int samples = to - from + 1;
            var spine = new int[samples, 13];
            for (int s = 0; s < samples; s++)
            {
                int i = c.Wrap(from + s);
                float half = c.Widths[i] * 0.5f + thick + 0.3f;
                for (int j = 0; j <= 12; j++)
                {
                    // The angle runs from 0.12 below zero to 0.12 past pi, so both foot rows sit
                    // about 1 m under the road; j = 0 is on the left, j = 6 at the crown, j = 12
                    // on the right.
                    float a = Mathf.Lerp(-0.12f, 3.2615926f, j / 12f);
                    // A slight wobble so the arch doesn't look perfect; the
                    // two foot rows stay put.
                    float wobble = 1f + (Mathf.PerlinNoise(i * 0.31f, j * 0.7f) - 0.5f) * 0.18f;
                    float amax = (j == 0 || j == 12) ? 0f : 1f;
                    var pos = c.Points[i]
                        - c.Right(i) * (Mathf.Cos(a) * half * Mathf.Lerp(1f, wobble, amax))
                        + Vector3.up * (Mathf.Sin(a) * TunnelHeight * Mathf.Lerp(1f, wobble, amax));
                    spine[s, j] = arch.Vertex(pos, Vector3.up, Vector2.zero, Rock);
                }
            }
            for (int s = 0; s < samples - 1; s++)
                for (int j = 0; j < 12; j++)
                {
                    // Two triangles join each cell between neighbouring samples and rows.
                    arch.Tri(spine[s, j], spine[s, j + 1], spine[s + 1, j]);
                    arch.Tri(spine[s, j + 1], spine[s + 1, j + 1], spine[s + 1, j]);
                }

            // The covering shell: the mountain's height over the tunnel, never
            // lower than just above the roof, dropped at its sides.
            var outer = new int[samples, 11];
            for (int s = 0; s < samples; s++)
            {
                int i = c.Wrap(from + s);
                float span = CoverHalf(i);
                for (int j = 0; j <= 10; j++)
                {
                    float across = Mathf.Lerp(-span, span, j / 10f);
                    var pos = c.Points[i] + c.Right(i) * across;
                    // The cover follows the same height rule as the mouth walls: at least 1.5 m
                    // above the crown, otherwise the ground and mountain height at that spot.
                    pos.y = Mathf.Max(c.Points[i].y + TunnelHeight + 1.5f,
                        c.Points[i].y - 0.6f + FeatureLift(pos.x, pos.z)
                                      + MountainAt(pos.x, pos.z) + 0.4f);
                    // The outer edges are dropped 12 m and the next ones 3 m so the shell's sides
                    // sink into the surrounding ground.
                    if (j == 0 || j == 10)
                        pos.y -= MountainClearance;
                    else if (j == 1 || j == 9)
                        pos.y -= MountainClearance * 0.25f;

                    // Rock paint grows from 40% of the way to the shell's sides and over the eight
                    // samples at each end: sample 2 of a 30 sample run is 0.75 painted.
                    float grime = Mathf.Max(
                        Mathf.SmoothStep(0.4f, 1f, Mathf.Abs(across) / span),
                        1f - Mathf.Min(s, samples - 1 - s) / 8f);
                    outer[s, j] = cover.Vertex(pos, Vector3.up, Vector2.zero,
                        Color.Lerp(Color.clear, Rock, Mathf.Clamp01(grime)));
                }
            }
            for (int s = 0; s < samples - 1; s++)
                for (int j = 0; j < 10; j++)
                {
                    cover.Tri(outer[s, j], outer[s + 1, j], outer[s, j + 1]);
                    cover.Tri(outer[s, j + 1], outer[s + 1, j], outer[s + 1, j + 1]);
                }

            // Mouth caps: the cover's profile, from below the ground on one
            // side to the other, resampled into 13 points and joined to the
            // arch's matching row.
            foreach (bool front in new[] { true, false })
            {
                int stationIdx = front ? 0 : samples - 1;
                int i = c.Wrap(from + stationIdx);
                float span = CoverHalf(i);
                var mouthDir = c.Tangents[i] * (front ? -1f : 1f);
                var cap = new List<Vector3>();
                // Cap profile: a point 2 m below the road at each side of the shell, with the
                // cover's 11 end vertices between, 13 points in all.
                var leftPoint = c.Points[i] - c.Right(i) * span;
                leftPoint.y = c.Points[i].y - 2f;
                var rightPoint = c.Points[i] + c.Right(i) * span;
                rightPoint.y = c.Points[i].y - 2f;
                cap.Add(leftPoint);
                for (int j = 0; j <= 10; j++)
                    cap.Add(cover.VertexAt(outer[stationIdx, j]));
                cap.Add(rightPoint);

                // Cumulative length along the profile, so 13 points can be placed at even spacing
                // along it.
                var arcLength = new float[cap.Count];
                for (int j = 1; j < cap.Count; j++)
                    arcLength[j] = arcLength[j - 1] + Vector3.Distance(cap[j - 1], cap[j]);
                var spineFace = new int[13];
                var outerFace = new int[13];
                for (int j = 0; j <= 12; j++)
                {
                    float t = arcLength[arcLength.Length - 1] * j / 12f;
                    int span2 = 1;
                    while (span2 < arcLength.Length - 1 && arcLength[span2] < t) span2++;
                    var pos = Vector3.Lerp(cap[span2 - 1], cap[span2],
                        Mathf.InverseLerp(arcLength[span2 - 1], arcLength[span2], t));
                    // The sides are pushed back into the mountain a little;
                    // the part over the arch stays flush.
                    bool spineSpan = span2 >= 2 && span2 <= 11;
                    if (j > 0 && j < 12 && !spineSpan)
                        pos -= mouthDir * (1f + Mathf.PerlinNoise(pos.x * 0.3f, pos.z * 0.3f + j * 0.7f) * 5f);
                    // New vertices with a normal along the mouth direction, kept apart from the
                    // arch's own vertices.
                    outerFace[j] = arch.Vertex(pos, mouthDir, Vector2.zero, Color.clear);
                    spineFace[j] = arch.Vertex(arch.VertexAt(spine[stationIdx, j]),
                        mouthDir, Vector2.zero, Color.clear);
                }
                for (int j = 0; j < 12; j++)
                    arch.TriFacing(spineFace[j], outerFace[j], outerFace[j + 1], spineFace[j + 1], mouthDir);
            }
        }

        private GameObject Part(string name, Mesh mesh, Material material, bool collide = true)
        {
            // Each part is a child of the course root; with collide its collider uses the same
            // mesh it renders.
            var go = new GameObject(name);
            go.transform.SetParent(root, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
            if (collide)
                go.AddComponent<MeshCollider>().sharedMesh = mesh;
            return go;
        }

        private void BuildRoad()
        {
            var c = Course;
            int n = c.Count;
            var road = new MeshBuild();
            var dirt = new MeshBuild();

            // One vertex pair per sample plus a closing pair on sample 0 with V set from the full
            // length, so the texture runs on across the loop's join instead of jumping back.
            for (int k = 0; k <= n; k++)
            {
                int i = k % n;
                // The road surface reaches 0.25 m past each half-width; V gains one per 4 m and U
                // spans the width in 4 m units.
                float half = c.Widths[i] * 0.5f + 0.25f;
                float v = (k == n ? c.Length : c.Distance[i]) / 4f;
                var l = c.Edge(i, -half);
                var r = c.Edge(i, half);
                road.Vertex(l, Vector3.up, new Vector2(0, v));
                road.Vertex(r, Vector3.up, new Vector2(half * 2 / 4f, v));
                // Dirt gets world-space UVs.
                dirt.Vertex(l, Vector3.up, new Vector2(l.x, l.z), DirtPaint);
                dirt.Vertex(r, Vector3.up, new Vector2(r.x, r.z), DirtPaint);
            }
            for (int k = 0; k < n; k++)
            {
                // A section is skipped only when both its ends have no road.
                if (c.Has(k, ModuleFlags.NoRoad) && c.Has((k + 1) % n, ModuleFlags.NoRoad))
                    continue;
                // Modules that lay their own ground leave the road out.
                if (c.Has(k, ModuleFlags.GroundRoad)) continue;
                var target = c.Dirt[k] ? dirt : road;
                // The section's left and right vertices at k and at k + 1.
                int sB = k * 2, sC = k * 2 + 1, sD = k * 2 + 2, sE = k * 2 + 3;
                target.Tri(sB, sD, sC);
                target.Tri(sC, sD, sE);
            }

            Part("Road", road.ToMesh("Road", true), Road);
            if (dirt.TriangleCount > 0)
                Part("Dirt road", dirt.ToMesh("Dirt road", true), GroundMaterial).AddComponent<Surface>().Type = SurfaceType.Dirt;

            // Grid marks: a painted strip in front of each starting slot
            var gridMat = Surfaces.For(Color.white);
            var grid = new MeshBuild();
            for (int s = 0; s < CourseGenerator.GridSlots; s++)
            {
                // Each mark is 2.8 m wide and 0.4 m long, 2.6 m ahead of its slot and 1.5 cm up.
                var (i, lateral) = CourseGenerator.GridSlot(c, s);
                var center = c.Points[i] + c.Right(i) * lateral
                    + c.Tangents[i] * 2.6f + Vector3.up * 0.015f;
                var right = c.Right(i) * 1.4f;
                var fwd = c.Tangents[i] * 0.2f;
                grid.Quad(center - right - fwd, center - right + fwd,
                    center + right + fwd, center + right - fwd,
                    Vector3.up, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
            }
            Part("Grid marks", grid.ToMesh("Grid marks", false), gridMat, false);

            // Start line: checker board across the first checkpoint
            var cp0 = c.Checkpoints[0];
            var fwdDir = c.Tangents[cp0];
            var right0 = c.Right(cp0);
            var white = new MeshBuild();
            var black = new MeshBuild();
            const float cell = 0.5f;
            // Two rows of 0.5 m squares centred on the first checkpoint; a 10.3 m road gives 20
            // columns across 10 m.
            int cols = Mathf.FloorToInt(c.Widths[cp0] / cell);
            for (int row = 0; row < 2; row++)
                for (int col = 0; col < cols; col++)
                {
                    var center = c.Points[cp0] + Vector3.up * 0.015f
                        + right0 * ((col + 0.5f) * cell - cols * cell / 2)
                        + fwdDir * ((row - 0.5f) * cell);
                    var ri = right0 * (cell / 2);
                    var fo = fwdDir * (cell / 2);
                    (((row + col) % 2 == 0) ? white : black).Quad(
                        center - ri - fo, center - ri + fo,
                        center + ri + fo, center + ri - fo,
                        Vector3.up, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
                }
            Part("Start line white", white.ToMesh("Start line", false), Surfaces.For(Color.white), false);
            Part("Start line black", black.ToMesh("Start line", false), Surfaces.For(new Color(0.08f, 0.08f, 0.09f)), false);
        }

        private void BuildGates()
        {
            var c = Course;
            var pillars = new MeshBuild();
            var finishBar = new MeshBuild();
            var startWhite = new MeshBuild();
            var startBlack = new MeshBuild();

            for (int g = 0; g < c.Checkpoints.Length; g++)
            {
                var i = c.Checkpoints[g];
                var rot = Quaternion.LookRotation(c.Tangents[i], Vector3.up);
                var right = c.Right(i);
                // Pillar centres sit past the road edge by 0.8 m plus half the 0.75 m pillar; a 10
                // m road gives 6.175 m from the centre.
                float inset = c.Widths[i] * 0.5f + 0.5f + 0.3f + 0.75f * 0.5f;
                var pt = c.Points[i];
                float pillarTop = pt.y + 5.5f;

                for (int side = -1; side <= 1; side += 2)
                {
                    // Sink the pillar below whichever is lower, the road
                    // centre or the ground at its foot.
                    var edge = c.Edge(i, side * inset);
                    // Pillars reach 2 m below whichever is lower, the road edge at their foot or
                    // the road centre, up to 5.5 m above the centre.
                    float sink = Mathf.Min(edge.y, pt.y) - 2f;
                    var p = new Vector3(edge.x, (sink + pillarTop) * 0.5f, edge.z);
                    pillars.Box(p, rot, new Vector3(0.75f, pillarTop - sink, 0.75f));
                }

                // Pillar centres 2 x inset apart less one pillar width is the gap between their
                // inner faces; the extra 0.1 m sinks the beam 5 cm into each, giving 11.7 m for a
                // 10 m road.
                float span = inset * 2 - 0.75f + 0.1f;
                const float beamThick = 0.85f;
                var beamPos = pt + Vector3.up * 4.875f;
                // The first checkpoint gets a two-row checkered banner; every other gate a plain
                // yellow beam.
                if (g == 0)
                {
                    // Square blocks about 0.75 m wide fill the span exactly: 11.7 m takes 16
                    // blocks of 0.73 m, the second row one block higher.
                    int boxes = Mathf.CeilToInt(span / 0.75f);
                    float boxW = span / boxes;
                    for (int row = 0; row < 2; row++)
                        for (int col = 0; col < boxes; col++)
                        {
                            var center = beamPos + right * ((col + 0.5f) * boxW - span * 0.5f)
                                + Vector3.up * (row * boxW);
                            ((row + col) % 2 == 0 ? startWhite : startBlack)
                                .Box(center, rot, new Vector3(boxW, boxW, beamThick));
                        }
                }
                else
                {
                    finishBar.Box(beamPos, rot, new Vector3(span, beamThick, beamThick));
                }
            }

            Part("Gate pillars", pillars.ToMesh("Gate pillars", false), Surfaces.For(GateGrey)).layer = IgnoreRaycastLayer;
            Part("Gate beams", finishBar.ToMesh("Gate beams", false), Surfaces.For(GateYellow)).layer = IgnoreRaycastLayer;
            Part("Start banner white", startWhite.ToMesh("Start banner", false), Surfaces.For(Color.white)).layer = IgnoreRaycastLayer;
            Part("Start banner black", startBlack.ToMesh("Start banner", false), Surfaces.For(new Color(0.08f, 0.08f, 0.09f))).layer = IgnoreRaycastLayer;
        }

        private void BuildKickers()
        {
            var c = Course;
            if (c.Jumps.Count == 0) return;

            var mat = Surfaces.For(KickerOrange);
            var surf = new MeshBuild();
            const float coverage = 0.6f;
            foreach (var jump in c.Jumps)
            {
                // The ramp covers the steps samples before the jump's index, at least one, rising
                // in a straight line to Height at the index: Length 8 gives 4 steps and heights of
                // 0, 0.25, 0.5, 0.75 and 1 times Height.
                int steps = Mathf.Max(1, Mathf.RoundToInt(jump.Length / 2f));
                for (int s = -steps; s < 0; s++)
                {
                    int a = c.Wrap(jump.Index + s), b = c.Wrap(jump.Index + s + 1);
                    float y0 = jump.Height * (s + steps) / steps;
                    float y1 = jump.Height * (s + 1 + steps) / steps;
                    // The kicker covers the middle 60% of the road.
                    float ha = c.Widths[a] * coverage * 0.5f, hb = c.Widths[b] * coverage * 0.5f;
                    var l0 = c.Points[a] - c.Right(a) * ha;
                    var r0 = c.Points[a] + c.Right(a) * ha;
                    var l1 = c.Points[b] - c.Right(b) * hb;
                    var r1 = c.Points[b] + c.Right(b) * hb;
                    var up0 = Vector3.up * y0;
                    var up1 = Vector3.up * y1;
                    // V advances 4 per step, i.e. 2 m at two repeats per metre.
                    float v0 = (s + steps) * 2f * UvPerMeter;
                    float v1 = v0 + 4f;
                    float width = ha * 2f * UvPerMeter;
                    // Deck normal, flipped to point upward.
                    var normal = Vector3.Cross(c.Points[b] + up1 - (c.Points[a] + up0),
                        c.Right(a)).normalized;
                    if (normal.y < 0) normal = -normal;
                    surf.Quad(l0 + up0, l1 + up1, r1 + up1, r0 + up0, normal,
                        new Vector2(0, v0), new Vector2(0, v1), new Vector2(width, v1), new Vector2(width, v0));
                    // Side faces drop from the deck's edges to the road on both sides.
                    surf.Quad(l0, l1, l1 + up1, l0 + up0, -c.Right(a),
                        new Vector2(v0, 0), new Vector2(v1, 0), new Vector2(v1, y1 * 2), new Vector2(v0, y0 * 2));
                    surf.Quad(r0, r1, r1 + up1, r0 + up0, c.Right(a),
                        new Vector2(v0, 0), new Vector2(v1, 0), new Vector2(v1, y1 * 2), new Vector2(v0, y0 * 2));
                    // Back face at the lip
                    if (s == -1)
                        surf.Quad(l1, r1, r1 + up1, l1 + up1, c.Tangents[b],
                            Vector2.zero, new Vector2(width, 0), new Vector2(width, y1 * 2), new Vector2(0, y1 * 2));
                }
            }
            Part("Kickers", surf.ToMesh("Kickers", false), mat);
        }

        /// <summary>
        /// Builds one grid mesh covering the course and its margin. Each vertex's height is a
        /// weighted average of nearby road heights, then feature lifts, mountains, module ground,
        /// tunnel flattening and a border rim are applied. Vertex colours, worked out after
        /// normals, mix road, noise dirt, slope, module paint and dirt strips.
        /// </summary>
        private void BuildGround()
        {
            var c = Course;
            int n = c.Count;

            float minX = float.MaxValue, maxX = float.MinValue;
            float minZ = float.MaxValue, maxZ = float.MinValue;
            float sumY = 0;
            foreach (var p in c.Points)
            {
                minX = Mathf.Min(minX, p.x); maxX = Mathf.Max(maxX, p.x);
                minZ = Mathf.Min(minZ, p.z); maxZ = Mathf.Max(maxZ, p.z);
                sumY += p.y;
            }
            // The grid reaches the larger margin past the course's bounds on every side.
            float mountain = Mathf.Max(GroundMargin, MountainMargin);
            minX -= mountain; maxX += mountain; minZ -= mountain; maxZ += mountain;
            float avgY = sumY / n;

            // A 1000 m course extent plus two 260 m margins gives ceil(1520 / 4) + 1 = 381
            // vertices each way.
            int cols = Mathf.CeilToInt((maxX - minX) / GroundStep) + 1;
            int rows = Mathf.CeilToInt((maxZ - minZ) / GroundStep) + 1;

            // Refreshes the cell grid that NearSamples reads for each vertex below.
            BuildSampleGrid();

            var verts = new Vector3[cols * rows];
            var colors = new Color[cols * rows];
            var uvs = new Vector2[cols * rows];
            var roadEdge = new float[cols * rows];
            var paints = new Color[cols * rows];
            var paintMask = new float[cols * rows];
            var dirtMask = new float[cols * rows];

            // Noise offsets come from the seed so each course gets its own ground pattern.
            float nRoadX = c.Seed % 1000 * 1.37f;
            float nRoadZ = c.Seed % 777 * 2.11f;

            // How far the ground sinks below each section: little next to
            // module-laid ground, more the further the section is from it
            // along the loop.
            var sink = new float[n];
            {
                // Distance in samples along the loop to the nearest section with module-laid
                // ground or no road. Forward and backward sweeps over two laps carry it round the
                // join; the start of int.MaxValue >> 1 leaves room for + 1 without overflow.
                var dist = new int[n];
                for (int k = 0; k < n; k++)
                {
                    bool own = c.Has(k, ModuleFlags.GroundRoad) || c.Has(k, ModuleFlags.NoRoad);
                    dist[k] = own ? 0 : int.MaxValue >> 1;
                }
                for (int pass = 0; pass < 2; pass++)
                {
                    for (int k = 0; k < n * 2; k++)
                    {
                        int c1 = k % n, prev = (c1 + n - 1) % n;
                        dist[c1] = Mathf.Min(dist[c1], dist[prev] + 1);
                    }
                    for (int k = n * 2 - 1; k >= 0; k--)
                    {
                        int c1 = k % n, next = (c1 + 1) % n;
                        dist[c1] = Mathf.Min(dist[c1], dist[next] + 1);
                    }
                }
                // Smoothstep over 40 samples: sink is 0.02 m at module ground, about 0.31 m 20
                // samples away, 0.6 m from 40 on, and 0.6 m everywhere when no such section
                // exists.
                for (int k = 0; k < n; k++)
                {
                    float d = Mathf.Clamp01(dist[k] / 40f);
                    sink[k] = Mathf.Lerp(0.02f, 0.6f, d * d * (3 - 2 * d));
                }
            }

            features = CollectFeatures();

            int moduleCount = 0;
            // Arrays are indexed by module Index, one slot per index up to the highest; slots with
            // no placement stay null.
            foreach (var p in c.Modules) moduleCount = Mathf.Max(moduleCount, p.Index + 1);
            var edgeByModule = new float[moduleCount];
            var nearAt = new int[moduleCount];
            var placements = new CourseData.Placement[moduleCount];
            foreach (var p in c.Modules) placements[p.Index] = p;

            for (int row = 0; row < rows; row++)
            for (int col = 0; col < cols; col++)
            {
                float x = minX + col * GroundStep;
                float z = minZ + row * GroundStep;

                float heightDen = 0, heightNum = 0;
                float nearestEdge = float.MaxValue, moduleEdge = float.MaxValue;
                float plainEdge = float.MaxValue, groundRoadEdge = float.MaxValue;
                int nearest = -1, nearestPlain = -1;

                // Per-module nearest edges are reset for each vertex.
                for (int m = 0; m < moduleCount; m++) { edgeByModule[m] = float.MaxValue; }

                var sampleIndices = NearSamples(x, z);
                for (int si = 0; si < sampleIndices.Count; si++)
                {
                    int s = sampleIndices[si];
                    float dx = c.Points[s].x - x;
                    float dz = c.Points[s].z - z;
                    // The grid holds every second sample, so each sample's road is taken as the
                    // segment to the one two ahead; (ox, oz) runs from the vertex to the nearest
                    // point on it and edge is the distance past the road's half-width plus 0.5 m.
                    int ahead = c.Wrap(s + 2);
                    float sx = c.Points[ahead].x - c.Points[s].x;
                    float sz = c.Points[ahead].z - c.Points[s].z;
                    float len2 = sx * sx + sz * sz;
                    float t = len2 > 0.0001f ? Mathf.Clamp01(-(dx * sx + dz * sz) / len2) : 0f;
                    float ox = dx + sx * t, oz = dz + sz * t;
                    float edge = Mathf.Sqrt(ox * ox + oz * oz) - c.Widths[s] * 0.5f - 0.5f;

                    // Module road and plain road are tracked apart: the mountain and module ground
                    // need both.
                    int owner = c.ModuleAt[s];
                    if (owner >= 0)
                    {
                        if (edge < edgeByModule[owner])
                        {
                            edgeByModule[owner] = edge;
                            nearAt[owner] = s;
                        }
                    }
                    else if (edge < plainEdge)
                    {
                        plainEdge = edge;
                        nearestPlain = s;
                    }

                    // Bridges don't pull the ground up to them
                    if (c.Has(s, ModuleFlags.Bridge)) continue;

                    if (edge < nearestEdge)
                    {
                        nearestEdge = edge;
                        nearest = s;
                    }

                    // Inverse fourth-power weighting of the nearby road heights.
                    float e = Mathf.Max(edge, 0f) + 0.5f;
                    float pull = 1f / (e * e * e * e);
                    heightDen += pull;
                    float flat = c.Points[s].y;
                    if (c.Bank[s] != 0)
                    {
                        // Banked sections use the road's height at the vertex's offset across,
                        // held to the shoulder, instead of the centre's height.
                        float across = -(dx * c.Right(s).x + dz * c.Right(s).z);
                        float halfOut = c.Widths[s] * 0.5f + 0.5f;
                        flat = c.Edge(s, Mathf.Clamp(across, -halfOut, halfOut)).y;
                    }
                    // Under the road the ground keeps the road's grade.
                    if (edge < 0)
                    {
                        var tan = c.Tangents[s];
                        // The slope between the sample's neighbours extends the sample's height
                        // along the road, up to 30 m either way, so ground under the road keeps
                        // its incline.
                        float grade = (c.Points[c.Wrap(s + 1)].y - c.Points[c.Wrap(s - 1)].y) / 4f;
                        flat += grade * Mathf.Clamp(-(dx * tan.x + dz * tan.z), -30f, 30f);
                    }
                    if (c.Has(s, ModuleFlags.GroundRoad)) groundRoadEdge = Mathf.Min(groundRoadEdge, edge);
                    // Each sample pulls the ground to its sink below its height.
                    heightNum += pull * (flat - sink[s]);
                }

                // Half the course's mean height plus a broad noise of about 5 m either way and a
                // fine one of about 0.75 m.
                float baseline = avgY * 0.5f
                    + (Mathf.PerlinNoise(x * 0.012f + nRoadX, z * 0.012f + nRoadZ) - 0.5f) * 10f
                    + (Mathf.PerlinNoise(x * 0.05f + nRoadZ, z * 0.05f + nRoadX) - 0.5f) * 1.5f;
                // The baseline's weight is tiny, so it matters only where no road is near; with no
                // samples nearby the height is the baseline itself.
                float height = (heightNum + baseline * 1.2345679e-06f) / (heightDen + 1.2345679e-06f);

                // Exact edge distances for the nearest samples found
                if (nearest >= 0) nearestEdge = EdgeDistance(nearest, x, z);
                if (nearestPlain >= 0) plainEdge = EdgeDistance(nearestPlain, x, z);
                for (int m = 0; m < moduleCount; m++)
                    if (edgeByModule[m] < float.MaxValue)
                        edgeByModule[m] = EdgeDistance(nearAt[m], x, z);

                float beforeFeatures = height;
                foreach (var f in features)
                {
                    if (f.Basin)
                    {
                        // Basins blend the height toward their own level by their shape's weight.
                        height = Mathf.Lerp(height, f.BasinY, f.Shape(x, z));
                    }
                    else
                    {
                        float add = f.Lift(x, z);
                        if (add != 0f)
                        {
                            // Other lifts fade in with a smoothstep from 1 m past the road edge
                            // over the feature's clearance, so the road isn't lifted.
                            float fade = Mathf.Clamp01((nearestEdge - 1f) / Mathf.Max(f.Clearance, 0.1f));
                            height += add * fade * fade * (3f - 2f * fade);
                        }
                    }
                }

                // Mountains are absent within 1 m of the road and reach full height 13 m out.
                float hills = Mountain(x, z, edgeByModule, plainEdge, placements);
                float rise = Clamp01Smooth(nearestEdge);
                height += hills * rise;

                // The module with the nearest edge owns this vertex's ground and paint.
                int ownerIndex = -1;
                for (int m = 0; m < moduleCount; m++)
                {
                    if (edgeByModule[m] < moduleEdge)
                    {
                        moduleEdge = edgeByModule[m];
                        ownerIndex = m;
                    }
                }
                CourseModule ownerModule = ownerIndex >= 0 ? placements[ownerIndex]?.Module : null;
                Color? paint = null;
                bool buried = false;
                if (ownerModule != null)
                {
                    var placement = placements[ownerIndex];
                    int station = nearAt[ownerIndex];
                    float otherEdge = plainEdge;
                    for (int m = 0; m < moduleCount; m++)
                        if (m != ownerIndex) otherEdge = Mathf.Min(otherEdge, edgeByModule[m]);
                    // Describes the vertex to the module: the sample, its step and step count
                    // within the placement, the signed offset across the road, the half-width and
                    // the distances to this module and to any other road.
                    var query = new GroundQuery
                    {
                        Sample = station,
                        Step = c.Wrap(station - placement.From),
                        Steps = c.Wrap(placement.To - placement.From) + 1,
                        Across = (x - c.Points[station].x) * c.Right(station).x
                               + (z - c.Points[station].z) * c.Right(station).z,
                        Half = c.Widths[station] * 0.5f,
                        Edge = moduleEdge, OtherEdge = otherEdge,
                        Point = new Vector2(x, z), Height = height,
                    };
                    // Module ground is added only within the module's reach; paint is asked for at
                    // any distance.
                    if (moduleEdge < ownerModule.GroundReach)
                        height += ownerModule.Ground(c, placement, query);
                    paint = ownerModule.PaintAt(c, placement, query);
                    // Buried means inside the edge of a no-road module section.
                    buried = moduleEdge < 0f && c.Has(station, ModuleFlags.NoRoad);
                }

                // Beside a tunnel the ground stays flat out to the shell.
                bool nearTunnel = false;
                float tunnelFlat = TunnelFlat;
                // With TunnelFlat 8 this checks from six samples before the nearest to six after
                // in steps of two, for vertices within 14 m of the road edge.
                int tunnelSpan = Mathf.CeilToInt(tunnelFlat / 2f) + 2;
                if (nearest >= 0 && c.Tunnel != null && nearestEdge < tunnelFlat + 6f)
                    for (int k = -tunnelSpan; k <= tunnelSpan && !nearTunnel; k += 2)
                        nearTunnel = c.Tunnel[c.Wrap(nearest + k)];
                // Beside a tunnel the height goes back to the value before features, mountains and
                // module ground within TunnelFlat of the edge, and blends to the full height over
                // the next 6 m.
                if (nearTunnel)
                    height = Mathf.Lerp(beforeFeatures, height, Smooth01((nearestEdge - tunnelFlat) / 6f));

                // A raised rim around the grid's border
                float rim = Mathf.Min(Mathf.Min(col, cols - 1 - col),
                    Mathf.Min(row, rows - 1 - row)) * GroundStep;
                height += Mathf.SmoothStep(0f, 1f, 1f - rim / 40f) * MountainClearance;

                int vi = row * cols + col;
                verts[vi] = new Vector3(x, height, z);
                uvs[vi] = new Vector2(x, z);
                // A road edge of 99 takes buried vertices out of the near-road paint.
                roadEdge[vi] = buried ? 99f : nearestEdge;
                // Dirt is fully painted within 0.5 m of module-laid road and fades out by 3.5 m.
                dirtMask[vi] = groundRoadEdge == float.MaxValue ? 0f
                    : Mathf.Clamp01(1f - (groundRoadEdge - 0.5f) / 3f);
                if (paint.HasValue)
                {
                    paints[vi] = paint.Value;
                    // Module paint is full on buried vertices; elsewhere it fades from full at 5 m
                    // from the module's edge to none at 45 m.
                    paintMask[vi] = buried ? 1f : 1f - Mathf.SmoothStep(0f, 1f, (moduleEdge - 5f) / 40f);
                }
            }

            // Two triangles per grid cell, wound from each vertex to the rows above and beside it.
            int[] triangles = new int[(cols - 1) * (rows - 1) * 6];
            int ki = 0;
            for (int row = 0; row < rows - 1; row++)
            for (int col = 0; col < cols - 1; col++)
            {
                int v = row * cols + col;
                triangles[ki++] = v;
                triangles[ki++] = v + cols;
                triangles[ki++] = v + 1;
                triangles[ki++] = v + 1;
                triangles[ki++] = v + cols;
                triangles[ki++] = v + cols + 1;
            }

            // 32-bit indices because the grid can pass 65,535 vertices; 381 by 381 is 145,161.
            var mesh = new Mesh { name = "Course ground", indexFormat = IndexFormat.UInt32 };
            mesh.vertices = verts;
            mesh.triangles = triangles;
            mesh.uv = uvs;
            mesh.RecalculateNormals();

            // Vertex paint: red near the road, green for noise patches, blue
            // on steep slopes, then module paint and dirt on top.
            var normals = mesh.normals;
            for (int i = 0; i < verts.Length; i++)
            {
                var v = verts[i];
                // Full red within 1 m of the road edge, none beyond 5 m.
                float nearRoad = Mathf.Clamp01(1f - (roadEdge[i] - 1f) / 4f);
                // Green noise patches where the noise passes 0.64, full by about 0.81, held back
                // near the road.
                float dirt = Mathf.Clamp01((Mathf.PerlinNoise(
                    v.x * 0.03f + nRoadZ, v.z * 0.03f + 40f) - 0.64f) * 6f) * (1f - nearRoad);
                // Blue begins where the normal's upward part drops below 0.9 and is full at 0.775.
                float steep = Mathf.Clamp01((0.9f - normals[i].y) * 8f);
                // Module paint is weakened by up to 60% near the road.
                colors[i] = Color.Lerp(new Color(nearRoad, dirt, steep, 0f), paints[i], paintMask[i] * (1f - nearRoad * 0.6f));
                if (dirtMask[i] > 0) colors[i] = Color.Lerp(colors[i], DirtPaint, dirtMask[i]);
            }
            mesh.colors = colors;
            mesh.RecalculateBounds();
            var go = Part("Ground", mesh, GroundMaterial);
            var groundSurface = go.AddComponent<Surface>();
            groundSurface.FromVertexPaint = true;
            // Part added a collider because collide defaults to true.
            groundCollider = go.GetComponent<MeshCollider>();
        }

        // Smoothstep fade-in of the mountain over the clearance past the road edge.
        private static float Clamp01Smooth(float edge)
        {
            // Zero within 1 m of the edge and one at 13 m: an edge of 7 m gives t = 0.5 and 0.5.
            float t = Mathf.Clamp01((edge - 1f) / MountainClearance);
            return t * t * (3f - 2f * t);
        }

        // Distance from (x, z) to the road edge around sample i, measured
        // against the segments to the samples two either side.
        private float EdgeDistance(int i, float x, float z)
        {
            var c = Course;
            var p = new Vector2(x, z);
            var o = new Vector2(c.Points[i].x, c.Points[i].z);
            float best = float.MaxValue;
            // Tests the segments to the samples two behind and two ahead, blending the width along
            // each, and keeps the smaller distance.
            foreach (int side in new[] { c.Wrap(i - 2), c.Wrap(i + 2) })
            {
                var d = new Vector2(c.Points[side].x, c.Points[side].z) - o;
                float t = d.sqrMagnitude > 1e-4f ? Mathf.Clamp01(Vector2.Dot(p - o, d) / d.sqrMagnitude) : 0;
                float v = Vector2.Distance(o + d * t, p)
                        - Mathf.Lerp(c.Widths[i], c.Widths[side], t) * 0.5f - 0.5f;
                best = Mathf.Min(best, v);
            }
            return best;
        }

        private List<TerrainFeature> CollectFeatures()
        {
            var c = Course;
            var features = new List<TerrainFeature>();
            foreach (var p in c.Modules)
                p.Module.Features(c, p, features);
            return features;
        }

        /// <summary>Sum of the course's terrain features' lifts at one spot.</summary>
        private float FeatureLift(float x, float z)
        {
            float sum = 0f;
            // Plain sum of every feature's Lift with no fade by road distance.
            foreach (var f in features) sum += f.Lift(x, z);
            return sum;
        }

        private static float Smooth01(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        private float Mountain(float x, float z, float[] edgeByModule, float plainEdge,
            CourseData.Placement[] placements)
        {
            // Base amplitude 110m with 0.7-1.3 noise.
            float seed = Course.Seed % 997 * 0.61f;
            // Amplitude runs from about 77 m to 143 m, and ridge scales it by about 0.82 to 1.18.
            float amp = MountainHeight * (0.7f + 0.6f * Mathf.PerlinNoise(
                x * 0.005f + seed, z * 0.005f - seed));
            float ridge = 1f + (Mathf.PerlinNoise(x * 0.028f - seed, z * 0.028f + seed) - 0.5f) * 0.35f;

            // The nearest module is chosen by edge distance less its Valley, so a module with a
            // wider valley wins from farther out.
            int nearest = -1;
            float best = float.MaxValue;
            for (int m = 0; m < edgeByModule.Length; m++)
                if (edgeByModule[m] != float.MaxValue && placements[m] != null)
                {
                    float e = edgeByModule[m] - placements[m].Module.Valley;
                    if (e < best) { best = e; nearest = m; }
                }

            // With no module in reach the mountain stands at full height; the caller fades it near
            // the road.
            if (nearest < 0) return amp * ridge;

            float nearDistance = edgeByModule[nearest];
            float plainEdgeLocal = plainEdge;
            for (int m = 0; m < edgeByModule.Length; m++)
                if (m != nearest) plainEdgeLocal = Mathf.Min(plainEdgeLocal, edgeByModule[m]);

            // Rises from zero at the module's valley edge to full amplitude MountainRise further
            // out.
            float tent = amp * Smooth01((best) / MountainRise);
            // A ridge between module road and other road: 1.1 m per metre past 4 m, capped at the
            // amplitude, full when the other road is no farther than the module, fading out as it
            // gets 45 m farther. Module edge 30 m, other road 40 m: 28.6 m times smooth(0.778)
            // about 0.87, roughly 25 m.
            float jut = plainEdgeLocal == float.MaxValue ? 0
                : Mathf.Min(amp, RidgeSlope * Mathf.Max(0, nearDistance - 4f))
                  * Smooth01(1f - (plainEdgeLocal - nearDistance) / RidgeWidth);
            return Mathf.Max(tent, jut) * ridge;
        }

        /// <summary>
        /// Buckets every second course sample into a grid of cells for
        /// nearby-sample lookups.
        /// </summary>
        private void BuildSampleGrid()
        {
            // Points.Length sets the bounds, while only the first Count samples are bucketed.
            var c = Course;
            float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
            for (int i = 0; i < c.Points.Length; i++)
            {
                var p = c.Points[i];
                minX = Mathf.Min(minX, p.x); maxX = Mathf.Max(maxX, p.x);
                minZ = Mathf.Min(minZ, p.z); maxZ = Mathf.Max(maxZ, p.z);
            }
            cellMinX = minX; cellMinZ = minZ;
            // Enough 40 m cells to hold every point, measured from the lowest x and z.
            cells = new List<int>[Mathf.FloorToInt((maxX - minX) / CellSize) + 1,
                Mathf.FloorToInt((maxZ - minZ) / CellSize) + 1];
            // Every second sample is bucketed, which the ground pass's two-ahead segment relies
            // on.
            for (int i = 0; i < c.Count; i += 2)
            {
                int cx = Mathf.FloorToInt((c.Points[i].x - minX) / CellSize);
                int cz = Mathf.FloorToInt((c.Points[i].z - minZ) / CellSize);
                (cells[cx, cz] ??= new List<int>()).Add(i);
            }
        }

        /// <summary>Samples within the near radius of (x,z).</summary>
        private List<int> NearSamples(float x, float z)
        {
            nearBuffer.Clear();
            // The search is clamped to the grid, so points far outside it may find no samples.
            int reach = Mathf.CeilToInt(NearRadius / CellSize);
            int cx = Mathf.FloorToInt((x - cellMinX) / CellSize);
            int cz = Mathf.FloorToInt((z - cellMinZ) / CellSize);
            for (int ix = Mathf.Max(0, cx - reach); ix <= Mathf.Min(cells.GetLength(0) - 1, cx + reach); ix++)
                for (int iz = Mathf.Max(0, cz - reach); iz <= Mathf.Min(cells.GetLength(1) - 1, cz + reach); iz++)
                    if (cells[ix, iz] != null) nearBuffer.AddRange(cells[ix, iz]);
            return nearBuffer;
        }

        /// <summary>The mountain's height at a single point.</summary>
        private float MountainAt(float x, float z)
        {
            var c = Course;
            // Rebuilds the per-module arrays for each call, taking exact edge distances for every
            // nearby sample.
            int moduleCount = 0;
            foreach (var p in c.Modules) moduleCount = Mathf.Max(moduleCount, p.Index + 1);
            if (edgeScratch == null || edgeScratch.Length != moduleCount)
            {
                edgeScratch = new float[moduleCount];
                placementScratch = new CourseData.Placement[moduleCount];
            }
            for (int m = 0; m < moduleCount; m++)
            {
                edgeScratch[m] = float.MaxValue;
                placementScratch[m] = null;
            }
            foreach (var p in c.Modules) placementScratch[p.Index] = p;
            float plain = float.MaxValue;
            foreach (int s in NearSamples(x, z))
            {
                float edg = EdgeDistance(s, x, z);
                int mod = c.ModuleAt[s];
                if (mod >= 0) edgeScratch[mod] = Mathf.Min(edgeScratch[mod], edg);
                else plain = Mathf.Min(plain, edg);
            }
            return Mountain(x, z, edgeScratch, plain, placementScratch);
        }
    }
}
