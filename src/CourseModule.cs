using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace IxraTia
{
    // A section of track: how it bends, drawn seen from above (where it goes
    // and how it turns), with the up and down added separately by each section.
    //
    // Convention for Path():
    //   * start heading +Z at (0,0) — the builder stitches these round corners.
    //   * a 90° left turn is Arc(r, -90); right turn is Arc(r, +90).
    // Convention for Decorate():
    //   * coordinates are local to the module's root, which sits at the module's
    //     placement on the course — so a section only says what it is, and where
    //     it goes is decided once, where the layout is made.
    public abstract class CourseModule
    {
        /// <summary>
        /// The name prefixes every object a module spawns, and it also names the prefab.
        /// </summary>
        public abstract string Name { get; }

        /// <summary>
        /// The whole path should come from rng, so the same sequence gives the same road.
        /// </summary>
        public abstract ModulePath Path(System.Random rng);

        // How often this one is drawn, relative to the others.
        public virtual float Weight => 1f;
        // An open area rather than a road section.
        public virtual bool IsArea => false;

        // Whether the ground under this module is levelled, and what it is
        // painted by default.
        public virtual bool LevelGround => false;
        public virtual Color? GroundPaint => null;
        // What its walls are made of, if anything in particular.
        public virtual Color[] WallColors => null;

        // Scenery and everything else beside the road, built under the module's
        // own root.
        public virtual void Decorate(ModuleSite site) { }

        // The banks around it aren't a flat shelf from a fixed height: a bank runs
        // up to the surrounding terrain and blends out over this far from the road,
        // so it can't hang in the air where the land rises beside it and doesn't
        // reach the ground where the land is lower.
        public virtual float Valley => 35f;

        // The ground this module needs under it (see TerrainFeature).
        public virtual void Features(CourseData course, CourseData.Placement placement,
                                     List<TerrainFeature> features) { }

        // How far the ground may be raised to meet this module's road.
        public virtual float GroundReach => 0f;

        // Samples under the road that are covered by design, such as a tunnel,
        // which the ground must not roof over.
        public virtual bool Roofed(CourseData course, CourseData.Placement placement, int k) => false;

        // The module's own ground and paint, one query at a time. Both default
        // to "nothing custom" so a class only answers the one it speaks to.
        public virtual float Ground(CourseData course, CourseData.Placement placement, GroundQuery q) => 0f;
        /// <summary>
        /// The default is GroundPaint, so overriding GroundPaint alone recolours every query that
        /// isn't answered here.
        /// </summary>
        public virtual Color? PaintAt(CourseData course, CourseData.Placement placement, GroundQuery q) => GroundPaint;

        // ---- shared helpers (honour the caller's random sequence) ----

        protected static float Range(System.Random rng, float a, float b) => a + (float)rng.NextDouble() * (b - a);
        protected static float Side(System.Random rng) => rng.NextDouble() < 0.5 ? -1f : 1f;
    }
}
