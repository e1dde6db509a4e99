/*
 * Shared enums and plain data structs that hold no logic of their own. ModuleFlags packs its
 * options into single bits of a byte so several can be combined on one value.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace IxraTia
{
    /// Discrete block types.
    public enum BlockType
    {
        Box,
        Wedge,
        Seat,
        Suspension,
        SteeringHinge,
        RoadWheel,
        OffroadWheel,
        PowerCore,
        SmallEngine,
        ElectricMotor,
        V8Engine,
        WideSteeringHinge,
        Headlight,
        Taillight,
        Spoiler,
        LicensePlate
    }

    public enum SurfaceKind
    {
        Paint, Wall, Concrete, Wood, Galvanized, Corrugated, Bark,
        Leaves, Needles, Stone, Fabric, Coral, Straw, Plastic, Snow
    }

    /// Ground categories.
    public enum SurfaceType { Concrete, Dirt, Grass, Sand, Snow, Mud }

    /// <summary>
    /// Each member is a distinct bit from 1 to 64, so combinations fit in a byte and are tested
    /// with a bitwise AND; for example, NoRoad | Bridge gives 5.
    /// </summary>
    [Flags]
    public enum ModuleFlags : byte
    {
        None = 0,
        NoRoad = 1 << 0,
        NoWalls = 1 << 1,
        Bridge = 1 << 2,
        Dirt = 1 << 3,
        Open = 1 << 4,
        GroundRoad = 1 << 5,
        NoBarrier = 1 << 6,
    }

    public struct WheelMount
    {
        public int BlockIndex;
        public bool Steers;
        public bool Suspended;
        public bool Attached;
        /// <summary>
        /// List is a reference type, so copying a WheelMount copies only the reference, and both
        /// copies share and edit the same Chain list.
        /// </summary>
        public List<int> Chain;
    }

    public struct GroundQuery
    {
        public int Sample, Step, Steps;
        public float Across, Half, Edge, OtherEdge;
        public Vector2 Point;
        public float Height;
    }
}
