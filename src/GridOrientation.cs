using System.Collections.Generic;
using UnityEngine;

namespace IxraTia
{
    /// <summary>
    /// The editor lets a block pose in any of the 24 ways the 90° steps around its axes can produce.
    /// Enumerating all three-rotation sequences and deduplicating yields exactly those 24, sorted by where
    /// the block's up points (up, down, sideways), then by yaw, so 0 is always the identity.
    /// </summary>
    public static class GridOrientation
    {
        /// <summary>
        /// Six directions for up, times four yaws each.
        /// </summary>
        public const int Count = 24;

        private static readonly Quaternion[] Rotations = new Quaternion[Count];
        /// <summary>Axes of orientation [o, 0..2]: the images of local X, Y, Z under its rotation.</summary>
        private static readonly Vector3Int[,] Columns = new Vector3Int[Count, 3];
        private static readonly int[,] Compose = new int[Count, 3];    // pose after a 90° turn about world X/Y/Z

        static GridOrientation()
        {
            // The loops make 64 sequences, and deduplication leaves 24.
            var all = new List<Quaternion>();
            for (int a = 0; a < 4; a++)
            for (int b = 0; b < 4; b++)
            for (int c = 0; c < 4; c++)
            {
                // The same order Quaternion.Euler uses (Z, then X, then Y), so each pose is one
                // Euler triple.
                var q = Quaternion.Euler(0f, b * 90f, 0f) * Quaternion.Euler(a * 90f, 0f, 0f) * Quaternion.Euler(0f, 0f, c * 90f);
                // q and −q are the same rotation, so IndexOf compares |dot|.
                if (IndexOf(all, q) < 0) all.Add(q);
            }
            // Only the identity scores 0 (up stays up, yaw 0, pitch 0), so it sorts to index 0.
            all.Sort((a, b) => YawRank(a).CompareTo(YawRank(b)));
            for (int o = 0; o < Count; o++)
            {
                Rotations[o] = all[o];
                // Rounding removes float error so Columns hold exact unit vectors for == tests.
                Columns[o, 0] = Round(all[o] * Vector3.right);
                Columns[o, 1] = Round(all[o] * Vector3.up);
                Columns[o, 2] = Round(all[o] * Vector3.forward);
            }
            for (int o = 0; o < Count; o++)
            {
                // Left-multiplied, so the turn is about world axes, applied after the pose.
                Compose[o, 0] = IndexOf(all, Quaternion.Euler(90f, 0f, 0f) * all[o]);
                Compose[o, 1] = IndexOf(all, Quaternion.Euler(0f, 90f, 0f) * all[o]);
                Compose[o, 2] = IndexOf(all, Quaternion.Euler(0f, 0f, 90f) * all[o]);
            }
        }

        /// <summary>Sort key: up facing up, down or sideways first, then yaw, then pitch in 90° steps.</summary>
        private static int YawRank(Quaternion q)
        {
            var up = Round(q * Vector3.up);
            float yaw = Mathf.Repeat(q.eulerAngles.y, 360f);
            // Yaw × 10 is at most 3590, below 10000, so the up group always dominates. Example:
            // sideways, yaw 90, pitch 270 gives 20000 + 900 + 3 = 20903.
            return ((up == Vector3Int.up ? 0 : up == Vector3Int.down ? 1 : 2) * 10000)
                 + Mathf.RoundToInt(yaw) * 10 + Mathf.RoundToInt(Mathf.Repeat(q.eulerAngles.x, 360f) / 90f);
        }

        private static int IndexOf(List<Quaternion> list, Quaternion q)
        {
            for (int o = 0; o < list.Count; o++) if (Mathf.Abs(Quaternion.Dot(list[o], q)) > 0.999f) return o;
            return -1;
        }

        private static Vector3Int Round(Vector3 v) => new(Mathf.RoundToInt(v.x), Mathf.RoundToInt(v.y), Mathf.RoundToInt(v.z));

        /// <summary>
        /// Out-of-range indices clamp to 0 or 23 here and in Axis. Turn and Rotate do not clamp, so
        /// they need 0..23.
        /// </summary>
        public static Quaternion Rotation(int orientation) => Rotations[Mathf.Clamp(orientation, 0, Count - 1)];

        /// <summary>World direction of a local axis (0 = X, 1 = Y, 2 = Z) under an orientation.</summary>
        public static Vector3Int Axis(int orientation, int localAxis) => Columns[Mathf.Clamp(orientation, 0, Count - 1), localAxis];

        /// <summary>Pose after turning 90° about a world axis; a reverse turn is three forward ones.</summary>
        public static int Turn(int orientation, int worldAxis, bool reverse = false)
        {
            int o = orientation;
            // 270° forward equals 90° back.
            for (int turns = reverse ? 3 : 1; turns > 0; turns--) o = Compose[o, worldAxis];
            return o;
        }

        /// <summary>Mirror image about the YZ plane (X → −X) as one of the 24 poses, for a block whose model is symmetric about the given local axis.</summary>
        public static int MirrorX(int orientation, int symmetricAxis = 0)
        {
            // A reflection alone is not a rotation. Negating the symmetric axis afterwards
            // restores one, and Z follows from X and Y.
            Vector3Int Flip(Vector3Int v) => new(-v.x, v.y, v.z);
            var x = Flip(Axis(orientation, 0));
            var y = Flip(Axis(orientation, 1));
            // Example: identity with axis 0 stays identity. With axis 2 (Suspension), X maps to
            // left and Y stays up, giving the 180° yaw.
            if (symmetricAxis == 0) x = -x;
            else if (symmetricAxis == 1) y = -y;
            for (int o = 0; o < Count; o++)
                if (Columns[o, 0] == x && Columns[o, 1] == y) return o;
            return orientation;                             // unreachable for rigid motions
        }

        /// <summary>A local offset turned by an orientation.</summary>
        public static Vector3Int Rotate(int orientation, Vector3Int v) => Columns[orientation, 0] * v.x + Columns[orientation, 1] * v.y + Columns[orientation, 2] * v.z;

        /// <summary>Axis-aligned footprint extent of a size box under orientation.</summary>
        public static Vector3Int RotatedSize(int orientation, Vector3Int size)
        {
            // Rotated components can be negative. Size (3,2,1) at a 90° yaw rotates to (1,2,−3),
            // so the footprint is (1,2,3).
            var r = Rotate(orientation, size);
            return new Vector3Int(Mathf.Abs(r.x), Mathf.Abs(r.y), Mathf.Abs(r.z));
        }
    }
}
