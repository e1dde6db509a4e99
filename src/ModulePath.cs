using System.Collections.Generic;
using UnityEngine;

namespace IxraTia
{
    // A road, drawn in two dimensions seen from above: where it goes and how it
    // turns. Up and down aren't drawn at all — each module adds its own.
    public class ModulePath
    {
        /// <summary>
        /// The first point is always the origin, and the road starts heading +Z.
        /// </summary>
        public readonly List<Vector2> Points = new List<Vector2>();
        public readonly List<float> WidthDelta = new List<float>();
        public readonly List<float> Bank = new List<float>();

        // Altitude added on top of the module's own height. Starts and ends at
        // zero so every road meets the ground at both ends, whatever it does.
        public readonly List<float> Lift = new List<float>();

        // Sideways offset from the course, per sample.
        public readonly List<float> Line = new List<float>();

        // What each sample is made of: its own flags plus whatever the module
        // declares for the whole road.
        public readonly List<ModuleFlags> Flags = new List<ModuleFlags>();

        /// <summary>
        /// Build appends to every list once per point, so all of them share this Count. For
        /// example, 51 points make a road 100 m long.
        /// </summary>
        public int Count => Points.Count;
        // Two metres between samples.
        public float Length => (Count - 1) * 2f;
    }
}
