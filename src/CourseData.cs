using System.Collections.Generic;
using UnityEngine;

namespace IxraTia
{
    // The procedurally-generated course.
    // A closed loop sampled down the centre-line.
    public class CourseData
    {
        public int Seed;
        public Vector3[] Points;     // centre-line
        public Vector3[] Tangents;   // unit forward at each point
        public float[] Widths;       // road width at each point
        public float[] Distance;     // arc length from the start
        public float Length;         // total
        public int[] Checkpoints;    // run order
        public bool[] Dirt;
        public float[] DirtBump;
        public float MinRadius;
        public float MaxGrade;       // the steepest section
        public int Attempts;
        public bool Fallback;

        public int Count { get { return Points.Length; } }

        // Which module, if any, owns each point (-1 = none).
        public int[] ModuleAt;
        // Banking angle at each point, degrees.
        public float[] Bank;

        // Height the owning module lifts the point by, above the course's own hills.
        public float[] Lift;

        // Width the owning module adds to the road at the point (negative narrows it).
        public float[] WidthDelta;

        // Sideways offset of the driving line from the centre-line at the point.
        public float[] Line;
        public ModuleFlags[] Flags;

        // Samples where the course runs through a tunnel.
        public bool[] Tunnel;

        /// <summary>
        /// With a combined flag, any one of its bits counts as a match.
        /// </summary>
        public bool Has(int i, ModuleFlags flag) { return (Flags[i] & flag) != 0; }

        /// <summary>
        /// Placements are matched on their Index field, not their list position. A point marked -1,
        /// or whose number no placement holds, gives null.
        /// </summary>
        public Placement PlacementOf(int i)
        {
            if (ModuleAt[i] < 0) return null;
            // Scans every placement on each call and returns the first match.
            foreach (var pl in Modules) if (pl.Index == ModuleAt[i]) return pl;
            return null;
        }

        public CourseModule ModuleOf(int i)
        {
            if (ModuleAt[i] < 0) return null;
            foreach (var pl in Modules) if (pl.Index == ModuleAt[i]) return pl.Module;
            return null;
        }

        public struct Jump { public int Index; public float Length, Height; }

        // A module placed on this course: which one and the stretch of it used.
        public class Placement
        {
            public CourseModule Module;
            public int From, To, Index;
        }

        public readonly List<Jump> Jumps = new List<Jump>();
        public readonly List<Placement> Modules = new List<Placement>();

        /// <summary>
        /// C# % keeps the sign of a negative index, so Count is added before the second %. With
        /// Count 100, -3 gives 97 and 103 gives 3. Count 0 throws divide by zero.
        /// </summary>
        public int Wrap(int i) { return ((i % Count) + Count) % Count; }

        // Flat right-hand direction at a point.
        public Vector3 Right(int i) { return new Vector3(Tangents[i].z, 0f, -Tangents[i].x); }

        // Edge of the road on either side.
        public Vector3 Edge(int i, float side)
        {
            // The edge is lowered or raised by the banking.
            return Points[i] + Right(i) * side
                 - Vector3.up * (side * Mathf.Tan(Bank[i] * Mathf.Deg2Rad));
        }
    }
}
