/*
 * Builds a path of three 210-degree ArcRise turns in one direction, whose first arguments grow
 * from 40 to 120, followed by a long Rise. Decorate scatters outcrops and places a few cranes and
 * boulders. It drops any crane or boulder that lands near a road, so fewer may appear than the
 * loops attempt, then adds haze and spawns the rocks and props.
 */
using UnityEngine;

namespace IxraTia
{
    public class SpiralModule : CourseModule
    {
        public override string Name => "Spiral descent";
        public override float Valley => 60;
        public override Color? GroundPaint => new Color(0.4f, 0, 0.55f, 0);
        public override Color[] WallColors => new[] { new Color(0.9f, 0.7f, 0.1f), new Color(0.15f, 0.15f, 0.15f) };

        public override ModulePath Path(System.Random rng)
        {
            float side = Side(rng);
            return new PathBuilder(0)
                .Straight(40)
                .ArcRise(40, 210 * side, -8, 0, 4).ArcRise(80, 210 * side, -16, 0, 4)
                .ArcRise(120, 210 * side, -24, 0, 4)
                .Straight(20)
                .Rise(260, 0)                                            // the drop
                .Straight(30)
                .Build(14);
        }

        public override void Decorate(ModuleSite site)
        {
            var props = new PropBuilder(); var rocks = new MeshBuild();
            int n = site.SampleCount;

            // rock outcrops either side
            ModuleScatter.Beside(site, 5, 1, 30, (p, _) =>
                {
                    Nature.Outcrop(rocks, p, site.Range(2, 7), site.Random, Nature.RockPaint);
                });

            // gold cranes beside the descent
            var gold = new Color(0.9f, 0.7f, 0.1f);
            for (int l = 0; l < 3; l++)
            {
                // Cranes only go on the last three quarters of the samples.
                int i = site.Random.Next(n / 4, n);
                // Alternates sides by l, 18 to 40 m past the road edge, and drops the spot onto
                // the ground.
                var at = site.OnGround(site.Beside(i, (l % 2 == 0 ? 1 : -1) * (site.Half(i) + site.Range(18, 40))));
                // A rejected spot is not retried, so the stage can have fewer than three cranes.
                if (site.NearAnyRoad(at, 8)) continue;
                Scenery.Beam(props, at, at + Vector3.up * 14, 0.8f, gold, true);
                // The jib runs from the mast top at 14 m down to 11 m and 12 m forward along the
                // road's facing.
                Scenery.Beam(props, at + Vector3.up * 14, at + Vector3.up * 11 + site.Facing(i) * Vector3.forward * 12, 0.5f, gold, false);
                // Raises the base box by half its 2.4 m height so it rests on the ground.
                props.Box(at + Vector3.up * 1.2f, site.Facing(i), new Vector3(3.2f, 2.4f, 4), gold, true);
            }
            // boulders beside the road
            for (int l = 0; l < 6; l++)
            {
                // Boulders may go at any sample, 8 to 25 m out, and need 6 m of clearance from
                // every road.
                int i = site.Random.Next(n);
                var at = site.OnGround(site.Beside(i, (l % 2 == 0 ? 1 : -1) * (site.Half(i) + site.Range(8, 25))));
                if (site.NearAnyRoad(at, 6)) continue;
                props.Prism(at, site.Range(2.5f, 4.5f), site.Range(4, 7), new Color(0.55f, 0.5f, 0.45f), 9, 0.5f, true);
            }

            // light haze along the course
            site.Fog(site.Along(8), 70f, new Color(0.72f, 0.66f, 0.58f), 0.006f);

            // Spawns the rocks and the props as separate builds.
            site.SpawnNature(rocks, "rocks", true);
            site.Spawn(props);
        }
    }
}
