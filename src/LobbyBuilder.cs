using System.Collections.Generic;
using UnityEngine;

namespace IxraTia
{
    /// <summary>
    /// Builds the lobby: a row of garages, one per player slot, and the ready
    /// area the cars drive to.
    /// </summary>
    public class LobbyBuilder : MonoBehaviour
    {
        public int Slots = 8;
        public Material ConcreteMaterial;
        public float GarageSpacing = 16f;
        public float GarageRowZ = -52f;
        [System.NonSerialized]
        public Vector3 ReadyCenter = new Vector3(82f, 0f, -20f);
        [System.NonSerialized]
        public Vector2 ReadySize = new Vector2(30f, 14f);

        private const float PadTop = 0.08f;

        public static readonly Color[] PlayerColors =
        {
            new Color(0.95f, 0.50f, 0.12f),
            new Color(0.20f, 0.45f, 0.95f),
            new Color(0.60f, 0.30f, 0.85f),
            new Color(0.95f, 0.80f, 0.15f),
            new Color(0.10f, 0.70f, 0.70f),
            new Color(0.95f, 0.40f, 0.65f),
            new Color(0.85f, 0.15f, 0.15f),
            new Color(0.55f, 0.80f, 0.20f),
            new Color(0.92f, 0.92f, 0.90f),
            new Color(0.16f, 0.16f, 0.18f),
            new Color(0.10f, 0.40f, 0.20f),
            new Color(0.12f, 0.20f, 0.50f),
            new Color(0.50f, 0.30f, 0.16f),
            new Color(0.60f, 0.62f, 0.66f),
            new Color(0.45f, 0.10f, 0.20f),
            new Color(0.98f, 0.65f, 0.55f),
        };

        /// <summary>
        /// The green of the ready area: its floor and its signs.
        /// </summary>
        public static readonly Color ReadyGreen = new Color(0.20f, 0.75f, 0.30f);
        private static readonly Color ShedGrey = new Color(0.78f, 0.78f, 0.76f);
        private static readonly Color RoofGrey = new Color(0.30f, 0.31f, 0.34f);

        public Garage[] Garages { get; private set; }

        private Transform root;

        public void Build()
        {
            // Build runs once: while the pieces root exists, later calls return without
            // rebuilding.
            if (root) return;

            root = new GameObject("Lobby pieces").transform;
            root.SetParent(transform, false);

            // One garage per slot, so Garages.Length equals Slots as it was at build time.
            Garages = new Garage[Slots];
            for (int i = 0; i < Slots; i++) Garages[i] = BuildGarage(i);

            // Near edge of the ready area in z, which is where the platform block starts.
            float zMin = ReadyCenter.z - ReadySize.y * 0.5f;

            // One concrete slab in front of the row of garages.
            float span = Slots * GarageSpacing * 0.5f + 2f;
            var lot = new MeshBuild { UvPerMeter = 1f / 4f };
            // With 8 slots at 16 m the span is 66, so the slab runs from x -66 to 66, past the
            // outer sheds' walls at ±63.5. It starts at GarageRowZ + 8.5, the front face of the
            // sheds, and runs 40 m out.
            lot.Block(new Vector3(-span, -0.3f, GarageRowZ + 8f + 0.5f),
                      new Vector3(span * 2f, 0.33f, 40f));
            lot.Spawn("Apron", root, ConcreteMaterial, true);

            var yard = new MeshBuild();
            // Block takes a corner and a size, so the corner is pulled back by half the size to
            // centre the platform on ReadyCenter, with its top at PadTop.
            yard.Block(new Vector3(ReadyCenter.x - ReadySize.x * 0.5f, 0f, zMin),
                       new Vector3(ReadySize.x, PadTop, ReadySize.y));
            yard.Spawn("Ready platform", root, Surfaces.For(SurfaceKind.Concrete, ReadyGreen), true);

            // Thin white lines either side of each ready spot.
            var bays = new MeshBuild();
            for (int i = 0; i < Slots; i++)
            {
                // ReadySpot is in world space, on the pad's top; the bays are built in root's space.
                Vector3 p = transform.InverseTransformPoint(ReadySpot(i));
                // Lines sit 1.75 m either side of the spot, making 3.5 m bays, each 5.2 m long and
                // centred on the spot in z.
                for (int side = -1; side <= 1; side += 2)
                    bays.Block(p + new Vector3(side * 1.75f - 0.06f, 0f, -2.6f),
                               new Vector3(0.12f, 0.01f, 5.2f));
            }
            bays.Spawn("Ready bays", root, Surfaces.For(Color.white), false);

            float halfZ = ReadySize.y * 0.5f;
            float halfX = ReadySize.x * 0.5f;

            // One sign beside the short side facing the garages, one beyond the far side.
            Vector3 gateSign = ReadyCenter + new Vector3(-halfX - 1.5f, 0f, 0f);
            Board(gateSign, Vector3.left, 11f);

            Vector3 farWall = ReadyCenter + new Vector3(0f, 0f, -halfZ - 1.5f);
            Board(farWall, Vector3.forward, 14f);
        }

        /// <summary>
        /// A green sign reading READY from both sides, on two posts.
        /// </summary>
        private void Board(Vector3 at, Vector3 facing, float width)
        {
            var face = Quaternion.LookRotation(facing);
            var span = face * Vector3.right;

            var posts = new MeshBuild();
            // Posts stand 0.6 m in from each end of the panel, 2.2 m tall and centred at 1.1 m, so
            // they reach from the ground to the panel's underside.
            for (int side = -1; side <= 1; side += 2)
                posts.Box(at + span * side * (width * 0.5f - 0.6f) + Vector3.up * 1.1f,
                          face, new Vector3(0.35f, 2.2f, 0.35f));
            posts.Spawn("Ready sign posts", root, Surfaces.For(ShedGrey), true);

            var panel = new MeshBuild();
            // 3.8 is the post top (2.2) plus half the 3.2 m panel, so the panel rests on the
            // posts.
            float high = 2.2f + 3.2f * 0.5f;
            panel.Box(at + Vector3.up * high, face,
                      new Vector3(width, 3.2f, 0.30f));
            panel.Spawn("Ready sign", root, Surfaces.For(ReadyGreen), true);

            var words = new MeshBuild();
            // Letters go on both faces; 0.15 is half the panel's 0.30 depth, so each word starts
            // at a face.
            foreach (var side in new[] { facing, -facing })
                BlockWord(words, "READY", at + Vector3.up * high, side, 0.15f, 0.3f);
            words.Spawn("Ready sign letters", root, Surfaces.For(Color.white), false);
        }

        /// <summary>
        /// Lays a word out of boxes on one face of a sign: one box per run of
        /// lit pixels in each row of a glyph.
        /// </summary>
        private static void BlockWord(MeshBuild mesh, string word, Vector3 center,
                                      Vector3 side, float faceOffset, float pixel)
        {
            var face = Quaternion.LookRotation(side);
            // A viewer on this face looks along -side, so their right is this axis and the word
            // reads left to right rather than mirrored.
            var span = Quaternion.LookRotation(-side) * Vector3.right;
            // Columns along the wall, six to a letter, which leaves a one-pixel
            // gap between letters.
            int columns = word.Length * 6 - 1;
            // Pushed off the face so the letters don't z-fight with the panel.
            var at = center + side * (faceOffset + 0.025f);
            // For READY, columns is 29: at 0.3 m a pixel the word is 8.7 m wide and 2.1 m tall,
            // inside both signs' panels.
            for (int letter = 0; letter < word.Length; letter++)
            {
                // A character with no glyph is skipped but still takes its six columns.
                if (!Glyphs.TryGetValue(letter < word.Length ? word[letter] : ' ', out var rows)) continue;
                for (int row = 0; row < 7; row++)
                {
                    // Every glyph must have seven rows of five characters; a shorter row would
                    // index out of range.
                    string line = rows[row];
                    for (int col = 0; col < 5; col++)
                    {
                        if (line[col] != '#') continue;
                        // Consecutive lit pixels in a row become one wider box, and col then skips
                        // past them.
                        int run = 1;
                        while (col + run < 5 && line[col + run] == '#') run++;
                        // The run's left edge in pixels from the word's centre: letter 0, col 0 of
                        // READY gives -14.5.
                        float across = letter * 6 + col - columns * 0.5f;
                        // Row 3 sits at the centre height, so a glyph spans 3.5 pixels above and
                        // below it.
                        var place = at + span * ((across + run * 0.5f) * pixel)
                                  + Vector3.up * ((3 - row) * pixel);
                        mesh.Box(place, face, new Vector3(run * pixel, pixel, 0.05f));
                        col += run - 1;
                    }
                }
            }
        }

        private Garage BuildGarage(int index)
        {
            var go = new GameObject("Garage " + (index + 1));
            go.transform.SetParent(root, false);

            // Centres the row on x = 0: with 8 slots at 16 m the garages sit from -56 to 56.
            float x = (index - (Slots - 1) * 0.5f) * GarageSpacing;
            go.transform.localPosition = new Vector3(x, 0f, GarageRowZ);

            var garage = go.AddComponent<Garage>();
            garage.Index = index;

            var t = go.transform;
            // Colours repeat after 16 slots.
            var color = PlayerColors[index % PlayerColors.Length];

            // A shed: two sides and a back, with a door opening at the front.
            float halfW = 7f;
            float halfD = 8f;
            float h = 7f;
            float w = 0.5f;

            var shed = new MeshBuild();
            // The interior is 14 by 16 m, twice halfW and halfD.
            shed.Block(new Vector3(-halfW - w, 0f, -halfD - w), new Vector3(w, h, 2 * halfD + 2 * w)); // side
            shed.Block(new Vector3(halfW, 0f, -halfD - w), new Vector3(w, h, 2 * halfD + 2 * w)); // side
            shed.Block(new Vector3(-halfW, 0f, -halfD - w), new Vector3(2 * halfW, h, w)); // back
            // Jambs either side of the door, and the strip above it.
            float jamb = 1.5f;
            shed.Block(new Vector3(-halfW, 0f, halfD), new Vector3(jamb, h, w)); // jamb
            shed.Block(new Vector3(halfW - jamb, 0f, halfD), new Vector3(jamb, h, w)); // jamb
            // Leaves an opening 11 m wide and 5.5 m tall; the strip fills from 5.5 m up to the
            // roofline.
            shed.Block(new Vector3(-halfW + jamb, 5.5f, halfD), new Vector3(2 * halfW - 2 * jamb, h - 5.5f, w)); // over the door
            shed.Spawn("Walls", t, Surfaces.For(SurfaceKind.Corrugated, ShedGrey), true);

            var floor = new MeshBuild { UvPerMeter = 1f / 4f };
            floor.Block(new Vector3(-halfW - w, -0.3f, -halfD - w),
                        new Vector3(2 * halfW + 2 * w, 0.33f, 2 * halfD + 2 * w));
            floor.Spawn("Floor", t, ConcreteMaterial, true);

            var roof = new MeshBuild();
            roof.Block(new Vector3(-halfW - w - 0.3f, h, -halfD - w - 0.3f),
                       new Vector3(2 * halfW + 2 * w + 0.6f, 0.4f, 2 * halfD + 2 * w + 0.6f));
            // The roof casts no shadow.
            roof.Spawn("Roof", t, Surfaces.For(SurfaceKind.Corrugated, RoofGrey), true)
                .GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            // A band in the player's colour round the top of the shed.
            var bar = new MeshBuild();
            // 0.05 m proud of the walls so the band doesn't z-fight with them; it runs from 6.2 to
            // 6.7 m.
            bar.Block(new Vector3(-halfW - w - 0.05f, h - 0.8f, -halfD - w - 0.05f),
                      new Vector3(2 * halfW + 2 * w + 0.1f, 0.5f, 2 * halfD + 2 * w + 0.1f));
            garage.Stripe = bar.Spawn("Stripe", t, Surfaces.For(color), false).GetComponent<MeshRenderer>();

            var door = new GameObject("Door").transform;
            door.SetParent(t, false);
            door.localPosition = new Vector3(0f, 5.5f, halfD + w + 0.12f); // hinge at the top, panel hangs down
            var roller = new MeshBuild();
            // Centred half its height below the hinge so its top edge meets it; 11.3 m overlaps
            // the 11 m opening slightly on each side.
            roller.Box(new Vector3(0f, -5.5f * 0.5f, 0f), Quaternion.identity,
                       new Vector3(11.3f, 5.5f, 0.2f));
            for (int i = 1; i < 5; i++) // corrugation
                roller.Box(new Vector3(0f, -5.5f * i / 5f, 0.12f), Quaternion.identity,
                           new Vector3(11f, 0.12f, 0.06f));
            // The door takes the player colour lightened by mixing in 15% white.
            garage.DoorPanel = roller.Spawn("Door panel", door, Surfaces.For(color * 0.85f + Color.white * 0.15f), true).GetComponent<MeshRenderer>();
            garage.Door = door;

            // The player's label above the door.
            garage.Label = Text("Player " + (index + 1), t.TransformPoint(new Vector3(0f, 6.25f, halfD + w + 0.05f)),
                                t.rotation * Quaternion.Euler(0f, 180f, 0f), 0.35f, Color.white);
            // The label sits at 6.25 m, in the strip above the door, turned 180° to read from the
            // front; reparenting with its world pose kept makes it move with the garage.
            garage.Label.transform.SetParent(t, true);

            garage.Snap(false);
            return garage;
        }

        private static Material textMaterial;

        /// <summary>
        /// One shared material for every label, however many slots there are,
        /// with ordinary depth testing.
        /// </summary>
        private static Material TextMaterial(Font font)
        {
            // Static, so the font seen first serves every builder and label afterwards.
            if (textMaterial) return textMaterial;
            textMaterial = new Material(font.material) { name = "Sign text" };
            // 4 is CompareFunction.LessEqual, so walls in front hide the text.
            textMaterial.SetFloat("unity_GUIZTestMode", 4f);
            return textMaterial;
        }

        private TextMesh Text(string text, Vector3 position, Quaternion rotation, float size, Color color)
        {
            var go = new GameObject("Label");
            go.transform.SetParent(root, false);
            go.transform.SetPositionAndRotation(position, rotation);
            var tm = go.AddComponent<TextMesh>();
            // The built-in font, available in every build.
            tm.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            go.GetComponent<MeshRenderer>().sharedMaterial = TextMaterial(tm.font);
            tm.text = text;
            tm.anchor = TextAnchor.MiddleCenter;
            tm.alignment = TextAlignment.Center;
            tm.fontSize = 64;
            tm.characterSize = size * 0.15f;
            tm.color = color;
            return tm;
        }

        // 5x7 glyphs for the letters the signs use.
        private static readonly Dictionary<char, string[]> Glyphs = new Dictionary<char, string[]>
        {
            ['R'] = new[] { "####.", "#...#", "#...#", "####.", "#.#..", "#..#.", "#...#" },
            ['E'] = new[] { "#####", "#....", "#....", "####.", "#....", "#....", "#####" },
            ['A'] = new[] { ".###.", "#...#", "#...#", "#####", "#...#", "#...#", "#...#" },
            ['D'] = new[] { "####.", "#...#", "#...#", "#...#", "#...#", "#...#", "####." },
            ['Y'] = new[] { "#...#", "#...#", ".#.#.", "..#..", "..#..", "..#..", "..#.." },
        };

        public Vector3 ReadySpot(int i)
        {
            // Two rows of spots: 8 slots gives 4 per row at 7.5 m spacing, at x offsets ±3.75 and
            // ±11.25 and z ±3.2 from the centre. With an odd count the second row has one fewer.
            int per = Mathf.CeilToInt(Slots / 2f);
            int row = i / per;
            int col = i % per;
            float spacing = ReadySize.x / per;
            Vector3 local = ReadyCenter + new Vector3((col - (per - 1) * 0.5f) * spacing, PadTop, row == 0 ? 3.2f : -3.2f);
            // Returned in world space, on the pad's top surface.
            return transform.TransformPoint(local);
        }

        public Vector3 FromReadyCenter(Vector3 world)
        {
            Vector3 local = transform.InverseTransformPoint(world);
            // In this builder's local axes, with y = 0 at the pad's top rather than at
            // ReadyCenter.
            return local - ReadyCenter - Vector3.up * PadTop;
        }

        // The height band above the pad a seat must be in to count as in the ready area.
        public const float ReadyAreaLow = 0.10f;
        public const float ReadyAreaHigh = 3.5f;
        // 5 km/h in metres per second.
        public const float ReadySpeed = 1.388889f;

        /// <summary>
        /// Bounds are inclusive; y is measured from the pad top, so a seat lower than 0.10 m above
        /// the pad doesn't count.
        /// </summary>
        public bool InReadyArea(Vector3 seatWorld)
        {
            Vector3 rel = FromReadyCenter(seatWorld);
            return Mathf.Abs(rel.x) <= ReadySize.x * 0.5f
                && Mathf.Abs(rel.z) <= ReadySize.y * 0.5f
                && rel.y >= ReadyAreaLow && rel.y <= ReadyAreaHigh;
        }
    }
}
