/*
 * Models a vehicle as blocks on an integer cell grid and answers layout, connectivity and
 * drivability questions about it. BlockData stores one block as its minimum cell, unrotated size
 * and orientation, and derives its occupied cells and joint stubs through GridOrientation.
 * VehicleDesign owns the block list and lazily builds a cell-to-block map and per-block stub sets;
 * Add, Replace and RemoveAt drop both. Graph queries start at the seat, or block 0 without one,
 * and cross only faces that both blocks allow to join. Those walks feed reachability, the split
 * into a main body and jointed swings, wheel mounts and the player-facing warnings.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace IxraTia
{
    [Serializable]
    public struct BlockData
    {
        public BlockType type;
        public Vector3Int min;
        public Vector3Int size;
        public int orientation;
        public Color color;

        /// <summary>
        /// Size after the orientation is applied; every cell test uses this, not the raw size.
        /// </summary>
        public Vector3Int RotatedSize => GridOrientation.RotatedSize(orientation, size);

        /// <summary>
        /// World-space centre: the rotated box's midpoint in cells, scaled by the cell size.
        /// Example: min (0,0,0) and rotated size (2,1,1) give (1, 0.5, 0.5) times Cell.
        /// </summary>
        public Vector3 Center => ((Vector3)min + (Vector3)RotatedSize * 0.5f) * BlockCatalog.Cell;

        public Quaternion Rotation => GridOrientation.Rotation(orientation);

        /// <summary>
        /// Yields each cell of the half-open box [min, min + RotatedSize), with x outermost, so the
        /// count is the product of the rotated dimensions.
        /// </summary>
        public IEnumerable<Vector3Int> Cells()
        {
            var all = RotatedSize;
            for (int x = 0; x < all.x; x++)
            for (int y = 0; y < all.y; y++)
            for (int z = 0; z < all.z; z++)
                yield return min + new Vector3Int(x, y, z);
        }

        /// <summary>
        /// Same half-open box as Cells, so a cell at min + RotatedSize is outside.
        /// </summary>
        public bool Contains(Vector3Int cell)
        {
            var all = RotatedSize;
            return cell.x >= min.x && cell.y >= min.y && cell.z >= min.z
                && cell.x < min.x + all.x && cell.y < min.y + all.y && cell.z < min.z + all.z;
        }

        /// <summary>
        /// Returns null when the catalog has no rules for this type and size, which Connects reads
        /// as "joins on any face"; otherwise each rule's local cell and face are carried into grid
        /// cells and directions.
        /// </summary>
        public List<(Vector3Int, Vector3Int)> Connections()
        {
            var rules = BlockCatalog.Connections(type, size);
            if (rules == null) return null;
            var all = RotatedSize;
            var result = new List<(Vector3Int, Vector3Int)>(rules.Count);
            foreach (var (otherCell, otherFace) in rules)
            {
                // rotate about the block's centre in half-cell units, then map back to cells
                Vector3Int mapped = GridOrientation.Rotate(orientation, otherCell * 2 + Vector3Int.one - size) + all;
                // Centre-relative half-cell coordinates are odd, so adding the rotated size and
                // subtracting 1 halves exactly. Example: size (3,1,1), rule cell (0,0,0) gives
                // (-2,0,0); if the rotation leaves it unchanged, mapped is (1,1,1) and the offset
                // is (0,0,0).
                Vector3Int realCell = min + new Vector3Int((mapped.x - 1) / 2, (mapped.y - 1) / 2, (mapped.z - 1) / 2);
                // The face direction turns with the same orientation as the cell.
                result.Add((realCell, GridOrientation.Rotate(orientation, otherFace)));
            }
            return result;
        }

        /// <summary>
        /// Colour comes from the catalog default for the type, not from the caller.
        /// </summary>
        public static BlockData Create(BlockType type, Vector3Int min, Vector3Int size, int orientation)
            => new BlockData { type = type, min = min, size = size, orientation = orientation, color = BlockCatalog.DefaultColor(type) };
    }

    /// <summary>
    /// A vehicle, as blocks on a grid of cells.
    /// </summary>
    [Serializable]
    public class VehicleDesign
    {
        /// <summary>Half the width of the build area: x and z run over [-Half, Half).</summary>
        public const int Half = 12;
        /// <summary>Tallest a vehicle can be.</summary>
        public const int Height = 16;

        /// <summary>
        /// The six axis directions used to test face-to-face contact between cells.
        /// </summary>
        static readonly Vector3Int[] Directions =
        {
            Vector3Int.right, Vector3Int.left, Vector3Int.up, Vector3Int.down,
            new Vector3Int(0, 0, 1), new Vector3Int(0, 0, -1),
        };

        /// <summary>
        /// Indices into this list identify blocks in the caches, partition arrays, swings and
        /// mounts; removing a block shifts every later index.
        /// </summary>
        public List<BlockData> blocks = new List<BlockData>();

        /// <summary>
        /// Cell to block index, rebuilt on demand; NonSerialized so JSON carries only the blocks.
        /// </summary>
        [NonSerialized] Dictionary<Vector3Int, int> occupancy;
        /// <summary>
        /// Per-block set of (cell, outward direction) stubs; a null entry means the block joins on
        /// any face.
        /// </summary>
        [NonSerialized] Dictionary<int, HashSet<(Vector3Int, Vector3Int)>> connections;

        public int Count => blocks.Count;

        /// <summary>
        /// Deep copy through a JSON round trip; the copy starts with no caches.
        /// </summary>
        public VehicleDesign Clone() => FromJson(ToJson());

        public string ToJson() => JsonUtility.ToJson(this);

        public static VehicleDesign FromJson(string json)
        {
            var design = JsonUtility.FromJson<VehicleDesign>(json) ?? new VehicleDesign();
            // Guarantees a list so callers can count and index without a null check.
            design.blocks ??= new List<BlockData>();
            return design;
        }

        /// <summary>
        /// Must follow every change to blocks; editing the public list directly leaves stale
        /// occupancy and stubs.
        /// </summary>
        void Invalidate()
        {
            occupancy = null;
            connections = null;
        }

        public bool Connects(int i, Vector3Int cell, Vector3Int dir)
        {
            // Stubs are computed once per index and kept, including a null result, until the next
            // Invalidate.
            connections ??= new Dictionary<int, HashSet<(Vector3Int, Vector3Int)>>();
            if (!connections.TryGetValue(i, out var stubs))
            {
                stubs = blocks[i].Connections() is { } rules ? new HashSet<(Vector3Int, Vector3Int)>(rules) : null;
                connections[i] = stubs;
            }
            // A block without rules matches any query.
            return stubs == null || stubs.Contains((cell, dir));
        }

        /// <summary>
        /// Both sides must agree: i offers a stub at cell facing dir, and j offers one at the
        /// neighbouring cell facing back.
        /// </summary>
        bool Joined(int i, int j, Vector3Int cell, Vector3Int dir)
            => Connects(i, cell, dir) && Connects(j, cell + dir, -dir);

        Dictionary<Vector3Int, int> Occupancy
        {
            get
            {
                if (occupancy != null) return occupancy;
                occupancy = new Dictionary<Vector3Int, int>();
                for (int i = 0; i < blocks.Count; i++)
                    foreach (var cell in blocks[i].Cells())
                        occupancy[cell] = i;
                return occupancy;
            }
        }

        /// <summary>
        /// Returns -1 for an empty cell.
        /// </summary>
        public int BlockAt(Vector3Int cell) => Occupancy.TryGetValue(cell, out int i) ? i : -1;

        /// <summary>
        /// x and z lie in [-12, 12), y in [0, 16).
        /// </summary>
        public static bool InBounds(Vector3Int cell)
            => cell.x >= -Half && cell.x < Half && cell.z >= -Half && cell.z < Half && cell.y >= 0 && cell.y < Height;

        public int CountOf(BlockType type)
        {
            int count = 0;
            foreach (var b in blocks)
                if (b.type == type) count++;
            return count;
        }

        /// <summary>Why a block couldn't go in this place, or null if it can.</summary>
        public string CheckPlacement(BlockData block)
        {
            // Count limits are checked before cells; the first failure found is the message
            // returned.
            if (blocks.Count >= BlockCatalog.PartCap) return "Part limit reached (" + BlockCatalog.PartCap + ")";
            if (block.type == BlockType.Seat && HasSeat()) return "Only one seat";
            if (block.type == BlockType.PowerCore && CountOf(BlockType.PowerCore) >= BlockCatalog.MaxPowerCores)
                return "Power core limit reached (" + BlockCatalog.MaxPowerCores + ")";
            foreach (var cell in block.Cells())
            {
                if (!InBounds(cell)) return "Outside the build area";
                if (BlockAt(cell) >= 0) return "Overlaps another block";
            }
            return null;
        }

        /// <summary>
        /// Unlike CheckPlacement, no count limits apply, and cells held by the block being replaced
        /// count as free.
        /// </summary>
        public string CheckReplace(int index, BlockData block)
        {
            foreach (var cell in block.Cells())
            {
                if (!InBounds(cell)) return "Outside the build area";
                int at = BlockAt(cell);
                if (at >= 0 && at != index) return "Overlaps another block";
            }
            return null;
        }

        public void Replace(int index, BlockData block)
        {
            blocks[index] = block;
            Invalidate();
        }

        public void Add(BlockData block)
        {
            blocks.Add(block);
            Invalidate();
        }

        public void RemoveAt(int index)
        {
            blocks.RemoveAt(index);
            Invalidate();
        }

        public bool HasSeat() => SeatIndex() >= 0;

        /// <summary>How many engine points the connected engines use, and how many the connected power cores give.</summary>
        public void EnginePoints(out int used, out int available)
        {
            // Only blocks reachable from the root count, so a detached core adds no points and a
            // detached engine uses none.
            used = available = 0;
            foreach (int i in ConnectedToRoot())
            {
                var type = blocks[i].type;
                if (type == BlockType.PowerCore) available += BlockCatalog.PowerCorePoints;
                else if (BlockCatalog.IsEngine(type)) used += EngineSpec.For(type).Points;
            }
        }

        /// <summary>
        /// The first seat in list order is the one used as root.
        /// </summary>
        public int SeatIndex()
        {
            for (int i = 0; i < blocks.Count; i++)
                if (blocks[i].type == BlockType.Seat)
                    return i;
            return -1;
        }

        public IEnumerable<int> Neighbours(int i)
        {
            // Blocks that meet this one face to face where both sides allow a joint.
            var seen = new HashSet<int>();
            foreach (var cell in blocks[i].Cells())
                foreach (var dir in Directions)
                {
                    int at = BlockAt(cell + dir);
                    // The seen set yields each neighbour once even when it touches on several
                    // faces.
                    if (at >= 0 && at != i && !seen.Contains(at) && Joined(i, at, cell, dir))
                    {
                        seen.Add(at);
                        yield return at;
                    }
                }
        }

        /// <summary>Blocks joined to the seat (or to the first block if there is no seat),
        /// directly or through neighbours.</summary>
        public HashSet<int> ConnectedToRoot()
        {
            var seen = new HashSet<int>();
            if (blocks.Count == 0) return seen;
            // With no seat, SeatIndex is -1 and Mathf.Max turns it into block 0.
            int start = Mathf.Max(0, SeatIndex());
            var queue = new Queue<int>();
            queue.Enqueue(start);
            seen.Add(start);
            // Breadth-first walk; seen.Add returns false for repeats, so each block is queued at
            // most once.
            while (queue.Count > 0)
                foreach (int next in Neighbours(queue.Dequeue()))
                    if (seen.Add(next))
                        queue.Enqueue(next);
            return seen;
        }

        public static bool IsJoint(BlockType type)
            => BlockCatalog.IsHinge(type) || type == BlockType.Suspension;

        /// <summary>
        /// A group of blocks that moves on a joint: the hinge it hangs off, the body that hinge
        /// belongs to, the hinge's axis and whether it is sprung.
        /// </summary>
        public class Swing
        {
            public int Hinge;
            public int ParentBody;
            public readonly List<int> Blocks = new List<int>();
            /// <summary>The hinge's own axis.</summary>
            public Vector3Int Pin;
            /// <summary>
            /// True only for suspension, so hinge swings are unsprung.
            /// </summary>
            public bool Spring;
        }

        /// <summary>
        /// Gives each block a body number: 0 for the main body, k for the swing at swings[k-1], and
        /// -1 if unreached. Breadth-first from the root; at a joint, neighbours on the face it was
        /// entered from stay in its body, and the rest move onto its swing.
        /// </summary>
        public int[] Partition(out List<Swing> swings)
        {
            swings = new List<Swing>();
            var part = new int[blocks.Count];
            for (int i = 0; i < part.Length; i++) part[i] = -1;
            if (blocks.Count == 0) return part;
            var sideOf = new Dictionary<int, Vector3Int>();
            int start = Mathf.Max(0, SeatIndex());
            part[start] = 0;
            var queue = new Queue<int>();
            queue.Enqueue(start);
            while (queue.Count > 0)
            {
                int i = queue.Dequeue();
                bool isJoint = IsJoint(blocks[i].type);
                foreach (var (j, dir) in NeighbourFaces(i))
                {
                    // The first assignment sticks, so breadth-first order decides which body a
                    // block reached two ways joins.
                    if (part[j] >= 0) continue;
                    int body = part[i];
                    // sideOf points from the joint back toward the block that reached it. Example:
                    // a joint entered from its -x face stores (-1,0,0), so a neighbour found in
                    // direction (1,0,0) goes onto the swing.
                    if (isJoint && sideOf.TryGetValue(i, out var side))
                    {
                        // everything beyond the side the joint was reached from swings on it
                        if (side != dir)
                        {
                            Swing swing = null;
                            // One swing per hinge, found by a linear search.
                            foreach (var s in swings)
                                if (s.Hinge == i) { swing = s; break; }
                            if (swing == null)
                            {
                                swing = new Swing
                                {
                                    Hinge = i, ParentBody = part[i],
                                    Pin = GridOrientation.Axis(blocks[i].orientation, 1),
                                    Spring = blocks[i].type == BlockType.Suspension
                                };
                                swings.Add(swing);
                            }
                            // Body numbers are offset by one so 0 stays the main body.
                            body = swings.IndexOf(swing) + 1;
                            swing.Blocks.Add(j);
                        }
                    }
                    else if (isJoint && !sideOf.ContainsKey(i))
                    {
                        // A joint with no recorded side is only possible as the root; its
                        // neighbours are skipped, so nothing beyond it is reached.
                        continue;
                    }
                    part[j] = body;
                    // Blocks reached from a swing member inherit its body and join its list; the
                    // Contains check stops the block added just above from being added twice.
                    if (body > 0 && !swings[body - 1].Blocks.Contains(j))
                        swings[body - 1].Blocks.Add(j);
                    if (IsJoint(blocks[j].type))
                        sideOf[j] = -dir;
                    queue.Enqueue(j);
                }
            }
            return part;
        }

        /// <summary>Each joined neighbour once per face direction it meets.</summary>
        IEnumerable<(int, Vector3Int)> NeighbourFaces(int i)
        {
            var seen = new HashSet<(int, Vector3Int)>();
            foreach (var cell in blocks[i].Cells())
                foreach (var dir in Directions)
                {
                    int at = BlockAt(cell + dir);
                    if (at >= 0 && at != i && Joined(i, at, cell, dir) && seen.Add((at, dir)))
                        yield return (at, dir);
                }
        }

        /// <summary>
        /// Looks along the wheel's axle both ways for a joined block and follows a short chain from
        /// it: hinges mark steering and continue, suspension marks springing and stops, anything
        /// else stops. The best chain wins, with steering worth 2 and suspension 1.
        /// </summary>
        public WheelMount MountOf(int wheelIndex)
        {
            var wheel = blocks[wheelIndex];
            var mount = new WheelMount { BlockIndex = wheelIndex };
            // Axis 0 of the wheel's orientation is taken as its axle.
            Vector3Int axle = GridOrientation.Axis(wheel.orientation, 0);

            int best = -1;
            foreach (var direction in new[] { axle, -axle })
                foreach (var cell in wheel.Cells())
                {
                    var beyond = cell + direction;
                    if (wheel.Contains(beyond) || BlockAt(beyond) < 0 || !Joined(wheelIndex, BlockAt(beyond), cell, direction)) continue;

                    // Set once any joined block sits beside the wheel along the axle, whatever the
                    // chain turns out to be.
                    mount.Attached = true;
                    bool steers = false, suspended = false;
                    // e.g. a suspension joined to a hinge joined to the wheel
                    var chain = new List<int>();
                    var step = beyond;
                    // Caps the chain at four blocks.
                    for (int guard = 0; guard < 4; guard++)
                    {
                        int block = BlockAt(step);
                        if (block < 0 || block == wheelIndex) break;
                        var type = blocks[block].type;
                        if (BlockCatalog.IsHinge(type)) { steers = true; chain.Add(block); }
                        else if (type == BlockType.Suspension)
                        {
                            suspended = true;
                            chain.Add(block);
                            break;
                        }
                        else break;
                        // the next block along the chain, joined to this one the way it meets it
                        var edge = step;
                        // Steps out of the current block along the axle; edge ends as its last
                        // cell, used to test the joint to the next block.
                        while (blocks[block].Contains(step)) { edge = step; step += direction; }
                        int beyondEdge = BlockAt(step);
                        if (beyondEdge < 0 || !Joined(block, beyondEdge, edge, direction)) break;
                    }

                    // Example: a hinge followed by a suspension ranks 3, a lone suspension 1, a
                    // plain block 0.
                    int rank = (steers ? 2 : 0) + (suspended ? 1 : 0);
                    // Strictly greater, so among equal ranks the first candidate found is kept;
                    // best starts at -1, so the first attached candidate always sets Chain.
                    if (rank > best)
                    {
                        best = rank;
                        mount.Steers = steers;
                        mount.Suspended = suspended;
                        mount.Chain = chain;
                    }
                }
            return mount;
        }

        /// <summary>Everything the test track complains about, in words, and whether it can drive at all.</summary>
        public List<string> Validate(out bool canDrive)
        {
            var warnings = new List<string>();
            canDrive = true;
            if (!HasSeat()) { warnings.Add("Add a seat: it's where you drive from"); canDrive = false; }

            int wheels = 0;
            var connected = ConnectedToRoot();
            for (int i = 0; i < blocks.Count; i++)
                if (BlockCatalog.IsWheel(blocks[i].type) && connected.Contains(i)) wheels++;

            if (wheels == 0) { warnings.Add("Add at least one wheel"); canDrive = false; }

            EnginePoints(out int used, out int available);
            // used covers reachable engines only, so a detached engine still gives "Add an
            // engine".
            if (used == 0) { warnings.Add("Add an engine: wheels don't turn on their own"); canDrive = false; }
            else if (available == 0) { warnings.Add("Add a power core: engines need its engine points"); canDrive = false; }
            else if (used > available)
            {
                warnings.Add("Engines need " + used + " engine points but the power cores give " + available + ": add a power core or use smaller engines");
                canDrive = false;
            }

            int cores = CountOf(BlockType.PowerCore);
            // Counts every core, connected or not, unlike EnginePoints.
            if (cores > BlockCatalog.MaxPowerCores)
            {
                warnings.Add("This room allows " + BlockCatalog.MaxPowerCores + " power core" + (BlockCatalog.MaxPowerCores == 1 ? "" : "s")
                    + " and this car has " + cores + ": remove " + (cores - BlockCatalog.MaxPowerCores));
                canDrive = false;
            }

            // Everything the root walk did not reach.
            int stranded = blocks.Count - connected.Count;
            if (stranded > 0)
                warnings.Add(stranded + (stranded == 1 ? " block isn't" : " blocks aren't") + " attached and will be left behind");

            return warnings;
        }

        /// <summary>
        /// Builds a default car: a chassis, seat, engine and core, then a mirrored front and rear
        /// wheel assembly for each side.
        /// </summary>
        public static VehicleDesign Starter()
        {
            // a plausible car, but yours to take apart and rebuild however you like
            var design = new VehicleDesign();
            Vector3Int knuckleSize = BlockCatalog.DefaultSize(BlockType.Suspension);
            Vector3Int wheelSize = BlockCatalog.DefaultSize(BlockType.RoadWheel);
            void Add(BlockType type, int x, int y, int z, Vector3Int size, int orientation = 0)
                => design.Add(BlockData.Create(type, new Vector3Int(x, y, z), size, orientation));

            Add(BlockType.Box, -1, 3, -7, new Vector3Int(2, 1, 12));
            Add(BlockType.Seat, -1, 4, -3, new Vector3Int(2, 2, 2));
            Add(BlockType.Box, -1, 4, -7, new Vector3Int(2, 1, 1));
            Add(BlockType.SmallEngine, -1, 4, -6, BlockCatalog.DefaultSize(BlockType.SmallEngine));
            Add(BlockType.PowerCore, 0, 4, -6, Vector3Int.one);
            Add(BlockType.Box, 0, 4, -5, Vector3Int.one);
            Add(BlockType.Wedge, -1, 4, 2, new Vector3Int(2, 1, 3));
            foreach (int side in new[] { -1, 1 })
            {
                // mirror the x positions for the left-hand side
                int Out(int n) => side >= 0 ? 1 + n : -2 - n;
                // Lowest x of a block of that width starting n cells out. Example: Min(0, 3) is 1
                // on the right, covering 1..3, and Out(2) = -4 on the left, covering -4..-2.
                int Min(int n, int width) => side >= 0 ? Out(n) : Out(n + width - 1);
                // Left-side suspensions take a mirrored orientation so they face outward like the
                // right-hand ones.
                int knuckleFacing = side < 0 ? GridOrientation.MirrorX(0, BlockCatalog.SymmetryAxis(BlockType.Suspension)) : 0;
                Add(BlockType.Box, Out(0), 3, 2, Vector3Int.one);
                Add(BlockType.Suspension, Min(0, 3), 1, 2, knuckleSize, knuckleFacing);
                Add(BlockType.SteeringHinge, Out(3), 1, 2, Vector3Int.one);
                Add(BlockType.RoadWheel, Out(4), 0, 1, wheelSize);
                Add(BlockType.Box, Min(0, 2), 3, -6, new Vector3Int(2, 1, 1));
                Add(BlockType.Suspension, Min(1, 3), 1, -6, knuckleSize, knuckleFacing);
                Add(BlockType.RoadWheel, Out(4), 0, -7, wheelSize);
            }
            return design;
        }
    }
}
