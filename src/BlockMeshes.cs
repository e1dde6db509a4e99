/*
 * Builds procedural Unity meshes for vehicle building blocks from a block type and a size in
 * cells, and caches them. A caller asks `Get`, `WheelHub`, `SteeringWheel`, the lever methods,
 * `SuspensionPart` or `Details`. Each converts the size to metric extents (size times `Cell`) and
 * drives a private `Builder` through shape helpers. The `Builder` collects vertices, normals, UVs
 * and triangles and turns them into a `Mesh`. Results are cached by block type, size and a slot
 * number; a cached mesh that Unity has since destroyed is rebuilt on the next request. The public
 * position helpers return the same coordinates the shape code uses, so callers can place wheels,
 * levers, gauges and suspension pieces to match the geometry.
 */
using System.Collections.Generic;
using UnityEngine;

namespace IxraTia
{
    public static class BlockMeshes
    {
        /// <summary>
        /// Every block extent is its size in cells times this value, and grid UVs count one unit
        /// per cell of it.
        /// </summary>
        private const float Cell = BlockCatalog.Cell;

        // A plate's backing is 12mm thick and its face sits 8mm on top of it.
        private const float PlateBack = 0.012f;
        private const float PlateFace = 0.008f;
        private const float PlateRim = 0.012f;

        /// <summary>
        /// `SeatFloor` is the thickness of the cockpit floor slab. `DashDepth` and `DashRise` set
        /// the dashboard's depth and how far it rises above the block. Both are also reused below
        /// as plain lengths and factors in other shapes.
        /// </summary>
        private const float SeatFloor = 0.08f;
        private const float DashDepth = 0.07f;
        private const float DashRise = 0.1f;
        private const float VisorDepth = 0.08f;
        private const float VisorThick = 0.02f;
        public const float ThrottleTravel = 28f;
        public const float HandbrakeOff = 62f;
        public const float HandbrakeOn = 22f;
        private const float SuspPlate = 0.08f;

        /// <summary>
        /// Z of a license plate's front surface: the block's back face, plus the backing, plus the
        /// face layer. With ext.z = 0.1 this is -0.05 + 0.012 + 0.008 = -0.03.
        /// </summary>
        public static float PlateFront(Vector3 ext)
        {
            return -ext.z * 0.5f + PlateBack + PlateFace;
        }

        // Size of the flat panel area a plate has on its face.
        public static Vector2 PlateFaceSize(Vector3 ext)
        {
            // The extents are inset by the backing thickness on every side. A 0.5 x 0.25 plate
            // gives 0.476 x 0.226.
            return new Vector2(ext.x - PlateBack * 2f, ext.y - PlateBack * 2f);
        }

        /// <summary>
        /// Every vertex on a plain surface gets this one UV, so plain surfaces show a single spot
        /// of the texture instead of the cell grid.
        /// </summary>
        private static readonly Vector2 PlainUV = new Vector2(0.2f, 0.2f);

        /// <summary>
        /// The int in the key is a slot: 0 for block bodies, 1 for wheel hubs, 2 for the steering
        /// wheel, 3/4 and 13/14 for lever sticks and grips, and 10 plus the part index under
        /// `Suspension` for suspension parts.
        /// </summary>
        private static readonly Dictionary<(BlockType, Vector3Int, int), Mesh> cache =
            new Dictionary<(BlockType, Vector3Int, int), Mesh>();

        /// <summary>
        /// 25 degrees about x. It orients the steering column built in `Seat`, and it is public so
        /// the wheel itself can be turned the same way.
        /// </summary>
        public static readonly Quaternion SteeringWheelTilt = Quaternion.Euler(25f, 0f, 0f);

        private static readonly Color Chrome = new Color(0.78f, 0.79f, 0.82f);
        private static readonly Color Glow = new Color(0.35f, 0.95f, 1f);
        private static readonly Color Copper = new Color(0.85f, 0.5f, 0.25f);
        public static readonly Color SpringColor = new Color(0.95f, 0.78f, 0.35f);
        public static readonly Color DarkArm = new Color(0.22f, 0.2f, 0.2f);

        /// <summary>
        /// Returns the cached body mesh if it is still alive; otherwise it builds one through the
        /// switch and stores it. A type with no case falls through with an empty builder and yields
        /// an empty mesh.
        /// </summary>
        public static Mesh Get(BlockType type, Vector3Int size)
        {
            var key = (type, size, 0);
            // `&& mesh` uses Unity's object truth test, so an entry whose mesh was destroyed
            // counts as missing and is rebuilt.
            if (cache.TryGetValue(key, out var mesh) && mesh)
            {
                return mesh;
            }

            // For example, size (2,1,1) gives extents (2*Cell, Cell, Cell), centred on the origin.
            var ext = (Vector3)size * Cell;
            var b = new Builder(ext);
            switch (type)
            {
                case BlockType.Box:
                    b.Box(Vector3.zero, ext);
                    break;
                case BlockType.Wedge:
                    b.Wedge(ext);
                    break;
                case BlockType.Seat:
                    Seat(b, ext);
                    break;
                case BlockType.Suspension:
                    Suspension(b, ext);
                    break;
                case BlockType.SteeringHinge:
                case BlockType.WideSteeringHinge:
                    Hinge(b, ext);
                    break;
                case BlockType.RoadWheel:
                    b.Plain = true;
                    // Radius is half the block height and width is 96% of the block width. It has
                    // 28 even sides with no tread.
                    b.CylinderX(Vector3.zero, ext.y * 0.5f, ext.x * 0.96f, 28, 0f);
                    break;
                case BlockType.OffroadWheel:
                    b.Plain = true;
                    // Uses 20 sides, with every other side sunk by 9% of the radius to form a
                    // knobbly tread.
                    b.CylinderX(Vector3.zero, ext.y * 0.5f, ext.x * 0.96f, 20, 0.09f);
                    break;
                case BlockType.PowerCore:
                    b.Box(Vector3.zero, ext);
                    break;
                case BlockType.ElectricMotor:
                    b.Box(Vector3.zero, ext);
                    break;
                case BlockType.SmallEngine:
                    // A box 65% of the block's height, resting on the block bottom. With ext.y = 1
                    // the centre is -0.5 + 0.325 = -0.175, so it spans -0.5 to 0.15.
                    b.Box(
                        new Vector3(0f, -ext.y * 0.5f + ext.y * 0.65f * 0.5f, 0f),
                        new Vector3(ext.x, ext.y * 0.65f, ext.z));
                    break;
                case BlockType.V8Engine:
                    V8(b, ext);
                    break;
                case BlockType.Headlight:
                case BlockType.Taillight:
                    b.Plain = true;
                    b.Box(Vector3.zero, ext);
                    break;
                case BlockType.LicensePlate:
                    b.Plain = true;
                    // Only the backing slab sits here, flush with the block's back face. The
                    // coloured face layer is built in `Details`.
                    b.Box(
                        new Vector3(0f, 0f, -ext.z * 0.5f + PlateBack * 0.5f),
                        new Vector3(ext.x, ext.y, PlateBack));
                    break;
                case BlockType.Spoiler:
                    Spoiler(b, ext);
                    break;
            }

            mesh = b.ToMesh($"{type}_{size.x}x{size.y}x{size.z}");
            cache[key] = mesh;
            return mesh;
        }

        /// <summary>
        /// The hub is cached under slot 1, so it never collides with the tyre body of the same type
        /// and size.
        /// </summary>
        public static Mesh WheelHub(BlockType type, Vector3Int size)
        {
            var key = (type, size, 1);
            if (cache.TryGetValue(key, out var mesh) && mesh)
            {
                return mesh;
            }

            var ext = (Vector3)size * Cell;
            var b = new Builder(ext) { Plain = true };
            // The hub radius is a fraction of the tyre radius: 48% for the off-road wheel, whose
            // tread sinks to 91%, and 55% otherwise.
            var r = ext.y * 0.5f * (type == BlockType.OffroadWheel ? 0.48f : 0.55f);
            const float overhang = 0.02f;
            b.CylinderX(Vector3.zero, r, ext.x, 8, 0f);
            // The cross bar is 0.02 wider than the tyre, so it sticks out 0.01 past each side.
            b.Box(Vector3.zero, new Vector3(ext.x + overhang, r * 0.5f, r * 0.5f));
            mesh = b.ToMesh($"Hub_{type}_{size.x}");
            cache[key] = mesh;
            return mesh;
        }

        // The steering wheel, centered on its axle at the origin.
        public static Mesh SteeringWheel()
        {
            // The wheel does not depend on any block size, so it is filed under `Seat` with a zero
            // size and slot 2.
            var key = (BlockType.Seat, Vector3Int.zero, 2);
            if (cache.TryGetValue(key, out var mesh) && mesh)
            {
                return mesh;
            }

            var b = new Builder(Vector3.one) { Plain = true };
            const float r = 0.13f;
            const float barH = 0.018f;
            const int spokes = 14;
            // This is the rim circumference split into 14 segments, lengthened by 8% so
            // neighbouring boxes overlap. For r = 0.13 that is about 0.0583 * 1.08, roughly 0.063.
            var segLen = 2f * Mathf.PI * r / spokes * 1.08f;
            for (var i = 0; i < spokes; i++)
            {
                // The half-step offset centres each segment between two spoke angles. Rotating
                // each box by its angle turns its long y side along the rim's tangent.
                var a = (i + 0.5f) * Mathf.PI * 2f / spokes;
                var p = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f) * r;
                b.Box(p, new Vector3(0.022f, segLen, 0.022f), Quaternion.Euler(0f, 0f, a * Mathf.Rad2Deg));
            }
            const float barW = 0.13f;
            // Three spokes run left, right and down from the hub. Each is 0.13 long and centred at
            // 0.065, so it spans from the centre exactly to the rim radius.
            b.Box(new Vector3(-0.065f, 0f, 0f), new Vector3(barW, barH, 0.012f));
            b.Box(new Vector3(0.065f, 0f, 0f), new Vector3(barW, barH, 0.012f));
            b.Box(new Vector3(0f, -0.065f, 0f), new Vector3(barH, barW, 0.012f));
            b.Box(Vector3.zero, new Vector3(0.06f, 0.05f, 0.03f));
            mesh = b.ToMesh("Steering wheel");
            cache[key] = mesh;
            return mesh;
        }

        // Everything in the cockpit shares one frame: seat bottom centered,
        // +y up. The wheel hangs over the dashboard, and the levers sit on
        // the floor beside the seat.
        private static float SeatWidth(Vector3 ext)
        {
            // With ext.x = 1 the seat is 0.56 wide. Both lever positions sit 5 cm outside half of
            // this width.
            return ext.x * 0.56f;
        }

        private static float FloorTop(Vector3 ext)
        {
            // The top surface of the floor slab, which the cushion, the dashboard and the levers
            // stand on.
            return -ext.y * 0.5f + SeatFloor;
        }

        private static float DashTop(Vector3 ext)
        {
            // The dashboard rises `DashRise` above the block's top face, so it pokes out of the
            // block.
            return ext.y * 0.5f + DashRise;
        }

        private static float DashBack(Vector3 ext)
        {
            return ext.z * 0.5f - DashDepth;
        }

        /// <summary>
        /// Only the floor is gridded. `Plain` is switched on for every later part and switched off
        /// again at the end.
        /// </summary>
        private static void Seat(Builder b, Vector3 ext)
        {
            var h = ext * 0.5f;
            var top = FloorTop(ext);
            var w = SeatWidth(ext);

            // Floor across the whole block, with grid faces.
            b.Box(new Vector3(0f, -h.y + SeatFloor * 0.5f, 0f), new Vector3(ext.x, SeatFloor, ext.z));

            b.Plain = true;

            // Seat cushion on the floor.
            const float footH = DashDepth;
            // `footBack` is 10% of the depth. The cushion runs from the back edge -h.z forward to
            // `footBack`; with ext.z = 1 it spans -0.5 to 0.1.
            var footBack = ext.z * DashRise;
            b.Box(
                new Vector3(0f, top + footH * 0.5f, (-h.z + footBack) * 0.5f),
                new Vector3(w, footH, h.z + footBack));

            // Backrest along the back edge, up to the top of the block.
            const float backH = DashDepth;
            // The backrest is 0.07 thick against the back edge and spans from the floor top to the
            // block top.
            b.Box(
                new Vector3(0f, (top + h.y) * 0.5f, -h.z + backH * 0.5f),
                new Vector3(w, h.y - top, backH));

            // Side bolsters along the cushion.
            const float restT = 0.03f;
            const float restD = 0.06f;
            foreach (var x in new[] { -1f, 1f })
            {
                // Each bolster sits along the cushion's outer edge, starting on the cushion top.
                // It spans in depth from the backrest's front face to the cushion's front end.
                b.Box(
                    new Vector3(x * (w * 0.5f - restT * 0.5f), top + footH + restT, (-h.z + backH + footBack) * 0.5f),
                    new Vector3(restT, restD, h.z - backH + footBack));
            }

            var dashTop = DashTop(ext);
            var dashBack = DashBack(ext);

            // Dashboard: from the floor up to the dash top.
            b.Box(
                new Vector3(0f, (top + dashTop) * 0.5f, (dashBack + h.z) * 0.5f),
                new Vector3(ext.x, dashTop - top, DashDepth));

            // Visor across the dash top.
            // It is centred 10mm up so its 20mm thickness rests on the dash top. It is 80mm deep
            // from the front edge, so it reaches 10mm past the dash back.
            b.Box(new Vector3(0f, dashTop + 0.01f, h.z - 0.04f), new Vector3(ext.x * 0.5f, VisorThick, VisorDepth));

            // The steering column runs along the tilt from the wheel into the
            // dashboard.
            var steeringPos = SteeringWheelPosition(ext);
            var spokeDir = SteeringWheelTilt * Vector3.forward;
            // The tilted direction points forward and down, with a z component of cos 25°, about
            // 0.906. Dividing the z gap by it gives the run along the tilt up to the dashboard's
            // back face, and `VisorThick` sinks it further in. With ext.z = 1: (0.43 - 0.36) /
            // 0.906 + 0.02 ≈ 0.097.
            var spokeLen = (dashBack - steeringPos.z) / spokeDir.z + VisorThick;
            // The box's centre sits halfway along the run, and the same rotation lines its long z
            // side up with the column direction.
            b.Box(steeringPos + spokeDir * (spokeLen * 0.5f), new Vector3(0.035f, 0.035f, spokeLen), SteeringWheelTilt);

            b.Plain = false;
        }

        public static Vector3 SteeringWheelPosition(Vector3 ext)
        {
            // The wheel sits 30% of the height above the centre and 14 cm in from the front face,
            // just behind the dashboard.
            return new Vector3(0f, ext.y * 0.3f, ext.z * 0.5f - 0.14f);
        }

        public static Vector3 GaugePosition(Vector3 ext)
        {
            // The gauge sits 35 mm below the dash top and 6 mm behind the dashboard's back face,
            // on the seat side.
            return new Vector3(0f, DashTop(ext) - 0.035f, DashBack(ext) - 0.006f);
        }

        public static Vector3 ThrottleLeverPosition(Vector3 ext)
        {
            // The throttle stands on the floor to the right (+x) of the seat; the handbrake below
            // mirrors it to the left and sits a bit further back.
            return new Vector3(SeatWidth(ext) * 0.5f + 0.05f, FloorTop(ext), -0.02f);
        }

        public static Vector3 HandbrakeLeverPosition(Vector3 ext)
        {
            return new Vector3(-(SeatWidth(ext) * 0.5f + 0.05f), FloorTop(ext), -0.06f);
        }

        public static LeverMesh ThrottleLever()
        {
            return Lever(3, 0.2f, new Vector3(0.045f, 0.035f, 0.035f), new Color(0.08f, 0.08f, 0.09f));
        }

        public static LeverMesh HandbrakeLever()
        {
            return Lever(4, 0.22f, new Vector3(0.035f, DashDepth, 0.035f), new Color(0.85f, 0.15f, 0.12f));
        }

        /// <summary>
        /// The stick and grip are separate meshes so the grip can take its own colour. They are
        /// cached under `slot` and `slot + 10`; if either is missing, both are rebuilt. `length`
        /// and `grip` only matter when building, so later calls with the same slot get the first
        /// meshes back.
        /// </summary>
        private static LeverMesh Lever(int slot, float length, Vector3 grip, Color gripColor)
        {
            var stickKey = (BlockType.Seat, Vector3Int.zero, slot);
            var gripKey = (BlockType.Seat, Vector3Int.zero, slot + 10);
            if (!cache.TryGetValue(stickKey, out var stick) || !stick
                || !cache.TryGetValue(gripKey, out var gripMesh) || !gripMesh)
            {
                const float w = 0.05f;
                const float stickW = 0.016f;
                const float baseH = 0.024f;

                var s = new Builder(Vector3.one) { Plain = true };
                // The stick mesh has its origin on the floor at the lever's base: a small base
                // plate with the stick rising from it.
                s.Box(new Vector3(0f, baseH * 0.5f, 0f), new Vector3(w, baseH, 0.06f));
                s.Box(new Vector3(0f, length * 0.5f, 0f), new Vector3(stickW, length, stickW));
                stick = s.ToMesh($"Lever stick {slot}");
                cache[stickKey] = stick;

                var g = new Builder(Vector3.one) { Plain = true };
                // The grip is built in the same base-origin frame and starts 1 cm below the
                // stick's top, so the two overlap.
                g.Box(new Vector3(0f, length + grip.y * 0.5f - 0.01f, 0f), grip);
                gripMesh = g.ToMesh($"Lever grip {slot}");
                cache[gripKey] = gripMesh;
            }

            // The grip colour is not cached; it is passed back fresh on every call.
            return new LeverMesh { Stick = stick, Grip = gripMesh, GripColor = gripColor };
        }

        /// <summary>
        /// These suspension points take half extents `h` in the block frame. The pivot is half a
        /// cell in from the left side, 5 cm below the mounting plate.
        /// </summary>
        public static Vector3 SuspPivot(Vector3 h)
        {
            return new Vector3(-h.x + Cell * 0.5f, h.y - SuspPlate - 0.05f, 0f);
        }

        public static Vector3 SuspArmEnd(Vector3 h)
        {
            // The arm's outer end is one cell in from the right side and 0.1125 above the bottom.
            return new Vector3(h.x - Cell, -h.y + 0.1125f, 0f);
        }

        public static Vector3 SuspSpringTop(Vector3 h)
        {
            return new Vector3(-h.x + 0.3625f, h.y - 0.056f, 0f);
        }

        public static Vector3 SuspMountCenter(Vector3 h)
        {
            // The centre of the bottom-right cell, where the separate `Mount` part is placed.
            return new Vector3(h.x - Cell * 0.5f, -h.y + Cell * 0.5f, 0f);
        }

        // Where the spring meets the arm, most of the way out along it.
        public static Vector3 SuspSpringBottom(Vector3 pivot, Vector3 armEnd)
        {
            // For example, with the pivot at x = 0 and the arm end at x = 1, this gives x = 0.78,
            // raised 35 mm so the spring sits on top of the arm.
            return Vector3.Lerp(pivot, armEnd, 0.78f) + new Vector3(0f, 0.035f, 0f);
        }

        /// <summary>
        /// Builds only the fixed body: the plate and two housings. The moving arm, coil and rod are
        /// separate meshes from `SuspensionPart`.
        /// </summary>
        private static void Suspension(Builder b, Vector3 ext)
        {
            var h = ext * 0.5f;

            // Mounting plate along the top, gridded only on its top face.
            b.Box(
                new Vector3(-h.x + Cell * 0.5f, h.y - SuspPlate * 0.5f, 0f),
                new Vector3(Cell, SuspPlate, ext.z),
                Quaternion.identity,
                Builder.Top);

            // Plain housings for the spring top and the arm pivot.
            b.Plain = true;
            var springTop = SuspSpringTop(h);
            var springBack = -h.x + Cell;
            // The spring housing runs from one cell in from the left edge to 4 cm past the spring
            // top, and hangs 0.056 down from the block top.
            b.Box(
                new Vector3((springBack + springTop.x + 0.04f) * 0.5f, h.y - 0.056f * 0.5f, 0f),
                new Vector3(springTop.x + 0.04f - springBack, 0.056f, ext.z * 0.8f));
            var pivot = SuspPivot(h);
            // A 0.1 cube (using `DashRise` as a length), raised 25 mm above the pivot point.
            b.Box(pivot + new Vector3(0f, 0.025f, 0f), new Vector3(DashRise, DashRise, ext.z * 0.8f));
            b.Plain = false;
        }

        private static void V8(Builder b, Vector3 ext)
        {
            var h = ext * 0.5f;

            // Block filling the lower half.
            b.Box(
                new Vector3(0f, -h.y + ext.y * 0.25f, 0f),
                new Vector3(ext.x, ext.y * 0.5f, ext.z));

            // The two cylinder banks, tilted out into a V.
            b.Plain = true;
            var flat = ext.x * 0.32f;
            foreach (var x in new[] { -1f, 1f })
            {
                // The banks are square boxes, 32% of the width on a side, placed at ±22% of the
                // width. They are turned by mirrored ±35° angles about z.
                b.Box(
                    new Vector3(x * ext.x * 0.22f, ext.y * 0.14f, 0f),
                    new Vector3(flat, flat, ext.z * 0.86f),
                    Quaternion.Euler(0f, 0f, -x * 35f));
            }
            b.Plain = false;
        }

        // Cosmetic parts: named meshes with their own flat colors.
        public struct Detail
        {
            public string Name;
            public Mesh Mesh;
            public Color Color;
        }

        /// <summary>
        /// The stick and grip share one frame with its origin at the lever base, so one rotation
        /// applied to both tilts the whole lever.
        /// </summary>
        public struct LeverMesh
        {
            public Mesh Stick;
            public Mesh Grip;
            public Color GripColor;
        }

        /// <summary>
        /// This cache is kept apart from the mesh cache and is keyed only by type and size. Each
        /// entry holds every cosmetic piece of a block.
        /// </summary>
        private static readonly Dictionary<(BlockType, Vector3Int), Detail[]> details =
            new Dictionary<(BlockType, Vector3Int), Detail[]>();
        /// <summary>
        /// Types with no details all share this one empty array. It is cached too, and the `Length
        /// == 0` test returns it without a rebuild.
        /// </summary>
        private static readonly Detail[] NoDetails = new Detail[0];

        public static Detail[] Details(BlockType type, Vector3Int size)
        {
            if (details.TryGetValue((type, size), out var cached))
            {
                // Meshes destroyed since they were cached are rebuilt.
                if (cached.Length == 0 || cached[0].Mesh)
                {
                    return cached;
                }
            }

            var ext = (Vector3)size * Cell;
            var h = ext * 0.5f;
            var list = new List<Detail>();

            // Each detail gets a fresh plain builder sized like the block, so the pieces share the
            // block's frame and can be drawn at the block's transform.
            void Add(string name, Color color, System.Action<Builder> build)
            {
                var b = new Builder(ext) { Plain = true };
                build(b);
                list.Add(new Detail { Name = name, Color = color, Mesh = b.ToMesh($"{type} {name}") });
            }

            switch (type)
            {
                case BlockType.PowerCore:
                    Add("Glow", Glow, b =>
                    {
                        foreach (var sx in new[] { -1f, 1f })
                        {
                            foreach (var sz in new[] { -1f, 1f })
                            {
                                // Four glowing bars stand at the vertical corners, 80% of the
                                // height tall. Each is 35 mm thick and centred 12 mm in, so it
                                // sticks out about 5.5 mm past both faces.
                                b.Box(
                                    new Vector3(sx * (h.x - 0.012f), 0f, sz * (h.z - 0.012f)),
                                    new Vector3(0.035f, ext.y * 0.8f, 0.035f));
                            }
                        }
                    });
                    break;
                case BlockType.ElectricMotor:
                    Add("Windings", Copper, b =>
                    {
                        foreach (var sz in new[] { -1f, 1f })
                        {
                            // Two copper bands sit at ±28% of the depth. They are 12 mm larger
                            // than the block in x and y, so they stand 6 mm proud all round.
                            b.Box(new Vector3(0f, 0f, sz * ext.z * 0.28f), new Vector3(ext.x + 0.012f, ext.y + 0.012f, 0.025f));
                        }
                    });
                    break;
                case BlockType.SmallEngine:
                    Add("Head", Chrome, b =>
                    {
                        // This is the top of the 65%-high engine body from `Get`. The head spans
                        // from there up 20% of the height (centred at +10%).
                        var top = -h.y + ext.y * 0.65f;
                        b.Box(new Vector3(0f, top + ext.y * DashRise, 0f), new Vector3(ext.x * 0.7f, ext.y * 0.2f, ext.z * 0.85f));
                        // Two cooling ribs per cell of depth, at least 2, spaced evenly over the
                        // central 80%. With size.z = 1 the two ribs sit at -0.2 and +0.2 of the
                        // depth.
                        var ribs = Mathf.Max(2, size.z * 2);
                        for (var i = 0; i < ribs; i++)
                        {
                            var z = -ext.z * 0.4f + ext.z * 0.8f * (i + 0.5f) / ribs;
                            b.Box(new Vector3(0f, top + ext.y * 0.24f, z), new Vector3(ext.x * 0.8f, ext.y * 0.12f, 0.02f));
                        }
                    });
                    break;
                case BlockType.V8Engine:
                    Add("Intake", Chrome, b =>
                    {
                        b.Box(new Vector3(0f, ext.y * 0.2f, 0f), new Vector3(ext.x * 0.24f, ext.y * 0.14f, ext.z * 0.7f));
                        var plate = ext.x * 0.34f;
                        b.Box(new Vector3(0f, h.y - ext.y * 0.06f, 0f), new Vector3(plate, ext.y * 0.08f, plate));
                        // A second square plate turned 45° over the first makes an eight-pointed
                        // air cleaner.
                        b.Box(
                            new Vector3(0f, h.y - ext.y * 0.06f, 0f),
                            new Vector3(plate, ext.y * 0.08f, plate),
                            Quaternion.Euler(0f, 45f, 0f));
                    });
                    break;
                case BlockType.Headlight:
                    Add("Lenses", new Color(1f, 0.91f, 0.66f), b =>
                    {
                        foreach (var sx in new[] { -1f, 1f })
                        {
                            // The two lenses each cover 40% of the width at ±24%. They are 14 mm
                            // thick and centred 6 mm out from the front face, so they stand about
                            // 13 mm proud; taillights mirror this on the back face.
                            b.Box(
                                new Vector3(sx * ext.x * 0.24f, 0f, h.z + 0.006f),
                                new Vector3(ext.x * 0.4f, ext.y * 0.56f, 0.014f));
                        }
                    });
                    break;
                case BlockType.Taillight:
                    Add("Lenses", new Color(1f, 0.08f, 0.035f), b =>
                    {
                        foreach (var sx in new[] { -1f, 1f })
                        {
                            b.Box(
                                new Vector3(sx * ext.x * 0.24f, 0f, -h.z - 0.006f),
                                new Vector3(ext.x * 0.4f, ext.y * 0.56f, 0.014f));
                        }
                    });
                    break;
                case BlockType.LicensePlate:
                    Add("Plate", new Color(0.88f, 0.9f, 0.84f), b =>
                    {
                        // Its front face sits at PlateFront.
                        var frontZ = PlateFront(ext) - 0.004f;
                        b.Box(
                            new Vector3(0f, 0f, frontZ),
                            new Vector3(ext.x - PlateBack * 2, ext.y - PlateBack * 2, PlateFace));
                    });
                    break;
            }

            var result = list.Count > 0 ? list.ToArray() : NoDetails;
            details[(type, size)] = result;
            return result;
        }

        public enum SuspPart { Mount, Arm, Coil, Rod }

        public static Mesh SuspensionPart(SuspPart part, Vector3Int size)
        {
            // The offset of 10 keeps these keys distinct from the slot-0 body mesh of a
            // `Suspension` block of the same size.
            var key = (BlockType.Suspension, size, 10 + (int)part);
            if (cache.TryGetValue(key, out var mesh) && mesh)
            {
                return mesh;
            }

            var ext = (Vector3)size * Cell;
            Builder b;
            switch (part)
            {
                case SuspPart.Mount:
                    // The builder is sized to the single cell, so grid UVs start at that cell's
                    // corner; only its +x face is gridded.
                    b = new Builder(new Vector3(Cell, Cell, ext.z));
                    b.Box(
                        Vector3.zero,
                        new Vector3(Cell, Cell, ext.z),
                        Quaternion.identity,
                        Builder.Right);
                    break;
                case SuspPart.Arm:
                    b = new Builder(ext) { Plain = true };
                    // A bar one unit long from the origin along +x, 60% of the block depth deep.
                    b.Bar(Vector3.zero, Vector3.right, 0.06f, ext.z * 0.6f);
                    break;
                case SuspPart.Coil:
                    b = new Builder(ext) { Plain = true };
                    var loops = 6;
                    // The coil is six flat boxes stacked over a unit height from y = 0 to 1, each
                    // 55% of its slot tall and tipped ±6° in turn. Their width is capped at 45% of
                    // a cell.
                    var coilR = Mathf.Min(Cell * 0.45f, ext.z * 0.6f);
                    const float tilt = 6f;
                    for (var i = 0; i < loops; i++)
                    {
                        b.Box(
                            new Vector3(0f, (i + 0.5f) / loops, 0f),
                            new Vector3(coilR, 1f / loops * 0.55f, coilR),
                            Quaternion.Euler(0f, 0f, i % 2 == 0 ? tilt : -tilt));
                    }
                    break;
                default:
                    b = new Builder(ext) { Plain = true };
                    // The rod is a thin post from y = 0 to y = 1.
                    b.Box(new Vector3(0f, 0.5f, 0f), new Vector3(0.028f, 1f, 0.028f));
                    break;
            }

            mesh = b.ToMesh($"Suspension {part}");
            cache[key] = mesh;
            return mesh;
        }

        private static void Hinge(Builder b, Vector3 ext)
        {
            // Two flat caps, top and bottom.
            var cap = ext.y * 0.32f;
            // Each cap is 32% of the height and flush with the top or bottom face.
            var mid = new Vector3(0f, ext.y * 0.5f - cap * 0.5f, 0f);
            b.Box(mid, new Vector3(ext.x, cap, ext.z));
            b.Box(-mid, new Vector3(ext.x, cap, ext.z));

            // A post between them, turned 45°.
            b.Plain = true;
            // The post is 1 cm taller than the gap between the caps, so it sinks 5 mm into each
            // cap.
            b.Box(
                Vector3.zero,
                new Vector3(ext.x * 0.45f, ext.y - cap * 2f + 0.01f, ext.z * 0.45f),
                Quaternion.Euler(0f, 45f, 0f));
            b.Plain = false;
        }

        private static void Spoiler(Builder b, Vector3 ext)
        {
            // Two struts and a wing across the top.
            b.Plain = true;
            const float strutW = 0.08f;
            const float strutD = 0.18f;
            const float capH = 0.2f;
            var x = ext.x * 0.28f;
            // Each strut is 72% of the height, centred 8% below the middle, spanning -0.44 to 0.28
            // of the height; the wing centred at 0.28 hides their tops.
            b.Box(new Vector3(-x, -ext.y * 0.08f, 0f), new Vector3(ext.x * strutW, ext.y * 0.72f, ext.z * strutD));
            b.Box(new Vector3(x, -ext.y * 0.08f, 0f), new Vector3(ext.x * strutW, ext.y * 0.72f, ext.z * strutD));
            b.Box(new Vector3(0f, ext.y * 0.28f, 0f), new Vector3(ext.x * 0.96f, ext.y * capH, ext.z * 0.72f));
        }

        /// <summary>
        /// Collects flat-shaded geometry. Every face gets its own vertices, so normals never blend
        /// across edges.
        /// </summary>
        private class Builder
        {
            /// <summary>
            /// Half the block extents. It shifts positions to the block's minimum corner so grid
            /// UVs count from there.
            /// </summary>
            private readonly Vector3 half;
            /// <summary>
            /// When set, every new vertex gets `PlainUV` instead of a grid UV. `Box` and `Wedge`
            /// read it per face.
            /// </summary>
            public bool Plain;

            /// <summary>
            /// Bit flags for `Box`'s grid mask; a face whose bit is clear is built plain.
            /// </summary>
            public const int Top = 1;
            public const int Bottom = 2;
            public const int Front = 4;
            public const int Back = 8;
            public const int Right = 16;
            public const int Left = 32;
            public const int AllFaces = Top | Bottom | Front | Back | Right | Left;

            private readonly List<Vector3> verts = new List<Vector3>();
            private readonly List<Vector3> normals = new List<Vector3>();
            private readonly List<Vector2> uvs = new List<Vector2>();
            private readonly List<int> tris = new List<int>();

            public Builder(Vector3 ext)
            {
                half = ext * 0.5f;
            }

            private Vector2 GridUV(Vector3 p, Vector3 n)
            {
                if (Plain)
                {
                    return PlainUV;
                }

                // The position is projected onto the plane of the normal's largest axis and
                // measured in cells. The block's minimum corner maps to (0,0), and one cell
                // further along maps to 1. Ties go to x first, then y.
                var q = p + half;
                var nx = Mathf.Abs(n.x);
                var ny = Mathf.Abs(n.y);
                var nz = Mathf.Abs(n.z);
                if (nx >= ny && nx >= nz) return new Vector2(q.z, q.y) / Cell;
                if (ny >= nz) return new Vector2(q.x, q.z) / Cell;
                return new Vector2(q.x, q.y) / Cell;
            }

            private void Vertex(Vector3 p, Vector3 n, Vector2 uv)
            {
                verts.Add(p);
                normals.Add(n);
                uvs.Add(uv);
            }

            public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
            {
                // The normal comes from the first three corners, so the winding order decides
                // which side faces out.
                var normal = Vector3.Cross(b - a, c - a).normalized;
                Quad(a, b, c, d, GridUV(a, normal), GridUV(b, normal), GridUV(c, normal), GridUV(d, normal));
            }

            public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud)
            {
                var normal = Vector3.Cross(b - a, c - a).normalized;
                var i = verts.Count;
                Vertex(a, normal, ua);
                Vertex(b, normal, ub);
                Vertex(c, normal, uc);
                Vertex(d, normal, ud);
                // Two triangles fan out from corner `a`, so the four corners must be given in
                // order around the quad.
                tris.Add(i); tris.Add(i + 1); tris.Add(i + 2);
                tris.Add(i); tris.Add(i + 2); tris.Add(i + 3);
            }

            public void Tri(Vector3 a, Vector3 b, Vector3 c)
            {
                var normal = Vector3.Cross(b - a, c - a).normalized;
                var i = verts.Count;
                Vertex(a, normal, GridUV(a, normal));
                Vertex(b, normal, GridUV(b, normal));
                Vertex(c, normal, GridUV(c, normal));
                tris.Add(i); tris.Add(i + 1); tris.Add(i + 2);
            }

            public void Box(Vector3 c, Vector3 s)
            {
                Box(c, s, Quaternion.identity, AllFaces);
            }

            public void Box(Vector3 c, Vector3 s, Quaternion rotation, int grid = AllFaces)
            {
                var h = s * 0.5f;
                // `Plain` is saved, overridden per face by the mask, and restored after the last
                // face, so a partial mask does not leak into later shapes.
                var plain = Plain;
                Vector3 P(float x, float y, float z)
                {
                    // Corners are given as ±1 per axis, scaled by the half size, rotated, then
                    // moved to the centre.
                    return c + rotation * new Vector3(x * h.x, y * h.y, z * h.z);
                }

                void Face(int bit, Vector3 a, Vector3 b, Vector3 cc, Vector3 d)
                {
                    Plain = plain || (grid & bit) == 0;
                    Quad(a, b, cc, d);
                }

                Face(Top, P(-1, 1, -1), P(-1, 1, 1), P(1, 1, 1), P(1, 1, -1));
                Face(Bottom, P(-1, -1, -1), P(1, -1, -1), P(1, -1, 1), P(-1, -1, 1));
                Face(Front, P(-1, -1, 1), P(1, -1, 1), P(1, 1, 1), P(-1, 1, 1));
                Face(Back, P(1, -1, -1), P(-1, -1, -1), P(-1, 1, -1), P(1, 1, -1));
                Face(Right, P(1, -1, 1), P(1, -1, -1), P(1, 1, -1), P(1, 1, 1));
                Face(Left, P(-1, -1, -1), P(-1, -1, 1), P(-1, 1, 1), P(-1, 1, -1));
                Plain = plain;
            }

            // A square-ended bar between two points, its ends perpendicular
            // to the run (the suspension arm shape).
            public void Bar(Vector3 a, Vector3 b, float thickness, float depth)
            {
                var d = b - a;
                // The bar is rotated only about z, by its direction's angle in the xy plane. Its
                // length uses the full 3D distance.
                var angle = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
                Box(
                    (a + b) * 0.5f,
                    new Vector3(d.magnitude, thickness, depth),
                    Quaternion.Euler(0f, 0f, angle));
            }

            public void Wedge(Vector3 s)
            {
                var h = s * 0.5f;
                // Back at -z, deck up top, and the ramp joins the ground at the front.
                var a = new Vector3(-h.x, -h.y, -h.z);
                var b = new Vector3(h.x, -h.y, -h.z);
                var c = new Vector3(-h.x, -h.y, h.z);
                var d = new Vector3(h.x, -h.y, h.z);
                var e = new Vector3(-h.x, h.y, -h.z);
                var f = new Vector3(h.x, h.y, -h.z);

                Quad(a, b, d, c); // bottom
                Quad(b, a, e, f); // back
                // The ramp gets its own square count along the slope.
                var len = s.x / Cell;
                // The ramp's slanted length is rounded to whole cells, never below 1. A
                // one-cell-high, one-cell-deep wedge gives sqrt 2 ≈ 1.41, which rounds to 1
                // square.
                var slopeLen = Mathf.Max(1f, Mathf.Round(new Vector2(s.y, s.z).magnitude / Cell));
                if (Plain)
                {
                    Quad(e, c, d, f);
                }
                else
                {
                    // U counts cells across the width and v counts squares up the slope, so the
                    // grid stays square on the ramp.
                    Quad(e, c, d, f, new Vector2(0f, slopeLen), Vector2.zero, new Vector2(len, 0f), new Vector2(len, slopeLen));
                }

                // The side faces are triangles, because the wedge's profile is the triangle formed
                // by the bottom, back and ramp edges.
                Tri(a, c, e); // left
                Tri(b, f, d); // right
            }

            // A cylinder with its axis along x; knobs sinks every other side
            // by that fraction of the radius for a tread profile.
            public void CylinderX(Vector3 c, float r, float width, int sides, float knobs)
            {
                const float TAU = 2f * Mathf.PI;
                Vector3 P(float a, float x, float rad)
                {
                    // Angle 0 points along +z, and the angle runs toward +y.
                    return new Vector3(x, c.y + Mathf.Sin(a) * rad, c.z + Mathf.Cos(a) * rad);
                }
                float Radius(int m)
                {
                    // The modulo keeps the index non-negative and wraps `sides` back to 0. When
                    // `knobs` is positive, odd sides are sunk.
                    return knobs > 0f && ((m % sides + sides) % 2 == 1) ? r * (1f - knobs) : r;
                }

                var x0 = c.x - width * 0.5f;
                var x1 = c.x + width * 0.5f;
                for (var i = 0; i < sides; i++)
                {
                    var a = i * TAU / sides;
                    var n = (i + 1) * TAU / sides;
                    var r0 = Radius(i);
                    // Each side adds one tread quad and one pie-slice triangle on each end cap,
                    // all at that side's own radius.
                    Quad(P(a, x0, r0), P(a, x1, r0), P(n, x1, r0), P(n, x0, r0));
                    Tri(new Vector3(x1, c.y, c.z), P(n, x1, r0), P(a, x1, r0));
                    Tri(new Vector3(x0, c.y, c.z), P(a, x0, r0), P(n, x0, r0));

                    // Where neighbouring sides differ in radius, close the
                    // step between them.
                    var r1 = Radius(i + 1);
                    // On the off-road wheel, going from a full side (r0 = r) to a sunk one (r1 =
                    // 0.91r) leaves a radial gap at angle `n`. This quad closes it, and the branch
                    // flips the winding so the step faces outward either way.
                    if (!Mathf.Approximately(r0, r1))
                    {
                        if (r0 > r1)
                        {
                            Quad(P(n, x0, r1), P(n, x0, r0), P(n, x1, r0), P(n, x1, r1));
                        }
                        else
                        {
                            Quad(P(n, x0, r0), P(n, x1, r0), P(n, x1, r1), P(n, x0, r1));
                        }
                    }
                }
            }

            public Mesh ToMesh(string name)
            {
                // Normals come from the builder, so none are recalculated; only the bounds are
                // computed after the triangles are set.
                var mesh = new Mesh { name = name };
                mesh.SetVertices(verts);
                mesh.SetNormals(normals);
                mesh.SetUVs(0, uvs);
                mesh.SetTriangles(tris, 0);
                mesh.RecalculateBounds();
                return mesh;
            }
        }
    }
}
