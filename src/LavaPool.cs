using UnityEngine;

namespace IxraTia
{
    // A lava pool kept as per-bearing rims rather than a flat disc, so its shore follows the
    // surrounding ground. `Edge` is the horizontal reach of the solid rim per bearing, `RoadY`
    // the nearby road level for the same bearing.
    public class LavaPool : MonoBehaviour
    {
        public const int Bins = 48;
        public Vector2 Center;              // x/z in module space
        public float[] Edge;                // metres, per 360/Bins degree bearing
        public float[] RoadY;               // road level, same bins

        /// <summary>
        /// Atan2 gives -pi..pi and Repeat maps it to 0..2pi. Min stops rounding at the top from
        /// returning Bins. With 48 bins, each covers 7.5 degrees.
        /// </summary>
        public static int BinOf(Vector2 d) =>
            Mathf.Min(Bins - 1, (int)(Mathf.Repeat(Mathf.Atan2(d.y, d.x), Mathf.PI * 2f) / (Mathf.PI * 2f) * Bins));

        public static float At(float[] values, Vector2 d)
        {
            // The 0.5 offset puts samples at bin centres. Below half a bin, i0 is -1, and the
            // double modulo wraps it to bin 47.
            float pos = Mathf.Repeat(Mathf.Atan2(d.y, d.x), Mathf.PI * 2f) / (Mathf.PI * 2f) * Bins - 0.5f;
            int i0 = Mathf.FloorToInt(pos);
            float f = pos - i0;
            return Mathf.Lerp(values[((i0 % Bins) + Bins) % Bins], values[(((i0 + 1) % Bins) + Bins) % Bins], f);
        }

        // Inside the rim and below the road level, in pool-local space.
        public bool Contains(Vector3 world)
        {
            if (Edge == null) return false;
            Vector3 l = transform.InverseTransformPoint(world);
            Vector2 d = new Vector2(l.x - Center.x, l.z - Center.y);
            // The point counts as inside up to 0.3 m past the rim and only when at least 1 m below
            // the road level.
            return d.magnitude < At(Edge, d) + 0.3f && l.y < At(RoadY, d) - 1f;
        }
    }
}
