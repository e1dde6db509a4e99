using System.Collections.Generic;
using UnityEngine;

namespace IxraTia
{
    /// <summary>
    /// Everything the game knows about a block type.
    /// 
    /// Sizes are in quarter-metre cells, so a Box is 25 cm on a side and a Seat is 50 cm, up to 12 cells
    /// (3 m) per axis.
    /// 
    /// `Connections` lists where a block may attach; the editor can rotate any block in 90° steps around
    /// each axis (24 poses).
    /// </summary>
    public static class BlockCatalog
    {
        /// <summary>
        /// One cell is 0.25 m, so a size in cells times Cell gives metres: the 2×2×2 Seat is 0.5 m
        /// per side and a 12-cell axis is 3 m.
        /// </summary>
        public const float Cell = 0.25f;
        public const int MaxSize = 12;
        public const int PartCap = 300;

        public static bool IsHinge(BlockType type) => type == BlockType.SteeringHinge || type == BlockType.WideSteeringHinge;
        public static bool IsEngine(BlockType type) => type == BlockType.SmallEngine || type == BlockType.ElectricMotor || type == BlockType.V8Engine;

        public const int PowerCorePoints = 1;
        public static int MaxPowerCores = 4;

        /// <summary>Design-only blocks: they weigh nothing.</summary>
        public static bool IsCosmetic(BlockType type) =>
            type == BlockType.Headlight || type == BlockType.Taillight || type == BlockType.Spoiler || type == BlockType.LicensePlate;

        /// <summary>
        /// Types without a name here fall back to their enum name.
        /// </summary>
        public static string DisplayName(BlockType type) => type switch
        {
            BlockType.Box => "Block",
            BlockType.Wedge => "Wedge",
            BlockType.Seat => "Seat",
            BlockType.Suspension => "Suspension",
            BlockType.SteeringHinge => "Steering hinge",
            BlockType.WideSteeringHinge => "Wide steering hinge",
            BlockType.RoadWheel => "Road wheel",
            BlockType.OffroadWheel => "Off-road wheel",
            BlockType.PowerCore => "Power core",
            BlockType.SmallEngine => "Small engine",
            BlockType.ElectricMotor => "Electric motor",
            BlockType.V8Engine => "V8 engine",
            BlockType.Headlight => "Headlight",
            BlockType.Taillight => "Taillight",
            BlockType.Spoiler => "Spoiler",
            BlockType.LicensePlate => "License plate",
            _ => type.ToString(),
        };

        /// <summary>Only filler blocks may be shaped to any size; everything else keeps its own shape.</summary>
        public static bool IsResizable(BlockType type) => type == BlockType.Box || type == BlockType.Wedge;

        /// <summary>
        /// Where this block may attach, in its own local cells, each with the face direction (the neighbouring cell is face + direction).
        /// </summary>
        public static List<(Vector3Int cell, Vector3Int face)> Connections(BlockType type, Vector3Int size)
        {
            // Each call builds a new list, so callers may change it. Null means no restriction,
            // and callers must handle it.
            switch (type)
            {
                // Always two points, whatever the size. With the default (3,2,1) they are cell
                // (0,1,0) facing up and cell (2,0,0) facing right.
                case BlockType.Suspension:
                    // Top of the first column and the far end of the bottom row.
                    return new() { (new Vector3Int(0, size.y - 1, 0), Vector3Int.up), (new Vector3Int(size.x - 1, 0, 0), Vector3Int.right) };
                case BlockType.SteeringHinge:
                    // Left and right sides.
                    var plates = new List<(Vector3Int, Vector3Int)>();
                    // Gives 2 × y × z entries. When size.x is 1, the same cell appears twice, once
                    // with each face: (0,0,0) left and (0,0,0) right.
                    for (int y = 0; y < size.y; y++)
                    for (int z = 0; z < size.z; z++)
                    {
                        plates.Add((new Vector3Int(0, y, z), Vector3Int.left));
                        plates.Add((new Vector3Int(size.x - 1, y, z), Vector3Int.right));
                    }
                    return plates;
                // Default (2,1,1) gives four entries: cells (0,0,0) and (1,0,0), each facing back
                // (−Z) and front (+Z).
                case BlockType.WideSteeringHinge:
                    // Back and front sides.
                    var forks = new List<(Vector3Int, Vector3Int)>();
                    for (int x = 0; x < size.x; x++)
                    for (int y = 0; y < size.y; y++)
                    {
                        forks.Add((new Vector3Int(x, y, 0), new Vector3Int(0, 0, -1)));
                        forks.Add((new Vector3Int(x, y, size.z - 1), new Vector3Int(0, 0, 1)));
                    }
                    return forks;
                // Default road wheel (1,3,3) gives 18 entries: all nine cells twice, facing left
                // and right. The off-road wheel (2,3,3) splits them between x = 0 and x = 1.
                case BlockType.RoadWheel:
                case BlockType.OffroadWheel:
                    // Both flanks.
                    var ports = new List<(Vector3Int, Vector3Int)>();
                    for (int y = 0; y < size.y; y++)
                    for (int z = 0; z < size.z; z++)
                    {
                        ports.Add((new Vector3Int(0, y, z), Vector3Int.left));
                        ports.Add((new Vector3Int(size.x - 1, y, z), Vector3Int.right));
                    }
                    return ports;
                default:
                    return null;     // everything else: every cell on every face
            }
        }

        /// <summary>The local axis used when mirroring this block (see GridOrientation.MirrorX).</summary>
        public static int SymmetryAxis(BlockType type) => type == BlockType.Suspension ? 2 : 0;

        public static bool IsWheel(BlockType type) => type == BlockType.RoadWheel || type == BlockType.OffroadWheel;

        /// <summary>
        /// Unlisted types, including the resizable Box and Wedge, start as a single cell. The
        /// Spoiler's 4 cells make it 1 m wide.
        /// </summary>
        public static Vector3Int DefaultSize(BlockType type) => type switch
        {
            BlockType.Seat => new Vector3Int(2, 2, 2),
            BlockType.Suspension => new Vector3Int(3, 2, 1),
            BlockType.WideSteeringHinge => new Vector3Int(2, 1, 1),
            BlockType.RoadWheel => new Vector3Int(1, 3, 3),
            BlockType.OffroadWheel => new Vector3Int(2, 3, 3),
            BlockType.SmallEngine => new Vector3Int(1, 1, 2),
            BlockType.V8Engine => new Vector3Int(2, 2, 2),
            BlockType.Headlight or BlockType.Taillight or BlockType.LicensePlate => new Vector3Int(2, 1, 1),
            BlockType.Spoiler => new Vector3Int(4, 1, 1),
            _ => Vector3Int.one,
        };

        /// <summary>Filler scales with the number of cells; equipment has a fixed mass.</summary>
        public static float Mass(BlockType type, Vector3Int size)
        {
            // Checked first, so a cosmetic block's size never affects its mass.
            if (IsCosmetic(type)) return 0f;
            // A zero axis gives zero cells, so filler of that size weighs nothing. The 12-cell cap
            // allows at most 1728 cells.
            int cells = size.x * size.y * size.z;
            // Example: a 2×3×4 Box is 24 cells, so 24 × 2.5 = 60 kg. Types not listed here weigh 2
            // kg per cell.
            return type switch
            {
                BlockType.Box => 2.5f * cells,
                BlockType.Wedge => 1.4f * cells,
                BlockType.Seat => 12f,
                BlockType.Suspension => 6f,
                BlockType.SteeringHinge => 3f,
                BlockType.WideSteeringHinge => 5f,
                BlockType.RoadWheel => 9f,
                BlockType.OffroadWheel => 14f,
                BlockType.PowerCore => 4f,
                BlockType.SmallEngine => 18f,
                BlockType.ElectricMotor => 12f,
                BlockType.V8Engine => 55f,
                _ => 2f * cells,
            };
        }

        public static Color DefaultColor(BlockType type) => type switch
        {
            BlockType.Box => new Color(0.90f, 0.22f, 0.27f),
            BlockType.Wedge => new Color(1f, 0.82f, 0.25f),
            BlockType.Seat => new Color(0.20f, 0.22f, 0.26f),
            BlockType.Suspension => new Color(0.20f, 0.33f, 0.70f),
            BlockType.SteeringHinge => new Color(0.25f, 0.55f, 0.95f),
            BlockType.WideSteeringHinge => new Color(0.20f, 0.70f, 0.90f),
            BlockType.RoadWheel => new Color(0.12f, 0.12f, 0.13f),     // rubber
            BlockType.OffroadWheel => new Color(0.16f, 0.15f, 0.13f),
            BlockType.PowerCore => new Color(0.20f, 0.22f, 0.27f),
            BlockType.SmallEngine => new Color(0.45f, 0.47f, 0.50f),
            BlockType.ElectricMotor => new Color(0.20f, 0.62f, 0.55f),
            BlockType.V8Engine => new Color(0.30f, 0.30f, 0.33f),
            BlockType.Headlight => new Color(0.12f, 0.13f, 0.15f),     // dark housing; lenses glow
            BlockType.Taillight => new Color(0.12f, 0.13f, 0.15f),     // dark housing; lenses glow
            BlockType.Spoiler => new Color(0.90f, 0.22f, 0.27f),
            BlockType.LicensePlate => new Color(0.12f, 0.13f, 0.15f),
            _ => Color.white,
        };

        public static readonly BlockType[] All =
        {
            // Shown in this order: body blocks, drive train, chassis parts, cosmetics.
            BlockType.Box, BlockType.Wedge, BlockType.Seat,
            BlockType.PowerCore, BlockType.SmallEngine, BlockType.ElectricMotor, BlockType.V8Engine,
            BlockType.Suspension, BlockType.SteeringHinge, BlockType.WideSteeringHinge, BlockType.RoadWheel, BlockType.OffroadWheel,
            BlockType.Headlight, BlockType.Taillight, BlockType.Spoiler, BlockType.LicensePlate,
        };
    }

    /// <summary>Engine figures per engine type: Force (N), Power (W) and the power points it consumes.</summary>
    public struct EngineSpec
    {
        public float Force;
        public float Power;
        public int Points;       // Power points consumed

        /// <summary>
        /// Non-engine types get all-zero figures, including Points = 0.
        /// </summary>
        public static EngineSpec For(BlockType type) => type switch
        {
            BlockType.SmallEngine => new EngineSpec { Force = 1000f, Power = 24000f, Points = 1 },
            BlockType.ElectricMotor => new EngineSpec { Force = 1400f, Power = 17000f, Points = 1 },
            BlockType.V8Engine => new EngineSpec { Force = 2000f, Power = 50000f, Points = 2 },
            _ => default,
        };
    }

    /// <summary>Tyre figures per wheel type.</summary>
    public struct WheelSpec
    {
        /// <summary>
        /// Units are metres and m/s. Radius 0.375 m is half the wheel's 3-cell (0.75 m) height.
        /// Width is about one cell for road tyres and two for off-road. TopSpeed 25 m/s is 90 km/h.
        /// </summary>
        public float Radius, Width, Grip, TopSpeed, RollingResistance;
        public bool Offroad;

        /// <summary>
        /// Any type other than OffroadWheel gets road-tyre figures, even a non-wheel.
        /// </summary>
        public static WheelSpec For(BlockType type) => type == BlockType.OffroadWheel
            ? new WheelSpec { Radius = 0.375f, Width = 0.48f, Grip = 1.05f, TopSpeed = 25f, RollingResistance = 0.03f, Offroad = true }
            : new WheelSpec { Radius = 0.375f, Width = 0.24f, Grip = 1.15f, TopSpeed = 30.555557f /* 110 km/h */, RollingResistance = 0.012f };

        /// <summary>Grip and rolling-resistance factors of this tyre on the given surface.</summary>
        public void OnSurface(SurfaceType surface, out float grip, out float rolling)
        {
            // Both outs are set on every path. The default branch covers every surface not named
            // here. Example: in mud a road tyre keeps 0.30 grip and rolls with 5.5× resistance,
            // while an off-road tyre keeps 0.95 grip and 1.8×.
            switch (surface)
            {
                case SurfaceType.Dirt:  grip = Offroad ? 1.00f : 0.56f; rolling = Offroad ? 1.2f : 3f; break;
                case SurfaceType.Snow:  grip = Offroad ? 0.82f : 0.34f; rolling = Offroad ? 1.5f : 2.5f; break;
                case SurfaceType.Mud:   grip = Offroad ? 0.95f : 0.30f; rolling = Offroad ? 1.8f : 5.5f; break;
                case SurfaceType.Grass: grip = Offroad ? 0.90f : 0.58f; rolling = Offroad ? 1.4f : 3.5f; break;
                case SurfaceType.Sand:  grip = Offroad ? 0.85f : 0.50f; rolling = Offroad ? 1.8f : 5.0f; break;
                default:                grip = Offroad ? 0.88f : 1f;    rolling = 1f; break;
            }
        }
    }
}
