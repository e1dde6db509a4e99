// The walls part of CourseBuilder: the low walls down both sides of the course's road.
using UnityEngine;

namespace IxraTia
{
    public partial class CourseBuilder
    {
        /// <summary>
        /// Walls WallHeight high down both road edges, filling the band of
        /// CourseGenerator.WallThickness past each edge that the gate pillars, the bridge
        /// undersides and the tunnel arches leave clear for them. They collide, and take their
        /// surfaces from the colours registered in Surfaces.
        /// </summary>
        private void BuildWalls()
        {
            var c = Course;
            int n = c.Count;
            var props = new PropBuilder();
            float thick = CourseGenerator.WallThickness;
            // The foot reaches down to a bridge's underside, 0.7 below the road, and so also
            // below the up to 0.6 that the ground sinks under the road.
            var foot = Vector3.down * 0.7f;
            var top = Vector3.up * WallHeight;

            // A bridge keeps its barrier unless its module takes it off with NoBarrier; anywhere
            // else NoWalls leaves the wall out.
            bool Walled(int i) => c.Has(i, ModuleFlags.Bridge)
                ? !c.Has(i, ModuleFlags.NoBarrier) : !c.Has(i, ModuleFlags.NoWalls);

            for (int k = 0; k < n; k++)
            {
                int next = (k + 1) % n;
                if (!Walled(k) || !Walled(next)) continue;
                // The module's own colours, else wood and straw on dirt and red and white on
                // tarmac, alternating every second sample.
                var colors = c.ModuleOf(k)?.WallColors
                    ?? (c.Dirt[k] ? new[] { WallBrown, WallSand } : new[] { WallRed, WallWhite });
                var color = colors[k / 2 % colors.Length];
                float ha = c.Widths[k] * 0.5f, hb = c.Widths[next] * 0.5f;
                foreach (float side in new[] { -1f, 1f })
                {
                    Vector3 inA = c.Edge(k, side * ha), inB = c.Edge(next, side * hb);
                    Vector3 outA = c.Edge(k, side * (ha + thick)), outB = c.Edge(next, side * (hb + thick));
                    var outward = c.Right(k) * side;
                    props.Panel(inA + foot, inB + foot, inB + top, inA + top, -outward, color, collide: true);
                    props.Panel(inA + top, inB + top, outB + top, outA + top, Vector3.up, color, collide: true);
                    props.Panel(outA + foot, outB + foot, outB + top, outA + top, outward, color, collide: true);
                    // Each run is closed at its ends, so a car meets a face there too.
                    if (!Walled(c.Wrap(k - 1)))
                        props.Panel(inA + foot, outA + foot, outA + top, inA + top, -c.Tangents[k], color, collide: true);
                    if (!Walled(c.Wrap(next + 1)))
                        props.Panel(inB + foot, outB + foot, outB + top, inB + top, c.Tangents[next], color, collide: true);
                }
            }
            props.Spawn(root, "Walls");
        }
    }
}
