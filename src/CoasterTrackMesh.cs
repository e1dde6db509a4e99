/*
 * Builds one Unity mesh for a coaster layout's track by walking its curves, skipping gap curves,
 * and for each one sampling evenly spaced frames and adding that style's geometry to a shared
 * CoasterMeshBuilder. Build sets the per-curve cap flags, and BuildChunk then records the curve
 * index, type and length in fields that every helper reads. Each style builder sweeps 2D cross
 * sections (across, up) through the frames and then calls BuildSegmentDetails for chain, brake,
 * tire or motor parts. Geometry lands in whichever of seven sub-mesh slots m_Builder.Submesh names
 * at the moment it is added, so builders set the slot before adding and reset it to TrackSlot
 * afterwards.
 */
using System;
using UnityEngine;

namespace IxraTia
{
    /// <summary>
    /// Builds the track mesh of a coaster layout in the layout's style, with one sub-mesh per
    /// material slot.
    /// </summary>
    public class CoasterTrackMesh
    {
        /// <summary>
        /// Chooses which builder BuildChunk calls and which dimensions the static helpers (Bottom,
        /// SpineCenterDrop, SpineHalfHeight, SpineHalfWidth) report.
        /// </summary>
        public enum Style { HalfPipe, BM, Wooden, InvertedBM, IBox, MackTruss }

        /// <summary>
        /// Sets the ring density for every curve: a 1.23 m curve gets ceil(24.6) + 1 = 26 frames.
        /// </summary>
        public const float SegmentsPerMeter = 20f;
        /// <summary>
        /// Outer radius of the half-pipe trough; the inner surface sits thickness lower, at 0.065.
        /// </summary>
        private const float radius = 0.08f;
        private const float thickness = 0.015f;
        /// <summary>
        /// The half-pipe arc spans 180 degrees in 12 steps, so it has 13 points spaced 15 degrees
        /// apart.
        /// </summary>
        private const int arcSegments = 12;
        /// <summary>
        /// Because this is false, BuildHalfPipe uses below = -1 and bends the arc under the frame
        /// centre, so the trough opens upward.
        /// </summary>
        private const bool openSideDown = false;

        private readonly Style style;
        private readonly CoasterLayout layout;

        // ------------------------------------------------------------------ detail dimensions
        /// <summary>Centre-to-centre distance between the two running rails.</summary>
        public const float railGauge = 0.07f;
        /// <summary>
        /// Also serves as the top of the IBox rail head and of the wooden strap, and as the
        /// InvertedBM value from Bottom.
        /// </summary>
        public const float railRadius = 0.0055f;
        private const int railSides = 10;
        public const float spineWidth = 0.03f;
        public const float spineHeight = 0.03f;
        /// <summary>
        /// Distance from the track line to the spine centre: below it on BM, above it on
        /// InvertedBM.
        /// </summary>
        public const float spineDrop = 0.04f;
        private const float tieSpacing = 0.05f;
        private const float tieThickness = 0.005f;
        private const float tieWidth = 0.008f;
        private const float iboxHeadHeight = 0.01f;
        private const float iboxDepth = 0.022f;
        private const float iboxWeb = 0.003f;
        private const float iboxTieSpacing = 0.04f;
        /// <summary>
        /// Half width of the Mack cradle out to its side tubes, which sit at x = ±0.076.
        /// </summary>
        private const float cradleHalfWidth = 0.076f;
        private const float cradleHeight = 0.034f;
        private const float cradleTubeRadius = 0.0055f;
        /// <summary>
        /// Target spacing between cradle bracket frames; the count is rounded so the brackets
        /// divide the curve evenly.
        /// </summary>
        private const float cradleBracketSpacing = 0.045f;
        private const float woodRailWidth = 0.016f;
        private const float strapWidth = 0.012f;
        private const float strapThickness = 0.002f;
        private const float woodTieSpacing = 0.035f;
        /// <summary>Length of a wooden tie across the track.</summary>
        public const float WoodTieLength = 0.12f;
        /// <summary>
        /// Depth of the laminated wood rail under the track line; it also sets SpineTop for wooden
        /// track.
        /// </summary>
        public const float WoodRailDepth = 0.03f;
        /// <summary>
        /// Matches the IBox tie box, which is centred at -0.024 with half height 0.002 and so
        /// reaches down to -0.026.
        /// </summary>
        public const float IBoxTieBottom = 0.026f;
        /// <summary>
        /// Extra walkway width past the tie ends, making a level walk reach 0.06 + 0.045 = 0.105
        /// from the centre.
        /// </summary>
        private const float catwalkWalkWidth = 0.045f;
        private const float catwalkGap = 0.008f;
        /// <summary>Height of a seated rider's head above the track.</summary>
        private const float riderHeadHeight = 0.09f;
        /// <summary>
        /// Clearance added beyond a banked rider's head when the walk on the lower side is widened.
        /// </summary>
        private const float headClearance = 0.03f;
        /// <summary>
        /// Roll in degrees at which the walk on the higher side has fully faded out.
        /// </summary>
        private const float catwalkFadeAngle = 20f;
        /// <summary>Handrails stand this high above the walking surface (and each stanchion post).</summary>
        private const float handrailHeight = 0.03f;

        /// <summary>
        /// Height of the cradle's lowest edge, where the bracket profile starts.
        /// </summary>
        private const float k_CradleLegY = -0.0185f;
        private const float k_CradleBracketHalf = 0.0045f;
        private const float k_CradleFloorTop = -0.014f;
        private const float k_CradleGuideStrip = 0.0015f;
        private const float k_CradleRailHalfWidth = 0.004f;
        private const float k_CradleRailDepth = 0.005f;
        /// <summary>
        /// Height of the truss's round lower chord centre; negative means below the track line, so
        /// SpineCenterDrop for MackTruss is 0.062.
        /// </summary>
        private const float k_TrussChordY = -0.062f;
        private const float k_TrussChordRadius = 0.006f;
        private const float k_TrussDiagonalRadius = 0.0022f;
        /// <summary>
        /// Extra drop of the catwalk frames below the lower end of a banked tie.
        /// </summary>
        private const float k_CatwalkTuck = 0.008f;

        // -------------------------------------------------------------------- sub-mesh slots
        public const int TrackSlot = 0;
        public const int ChainSlot = 1;
        public const int BrakeSlot = 2;
        public const int TireSlot = 3;
        public const int MotorSlot = 4;
        public const int WoodSlot = 5;
        public const int StrapSlot = 6;
        /// <summary>
        /// Sets the number of builder sub-meshes; SlotColors returns exactly this many colours, one
        /// per slot index.
        /// </summary>
        public const int SlotCount = 7;

        /// <summary>
        /// Collects all curves' geometry; each vertex and triangle goes into whichever slot Submesh
        /// names when it is added.
        /// </summary>
        private readonly CoasterMeshBuilder m_Builder = new CoasterMeshBuilder(SlotCount);
        /// <summary>
        /// These fields are set per curve before a style builder runs, and every helper reads them
        /// rather than taking them as parameters.
        /// </summary>
        private float m_CurveLength;
        private int m_Curve;
        private string m_Type;
        /// <summary>
        /// Set by Build from neighbouring gaps and spline closure; when true, sweeps close that end
        /// of the curve with a flat cap.
        /// </summary>
        private bool m_CapStart;
        private bool m_CapEnd;

        private CoasterTrackMesh(CoasterLayout layout)
        {
            this.layout = layout;
            this.style = layout.Style;
        }

        /// <summary>
        /// Walks every curve and emits geometry only for non-gap curves, all into one builder, so
        /// the result is a single mesh named after the layout.
        /// </summary>
        public static Mesh Build(CoasterLayout layout)
        {
            var builder = new CoasterTrackMesh(layout);
            for (int count = layout.CurveCount, i = 0; i < count; i++)
            {
                if (!layout.IsGap(i))
                {
                    // Caps an end when it is the open spline's first or last curve, or when the
                    // neighbour is a gap. The modulo wraps around, so on a closed spline curve 0
                    // looks at the last curve. For example, on an open spline with curves 0, 1
                    // (gap) and 2, curve 0 gets both caps and curve 2 gets both caps.
                    builder.m_CapStart = (!layout.SplineClosed && i == 0) || layout.IsGap((i - 1 + count) % count);
                    builder.m_CapEnd = (!layout.SplineClosed && i == count - 1) || layout.IsGap((i + 1) % count);
                    builder.BuildChunk(i);
                }
            }
            // Turns every curve's geometry, collected slot by slot, into one mesh.
            return builder.m_Builder.ToMesh(layout.Name + " track");
        }

        /// <summary>One colour per material slot; callers assign actual material instances.</summary>
        public static Color[] SlotColors(CoasterLayout layout)
        {
            // The wood flag swaps roles: wooden track colours the wood slot with the layout colour
            // and the strap slot steel grey, while other styles use brown for wood and the layout
            // colour for straps.
            var wood = layout.Style == Style.Wooden;
            return new[] { layout.TrackColor,
                           new Color(0.18f, 0.18f, 0.20f), new Color(0.72f, 0.45f, 0.25f), new Color(0.08f, 0.08f, 0.08f),
                           new Color(0.30f, 0.32f, 0.36f), wood ? layout.TrackColor : new Color(0.55f, 0.38f, 0.22f),
                           wood ? new Color(0.60f, 0.62f, 0.66f) : layout.TrackColor };
        }

        /// <summary>
        /// Returns 0.062 for MackTruss (the chord centre) and 0.04 for every other style.
        /// </summary>
        public static float SpineCenterDrop(Style style)
        {
            return style == Style.MackTruss ? -k_TrussChordY : spineDrop;
        }

        /// <summary>
        /// MackTruss reports the chord radius 0.006; other styles report half the box spine height,
        /// 0.015.
        /// </summary>
        public static float SpineHalfHeight(Style style)
        {
            return style == Style.MackTruss ? k_TrussChordRadius : spineHeight / 2f;
        }

        public static float SpineHalfWidth(Style style)
        {
            return style == Style.MackTruss ? k_TrussChordRadius : spineWidth / 2f;
        }

        /// <summary>Depth below the track line of each style's lowest surface.</summary>
        public static float Bottom(Style style)
        {
            // Gives IBox 0.026 and Wooden 0.038, which match the bottoms of their tie boxes.
            switch (style)
            {
                case Style.IBox: return IBoxTieBottom;
                case Style.Wooden: return 0.038f;
            }
            // MackTruss reaches 0.062 + 0.006 = 0.068 (the chord's underside); InvertedBM reaches
            // only the rail radius, because its spine sits above the track.
            switch (style)
            {
                case Style.MackTruss: return -k_TrussChordY + k_TrussChordRadius;
                case Style.InvertedBM: return railRadius;
            }
            // HalfPipe and BM both fall through to the box spine's underside, 0.04 + 0.015 =
            // 0.055.
            return spineDrop + spineHeight / 2f;
        }

        /// <summary>
        /// Records the curve's state in fields, samples its frames and hands them to the style
        /// builder.
        /// </summary>
        private void BuildChunk(int curve)
        {
            m_Builder.Submesh = TrackSlot;
            m_Curve = curve;
            m_Type = layout.CurveType(curve);
            m_CurveLength = layout.CurveLength(curve);
            // Keeps at least two rings so even a zero-length curve forms one segment.
            int rings = Mathf.Max(2, Mathf.CeilToInt(m_CurveLength * SegmentsPerMeter) + 1);
            var frames = new CoasterLayout.Frame[rings];
            // Dividing by rings - 1 puts the first frame at distance 0 and the last exactly at the
            // curve's end, so adjacent curves meet.
            for (int i = 0; i < rings; i++) frames[i] = FrameOnCurve(m_CurveLength * i / (rings - 1));

            switch (style)
            {
                case Style.HalfPipe: BuildHalfPipe(frames); break;
                case Style.BM: BuildBM(frames, 1f); break;
                case Style.InvertedBM: BuildBM(frames, -1f); break;
                case Style.Wooden: BuildWooden(frames); break;
                case Style.IBox: BuildIBox(frames); break;
                case Style.MackTruss: BuildMackTruss(frames); break;
            }
            // Leaves the builder on the track slot whichever slot the style builder ended on.
            m_Builder.Submesh = TrackSlot;
        }

        private CoasterLayout.Frame FrameOnCurve(float distance)
        {
            return layout.FrameOnCurve(m_Curve, distance);
        }

        /// <summary>
        /// Spreads items evenly, one at the centre of each equal step, so none lands on a curve
        /// joint. For a 0.23 m curve at 0.05 spacing: round(4.6) = 5 items, step 0.046, placed at
        /// 0.023, 0.069 and so on up to 0.207. Short curves still get one item.
        /// </summary>
        private void PlaceAlong(float spacing, Action<CoasterLayout.Frame> place)
        {
            int count = Mathf.Max(1, Mathf.RoundToInt(m_CurveLength / spacing));
            float step = m_CurveLength / count;
            for (int i = 0; i < count; i++) place(FrameOnCurve((i + 0.5f) * step));
        }

        // ------------------------------------------------------------ box-spine track

        private void BuildBM(CoasterLayout.Frame[] frames, float below)
        {
            // below = 1 puts the spine at -0.04 for BM; below = -1 lifts it to +0.04 for
            // InvertedBM.
            float halfGauge = railGauge / 2f, spineY = -below * spineDrop;
            var profile = new Vector2[railSides];
            for (int i = 0; i < railSides; i++)
            {
                float angle = 2f * Mathf.PI * i / railSides;
                profile[i] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * railRadius;
            }
            // The rails are smooth ten-sided tubes at x = ±0.035, and their normals radiate from
            // each tube's centre.
            SweepConvex(frames, Offset(profile, -halfGauge, 0), true);
            SweepConvex(frames, Offset(profile, halfGauge, 0), true);
            float hw = spineWidth / 2f, hh = spineHeight / 2f;
            // The spine is a 0.03 square box, shaded flat.
            SweepConvex(frames, Box(-hw, hw, spineY - hh, spineY + hh), false);
            PlaceAlong(tieSpacing, frame =>
            {
                for (int side = -1; side <= 1; side += 2)
                {
                    // Upright track ties from the rail centre; inverted track ties from a point
                    // nudged inward and upward from it.
                    var tieDirection = below > 0f
                        ? new Vector2(side * halfGauge, 0f)
                        : new Vector2(side * (halfGauge - 0.00385f), 0.00275f);
                    // Anchors the tie on the spine face toward the rails: y = -0.04 + 0.0135 =
                    // -0.0265 on BM and +0.0265 on InvertedBM.
                    var spineMount = new Vector2(side * hw * 0.8f, spineY + below * hh * 0.9f);
                    AddTiePlate(frame, tieDirection, spineMount);
                }
            });
            BuildSegmentDetails();
        }

        /// <summary>
        /// Half width of the cradle floor, where the bracket profile turns up the side.
        /// </summary>
        private static float CradleFloorHalfWidth
        {
            get { return 0.058f; }
        }

        /// <summary>
        /// Centre of the right side tube; the left tube mirrors it in x.
        /// </summary>
        private static Vector2 CradleTubeCenter
        {
            get { return new Vector2(cradleHalfWidth, 0.0362f); }
        }

        /// <summary>
        /// Lists the right half of a bracket outline as a polyline from the centreline out and up
        /// to the side tube. The bracket loop mirrors it for the left, and points 2 and 3 also set
        /// the guide strip's slope.
        /// </summary>
        private static Vector2[] CradleProfile()
        {
            float wide = cradleHalfWidth, tall = cradleHeight;
            Vector2 tube = CradleTubeCenter;
            return new[]
            {
                new Vector2(0f, k_CradleLegY),
                new Vector2(CradleFloorHalfWidth, k_CradleLegY),
                new Vector2(wide + 0.006f, tall * 0.35f),
                new Vector2(wide + 0.0085f, tall * 0.88f),
                new Vector2(tube.x + 0.00385f, tube.y)
            };
        }

        // ------------------------------------------------------ Mack cradle truss

        /// <summary>Two cradle rails over a round lower chord, with side tubes and guide strips,
        /// a bracket frame at every bay and diagonals from the rails down to the chord.</summary>
        private void BuildMackTruss(CoasterLayout.Frame[] frames)
        {
            // Builds the rails and side tubes as sweeps and the brackets and diagonals as separate
            // parts placed at each bay.
            Vector2[] profile = CradleProfile();
            float halfGauge = railGauge / 2f;
            // Two rectangular cradle rails at x = ±0.035, 0.008 wide, spanning y -0.019 to -0.014.
            for (int side = -1; side <= 1; side += 2)
            {
                float x = side * halfGauge;
                SweepConvex(frames,
                    Box(x - k_CradleRailHalfWidth, x + k_CradleRailHalfWidth, k_CradleFloorTop - k_CradleRailDepth, k_CradleFloorTop), false);
            }

            var chord = new Vector2[railSides];
            for (int i = 0; i < railSides; i++)
            {
                float angle = 2f * Mathf.PI * i / railSides;
                chord[i] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * k_TrussChordRadius;
            }
            // One round chord on the centreline at y = -0.062.
            SweepConvex(frames, Offset(chord, 0f, k_TrussChordY), true);

            var tube = new Vector2[railSides];
            for (int i = 0; i < railSides; i++)
            {
                float angle = 2f * Mathf.PI * i / railSides;
                tube[i] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * cradleTubeRadius;
            }
            // The guide strip is a thin parallelogram lying along the profile's sloping side. It
            // is pushed outward off that side by half a bracket thickness and is
            // k_CradleGuideStrip thick.
            Vector2 diagonal = (profile[3] - profile[2]).normalized;
            Vector2 endNormal = new Vector2(-diagonal.y, diagonal.x);
            Vector2 a = profile[2] + endNormal * k_CradleBracketHalf;
            Vector2 b = profile[3] + endNormal * k_CradleBracketHalf;
            Vector2 offset = endNormal * k_CradleGuideStrip;
            var guide = new[] { a, b, b + offset, a + offset };
            Vector2 tubeCenter = CradleTubeCenter;
            for (int side = -1; side <= 1; side += 2)
            {
                SweepConvex(frames, Offset(tube, side * tubeCenter.x, tubeCenter.y), true);
                if (side > 0) SweepConvex(frames, guide, false);
                else
                {
                    // Mirroring x flips the point order from counter-clockwise to clockwise, so
                    // the points are also reversed to keep the flat sweep's edge normals facing
                    // outward.
                    var leftGuide = new Vector2[guide.Length];
                    for (int i = 0; i < guide.Length; i++)
                    {
                        Vector2 p = guide[guide.Length - 1 - i];
                        leftGuide[i] = new Vector2(-p.x, p.y);
                    }
                    SweepConvex(frames, leftGuide, false);
                }
            }

            // Splits the curve into equal bays. A 0.3 m curve gives round(6.67) = 7 bays of about
            // 0.0429, with brackets at i = 0..7.
            int count = Mathf.Max(1, Mathf.RoundToInt(m_CurveLength / cradleBracketSpacing));
            float step = m_CurveLength / count;
            for (int i = 0; i <= count; i++)
            {
                // The closing bracket is drawn only at a capped end; otherwise the next curve's
                // first bracket stands at the same joint.
                if (i == count && !m_CapEnd) continue;
                var at = FrameOnCurve(i * step);
                for (int side = -1; side <= 1; side += 2)
                {
                    for (int p = 0; p + 1 < profile.Length; p++)
                    {
                        Vector2 a0 = profile[p], a1 = profile[p + 1];
                        // Each profile segment becomes a small plate, mirrored in x for the left
                        // side.
                        AddPlate(at, new Vector2(side * a0.x, a0.y), new Vector2(side * a1.x, a1.y),
                            k_CradleBracketHalf, 0.0016f);
                    }
                }
                // The final bracket has no bay after it, so it gets no diagonals.
                if (i == count) continue;
                var mid = FrameOnCurve((i + 0.5f) * step);
                var after = FrameOnCurve((i + 1) * step);
                // Each bay's diagonals meet at a node on the chord centre at mid-bay, forming a V
                // per side from the rail bottoms at y = -0.023.
                var node = mid.Offset(0f, k_TrussChordY);
                float bottomNode = -0.023f;
                for (int side = -1; side <= 1; side += 2)
                {
                    AddTube(at.Offset(side * halfGauge, bottomNode), node, k_TrussDiagonalRadius);
                    AddTube(node, after.Offset(side * halfGauge, bottomNode), k_TrussDiagonalRadius);
                }
            }
            BuildSegmentDetails();
        }

        /// <summary>
        /// Builds a six-faced solid bar along a to b in the frame's cross-section plane. Each end
        /// is extended by half of halfWidth so that neighbouring profile plates overlap at their
        /// corners. The bar is halfWidth thick on each side of the line and halfDepth along the
        /// track.
        /// </summary>
        private void AddPlate(CoasterLayout.Frame frame, Vector2 a, Vector2 b, float halfWidth, float halfDepth)
        {
            Vector3 P(Vector2 q) { return frame.Offset(q.x, q.y); }
            Vector2 slope = (b - a).normalized;
            a -= slope * halfWidth * 0.5f;
            b += slope * halfWidth * 0.5f;
            Vector2 thickness = new Vector2(-slope.y, slope.x) * halfWidth;
            Vector3 depth = frame.forward * halfDepth;
            Vector3 a0 = P(a - thickness), a1 = P(a + thickness), b0 = P(b - thickness), b1 = P(b + thickness);
            Vector3 inner = (frame.right * thickness.x + frame.up * thickness.y).normalized;
            Vector3 along = (frame.right * slope.x + frame.up * slope.y).normalized;
            m_Builder.AddFlatQuad(a1 - depth, b1 - depth, b1 + depth, a1 + depth, inner);
            m_Builder.AddFlatQuad(a0 - depth, b0 - depth, b0 + depth, a0 + depth, -inner);
            m_Builder.AddFlatQuad(a0 + depth, b0 + depth, b1 + depth, a1 + depth, frame.forward);
            m_Builder.AddFlatQuad(a0 - depth, b0 - depth, b1 - depth, a1 - depth, -frame.forward);
            m_Builder.AddFlatQuad(b0 - depth, b1 - depth, b1 + depth, b0 + depth, along);
            m_Builder.AddFlatQuad(a0 - depth, a1 - depth, a1 + depth, a0 + depth, -along);
        }

        /// <summary>
        /// Builds an open six-sided tube with no end caps. Segments shorter than 1e-5 are skipped
        /// to avoid normalising a zero axis.
        /// </summary>
        private void AddTube(Vector3 a, Vector3 b, float tubeRadius)
        {
            var axis = b - a;
            if (axis.sqrMagnitude < 1e-10f) return;
            axis.Normalize();
            // Picks a helper axis that is not nearly parallel to the tube so the cross product
            // stays well defined.
            var helper = Mathf.Abs(axis.y) < 0.9f ? Vector3.up : Vector3.right;
            var u = Vector3.Cross(axis, helper).normalized;
            var v = Vector3.Cross(axis, u);
            const int sides = 6;
            // Vertices alternate between end a and end b at each angle, so the quad indices below
            // assume the builder returns consecutive indices.
            int first = m_Builder.VertexCount;
            for (int i = 0; i < sides; i++)
            {
                float angle = 2f * Mathf.PI * i / sides;
                var normal = u * Mathf.Cos(angle) + v * Mathf.Sin(angle);
                m_Builder.AddVertex(a + normal * tubeRadius, normal);
                m_Builder.AddVertex(b + normal * tubeRadius, normal);
            }
            for (int i = 0; i < sides; i++)
            {
                int current = first + i * 2, next = first + ((i + 1) % sides) * 2;
                m_Builder.AddQuad(current, next, next + 1, current + 1,
                    m_Builder.GetNormal(current) + m_Builder.GetNormal(next));
            }
        }
        // ----------------------------------------------------------- Simplified I-beam

        private void BuildIBox(CoasterLayout.Frame[] frames)
        {
            // Each rail is an I-shaped stack: a head 0.011 wide from y -0.0045 to 0.0055, a web
            // 0.003 wide down to -0.019, and a flange 0.008 wide down to -0.022.
            float halfGauge = railGauge / 2f;
            float headBottom = -0.0045f, webBottom = -0.019f;
            for (int side = -1; side <= 1; side += 2)
            {
                float x = side * halfGauge;
                // Sets the web's centre at ±0.031, so its outer edge lines up with the head's
                // inner edge at ±0.0295.
                float innerX = side * (halfGauge - railRadius + iboxWeb / 2f);
                SweepConvex(frames, Box(x - railRadius, x + railRadius, headBottom, railRadius), false);
                SweepConvex(frames, Box(innerX - iboxWeb / 2f, innerX + iboxWeb / 2f, webBottom, headBottom), false);
                SweepConvex(frames, Box(innerX - k_CradleRailHalfWidth, innerX + k_CradleRailHalfWidth, -iboxDepth, webBottom), false);
            }
            // Each tie spans 0.037 to each side and y -0.026 to -0.022, just touching the flange
            // bottoms.
            float tieHalf = halfGauge + strapThickness;
            PlaceAlong(iboxTieSpacing, frame =>
                AddBox(frame, new Vector3(0f, -0.024f, 0f), new Vector3(tieHalf, strapThickness, iboxWeb)));
            BuildSegmentDetails();
        }

        // ----------------------------------------------------------------- Laminated wood

        private void BuildWooden(CoasterLayout.Frame[] frames)
        {
            // The 0.002 strap sits on top, with its top at railRadius, and the wood rail runs from
            // under it down to -WoodRailDepth.
            float halfGauge = railGauge / 2f, top = railRadius, strapBottom = top - strapThickness;
            // The strap spans y 0.0035 to 0.0055 and the wood rail spans -0.03 up to 0.0035, so
            // together they form one continuous stack.
            float strapHalf = strapWidth / 2f, railHalf = woodRailWidth / 2f;
            for (int side = -1; side <= 1; side += 2)
            {
                float x = side * halfGauge;
                // Straps and wood go to separate slots so they can take metal and wood materials.
                m_Builder.Submesh = StrapSlot;
                SweepConvex(frames, Box(x - strapHalf, x + strapHalf, strapBottom, top), false);
                m_Builder.Submesh = WoodSlot;
                SweepConvex(frames, Box(x - railHalf, x + railHalf, -WoodRailDepth, strapBottom), false);
            }
            m_Builder.Submesh = WoodSlot;
            // Ties 0.12 long spanning y -0.038 to -0.030 sit under the rails' bottom at -0.03;
            // their underside matches Bottom(Wooden).
            PlaceAlong(woodTieSpacing, frame => AddBox(frame,
                new Vector3(0f, -0.034f, 0f),
                new Vector3(WoodTieLength / 2f, 0.004f, tieThickness)));
            // Runs while the slot is still WoodSlot; BuildCatwalk itself switches to StrapSlot for
            // the handrails.
            BuildCatwalk(frames);
            BuildSegmentDetails();
            // Needed because BuildSegmentDetails does nothing for other segment types and
            // BuildCatwalk leaves StrapSlot set.
            m_Builder.Submesh = TrackSlot;
        }

        /// <summary>A level walkway on both sides of a wooden track, hung under the ties. When the
        /// track rolls, the walk on the rising side narrows and fades out over catwalkFadeAngle
        /// degrees of roll, while the walk on the falling side widens to stay clear of a rider's head.</summary>
        private void BuildCatwalk(CoasterLayout.Frame[] frames)
        {
            // Computes per-frame walk edges and visibility first, then sweeps the walk boxes and
            // handrails along roll-free level frames.
            int n = frames.Length;
            var level = new CoasterLayout.Frame[n];
            float[] leftLimit = new float[n], rightLimit = new float[n], leftVisible = new float[n], rightVisible = new float[n], sideInner = new float[n];
            float halfTie = WoodTieLength / 2f;
            float deckDrop = 0.038f;
            for (int i = 0; i < n; i++)
            {
                var frame = frames[i];
                // This horizontal axis across the track replaces frame.right so the walk stays
                // level; on vertical track it falls back to frame.right.
                var tangent = Vector3.Cross(Vector3.up, frame.forward);
                tangent = tangent.sqrMagnitude > 1e-6f ? tangent.normalized : frame.right;
                // Equals the sine of the bank angle and is positive when the right side dips, so
                // the right side is then the lower, widening one.
                float roll = Mathf.Clamp(-frame.right.y, -1f, 1f);
                float absRoll = Mathf.Abs(roll);
                // Gives 0 on level track and 1 from 20 degrees of bank onward. For roll 0.17
                // (about 9.8 degrees) t is about 0.49, and the smooth step gives about 0.485.
                float fade = Mathf.SmoothStep(0f, 1f, Mathf.Asin(absRoll) * Mathf.Rad2Deg / catwalkFadeAngle);
                float walk = halfTie + catwalkWalkWidth;
                // Widens the lower walk only once the head clearance exceeds 0.105: at full roll 1
                // it is 0.09 + 0.03 = 0.12, and at roll 0.5 it is 0.075, so the walk stays 0.105.
                float outerSide = Mathf.Max(walk, riderHeadHeight * absRoll + headClearance);
                // Horizontal half reach of a tie banked by this roll: 0.06 times the cosine of the
                // bank angle.
                float inner = halfTie * Mathf.Sqrt(1f - roll * roll);
                float innerSide = Mathf.Lerp(walk, inner, fade);
                rightLimit[i] = roll >= 0f ? outerSide : innerSide;
                leftLimit[i] = roll >= 0f ? innerSide : outerSide;
                rightVisible[i] = roll >= 0f ? 1f : 1f - fade;
                leftVisible[i] = roll >= 0f ? 1f - fade : 1f;
                // Starts the walk a catwalkGap inside the tie's reach so it overlaps the tie ends,
                // never crossing the centreline.
                sideInner[i] = Mathf.Max(0f, inner - catwalkGap);

                // Perpendicular to forward with no roll; on level track it is world up.
                Vector3 levelUp = Vector3.Cross(frame.forward, tangent);
                Vector3 deck = frame.position - frame.up * deckDrop;
                // Measures both tie-bottom ends along the level up axis and keeps the lower one,
                // so the walk hangs below whichever end dips. On flat track lowest = -0.038, and
                // the frame ends up 0.046 below the track.
                float lowest = Mathf.Min(Vector3.Dot(levelUp, deck + frame.right * halfTie - frame.position),
                                         Vector3.Dot(levelUp, deck - frame.right * halfTie - frame.position));
                level[i] = new CoasterLayout.Frame { position = frame.position + levelUp * (lowest - k_CatwalkTuck), forward = frame.forward, right = tangent, up = levelUp };
            }
            m_Builder.Submesh = WoodSlot;
            // Walk decks are 4 mm thick with their top on the level frame, reaching from the inner
            // edge out to the side's limit.
            SweepSections(level, i => Box(Mathf.Min(sideInner[i], rightLimit[i]), rightLimit[i], -0.004f, 0f), false);
            SweepSections(level, i => Box(-leftLimit[i], -Mathf.Min(sideInner[i], leftLimit[i]), -0.004f, 0f), false);

            // Handrails share the strap material.
            m_Builder.Submesh = StrapSlot;
            BuildHandrail(level, rightLimit, rightVisible, 1f);
            BuildHandrail(level, leftLimit, leftVisible, -1f);
        }

        /// <summary>A round top rail along each stretch where the walk is visible, carried by a post
        /// at every other frame and at the stretch's last frame.</summary>
        private void BuildHandrail(CoasterLayout.Frame[] level, float[] edge, float[] visibility, float side)
        {
            // Scans for runs of frames whose visibility exceeds 0.5. The extra pass at i == count
            // closes a run that reaches the last frame, and runs of a single frame are dropped.
            int count = level.Length;
            int run = -1;
            for (int i = 0; i <= count; i++)
            {
                bool open = i < count && visibility[i] > 0.5f;
                if (open && run < 0) run = i;
                if (!open && run >= 0)
                {
                    int last = i - 1;
                    if (last > run)
                    {
                        var span = new CoasterLayout.Frame[last - run + 1];
                        float[] edges = new float[span.Length];
                        for (int k = 0; k < span.Length; k++)
                        {
                            span[k] = level[run + k];
                            edges[k] = edge[run + k];
                        }
                        // Runs that stop inside the curve are capped, because the walk fades
                        // there. The curve's own cap flags are restored afterwards so later sweeps
                        // are unaffected.
                        bool capStart = m_CapStart, capEnd = m_CapEnd;
                        m_CapStart = run > 0 || capStart;
                        m_CapEnd = last < count - 1 || capEnd;
                        SweepSections(span, k => RailSection(side * edges[k], handrailHeight), true);
                        m_CapStart = capStart;
                        m_CapEnd = capEnd;
                        // Posts go on even frames, plus the last frame when the span length is
                        // even: 5 frames get posts at 0, 2 and 4, while 6 frames get posts at 0,
                        // 2, 4 and 5.
                        for (int k = 0; k < span.Length; k += 2) AddPost(span[k], side * edges[k], handrailHeight);
                        if ((span.Length - 1) % 2 != 0) AddPost(span[span.Length - 1], side * edges[span.Length - 1], handrailHeight);
                    }
                    run = -1;
                }
            }
        }

        /// <summary>
        /// A hexagon of radius 0.0015 centred at (x, height); its points run counter-clockwise as
        /// the smooth sweep needs.
        /// </summary>
        private static Vector2[] RailSection(float x, float height)
        {
            var points = new Vector2[6];
            for (int i = 0; i < points.Length; i++)
            {
                float angle = 2f * Mathf.PI * i / points.Length;
                points[i] = new Vector2(x + Mathf.Cos(angle) * k_CradleGuideStrip, height + Mathf.Sin(angle) * k_CradleGuideStrip);
            }
            return points;
        }

        /// <summary>
        /// A 2 mm square post standing from the walk surface up to the rail height.
        /// </summary>
        private void AddPost(CoasterLayout.Frame frame, float x, float height)
        {
            AddBox(frame, new Vector3(x, height * 0.5f, 0f), new Vector3(0.001f, height * 0.5f, 0.001f));
        }

        /// <summary>
        /// Points run counter-clockwise (bottom-left, bottom-right, top-right, top-left), which
        /// makes the flat sweep's edge normals face outward.
        /// </summary>
        private static Vector2[] Box(float left, float right, float bottom, float top)
        {
            return new[] { new Vector2(left, bottom), new Vector2(right, bottom), new Vector2(right, top), new Vector2(left, top) };
        }

        // ----------------------------------------------------- per-segment detail (varies by type)

        /// <summary>Adds the detail that marks a segment's type: a chain on a lift, brake units,
        /// drive tires or launch motors.</summary>
        private void BuildSegmentDetails()
        {
            // Any other type string adds no detail.
            switch (m_Type)
            {
                case "ChainLift": BuildChain(); break;
                case "Brakes": BuildBrakes(); break;
                case "FrictionWheels": BuildTires(); break;
                case "Launch": BuildMotors(); break;
            }
            m_Builder.Submesh = TrackSlot;
        }

        /// <summary>
        /// Surface that details sit on: the wood rail bottom at -0.03, IBox flange bottom at
        /// -0.022, cradle floor top at -0.014, InvertedBM spine underside at 0.025, and for any
        /// other style the spine top at -0.025.
        /// </summary>
        private float SpineTop
        {
            get
            {
                if (style == Style.Wooden) return -WoodRailDepth;
                if (style == Style.IBox) return -iboxDepth;
                if (style == Style.MackTruss) return k_CradleFloorTop;
                if (style == Style.InvertedBM) return spineDrop - spineHeight / 2f;
                return -spineDrop + spineHeight / 2f;
            }
        }

        private float DetailUp
        {
            // Flips the stacking direction on InvertedBM so details grow down from the spine's
            // underside toward the rails.
            get { return style == Style.InvertedBM ? -1f : 1f; }
        }

        /// <summary>A chain along the top of the spine: link plates with small pin blocks between them.</summary>
        private void BuildChain()
        {
            m_Builder.Submesh = ChainSlot;
            float spineTop = SpineTop;
            float up = DetailUp;
            // Link plates 0.012 wide and 0.0202 long about every 0.02, with pin blocks about every
            // 0.007 that overlap the plates' upper part.
            PlaceAlong(0.02f, frame => AddBox(frame, new Vector3(0f, spineTop + up * 0.0015f, 0f), new Vector3(0.006f, 0.0015f, 0.0101f)));
            PlaceAlong(0.007f, frame => AddBox(frame, new Vector3(0f, spineTop + up * 0.0038f, 0f), new Vector3(0.0018f, 0.0012f, 0.0025f)));
        }

        /// <summary>Brake units along the spine: a base plate with a pair of fins standing on it.</summary>
        private void BuildBrakes()
        {
            m_Builder.Submesh = BrakeSlot;
            float spineTop = SpineTop;
            float up = DetailUp;
            PlaceAlong(0.09f, frame =>
            {
                // Base plate 0.012 by 0.003 by 0.07, with two fins 0.009 tall at x = ±0.003 rising
                // from its top.
                AddBox(frame, new Vector3(0f, spineTop + up * 0.0015f, 0f), new Vector3(0.006f, 0.0015f, 0.035f));
                for (int side = -1; side <= 1; side += 2) AddBox(frame, new Vector3(side * iboxWeb, spineTop + up * 0.0075f, 0f),
                    new Vector3(0.001f, 0.0045f, 0.033f));
            });
        }

        /// <summary>Drive tires on small mounts along a FrictionWheels run.</summary>
        private void BuildTires()
        {
            m_Builder.Submesh = TireSlot;
            float spineTop = SpineTop;
            float up = DetailUp;
            PlaceAlong(0.022f, frame =>
            {
                // The wheel's centre sits one radius above SpineTop, so the tread just touches the
                // spine; its width is 0.006.
                AddWheel(frame, new Vector2(0f, spineTop + up * 0.0075f), 0.0075f, iboxWeb);
                AddBox(frame, new Vector3(0f, spineTop + up * 0.001f, 0f), new Vector3(0.006f, 0.001f, 0.006f));
            });
        }

        /// <summary>Pairs of motor plates along the spine on a Launch (linear motor) run.</summary>
        private void BuildMotors()
        {
            m_Builder.Submesh = MotorSlot;
            float spineTop = SpineTop;
            float up = DetailUp;
            PlaceAlong(0.03f, frame =>
            {
                // Two plates 0.0024 thick and 0.013 tall at x = ±0.0035, each 0.028 long along the
                // track.
                for (int side = -1; side <= 1; side += 2) AddBox(frame, new Vector3(side * 0.0035f,
                    spineTop + up * 0.0065f, 0f), new Vector3(0.0012f, 0.0065f, 0.014f));
            });
        }

        /// <summary>
        /// center.x and center.y go through the frame's Offset and center.z moves along forward.
        /// half gives the half extents on the frame's right, up and forward axes, and each face
        /// gets its own flat normal.
        /// </summary>
        private void AddBox(CoasterLayout.Frame frame, Vector3 center, Vector3 half)
        {
            Vector3 c = frame.Offset(center.x, center.y) + frame.forward * center.z;
            Vector3 rightAxis = frame.right * half.x, upAxis = frame.up * half.y, forwardAxis = frame.forward * half.z;
            m_Builder.AddFlatQuad(c + rightAxis - upAxis - forwardAxis, c + rightAxis + upAxis - forwardAxis,
                                  c + rightAxis + upAxis + forwardAxis, c + rightAxis - upAxis + forwardAxis, frame.right);
            m_Builder.AddFlatQuad(c - rightAxis - upAxis - forwardAxis, c - rightAxis + upAxis - forwardAxis,
                                  c - rightAxis + upAxis + forwardAxis, c - rightAxis - upAxis + forwardAxis, -frame.right);
            m_Builder.AddFlatQuad(c - rightAxis + upAxis - forwardAxis, c + rightAxis + upAxis - forwardAxis,
                                  c + rightAxis + upAxis + forwardAxis, c - rightAxis + upAxis + forwardAxis, frame.up);
            m_Builder.AddFlatQuad(c - rightAxis - upAxis - forwardAxis, c + rightAxis - upAxis - forwardAxis,
                                  c + rightAxis - upAxis + forwardAxis, c - rightAxis - upAxis + forwardAxis, -frame.up);
            m_Builder.AddFlatQuad(c - rightAxis - upAxis + forwardAxis, c + rightAxis - upAxis + forwardAxis,
                                  c + rightAxis + upAxis + forwardAxis, c - rightAxis + upAxis + forwardAxis, frame.forward);
            m_Builder.AddFlatQuad(c - rightAxis - upAxis - forwardAxis, c + rightAxis - upAxis - forwardAxis,
                                  c + rightAxis + upAxis - forwardAxis, c - rightAxis + upAxis - forwardAxis, -frame.forward);
        }

        /// <summary>A wheel with its axle across the track: a round tread and two flat side discs.</summary>
        private void AddWheel(CoasterLayout.Frame frame, Vector2 center, float wheelRadius, float halfWidth)
        {
            // The axle runs along frame.right and the tread circles in the up-forward plane; each
            // angle adds an inner and outer vertex pair.
            Vector3 c = frame.Offset(center.x, center.y);
            int first = -1;
            for (int i = 0; i < railSides; i++)
            {
                float angle = 2f * Mathf.PI * i / railSides;
                Vector3 outward = frame.up * Mathf.Cos(angle) + frame.forward * Mathf.Sin(angle);
                int a = m_Builder.AddVertex(c + outward * wheelRadius - frame.right * halfWidth, outward);
                m_Builder.AddVertex(c + outward * wheelRadius + frame.right * halfWidth, outward);
                if (first < 0) first = a;
            }
            for (int i = 0; i < railSides; i++)
            {
                // Relies on the pairs added above having consecutive indices from first.
                int a = first + i * 2, b = first + ((i + 1) % railSides) * 2;
                m_Builder.AddQuad(a, b, b + 1, a + 1, m_Builder.GetNormal(a) + m_Builder.GetNormal(b));
            }
            // Each side disc is a triangle fan from a hub vertex with its own flat normal, so the
            // discs shade apart from the tread.
            for (int side = -1; side <= 1; side += 2)
            {
                var normal = frame.right * side;
                int hub = m_Builder.AddVertex(c + normal * halfWidth, normal);
                int start = -1, previous = -1;
                for (int i = 0; i < railSides; i++)
                {
                    float angle = 2f * Mathf.PI * i / railSides;
                    Vector3 outward = frame.up * Mathf.Cos(angle) + frame.forward * Mathf.Sin(angle);
                    int v = m_Builder.AddVertex(c + outward * wheelRadius + normal * halfWidth, normal);
                    if (previous >= 0) m_Builder.AddTriangle(hub, previous, v, normal);
                    else start = v;
                    previous = v;
                }
                m_Builder.AddTriangle(hub, previous, start, normal);
            }
        }

        /// <summary>
        /// Returns a new shifted array, so a shared profile such as the rail circle can be reused
        /// for both sides.
        /// </summary>
        private static Vector2[] Offset(Vector2[] points, float x, float y)
        {
            var result = new Vector2[points.Length];
            for (int i = 0; i < points.Length; i++) result[i] = points[i] + new Vector2(x, y);
            return result;
        }

        /// <summary>Sweeps a constant section along every frame. If <paramref name="smooth"/> is
        /// true the normals point out from the section's centre; otherwise each side of the
        /// section is shaded flat.</summary>
        private void SweepConvex(CoasterLayout.Frame[] frames, Vector2[] section, bool smooth)
        {
            // Passes the same section for every frame.
            SweepSections(frames, i => section, smooth);
        }

        /// <summary>Sweeps a cross section that may change from frame to frame; every section needs
        /// the same number of points. Open ends get flat caps.</summary>
        private void SweepSections(CoasterLayout.Frame[] frames, Func<int, Vector2[]> sectionAt, bool smooth)
        {
            // Smooth mode shares one vertex per section point per frame and addresses them as
            // first + frame * sides + point, so it assumes consecutive indices. Flat mode adds a
            // separate two-vertex strip for each section edge so that each edge carries its own
            // normal.
            int sides = sectionAt(0).Length;
            if (smooth)
            {
                int first = -1;
                for (int f = 0; f < frames.Length; f++)
                {
                    var section = sectionAt(f);
                    var center = Center(section);
                    for (int i = 0; i < sides; i++)
                    {
                        // Radial normals from the centroid suit round sections such as the rails
                        // and tubes.
                        var n = (section[i] - center).normalized;
                        int index = m_Builder.AddVertex(frames[f].Offset(section[i].x, section[i].y), frames[f].right * n.x + frames[f].up * n.y);
                        if (first < 0) first = index;
                    }
                }
                for (int f = 0; f < frames.Length - 1; f++)
                    for (int i = 0; i < sides; i++)
                    {
                        int j = (i + 1) % sides;
                        int a = first + f * sides + i, b = first + f * sides + j;
                        int c = first + (f + 1) * sides + j, d = first + (f + 1) * sides + i;
                        m_Builder.AddQuad(a, b, c, d, m_Builder.GetNormal(a) + m_Builder.GetNormal(c));
                    }
            }
            else
            {
                for (int i = 0; i < sides; i++)
                {
                    int first = -1;
                    for (int f = 0; f < frames.Length; f++)
                    {
                        var section = sectionAt(f);
                        var a = section[i];
                        var b = section[(i + 1) % sides];
                        var chord = b - a;
                        // The right-hand perpendicular of each edge points outward only for
                        // counter-clockwise sections, which is why Box and the mirrored guide keep
                        // that order.
                        var normal = new Vector2(chord.y, -chord.x).normalized;
                        var world = frames[f].right * normal.x + frames[f].up * normal.y;
                        int first0 = m_Builder.AddVertex(frames[f].Offset(a.x, a.y), world);
                        m_Builder.AddVertex(frames[f].Offset(b.x, b.y), world);
                        if (first < 0) first = first0;
                    }
                    for (int f = 0; f < frames.Length - 1; f++)
                    {
                        // Each frame adds two vertices per edge strip, so the next frame's pair is
                        // a + 2 and a + 3.
                        int a = first + f * 2;
                        m_Builder.AddQuad(a, a + 1, a + 3, a + 2,
                            m_Builder.GetNormal(a) + m_Builder.GetNormal(a + 2));
                    }
                }
            }
            // Caps are triangle fans from the centroid, which cover a section fully only when it
            // is convex, as every section passed here is.
            if (m_CapStart)
            {
                var section = sectionAt(0);
                var center = Center(section);
                AddSectionCap(frames[0], section, center, -frames[0].forward);
            }
            if (m_CapEnd)
            {
                var section = sectionAt(frames.Length - 1);
                var center = Center(section);
                var frame = frames[frames.Length - 1];
                AddSectionCap(frame, section, center, frame.forward);
            }
        }

        private static Vector2 Center(Vector2[] section)
        {
            var center = Vector2.zero;
            foreach (var point in section) center += point;
            return center / section.Length;
        }

        /// <summary>
        /// Cap vertices are added fresh with the cap normal, so the cap shades flat instead of
        /// sharing the sweep's side normals.
        /// </summary>
        private void AddSectionCap(CoasterLayout.Frame frame, Vector2[] section, Vector2 center, Vector3 normal)
        {
            int centerVertex = m_Builder.AddVertex(frame.Offset(center.x, center.y), normal);
            int first = -1, previous = -1;
            foreach (var point in section)
            {
                int vertex = m_Builder.AddVertex(frame.Offset(point.x, point.y), normal);
                if (previous >= 0) m_Builder.AddTriangle(centerVertex, previous, vertex, normal);
                else first = vertex;
                previous = vertex;
            }
            m_Builder.AddTriangle(centerVertex, previous, first, normal);
        }

        /// <summary>A flat tie plate from a rail to the spine at one track frame.</summary>
        private void AddTiePlate(CoasterLayout.Frame frame, Vector2 a, Vector2 b)
        {
            Vector2 slope = (b - a).normalized;
            Vector2 thickness = new Vector2(-slope.y, slope.x) * tieWidth / 2f;
            Vector3 depth = frame.forward * (tieThickness / 2f);
            Vector3 a0 = frame.Offset(a.x - thickness.x, a.y - thickness.y);
            Vector3 a1 = frame.Offset(a.x + thickness.x, a.y + thickness.y);
            Vector3 b0 = frame.Offset(b.x - thickness.x, b.y - thickness.y);
            Vector3 b1 = frame.Offset(b.x + thickness.x, b.y + thickness.y);
            Vector3 inner = (frame.right * thickness.x + frame.up * thickness.y).normalized;
            Vector3 along = (frame.right * slope.x + frame.up * slope.y).normalized;
            m_Builder.AddFlatQuad(a0 + depth, a1 + depth, b1 + depth, b0 + depth, frame.forward);
            m_Builder.AddFlatQuad(a0 - depth, a1 - depth, b1 - depth, b0 - depth, -frame.forward);
            m_Builder.AddFlatQuad(a1 - depth, a1 + depth, b1 + depth, b1 - depth, inner);
            m_Builder.AddFlatQuad(a0 - depth, a0 + depth, b0 + depth, b0 - depth, -inner);
            m_Builder.AddFlatQuad(b0 - depth, b0 + depth, b1 + depth, b1 - depth, along);
            m_Builder.AddFlatQuad(a0 - depth, a0 + depth, a1 + depth, a1 - depth, -along);
        }

        // -------------------------------------------------------------------- half pipe

        private void BuildHalfPipe(CoasterLayout.Frame[] frames)
        {
            // The trough has an outer and an inner shell of 13 arc points per ring, plus lips
            // along its two edges and ring-shaped end caps.
            int rings = frames.Length, arcPoints = arcSegments + 1;
            float innerRadius = Mathf.Max(0.001f, radius - thickness), below = openSideDown ? 1f : -1f;
            var directions = new Vector3[rings * arcPoints];
            for (int r = 0; r < rings; r++)
                for (int i = 0; i < arcPoints; i++)
                {
                    float angle = Mathf.PI * i / arcSegments;
                    // With below = -1, i = 0 points along +right, i = 6 points straight down and i
                    // = 12 points along -right.
                    directions[r * arcPoints + i] = frames[r].right * Mathf.Cos(angle) + frames[r].up * (below * Mathf.Sin(angle));
                }
            int outer = AddSurface(frames, directions, arcPoints, radius, 1f);
            // The inner shell's normals are flipped so they face into the trough.
            int inner = AddSurface(frames, directions, arcPoints, innerRadius, -1f);
            StitchSurface(outer, rings, arcPoints, directions, 1f);
            StitchSurface(inner, rings, arcPoints, directions, -1f);
            for (int r = 0; r < rings - 1; r++)
            {
                // Lips face up, using the two rings' averaged up direction.
                Vector3 normal = (frames[r].up + frames[r + 1].up) * -below;
                for (int i = 0; i < 2; i++)
                {
                    // Only the first and last arc points form the trough's edges.
                    int a = i == 0 ? 0 : arcSegments;
                    var d0 = directions[r * arcPoints + a];
                    var d1 = directions[(r + 1) * arcPoints + a];
                    m_Builder.AddFlatQuad(frames[r].position + d0 * radius, frames[r + 1].position + d1 * radius,
                                          frames[r + 1].position + d1 * innerRadius, frames[r].position + d0 * innerRadius,
                                          normal.normalized);
                }
            }
            // A cap is drawn only at an open end, as a band of quads between the outer and inner
            // radii.
            if (m_CapStart) AddHalfPipeCap(frames[0].position, directions, 0, arcPoints, innerRadius, -frames[0].forward);
            if (m_CapEnd) AddHalfPipeCap(frames[rings - 1].position, directions, (rings - 1) * arcPoints, arcPoints, innerRadius, frames[rings - 1].forward);
            BuildSegmentDetails();
        }

        /// <summary>
        /// Adds one vertex per ring per arc point and returns the first index; StitchSurface relies
        /// on these indices being consecutive.
        /// </summary>
        private int AddSurface(CoasterLayout.Frame[] frames, Vector3[] directions, int arcPoints, float surfaceRadius, float normalSign)
        {
            int first = -1;
            for (int r = 0; r < frames.Length; r++)
                for (int i = 0; i < arcPoints; i++)
                {
                    var direction = directions[r * arcPoints + i];
                    int vertex = m_Builder.AddVertex(frames[r].position + direction * surfaceRadius, direction * normalSign);
                    if (first < 0) first = vertex;
                }
            return first;
        }

        /// <summary>
        /// Joins each arc step to the same step on the next ring, arcPoints indices later, using
        /// the sign that matches AddSurface.
        /// </summary>
        private void StitchSurface(int start, int rings, int arcPoints, Vector3[] directions, float normalSign)
        {
            for (int r = 0; r < rings - 1; r++)
                for (int i = 0; i < arcPoints - 1; i++)
                {
                    int a = start + r * arcPoints + i;
                    m_Builder.AddQuad(a, a + 1, a + arcPoints + 1, a + arcPoints,
                        (directions[r * arcPoints + i] + directions[r * arcPoints + i + 1]) * normalSign);
                }
        }

        /// <summary>
        /// Fills the ring between the two radii at one end of the trough with one flat quad per arc
        /// step.
        /// </summary>
        private void AddHalfPipeCap(Vector3 center, Vector3[] directions, int offset, int arcPoints, float innerRadius, Vector3 normal)
        {
            for (int i = 0; i < arcPoints - 1; i++)
                m_Builder.AddFlatQuad(center + directions[offset + i] * radius,
                                      center + directions[offset + i + 1] * radius,
                                      center + directions[offset + i + 1] * innerRadius,
                                      center + directions[offset + i] * innerRadius, normal);
        }
    }
}
