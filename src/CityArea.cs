using System;
using UnityEngine;

namespace IxraTia
{
    /// <summary>
    /// Old town: a cobbled plaza lined with rows of houses along the course.
    /// Houses are built from panels with a gable roof: ridge along the course, eaves on the two long sides,
    /// so neighbouring houses' roofs merge into one long ridge line. The tower near the middle has a pyramid roof instead.
    /// </summary>
    public class CityArea : AreaModule
    {
        static readonly Color[] Plaster =
        {
            new Color(0.88f, 0.80f, 0.64f), new Color(0.80f, 0.62f, 0.34f), new Color(0.74f, 0.47f, 0.34f),
            new Color(0.58f, 0.66f, 0.72f), new Color(0.60f, 0.66f, 0.50f), new Color(0.82f, 0.64f, 0.58f),
            new Color(0.78f, 0.74f, 0.64f),
        };
        static readonly Color WindowColor = new Color(0.10f, 0.12f, 0.16f);
        static readonly Color RoofTiles = new Color(0.62f, 0.30f, 0.20f);
        static readonly Color RoofGrey = new Color(0.34f, 0.35f, 0.38f);
        static readonly Color StoneBase = new Color(0.46f, 0.44f, 0.40f);
        static readonly Color Timber = new Color(0.25f, 0.16f, 0.10f);
        static readonly Color DoorWood = new Color(0.38f, 0.22f, 0.12f);
        static readonly Color[] Shutter = { new Color(0.20f, 0.36f, 0.24f), new Color(0.50f, 0.20f, 0.16f), new Color(0.20f, 0.28f, 0.45f), new Color(0.35f, 0.25f, 0.15f) };
        static readonly Color Lantern = new Color(1f, 0.82f, 0.45f);
        static readonly Color Cobble = new Color(0.28f, 0f, 0.72f, 0f);

        static CityArea()
        {
            foreach (var w in Plaster)
                Surfaces.Register(w, SurfaceKind.Wall);
            Surfaces.Register(RoofTiles, SurfaceKind.Stone);
            Surfaces.Register(RoofGrey, SurfaceKind.Concrete);
            Surfaces.Register(WindowColor, SurfaceKind.Plastic);
            Surfaces.Register(StoneBase, SurfaceKind.Stone);
            Surfaces.Register(Timber, SurfaceKind.Wood);
            Surfaces.Register(DoorWood, SurfaceKind.Wood);
            foreach (var c in Shutter)
                Surfaces.Register(c, SurfaceKind.Wood);
            Surfaces.Register(Lantern, SurfaceKind.Paint);
        }

        public override string Name => "Old town";

        protected override float Widen => 60f;
        protected override float BoundaryHeight => 10f;
        protected override ModuleFlags NeckFlags => ModuleFlags.None;
        protected override Color FloorPaint => Cobble;
        protected override Color BoundaryPaint => Color.clear;

        protected override void Shape(PathBuilder path, System.Random rng, float width)
        {
            // One straight block, a wide turn, then another straight block.
            float side = CourseModule.Side(rng);
            path
                .Toward(BotLine * side).Straight(70f, width)
                .Arc(CourseModule.Range(rng, 68f, 76f), CourseModule.Range(rng, 155f, 175f) * side, width)
                .Straight(70f, width);
        }

        public override Color? PaintAt(CourseData course, CourseData.Placement placement, GroundQuery q)
        {
            // Cobbles inside the edge, nothing outside it.
            return q.Edge < 0f ? (Color?)Cobble : Color.clear;
        }

        protected override void Props(ModuleSite site, PropBuilder props, MeshBuild rocks)
        {
            var course = site.Course;
            int n = site.SampleCount;
            var rng = site.Random;
            // This is +1 or -1 depending on which way the course turns between the first and last
            // sample; a straight course gives +1. Column offsets are multiplied by it, so the
            // layout mirrors with the turn.
            float inside = Vector3.Cross(course.Tangents[site.At(0)], course.Tangents[site.At(n - 1)]).y >= 0f ? 1f : -1f;

            // Houses stand only where the course is open and at least 80 wide.
            int first = -1, last = -1;
            for (int i = 0; i < n; i++)
            {
                // A half under 40 means a width under 80.
                if (!IsOpen(site, i) || site.Half(i) < 40f)
                    continue;
                if (first < 0) first = i;
                last = i;
            }

            if (first < 0)
                return;

            int towerRow = (first + last) / 2;

            // Cross streets every CrossEvery units, CrossWidth wide.
            float crossStart = (first + 8) * 2f;

            // The two middle columns leave the ends free and gap at every cross street.
            bool Cut(int col, int p)
            {
                // Rows between first and last that are closed or under 80 wide are cut in every
                // column.
                if (!IsOpen(site, p) || site.Half(p) < 40f)
                    return true;
                // Outer columns are not cut by cross streets, so they run on from first to last.
                if (col == 0 || col == 3)
                    return false;
                if (p < first + 8 || p > last - 8)
                    return true;
                // Distance along the course is taken as two per sample. At p = first + 8 the phase
                // is 0, so first + 8 to first + 11 (phases 0 to 6) are cut and the first middle
                // house starts at first + 12.
                return Mathf.Repeat(p * 2f - crossStart, CrossEvery) < CrossWidth;
            }

            // Four columns of houses across the width, each split into houses of 7 to 14 samples.
            // The house in column 2 that covers [towerRow] becomes the tower.
            for (int col = 0; col < 4; col++)
            {
                int start = -1, span = 0;
                // The loop runs one past last so the final house is closed; p > last counts as a
                // cut.
                for (int p = first; p <= last + 1; p++)
                {
                    bool cut = p > last || Cut(col, p);
                    // A house closes on a cut or once it reaches its span. When closed by span it
                    // ends at p itself, and the next house starts at that same p, so neighbours
                    // share a row and their walls meet without a gap.
                    if (start >= 0 && (cut || p - start >= span))
                    {
                        int end = cut ? p - 1 : p;
                        // Runs shorter than three rows are dropped, leaving their samples empty.
                        if (end - start >= 2)
                            Building(site, props, rng, col, start, end, inside, towerRow);
                        start = -1;
                    }
                    if (start < 0 && !cut)
                    {
                        start = p;
                        // The upper bound is exclusive, so spans are 7 to 14 samples.
                        span = rng.Next(7, 15);
                    }
                }
            }
        }

        static void Column(int col, float half, out float a, out float b)
        {
            // 0 and 3 run out to the edge; 1 and 2 meet the middle.
            switch (col)
            {
                // With FullHalf 42, before the inside flip: column 0 spans -half to -32.5, column
                // 1 spans -19.5 to -4, column 2 spans 4 to 23.5, and column 3 spans 28.5 to half.
                // Half is at least 40 here, so column 0 is at least 7.5 wide.
                case 0: a = -half; b = OuterFrom; break;
                case 1: a = OuterTo; b = MiddleFrom; break;
                case 2: a = MiddleTo; b = InnerFrom; break;
                default: a = InnerTo; b = half; break;
            }
        }

        const float FullHalf = 42f;
        const float OuterFrom = -FullHalf + 9.5f, OuterTo = -FullHalf + 22.5f;
        const float MiddleFrom = -4f, MiddleTo = 4f;
        const float InnerFrom = FullHalf - 18.5f, InnerTo = FullHalf - 13.5f;
        const float BotLine = -26f;
        const float CrossEvery = 46f;
        const float CrossWidth = 7f;

        void Building(ModuleSite site, PropBuilder props, System.Random rng, int col, int k0, int k1, float inside, int towerRow)
        {
            var course = site.Course;

            // A house closed by its span shares its last row with the next house, so that row
            // counts as the first house's and only one tower is built. If towerRow falls in a
            // cross-street gap, or is the first row after one, no tower is built.
            bool tower = col == 2 && k0 < towerRow && k1 >= towerRow;
            // Column 3 gets 2 or 3 floors; the others get 2 to 4.
            int floors = col == 3 ? rng.Next(2, 4) : rng.Next(2, 5);

            if (tower)
                floors = 8;

            // Each floor adds 3.2, plus 0.3 on top: 3 floors give 9.9, and the 8-floor tower gives
            // 25.9.
            float eaveHeight = floors * 3.2f + 0.3f;
            var wall = Plaster[rng.Next(Plaster.Length)];
            var roof = rng.NextDouble() < 0.7 ? RoofTiles : RoofGrey;
            var shutter = Shutter[rng.Next(Shutter.Length)];

            // Every rng draw shifts all later houses. The tower skips this draw through the
            // short-circuit, so reordering draws changes the whole town.
            bool timbered = tower == false && rng.NextDouble() < 0.4;

            int rows = k1 - k0 + 1;
            var lineA = new Vector3[rows];
            var lineB = new Vector3[rows];
            var right = new Vector3[rows];

            for (int j = 0; j < rows; j++)
            {
                int k = k0 + j;
                Column(col, site.Half(k), out float fa, out float fb);
                float offA = fa * inside, offB = fb * inside;
                // Keep offA below offB after the flip, so lineA always faces -right and lineB
                // faces +right, matching the signs passed to Frontage.
                if (offA > offB)
                    (offA, offB) = (offB, offA);
                lineA[j] = site.Point(k, offA);
                lineB[j] = site.Point(k, offB);
                right[j] = course.Right(site.At(k));
            }

            // One ground level for the whole house, taken at its middle row.
            float ground = lineA[rows / 2].y;
            // Plinths, openings and lanterns are measured from this one ground; only wall bottoms
            // follow each corner's own height.
            float eave = ground + eaveHeight;

            Frontage(lineA, -1f);
            Frontage(lineB, 1f);

            // End walls on the two ends of the row, each with a gable triangle.
            float capHeight = 0f;
            foreach (bool end in new[] { false, true })
            {
                int j = end ? rows - 1 : 0;
                // This points out of the house along the course; y is dropped so the normal stays
                // horizontal.
                Vector3 outer = course.Tangents[site.At(k0 + j)] * (end ? 1f : -1f);
                outer.y = 0f;
                outer.Normalize();
                var a = lineA[j];
                var b = lineB[j];
                // The wall reaches 0.4 below each corner's own height, so it still meets the
                // ground on a slope.
                props.Panel(Flat(a, a.y - 0.4f), Flat(b, b.y - 0.4f), Flat(b, eave), Flat(a, eave), outer, wall, collide: true);
                Plinth(a, b, -0.4f, 1.1f, outer, StoneBase, proud: 0.03f);
                float len = Vector3.Distance(a, b);
                var dir = (b - a).normalized;
                // One window column per 4.2 of width, at least one; a 13-wide end gets 3 columns,
                // at 1/6, 1/2 and 5/6.
                int columns = Mathf.Max(1, Mathf.FloorToInt(len / 4.2f));
                for (int c = 0; c < columns; c++)
                {
                    var center = Vector3.Lerp(a, b, (c + 0.5f) / columns);
                    for (int f = 0; f < floors; f++)
                        Opening(center, dir, f, outer, door: false);
                }
                // The roof below takes each row's own Cap too, so the ridge meets both gable tips.
                capHeight = Cap(j);
                // The tower's flat top needs no gable.
                if (tower == false)
                    props.For(wall).Triangle(Flat(a, eave), Flat(b, eave), Flat((a + b) * 0.5f, eave + capHeight), outer);
            }

            // Roof: two slopes per row; the tower gets a flat top.
            for (int j = 0; j + 1 < rows; j++)
            {
                if (tower)
                    props.Panel(Flat(lineA[j], eave), Flat(lineB[j], eave), Flat(lineB[j + 1], eave), Flat(lineA[j + 1], eave), Vector3.up, roof);
                else
                {
                    var ridgeA = (lineA[j] + lineB[j]) * 0.5f;
                    var ridgeB = (lineA[j + 1] + lineB[j + 1]) * 0.5f;
                    // The eaves overhang the walls by 0.5 sideways and sit 0.25 below the eave
                    // line.
                    var offLeft = lineA[j] - right[j] * 0.5f;
                    var offLeft2 = lineA[j + 1] - right[j + 1] * 0.5f;
                    var offRight = lineB[j] + right[j] * 0.5f;
                    var offRight2 = lineB[j + 1] + right[j + 1] * 0.5f;
                    // Ridge runs along the centre line at gable height so it meets the gable tip.
                    props.Panel(Flat(offLeft, eave - 0.25f), Flat(ridgeA, eave + Cap(j)), Flat(ridgeB, eave + Cap(j + 1)), Flat(offLeft2, eave - 0.25f), -right[j] + Vector3.up * 1.2f, roof);
                    props.Panel(Flat(ridgeA, eave + Cap(j)), Flat(offRight, eave - 0.25f), Flat(offRight2, eave - 0.25f), Flat(ridgeB, eave + Cap(j + 1)), right[j] + Vector3.up * 1.2f, roof);
                }
            }

            if (tower)
            {
                // Square pyramid roof on the tower, turned 45°.
                var mid = (lineA[rows / 2] + lineB[rows / 2]) * 0.5f;
                float width = Vector3.Distance(lineA[rows / 2], lineB[rows / 2]);
                props.Prism(Flat(mid, eave), 13f, width * 0.62f, RoofGrey, 4, 0.2f, tilt: site.Facing((k0 + k1) / 2) * Quaternion.Euler(0f, 45f, 0f));

                // A pale panel high up on both long sides.
                foreach (float sign in new[] { -1f, 1f })
                {
                    var p = (sign > 0f ? lineB : lineA)[rows / 2];
                    var outer = right[rows / 2] * sign;
                    // The band runs from 4 to 1.6 below the eave and 2.2 along the course; on the
                    // tower that is 21.9 to 24.3 above ground.
                    Plinth(p - course.Tangents[site.At(k0 + rows / 2)] * 1.1f, p + course.Tangents[site.At(k0 + rows / 2)] * 1.1f, eaveHeight - 4f, eaveHeight - 1.6f, outer, new Color(0.92f, 0.90f, 0.80f), proud: 0.08f);
                }
            }
            else
            {
                // Chimneys on the roof
                int chimneys = rng.Next(0, 3);
                for (int k = 0; k < chimneys; k++)
                {
                    int row = rng.Next(0, rows);
                    var center = (lineA[row] + lineB[row]) * 0.5f + right[row] * ((float)rng.NextDouble() * 2f - 1f);
                    props.Box(Flat(center, eave + Cap(row) + 0.4f), Quaternion.LookRotation(course.Tangents[site.At(k0 + row)], Vector3.up), new Vector3(0.8f, 1.8f, 0.8f), StoneBase);
                }
            }

            // Wall, plinth, timbering, windows, doors and lanterns along one long side.
            void Frontage(Vector3[] line, float sign)
            {
                for (int j = 0; j + 1 < rows; j++)
                {
                    var outer = right[j] * sign;

                    var a = line[j];
                    var b = line[j + 1];
                    props.Panel(Flat(a, a.y - 0.4f), Flat(b, b.y - 0.4f), Flat(b, eave), Flat(a, eave), outer, wall, collide: true);
                    Plinth(a, b, -0.4f, 1.1f, outer, StoneBase, proud: 0.03f);
                    if (timbered)
                        for (int f = 1; f <= floors; f++)
                            Plinth(a, b, f * 3.2f - 0.1f, f * 3.2f + 0.15f, outer, Timber, proud: 0.04f);

                    if (timbered && j % 2 == 0)
                    {
                        // Posts by the left edge, at every other row
                        var bb = a + (b - a) * 0.08f;
                        // Posts fill floors 1 up to the top floor, with none on the ground floor.
                        for (int f = 1; f < floors; f++)
                            Plinth(a, bb, f * 3.2f, (f + 1) * 3.2f, outer, Timber, proud: 0.04f);
                    }

                    // Window columns sit on odd rows and need a row on each side, so direction
                    // spans j to j + 2.
                    if (j % 2 != 0 || j + 2 >= rows)
                        continue;
                    var center = line[j + 1];
                    var dir = (line[j + 2] - line[j]).normalized;

                    // A ground floor door in every third window column.
                    bool doorFirst = j / 2 % 3 == 1;
                    for (int f = 0; f < floors; f++)
                    {
                        if (f == 0 && doorFirst)
                            Opening(center, dir, 0, outer, door: true);
                        else
                            Opening(center, dir, f, outer, door: false);
                    }

                    if (j / 2 % 4 == 0)
                        props.Box(Flat(center + outer * 0.22f - dir * 1.9f, ground + 3.1f), Quaternion.LookRotation(outer, Vector3.up), new Vector3(0.28f, 0.50f, 0.28f), Lantern);
                }
            }

            // The gable height for row j's width: 0.36 of it, clamped, so an 8-wide end gives 2.88
            // and a 20-wide end hits 5.5.
            float Cap(int j) => Mathf.Clamp(Vector3.Distance(lineA[j], lineB[j]) * 0.36f, 2.2f, 5.5f);

            void Plinth(Vector3 p0, Vector3 p1, float y0, float y1, Vector3 outward, Color color, float proud = 0.05f)
            {
                Vector3 offset = outward * proud;
                // Heights are taken from ground, not from p0 or p1.
                props.Panel(Flat(p0 + offset, ground + y0), Flat(p1 + offset, ground + y0), Flat(p1 + offset, ground + y1), Flat(p0 + offset, ground + y1), outward, color);
            }

            void Opening(Vector3 center, Vector3 along, int floor, Vector3 outward, bool door)
            {
                // top is where the opening starts, counted from ground: windows start 1.5 and
                // doors 0.8 above their floor, so a first-floor window runs from 4.7 to 6.3.
                float top = floor * 3.2f + (door ? 0.8f : 1.5f);
                float width = door ? 0.8f : 0.55f;
                float height = door ? 2.4f : 1.6f;
                // Proud values rise from 0.04 for the window to 0.06 for the shutters to 0.1 for
                // the sill, so overlapping panels never lie in one plane.
                Plinth(center - along * width, center + along * width, top, top + height, outward, door ? DoorWood : WindowColor, proud: 0.04f);
                if (door)
                    return;
                Plinth(center - along * (width + 0.55f), center - along * width, top, top + height, outward, shutter, proud: 0.06f);
                Plinth(center + along * width, center + along * (width + 0.55f), top, top + height, outward, shutter, proud: 0.06f);
                Plinth(center - along * (width + 0.2f), center + along * (width + 0.2f), top - 0.12f, top, outward, StoneBase, proud: 0.1f);
            }
        }

        /// <summary>
        /// Keeps x and z and replaces the height.
        /// </summary>
        internal static Vector3 Flat(Vector3 p, float y) => new Vector3(p.x, y, p.z);
    }
}
