/*
 * Builds a rally stage: a seeded path of straights, two wiggles of random length and a small
 * crest, flagged as dirt. Decorate then fills one PropBuilder and one rock MeshBuild with a ford,
 * mud, bend markers and trees, and spawns both at the end.
 */
using UnityEngine;

namespace IxraTia
{
    public class RallyModule : CourseModule
    {
        public override string Name => "Rally stage";
        public override float Valley => 45;
        public override Color? GroundPaint => new Color(1, 0, 0, 0);
        public override Color[] WallColors => new[] { new Color(0.9f, 0.75f, 0.1f), new Color(0.15f, 0.15f, 0.15f) };

        public override ModulePath Path(System.Random rng)
        {
            // The builder takes a fresh seed drawn from rng, and the same rng picks the wiggle
            // lengths, so one rng state fixes the whole layout.
            return new PathBuilder(rng.Next())
                .Bumpy(0.28f, 8)
                .Straight(40, -3, 0)
                .Wiggle(rng, Range(rng, 120, 170), 28, 55, -3)
                .Rise(16, 1.6f, -3).Rise(16, 0, -3)                      // a small crest
                .Wiggle(rng, Range(rng, 90, 140), 28, 55, -3)
                .Straight(40, -3, 0)
                .Build(14, ModuleFlags.Dirt);
        }

        public override void Decorate(ModuleSite site)
        {
            var course = site.Course; var props = new PropBuilder(); var rocks = new MeshBuild();
            int n = site.SampleCount;

            // a ford across the road, rocks along its banks
            int ford = Mathf.Clamp(n * 2 / 3, 2, n - 3);
            int end = ford + 4;
            float water = site.Point(ford, 0).y + 0.07f;
            // Extends the water 9 m past each road edge.
            float half = site.Half(ford) + 9;
            var a = site.Point(ford, -half, 0); var b = site.Point(ford, half, 0);
            var c = site.Point(end, half, 0); var d = site.Point(end, -half, 0);
            // Levels all four corners at one height so the water lies flat even where the road
            // slopes.
            a.y = b.y = c.y = d.y = water;
            props.Panel(a, b, c, d, Vector3.up, new Color(0.25f, 0.5f, 0.65f, 0.7f), true, false, true);
            // Draws four rocks on each bank, at samples ford to ford+3, set 0 to 3 m beyond the
            // water's edge.
            foreach (float s in new[] { -1f, 1f })
                for (int k = 0; k < 4; k++)
                    Nature.Outcrop(rocks, site.Beside(ford + k, s * (half + site.Range(0, 3))), site.Range(1, 2.4f), site.Random, Nature.RockPaint);

            // mud patches on the road
            var mud = new Color(0.22f, 0.14f, 0.09f, 0.92f);
            for (int k = 0; k < 16; k++)
            {
                // Next excludes its upper bound, and the Max(9, …) keeps the range non-empty on
                // short stages; in that case it always gives 8.
                int i = site.Random.Next(8, Mathf.Max(9, n - 8));
                float u = site.Range(-site.Half(i) * 0.8f, site.Half(i) * 0.8f);
                float w = site.Range(1.8f, 4);
                float len = site.Range(3, 8);
                // A patch reaches len/2 samples on, truncated: a length of 7.4 gives 3.
                int j = i + (int)(len / 2);
                var p0 = site.Point(i, u - w, 0); var p1 = site.Point(i, u + w, 0);
                var p2 = site.Point(j, u + w, 0); var p3 = site.Point(j, u - w, 0);
                p0.y += 0.06f; p1.y += 0.06f; p2.y += 0.06f; p3.y += 0.06f;
                props.MudPanel(p0, p1, p2, p3, mud);
            }

            // hay bales on the outside of bends, with a marker board every third one
            var hay = new Color(0.82f, 0.7f, 0.3f);
            // Stepping from 6 to below n-6 keeps the samples at i±3 inside 3 to n-4.
            for (int i = 6; i < n - 6; i += 5)
            {
                var t0 = course.Tangents[site.At(i - 3)];
                var t1 = course.Tangents[site.At(i + 3)];
                // Takes the cross product of the two tangents in the ground plane, so its sign
                // gives the turn direction; for unit tangents, 0.05 is about 3 degrees.
                float turn = t0.x * t1.z - t0.z * t1.x;
                if (Mathf.Abs(turn) < 0.05f) continue;
                float side = turn > 0 ? 1 : -1;
                var bale = site.Beside(i, side * (site.Half(i) + 2.2f));
                // Raises the box by half its 1.1 m height so it rests on the ground point.
                props.Box(bale + Vector3.up * 0.55f, site.Facing(i), new Vector3(1.2f, 1.1f, 2.4f), hay, true);
                // i steps by 5 from 6, so every third bale slot is 6 plus a multiple of 15.
                if ((i - 6) % 15 == 0)
                {
                    var post = site.Beside(i, side * (site.Half(i) + 4));
                    Scenery.Beam(props, post, post + Vector3.up * 2.4f, 0.12f, new Color(0.3f, 0.3f, 0.3f), false);
                    props.Box(post + Vector3.up * 2.4f, Quaternion.LookRotation(course.Tangents[site.At(i)], Vector3.up), new Vector3(1.4f, 0.8f, 0.08f), new Color(1, 0.85f, 0.1f), false);
                }
            }

            // pines and bushes beside the stage
            ModuleScatter.Beside(site, 4, 6, 40, (p, s) =>
            {
                // About 70% of the spots get a pine and the rest a bush.
                if (site.Random.NextDouble() < 0.7) Scenery.Pine(props, p, site.Range(8, 14), site.Random);
                else Scenery.Bush(props, p, site.Range(0.6f, 1.3f), site.Random, new Color(0.3f, 0.42f, 0.2f));
            });

            site.SpawnNature(rocks, "stream rocks", true);
            site.Spawn(props);
        }
    }
}
