/*
 * Builds a closed race course as evenly spaced ground points. TryShape draws a random irregular
 * loop through a centripetal Catmull-Rom spline, resamples it at Spacing, and rejects it when it
 * is too short, too long, too tight or too close to itself. PlaceModules then splices module paths
 * into the loop one at a time, each joined back by a Hermite connector, while per-point Tag values
 * carry the module id, width, bank, lift, line, valley and flags. Apply copies those lists into
 * the CourseData, and Finish reverses and rotates the arrays, records placements, and adds widths,
 * banking, hills, checkpoints, dirt, jumps and bumps. Generate sets the per-thread dirtLevel and
 * lengthScale before the steps that read them; GenerateStrip sets only dirtLevel.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace IxraTia
{
    /// <summary>
    /// Generates tracks as a fixed adjacency graph: an irregular, non-circular loop
    /// with wide varied corners, then module sections STITCHED INTO it. A module
    /// is placed off one circuit point and joined back onto the loop by a cubic
    /// Hermite connection to a rejoin point further along, so the module's path is
    /// part of the road. Level-ground modules flatten the circuit under them.
    /// </summary>
    public static class CourseGenerator
    {
        /// <summary>
        /// Metres between consecutive track points. Index counts throughout are a distance divided
        /// by this, e.g. 60 m / 2 = 30 points.
        /// </summary>
        public const float Spacing = 2f;
        /// <summary>
        /// Smallest circumradius allowed for plain road, measured by RadiusAt over points three
        /// apart.
        /// </summary>
        public const float MinTurnRadius = 24f;
        public const float WallThickness = 0.5f;
        /// <summary>
        /// Free ground required between two passing stretches, added to half their widths and both
        /// walls in Clear and ClearNew.
        /// </summary>
        public const float MinGap = 6f;
        /// <summary>
        /// Ceiling on rise per metre; Finish scales hills to a random 40 to 100 percent of it.
        /// </summary>
        public const float MaxGradeLimit = 0.1f;
        public const float MaxHillHeight = 12f;
        public const float BaseHeight = 0.4f;
        /// <summary>
        /// Target metres per checkpoint; also the minimum distance of a jump from the start line
        /// and from other jumps.
        /// </summary>
        public const float CheckpointSpacing = 150f;
        /// <summary>
        /// Finish swings widths sinusoidally between BaseWidth - WidthSwing and BaseWidth +
        /// WidthSwing before module deltas, so 21 to 27 m; shape checks use the 27 m extreme.
        /// </summary>
        public const float BaseWidth = 24f;
        public const float WidthSwing = 3f;
        public const int GridSlots = 8;

        /// <summary>
        /// Shape attempts per seed in Generate, and also the smoothing-pass limit in Relax.
        /// </summary>
        private const int MaxAttempts = 80;

        /// <summary>
        /// Rejection tallies updated with Interlocked so concurrent generation can share them: slot
        /// 0 counts length failures, slot 1 self-clearance failures, slot 2 shapes still too tight
        /// after both passes.
        /// </summary>
        public static readonly int[] Rejected = new int[3];

        /// <summary>
        /// Display names indexed by the dirt level that DirtSections switches on.
        /// </summary>
        public static readonly string[] DirtLevels = { "None", "Rare", "Normal", "Lots" };

        /// <summary>Set by host: 0 None, 1 Rare, 2 Normal, 3 Lots.</summary>
        [ThreadStatic] private static int dirtLevel;

        public const int MinModules = 6;
        public const int MaxModules = 10;
        /// <summary>
        /// Metres kept between modules and dirt sections or jumps; also the earliest dirt start,
        /// and the gap past the longer straight in GenerateStrip.
        /// </summary>
        private const float ModuleStandoff = 180f;

        /// <summary>
        /// Converted to points (60 at Spacing 2), this is the guard around a splice, the offset
        /// after a module exit, and the clearance a start line prefers from modules.
        /// </summary>
        public const float ModuleGap = 120f;

        /// <summary>Extra clearance between different modules and their valleys.</summary>
        private const float ValleySeparation = 20f;

        /// <summary>Height difference at which two stretches of the same module may cross.</summary>
        public const float BridgeClearance = 6.5f;

        /// <summary>Splice attempts per module before it is skipped.</summary>
        private const int SpliceTries = 90;

        /// <summary>Rejoin distances, as multiples of the module's exit distance.</summary>
        private static readonly float[] Reaches = { 0.7f, 1f, 1.4f, 2f, 2.8f, 4f, 5.5f };

        /// <summary>Connector tangent lengths, as multiples of the gap they bridge.</summary>
        private static readonly float[] TangentScales = { 0.7f, 1.1f, 1.5f };

        /// <summary>When set, only these modules (by name) are placed.</summary>
        public static string[] Only;

        /// <summary>
        /// Retries the loop shape with a fresh random stream per attempt, so a seed maps to a
        /// repeatable sequence of attempts. Modules are placed and the course is finished with the
        /// stream of the attempt that passed. The first shape that passes is kept; modules that
        /// fail to splice are left out and never cause a retry.
        /// </summary>
        public static CourseData Generate(int seed, int dirtLevel = 1, int modulePool = -1, IList<int> plan = null)
        {
            // Stored per thread because Finish reads it through DirtSections without taking it as
            // a parameter.
            CourseGenerator.dirtLevel = dirtLevel;
            // Only a plan without forced names enlarges the loop: an 8-module plan gives 8 / 2.6 ≈
            // 3.08, so MinLength becomes about 4308 m. The value is assigned on every call, so an
            // earlier plan's scale does not carry over.
            lengthScale = plan != null && Only == null ? ScaleFor(plan.Count) : 1f;

            for (int a = 0; a < MaxAttempts; a++)
            {
                // Attempts of neighbouring seeds give distinct stream seeds while a stays below
                // 7919.
                var rng = new System.Random(seed * 7919 + a);
                CourseData c = TryShape(rng);
                if (c == null) continue;
                c.Seed = seed;
                c.Attempts = a + 1;
                var picked = PlaceModules(c, rng, modulePool, plan);
                Finish(c, rng, picked);
                return c;
            }

            // No shape passed: ship the oval undecorated.
            var fallback = Oval();
            fallback.Seed = seed;
            fallback.Attempts = MaxAttempts;
            fallback.Fallback = true;
            PlainTrack(fallback);
            // A separate stream seeded directly with seed drives finishing. With the empty module
            // list there is no start module, so the start line falls on the straightest stretch.
            Finish(fallback, new System.Random(seed), new List<CourseModule>());
            return fallback;
        }

        // -------------------------------------------------------------------
        // Shape
        // -------------------------------------------------------------------

        public static float MinLength => 1400f * LengthScale;
        public static float MaxLength => 2600f * LengthScale;
        /// <summary>Module-carrying loops may run longer.</summary>
        public static float MaxWithModules => 4800f * LengthScale;

        /// <summary>
        /// Loop size scales with the module plan, so a longer plan gets room on a
        /// larger loop instead of being squeezed onto a small one.
        /// </summary>
        public static float ScaleFor(int moduleCount)
            => Mathf.Max(1f, moduleCount / 2.6f);

        /// <summary>Generation-time loop-size multiplier, never below 1.</summary>
        private static float LengthScale => lengthScale < 1f ? 1f : lengthScale;
        /// <summary>
        /// Thread-local. It is zero on a thread that has not run Generate, and LengthScale turns
        /// that into 1.
        /// </summary>
        [ThreadStatic] private static float lengthScale;

        /// <summary>
        /// Uniform float in [a, b) from the shared stream. Each call consumes one draw, so the
        /// order of calls fixes the course.
        /// </summary>
        private static float Range(System.Random rng, float a, float b) =>
            a + (float)rng.NextDouble() * (b - a);

        /// <summary>
        /// The non-circular circuit shape: wide asymmetric corners, irregular angular
        /// spacing and sideways bulges between corners. Returns null if the shape
        /// cannot be made long enough, driveable and clear of itself, in which case
        /// the caller tries again.
        /// </summary>
        private static CourseData TryShape(System.Random rng)
        {
            // 8 to 12 corners, since the upper bound of Next is exclusive.
            int n = rng.Next(8, 13);
            float baseRadius = Range(rng, 140f, 200f);
            // Scale along a random axis: below 1 squashes the loop along it, above 1 lengthens it.
            float stretch = Range(rng, 0.7f, 1.4f);
            float angle = Range(rng, 0f, Mathf.PI);
            float start = Range(rng, 0f, Mathf.PI * 2f);

            // Corner angles: irregularly spaced, some much bigger than others.
            float[] centreAngle = new float[n], cornerR = new float[n];
            for (int i = 0; i < n; i++)
            {
                // Corner i sits near its even share of the circle, jittered by up to 0.35 of a
                // slot. Neighbouring corners can come within 0.3 of a slot but never swap order.
                centreAngle[i] = start + (i + Range(rng, -0.35f, 0.35f)) / n * Mathf.PI * 2f;
                // About 30 percent of corners are tight, at 0.3 to 0.6 of the base radius; the
                // rest lie at 0.8 to 1.3.
                cornerR[i] = baseRadius * (rng.NextDouble() < 0.3 ? Range(rng, 0.3f, 0.6f) : Range(rng, 0.8f, 1.3f));
            }

            // Most corners get an extra control point bulging sideways off the chord
            // to the next corner.
            float[] lateral = new float[n];
            // About 65 percent of corners get a bulge of up to 0.35 of the chord length to either
            // side; the rest get zero and add no control point.
            for (int i = 0; i < n; i++)
                lateral[i] = rng.NextDouble() < 0.65 ? Range(rng, -0.35f, 0.35f) : 0f;

            // At most two tries. A failed radius check softens cornerR and repeats with the same
            // angles, stretch and bulges; a second failure rejects the shape.
            for (int pass = 0; pass < 2; pass++)
            {
                var ctrl = new Vector2[n];
                Vector2 axis = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                for (int i = 0; i < n; i++)
                {
                    Vector2 c = new Vector2(Mathf.Cos(centreAngle[i]), Mathf.Sin(centreAngle[i])) * cornerR[i];
                    float along = Vector2.Dot(c, axis);
                    // Only the component along the axis is multiplied, moving the point by along *
                    // (stretch - 1) on the axis: along 100 with stretch 1.3 adds 30.
                    ctrl[i] = c + axis * along * (stretch - 1f);  // stretching widens the ends
                }

                var cp = new List<Vector2>(n * 2);
                for (int i = 0; i < n; i++)
                {
                    cp.Add(ctrl[i]);
                    if (lateral[i] == 0f) continue;
                    Vector2 p0 = ctrl[i], p1 = ctrl[(i + 1) % n];
                    Vector2 chord = p1 - p0;
                    // The chord rotated a quarter turn gives the sideways direction; lateral sets
                    // the bulge as a signed share of the chord length.
                    cp.Add((p0 + p1) * 0.5f + new Vector2(-chord.y, chord.x) * lateral[i]);
                }
                var control = cp.ToArray();

                float length;
                // 48 dense samples per control segment, then resampled to Spacing.
                var points = Resample(Spline(control, 48), Spacing, out length);
                if (length < MinLength || length > MaxLength)
                {
                    // Geometry scales linearly, so rescale the control points to land
                    // inside the length budget.
                    float target = Mathf.Clamp(length, MinLength + 40f, MaxLength - 40f);
                    // Spline and resampling are linear in the control points, so scaling by target
                    // / length scales the length by about that ratio: 1000 m with MinLength 1400
                    // gives target 1440 and factor 1.44. The re-check below catches drift from
                    // resampling.
                    for (int i = 0; i < control.Length; i++) control[i] *= target / length;
                    points = Resample(Spline(control, 48), Spacing, out length);
                    if (length < MinLength || length > MaxLength)
                    {
                        Interlocked.Increment(ref Rejected[0]);
                        return null;
                    }
                }

                float minR = MinRadius(points);
                // Relax alters the points in place. On success they are resampled and re-measured,
                // and because smoothing can shorten the loop, the length is checked against the
                // minimum again.
                if (minR < MinTurnRadius && Relax(points))
                {
                    points = Resample(points, Spacing, out length);
                    minR = MinRadius(points);
                    if (length < MinLength)
                    {
                        Interlocked.Increment(ref Rejected[0]);
                        return null;
                    }
                }
                // Relaxation could not do it: if the length budget allows, scale the
                // whole loop up so its tightest corner widens to the minimum.
                if (minR < MinTurnRadius && length * MinTurnRadius * 1.03f / minR <= MaxLength)
                {
                    // 24.72 is MinTurnRadius times the 1.03 margin in the check above; e.g. minR
                    // 20 gives growth 1.236. That check keeps the grown length within MaxLength.
                    // The original control points are rescaled, and the relaxed points are
                    // replaced.
                    float growth = 24.72f / minR;
                    for (int i = 0; i < control.Length; i++) control[i] *= growth;
                    points = Resample(Spline(control, 48), Spacing, out length);
                    minR = MinRadius(points);
                }
                if (minR < MinTurnRadius)
                {
                    // Soften the corner radii towards their neighbours and try again.
                    float[] old = (float[])cornerR.Clone();
                    // Each radius keeps 70 percent of itself and takes 15 percent from each
                    // neighbour, reading from the copy so new values do not feed into later ones.
                    // Radii 60, 150, 180 give 0.7 * 150 + 0.15 * 240 = 141 for the middle one.
                    for (int i = 0; i < n; i++)
                        cornerR[i] = old[i] * 0.7f + (old[(i + n - 1) % n] + old[(i + 1) % n]) * 0.15f;
                }
                else
                {
                    // Widths are set to the widest value Finish can produce before module deltas,
                    // so Clear tests the worst case.
                    var output = new CourseData { MinRadius = minR };
                    output.Points = new Vector3[points.Count];
                    for (int i = 0; i < points.Count; i++)
                        output.Points[i] = new Vector3(points[i].x, 0f, points[i].y);
                    output.Widths = new float[points.Count];
                    for (int i = 0; i < points.Count; i++) output.Widths[i] = BaseWidth + WidthSwing;
                    if (!Clear(output)) { Interlocked.Increment(ref Rejected[1]); return null; }
                    return output;
                }
            }
            // Reached only when both passes ended still too tight.
            Interlocked.Increment(ref Rejected[2]);
            return null;
        }

        // -------------------------------------------------------------------
        // Curve tools
        // -------------------------------------------------------------------

        /// <summary>
        /// Closed centripetal Catmull-Rom: the knot step is the square root of the
        /// distance between control points (Barry–Goldman evaluation).
        /// </summary>
        private static List<Vector2> Spline(Vector2[] c, int perSegment)
        {
            // Each segment s runs from c[s] to c[s+1] using the wrapped neighbours before and
            // after, so the closed curve passes through every control point. Knots grow by the
            // square root of chord length, which keeps segments between unevenly spaced points
            // from forming loops or cusps.
            int n = c.Length;
            var points = new List<Vector2>(n * perSegment);
            for (int s = 0; s < n; s++)
            {
                Vector2 p0 = c[(s + n - 1) % n], p1 = c[s], p2 = c[(s + 1) % n], p3 = c[(s + 2) % n];
                float t0 = 0f;
                float t1 = t0 + Mathf.Sqrt(Vector2.Distance(p0, p1));
                float t2 = t1 + Mathf.Sqrt(Vector2.Distance(p1, p2));
                float t3 = t2 + Mathf.Sqrt(Vector2.Distance(p2, p3));
                for (int i = 0; i < perSegment; i++)
                {
                    // t runs from t1 towards t2 without reaching it, because the next segment
                    // starts at that point; the result has exactly n * perSegment points.
                    float t = Mathf.Lerp(t1, t2, (float)i / perSegment);
                    Vector2 a1 = Lerp(p0, p1, t0, t1, t), a2 = Lerp(p1, p2, t1, t2, t), a3 = Lerp(p2, p3, t2, t3, t);
                    Vector2 b1 = Lerp(a1, a2, t0, t2, t), b2 = Lerp(a2, a3, t1, t3, t);
                    points.Add(Lerp(b1, b2, t1, t2, t));
                }
            }
            return points;
        }

        /// <summary>
        /// Interpolates between a and b as t goes from ta to tb. Coincident control points give a
        /// zero knot step, and then a is returned instead of dividing by zero.
        /// </summary>
        private static Vector2 Lerp(Vector2 a, Vector2 b, float ta, float tb, float t) =>
            tb - ta < 1e-5f ? a : a * ((tb - t) / (tb - ta)) + b * ((t - ta) / (tb - ta));

        /// <summary>
        /// Resamples the closed polyline so consecutive points are `spacing` apart.
        /// </summary>
        private static List<Vector2> Resample(List<Vector2> dense, float spacing, out float length)
        {
            // Length includes the closing segment from the last point back to the first.
            length = 0f;
            for (int i = 0; i < dense.Count; i++)
                length += Vector2.Distance(dense[i], dense[(i + 1) % dense.Count]);

            // Points are rounded to a whole count and placed length / count apart, so spacing is
            // close to but not exactly `spacing`: 1502.6 m gives 751 points about 2.0008 m apart.
            // At least 8 points are kept.
            int count = Mathf.Max(8, Mathf.RoundToInt(length / spacing));
            float step = length / count;
            var result = new List<Vector2>(count);
            // seg and walked only move forward, so the walk over the dense polyline is one pass
            // overall.
            int seg = 0;
            float walked = 0f;
            for (int i = 0; i < count; i++)
            {
                float target = i * step;
                while (true)
                {
                    float segLen = Vector2.Distance(dense[seg], dense[(seg + 1) % dense.Count]);
                    // The last dense segment is the closing one; the second condition stops the
                    // walk there even if rounding leaves target slightly beyond it.
                    if (target <= walked + segLen || seg == dense.Count - 1)
                    {
                        float t = segLen > 1e-5f ? (target - walked) / segLen : 0f;
                        result.Add(Vector2.Lerp(dense[seg], dense[(seg + 1) % dense.Count], Mathf.Clamp01(t)));
                        break;
                    }
                    walked += segLen;
                    seg++;
                }
            }
            return result;
        }

        // -------------------------------------------------------------------
        // Geometry
        // -------------------------------------------------------------------

        /// <summary>
        /// Smooths the loop around every too-tight spot with a 7-point moving
        /// average until no spot is tight. Returns false if it never gets there.
        /// </summary>
        private static bool Relax(List<Vector2> p)
        {
            // Each point with radius below 1.08 times the minimum marks itself and 8 neighbours on
            // either side. Marked points are replaced by the average of 7 consecutive points;
            // unmarked points stay where they are.
            int n = p.Count;
            var tight = new bool[n];
            var moved = new Vector2[n];
            // Bounded by MaxAttempts passes. The target is 1.08 times MinTurnRadius, above the
            // threshold the caller tests.
            for (int attempt = 0; attempt < MaxAttempts; attempt++)
            {
                Array.Clear(tight, 0, n);
                bool any = false;
                for (int i = 0; i < n; i++)
                {
                    if (RadiusAt(p, i) >= MinTurnRadius * 1.08f) continue;
                    any = true;
                    for (int k = -8; k <= 8; k++) tight[((i + k) % n + n) % n] = true;
                }
                if (!any) return true;
                for (int i = 0; i < n; i++)
                {
                    // New positions go to moved and are copied back after the pass, so every
                    // average uses positions from before this pass.
                    if (!tight[i]) { moved[i] = p[i]; continue; }
                    Vector2 sum = Vector2.zero;
                    for (int k = -3; k <= 3; k++) sum += p[((i + k) % n + n) % n];
                    moved[i] = sum / 7f;
                }
                for (int i = 0; i < n; i++) p[i] = moved[i];
            }
            return false;
        }

        /// <summary>
        /// Circumradius of the triple centred on point i, with the two neighbours
        /// three points away on either side.
        /// </summary>
        private static float RadiusAt(List<Vector2> p, int i)
        {
            // a, b and c are three points apart, 6 m either side at Spacing 2. The circumradius is
            // the product of the sides over four times the area, and twiceArea is the
            // cross-product magnitude. Collinear triples return float.MaxValue, so straight road
            // never counts as tight.
            int n = p.Count;
            Vector2 a = p[(i + n - 3) % n], b = p[i], cc = p[(i + 3) % n];
            float ab = Vector2.Distance(a, b), bc = Vector2.Distance(b, cc), ca = Vector2.Distance(cc, a);
            float twiceArea = Mathf.Abs((b.x - a.x) * (cc.y - a.y) - (b.y - a.y) * (cc.x - a.x));
            return twiceArea < 1e-4f ? float.MaxValue : ab * bc * ca / (2f * twiceArea);
        }

        /// <summary>
        /// Tightest circumradius over all centres, using the same triples as RadiusAt.
        /// Straight stretches have no defined radius and are skipped.
        /// </summary>
        private static float MinRadius(List<Vector2> p)
        {
            // Same formula as RadiusAt, written inline. Returns float.MaxValue when every triple
            // is collinear.
            int n = p.Count;
            float min = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                Vector2 a = p[(i + n - 3) % n], b = p[i], c = p[(i + 3) % n];
                float ab = Vector2.Distance(a, b), bc = Vector2.Distance(b, c), ca = Vector2.Distance(c, a);
                float twiceArea = Mathf.Abs((b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x));
                if (twiceArea < 1e-4f) continue;
                min = Mathf.Min(min, ab * bc * ca / (2f * twiceArea));
            }
            return min;
        }

        /// <summary>
        /// No stretch of track comes within half the road plus its walls plus the
        /// drivable gap of any other. Points close together along the loop are
        /// skipped.
        /// </summary>
        public static bool Clear(CourseData c)
        {
            // Pairs closer than minIndexGap along the loop in either direction are skipped,
            // because nearby points on a curve are always within a road width of each other. With
            // TryShape's 27 m widths, the required centre distance is 27 + 1 + 6 = 34 m.
            int n = c.Count;
            // Skips the nearest ~60 m along the loop.
            int minIndexGap = Mathf.CeilToInt(60f / Spacing);
            for (int i = 0; i < n; i++)
                for (int j = i + minIndexGap; j < n; j++)
                {
                    // j - i is the gap going forward and n - (j - i) the gap the other way round.
                    // Once the second falls under the minimum, every later j is closer still, so
                    // the row ends.
                    if (n - (j - i) < minIndexGap) break;
                    float need = (c.Widths[i] + c.Widths[j]) * 0.5f + WallThickness * 2f + MinGap;
                    Vector3 d = c.Points[i] - c.Points[j];
                    // Compares squared horizontal distance only; heights are ignored.
                    if (d.x * d.x + d.z * d.z < need * need) return false;
                }
            return true;
        }

        /// <summary>
        /// Fallback oval: an ellipse of 260 by 130 m semi-axes through the spline.
        /// </summary>
        private static CourseData Oval()
        {
            // Twelve control points evenly spaced in angle. Widths are left unset here and filled
            // in by Finish.
            var control = new Vector2[12];
            for (int i = 0; i < control.Length; i++)
            {
                float a = (float)i / control.Length * Mathf.PI * 2f;
                control[i] = new Vector2(Mathf.Cos(a) * 260f, Mathf.Sin(a) * 130f);
            }
            float length;
            var points = Resample(Spline(control, 48), Spacing, out length);
            var c = new CourseData { MinRadius = MinRadius(points) };
            c.Points = new Vector3[points.Count];
            for (int i = 0; i < points.Count; i++)
                c.Points[i] = new Vector3(points[i].x, 0f, points[i].y);
            return c;
        }

        /// <summary>
        /// Sizes the per-point module fields and leaves them at the "no module"
        /// value, so the loop renders as a plain racing circuit.
        /// </summary>
        private static void PlainTrack(CourseData c)
        {
            // Module ids start at -1 for plain road; the other arrays stay at their default of
            // zero, with no flags.
            int n = c.Count;
            c.ModuleAt = new int[n];
            for (int i = 0; i < n; i++) c.ModuleAt[i] = -1;
            c.Bank = new float[n];
            c.Lift = new float[n];
            c.WidthDelta = new float[n];
            c.Line = new float[n];
            c.Flags = new ModuleFlags[n];
        }

        // -------------------------------------------------------------------
        // Module placement (membership in the graph)
        // -------------------------------------------------------------------

        private static List<CourseModule> PlaceModules(
            CourseData c, System.Random rng, int modulePool, IList<int> plan = null)
        {
            // Work on Vector2 ground positions while building, then lift into c once.
            var points = new List<Vector2>(c.Count);
            // Tags run parallel to points, one per point. Splice replaces both lists together, so
            // they stay the same length and order. At first every tag marks plain road.
            var tags = new List<Tag>(c.Count);
            foreach (Vector3 p in c.Points)
            {
                points.Add(new Vector2(p.x, p.z));
                tags.Add(new Tag { Module = -1 });
            }

            // A module's index in this list is the id Splice writes into its tags, so in Finish
            // the ModuleAt values index back into it.
            var placed = new List<CourseModule>();

            // The start is spliced in like any other module; everything placed later
            // must fit clear of it.
            if (Splice(points, tags, CourseModules.Start.Path(rng), placed.Count, CourseModules.Start.Valley, rng))
                placed.Add(CourseModules.Start);

            // Draws come from this copy; pool itself is kept for refilling.
            var pool = CourseModules.InPool(modulePool);
            var remaining = new List<CourseModule>(pool);
            // Without a plan, the target is 6 to 10 modules on top of the start, if the start was
            // placed.
            int target = rng.Next(MinModules, MaxModules + 1) + placed.Count;
            bool hasArea = false;
            // Counts failed splices; drawing stops at 14 failures.
            int deferred = 0;
            if (plan != null && Only == null)
            {
                // A plan replaces the random count. Out-of-range entries and a second area module
                // are skipped without counting as failures, but they still raise the target, which
                // the random draws below then try to fill.
                target = plan.Count + placed.Count;
                foreach (int idx in plan)
                {
                    if (idx < 0 || idx >= CourseModules.All.Length) continue;
                    CourseModule m = CourseModules.All[idx];
                    if (m.IsArea && hasArea) continue;
                    if (Splice(points, tags, m.Path(rng), placed.Count, m.Valley, rng))
                    {
                        placed.Add(m);
                        hasArea |= m.IsArea;
                    }
                    else deferred++;
                }
                // Planned modules leave the draw pool, so the first round of random fills does not
                // repeat them; refills add them back.
                remaining.RemoveAll(m => plan.Contains(System.Array.IndexOf(CourseModules.All, m)));
            }
            // Forced modules: placed by name, nothing else.
            if (Only != null)
            {
                foreach (var n in Only)
                {
                    var m = CourseModules.Find(n);
                    if (m != null && Splice(points, tags, m.Path(rng), placed.Count, m.Valley, rng))
                        placed.Add(m);
                }
                // Emptying the pool ends the draw loop at once, because the refill is refused when
                // Only is set.
                remaining.Clear();
            }

            // Weighted draws through the pool, refilled up to three times, until the
            // target count lands or too many splices failed.
            int round = 0;
            while (placed.Count < target && deferred < 14)
            {
                // Each refill re-adds every non-area module, and refills stop after three.
                if (remaining.Count == 0)
                {
                    if (round >= 3 || Only != null) break;
                    round++;
                    foreach (var m in pool) if (!m.IsArea) remaining.Add(m);
                    if (remaining.Count == 0) break;
                }
                float total = 0f;
                foreach (var m in remaining) total += m.Weight;
                // Roulette selection: a roll in [0, total) is reduced by each weight in turn. With
                // weights 1, 2, 1 and roll 2.5, it goes to 1.5 and then -0.5, choosing the second
                // module. The last module is the default if rounding leaves the roll positive.
                float roll = (float)rng.NextDouble() * total;
                var chosen = remaining[remaining.Count - 1];
                foreach (var m in remaining)
                {
                    roll -= m.Weight;
                    if (roll <= 0f) { chosen = m; break; }
                }
                remaining.Remove(chosen);
                // Area modules drawn after the first are discarded without counting as a failure.
                if (chosen.IsArea && hasArea) continue;

                if (Splice(points, tags, chosen.Path(rng), placed.Count, chosen.Valley, rng))
                {
                    placed.Add(chosen);
                    hasArea |= chosen.IsArea;
                    continue;
                }
                deferred++;
            }

            Apply(c, points, tags);
            return placed;
        }

        /// <summary>Writes the spliced point/tag lists into the course fields.</summary>
        private static void Apply(CourseData c, List<Vector2> points, List<Tag> tags)
        {
            // The spliced loop can have a different point count, so every per-point array is
            // rebuilt: PlainTrack sizes them and the loop fills them from the tags.
            int n = points.Count;
            c.Points = new Vector3[n];
            c.Widths = new float[n];
            PlainTrack(c);
            float minR = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                c.Points[i] = new Vector3(points[i].x, 0f, points[i].y);
                c.ModuleAt[i] = tags[i].Module;
                c.Bank[i] = tags[i].Bank;
                c.Lift[i] = tags[i].Lift;
                c.WidthDelta[i] = tags[i].Width;
                c.Flags[i] = tags[i].Flags;
                c.Line[i] = tags[i].Line;
                // MinRadius is measured over plain road points only and stays float.MaxValue if
                // every point belongs to a module.
                if (tags[i].Module < 0) minR = Mathf.Min(minR, RadiusAt(points, i));
            }
            c.MinRadius = minR;
        }

        /// <summary>
        /// Test strip: every module laid out in a row along two straights, with the
        /// pine forest and the esses on the connections between them, joined into
        /// one loop. Shares Apply and Finish with the real generator.
        /// </summary>
        public static CourseData GenerateStrip()
        {
            // A fixed dirt level and seed make the strip the same on every call.
            dirtLevel = 0;
            var rng = new System.Random(7);
            var points = new List<Vector2>();
            var tags = new List<Tag>();
            var placed = new List<CourseModule>();

            int cc = CourseModules.All.Length;
            var allPaths = new ModulePath[cc];
            // Each module path is drawn once up front, so TipOf and the layout see the same
            // shapes.
            for (int i = 0; i < cc; i++) allPaths[i] = CourseModules.All[i].Path(rng);
            var startPath = CourseModules.Start.Path(rng);

            // These two stay off the straights and go on the end turns. FindIndex gives -1 if a
            // name is absent, which the later checks handle.
            int nForest = Array.FindIndex(CourseModules.All, m => m.Name == "Pine forest");
            int nEsses = Array.FindIndex(CourseModules.All, m => m.Name == "Esses");

            // Longest-first packing: each module goes onto whichever of the two
            // straights is currently shorter.
            var chBases = new[] { new List<int>(), new List<int>() };
            // Channel A starts with the start path's forward exit distance plus 140 m already
            // used.
            float[] chTips = { startPath.Points[startPath.Count - 1].y + 140f, 0f };
            var chOrder = new List<int>();
            for (int i = 0; i < cc; i++) if (i != nForest && i != nEsses) chOrder.Add(i);
            // Estimated straight length a module uses: its forward reach, the 140 m link, 1.1
            // times its sideways offset, and an extra ModuleGap when its exit heading has less
            // than 0.2 along the straight.
            float TipOf(int i)
            {
                ModulePath p = allPaths[i];
                Vector2 tip = p.Points[p.Count - 1];
                Vector2 axial = (tip - p.Points[p.Count - 2]).normalized;
                return Mathf.Abs(tip.y) + 140f + Mathf.Abs(tip.x) * 1.1f + (axial.y < 0.2f ? ModuleGap : 0f);
            }
            // Descending by TipOf, so the largest modules are placed first and the smaller ones
            // even out the two channels.
            chOrder.Sort((a, b) => TipOf(b).CompareTo(TipOf(a)));
            foreach (int i in chOrder)
            {
                int c = chTips[0] <= chTips[1] ? 0 : 1;
                chBases[c].Add(i);
                chTips[c] += TipOf(i);
            }
            foreach (var bases in chBases)
                for (int i = 0; i + 1 < bases.Count; i++)
                {
                    ModulePath a = allPaths[bases[i]];
                    Vector2 tip = a.Points[a.Count - 1];
                    Vector2 axial = (tip - a.Points[a.Count - 2]).normalized;
                    // A module that exits straight ahead goes last on its straight.
                    if (Mathf.Abs(tip.x) < 5f && axial.y > 0.9f) { (bases[i], bases[bases.Count - 1]) = (bases[bases.Count - 1], bases[i]); break; }
                }

            // Hermite connection from a to b, tagged as plain road.
            void Link(List<Vector2> pts, List<Tag> tgs, Vector2 a, Vector2 da, Vector2 b, Vector2 db)
            {
                // Tangent length is 1.15 times the straight-line gap, with a 4 m floor for
                // near-coincident ends.
                foreach (Vector2 q in Connector(a, da, b, db, Mathf.Max(Vector2.Distance(a, b), 4f) * 1.15f))
                {
                    pts.Add(q);
                    tgs.Add(new Tag { Module = -1 });
                }
            }

            // A module exit that heads away from the straight turns back towards it
            // on a 55 m arc, bending towards the straight's centreline.
            void TurnBack(List<Vector2> pts, List<Tag> tgs, ref Vector2 cursor, ref Vector2 heading, Vector2 origin, Vector2 dir, Vector2 side)
            {
                // Headings with at least 0.2 of their length along dir need no arc.
                if (Vector2.Dot(heading, dir) >= 0.2f) return;
                const float radius = 55f;
                float offset = Vector2.Dot(cursor - origin, side);
                Vector2 sideSign = side * (offset >= 0f ? 1f : -1f);
                Vector2 tangent = new Vector2(-heading.y, heading.x);
                Vector2 turn = Vector2.Dot(tangent, sideSign) >= 0f ? tangent : -tangent;
                Vector2 centre = cursor + turn * radius;
                Vector2 rr = -turn;
                // The sign of the cross product of radius and heading picks the rotation sense
                // that moves the cursor forward along its heading. Each step turns Spacing /
                // radius ≈ 0.036 rad, keeping arc points 2 m apart.
                float cv = rr.x * heading.y - rr.y * heading.x;
                float step = Spacing / radius * (cv >= 0f ? 1f : -1f);
                // The 200-step cap is about 7.3 rad, more than a full turn. The arc stops once the
                // heading is within about 32 degrees of dir.
                for (int turns = 0; turns < 200; turns++)
                {
                    float ct = Mathf.Cos(step), st = Mathf.Sin(step);
                    rr = new Vector2(rr.x * ct - rr.y * st, rr.x * st + rr.y * ct);
                    heading = new Vector2(heading.x * ct - heading.y * st, heading.x * st + heading.y * ct);
                    cursor = centre + rr * radius;
                    pts.Add(cursor);
                    tgs.Add(new Tag { Module = -1 });
                    if (Vector2.Dot(heading, dir) >= 0.85f) break;
                }
            }

            // Maps path coordinates (x sideways, y forward) into the given frame and tags each
            // point with the next placement id.
            void AddModule(List<Vector2> pts, List<Tag> tgs, CourseModule module, ModulePath path, Vector2 start, Vector2 dir, Vector2 side)
            {
                int idx = placed.Count;
                placed.Add(module);
                for (int i = 0; i < path.Count; i++)
                {
                    pts.Add(start + side * path.Points[i].x + dir * path.Points[i].y);
                    tgs.Add(new Tag { Module = idx, Width = path.WidthDelta[i], Bank = path.Bank[i], Lift = path.Lift[i], Line = path.Line[i], Flags = path.Flags[i], Valley = module.Valley });
                }
            }

            // Lays the given modules one after another along a straight from origin
            // in direction dir, each one back on the centreline 140 m past the last
            // module's exit.
            void ChainSegment(List<Vector2> pts, List<Tag> tgs, List<int> indices, Vector2 origin, Vector2 dir, bool includeStart,
                out Vector2 endPos, out Vector2 endDir, out float alongEnd)
            {
                // side is dir turned clockwise, the same right-hand convention Splice uses.
                Vector2 side = new Vector2(dir.y, -dir.x);
                Vector2 cursor = origin;
                Vector2 heading = dir;
                bool first = true;
                if (includeStart)
                {
                    AddModule(pts, tgs, CourseModules.Start, startPath, origin, dir, side);
                    cursor = pts[pts.Count - 1];
                    heading = (cursor - pts[pts.Count - 2]).normalized;
                    first = false;
                }
                foreach (int idx in indices)
                {
                    if (!first)
                    {
                        TurnBack(pts, tgs, ref cursor, ref heading, origin, dir, side);
                        float along = Vector2.Dot(cursor - origin, dir);
                        float offset = Vector2.Dot(cursor - origin, side);
                        // The next module starts on the centreline 140 m ahead, plus 1.1 times the
                        // current sideways offset.
                        Vector2 next = origin + dir * (along + 140f + Mathf.Abs(offset) * 1.1f);
                        Link(pts, tgs, cursor, heading, next, dir);
                        cursor = next;
                    }
                    AddModule(pts, tgs, CourseModules.All[idx], allPaths[idx], cursor, dir, side);
                    cursor = pts[pts.Count - 1];
                    heading = (cursor - pts[pts.Count - 2]).normalized;
                    first = false;
                }
                // A final turn-back leaves the channel end heading roughly along dir for the
                // end-turn links.
                TurnBack(pts, tgs, ref cursor, ref heading, origin, dir, side);
                endPos = cursor;
                endDir = heading;
                alongEnd = Vector2.Dot(cursor - origin, dir);
            }

            // Channel A: the start straight, running +x from the origin.
            Vector2 fwdA = Vector2.right;
            ChainSegment(points, tags, chBases[0], Vector2.zero, fwdA, true, out Vector2 endA, out Vector2 dirA, out float alongA);

            // Channel B: the back straight, built in its own frame running -x and
            // shifted into place afterwards.
            var ptsB = new List<Vector2>();
            var tagsB = new List<Tag>();
            Vector2 fwdB = -Vector2.right;
            // Built around the origin so its extent alongB is known before its placement is
            // chosen.
            ChainSegment(ptsB, tagsB, chBases[1], Vector2.zero, fwdB, false, out Vector2 endB, out Vector2 dirB, out float alongB);

            // Channel B's origin sits ModuleStandoff past the longer channel and 640 m across, so
            // the two straights run in parallel in opposite directions.
            float far = Mathf.Max(alongA, alongB) + ModuleStandoff;
            Vector2 originB = new Vector2(far, 640f);

            if (nForest >= 0)
            {
                // Pine forest on the far turn, heading +y.
                Vector2 forestUp = Vector2.up;
                Vector2 forestRight = new Vector2(forestUp.y, -forestUp.x);
                // The forest starts 160 m beyond the far end, at y 160, between the two straights.
                Vector2 forestStart = new Vector2(far + 160f, 160f);
                Link(points, tags, endA, dirA, forestStart, forestUp);
                AddModule(points, tags, CourseModules.All[nForest], allPaths[nForest], forestStart, forestUp, forestRight);
                Vector2 forestEnd = points[points.Count - 1];
                Vector2 forestDir = (forestEnd - points[points.Count - 2]).normalized;
                Link(points, tags, forestEnd, forestDir, originB, fwdB);
            }
            else Link(points, tags, endA, dirA, originB, fwdB);

            for (int i = 0; i < ptsB.Count; i++)
            {
                points.Add(originB + ptsB[i]);
                tags.Add(tagsB[i]);
            }
            // Channel B's end position translated into the shared frame.
            Vector2 rejoin = originB + endB;

            if (nEsses >= 0)
            {
                // Esses on the near turn, heading -y, then home to the start.
                Vector2 essesDown = -Vector2.up;
                Vector2 essesRight = new Vector2(essesDown.y, -essesDown.x);
                Vector2 essesStart = new Vector2(-180f, 510f);
                Link(points, tags, rejoin, dirB, essesStart, essesDown);
                AddModule(points, tags, CourseModules.All[nEsses], allPaths[nEsses], essesStart, essesDown, essesRight);
                Vector2 essesEnd = points[points.Count - 1];
                Vector2 essesDir = (essesEnd - points[points.Count - 2]).normalized;
                Link(points, tags, essesEnd, essesDir, Vector2.zero, fwdA);
            }
            else Link(points, tags, rejoin, dirB, Vector2.zero, fwdA);

            var strip = new CourseData { Seed = 0 };
            Apply(strip, points, tags);
            // Reversal is disabled so the strip keeps its layout direction; the start line still
            // falls inside the start module.
            Finish(strip, rng, placed, false);
            return strip;
        }

        // -------------------------------------------------------------------
        // Splicing
        // -------------------------------------------------------------------

        /// <summary>Unit heading at point i from its two neighbours.</summary>
        private static Vector2 Direction(List<Vector2> p, int i)
        {
            // Central difference of the two neighbours, wrapping at the ends.
            int n = p.Count;
            return (p[(i + 1) % n] - p[(i + n - 1) % n]).normalized;
        }

        /// <summary>
        /// Stitches a module onto the loop: its path is laid off a circuit point, a
        /// connector joins its exit to a rejoin point further along, and the loop
        /// between the two is dropped. Of all candidates that keep the loop within
        /// its length budget, driveable and clear of itself, the one with the widest
        /// connector turns and the shortest connector wins.
        /// </summary>
        private static bool Splice(List<Vector2> points, List<Tag> tags, ModulePath path, int id, float valley, System.Random rng)
        {
            // Tries up to SpliceTries placements but stops after the first attempt that yields any
            // valid candidate; within that attempt every reach and tangent scale is scored and the
            // best is kept. points and tags are left untouched unless a candidate wins.
            int n = points.Count;
            int m = path.Count;
            if (m < 4) return false;
            // Points kept free of other modules on either side of the splice: ceil(120 / 2) = 60.
            int guard = Mathf.CeilToInt(ModuleGap / Spacing);
            // Straight-line distance from the path origin to its exit, at least 30 m; rejoin
            // distances are multiples of it.
            float reach = Mathf.Max(path.Points[m - 1].magnitude, 30f);
            List<Vector2> bestPoints = null;
            List<Tag> bestTags = null;
            float bestScore = float.MinValue;

            // Points just after an existing module: preferred places to start the next one.
            var exits = new List<int>();
            for (int k = 0; k < n; k++)
                if (tags[k].Module >= 0 && tags[(k + 1) % n].Module < 0)
                    exits.Add((k + 1) % n);

            for (int attempt = 0; attempt < SpliceTries && bestPoints == null; attempt++)
            {
                int at = rng.Next(0, n);
                // Two of every three attempts start 60 to 65 points after a random module exit.
                // The third, or every attempt when there are no module exits yet, uses a random
                // point.
                if (attempt % 3 != 2 && exits.Count > 0)
                    at = (exits[rng.Next(exits.Count)] + guard + rng.Next(0, 6)) % n;

                Vector2 fwd = Direction(points, at);
                Vector2 right = new Vector2(fwd.y, -fwd.x);
                // Path x runs to the right of the loop heading at `at`, and y runs forward.
                var laid = new List<Vector2>(m);
                foreach (Vector2 v in path.Points)
                    laid.Add(points[at] + right * v.x + fwd * v.y);
                Vector2 exit = laid[m - 1];
                Vector2 exitDir = (laid[m - 1] - laid[m - 2]).normalized;

                foreach (float reachScale in Reaches)
                {
                    // rejoin is kept unwrapped so that rejoin - at is the forward distance: a
                    // reach of 150 m at scale 1 gives 75 points, and never fewer than 4.
                    int rejoin = at + Mathf.Max(4, Mathf.RoundToInt(reach * reachScale / Spacing));
                    // Skips rejoins that would remove too much of the loop, and any where the
                    // removed stretch or its guards touch an existing module, so earlier modules
                    // are never cut.
                    if (rejoin - at > n - 2 * guard - 100 || !Free(tags, at - guard, rejoin + guard)) continue;
                    int r = rejoin % n;
                    float gap = Vector2.Distance(exit, points[r]);
                    foreach (float scale in TangentScales)
                    {
                        // The connector leaves along the exit heading and arrives along the loop
                        // heading at the rejoin, so direction is continuous at both ends.
                        var bridge = Connector(exit, exitDir, points[r], Direction(points, r), Mathf.Max(gap, 4f) * scale);
                        var candPoints = new List<Vector2>(n + m);
                        var candTags = new List<Tag>(n + m);
                        for (int i = 0; i < m; i++)
                        {
                            candPoints.Add(laid[i]);
                            candTags.Add(new Tag { Module = id, Width = path.WidthDelta[i], Bank = path.Bank[i], Lift = path.Lift[i], Line = path.Line[i], Flags = path.Flags[i], Valley = valley });
                        }
                        foreach (Vector2 q in bridge)
                        {
                            candPoints.Add(q);
                            candTags.Add(new Tag { Module = -1 });
                        }
                        int fresh = candPoints.Count;
                        // The kept run goes forward from r up to at - 1; the stretch from at up to
                        // r - 1, which the module and connector replace, is dropped. The new list
                        // starts at the module's first point.
                        int keep = ((at - r) % n + n) % n;
                        for (int i = 0; i < keep; i++)
                        {
                            candPoints.Add(points[(r + i) % n]);
                            candTags.Add(tags[(r + i) % n]);
                        }

                        float length = 0f;
                        for (int i = 0; i < candPoints.Count; i++)
                            length += Vector2.Distance(candPoints[i], candPoints[(i + 1) % candPoints.Count]);
                        // A module may lengthen the loop up to MaxWithModules, or shorten it down
                        // to 80 percent of MinLength.
                        if (length < MinLength * 0.8f || length > MaxWithModules) continue;

                        float minR = float.MaxValue;
                        // Radius is checked from 6 points before the module exit through 6 past
                        // the connector, on plain road only, then on the 6 points just before the
                        // module entry whatever their tag. Points inside the module are otherwise
                        // exempt.
                        for (int i = m - 6; i < fresh + 6; i++)
                        {
                            int w = (i % candPoints.Count + candPoints.Count) % candPoints.Count;
                            if (candTags[w].Module < 0) minR = Mathf.Min(minR, RadiusAt(candPoints, w));
                        }
                        for (int i = -6; i < 0; i++)
                            minR = Mathf.Min(minR, RadiusAt(candPoints, candPoints.Count + i));
                        if (minR < MinTurnRadius || !ClearNew(candPoints, candTags, fresh)) continue;

                        // Wider connector turns score higher up to a 200 m cap, and each connector
                        // point costs 1 m: minR 80 with a 50-point connector scores 80 - 50 = 30.
                        float score = Mathf.Min(minR, 200f) - (fresh - m) * Spacing * 0.5f;
                        if (score > bestScore)
                        {
                            bestScore = score;
                            bestPoints = candPoints;
                            bestTags = candTags;
                        }
                    }
                }
            }

            if (bestPoints == null) return false;
            points.Clear();
            points.AddRange(bestPoints);
            tags.Clear();
            tags.AddRange(bestTags);
            return true;
        }

        /// <summary>True if no point in [from, to] (wrapping) belongs to a module.</summary>
        private static bool Free(List<Tag> tags, int from, int to)
        {
            // The range may run below zero or past n; each index is wrapped, and a range longer
            // than n revisits points.
            int n = tags.Count;
            for (int i = from; i <= to; i++)
                if (tags[(i % n + n) % n].Module >= 0) return false;
            return true;
        }

        /// <summary>
        /// Cubic Hermite curve from a (heading da) to b (heading db), resampled at
        /// Spacing. The end points themselves are not included.
        /// </summary>
        private static List<Vector2> Connector(Vector2 a, Vector2 da, Vector2 b, Vector2 db, float tangent)
        {
            // 96 dense samples are used to measure the curve and to walk it for even resampling.
            const int samples = 96;
            var dense = new List<Vector2>(samples + 1);
            for (int k = 0; k <= samples; k++)
            {
                float t = k / (float)samples;
                float t2 = t * t;
                float t3 = t2 * t;
                // Hermite basis h00·a + h10·T·da + h01·b + h11·T·db, where T is the tangent length
                // applied to both headings.
                dense.Add((2f * t3 - 3f * t2 + 1f) * a + (t3 - 2f * t2 + t) * tangent * da + (-2f * t3 + 3f * t2) * b + (t3 - t2) * tangent * db);
            }
            float length = 0f;
            for (int k = 0; k < samples; k++) length += Vector2.Distance(dense[k], dense[k + 1]);

            // The curve is divided into count pieces of about Spacing, and only the count - 1
            // interior points are returned, so the caller's exit and rejoin points are not
            // duplicated. Curves shorter than about 3 m yield no points.
            int count = Mathf.RoundToInt(length / Spacing);
            var result = new List<Vector2>();
            if (count < 2) return result;
            float step = length / count;
            float walked = 0f;
            int seg = 0;
            for (int q = 1; q < count; q++)
            {
                float target = q * step;
                while (seg < samples - 1 && walked + Vector2.Distance(dense[seg], dense[seg + 1]) < target)
                {
                    walked += Vector2.Distance(dense[seg], dense[seg + 1]);
                    seg++;
                }
                float segLen = Vector2.Distance(dense[seg], dense[seg + 1]);
                result.Add(Vector2.Lerp(dense[seg], dense[seg + 1], segLen > 1e-5f ? (target - walked) / segLen : 0f));
            }
            return result;
        }

        /// <summary>
        /// Clearance test for the first `fresh` points (the new module and its
        /// connector) against the whole loop. Different modules keep extra distance
        /// for their valleys; stretches of the same module may cross when their
        /// heights differ by at least BridgeClearance.
        /// </summary>
        private static bool ClearNew(List<Vector2> p, List<Tag> tags, int fresh)
        {
            // Only the first fresh points are tested, each against every point; both loops step by
            // 2, so every other point is checked.
            int n = p.Count;
            int minIndexGap = Mathf.CeilToInt(60f / Spacing);
            float maxWidth = 0f, maxValley = 0f;
            for (int i = 0; i < n; i++)
            {
                maxWidth = Mathf.Max(maxWidth, tags[i].Width);
                maxValley = Mathf.Max(maxValley, tags[i].Valley);
            }
            // reach is an upper bound on any distance the rules below can require, so pairs
            // farther apart skip the detailed test.
            float reach = BaseWidth + WidthSwing + maxWidth + WallThickness * 2f + MinGap + 2f * maxValley + ValleySeparation + 4f;
            float reachSq = reach * reach;

            for (int i = 0; i < fresh; i += 2)
            {
                Tag ti = tags[i];
                Vector2 pi = p[i];
                for (int j = 0; j < n; j += 2)
                {
                    float distSq = (pi - p[j]).sqrMagnitude;
                    if (distSq >= reachSq) continue;
                    int gap = Mathf.Abs(i - j);
                    int along = Mathf.Min(gap, n - gap);
                    if (along < minIndexGap) continue;
                    Tag tj = tags[j];
                    bool sameModule = ti.Module >= 0 && ti.Module == tj.Module;
                    bool bothModules = ti.Module >= 0 && tj.Module >= 0;
                    // Stretches of the same module whose lift differs by at least BridgeClearance
                    // may pass over one another.
                    if (sameModule && Mathf.Abs(ti.Lift - tj.Lift) >= BridgeClearance) continue;
                    // need uses the 27 m maximum width for both stretches plus any positive module
                    // widening: with no widening, 27 + 1 + 6 + 4 = 38 m.
                    float need = ((BaseWidth + WidthSwing) * 2f + Mathf.Max(0f, ti.Width) + Mathf.Max(0f, tj.Width)) * 0.5f
                                 + WallThickness * 2f + MinGap + 4f;
                    // Points of the same module closer along the path than 1.3 times need are
                    // skipped.
                    if (sameModule && along * Spacing < need * 1.3f) continue;
                    float alongDist = along * Spacing;
                    // Between two different modules, valleys add both valley widths plus
                    // ValleySeparation. Within 250 m along the loop, the requirement is capped at
                    // 0.85 of that distance but never drops below the base need: need 38, valleys
                    // 50 and 200 m apart give max(38, min(88, 170)) = 88.
                    if (bothModules && !sameModule)
                    {
                        float valleys = ti.Valley + tj.Valley + ValleySeparation;
                        if (alongDist > 250f) need += valleys;
                        else need = Mathf.Max(need, Mathf.Min(need + valleys, alongDist * 0.85f));
                    }
                    else if (ti.Module != tj.Module && alongDist > 160f)
                    {
                        // Only a module point against plain road lands here, since two plain
                        // points share id -1; more than 160 m apart along the loop, they need
                        // ValleySeparation extra.
                        need += ValleySeparation;
                    }
                    if (distSq < need * need) return false;
                }
            }
            return true;
        }

        // -------------------------------------------------------------------
        // Finishing
        // -------------------------------------------------------------------

        private static void Rotate<T>(T[] a, int start)
        {
            // Left rotation through a copy: index start becomes index 0.
            int n = a.Length;
            T[] copy = (T[])a.Clone();
            for (int i = 0; i < n; i++) a[i] = copy[(i + start) % n];
        }

        /// <summary>
        /// Picks direction and start line, records module placements, then adds
        /// widths, banking, hills, checkpoints, dirt sections and jumps.
        /// </summary>
        private static void Finish(CourseData c, System.Random rng, List<CourseModule> modules, bool allowReverse = true)
        {
            // Every per-point array read here must already have n entries, which PlainTrack or
            // Apply provides.
            int n = c.Count;
            // Reversing runs the lap the other way. Line is negated because left and right swap;
            // Bank only keeps its magnitude here, since its sign is set from the turn direction
            // further down.
            if (allowReverse && rng.NextDouble() < 0.5)
            {
                Array.Reverse(c.Points);
                Array.Reverse(c.ModuleAt);
                Array.Reverse(c.Bank);
                Array.Reverse(c.Lift);
                Array.Reverse(c.WidthDelta);
                Array.Reverse(c.Flags);
                Array.Reverse(c.Line);
                for (int i = 0; i < n; i++) c.Line[i] = -c.Line[i];
            }

            // Start line: inside the start module if there is one, else on the
            // straightest stretch, preferably away from modules.
            int start = 0;
            float best = float.MaxValue;
            // Placements use their index in modules, which is also the id in ModuleAt.
            int startModule = modules.IndexOf(CourseModules.Start);
            if (startModule >= 0)
            {
                for (int i = 0; i < n; i++)
                {
                    if (c.ModuleAt[i] == startModule && c.ModuleAt[(i + n - 1) % n] != startModule)
                    {
                        int run = 0;
                        while (run < n && c.ModuleAt[(i + run) % n] == startModule) run++;
                        start = (i + Mathf.RoundToInt(run * 0.6f)) % n;
                        best = 0f;
                        break;
                    }
                }
            }
            // window is 20 points (40 m) on each side; clearance is 60 points.
            int window = Mathf.CeilToInt(40f / Spacing);
            int clearance = Mathf.CeilToInt(ModuleGap / Spacing);
            // Pass 0 skips points within 120 m of a module, checking every second point. Pass 1
            // runs only if pass 0 found no candidate, and drops that rule. A best of 0 from the
            // start module skips both passes.
            for (int pass = 0; pass < 2 && best == float.MaxValue; pass++)
            {
                for (int i = 0; i < n; i++)
                {
                    if (pass == 0)
                    {
                        bool nearModule = false;
                        for (int k = -clearance; k <= clearance && !nearModule; k += 2)
                            nearModule = c.ModuleAt[c.Wrap(i + k)] >= 0;
                        if (nearModule) continue;
                    }
                    float turn = 0f;
                    // Sum of absolute heading change over the 80 m window; the lowest sum marks
                    // the straightest stretch.
                    for (int k = -window; k < window; k++) turn += Mathf.Abs(TurnAt(c.Points, i + k));
                    if (turn < best)
                    {
                        best = turn;
                        start = i;
                    }
                }
            }
            // After rotation the start line is index 0, and Distance is measured from it. All
            // arrays rotate together to stay aligned.
            Rotate(c.Points, start);
            Rotate(c.ModuleAt, start);
            Rotate(c.Bank, start);
            Rotate(c.Lift, start);
            Rotate(c.WidthDelta, start);
            Rotate(c.Flags, start);
            Rotate(c.Line, start);

            for (int i = 0; i < n; i++)
            {
                int module = c.ModuleAt[i];
                // A run starts where the id differs from the previous point and is extended
                // forward, stopping before it wraps back to its own start.
                if (module >= 0 && c.ModuleAt[c.Wrap(i - 1)] != module)
                {
                    int end = i;
                    while (c.ModuleAt[c.Wrap(end + 1)] == module && c.Wrap(end + 1) != i) end = c.Wrap(end + 1);
                    c.Modules.Add(new CourseData.Placement { Module = modules[module], From = i, To = end, Index = module });
                }
            }

            c.Tangents = new Vector3[n];
            c.Distance = new float[n];
            float length = 0f;
            for (int i = 0; i < n; i++)
            {
                // Central difference flattened to the ground plane, taken before hills are
                // applied.
                Vector3 t = c.Points[(i + 1) % n] - c.Points[(i + n - 1) % n];
                t.y = 0f;
                c.Tangents[i] = t.normalized;
                c.Distance[i] = length;
                length += Vector3.Distance(c.Points[i], c.Points[(i + 1) % n]);
            }
            // Length includes the closing segment, so Distance[n-1] plus the last segment equals
            // Length.
            c.Length = length;

            // 2 to 4 width cycles per lap. Whole numbers make the width match across the lap's
            // closing point.
            int waves = rng.Next(2, 5);
            float wavePhase = Range(rng, 0f, Mathf.PI * 2f);
            c.Widths = new float[n];
            for (int i = 0; i < n; i++)
                c.Widths[i] = BaseWidth + WidthSwing * Mathf.Sin(c.Distance[i] / length * Mathf.PI * 2f * waves + wavePhase) + c.WidthDelta[i];

            // Banking leans into the local turn.
            int bankReach = Mathf.CeilToInt(16f / Spacing);
            // bankReach is 8 points (16 m) on each side. Summing signed turns picks the side of
            // the local bend, and only points a module has banked are touched.
            for (int i = 0; i < n; i++)
            {
                if (c.Bank[i] == 0f) continue;
                float turn = 0f;
                for (int k = -bankReach; k <= bankReach; k++) turn += TurnAt(c.Points, i + k);
                c.Bank[i] = turn < 0f ? Mathf.Abs(c.Bank[i]) : -Mathf.Abs(c.Bank[i]);
            }

            // Hills: a sum of sines around the lap, flat near the start line.
            var octaves = new (int freq, float amp, float phase)[6];
            // Four broad octaves: frequency of i + 1 plus 0 to 2 cycles per lap, with amplitude
            // falling as 1 / (i + 1).
            for (int i = 0; i < 4; i++)
                octaves[i] = (i + 1 + rng.Next(0, 3), Range(rng, 0.3f, 1f) / (i + 1), Range(rng, 0f, Mathf.PI * 2f));
            // Two fine octaves of 7 to 14 cycles at small amplitude add ripples. Whole-number
            // frequencies make the height wrap seamlessly at the start line.
            for (int i = 4; i < 6; i++)
                octaves[i] = (rng.Next(7, 15), Range(rng, 0.03f, 0.09f), Range(rng, 0f, Mathf.PI * 2f));
            float[] height = new float[n];
            for (int i = 0; i < n; i++)
            {
                float u = c.Distance[i] / length * Mathf.PI * 2f;
                foreach (var o in octaves) height[i] += o.amp * Mathf.Sin(u * o.freq + o.phase);
            }
            for (int i = 0; i < n; i++)
            {
                // Distance to the start line in either direction. Height is 0 within 50 m, full
                // from 110 m, and smoothstepped in between.
                float fromStart = Mathf.Min(c.Distance[i], length - c.Distance[i]);
                height[i] *= Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(50f, 110f, fromStart));
            }
            foreach (var placement in c.Modules)
            {
                if (!placement.Module.LevelGround) continue;
                // Wrap handles modules that run across index 0.
                int span = c.Wrap(placement.To - placement.From) + 1;
                float mean = 0f;
                for (int k = 0; k < span; k++) mean += height[c.Wrap(placement.From + k)];
                mean /= span;
                // blend is 25 points (50 m). inside is the index distance into the module and is
                // negative outside it; the weight is 1 inside and fades to 0 at 25 points out. For
                // example, 10 points outside gives smoothstep(15 / 25).
                int blend = Mathf.CeilToInt(50f / Spacing);
                for (int k = -blend; k < span + blend; k++)
                {
                    int idx = c.Wrap(placement.From + k);
                    float inside = Mathf.Min(k, span - 1 - k);
                    height[idx] = Mathf.Lerp(height[idx], mean, Mathf.SmoothStep(0f, 1f, (inside + blend) / blend));
                }
            }

            float low = float.MaxValue, high = float.MinValue, steepest = 0f;
            for (int i = 0; i < n; i++)
            {
                low = Mathf.Min(low, height[i]);
                high = Mathf.Max(high, height[i]);
                steepest = Mathf.Max(steepest, Mathf.Abs(height[(i + 1) % n] - height[i]) / Spacing);
            }
            // scale is the smaller of the grade limit and the height limit: steepest 0.02 per
            // metre with grade 0.7 gives 0.07 / 0.02 = 3.5, a 2 m range gives 12 / 2 = 6, so 3.5
            // is used.
            float grade = Range(rng, 0.4f, 1f);
            float scale = Mathf.Min(MaxGradeLimit * grade / Mathf.Max(steepest, 0.0001f), MaxHillHeight / Mathf.Max(high - low, 0.0001f));
            c.MaxGrade = 0f;
            // Heights start at BaseHeight. Module Lift is added after scaling, so it is not
            // stretched, and MaxGrade below includes it.
            for (int i = 0; i < n; i++)
                c.Points[i].y = BaseHeight + (height[i] - low) * scale + c.Lift[i];
            for (int i = 0; i < n; i++)
                c.MaxGrade = Mathf.Max(c.MaxGrade, Mathf.Abs(c.Points[(i + 1) % n].y - c.Points[i].y) / Spacing);

            // Checkpoints, moved forward off open (gapped) stretches.
            int count = Mathf.Max(3, Mathf.RoundToInt(length / CheckpointSpacing));
            c.Checkpoints = new int[count];
            for (int i = 0; i < count; i++)
                c.Checkpoints[i] = Mathf.RoundToInt((float)(i * n) / count) % n;
            int margin = Mathf.CeilToInt(30f / Spacing);
            // True if any point within 30 m (15 points) on either side carries the Open flag.
            bool NearOpen(int at)
            {
                for (int k = -margin; k <= margin; k++)
                    if (c.Has(c.Wrap(at + k), ModuleFlags.Open)) return true;
                return false;
            }
            // Checkpoint 0 is the start line and stays put. The others walk forward off open
            // stretches; one that ends up not after the previous kept checkpoint, or duplicated,
            // is dropped, so the list stays increasing.
            var checkpoints = new List<int> { c.Checkpoints[0] };
            for (int i = 1; i < count; i++)
            {
                int cp = c.Checkpoints[i];
                for (int k = 0; k < n && NearOpen(cp); k++) cp = c.Wrap(cp + 1);
                if (cp > checkpoints[checkpoints.Count - 1] && !checkpoints.Contains(cp)) checkpoints.Add(cp);
            }
            c.Checkpoints = checkpoints.ToArray();

            // Dirt sections, away from modules and from each other.
            c.Dirt = new bool[n];
            int dirtCount = DirtSections(rng, dirtLevel);
            var dirt = new List<(float from, float to)>();
            for (int attempt = 0; attempt < 100 && dirt.Count < dirtCount; attempt++)
            {
                // Spans of 100 to 240 m. When the upper bound is below ModuleStandoff, Range
                // returns values at or below it, and those below are rejected next.
                float span = Range(rng, 100f, 240f);
                float from = Range(rng, ModuleStandoff, length - ModuleGap - span);
                if (from < ModuleStandoff) continue;
                // Rejects overlap with an existing section widened by 100 m on either side, and
                // any module point within ModuleStandoff of the span.
                bool ok = true;
                foreach (var d in dirt)
                    if (from < d.to + 100f && from + span > d.from - 100f) ok = false;
                for (int i = 0; i < n && ok; i++)
                    if (c.ModuleAt[i] >= 0 && c.Distance[i] >= from - ModuleStandoff && c.Distance[i] <= from + span + ModuleStandoff)
                        ok = false;
                if (ok) dirt.Add((from, from + span));
            }
            foreach (var d in dirt)
                for (int i = 0; i < n; i++)
                    if (c.Distance[i] >= d.from && c.Distance[i] <= d.to) c.Dirt[i] = true;

            // Jumps on straight, flat, clean road.
            int jumpCount = rng.Next(0, 3);
            // The ramp is 4 points (8 m); the landing check covers 23 points (45 m, rounded up).
            int rampPoints = Mathf.CeilToInt(8f / Spacing);
            int landing = Mathf.CeilToInt(45f / Spacing);
            for (int attempt = 0; attempt < 200 && c.Jumps.Count < jumpCount; attempt++)
            {
                int at = rng.Next(0, n);
                float dist = c.Distance[at];
                // Jumps stay out of the first 150 m of the lap and the last 60 m, and off dirt.
                if (dist < CheckpointSpacing || dist > length - 60f || c.Dirt[at]) continue;
                bool ok = true;
                foreach (var jump in c.Jumps)
                    if (Mathf.Abs(c.Distance[jump.Index] - dist) < CheckpointSpacing) ok = false;
                foreach (int cp in c.Checkpoints)
                    if (Mathf.Abs(c.Distance[cp] - dist) < 25f) ok = false;
                for (int i = 0; i < n && ok; i++)
                    if (c.ModuleAt[i] >= 0 && Mathf.Abs(c.Distance[i] - dist) < ModuleStandoff) ok = false;
                // From 6 points before to 23 after, every point must be plain road turning under
                // 0.03 rad per step and rising under 0.04 per metre.
                for (int k = -rampPoints - 2; k <= landing && ok; k++)
                {
                    int idx = c.Wrap(at + k);
                    if (c.ModuleAt[idx] >= 0) ok = false;
                    if (Mathf.Abs(TurnAt(c.Points, idx)) > 0.03f) ok = false;
                    if (Mathf.Abs(c.Points[c.Wrap(idx + 1)].y - c.Points[idx].y) / Spacing > 0.04f) ok = false;
                }
                if (ok) c.Jumps.Add(new CourseData.Jump { Index = at, Length = rampPoints * Spacing, Height = 1f });
            }
            // Sorted by index, which after rotation is the order of distance from the start line.
            c.Jumps.Sort((a, b) => a.Index.CompareTo(b.Index));

            // Bumpy surface on dirt, faded in at both ends.
            c.DirtBump = new float[n];
            foreach (var d in dirt)
            {
                // Each section gets its own noise offsets and amplitudes: coarse noise scaled by
                // 22 m at 0.12 to 0.3 m, and fine noise scaled by 7 m at 0.02 to 0.05 m.
                float seedA = Range(rng, 0f, 100f);
                float seedB = Range(rng, 0f, 100f);
                float ampA = Range(rng, 0.12f, 0.3f);
                float ampB = Range(rng, 0.02f, 0.05f);
                for (int i = 0; i < n; i++)
                {
                    float s = c.Distance[i];
                    if (s < d.from || s > d.to) continue;
                    // Bumps fade in over the first and last 20 m so the section meets smooth road.
                    // The offset is recorded in DirtBump as well as added to the height.
                    float fade = Mathf.SmoothStep(0f, 1f, Mathf.Min(s - d.from, d.to - s) / 20f);
                    float bump = (Mathf.PerlinNoise(s / 22f, seedA) - 0.5f) * 2f * ampA
                               + (Mathf.PerlinNoise(s / 7f, seedB) - 0.5f) * 2f * ampB;
                    c.Points[i].y += bump * fade;
                    c.DirtBump[i] += bump * fade;
                }
            }
            // Module dirt is marked after the bumps, so it counts as dirt but gets no bumps.
            for (int i = 0; i < n; i++)
                if (c.Has(i, ModuleFlags.Dirt)) c.Dirt[i] = true;
        }

        private static int DirtSections(System.Random rng, int level)
        {
            // One roll per call. Level 1 gives none 50 percent of the time, one 47 percent and two
            // 3 percent. Level 2 gives zero to three at 20, 60, 17 and 3 percent. Any other
            // nonzero level gets 1 to 3 from an extra draw.
            double roll = rng.NextDouble();
            switch (level)
            {
                case 0:
                    return 0;
                case 1:
                    if (roll < 0.5) return 0;
                    if (roll < 0.97) return 1;
                    return 2;
                case 2:
                    if (roll < 0.2) return 0;
                    if (roll < 0.8) return 1;
                    if (roll < 0.97) return 2;
                    return 3;
                default:
                    return 1 + rng.Next(0, 3);
            }
        }

        /// <summary>Track index and lateral offset of a starting grid slot, two per row behind the line.</summary>
        public static (int, float) GridSlot(CourseData c, int slot)
        {
            // Two slots per row, rows 8 m apart, the first row 8 m behind the line. Slot 3 is row
            // 1, 16 m back at index Wrap(-8), on the positive side at 0.22 of the width.
            int row = slot / 2;
            float back = 8f + row * 8f;
            int index = c.Wrap(-Mathf.RoundToInt(back / Spacing));
            float lateral = (slot % 2 == 0 ? -1f : 1f) * c.Widths[index] * 0.22f;
            return (index, lateral);
        }

        /// <summary>Signed heading change in radians at point i.</summary>
        private static float TurnAt(Vector3[] p, int i)
        {
            // Index wrapping accepts negative and overflowing i. The result is in radians, with
            // the sign of Vector2.SignedAngle taken on the x–z plane.
            int n = p.Length;
            Vector3 a = p[((i - 1) % n + n) % n];
            Vector3 b = p[(i % n + n) % n];
            Vector3 c = p[((i + 1) % n + n) % n];
            Vector2 inDir = new Vector2(b.x - a.x, b.z - a.z);
            Vector2 outDir = new Vector2(c.x - b.x, c.z - b.z);
            return Vector2.SignedAngle(inDir, outDir) * Mathf.Deg2Rad;
        }

        /// <summary>
        /// Per-point data carried while splicing, copied into CourseData by Apply; Module is -1 for
        /// plain road.
        /// </summary>
        private struct Tag
        {
            public int Module;
            public float Width;
            public float Bank;
            public float Lift;
            public float Line;
            /// <summary>
            /// Read only by ClearNew's spacing rules; Apply does not copy it.
            /// </summary>
            public float Valley;
            public ModuleFlags Flags;
        }
    }
}
