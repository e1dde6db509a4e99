/*
 * Builds a wide salt-flat section. Shape lays a straight, a shallow arc and a straight; Props
 * scatters flag poles or rock outcrops, places short orange strips beside c.Line on open samples,
 * and sets a pale fog.
 */
using System;
using UnityEngine;

namespace IxraTia
{
    public class SaltFlatsArea : AreaModule
    {
        /// <summary>
        /// Splits its weight evenly between the two channels that RockPaint and SnowPaint set.
        /// </summary>
        static readonly Color Salt = new Color(0, 0, 0.5f, 0.5f);

        public override string Name => "Salt flats";
        protected override float Widen => 170;
        protected override float BoundaryHeight => 14;
        protected override Color FloorPaint => Salt;
        protected override Color BoundaryPaint => new Color(0f, 0f, 0.7f, 0.30f);
        protected override ModuleFlags NeckFlags => ModuleFlags.NoWalls | ModuleFlags.Dirt;
        public override Color[] WallColors => new[] { new Color(0.95f, 0.95f, 0.95f), new Color(0.9f, 0.4f, 0.1f) };

        protected override void Shape(PathBuilder path, System.Random rng, float width)
        {
            float side = Side(rng);
            path.Straight(Range(rng, 200, 250), width)
                .Arc(Range(rng, 200, 250), Range(rng, 25, 40) * side, width)
                .Straight(Range(rng, 150, 200), width);
        }

        protected override void Props(ModuleSite site, PropBuilder props, MeshBuild rocks)
        {
            var c = site.Course;
            foreach (var p in Spots(site, 140, 14, 4))
                if (site.Random.NextDouble() < 0.75)
                {
                    Scenery.Beam(props, p, p + Vector3.up * 4, 0.08f, new Color(0.9f, 0.9f, 0.9f), false);
                    props.Box(p + Vector3.up * 3.7f + Vector3.right * 0.4f, Quaternion.identity,
                        new Vector3(0.8f, 0.5f, 0.04f), new Color(0.95f, 0.45f, 0.1f), false);
                }
                else Nature.Outcrop(rocks, p, site.Range(2.5f, 7), site.Random, Nature.RockPaint);

            int n = site.SampleCount;
            // Strips are 10 samples apart, skip the first and last 6 samples and closed samples,
            // and sit at across c.Line - 6.
            for (int k = 6; k < n - 6; k += 10)
            {
                if (!IsOpen(site, k)) continue;
                var p = site.OnGround(site.Point(k, c.Line[site.At(k)] - 6, 0));
                props.Box(p + Vector3.up * 0.03f, site.Facing(k),
                    new Vector3(0.5f, 0.06f, 6), new Color(0.90f, 0.50f, 0.10f), false);
            }

            AreaFog(site, new Color(0.9f, 0.93f, 0.96f), 0.0035f);
        }
    }
}
