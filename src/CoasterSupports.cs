/*
 * Builds one mesh of ground supports for a coaster layout: steel columns for most steel track, or
 * bents (timber posts, or steel members on chain-lift curves when SteelLift is set) for wooden
 * track and when woodenBents is set. Build samples the track once into a grid of frames keyed by
 * 0.1 m cells. It then runs Generate for every curve into a shared mesh builder. Every proposed
 * member is tested by IsClear against the sampled envelope boxes and dropped or moved if it would
 * cross the track. For bents, Build repeats with a larger thinning factor until the triangle count
 * fits the budget. Generate and GenerateBents set the per-curve flags m_CurveSteel, m_SteelBents
 * and m_BentNumber before the placement and bracing methods read them, so those calls must keep
 * that order.
 */
using System.Collections.Generic;
using UnityEngine;

namespace IxraTia
{
    /// Ground supports for roller coasters. Steel track stands on columns
    /// placed at a fixed spacing, hung under the spine or, where the track is
    /// in the way, set out beside it on an arm.
    ///
    /// Wooden track gets a timber bent every 0.095 m instead: posts at the
    /// spine's sides and centre under a ledger, tied together by girts and
    /// crossed braces.
    ///
    /// Hybrid coasters keep the same bents, but their chain-lift sections
    /// get steel members instead.
    ///
    /// Where wooden track turns over, the bents stand beside it on walls of
    /// posts set just outside the track's envelope.
    public partial class CoasterSupports
    {
        /// <summary>
        /// Submesh indices for the builder, which is created with SlotCount submeshes; each member
        /// is written into whichever slot was last assigned to Submesh, so every add is preceded by
        /// setting it.
        /// </summary>
        public const int SteelSlot = 0;
        public const int ConcreteSlot = 1;
        public const int WoodSlot = 2;
        public const int SlotCount = 3;

        /// <summary>
        /// Half-extents of the box around each track sample, in that sample's right/up/forward
        /// frame, that no member may cross; the inverted set replaces these when the style is
        /// InvertedBM, where the box reaches 0.17 below the sample and only 0.018 above.
        /// </summary>
        const float envelopeHalfWidth = 0.075f;
        const float envelopeBelow = 0.028f;
        const float envelopeAbove = 0.14f;
        const float invertedEnvelopeHalfWidth = 0.09f;
        const float invertedEnvelopeBelow = 0.17f;
        const float invertedEnvelopeAbove = 0.018f;
        /// <summary>
        /// Distance between track samples; it also widens the clearance search radius and the
        /// along-track band in EffectiveGroundAt, and FinishBent keeps girts this far under the
        /// lowest post top.
        /// </summary>
        const float sampleSpacing = 0.03f;
        /// <summary>
        /// Columns stand at global track distances (n + 0.5) * 0.55, so each curve takes the ones
        /// whose distance falls inside it.
        /// </summary>
        const float columnSpacing = 0.55f;
        /// <summary>
        /// RadiusAt grows the column radius by 0.006 per unit of drop from 0.009 up to the 0.016
        /// cap, reached at a drop of about 1.17.
        /// </summary>
        const float columnRadius = 0.009f;
        const float columnRadiusPerMeter = 0.006f;
        const float maxColumnRadius = 0.016f;
        const int columnSides = 10;
        const float sideOffset = 0.13f;
        const float minColumnHeight = 0.015f;
        const float columnBraceSize = 0.006f;
        /// <summary>
        /// Corner-brace limits are in degrees, as returned by Vector3.Angle: under 6 degrees of
        /// turn no brace is added, and the reach saturates at 35.
        /// </summary>
        const float cornerBraceThreshold = 6;
        const float cornerBraceMaxTurn = 35;
        const float cornerBraceReach = 0.3f;
        const float cornerBraceHeightRatio = 0.6f;
        /// <summary>
        /// Bent spacing before thinning; Spacing multiplies it by m_Thin.
        /// </summary>
        const float bentSpacing = 0.095f;
        const float postSize = 0.012f;
        const float braceSize = 0.008f;
        const float ledgerSize = 0.01f;
        const float ledgerOverhang = 0.012f;
        const float girtSpacing = 0.085f;
        /// <summary>
        /// Outer posts lean out so their feet sit 0.16 of the post's height away from the top's
        /// vertical.
        /// </summary>
        const float batter = 0.16f;
        /// <summary>
        /// TryReach steps an outer post's arm out in 0.015 increments up to 0.4 before giving up.
        /// </summary>
        const float maxArmReach = 0.4f;
        const float armStep = 0.015f;
        const float trussDepth = 0.04f;
        const float trussPanel = 0.04f;
        const float towerSpacing = 0.55f;
        const float towerBatter = 0.12f;
        /// <summary>
        /// A frame whose up vector has a y component of at least 0.5 counts as upright; below that
        /// a bent needs reaching arms or a wall.
        /// </summary>
        const float k_UprightBents = 0.5f;
        const float k_BracketGap = 0.004f;
        /// <summary>
        /// Cell size of the sample grid used by every clearance and ground query.
        /// </summary>
        const float k_Cell = 0.1f;
        /// <summary>
        /// Frame margins tried in order, narrowest first, by MakeFrame.
        /// </summary>
        static readonly float[] k_FrameMargins = { 0.01f, 0.02f, 0.035f };
        /// <summary>
        /// Spacing of the points at which the track is tested for being overturned; curves shorter
        /// than this get no supports at all.
        /// </summary>
        const float k_WallStep = 0.02f;
        /// <summary>
        /// A wall whose track points spread more than 0.1 across its normal is not built.
        /// </summary>
        const float k_MaxWallSpread = 0.1f;
        /// <summary>
        /// Steel track whose forward vector has |y| above 0.8 may fall back to MakeBackArms when no
        /// frame fits.
        /// </summary>
        const float k_SteepTrack = 0.8f;

        /// <summary>
        /// One bent's posts, indexed 0 = left of the spine, 1 = centre, 2 = right; has marks a
        /// placed post, full one whose foot is on the real ground, and levels holds ascending girt
        /// heights shared with BraceBent and BraceBetween.
        /// </summary>
        class Bent
        {
            public readonly bool[] has = new bool[3];
            public readonly bool[] full = new bool[3];
            public readonly Vector3[] tops = new Vector3[3];
            public readonly Vector3[] bottoms = new Vector3[3];
            public List<float> levels = new List<float>();
        }

        /// <summary>
        /// A vertical post wall: origin is the run's horizontal centroid at y = 0, along and normal
        /// are horizontal unit axes, uMin and uMax bound the wall along its axis, offsets are the
        /// signed normal distances of its two post lines, and points are the run's sampled track
        /// positions.
        /// </summary>
        class Wall
        {
            public Vector3 origin, along, normal;
            public float uMin, uMax;
            public readonly float[] offsets = new float[2];
            public float lowestTrack = float.MaxValue;
            public readonly List<Vector3> points = new List<Vector3>();
        }

        /// <summary>
        /// Where a column ended up, kept so AddCornerBrace can hang its extra leg off it.
        /// </summary>
        struct ColumnPlacement
        {
            public Vector3 bottom, top;
            public float radius;
        }
        enum SupportStyle { None, SteelColumns, WoodenBents }

        struct Sample
        {
            public Vector3 position, forward, right, up;
        }

        /// <summary>
        /// Shared state: samples and grid are filled once in Build and read by every clearance
        /// test; builder, m_Thin and m_Blocked change per pass; the remaining flags change per
        /// curve.
        /// </summary>
        readonly CoasterLayout m_Src;
        readonly CoasterTrackMesh.Style style;
        readonly bool woodenBents;
        readonly bool steelLift;
        readonly System.Func<Vector3, float> groundAt;
        readonly System.Func<Vector3, bool> forbidden;
        readonly List<Sample> m_Samples = new List<Sample>();
        /// <summary>
        /// Maps a packed cell key to the indices of samples whose positions fall in that cell.
        /// </summary>
        readonly Dictionary<long, List<int>> m_Grid = new Dictionary<long, List<int>>();
        readonly CoasterMeshBuilder m_Builder = new CoasterMeshBuilder(SlotCount);
        float m_GroundY;
        /// <summary>
        /// Thinning factor for bents, starting at 1 and raised by Build up to 12 when the mesh is
        /// too large.
        /// </summary>
        float m_Thin = 1;
        bool m_SteelBents, m_CurveSteel;
        /// <summary>
        /// m_Blocked counts members rejected for clearance and is reset each pass; m_BentNumber is
        /// the current bent's index in its curve, read by BraceBetween to alternate diagonals.
        /// </summary>
        int m_Blocked, m_BentNumber;
        /// <summary>
        /// Bents spread linearly with thinning but girts only by its square root: at m_Thin 4 the
        /// bent spacing is 0.38 and the girt spacing 0.17.
        /// </summary>
        float Spacing { get { return bentSpacing * m_Thin; } }
        float Girt { get { return girtSpacing * Mathf.Sqrt(m_Thin); } }

        CoasterSupports(CoasterLayout layout, System.Func<Vector3, float> groundAt,
            System.Func<Vector3, bool> forbidden)
        {
            m_Src = layout;
            style = layout.Style;
            woodenBents = layout.Type == "Hybrid";
            steelLift = layout.SteelLift;
            this.groundAt = groundAt;
            // A null forbidden test is replaced by one that forbids nothing, so later calls need
            // no null check.
            this.forbidden = forbidden ?? (p => false);
        }

        /// <summary>
        /// Builds the whole support mesh with at most 6 passes: each pass clears the builder and
        /// regenerates every curve. Only bent styles are thinned. When triangles exceed
        /// maxTriangles, m_Thin is multiplied by their ratio clamped to 1.3..4, capped at 12.
        /// Example: 400000 triangles gives m_Thin 1.6; a following 300000 gives ratio 1.2, clamped
        /// to 1.3, so 2.08. The last pass's mesh is returned even if still over budget.
        /// </summary>
        public static Mesh Build(CoasterLayout layout, System.Func<Vector3, float> groundAt,
            System.Func<Vector3, bool> forbidden, int maxTriangles = 250000)
        {
            var builder = new CoasterSupports(layout, groundAt, forbidden);
            // The ground height at the station exit is the base of the girt grid, so girt lines in
            // every bent and wall fall at the same heights and BraceBetween can pair them.
            builder.m_GroundY = groundAt(layout.StationExit / CoasterLayout.Scale);
            // Samples depend only on the track, so they are built once before the passes rather
            // than per pass.
            builder.BuildSamples();
            for (int pass = 0; pass < 6; pass++)
            {
                builder.m_Builder.Clear();
                builder.m_Blocked = 0;
                for (int i = 0; i < layout.CurveCount; i++) builder.Generate(i);
                int triangles = builder.m_Builder.TriangleCount;
                if (triangles <= maxTriangles || builder.Style != SupportStyle.WoodenBents
                    || builder.m_Thin >= 12) break;
                builder.m_Thin = Mathf.Min(12,
                    builder.m_Thin * Mathf.Clamp(triangles / (float)maxTriangles, 1.3f, 4));
            }
            return builder.m_Builder.ToMesh(layout.Name + " supports");
        }

        SupportStyle Style
        {
            get
            {
                // Anything not Wooden-style uses steel columns unless woodenBents is set; Wooden
                // style always uses bents.
                bool steel = style != CoasterTrackMesh.Style.Wooden && !woodenBents;
                return steel ? SupportStyle.SteelColumns : SupportStyle.WoodenBents;
            }
        }

        float GroundAt(Vector3 point) { return groundAt(point); }

        // Where a post would come down onto track below it, its footing
        // rides above that track's clearance instead.
        float EffectiveGroundAt(Vector3 point)
        {
            float height = GroundAt(point);
            int cx = Mathf.FloorToInt(point.x / k_Cell), cz = Mathf.FloorToInt(point.z / k_Cell);
            const float band = 0.06f;
            float halfWidth = EnvelopeHalfWidth + band;
            for (int x = -2; x <= 2; x++)
            for (int z = -2; z <= 2; z++)
            {
                // Same packing as CellKey, applied to cell indices already computed.
                long key = (long)(cx + x) << 32 ^ (uint)(cz + z);
                if (!m_Grid.TryGetValue(key, out var list)) continue;
                foreach (var index in list)
                {
                    var sample = m_Samples[index];
                    var flat = new Vector3(sample.forward.x, 0, sample.forward.z);
                    if (flat.sqrMagnitude < 1e-6f) continue;
                    flat.Normalize();
                    var across = new Vector3(flat.z, 0, -flat.x);
                    Vector3 delta = point - sample.position;
                    float sideways = delta.x * across.x + delta.z * across.z;
                    float along = delta.x * flat.x + delta.z * flat.z;
                    if (Mathf.Abs(sideways) > halfWidth
                        || Mathf.Abs(along) > sampleSpacing + band) continue;
                    float surface = sample.position.y + HeadchopperClearance;
                    // Requiring surface < point.y keeps track above the post's top from lifting
                    // its footing.
                    if (surface > height && surface < point.y) height = surface;
                }
            }
            return height;
        }

        // Where beams meet the spine, given the style's shape.
        float LedgerTop
        {
            get
            {
                if (style == CoasterTrackMesh.Style.Wooden) return 0.038f;
                if (style == CoasterTrackMesh.Style.IBox) return CoasterTrackMesh.IBoxTieBottom;
                return CoasterTrackMesh.SpineCenterDrop(style)
                    + CoasterTrackMesh.SpineHalfHeight(style);
            }
        }

        bool SteelTrack { get { return style != CoasterTrackMesh.Style.Wooden; } }

        int BentSlot { get { return m_SteelBents ? SteelSlot : WoodSlot; } }

        /// <summary>
        /// A chain-lift curve and the curve right after it get steel members, and only when the
        /// layout asks for a steel lift.
        /// </summary>
        bool SteelCurve(int curve)
        {
            if (!steelLift) return false;
            if (m_Src.CurveType(curve) == "ChainLift") return true;
            return curve > 0 && m_Src.CurveType(curve - 1) == "ChainLift";
        }

        bool Inverted { get { return style == CoasterTrackMesh.Style.InvertedBM; } }
        float EnvelopeHalfWidth { get { return Inverted ? invertedEnvelopeHalfWidth : envelopeHalfWidth; } }
        float EnvelopeBelow { get { return Inverted ? invertedEnvelopeBelow : envelopeBelow; } }
        float EnvelopeAbove { get { return Inverted ? invertedEnvelopeAbove : envelopeAbove; } }
        /// <summary>
        /// Clearance kept above track beneath a post's footing: the envelope's height plus 0.0381.
        /// </summary>
        float HeadchopperClearance { get { return EnvelopeAbove + 0.0381f; } }

        // One sample every 3 cm along each curve covers the track's envelope.
        void BuildSamples()
        {
            for (int i = 0; i < m_Src.CurveCount; i++)
            {
                if (m_Src.IsGap(i)) continue;
                float length = m_Src.CurveLength(i);
                int subdiv = Mathf.Max(1, Mathf.CeilToInt(length / sampleSpacing));
                for (int k = 0; k <= subdiv; k++)
                {
                    var frame = m_Src.FrameOnCurve(i, length * k / subdiv);
                    int index = m_Samples.Count;
                    m_Samples.Add(new Sample { position = frame.position, forward = frame.forward,
                        right = frame.right, up = frame.up });
                    long key = CellKey(frame.position.x, frame.position.z);
                    if (!m_Grid.TryGetValue(key, out var list)) m_Grid[key] = list = new List<int>();
                    list.Add(index);
                }
            }
        }

        /// <summary>
        /// Floors x and z into 0.1 cells; cz is cast to uint so a negative value fills only the low
        /// 32 bits instead of sign-extending over cx, which is shifted into the high half.
        /// </summary>
        static long CellKey(float x, float z)
        {
            long cx = Mathf.FloorToInt(x / k_Cell), cz = Mathf.FloorToInt(z / k_Cell);
            return cx << 32 ^ (uint)cz;
        }

        bool IsClear(Vector3 a, Vector3 b, float radius)
        {
            return IsClear(a, b, radius, EnvelopeAbove);
        }

        /// <summary>
        /// Tests segment a-b against the envelope box of every sample near it. The search bound cap
        /// is the envelope cross-section's diagonal plus the member radius plus sample spacing; it
        /// widens the segment's xz bounds to pick grid cells. Each box is grown by the radius on
        /// every side. Along the track its half-length is 0.015, half the sample spacing, so
        /// consecutive boxes abut. aboveOverride sets the box's top and also enters the cap through
        /// below. The first hit returns false.
        /// </summary>
        bool IsClear(Vector3 a, Vector3 b, float radius, float aboveOverride)
        {
            float below = Mathf.Max(aboveOverride, EnvelopeBelow);
            float cap = Mathf.Sqrt(EnvelopeHalfWidth * EnvelopeHalfWidth + below * below)
                + radius + sampleSpacing;
            int x0 = Mathf.FloorToInt((Mathf.Min(a.x, b.x) - cap) / k_Cell);
            int x1 = Mathf.FloorToInt((Mathf.Max(a.x, b.x) + cap) / k_Cell);
            int z0 = Mathf.FloorToInt((Mathf.Min(a.z, b.z) - cap) / k_Cell);
            int z1 = Mathf.FloorToInt((Mathf.Max(a.z, b.z) + cap) / k_Cell);
            float hw = 0.015f + radius;
            float halfWidth = EnvelopeHalfWidth + radius;
            float below2 = EnvelopeBelow + radius, above = aboveOverride + radius;
            for (int x = x0; x <= x1; x++)
            for (int z = z0; z <= z1; z++)
            {
                long key = (long)x << 32 ^ (uint)z;
                if (!m_Grid.TryGetValue(key, out var list)) continue;
                foreach (var index in list)
                {
                    var sample = m_Samples[index];
                    // Offsets from the sample are projected on its right, up and forward axes, so
                    // the box test runs in the sample's own frame.
                    var ra = a - sample.position;
                    var rb = b - sample.position;
                    // The segment must not pass through the envelope box of
                    // any sample, taken in that sample's frame.
                    var ca = new Vector3(Vector3.Dot(ra, sample.right), Vector3.Dot(ra, sample.up), Vector3.Dot(ra, sample.forward));
                    var cb = new Vector3(Vector3.Dot(rb, sample.right), Vector3.Dot(rb, sample.up), Vector3.Dot(rb, sample.forward));
                    if (SegmentHitsBox(ca, cb,
                        new Vector3(-halfWidth, -below2, -hw), new Vector3(halfWidth, above, hw)))
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Slab test: clips the parameter range [0, 1] of a + t·(b − a) against each axis's pair of
        /// planes, and reports a hit when some range survives all three. An axis along which the
        /// segment does not move only checks that a lies between that axis's planes. Touching a
        /// face counts as a hit because the comparisons are strict.
        /// </summary>
        static bool SegmentHitsBox(Vector3 a, Vector3 b, Vector3 min, Vector3 max)
        {
            float t0 = 0, t1 = 1;
            var d = b - a;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-9f)
                {
                    if (a[i] < min[i] || a[i] > max[i]) return false;
                }
                else
                {
                    float u0 = (min[i] - a[i]) / d[i], u1 = (max[i] - a[i]) / d[i];
                    if (u0 > u1) { var v = u0; u0 = u1; u1 = v; }
                    t0 = Mathf.Max(t0, u0);
                    t1 = Mathf.Min(t1, u1);
                    if (t0 > t1) return false;
                }
            }
            return true;
        }

        // Supports for one curve; the first curve and gaps get none.
        void Generate(int curve)
        {
            m_SteelBents = false;
            m_CurveSteel = SteelCurve(curve);
            m_Builder.Submesh = SteelSlot;
            if (curve == 0 || m_Src.IsGap(curve)) return;
            float start = m_Src.CurveStart(curve), length = m_Src.CurveLength(curve);
            if (length < k_WallStep) return;
            if (Style == SupportStyle.SteelColumns)
            {
                GenerateColumns(start, length, m_Builder);
                return;
            }
            GenerateBents(curve, m_Builder);
        }

        /// <summary>
        /// first is the smallest n with (n + 0.5)·0.55 at or after start, and last is exclusive. A
        /// column exactly at a curve's end therefore belongs to the next curve only. Example: start
        /// 1.0 and length 1.2 give first = ceil(1.318) = 2 and last = ceil(3.5) = 4. That places
        /// columns at 1.375 and 1.925.
        /// </summary>
        void GenerateColumns(float start, float length, CoasterMeshBuilder builder)
        {
            int first = Mathf.CeilToInt(start / columnSpacing - 0.5f);
            int last = Mathf.CeilToInt((start + length) / columnSpacing - 0.5f);
            for (int n = first; n < last; n++)
                PlaceColumn((n + 0.5f) * columnSpacing, builder,
                    CoasterTrackMesh.SpineCenterDrop(style), CoasterTrackMesh.SpineHalfHeight(style),
                    CoasterTrackMesh.SpineHalfWidth(style));
        }

        /// <summary>
        /// side points from the track toward the spine: down for normal track, up for InvertedBM.
        /// When that direction points mostly downward (y below −0.25), candidate 0, a column
        /// straight under the spine, is tried first. Otherwise candidates 1 to 4 start on the side
        /// whose right vector does not rise. They alternate sides, 1 and 2 at sideOffset and 3 and
        /// 4 at 1.8 times it. m_Blocked counts only a failed first candidate.
        /// </summary>
        void PlaceColumn(float t, CoasterMeshBuilder builder, float spineDrop,
            float spineHalfHeight, float spineHalfWidth)
        {
            bool inverted = Inverted;
            var frame = m_Src.FrameAt(t);
            Vector3 side = inverted ? frame.up : -frame.up;
            Vector3 spine = frame.position + side * spineDrop;
            bool headchopper = side.y < -0.25f;
            float lateralSign = frame.right.y <= 0 ? 1 : -1;
            bool placed = false;
            ColumnPlacement placement = default;
            for (int candidate = headchopper ? 0 : 1; candidate < 5 && !placed; candidate++)
            {
                if (candidate == 0)
                    placed = TryColumnUnder(frame, spine, side, spineHalfHeight, builder, out placement);
                else if (inverted)
                {
                    float sign = candidate % 2 == 1 ? lateralSign : -lateralSign;
                    float reach = candidate <= 2 ? sideOffset : sideOffset * 1.8f;
                    placed = TryColumnOver(frame, spine, side, spineHalfWidth, spineHalfHeight,
                        sign, reach, builder, out placement);
                }
                else
                    placed = TryColumnBeside(frame, spine, spineHalfWidth,
                        candidate % 2 == 1 ? lateralSign : -lateralSign,
                        candidate <= 2 ? sideOffset : sideOffset * 1.8f, builder, out placement);
                if (!placed && candidate == (headchopper ? 0 : 1)) m_Blocked++;
            }
            // TryColumnUnder reports success without a column when the drop is too short; its
            // radius then stays 0, which is what skips the brace here.
            if (placed && placement.radius > 0) AddCornerBrace(builder, t, placement);
        }

        float RadiusAt(float height)
        {
            return Mathf.Min(maxColumnRadius, columnRadius + Mathf.Max(0, height) * columnRadiusPerMeter);
        }

        /// <summary>
        /// Measures the heading change over half a column spacing (0.275) before and after the
        /// column. Under 6 degrees no brace is added. The leg runs along the negated horizontal
        /// second difference, which points away from the bend's centre, and falls back to the
        /// opposite direction. Reach grows from 0.15 at 6 degrees to 0.3 at 35, capped at 0.6 of
        /// the column's height. Example: a 20.5-degree bend gives 0.225, and a 0.3-tall column caps
        /// that at 0.18.
        /// </summary>
        void AddCornerBrace(CoasterMeshBuilder builder, float t, ColumnPlacement column)
        {
            float offset = Mathf.Max(columnSpacing / 2, 0.05f);
            var before = m_Src.FrameAt(t - offset);
            var after = m_Src.FrameAt(t + offset);
            var here = m_Src.FrameAt(t);
            var heading = new Vector3(before.forward.x, 0, before.forward.z);
            var ahead = new Vector3(after.forward.x, 0, after.forward.z);
            if (heading.sqrMagnitude < 1e-6f || ahead.sqrMagnitude < 1e-6f) return;
            float bend = Vector3.Angle(heading.normalized, ahead.normalized);
            if (bend < cornerBraceThreshold) return;
            var bulge = before.position + after.position - 2 * here.position;
            var horizontal = new Vector3(bulge.x, 0, bulge.z);
            if (horizontal.sqrMagnitude < 1e-8f) return;
            var inward = -horizontal.normalized;
            float reach = Mathf.Min(
                Mathf.Lerp(cornerBraceReach / 2, cornerBraceReach,
                    Mathf.InverseLerp(cornerBraceThreshold, cornerBraceMaxTurn, bend)),
                (column.top.y - column.bottom.y) * cornerBraceHeightRatio);
            // The leg meets the column at 92% of its height and is 85% as thick.
            Vector3 floor = Vector3.Lerp(column.bottom, column.top, 0.92f);
            float radius = column.radius * 0.85f;
            if (!TryAddLeg(builder, floor, column.bottom, inward, reach, radius))
                TryAddLeg(builder, floor, column.bottom, -inward, reach, radius);
        }

        /// <summary>
        /// The leg's foot is the ground under the column's foot moved by reach along direction; the
        /// leg is rejected if that foot is forbidden or the leg crosses the track. On success a tie
        /// joins the midpoint of the column below the leg's top to the leg's midpoint. That tie is
        /// still subject to TryBeam's clearance test and counted as blocked if it fails.
        /// </summary>
        bool TryAddLeg(CoasterMeshBuilder builder, Vector3 legTop, Vector3 columnBottom,
            Vector3 direction, float reach, float radius)
        {
            Vector3 end = columnBottom + direction * reach;
            Vector3 legBottom = new Vector3(end.x, GroundAt(end), end.z);
            if (forbidden(legBottom) || !IsClear(legTop, legBottom, radius)) return false;
            AddColumn(builder, legBottom, legTop, radius);
            TryBeam(builder, Vector3.Lerp(columnBottom, legTop, 0.5f),
                Vector3.Lerp(legBottom, legTop, 0.5f), Vector3.up, columnBraceSize);
            return true;
        }

        // The usual support: a bracket under the spine and a column running
        // straight down from it to the ground.
        bool TryColumnUnder(CoasterLayout.Frame frame, Vector3 spine, Vector3 back,
            float spineHalfHeight, CoasterMeshBuilder builder, out ColumnPlacement placement)
        {
            // The hanger block sits just past the spine along back, and the column's top one more
            // bracket gap beyond it.
            placement = default;
            Vector3 hanger = spine + back * (spineHalfHeight + k_BracketGap);
            Vector3 ledger = hanger + back * k_BracketGap;
            float ground = GroundAt(ledger);
            float drop = ledger.y - ground;
            // Too short a drop counts as placed with no geometry, so PlaceColumn neither tries the
            // side candidates nor counts the spot as blocked.
            if (drop < minColumnHeight) return true;
            Vector3 bottom = new Vector3(ledger.x, ground, ledger.z);
            float radius = RadiusAt(drop);
            if (forbidden(bottom)
                || !IsClear(ledger, bottom + Vector3.up * ledgerSize, radius)) return false;
            builder.Submesh = SteelSlot;
            AddBox(builder, hanger, frame.right, frame.up, frame.forward,
                new Vector3(0.017f, k_BracketGap, 0.013f));
            AddColumn(builder, bottom, ledger, radius);
            placement = new ColumnPlacement { bottom = bottom, top = ledger, radius = radius };
            return true;
        }

        // The fallback beside the spine: an arm out to one side and a column
        // down from its end.
        bool TryColumnBeside(CoasterLayout.Frame frame, Vector3 spine, float spineHalfWidth,
            float side, float reach, CoasterMeshBuilder builder, out ColumnPlacement placement)
        {
            // The arm runs along the horizontal part of the frame's right vector on the chosen
            // side; when that part is shorter than 0.2 the track is banked too far for an arm and
            // this candidate fails.
            placement = default;
            Vector3 right = frame.right * side;
            var lateral = new Vector3(right.x, 0, right.z);
            if (lateral.sqrMagnitude < 0.04f) return false;
            lateral.Normalize();
            Vector3 hanger = spine + right * (spineHalfWidth + k_BracketGap);
            Vector3 ledger = hanger + lateral * reach;
            float ground = GroundAt(ledger);
            float drop = ledger.y - ground;
            // Unlike the column under the spine, a short drop here is a failure, so PlaceColumn
            // moves on to the next candidate.
            if (drop < minColumnHeight) return false;
            Vector3 bottom = new Vector3(ledger.x, ground, ledger.z);
            float radius = RadiusAt(drop);
            // The arm is tested with radius 0.007 from ledgerSize past the hanger, and the column
            // separately from the arm's end down to just above the ground.
            if (forbidden(bottom) || !IsClear(hanger + lateral * ledgerSize, ledger, 0.007f)
                || !IsClear(ledger, bottom + Vector3.up * ledgerSize, radius)) return false;
            builder.Submesh = SteelSlot;
            AddBox(builder, hanger, frame.up, right, frame.forward,
                new Vector3(maxColumnRadius, k_BracketGap, 0.012f));
            AddBeam(builder, hanger, ledger + lateral * radius * 0.5f, postSize, postSize, Vector3.up);
            // The column's top rises columnBraceSize above the arm so the two overlap.
            Vector3 top = ledger + Vector3.up * columnBraceSize;
            AddColumn(builder, bottom, top, radius);
            placement = new ColumnPlacement { bottom = bottom, top = top, radius = radius };
            return true;
        }

        // Over an inverted spine, a bracket reaches out to one side and a
        // column runs down from its end to the ground.
        bool TryColumnOver(CoasterLayout.Frame frame, Vector3 spine, Vector3 back,
            float spineHalfWidth, float spineHalfHeight, float side, float reach,
            CoasterMeshBuilder builder, out ColumnPlacement placement)
        {
            placement = default;
            var lateral = frame.right * side;
            lateral = new Vector3(lateral.x, 0, lateral.z);
            if (lateral.sqrMagnitude < 0.04f) // Track on its side: only the first side tries the back direction.
            {
                lateral = new Vector3(back.x, 0, back.z);
                if (side != 1 || lateral.sqrMagnitude < 0.04f) return false;
            }
            lateral.Normalize();
            Vector3 hanger = spine + back * (spineHalfHeight + k_BracketGap);
            Vector3 ledger = hanger + back * ledgerSize;
            Vector3 bottom = ledger + lateral * reach;
            float ground = GroundAt(bottom);
            float drop = bottom.y - ground;
            if (drop < minColumnHeight) return false;
            Vector3 foot = new Vector3(bottom.x, ground, bottom.z);
            float radius = RadiusAt(drop);
            if (forbidden(foot) || !IsClear(ledger, bottom, 0.007f)
                || !IsClear(bottom, foot + Vector3.up * ledgerSize, radius)) return false;
            // overhang is 1 when the arm runs across the spine and 0 when it runs along back. The
            // arm then starts a spine half-width back across the spine, or right at the ledger.
            float overhang = 1 - Mathf.Abs(Vector3.Dot(lateral, back));
            builder.Submesh = SteelSlot;
            AddBox(builder, hanger, frame.right, back, frame.forward,
                new Vector3(0.017f, k_BracketGap, 0.013f));
            AddBeam(builder, ledger - lateral * (spineHalfWidth * overhang), bottom + lateral * radius * 0.5f, postSize, postSize, Vector3.up);
            Vector3 top = bottom + Vector3.up * columnBraceSize;
            AddColumn(builder, foot, top, radius);
            placement = new ColumnPlacement { bottom = foot, top = top, radius = radius };
            return true;
        }

        /// <summary>
        /// Shaft, then a collar 1.45 times wider between 0.008 and 0.011 above the foot, both
        /// steel, then a concrete footing 1.9 times wider from 0.002 below to 0.008 above the foot.
        /// </summary>
        void AddColumn(CoasterMeshBuilder builder, Vector3 bottom, Vector3 top, float radius)
        {
            builder.Submesh = SteelSlot;
            AddCylinder(builder, bottom, top, radius, columnSides, true);
            // A wider collar just above the footing.
            AddCylinder(builder, bottom + Vector3.up * braceSize, bottom + Vector3.up * 0.011f, radius * 1.45f, columnSides, true);
            builder.Submesh = ConcreteSlot;
            AddCylinder(builder, bottom - Vector3.up * 0.002f, bottom + Vector3.up * braceSize,
                radius * 1.9f, columnSides, true);
        }

        // ---------------- Wooden bents ----------------

        static List<int> ActivePosts(Bent bent)
        {
            // Indices of placed posts in ascending order, so neighbouring entries are the posts
            // that girts join.
            var posts = new List<int>(3);
            for (int i = 0; i < 3; i++) if (bent.has[i]) posts.Add(i);
            return posts;
        }

        /// <summary>
        /// Steel curves go to GenerateTruss. Otherwise count = round(length / Spacing), at least 1,
        /// and bents sit at the centres of equal cells, half a cell in from each end. Example:
        /// length 0.5 with Spacing 0.095 gives 5 bents 0.1 apart, starting 0.05 in. Each bent is
        /// braced internally, then tied to the previous one. A null bent breaks the chain, so no
        /// ties span a missing bent.
        /// </summary>
        void GenerateBents(int curve, CoasterMeshBuilder builder)
        {
            m_SteelBents = m_CurveSteel;
            if (m_SteelBents) { GenerateTruss(curve, builder); return; }
            float start = m_Src.CurveStart(curve), length = m_Src.CurveLength(curve);
            int count = Mathf.Max(1, Mathf.RoundToInt(length / Spacing));
            float spacing = length / count;
            Bent previous = null;
            // The previous curve's last bent is rebuilt with a null builder, which adds no
            // geometry, so the first bent here can be tied back to it. The conditions and the
            // placement formula mirror the ones under which that curve would have made bents
            // itself.
            if (curve > 1 && m_Src.CurveLength(curve - 1) >= k_WallStep
                && !SteelCurve(curve - 1) && !m_Src.IsGap(curve - 1))
            {
                float previousStart = m_Src.CurveStart(curve - 1), previousLength = m_Src.CurveLength(curve - 1);
                int previousCount = Mathf.Max(1, Mathf.RoundToInt(previousLength / Spacing));
                float lastBent = previousStart + (previousCount - 0.5f) * (previousLength / previousCount);
                previous = MakeBent(m_Src.FrameAt(lastBent), lastBent, null);
            }
            for (int i = 0; i < count; i++)
            {
                float distance = start + (i + 0.5f) * spacing;
                var frame = m_Src.FrameAt(distance);
                var bent = MakeBent(frame, distance, builder);
                if (bent == null) { previous = null; continue; }
                m_BentNumber = i;
                BraceBent(builder, bent, frame.forward);
                if (previous != null) BraceBetween(builder, previous, bent);
                previous = bent;
            }
            // Wall-step points inside [start, start + length). The 1e-4 keeps a point exactly at
            // start in this curve and one exactly at the end out. Example: start 0.1 and length
            // 0.05 give indices 5 to 7, the points at 0.10, 0.12 and 0.14.
            int minIndex = Mathf.CeilToInt(start / k_WallStep - 1e-4f);
            int maxIndex = Mathf.CeilToInt((start + length) / k_WallStep - 1e-4f) - 1;
            for (int index = Mathf.Max(minIndex, 0); index <= maxIndex; index++)
            {
                if (SteelTrack || UprightAt(index)) continue;
                // Only the first overturned point of each run starts a wall, so one overturned run
                // gets one wall even though FindWall scans the whole run.
                if (index > 0 && !UprightAt(index - 1)) continue;
                if (FindWall(index * k_WallStep, out var wall)) BuildWall(builder, wall);
            }
        }

        bool UprightAt(int g)
        {
            // Gaps count as upright, so overturned runs always end at a gap.
            return m_Src.InGap(g * k_WallStep) || m_Src.FrameAt(g * k_WallStep).up.y >= k_UprightBents;
        }

        // The wall beside a run of overturned track: the run's points are
        // fitted with a vertical plane by their horizontal principal axis,
        // and the two post lines are set just outside the envelope on
        // either side of it.
        bool FindWall(float distance, out Wall wall)
        {
            // If the given point is upright, only the next point is tried.
            wall = null;
            int end = Mathf.FloorToInt(m_Src.Length / k_WallStep);
            int index = Mathf.Clamp(Mathf.FloorToInt(distance / k_WallStep + 1e-4f), 0, end);
            if (UprightAt(index))
            {
                if (index >= end || UprightAt(index + 1)) return false;
                index++;
            }
            // The run grows both ways while points stay overturned; the points kept add one
            // upright neighbour at each end.
            int first = index, last = index;
            while (first > 0 && !UprightAt(first - 1)) first--;
            while (last < end && !UprightAt(last + 1)) last++;
            wall = new Wall();
            float lowest = 1;
            var centroid = Vector3.zero;
            Vector3 facing = Vector3.forward;
            for (int i = Mathf.Max(0, first - 1); i <= Mathf.Min(end, last + 1); i++)
            {
                var frame = m_Src.FrameAt(i * k_WallStep);
                if (i == first) facing = frame.forward;
                lowest = Mathf.Min(lowest, frame.up.y);
                wall.points.Add(frame.position);
                wall.lowestTrack = Mathf.Min(wall.lowestTrack, frame.position.y);
                centroid += frame.position;
            }
            // lowest starts at 1, so a run that only banks between 0 and k_UprightBents gets no
            // wall.
            if (lowest >= 0) return false; // A run that never turns over needs no wall.
            centroid /= wall.points.Count;
            float xx = 0, zz = 0, xz = 0;
            foreach (var point in wall.points)
            {
                xx += (point.x - centroid.x) * (point.x - centroid.x);
                zz += (point.z - centroid.z) * (point.z - centroid.z);
                xz += (point.x - centroid.x) * (point.z - centroid.z);
            }
            // Principal axis of the points' horizontal scatter: half the angle of (2·xz, xx − zz).
            // Points spread only along x give xz = zz = 0, so angle 0 and along = (1, 0, 0). A run
            // with almost no horizontal spread uses the first run point's heading instead. A
            // vertical heading leaves that too short, which fails.
            float angle = 0.5f * Mathf.Atan2(2 * xz, xx - zz);
            wall.along = xx + zz > 1e-5f
                ? new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle))
                : new Vector3(facing.x, 0, facing.z).normalized;
            if (wall.along.sqrMagnitude < 0.5f) return false;
            wall.normal = Vector3.Cross(Vector3.up, wall.along);
            wall.origin = new Vector3(centroid.x, 0, centroid.z);
            float lo = float.MaxValue, hi = float.MinValue;
            wall.uMin = float.MaxValue;
            wall.uMax = float.MinValue;
            foreach (var point in wall.points)
            {
                float side = Vector3.Dot(point - wall.origin, wall.normal);
                float u = Vector3.Dot(point - wall.origin, wall.along);
                lo = Mathf.Min(lo, side);
                hi = Mathf.Max(hi, side);
                wall.uMin = Mathf.Min(wall.uMin, u);
                wall.uMax = Mathf.Max(wall.uMax, u);
            }
            // Track further along that passes within the wall's span widens it too.
            for (int i = Mathf.Max(0, first - 25); i <= Mathf.Min(end, last + 25); i++)
            {
                if (i >= first - 1 && i <= last + 1) continue;
                var p = m_Src.FrameAt(i * k_WallStep).position;
                float u = Vector3.Dot(p - wall.origin, wall.along);
                if (u < wall.uMin - ledgerOverhang || u > wall.uMax + ledgerOverhang) continue;
                float side = Vector3.Dot(p - wall.origin, wall.normal);
                lo = Mathf.Min(lo, side);
                hi = Mathf.Max(hi, side);
            }
            if (hi - lo > k_MaxWallSpread) return false;
            // Each post line stands the envelope half-width plus ledger overhang plus ledger size
            // outside the outermost point: 0.097 for normal track.
            float margin = EnvelopeHalfWidth + ledgerOverhang + ledgerSize;
            wall.offsets[0] = lo - margin;
            wall.offsets[1] = hi + margin;
            wall.uMin -= ledgerOverhang;
            wall.uMax += ledgerOverhang;
            return true;
        }

        /// <summary>
        /// Divides the wall into ceil(length / Spacing) equal panels and tries a post at each of
        /// the panels + 1 stations on both lines. Each post's top is 0.035 above the highest run
        /// point within 0.75 panel along the wall, and stations with no such point are skipped. A
        /// post goes straight to the ground when that drop is clear; otherwise TryPost may end it
        /// on a girt line. Each line gets girts and crossed diagonals, and the two lines are tied
        /// at each station.
        /// </summary>
        void BuildWall(CoasterMeshBuilder builder, Wall wall)
        {
            int panels = Mathf.Max(1, Mathf.CeilToInt((wall.uMax - wall.uMin) / Spacing));
            float panel = (wall.uMax - wall.uMin) / panels;
            var tops = new Vector3[2, panels + 1];
            var bottoms = new Vector3[2, panels + 1];
            var has = new bool[2, panels + 1];
            float floor = m_GroundY + Girt * cornerBraceHeightRatio;
            for (int post = 0; post < 2; post++)
            {
                for (int i = 0; i <= panels; i++)
                {
                    float u = wall.uMin + i * panel;
                    float topY = float.MinValue;
                    foreach (var point in wall.points)
                        if (Mathf.Abs(Vector3.Dot(point - wall.origin, wall.along) - u) <= panel * 0.75f)
                            topY = Mathf.Max(topY, point.y + 0.035f);
                    if (topY == float.MinValue) continue;
                    var top = wall.origin + wall.along * u + wall.normal
                        * wall.offsets[post];
                    top.y = topY;
                    var bottom = new Vector3(top.x, GroundAt(top), top.z);
                    // A straight drop counts as full only when it is longer than ledgerSize, its
                    // foot is not forbidden and it clears the track.
                    bool full = top.y - bottom.y > ledgerSize && !forbidden(bottom)
                        && IsClear(top, bottom, 0.006f);
                    if (!full && !(TryPost(top, Vector3.zero, out bottom, out full)
                        && IsClear(top, bottom, 0.006f))) continue;
                    has[post, i] = true;
                    tops[post, i] = top;
                    bottoms[post, i] = bottom;
                    if (full) AddPost(builder, top, bottom, wall.along);
                    else AddPostMember(builder, top, bottom, wall.along);
                }
                // Set after the posts because AddPost leaves the builder on the concrete slot.
                builder.Submesh = BentSlot;
                for (int line = 0; line < panels; line++)
                {
                    if (!has[post, line] || !has[post, line + 1]) continue;
                    float lineBottom = Mathf.Max(bottoms[post, line].y, bottoms[post, line + 1].y);
                    float lineTop = Mathf.Min(tops[post, line].y, tops[post, line + 1].y)
                        - ledgerSize;
                    Vector3 startX = Vector3.zero, endX = Vector3.zero;
                    bool anyWebbing = false;
                    // Girts lie on the grid floor + k·Girt, the first one at least 0.3 Girt above
                    // the higher foot. Example: ground 0 and Girt 0.085 put floor at 0.051. With a
                    // foot at 0.2 this gives ceil(2.003) = 3, so the first girt is at 0.306.
                    float firstLine = floor + Mathf.Ceil(
                        (lineBottom + Girt * cornerBraceReach - floor) / Girt - 0.05f) * Girt;
                    for (float y = firstLine; y < lineTop; y += Girt)
                    {
                        Vector3 a = PostAt(tops[post, line], bottoms[post, line], y);
                        Vector3 b = PostAt(tops[post, line + 1], bottoms[post, line + 1], y);
                        TryBeam(builder, a, b, Vector3.up);
                        if (anyWebbing) // Crossed diagonals between two girt lines.
                        {
                            TryBeam(builder, startX, b, wall.normal);
                            TryBeam(builder, endX, a, wall.normal);
                        }
                        startX = a;
                        endX = b;
                        anyWebbing = true;
                    }
                    // The top chord is always added; the last pair of diagonals runs from the
                    // highest girt up to the tops.
                    TryBeam(builder, tops[post, line], tops[post, line + 1], Vector3.up);
                    if (anyWebbing)
                    {
                        TryBeam(builder, startX, tops[post, line + 1], wall.normal);
                        TryBeam(builder, endX, tops[post, line], wall.normal);
                    }
                }
            }
            for (int i = 0; i <= panels; i++)
            {
                if (!has[0, i] || !has[1, i]) continue;
                float bottomY = Mathf.Max(bottoms[0, i].y, bottoms[1, i].y);
                // Ties between the two lines stay 0.05 below the run's lowest track point. They go
                // through AddBeam directly, so a blocked tie is skipped without counting in
                // m_Blocked.
                float topY = Mathf.Min(wall.lowestTrack - 0.05f, Mathf.Min(tops[0, i].y, tops[1, i].y));
                float firstLine = floor + Mathf.Ceil(
                    (bottomY + Girt * cornerBraceReach - floor) / Girt - 0.05f) * Girt;
                for (float y = firstLine; y < topY; y += Girt)
                {
                    Vector3 a = PostAt(tops[0, i], bottoms[0, i], y);
                    Vector3 b = PostAt(tops[1, i], bottoms[1, i], y);
                    if (IsClear(a, b, k_BracketGap))
                        AddBeam(builder, a, b, braceSize, braceSize, Vector3.up);
                }
            }
        }

        // A bent under one point of the track: a ledger under the spine and
        // up to three posts down from it. On overturned track the outer
        // posts reach out to where they can stand, or the bent rests on a
        // wall beside the track.
        Bent MakeBent(CoasterLayout.Frame frame, float distance, CoasterMeshBuilder builder)
        {
            // A null builder makes a dry run: the bent's geometry is computed and returned, but
            // nothing is added to the mesh.
            float top = LedgerTop;
            var across = Vector3.Cross(Vector3.up, frame.forward);
            across = across.sqrMagnitude > 1e-6f ? across.normalized : frame.right;
            var bent = new Bent();
            bool upright = frame.up.y >= k_UprightBents;
            if (SteelTrack)
            {
                var built = MakeFrame(frame, distance, builder);
                // On steel track the frame is tried first; only when none fits and the track is
                // steeper than k_SteepTrack is the back-arm bent tried.
                return built != null || Mathf.Abs(frame.forward.y) <= k_SteepTrack
                    ? built : MakeBackArms(frame, builder);
            }
            var up = frame.up;
            // The ledger centre sits LedgerTop plus half a ledger below the track along its up
            // vector; posts stand 0.06 either side of it, and the ledger reaches 0.012 past each.
            var center = frame.position - frame.up * (top + ledgerSize / 2);
            float width = 0.06f;
            var half = frame.right * (width + ledgerOverhang);
            if (center.y - GroundAt(center) < ledgerOverhang) return null;
            if (builder != null)
            {
                builder.Submesh = BentSlot;
                AddBeam(builder, center - half, center + half, 0.012f, ledgerSize, up);
            }
            var topLine = center - up * 0.005f;
            bent.tops[0] = topLine - frame.right * width;
            bent.tops[1] = topLine;
            bent.tops[2] = topLine + frame.right * width;
            // Upright track gets the outer posts leaning away from the centre and the centre post
            // straight.
            if (upright)
            {
                bent.has[0] = TryPost(bent.tops[0], -across, out bent.bottoms[0], out bent.full[0]);
                bent.has[1] = TryPost(bent.tops[1], Vector3.zero, out bent.bottoms[1], out bent.full[1]);
                bent.has[2] = TryPost(bent.tops[2], across, out bent.bottoms[2], out bent.full[2]);
            }
            else
            {
                // behind is the horizontal part of −up, the direction the overturned track's
                // underside faces; when that part is negligible it is zero and TryReach skips the
                // behind search.
                var behind = new Vector3(-frame.up.x, 0, -frame.up.z);
                behind = behind.sqrMagnitude > 1e-4f ? behind.normalized : Vector3.zero;
                var tops = new[] { bent.tops[0], bent.tops[1], bent.tops[2] };
                if (FindWall(distance, out var wall))
                {
                    var projected = new Vector3[3];
                    bool brace = true;
                    // The loop stops as soon as one arm is blocked, so the wall is used only when
                    // both outer arms reach it.
                    for (int side = 0; side < 3 && brace; side += 2)
                    {
                        // Each outer top is carried across to the wall's post
                        // line on its own side.
                        int post = Vector3.Dot(tops[side] - tops[2 - side], wall.normal) > 0 ? 1 : 0;
                        projected[side] = tops[side] + wall.normal
                            * (wall.offsets[post] - Vector3.Dot(tops[side] - wall.origin, wall.normal));
                        brace = IsClear(tops[side], projected[side], 0.006f);
                    }
                    if (brace)
                    {
                        for (int side = 0; side < 3; side += 2)
                        {
                            if (builder != null)
                            {
                                builder.Submesh = BentSlot;
                                AddBeam(builder, tops[side], projected[side], 0.012f,
                                    ledgerSize, Vector3.up);
                            }
                        }
                        // A bent resting on a wall has no posts or levels, so BraceBent and
                        // BraceBetween add nothing for it.
                        return bent;
                    }
                }
                bent.has[0] = TryReach(tops[0], frame.position, -across, behind,
                    out bent.tops[0], out bent.bottoms[0], out bent.full[0]);
                bent.has[2] = TryReach(tops[2], frame.position, across, behind,
                    out bent.tops[2], out bent.bottoms[2], out bent.full[2]);
                bent.has[1] = TryPost(bent.tops[1], Vector3.zero, out bent.bottoms[1], out bent.full[1])
                    && IsClear(bent.tops[1], bent.bottoms[1], 0.006f);
                // An outer post is dropped when it stands lower than the opposite outer post and
                // within 0.018 of it horizontally.
                for (int side = 0; side < 3; side += 2)
                {
                    int inner = 2 - side;
                    if (bent.has[side] && bent.has[inner]
                        && bent.tops[side].y < bent.tops[inner].y
                        && Vector2.Distance(
                            new Vector2(bent.tops[side].x, bent.tops[side].z),
                            new Vector2(bent.tops[inner].x, bent.tops[inner].z))
                            < invertedEnvelopeAbove) bent.has[side] = false;
                }
                // A centre post too close to an outer one goes.
                if (bent.has[1] && ((bent.has[0] && Flat(bent.tops[1] - bent.tops[0]) < invertedEnvelopeAbove)
                    || (bent.has[2] && Flat(bent.tops[1] - bent.tops[2]) < invertedEnvelopeAbove)))
                    bent.has[1] = false;
                if (!bent.has[0] && !bent.has[1] && !bent.has[2]) return null;
                // Arms from the ledger's ends out to the posts that moved.
                for (int side = 0; side < 3 && builder != null; side += 2)
                {
                    if (!bent.has[side] || (bent.tops[side] - tops[side]).sqrMagnitude <= 1e-8f) continue;
                    builder.Submesh = BentSlot;
                    AddBeam(builder, tops[side], bent.tops[side], 0.012f,
                        ledgerSize, Vector3.up);
                }
            }
            return FinishBent(bent, frame.forward, builder);
        }

        // Posts that stop short of the ground end at a common height; the
        // girt levels run from there up to just under the tops.
        Bent FinishBent(Bent bent, Vector3 forward, CoasterMeshBuilder builder)
        {
            // descend is the highest foot among the posts that stop short of the ground; the other
            // short posts are shortened along their own lines up to it, and posts that reach the
            // ground are left alone.
            float descend = float.MinValue;
            for (int i = 0; i < 3; i++)
                if (bent.has[i] && !bent.full[i])
                    descend = Mathf.Max(descend, bent.bottoms[i].y);
            for (int i = 0; i < 3; i++)
                if (bent.has[i] && !bent.full[i] && bent.bottoms[i].y < descend)
                    bent.bottoms[i] = PostAt(bent.tops[i], bent.bottoms[i], descend);
            for (int i = 0; i < 3 && builder != null; i++)
            {
                if (!bent.has[i]) continue;
                if (bent.full[i]) AddPost(builder, bent.tops[i], bent.bottoms[i], forward);
                else AddPostMember(builder, bent.tops[i], bent.bottoms[i], forward);
            }
            // The top limit uses all three tops, placed or not, less one sample spacing.
            float topLine = Mathf.Min(bent.tops[0].y,
                Mathf.Min(bent.tops[1].y, bent.tops[2].y)) - sampleSpacing;
            // Despite its name, lowestEnd ends as the highest foot among placed posts; stubby
            // records whether that post stops short of the ground.
            float lowestEnd = float.MinValue;
            bool any = false;
            bool stubby = false;
            for (int i = 0; i < 3; i++)
            {
                if (!bent.has[i]) continue;
                any = true;
                if (bent.bottoms[i].y > lowestEnd)
                {
                    lowestEnd = bent.bottoms[i].y;
                    stubby = !bent.full[i];
                }
            }
            if (any)
            {
                float floor = m_GroundY + Girt * cornerBraceHeightRatio;
                // Levels start at a short post's foot, or on the shared girt grid at least 0.3
                // Girt above a grounded foot, and rise by Girt while below the top limit. Example:
                // ground 0, Girt 0.085 and a grounded foot at 0.2 give levels from 0.306 upward.
                for (float y = stubby ? lowestEnd
                    : floor + Mathf.Ceil((lowestEnd + Girt * cornerBraceReach - floor) / Girt - 1e-4f) * Girt;
                    y < topLine; y += Girt)
                    bent.levels.Add(y);
            }
            return bent;
        }

        // Steel track: a frame of beams around the track's envelope, set on
        // up to three posts. Wider margins are tried in turn until the
        // frame's beams clear the track.
        Bent MakeFrame(CoasterLayout.Frame frame, float distance,
            CoasterMeshBuilder builder)
        {
            // Beam thickness 0.018; cut is how far below the track the frame's bottom line starts,
            // the larger of the ledger depth and the envelope's bottom, plus half a beam.
            float thickness = invertedEnvelopeAbove;
            float top = LedgerTop;
            float cut = Mathf.Max(top + k_BracketGap,
                EnvelopeBelow + k_BracketGap) + thickness / 2;
            var flatRight = Vector3.Cross(Vector3.up, frame.forward);
            flatRight = flatRight.sqrMagnitude > 1e-6f ? flatRight.normalized : frame.right;
            var frameUp = Vector3.up;
            // To2 and To3 convert between world points and 2D coordinates in the vertical plane
            // through the track point, with x along the horizontal across-track direction and y
            // straight up.
            Vector2 To2(Vector3 v) { return new Vector2(Vector3.Dot(v, flatRight), Vector3.Dot(v, frameUp)); }
            Vector3 To3(Vector2 v) { return frame.position + flatRight * v.x + frameUp * v.y; }
            bool inverted = frame.up.y < 0;
            foreach (var margin in k_FrameMargins)
            {
                float sideHalf = EnvelopeHalfWidth + thickness / 2 + margin;
                float above = EnvelopeAbove + thickness / 2 + margin;
                float ledge = cut + margin / 2;
                // The envelope of the nearby track, cut by the frame's
                // vertical plane, in frame coordinates.
                var settle = To2(-frame.up * ledge);
                const float along = 0.015f;
                var up2 = To2(frame.right);
                var axis = up2.normalized;
                var lo = new Vector2(float.MaxValue, float.MaxValue);
                var hi = -lo;
                var flat = Vector3.Cross(flatRight, Vector3.up);
                var corners = new Vector3[4];
                var crossings = new List<Vector2>();
                // 31 nearby frames at 0.01 steps within 0.15 either way are each turned into an
                // envelope prism, thickened along their heading. A prism lying wholly to one side
                // of the plane is skipped. Otherwise each of its 12 edges that crosses the plane
                // adds its crossing point to the 2D bounds lo and hi and to crossings.
                for (int step = -15; step <= 15; step++)
                {
                    var nearby = step == 0 ? frame
                        : m_Src.FrameAt(Mathf.Clamp(distance + step * ledgerSize, 0, m_Src.Length));
                    var delta = nearby.position - frame.position;
                    corners[0] = delta - nearby.right * sideHalf - nearby.up * ledge;
                    corners[1] = delta + nearby.right * sideHalf - nearby.up * ledge;
                    corners[2] = delta + nearby.right * sideHalf + nearby.up * above;
                    corners[3] = delta - nearby.right * sideHalf + nearby.up * above;
                    var xAxis = nearby.forward * (along + thickness / 2);
                    float nearSide = float.MaxValue, farSide = float.MinValue;
                    foreach (var point in corners)
                    {
                        nearSide = Mathf.Min(nearSide,
                            Vector3.Dot(point, flat) - Mathf.Abs(Vector3.Dot(xAxis, flat)));
                        farSide = Mathf.Max(farSide,
                            Vector3.Dot(point, flat) + Mathf.Abs(Vector3.Dot(xAxis, flat)));
                    }
                    if (nearSide > 0 || farSide < 0) continue;
                    for (int edge = 0; edge < 12; edge++)
                    {
                        Vector3 q, r;
                        if (edge < 4) { q = corners[edge] - xAxis; r = corners[(edge + 1) % 4] - xAxis; }
                        else if (edge < 8) { q = corners[edge - 4] + xAxis; r = corners[(edge - 3) % 4] + xAxis; }
                        else { q = corners[edge - 8] - xAxis; r = corners[edge - 8] + xAxis; }
                        float near = Vector3.Dot(q, flat), far = Vector3.Dot(r, flat);
                        if (near > 0 && far > 0 || near < 0 && far < 0) continue;
                        var p = Mathf.Abs(near - far) < 1e-7f
                            ? q : Vector3.Lerp(q, r, near / (near - far));
                        var point = To2(p);
                        lo = Vector2.Min(lo, point);
                        hi = Vector2.Max(hi, point);
                        crossings.Add(point);
                    }
                }
                // axis is the track's across direction seen in the plane, and pitch is its
                // perpendicular turned toward the track's underside. settle is pushed along pitch
                // until every crossing lies on its track side, so the beam line runs clear beneath
                // them.
                var pitch = new Vector2(axis.y, -axis.x);
                if (Vector2.Dot(pitch, To2(-frame.up)) < 0) pitch = -pitch;
                float height = 0;
                foreach (var point in crossings) height = Mathf.Max(height, Vector2.Dot(point - settle, pitch));
                settle += pitch * height;
                foreach (var point in new[] { settle - axis * sideHalf, settle + axis * sideHalf })
                {
                    lo = Vector2.Min(lo, point);
                    hi = Vector2.Max(hi, point);
                }
                float asideLo = float.MinValue, asideHi = float.MaxValue;
                // Clips the line settle + axis·s to the box lo..hi, giving the beam's ends a and
                // b.
                for (int d = 0; d < 2; d++)
                {
                    if (Mathf.Abs(axis[d]) < 1e-5f) continue;
                    float d1 = (lo[d] - settle[d]) / axis[d], d2 = (hi[d] - settle[d]) / axis[d];
                    asideLo = Mathf.Max(asideLo, Mathf.Min(d1, d2));
                    asideHi = Mathf.Min(asideHi, Mathf.Max(d1, d2));
                }
                var a = settle + axis * asideLo;
                var b = settle + axis * asideHi;
                // flattened means the bank tilts the beam by less than one thickness across its
                // width, so a single horizontal beam along the box's bottom is used.
                bool flattened = !inverted && Mathf.Abs(axis.y) * sideHalf * 2 < thickness;
                if (flattened) lo.y = Mathf.Min(lo.y, settle.y - Mathf.Abs(axis.y) * sideHalf);
                else if (!inverted)
                {
                    // Too steep for a flat crossbeam: the tilted beam runs
                    // from the bottom line up past the envelope's side.
                    float capped = Mathf.Sign(axis.y) * (sideHalf + ledgerOverhang);
                    float hang = (lo.y - settle.y) / axis.y;
                    a = settle + axis * hang;
                    b = settle + axis * capped;
                    lo.x = Mathf.Min(lo.x, a.x);
                    hi.x = Mathf.Max(hi.x, a.x);
                }
                var beams = new List<(Vector3, Vector3)>();
                var slopeLo = Mathf.Abs(axis.x) > 1e-4f ? settle.y + axis.y * (lo.x - settle.x) / axis.x : float.MinValue;
                var slopeHi = Mathf.Abs(axis.x) > 1e-4f ? settle.y + axis.y * (hi.x - settle.x) / axis.x : float.MinValue;
                // Inverted frame with both slope ends inside the box's range: a four-sided frame
                // of bottom beam, two verticals and the sloped top.
                if (inverted && Mathf.Min(slopeLo, slopeHi) > lo.y + thickness * 2 && Mathf.Max(slopeLo, slopeHi) < hi.y + (hi.y - lo.y) / 2)
                {
                    a = new Vector2(lo.x, slopeLo);
                    b = new Vector2(hi.x, slopeHi);
                    beams.Add((To3(new Vector2(lo.x, lo.y)), To3(new Vector2(hi.x, lo.y))));
                    beams.Add((To3(new Vector2(lo.x, lo.y)), To3(a)));
                    beams.Add((To3(new Vector2(hi.x, lo.y)), To3(b)));
                    beams.Add((To3(a), To3(b)));
                }
                else if (inverted)
                {
                    var side = new List<Vector2> { lo, new Vector2(hi.x, lo.y), hi, new Vector2(lo.x, hi.y) };
                    var inside = To2(frame.up * (above / 2));
                    // Side is positive on the line's side that holds a point halfway up the
                    // envelope. Clipping the box's corners to that side keeps the part of the box
                    // the track occupies.
                    float Side(Vector2 c) { return (axis.x * (c.y - settle.y) - axis.y * (c.x - settle.x)) * Mathf.Sign(axis.x * (inside.y - settle.y) - axis.y * (inside.x - settle.x)); }
                    var clipped = new List<Vector2>();
                    for (int c = 0; c < side.Count; c++)
                    {
                        var from = side[c];
                        var to = side[(c + 1) % side.Count];
                        float fromSide = Side(from), toSide = Side(to);
                        if (fromSide >= -1e-6f) clipped.Add(from);
                        if ((fromSide >= -1e-6f) != (toSide >= -1e-6f)) clipped.Add(from + (to - from) * (fromSide / (fromSide - toSide)));
                    }
                    // Near-duplicate vertices from the clip are removed, keeping at least three,
                    // before the polygon's edges become beams.
                    for (int c = clipped.Count - 1; c >= 0 && clipped.Count > 2; c--)
                    {
                        up2 = clipped[c] - clipped[(c + 1) % clipped.Count];
                        if (up2.sqrMagnitude < 1e-8f) clipped.RemoveAt(c);
                    }
                    for (int c = 0; c < clipped.Count; c++) beams.Add((To3(clipped[c]), To3(clipped[(c + 1) % clipped.Count])));
                    float sideLo = float.MaxValue, sideHi = float.MinValue;
                    foreach (var c in clipped) if (c.y <= lo.y + 1e-4f) { sideLo = Mathf.Min(sideLo, c.x); sideHi = Mathf.Max(sideHi, c.x); }
                    // No clipped vertex on the bottom line leaves nothing to stand posts on, so
                    // the next margin is tried.
                    if (sideHi <= sideLo) continue;
                    lo.x = sideLo;
                    hi.x = sideHi;
                }
                else
                {
                    a = flattened ? new Vector2(lo.x - ledgerOverhang, lo.y) : a;
                    b = flattened ? new Vector2(hi.x + ledgerOverhang, lo.y) : b;
                    beams.Add((To3(new Vector2(lo.x - ledgerOverhang, lo.y)), To3(new Vector2(hi.x + ledgerOverhang, lo.y))));
                    if (!flattened) beams.Add((To3(a), To3(b)));
                }
                // The frame must stand above the ground with every beam clear of the track.
                var seat3 = To3(new Vector2((lo.x + hi.x) / 2, lo.y));
                bool fits = seat3.y - GroundAt(seat3) > ledgerOverhang;
                foreach (var beam in beams) fits = fits && IsClear(beam.Item1, beam.Item2, thickness / 2);
                if (!fits) continue;
                var bent = new Bent();
                float pieceHalf = (hi.x - lo.x) / 2;
                var seat = seat3 - frameUp * (thickness / 2);
                bent.tops[0] = seat - flatRight * pieceHalf;
                bent.tops[1] = seat;
                bent.tops[2] = seat + flatRight * pieceHalf;
                var pieceAcross = new[] { -flatRight, Vector3.zero, flatRight };
                for (int i = 0; i < 3; i++)
                    bent.has[i] = TryPost(bent.tops[i], pieceAcross[i], out bent.bottoms[i], out bent.full[i])
                        && IsClear(bent.tops[i], bent.bottoms[i], 0.006f);
                // A fitting frame with no placed post ends the search with null; wider margins are
                // not tried.
                if (!bent.has[0] && !bent.has[1] && !bent.has[2]) return null;
                if (builder != null)
                {
                    builder.Submesh = SteelSlot;
                    foreach (var beam in beams)
                    {
                        // Each beam is extended half a thickness at both ends so frame corners
                        // overlap.
                        var depth = (beam.Item2 - beam.Item1).normalized * (thickness / 2);
                        AddCappedBeam(builder, beam.Item1 - depth, beam.Item2 + depth, thickness, thickness, frame.forward);
                    }
                    const float chainGap = 0.037f;
                    var entry = To3(a);
                    var span = To3(b) - entry;
                    // Two short struts carry the track: each runs from the nearest point on the
                    // a-b beam, clamped to its ends, to a point LedgerTop under the track and
                    // 0.037 to either side.
                    for (int side = -1; side <= 1; side += 2)
                    {
                        var sitAt = frame.position - frame.up * top + frame.right * (side * chainGap);
                        float t = Mathf.Clamp01(Vector3.Dot(sitAt - entry, span) / Mathf.Max(span.sqrMagnitude, 1e-8f));
                        var seatOn = entry + span * t;
                        seatOn += (sitAt - seatOn).normalized * (thickness / 2);
                        if ((sitAt - seatOn).sqrMagnitude > 1e-8f)
                            AddBeam(builder, seatOn, sitAt, 0.0096f, 0.0096f, frame.forward);
                    }
                }
                return FinishBent(bent, frame.forward, builder);
            }
            return null;
        }

        // Steep track where no frame fits: a beam under the spine with arms
        // out to posts on either side, and two legs up to the spine.
        Bent MakeBackArms(CoasterLayout.Frame frame, CoasterMeshBuilder builder)
        {
            float thickness = invertedEnvelopeAbove;
            float cut = Mathf.Max(LedgerTop + k_BracketGap,
                EnvelopeBelow + k_BracketGap) + thickness / 2;
            var behind = new Vector3(-frame.up.x, 0, -frame.up.z);
            var flatRight = new Vector3(frame.right.x, 0, frame.right.z);
            // Both the underside direction and the across direction need horizontal length of at
            // least 0.5, or the arms would have no ground direction to reach along.
            if (behind.sqrMagnitude < 0.25f || flatRight.sqrMagnitude < 0.25f) return null;
            behind.Normalize();
            flatRight.Normalize();
            var seat = frame.position - frame.up * cut;
            if (seat.y - GroundAt(seat) < ledgerOverhang) return null;
            const float arm = 0.037f;
            // The base beam spans 0.055 either side of the seat, and the outer posts reach out
            // from its ends; the centre post is never placed.
            float reach = arm + thickness;
            var baseLeft = seat - flatRight * reach;
            var baseRight = seat + flatRight * reach;
            if (!IsClear(baseLeft, baseRight, thickness / 2)) return null;
            var bent = new Bent();
            bent.tops[1] = seat;
            var bases = new[] { baseLeft, seat, baseRight };
            for (int side = 0; side < 3; side += 2)
            {
                var sideAcross = side == 0 ? -flatRight : flatRight;
                bent.has[side] = TryReach(bases[side], frame.position, sideAcross, behind,
                    out bent.tops[side], out bent.bottoms[side], out bent.full[side]);
            }
            if (!bent.has[0] && !bent.has[2]) return null;
            if (builder != null)
            {
                builder.Submesh = SteelSlot;
                var length = flatRight * (thickness / 2);
                AddCappedBeam(builder, baseLeft - length, baseRight + length, thickness, thickness, frame.forward);
                for (int side = 0; side < 3; side += 2)
                {
                    if (!bent.has[side] || (bent.tops[side] - bases[side]).sqrMagnitude <= 1e-8f) continue;
                    AddCappedBeam(builder, bases[side], bent.tops[side], thickness, thickness, frame.forward);
                }
                for (int side = -1; side <= 1; side += 2)
                {
                    // Two struts join the base beam, 0.037 either side, to points LedgerTop under
                    // the track.
                    var sitAt = frame.position - frame.up * LedgerTop
                        + frame.right * (side * arm);
                    var seatOn = seat + frame.right * (side * arm) + frame.up * (thickness / 2);
                    if ((sitAt - seatOn).sqrMagnitude > 1e-8f)
                        AddBeam(builder, seatOn, sitAt, 0.0096f, 0.0096f, frame.forward);
                }
            }
            return FinishBent(bent, frame.forward, builder);
        }

        /// <summary>
        /// The footing comes from EffectiveGroundAt, so a post may stop on track below. The foot is
        /// moved outward by height × batter; a 0.5-tall post with a unit outward vector lands 0.08
        /// out. The ground is then queried again at the moved foot, at the top's height so only
        /// track below the top counts. The post is full when its foot is within 0.002 of the real
        /// ground, and only a full post's foot is tested against forbidden.
        /// </summary>
        bool TryPost(Vector3 top, Vector3 outward,
            out Vector3 bottom, out bool full)
        {
            float ground = EffectiveGroundAt(top);
            float height = top.y - ground;
            bottom = new Vector3(top.x, ground, top.z) + outward * (height * batter);
            full = false;
            if (height < ledgerSize) return false;
            bottom.y = EffectiveGroundAt(new Vector3(bottom.x, top.y, bottom.z));
            float reach = top.y - bottom.y;
            if (reach < ledgerSize) return false;
            full = bottom.y - GroundAt(bottom) < 0.002f;
            if (full && forbidden(bottom)) return false;
            if (!full) // A post that does not reach the ground ends on a girt line.
            {
                float floor = m_GroundY + Girt * cornerBraceHeightRatio;
                // clear is the girt-grid line at or just above the foot, with 0.05 tolerance.
                // Moving along the post by (clear − foot) / reach of its length lands exactly at
                // that height, because reach is the post's full vertical extent.
                float clear = floor
                    + Mathf.Ceil((bottom.y - floor) / Girt - 0.05f) * Girt;
                if (clear < top.y - ledgerSize)
                    bottom += (top - bottom) * ((clear - bottom.y) / reach);
            }
            return true;
        }

        // An outer post: the arm first reaches just past the envelope; failing
        // that it steps further out to the side or behind until a post can
        // stand, the first pass wanting posts that reach the ground.
        bool TryReach(Vector3 from, Vector3 center, Vector3 side, Vector3 behind,
            out Vector3 top, out Vector3 bottom, out bool full)
        {
            // The first try puts the post just outside the envelope, 0.097 from the track centre
            // along side, and accepts only a full post whose arm and shaft both clear. Then come
            // two passes, the first needing full posts and the second accepting short ones. Each
            // pass steps the arm out along side from 0, then behind from 0.015, up to 0.4. Every
            // post leans along side. On failure top and bottom fall back to the start point and
            // false is returned.
            float checkRadius = 0.006f;
            float need = EnvelopeHalfWidth + ledgerOverhang + ledgerSize;
            float start = Mathf.Max(0, need - Vector3.Dot(from - center, side));
            top = from + side * start;
            if ((start == 0 || IsClear(from, top, checkRadius))
                && TryPost(top, side, out bottom, out full) && full
                && IsClear(top, bottom, checkRadius)) return true;
            for (int pass = 0; pass < 2; pass++)
            for (int direction = 0; direction < 2; direction++)
            {
                var away = direction == 0 ? side : behind;
                for (float reach = direction == 0 ? 0 : armStep; reach <= maxArmReach; reach += armStep)
                {
                    if (away == Vector3.zero) continue;
                    top = from + away * reach;
                    if (reach > 0 && !IsClear(from, top, checkRadius)) continue;
                    if (!TryPost(top, side, out bottom, out full)) continue;
                    if (pass == 0 && !full) continue;
                    if (IsClear(top, bottom, checkRadius)) return true;
                }
            }
            top = bottom = from;
            full = false;
            return false;
        }

        /// <summary>
        /// Horizontal length of a vector, ignoring y.
        /// </summary>
        static float Flat(Vector3 v) { return new Vector2(v.x, v.z).magnitude; }

        /// <summary>
        /// Timber posts are a single beam. Steel posts are two 0.0054 tubes set 0.009 either side,
        /// offset sideways within the plane holding the track's heading. Diagonals zigzag between
        /// them, one per panel of about 0.03: a 0.3 post gets 10.
        /// </summary>
        void AddPostMember(CoasterMeshBuilder builder, Vector3 top, Vector3 bottom, Vector3 forward)
        {
            builder.Submesh = BentSlot;
            if (!m_SteelBents)
            {
                AddBeam(builder, bottom, top, postSize, postSize, forward);
                return;
            }
            // Paired chord tubes with zigzag diagonals between.
            var vector = top - bottom;
            var flat = new Vector3(forward.x, 0, forward.z);
            flat = flat.sqrMagnitude > 1e-6f ? flat.normalized : Vector3.forward;
            var half = Vector3.ProjectOnPlane(flat, vector).normalized * columnRadius;
            float tube = 0.0054f;
            AddBeam(builder, bottom - half, top - half, tube, tube, forward);
            AddBeam(builder, bottom + half, top + half, tube, tube, forward);
            int panels = Mathf.Max(1, Mathf.RoundToInt(vector.magnitude / 0.03f));
            for (int p = 0; p < panels; p++)
            {
                var first = bottom + vector * (p / (float)panels) + (p % 2 == 0 ? -half : half);
                var second = bottom + vector * ((p + 1) / (float)panels) + (p % 2 == 0 ? half : -half);
                AddBeam(builder, first, second, tube * 0.6f, tube * 0.6f, forward);
            }
        }

        /// <summary>
        /// A full post is the member plus a concrete pad 1.1 times its size at the foot.
        /// </summary>
        void AddPost(CoasterMeshBuilder builder, Vector3 top, Vector3 bottom, Vector3 forward)
        {
            AddPostMember(builder, top, bottom, forward);
            builder.Submesh = ConcreteSlot;
            var length = new Vector3(forward.x, 0, forward.z);
            length = length.sqrMagnitude > 1e-6f ? length.normalized : Vector3.forward;
            AddBox(builder, bottom + Vector3.up * 0.002f,
                Vector3.Cross(Vector3.up, length), Vector3.up, length,
                new Vector3(postSize * 1.1f, k_BracketGap, postSize * 1.1f));
        }

        /// <summary>
        /// Point on the post's line at height y; InverseLerp clamps, so a height outside the post
        /// gives the nearer end.
        /// </summary>
        static Vector3 PostAt(Vector3 top, Vector3 bottom, float y)
        {
            return Vector3.Lerp(bottom, top, Mathf.InverseLerp(bottom.y, top.y, y));
        }

        // Girts between a bent's posts at each level, crossed diagonals over
        // every second panel, and a last cross up to the tops.
        void BraceBent(CoasterMeshBuilder builder, Bent bent, Vector3 forward)
        {
            // Fewer than two posts leaves nothing to brace between.
            var posts = ActivePosts(bent);
            if (posts.Count < 2) return;
            builder.Submesh = BentSlot;
            var before = new Vector3[posts.Count];
            for (int i = 0; i < bent.levels.Count; i++)
            {
                var levels = new Vector3[posts.Count];
                for (int local = 0; local < posts.Count; local++)
                {
                    int k = posts[local];
                    levels[local] = PostAt(bent.tops[k], bent.bottoms[k], bent.levels[i]);
                }
                for (int local = 0; local < posts.Count - 1; local++)
                    TryBeam(builder, levels[local], levels[local + 1], forward);
                // Diagonals are added at odd levels, crossing the panel from the level below, so
                // panels 0–1, 2–3 and so on are crossed.
                if (i > 0 && (i & 1) == 1)
                    for (int local = 0; local < posts.Count - 1; local++)
                    {
                        TryBeam(builder, before[local], levels[local + 1], forward);
                        TryBeam(builder, before[local + 1], levels[local], forward);
                    }
                before = levels;
            }
            // With an odd number of levels the last level's panel is the uncrossed one, so a cross
            // up to the tops completes the alternation. Example: 3 levels cross 0–1 here and level
            // 2 to the tops.
            if (bent.levels.Count > 0 && (bent.levels.Count & 1) == 1)
                for (int local = 0; local < posts.Count - 1; local++)
                {
                    TryBeam(builder, before[local], bent.tops[posts[local + 1]], forward);
                    TryBeam(builder, before[local + 1], bent.tops[posts[local]], forward);
                }
        }

        // Girts between matching posts of two neighbouring bents, with
        // crossed diagonals in alternating panels.
        void BraceBetween(CoasterMeshBuilder builder, Bent a, Bent b)
        {
            builder.Submesh = BentSlot;
            // Both bents' girt levels lie on the grid from the same floor, so their first levels
            // differ by a whole number of girts. shift pairs a's level k with b's level k + shift.
            // Example: first levels at 0.306 and 0.221 with Girt 0.085 give shift 1, pairing a's
            // level 0 with b's level 1. If either bent has no levels, last is 0 and no ties are
            // added.
            int shift = 0;
            if (a.levels.Count > 0 && b.levels.Count > 0)
                shift = Mathf.RoundToInt((a.levels[0] - b.levels[0]) / Girt);
            int first = Mathf.Max(0, -shift);
            int last = Mathf.Min(a.levels.Count - first, b.levels.Count - (first + shift));
            for (int i = 0; i < 3; i++)
                if (a.has[i] && b.has[i] && Flat(a.tops[i] - b.tops[i]) <= Spacing * 2
                    && Flat(a.bottoms[i] - b.bottoms[i]) <= Spacing * 2)
                {
                    var topA = a.tops[i];
                    var bottomA = a.bottoms[i];
                    var topB = b.tops[i];
                    var bottomB = b.bottoms[i];
                    var previousA = Vector3.zero;
                    var previousB = Vector3.zero;
                    for (int row = 0; row < last; row++)
                    {
                        int k = first + row;
                        int peer = k + shift;
                        var at = PostAt(topA, bottomA, a.levels[k]);
                        var atPeer = PostAt(topB, bottomB, b.levels[peer]);
                        TryBeam(builder, at, atPeer, Vector3.up);
                        // Adding the bent's index alternates which panels get diagonals from one
                        // bay to the next.
                        if (row > 0 && (row + m_BentNumber & 1) == 0)
                        {
                            TryBeam(builder, previousA, atPeer, Vector3.up);
                            TryBeam(builder, previousB, at, Vector3.up);
                        }
                        previousA = at;
                        previousB = atPeer;
                    }
                }
        }

        // A brace that would cut through the track's envelope is left out
        // and counted as blocked.
        void TryBeam(CoasterMeshBuilder builder, Vector3 a, Vector3 b, Vector3 upHint,
            float thickness = -1)
        {
            // Default brace size is 0.0048 for steel members and braceSize for timber.
            if (thickness <= 0) thickness = m_SteelBents ? 0.0048f : braceSize;
            if (IsClear(a, b, thickness / 2, EnvelopeAbove)) AddBeam(builder, a, b, thickness, thickness, upHint);
            else m_Blocked++;
        }

        /// <summary>
        /// Six quads, one per face, each given its outward axis as normal; half holds half-sizes
        /// along the normalized axes.
        /// </summary>
        static void AddBox(CoasterMeshBuilder builder, Vector3 center, Vector3 xAxis,
            Vector3 yAxis, Vector3 zAxis, Vector3 half)
        {
            Vector3 x = xAxis.normalized * half.x;
            Vector3 y = yAxis.normalized * half.y;
            Vector3 z = zAxis.normalized * half.z;
            Vector3 c = center;
            builder.AddFlatQuad(c + x - y - z, c + x + y - z, c + x + y + z, c + x - y + z, x);
            builder.AddFlatQuad(c - x - y - z, c - x + y - z, c - x + y + z, c - x - y + z, -x);
            builder.AddFlatQuad(c - x + y - z, c + x + y - z, c + x + y + z, c - x + y + z, y);
            builder.AddFlatQuad(c - x - y - z, c + x - y - z, c + x - y + z, c - x - y + z, -y);
            builder.AddFlatQuad(c - x - y + z, c + x - y + z, c + x + y + z, c - x + y + z, z);
            builder.AddFlatQuad(c - x - y - z, c + x - y - z, c + x + y - z, c - x + y - z, -z);
        }

        // A flat-sided tube between two points, its sides oriented by `upHint`.
        static void AddBeam(CoasterMeshBuilder builder, Vector3 a, Vector3 b,
            float width, float height, Vector3 upHint)
        {
            Vector3 direction = b - a;
            if (direction.sqrMagnitude < 1e-10f) return;
            direction.Normalize();
            Vector3 side = Vector3.Cross(upHint, direction);
            if (side.sqrMagnitude < 1e-6f) side = Vector3.Cross(Vector3.right, direction);
            side = side.normalized * (width / 2);
            Vector3 up = Vector3.Cross(direction, side).normalized * (height / 2);
            builder.AddFlatQuad(a + side - up, a + side + up, b + side + up, b + side - up, side);
            builder.AddFlatQuad(a - side - up, a - side + up, b - side + up, b - side - up, -side);
            builder.AddFlatQuad(a - side + up, a + side + up, b + side + up, b - side + up, up);
            builder.AddFlatQuad(a - side - up, a + side - up, b + side - up, b - side - up, -up);
        }

        /// <summary>
        /// Like AddBeam but built as a box, so the ends are closed.
        /// </summary>
        static void AddCappedBeam(CoasterMeshBuilder builder, Vector3 a, Vector3 b,
            float width, float height, Vector3 upHint)
        {
            var axis = b - a;
            if (axis.sqrMagnitude < 1e-10f) return;
            var side = Vector3.Cross(upHint, axis.normalized);
            if (side.sqrMagnitude < 1e-6f) side = Vector3.Cross(Vector3.right, axis.normalized);
            var up = Vector3.Cross(axis.normalized, side.normalized);
            AddBox(builder, (a + b) / 2, side, up, axis,
                new Vector3(width / 2, height / 2, axis.magnitude / 2));
        }

        // Low-poly ring tube from `bottom` to `top`, capped at the top when asked.
        static void AddCylinder(CoasterMeshBuilder builder, Vector3 bottom, Vector3 top,
            float radius, int sides, bool capTop)
        {
            Vector3 axis = (top - bottom).normalized;
            Vector3 side = Vector3.Cross(axis, Mathf.Abs(axis.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            Vector3 forward = Vector3.Cross(axis, side);
            int first = -1;
            for (int k = 0; k < sides; k++)
            {
                float angle = 2 * Mathf.PI * k / sides;
                Vector3 normal = side * Mathf.Cos(angle) + forward * Mathf.Sin(angle);
                int ring = builder.AddVertex(bottom + normal * radius, normal);
                builder.AddVertex(top + normal * radius, normal);
                if (first < 0) first = ring;
            }
            for (int k = 0; k < sides; k++)
            {
                int a = first + k * 2;
                int b = first + (k + 1) % sides * 2;
                builder.AddQuad(a, b, b + 1, a + 1, builder.GetNormal(a) + builder.GetNormal(b));
            }
            if (!capTop) return;
            int topCenter = builder.AddVertex(top, axis);
            int firstRim = -1;
            int prevRim = -1;
            for (int k = 0; k < sides; k++)
            {
                float angle = 2 * Mathf.PI * k / sides;
                int current = builder.AddVertex(top + (side * Mathf.Cos(angle) + forward * Mathf.Sin(angle)) * radius, axis);
                if (prevRim >= 0) builder.AddTriangle(topCenter, prevRim, current, axis);
                else firstRim = current;
                prevRim = current;
            }
            builder.AddTriangle(topCenter, prevRim, firstRim, axis);
        }
    }
}
