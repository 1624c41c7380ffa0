/*
 * Simulates coin piles on a hexagonal grid of columns and turns them into poses, render batches
 * and pick results. Each column is an entity whose StoredPileCoin buffer holds its layers one
 * after another, with the bottom coin first in each layer. Per-layer arrays (LayerCounts or
 * Counts, Bases, Ceilings) describe each layer, and Starts gives each column's range of layers.
 * FlowJob moves top coins to a lower neighbouring layer when the step between them is steeper than
 * a 32 degree slope. PoseJob places the top five coins of each layer, SideJob adds deeper coins
 * exposed by a neighbour's open space, and BuildPileInstances, FindExposedCoinsNearPoint and
 * PickPileInstance all read those poses. Poses keep five slots per layer and SideStarts one entry
 * per layer plus a closing total, so both must be built from the same layer arrays before they are
 * read.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Scripting;

namespace GoldDigger
{
    [DisableAutoCreationAttribute]
    public partial class GranularFlowSystem : SystemBase
    {
        /// <summary>
        /// Has no per-frame work; its jobs run only when Flow, Pose or Sides is called, and each is
        /// completed before the call returns, so the arrays passed in are up to date on return.
        /// </summary>
        [Preserve]
        protected override void OnUpdate() { }

        /// <summary>
        /// Runs one sweep of coin flow over every column, changing buffers, Counts, LayerCounts and
        /// Moved in place, which is why the lookup is writable. AllowedDifference is the height a
        /// 32 degree slope climbs over one pitch, about 0.625 for a pitch of 1.
        /// </summary>
        public void Flow(NativeArray<Entity> cells, NativeArray<int> counts, NativeArray<int> starts,
            NativeArray<int> layerCounts, NativeArray<float> bases, NativeArray<float> ceilings,
            NativeArray<int> moved, int size, float pitch, float rise, int phase)
        {
            new FlowJob
            {
                Cells = cells, Counts = counts, Starts = starts, LayerCounts = layerCounts,
                Bases = bases, Ceilings = ceilings, Buffers = GetBufferLookup<StoredPileCoin>(false),
                Moved = moved, Size = size, Rise = rise,
                AllowedDifference = math.tan(math.radians(32f)) * pitch, Phase = phase
            }.Schedule().Complete();
        }

        /// <summary>
        /// Positions and Valid are indexed by coin id minus firstId and carry each coin's last pose
        /// between calls, so they must cover every coin id in the piles.
        /// </summary>
        public void Pose(NativeArray<Entity> cells, NativeArray<int> starts, NativeArray<int> layerCounts,
            NativeArray<float> bases, NativeArray<float> ceilings, NativeArray<GranularCoinPose> poses,
            NativeArray<float3> positions, NativeArray<byte> valid, int size, float pitch, float rise,
            float dt, int firstId)
        {
            new PoseJob
            {
                Cells = cells, Starts = starts, LayerCounts = layerCounts, Bases = bases,
                Ceilings = ceilings, Buffers = GetBufferLookup<StoredPileCoin>(true), Poses = poses,
                Positions = positions, Valid = valid, Size = size, Pitch = pitch, Rise = rise, Dt = dt,
                FirstId = firstId
            }.Schedule().Complete();
        }

        /// <summary>
        /// Rebuilds sides from scratch; sideStarts needs one entry per layer plus one for the
        /// closing total.
        /// </summary>
        public void Sides(NativeArray<Entity> cells, NativeArray<int> starts, NativeArray<int> layerCounts,
                NativeArray<float> bases, NativeArray<float> ceilings, NativeList<GranularCoinPose> sides,
                NativeArray<int> sideStarts, int size, float pitch, float rise)
        {
            new SideJob
            {
                Cells = cells, Starts = starts, LayerCounts = layerCounts, Bases = bases,
                Ceilings = ceilings, Buffers = GetBufferLookup<StoredPileCoin>(true), Sides = sides,
                SideStarts = sideStarts, Size = size, Pitch = pitch, Rise = rise
            }.Schedule().Complete();
        }

        /// <summary>
        /// The low 16 bits of a hash of the id pick a yaw over the full circle and two further
        /// bytes each pick a tilt between -0.14 and 0.14 radians. The same id always gets the same
        /// rotation, so it is never stored.
        /// </summary>
        public static quaternion Rotation(int id)
        {
            uint h = math.hash(new uint2((uint)id, 719));
            float yaw = (h & 0xffff) / 65535f * math.PI * 2f;
            float pitch = ((h >> 16) & 255) / 255f * .28f - .14f;
            float roll = ((h >> 24) & 255) / 255f * .28f - .14f;
            return math.mul(quaternion.RotateY(yaw), quaternion.EulerXYZ(pitch, 0, roll));
        }

        /// <summary>
        /// level is 1 for a layer's bottom coin. Odd rings shift half a pitch along x, rings are
        /// pitch times 0.866 apart, and the grid is centred on the origin: for size 4 and pitch 1,
        /// column 0 sits at x -1.75 and column 4 (ring 1) at x -1.25. Height is support plus (level
        /// minus 0.45) rises, never below support plus a tenth of a rise. A hash of the id adds
        /// small fixed jitter.
        /// </summary>
        public static float3 RestPosition(int id, int column, int level, int size, float pitch, float rise, float support)
        {
            uint h = math.hash(new uint2((uint)id, 199));
            float jitterX = (h & 255) / 255f * .05f - .025f;
            float jitterZ = ((h >> 8) & 255) / 255f * .05f - .025f;
            float verticalJitter = ((h >> 16) & 255) / 255f * .018f - .009f;
            int x = column % size;
            int ring = column / size;
            return new float3((x + .5f + (ring & 1) * .5f) * pitch - (size + .5f) * pitch * .5f + jitterX,
                math.max(support + rise * .1f, support + level * rise - rise * .45f + verticalJitter),
                (ring + .5f) * pitch * .8660254f - size * pitch * .8660254f * .5f + jitterZ);
        }

        /// <summary>
        /// Runs as one single-threaded job because neighbouring spills read and write the same
        /// buffers and counts.
        /// </summary>
        [BurstCompile]
        internal struct FlowJob : IJob
        {
            /// <summary>
            /// One entity per column; a column's index is x + ring * Size.
            /// </summary>
            [ReadOnly] public NativeArray<Entity> Cells;
            /// <summary>
            /// Starts[c] is the first layer of column c and Starts[c + 1] ends it, so Starts has
            /// one more entry than Cells.
            /// </summary>
            [ReadOnly] public NativeArray<int> Starts;
            /// <summary>
            /// The height range each layer may fill; a non-finite ceiling leaves the layer
            /// uncapped.
            /// </summary>
            [ReadOnly] public NativeArray<float> Bases, Ceilings;
            /// <summary>
            /// Counts are per-column totals and LayerCounts per-layer counts; Moved[0] is only ever
            /// added to.
            /// </summary>
            public NativeArray<int> Counts, LayerCounts, Moved;
            public BufferLookup<StoredPileCoin> Buffers;
            public int Size, Phase;
            public float Rise, AllowedDifference;

            public void Execute()
            {
                // Each column looks only at its right neighbour and its two neighbours in the next
                // ring, so each neighbour pair is visited once per sweep. Even phases sweep
                // forward and odd phases backward.
                for (int step = 0; step < Cells.Length; step++)
                {
                    int from = (Phase & 1) == 0 ? step : Cells.Length - 1 - step;
                    int x = from % Size;
                    int ring = from / Size;
                    if (x + 1 < Size) Exchange(from, from + 1);
                    if (ring + 1 < Size)
                    {
                        Exchange(from, from + Size);
                        // The second next-ring neighbour lies one step left for even rings and one
                        // step right for odd rings.
                        int side = x + ((ring & 1) == 0 ? -1 : 1);
                        if (side >= 0 && side < Size) Exchange(from, side + (ring + 1) * Size);
                    }
                }
            }

            /// <summary>
            /// Tries a spill in each direction, so either side of the pair can be the higher one.
            /// </summary>
            void Exchange(int a, int b)
            {
                Spill(a, b);
                Spill(b, a);
            }

            /// <summary>
            /// Sums the counts of the column's earlier layers to find where this layer's coins
            /// start in the buffer. It is recomputed for each moved coin because the counts change
            /// as coins move.
            /// </summary>
            int Offset(int column, int layer)
            {
                int value = 0;
                for (int i = Starts[column]; i < layer; i++) value += LayerCounts[i];
                return value;
            }

            /// <summary>
            /// Works through the non-empty layers of from, top layer first. For each, it finds the
            /// layer of to whose height range holds the centre of from's top coin and moves up to
            /// two coins across when the source stands more than half a rise above the allowed
            /// slope.
            /// </summary>
            void Spill(int from, int to)
            {
                for (int source = Starts[from + 1] - 1; source >= Starts[from]; source--)
                {
                    if (LayerCounts[source] == 0) continue;
                    float top = Bases[source] + LayerCounts[source] * Rise;
                    float center = top - Rise * .5f;
                    int target = -1;
                    // Target layers are searched top down, so the highest layer holding that
                    // centre wins; if none holds it, this source layer moves nothing.
                    for (int layer = Starts[to + 1] - 1; layer >= Starts[to]; layer--)
                        if (center >= Bases[layer] && center <= Ceilings[layer]) { target = layer; break; }
                    if (target < 0) continue;
                    float targetTop = Bases[target] + LayerCounts[target] * Rise;
                    float difference = top - targetTop - AllowedDifference;
                    if (difference <= Rise * .5f) continue;
                    // Half the excess height in rises, rounded up and capped at two. With Rise 1
                    // and AllowedDifference 0.625, a source top of 5 against a target top of 2
                    // gives difference 2.375 and ceil(1.1875) = 2 coins.
                    int amount = math.min(2, math.min(LayerCounts[source],
                        (int)math.ceil(difference / (2f * Rise))));
                    // A finite ceiling limits the target to the whole coins that fit between its
                    // base and ceiling: a gap of 3 rises already holding 2 coins takes only 1
                    // more. The small epsilon keeps an exact fit from rounding down.
                    if (math.isfinite(Ceilings[target])) amount = math.min(amount,
                        math.max(0, (int)math.floor((Ceilings[target] - Bases[target]) / Rise + .0001f)
                        - LayerCounts[target]));
                    if (amount <= 0) continue;

                    var sourceCoins = Buffers[Cells[from]];
                    var targetCoins = Buffers[Cells[to]];
                    // Each coin leaves the top of the source layer and goes just above the target
                    // layer's current top, keeping each layer's slice of the buffer in
                    // bottom-first order.
                    for (int moving = 0; moving < amount; moving++)
                    {
                        int sourceIndex = Offset(from, source) + LayerCounts[source] - 1;
                        var coin = sourceCoins[sourceIndex];
                        sourceCoins.RemoveAt(sourceIndex);
                        LayerCounts[source]--;
                        targetCoins.Insert(Offset(to, target) + LayerCounts[target], coin);
                        LayerCounts[target]++;
                    }
                    Counts[from] -= amount;
                    Counts[to] += amount;
                    Moved[0] += amount;
                }
            }
        }

        /// <summary>
        /// Finds coins below the top five of a layer that neighbouring columns leave uncovered, so
        /// they can also be drawn and picked.
        /// </summary>
        [BurstCompile]
        internal struct SideJob : IJob
        {
            [ReadOnly] public NativeArray<Entity> Cells;
            [ReadOnly] public NativeArray<int> Starts, LayerCounts;
            [ReadOnly] public NativeArray<float> Bases, Ceilings;
            [ReadOnly] public BufferLookup<StoredPileCoin> Buffers;
            public NativeList<GranularCoinPose> Sides;
            public NativeArray<int> SideStarts;
            public int Size;
            public float Pitch, Rise;

            /// <summary>
            /// For each layer of a neighbour, takes the open band between its surface (less half a
            /// rise) and its ceiling, clipped to bottom..top. It converts that band to indices
            /// counted down from the top coin, where index k has its centre at top minus (k + 0.45)
            /// rises, and leaves out indices below 5, which PoseJob already poses. Example: count
            /// 10, rise 1, top 10, opening 3 to 7 gives lowest max(5, ceil(2.55)) = 5 and highest
            /// floor(6.55) = 6.
            /// </summary>
            void Openings(int column, float bottom, float top, int count,
                NativeList<int2> ranges)
            {
                for (int layer = Starts[column]; layer < Starts[column + 1]; layer++)
                {
                    float base0 = math.max(bottom,
                        math.max(Bases[layer], Bases[layer] + LayerCounts[layer] * Rise - Rise * .5f));
                    float ceiling = math.min(top, Ceilings[layer]);
                    if (ceiling < base0) continue;
                    int lowest = math.max(5, (int)math.ceil((top - ceiling) / Rise - .45f));
                    int highest = math.min(count - 1, (int)math.floor((top - base0) / Rise - .45f));
                    if (lowest <= highest) ranges.Add(new int2(lowest, highest));
                }
            }

            public void Execute()
            {
                Sides.Clear();
                var ranges = new NativeList<int2>(32, Allocator.Temp);
                for (int column = 0; column < Cells.Length; column++)
                {
                    int x = column % Size, ring = column / Size;
                    int source = 0;
                    var coins = Buffers[Cells[column]];
                    for (int layer = Starts[column]; layer < Starts[column + 1]; layer++)
                    {
                        // Set for every layer, including those with five coins or fewer, so each
                        // layer's coins in Sides run from SideStarts[layer] to SideStarts[layer +
                        // 1].
                        SideStarts[layer] = Sides.Length;
                        int count = LayerCounts[layer];
                        // source is advanced before use, so source - 1 below is this layer's top
                        // coin.
                        source += count;
                        if (count <= 5) continue;
                        float top = Bases[layer] + count * Rise;
                        ranges.Clear();
                        // Checks all six hex neighbours: left and right here, and the same-x and
                        // diagonal columns of the rings above and below in the loop.
                        if (x > 0) Openings(column - 1, Bases[layer], top, count, ranges);
                        if (x + 1 < Size) Openings(column + 1, Bases[layer], top, count, ranges);
                        for (int side = -1; side <= 1; side += 2)
                        {
                            int targetRing = ring + side;
                            if (targetRing < 0 || targetRing >= Size) continue;
                            Openings(x + targetRing * Size, Bases[layer], top, count, ranges);
                            int diagonal = x + ((ring & 1) == 0 ? -1 : 1);
                            if (diagonal >= 0 && diagonal < Size)
                                Openings(diagonal + targetRing * Size, Bases[layer], top, count, ranges);
                        }
                        // Sorting by start and tracking the highest index emitted in covered makes
                        // overlapping openings from several neighbours emit each coin once.
                        // covered starts at 4 so only indices from 5 up are added.
                        ranges.Sort(new RangeComparer());
                        int covered = 4;
                        for (int i = 0; i < ranges.Length; i++)
                        {
                            var range = ranges[i];
                            for (int local = math.max(range.x, covered + 1); local <= range.y; local++)
                            {
                                // count - local is the coin's level from the bottom, matching how
                                // PoseJob places the top five.
                                int id = coins[source - 1 - local].Id;
                                Sides.Add(new GranularCoinPose
                                {
                                    Id = id,
                                    Position = RestPosition(id, column, count - local, Size, Pitch, Rise, Bases[layer]),
                                    Rotation = Rotation(id)
                                });
                            }
                            covered = math.max(covered, range.y);
                        }
                    }
                }
                ranges.Dispose();
                // The final entry closes the last layer's range.
                SideStarts[SideStarts.Length - 1] = Sides.Length;
            }

            struct RangeComparer : System.Collections.Generic.IComparer<int2>
            {
                /// <summary>
                /// Orders ranges by their first index only.
                /// </summary>
                public int Compare(int2 a, int2 b) { return a.x.CompareTo(b.x); }
            }
        }

        /// <summary>
        /// Poses the top five coins of every layer, easing each coin's height toward its rest
        /// position across runs.
        /// </summary>
        [BurstCompile]
        internal struct PoseJob : IJob
        {
            [ReadOnly] public NativeArray<Entity> Cells;
            [ReadOnly] public NativeArray<int> Starts, LayerCounts;
            [ReadOnly] public NativeArray<float> Bases, Ceilings;
            [ReadOnly] public BufferLookup<StoredPileCoin> Buffers;
            /// <summary>
            /// Five slots per layer, at layer * 5 + local, with local 0 the top coin.
            /// </summary>
            public NativeArray<GranularCoinPose> Poses;
            /// <summary>
            /// Indexed by coin id minus FirstId; Valid 0 means the coin has no earlier pose.
            /// </summary>
            public NativeArray<float3> Positions;
            public NativeArray<byte> Valid;
            public int Size, FirstId;
            public float Pitch, Rise, Dt;

            public void Execute()
            {
                for (int column = 0; column < Cells.Length; column++)
                {
                    var coins = Buffers[Cells[column]];
                    int source = 0;
                    for (int layer = Starts[column]; layer < Starts[column + 1]; layer++)
                    {
                        int count = LayerCounts[layer];
                        for (int local = 0; local < 5; local++)
                        {
                            int index = layer * 5 + local;
                            // Slots past the layer's count are marked empty with Id -1, which
                            // later readers skip.
                            if (local >= count) { Poses[index] = new GranularCoinPose { Id = -1 }; continue; }
                            int id = coins[source + count - 1 - local].Id;
                            int slot = id - FirstId;
                            float3 rest = GranularFlowSystem.RestPosition(id, column, count - local, Size, Pitch, Rise,
                                Bases[layer]);
                            float3 current = Positions[slot];
                            // Snaps to rest for a coin with no earlier pose, one more than 2 units
                            // away, or one outside its layer's height range. Otherwise it closes
                            // Dt * 18 of the gap, so it reaches rest in one step once Dt is 1/18
                            // or more.
                            float3 next = Valid[slot] == 0 || math.distance(current, rest) > 2f
                                || current.y < Bases[layer] || current.y > Ceilings[layer] ? rest
                                : math.lerp(current, rest, math.min(1f, Dt * 18f));
                            // Only height is eased: x and z come from rest, and height stays
                            // within a quarter rise of rest and at least a tenth of a rise above
                            // the layer base.
                            next.xz = rest.xz;
                            next.y = math.clamp(next.y, rest.y - Rise * .25f, rest.y + Rise * .25f);
                            next.y = math.max(next.y, Bases[layer] + Rise * .1f);
                            Positions[slot] = next;
                            Valid[slot] = 1;
                            Poses[index] = new GranularCoinPose
                            {
                                Id = id, Position = next, Rotation = GranularFlowSystem.Rotation(id)
                            };
                        }
                        // Moves source to the first coin of the next layer in the column's buffer.
                        source += count;
                    }
                }
            }
        }
    }

    public struct PileRenderInstance : System.IComparable<PileRenderInstance>
    {
        public Matrix4x4 objectToWorld;
        public long Group;

        /// <summary>
        /// Compares by Group alone, so sorting brings the instances of each render group together.
        /// </summary>
        public int CompareTo(PileRenderInstance other) { return Group.CompareTo(other.Group); }
    }

    /// <summary>
    /// Builds world matrices for the posed coins, grouped by an 8 by 8 block of columns and a 4
    /// unit band of world height. Each group is split into batches of at most 1023 instances, each
    /// with a combined bounding box.
    /// </summary>
    [BurstCompile]
    public struct BuildPileInstances : IJob
    {
        [ReadOnly] public NativeArray<GranularCoinPose> Poses, Sides;
        /// <summary>
        /// Columns maps each layer to its column, Counts holds per-layer coin counts, and Starts
        /// gives each column's layer range.
        /// </summary>
        [ReadOnly] public NativeArray<int> Columns, SideStarts, Starts, Counts;
        [ReadOnly] public NativeArray<float> Bases, Ceilings;
        public NativeList<PileRenderInstance> Instances;
        public NativeList<PileRenderBatch> Batches;
        public float4x4 World;
        public quaternion WorldRotation, MeshRotation;
        public float3 Scale, MeshCenter, MeshExtents;
        public int Size;
        public float Rise;

        public void Execute()
        {
            Instances.Clear();
            Batches.Clear();
            // Number of 8-column blocks per row, rounded up. With Size 20 that is 3, and column x
            // 17 in ring 9 falls in block 2 + 1 * 3 = 5.
            int patches = (Size + 7) / 8;
            for (int layer = 0; layer < Columns.Length; layer++)
            {
                int column = Columns[layer];
                int patch = column % Size / 8 + column / Size / 8 * patches;
                // An enclosed layer skips its top-five poses, but its side coins are still added.
                bool enclosed = ShellIsEnclosed(layer, column);
                if (!enclosed) for (int local = 0; local < 5; local++)
                {
                    var coin = Poses[layer * 5 + local];
                    if (coin.Id >= 0) Add(patch, coin);
                }
                for (int i = SideStarts[layer]; i < SideStarts[layer + 1]; i++) Add(patch, Sides[i]);
            }

            Instances.Sort();
            for (int start = 0; start < Instances.Length;)
            {
                int end = start;
                float3 minimum = new float3(float.PositiveInfinity), maximum = new float3(float.NegativeInfinity);
                long group = Instances[start].Group;
                // A batch ends at a group change or after 1023 instances, so a large group becomes
                // several batches.
                while (end < Instances.Length && end - start < 1023
                    && Instances[end].Group == group)
                {
                    float4x4 matrix = Instances[end].objectToWorld;
                    float3 center = math.transform(matrix, MeshCenter);
                    // Each local axis adds its absolute world direction times that axis's extent,
                    // giving the half-size of a box that holds the rotated and scaled mesh.
                    float3 radius = math.abs(matrix.c0.xyz) * MeshExtents.x + math.abs(matrix.c1.xyz) * MeshExtents.y
                        + math.abs(matrix.c2.xyz) * MeshExtents.z;
                    minimum = math.min(minimum, center - radius);
                    maximum = math.max(maximum, center + radius);
                    end++;
                }
                Batches.Add(new PileRenderBatch { Start = start, Count = end - start,
                    Bounds = new Bounds((minimum + maximum) * .5f, maximum - minimum) });
                start = end;
            }
        }

        /// <summary>
        /// Group packs the column block into the upper 32 bits and the floor of world height over 4
        /// into the lower 32, so each block is split by height band.
        /// </summary>
        void Add(int patch, GranularCoinPose coin)
        {
            float3 position = math.transform(World, coin.Position);
            Instances.Add(new PileRenderInstance
            {
                Group = ((long)patch << 32) | (uint)(int)math.floor(position.y / 4f),
                objectToWorld = float4x4.TRS(position, math.mul(math.mul(WorldRotation, coin.Rotation),
                    MeshRotation), Scale)
            });
        }

        /// <summary>
        /// A layer counts as enclosed only when its ceiling is finite and at most a rise above its
        /// top coin, its column is not on the grid edge, and none of the six neighbours has open
        /// space within the layer's top six rises.
        /// </summary>
        bool ShellIsEnclosed(int layer, int column)
        {
            float top = Bases[layer] + Counts[layer] * Rise;
            if (!math.isfinite(Ceilings[layer]) || Ceilings[layer] - top > Rise + .001f) return false;
            float bottom = math.max(Bases[layer], top - Rise * 6f);
            int x = column % Size, ring = column / Size;
            // Edge columns are never enclosed, which also keeps every neighbour index below inside
            // the grid.
            if (x == 0 || ring == 0 || x == Size - 1 || ring == Size - 1) return false;
            if (Opening(column - 1, bottom, top) || Opening(column + 1, bottom, top)) return false;
            for (int side = -1; side <= 1; side += 2)
            {
                int base0 = (ring + side) * Size;
                if (Opening(x + base0, bottom, top)
                    || Opening(x + ((ring & 1) == 0 ? -1 : 1) + base0, bottom, top)) return false;
            }
            return true;
        }

        /// <summary>
        /// True when some layer of the column has more than 0.001 of empty height between its coin
        /// surface and its ceiling inside bottom..top.
        /// </summary>
        bool Opening(int column, float bottom, float top)
        {
            for (int layer = Starts[column]; layer < Starts[column + 1]; layer++)
                if (math.max(bottom, Bases[layer] + Counts[layer] * Rise)
                    < math.min(top, Ceilings[layer]) - .001f) return true;
            return false;
        }
    }

    public struct ExposedPickupCandidate : System.IComparable<ExposedPickupCandidate>
    {
        public int Layer, Id;
        public float3 Position, ClosestPoint;
        public quaternion Rotation;
        public float DistanceSquared;
        /// <summary>
        /// Compares by squared distance, so sorting puts the nearest candidate first.
        /// </summary>
        public int CompareTo(ExposedPickupCandidate other) { return DistanceSquared.CompareTo(other.DistanceSquared); }
    }

    /// <summary>
    /// Collects every posed coin whose oriented mesh box comes within Radius of Focus and whose
    /// centre is within reach of Eye, sorted nearest first.
    /// </summary>
    [BurstCompile]
    public struct FindExposedCoinsNearPoint : IJob
    {
        [ReadOnly] public NativeArray<GranularCoinPose> Poses, Sides;
        [ReadOnly] public NativeArray<int> SideStarts;
        public NativeList<ExposedPickupCandidate> Candidates;
        public float4x4 World;
        public quaternion WorldRotation, MeshRotation;
        public float3 Scale, Focus, Eye, MeshCenter, MeshExtents;
        public float Radius, Reach;

        public void Execute()
        {
            Candidates.Clear();
            // Radius is grown by the distance from a coin's origin to the far corner of its scaled
            // mesh box, so the cheap centre test keeps every coin the box test could accept.
            float broadRadius = Radius + math.length((math.abs(MeshCenter) + MeshExtents) * Scale);
            // SideStarts has one entry per layer plus one, so its length minus one is the layer
            // count, and Poses must hold five slots for each layer.
            for (int layer = 0; layer < SideStarts.Length - 1; layer++)
            {
                for (int local = 0; local < 5; local++) Test(Poses[layer * 5 + local], layer, broadRadius);
                for (int i = SideStarts[layer]; i < SideStarts[layer + 1]; i++) Test(Sides[i], layer, broadRadius);
            }
            Candidates.Sort();
        }

        void Test(GranularCoinPose coin, int layer, float broadRadius)
        {
            if (coin.Id < 0) return;
            float3 position = math.transform(World, coin.Position);
            if (math.distancesq(Focus, position) > broadRadius * broadRadius) return;
            float eyeRadius = Reach + math.length((math.abs(MeshCenter) + MeshExtents) * Scale);
            if (math.distancesq(Eye, position) > eyeRadius * eyeRadius) return;
            quaternion rotation = math.mul(math.mul(WorldRotation, coin.Rotation), MeshRotation);
            float4x4 transform = float4x4.TRS(position, rotation, Scale);
            // Clamping Focus to the mesh box in the coin's local space and transforming it back
            // gives the box point nearest Focus.
            float3 local = math.transform(math.inverse(transform), Focus);
            float3 nearest = math.transform(transform, math.clamp(local, MeshCenter - MeshExtents,
                MeshCenter + MeshExtents));
            float distance = math.distancesq(Focus, nearest);
            if (distance > Radius * Radius) return;
            Candidates.Add(new ExposedPickupCandidate { Layer = layer, Id = coin.Id, Position = position,
                Rotation = rotation, ClosestPoint = nearest, DistanceSquared = distance });
        }
    }

    /// <summary>
    /// Casts a ray from Origin along Direction up to Distance. Result gets the layer and id of the
    /// nearest coin whose mesh box the ray hits, or -1 in both when there is none.
    /// </summary>
    [BurstCompile]
    public struct PickPileInstance : IJob
    {
        [ReadOnly] public NativeArray<GranularCoinPose> Poses, Sides;
        [ReadOnly] public NativeArray<int> SideStarts;
        public NativeArray<int> Result;
        public float4x4 World;
        public quaternion WorldRotation, MeshRotation;
        public float3 Scale, Origin, Direction, MeshCenter, MeshExtents;
        public float Distance;

        public void Execute()
        {
            Result[0] = Result[1] = -1;
            float best = Distance;
            // A sphere reaching at least as far from a coin's origin as its scaled mesh box, used
            // for a quick reject.
            float rayRadius = math.length(MeshExtents * Scale) + math.length(MeshCenter * Scale);
            for (int layer = 0; layer < SideStarts.Length - 1; layer++)
            {
                for (int local = 0; local < 5; local++) Test(Poses[layer * 5 + local], layer, rayRadius, ref best);
                for (int i = SideStarts[layer]; i < SideStarts[layer + 1]; i++) Test(Sides[i], layer, rayRadius, ref best);
            }
        }

        void Test(GranularCoinPose coin, int layer, float radius, ref float best)
        {
            if (coin.Id < 0) return;
            float3 position = math.transform(World, coin.Position);
            // The point on the ray nearest the coin, limited to the stretch from 0 to the best hit
            // so far.
            float param = math.clamp(math.dot(position - Origin, Direction), 0, best);
            if (math.distancesq(position, Origin + Direction * param) > radius * radius) return;
            quaternion rotation = math.mul(math.mul(WorldRotation, coin.Rotation), MeshRotation);
            float4x4 inverse = math.inverse(float4x4.TRS(position, rotation, Scale));
            // The ray moves into the coin's local space relative to the box centre. The direction
            // goes through the same inverse matrix, so a parameter along the local ray matches the
            // parameter along the world ray.
            float3 origin = math.transform(inverse, Origin) - MeshCenter;
            float3 direction = math.rotate(inverse, Direction);
            float near = 0, far = best;
            // Slab test: on each axis the ray's entry and exit parameters narrow [near, far]. A
            // ray parallel to an axis misses unless its origin lies between that axis's faces.
            for (int axis = 0; axis < 3; axis++)
            {
                if (math.abs(direction[axis]) < 1e-8f)
                {
                    if (math.abs(origin[axis]) > MeshExtents[axis]) return;
                    continue;
                }
                float a = (-MeshExtents[axis] - origin[axis]) / direction[axis];
                float b = (MeshExtents[axis] - origin[axis]) / direction[axis];
                near = math.max(near, math.min(a, b));
                far = math.min(far, math.max(a, b));
                if (near > far) return;
            }
            // A ray starting inside the box hits at 0. Only a strictly nearer hit replaces the
            // current one, and later coins are tested against the shorter range.
            if (near >= best) return;
            best = near;
            Result[0] = layer;
            Result[1] = coin.Id;
        }
    }
}
