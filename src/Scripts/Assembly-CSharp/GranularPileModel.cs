/*
 * Keeps an inventory of coin ids in its own ECS World, with one StoredPileCoin buffer per column
 * of a size-by-size staggered hex grid. Each column owns a contiguous range of layers taken from
 * the support geometry, and its buffer concatenates those layers from the bottom up. Layer counts,
 * bases and ceilings live in parallel native arrays that are also handed to GranularFlowSystem.
 * Every inventory change bumps Revision. UpdatePoses compares Revision with PosedInventoryRevision
 * to decide whether to re-pose, and raises PoseRevision when the visible poses change. Capture and
 * Restore round-trip the inventory as compressed, run-length-coded ids; Dispose releases the world
 * and all native storage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace GoldDigger
{
    // The pile's coins: ids stacked bottom to top in one entity buffer per column of a staggered hex grid,
    // each column split into the air spaces (layers) of its support geometry. GranularFlowSystem moves and
    // poses them; this class adds, takes, saves and checks them.
    public sealed class GranularPileModel : IDisposable
    {
        /// <summary>
        /// Magic and Version head every capture, and Restore rejects data without them. SettleSteps
        /// caps the settling loop in SettleForSpawn.
        /// </summary>
        const int Magic = 0x4C495047, Version = 1, SettleSteps = 1000;
        readonly World _world;
        readonly GranularFlowSystem _flow;
        /// <summary>
        /// Coins per layer at creation. Fill also uses these counts to fix each layer's id range.
        /// </summary>
        readonly int[] _initialLayerCounts;
        NativeArray<Entity> _cells;
        /// <summary>
        /// _moved is a one-slot counter that the flow system fills with the number of coins it
        /// moved in a step.
        /// </summary>
        NativeArray<int> _counts, _layerCounts, _layerColumns, _starts, _sideStarts, _moved;
        NativeArray<float> _bases, _ceilings;
        NativeArray<GranularCoinPose> _poses;
        NativeList<GranularCoinPose> _sides;
        NativeArray<float3> _positions;
        /// <summary>
        /// Indexed by id minus FirstId and created on the first UpdatePoses. A nonzero _valid entry
        /// means that coin's simulated position may be reused.
        /// </summary>
        NativeArray<byte> _valid;
        /// <summary>
        /// The previous top-five poses, used to detect visible motion.
        /// </summary>
        GranularCoinPose[] _lastPoses;
        /// <summary>
        /// Increases on every flow step and is passed to Flow.
        /// </summary>
        int _phase;
        bool _atRest;

        // The pile makes and owns its World: every caller passes none.
        public GranularPileModel(int size, float pitch, float rise, int initialCoins, int firstId,
            World world = null, PileSupportGeometry geometry = null)
        {
            // The last test keeps firstId plus initialCoins within int range. Writing !(pitch > 0)
            // also rejects NaN.
            if (size < 2 || !(pitch > 0) || !(rise > 0) || initialCoins < 0 || firstId < 0 || firstId > int.MaxValue - initialCoins)
                throw new ArgumentException("Invalid pile dimensions.");
            int columns = size * size;
            // Without a geometry, each column has a single layer.
            geometry ??= PileSupportGeometry.SingleSurface(columns);
            // Starts holds columns+1 entries, so column c owns layers Starts[c] up to, but not
            // including, Starts[c+1].
            if (geometry.Starts.Length != columns + 1) throw new ArgumentException("The support geometry does not match the pile grid.");
            Size = size; Pitch = pitch; Rise = rise; InitialCoins = initialCoins; FirstId = firstId; Geometry = geometry;
            // Rows are pitch times sin 60° apart, and odd rows are shifted half a pitch, hence the
            // extra half pitch of width. For size 10 and pitch 1 the width is 10.5 and the depth
            // about 8.66.
            RowPitch = pitch * Mathf.Sin(Mathf.PI / 3f); Width = (size + .5f) * pitch; Depth = size * RowPitch;
            // The flat height reached if all coins stood at the nominal rise over every column.
            // For example, 1000 coins at rise 0.01 over 100 columns give 0.1.
            InitialSurfaceHeight = initialCoins * rise / columns;
            LayerCount = geometry.Bases.Length;
            _starts = new NativeArray<int>(geometry.Starts, Allocator.Persistent);
            _bases = new NativeArray<float>(geometry.Bases, Allocator.Persistent);
            _ceilings = new NativeArray<float>(geometry.Ceilings, Allocator.Persistent);
            _layerColumns = new NativeArray<int>(LayerCount, Allocator.Persistent);
            for (int column = 0; column < columns; column++)
                for (int layer = LayerStart(column); layer < LayerEnd(column); layer++) _layerColumns[layer] = column;
            _layerCounts = new NativeArray<int>(LayerCount, Allocator.Persistent);
            _counts = new NativeArray<int>(columns, Allocator.Persistent);
            // Five pose slots per layer, for its top five coins.
            _poses = new NativeArray<GranularCoinPose>(LayerCount * 5, Allocator.Persistent);
            _lastPoses = new GranularCoinPose[LayerCount * 5];
            for (int i = 0; i < _poses.Length; i++) _poses[i] = _lastPoses[i] = new GranularCoinPose { Id = -1 };
            _sideStarts = new NativeArray<int>(LayerCount + 1, Allocator.Persistent);
            _sides = new NativeList<GranularCoinPose>(LayerCount, Allocator.Persistent);
            _moved = new NativeArray<int>(1, Allocator.Persistent);
            // Order matters here. PackRise needs the arrays and InitialSurfaceHeight, and
            // InitialLayers needs PackedRise through Capacity.
            PackedRise = PackRise();
            _initialLayerCounts = InitialLayers();

            _world = new World("Granular pile");
            _flow = _world.CreateSystemManaged<GranularFlowSystem>();
            _cells = new NativeArray<Entity>(columns, Allocator.Persistent);
            for (int column = 0; column < columns; column++)
            {
                _cells[column] = _world.EntityManager.CreateEntity();
                _world.EntityManager.AddBuffer<StoredPileCoin>(_cells[column]);
            }
            Fill(_initialLayerCounts);
            // Fill has already raised Revision, so -1 makes the first UpdatePoses see a change.
            PosedInventoryRevision = -1;
            IsCreated = true;
        }

        public int Size { get; }
        public float Pitch { get; }
        public float Rise { get; }
        public int InitialCoins { get; }
        public int FirstId { get; }
        public PileSupportGeometry Geometry { get; }
        public float Width { get; }
        public float Depth { get; }
        public float RowPitch { get; }
        // The coin height in the stacks: the nominal rise, thinned so the initial coins fill the air below the initial surface.
        public float PackedRise { get; }
        public float InitialSurfaceHeight { get; }
        public int LayerCount { get; }
        public bool IsCreated { get; private set; }
        public int Remaining { get; private set; }
        public int Revision { get; private set; }
        public int PoseRevision { get; private set; }
        /// <summary>
        /// The Revision at which poses were last computed.
        /// </summary>
        public int PosedInventoryRevision { get; private set; }

        public NativeArray<int> Counts => _counts;
        public NativeArray<int> LayerCounts => _layerCounts;
        public NativeArray<int> LayerColumns => _layerColumns;
        public NativeArray<int> ColumnLayerStarts => _starts;
        public NativeArray<float> LayerBases => _bases;
        public NativeArray<float> LayerCeilings => _ceilings;
        public NativeArray<GranularCoinPose> Poses => _poses;
        public NativeArray<GranularCoinPose> SidePoses => _sides.AsArray();
        public NativeArray<int> SideStarts => _sideStarts;

        public int LayerStart(int cell) => _starts[cell];
        public int LayerEnd(int cell) => _starts[cell + 1];
        public float LayerBase(int layer) => _bases[layer];
        /// <summary>
        /// The layer's stack height, using the packed rise rather than the nominal one.
        /// </summary>
        float Top(int layer) => _bases[layer] + _layerCounts[layer] * PackedRise;
        /// <summary>
        /// An infinite ceiling means the layer has no limit. The 0.0001 keeps exact fits: with a
        /// space of 0.1 and a rise of 0.01, a quotient of 9.99999 still gives 10.
        /// </summary>
        int Capacity(int layer) => float.IsPositiveInfinity(_ceilings[layer]) ? int.MaxValue
            : Math.Max(0, (int)math.floor((_ceilings[layer] - _bases[layer]) / PackedRise + .0001f));
        DynamicBuffer<StoredPileCoin> Coins(int column) => _world.EntityManager.GetBuffer<StoredPileCoin>(_cells[column]);

        /// <summary>
        /// The x index is column % Size and the row is column / Size. Odd rows shift half a pitch,
        /// and the grid is centred on the origin. For size 4 and pitch 1, column 5 lands at x = 2 −
        /// 2.25 = −0.25 and z = −0.5 × RowPitch.
        /// </summary>
        Vector3 Column(int column, float y) => new Vector3((column % Size + .5f + (column / Size & 1) * .5f) * Pitch - Width * .5f, y,
            (column / Size + .5f) * RowPitch - Depth * .5f);

        public Vector3 LayerCenter(int layer) => Column(_layerColumns[layer], Top(layer));

        /// <summary>
        /// Returns the top of the highest nonempty layer, or the base of the lowest layer when the
        /// column is empty.
        /// </summary>
        public Vector3 Center(int cell)
        {
            for (int layer = LayerEnd(cell) - 1; layer >= LayerStart(cell); layer--)
                if (_layerCounts[layer] > 0) return LayerCenter(layer);
            return Column(cell, _bases[LayerStart(cell)]);
        }

        /// <summary>
        /// Tests two candidate rows, each with two clamped columns, and keeps the nearest centre in
        /// the xz plane. Because of clamping a cell is always set; the return value only says
        /// whether the point lies inside the grid rectangle.
        /// </summary>
        public bool TryCell(Vector3 local, out int cell)
        {
            cell = 0;
            float best = float.PositiveInfinity;
            int row = (int)math.floor((local.z + Depth * .5f) / RowPitch - .5f);
            for (int r = row; r <= row + 1; r++)
            {
                int z = Math.Clamp(r, 0, Size - 1);
                int x0 = (int)math.floor((local.x + Width * .5f) / Pitch - .5f - (z & 1) * .5f);
                for (int x = x0; x <= x0 + 1; x++)
                {
                    int candidate = Math.Clamp(x, 0, Size - 1) + z * Size;
                    Vector3 delta = Column(candidate, 0) - local;
                    float distance = delta.x * delta.x + delta.z * delta.z;
                    if (distance < best) { best = distance; cell = candidate; }
                }
            }
            return Math.Abs(local.x) <= Width * .5f && Math.Abs(local.z) <= Depth * .5f;
        }

        /// <summary>
        /// Searches from the top, with inclusive bounds, so a height on a shared boundary goes to
        /// the upper layer. Returns -1 for a bad cell or a height in solid ground.
        /// </summary>
        public int FindLayer(int cell, float localY)
        {
            if ((uint)cell >= (uint)_counts.Length) return -1;
            for (int layer = LayerEnd(cell) - 1; layer >= LayerStart(cell); layer--)
                if (localY >= _bases[layer] && localY <= _ceilings[layer]) return layer;
            return -1;
        }

        /// <summary>
        /// The index where this layer begins in its column's buffer. With lower layers holding 3
        /// and 2 coins, it returns 5.
        /// </summary>
        int Offset(int layer)
        {
            int offset = 0;
            for (int below = LayerStart(_layerColumns[layer]); below < layer; below++) offset += _layerCounts[below];
            return offset;
        }

        /// <summary>
        /// The coin's position is its rest position in the layer. When a valid simulated position
        /// exists, y follows that position but stays within a quarter rise of the rest height.
        /// </summary>
        GranularCoinPose Take(int layer, int index)
        {
            int column = _layerColumns[layer], at = Offset(layer) + index;
            DynamicBuffer<StoredPileCoin> coins = Coins(column);
            int id = coins[at].Id;
            float3 position = GranularFlowSystem.RestPosition(id, column, index + 1, Size, Pitch, PackedRise, _bases[layer]);
            // _valid does not exist until the first UpdatePoses.
            if (_valid.IsCreated && _valid[id - FirstId] != 0)
                position.y = math.clamp(_positions[id - FirstId].y, position.y - PackedRise * .25f, position.y + PackedRise * .25f);
            coins.RemoveAt(at);
            _layerCounts[layer]--; _counts[column]--; Remaining--; Revision++;
            return new GranularCoinPose { Id = id, Position = position, Rotation = GranularFlowSystem.Rotation(id) };
        }

        public bool ExtractTop(int cell, out GranularCoinPose coin)
        {
            coin = new GranularCoinPose { Id = -1 };
            if ((uint)cell >= (uint)_counts.Length) return false;
            for (int layer = LayerEnd(cell) - 1; layer >= LayerStart(cell); layer--)
                if (_layerCounts[layer] > 0) { coin = Take(layer, _layerCounts[layer] - 1); return true; }
            return false;
        }

        public bool ExtractLayerTop(int layer, out GranularCoinPose coin)
        {
            coin = new GranularCoinPose { Id = -1 };
            if ((uint)layer >= (uint)LayerCount || _layerCounts[layer] == 0) return false;
            coin = Take(layer, _layerCounts[layer] - 1);
            return true;
        }

        /// <summary>
        /// Removes the topmost coins without returning their ids, clamping the request to 0 and the
        /// layer count. Asking for 10 from a layer of 4 removes and returns 4.
        /// </summary>
        public int ExtractLayerTopRange(int layer, int count)
        {
            if ((uint)layer >= (uint)LayerCount) return 0;
            int taken = Math.Min(Math.Max(0, count), _layerCounts[layer]), column = _layerColumns[layer];
            if (taken == 0) return 0;
            Coins(column).RemoveRange(Offset(layer) + _layerCounts[layer] - taken, taken);
            _layerCounts[layer] -= taken; _counts[column] -= taken; Remaining -= taken; Revision++;
            return taken;
        }

        // Takes a coin the current poses show in this layer: one of its top five or a side coin.
        public bool ExtractExposedCoin(int layer, int id, out GranularCoinPose coin)
        {
            coin = new GranularCoinPose { Id = -1 };
            if ((uint)layer >= (uint)LayerCount || id < 0 || _layerCounts[layer] == 0) return false;
            // Re-poses with dt 0, so nothing animates, when the inventory changed since the last
            // posing. This keeps the shown ids in step with the buffer.
            if (PosedInventoryRevision != Revision) UpdatePoses(0);
            GranularCoinPose shown = coin;
            // Side coins are checked after the top five, and the last matching slot wins.
            for (int i = layer * 5; i < layer * 5 + 5; i++) if (_poses[i].Id == id) shown = _poses[i];
            for (int i = _sideStarts[layer]; i < _sideStarts[layer + 1]; i++) if (_sides[i].Id == id) shown = _sides[i];
            if (shown.Id < 0) return false;
            DynamicBuffer<StoredPileCoin> coins = Coins(_layerColumns[layer]);
            int offset = Offset(layer);
            // Returns the shown pose rather than the one Take computes, so the handed-out coin
            // matches what was drawn.
            for (int index = _layerCounts[layer] - 1; index >= 0; index--)
                if (coins[offset + index].Id == id) { Take(layer, index); coin = shown; return true; }
            return false;
        }

        // Knocks up to amount coins off the top of a layer into the air space of a neighbouring column below it.
        public void DislodgeLayer(int layer, int targetCell, int amount)
        {
            // Moving a layer onto its own column is refused.
            if ((uint)layer >= (uint)LayerCount || (uint)targetCell >= (uint)_counts.Length || targetCell == _layerColumns[layer]) return;
            int from = _layerColumns[layer], moved = 0;
            while (moved < amount && _layerCounts[layer] > 0)
            {
                float top = Top(layer);
                // The probe sits half a coin below the source top. A coin moves only if the drop
                // is at least 1.5 rises and the target has room. With rise 0.01 and a source top
                // of 0.10, the target top must be 0.085 or lower.
                int target = FindLayer(targetCell, top - PackedRise * .5f);
                if (target < 0 || Top(target) > top - PackedRise * 1.5f || _layerCounts[target] >= Capacity(target)) break;
                DynamicBuffer<StoredPileCoin> source = Coins(from), destination = Coins(targetCell);
                int at = Offset(layer) + _layerCounts[layer] - 1;
                StoredPileCoin coin = source[at];
                source.RemoveAt(at);
                _layerCounts[layer]--; _counts[from]--;
                // The coin goes onto the top of the target layer.
                destination.Insert(Offset(target) + _layerCounts[target], coin);
                _layerCounts[target]++; _counts[targetCell]++;
                moved++;
            }
            // Remaining is unchanged because coins only change column. Revision rises once per
            // call that moved anything.
            if (moved > 0) Revision++;
        }

        int Step()
        {
            _moved[0] = 0;
            // The flow system rewrites the buffers and counts directly and reports its moves
            // through _moved.
            _flow.Flow(_cells, _counts, _starts, _layerCounts, _bases, _ceilings, _moved, Size, Pitch, PackedRise, _phase++);
            if (_moved[0] > 0) Revision++;
            return _moved[0];
        }

        /// <summary>
        /// Advances the flow without posing.
        /// </summary>
        public void TickInventory() => Step();

        public void Tick(float dt)
        {
            Step();
            UpdatePoses(dt);
        }

        public void SettleForSpawn()
        {
            // Stops at the first step that moves nothing, or after SettleSteps steps.
            for (int step = 0; step < SettleSteps && Step() > 0; step++) { }
        }

        public void UpdatePoses(float dt)
        {
            // Sized for every id, FirstId up to FirstId + InitialCoins − 1.
            if (!_positions.IsCreated)
            {
                _positions = new NativeArray<float3>(InitialCoins, Allocator.Persistent);
                _valid = new NativeArray<byte>(InitialCoins, Allocator.Persistent);
            }
            bool changed = PosedInventoryRevision != Revision;
            // Skips work only while the inventory is unchanged and the last pass saw no motion.
            if (!changed && _atRest) return;
            _flow.Pose(_cells, _starts, _layerCounts, _bases, _ceilings, _poses, _positions, _valid, Size, Pitch, PackedRise, dt, FirstId);
            // Side poses are rebuilt only when the inventory changed.
            if (changed) _flow.Sides(_cells, _starts, _layerCounts, _bases, _ceilings, _sides, _sideStarts, Size, Pitch, PackedRise);
            for (int i = 0; i < _lastPoses.Length; i++)
            {
                GranularCoinPose pose = _poses[i], last = _lastPoses[i];
                // A slot counts as changed if its id differs or its summed axis distance reaches
                // 1e-4; rotation is not compared.
                if (pose.Id == last.Id && math.abs(pose.Position.x - last.Position.x) + math.abs(pose.Position.y - last.Position.y)
                    + math.abs(pose.Position.z - last.Position.z) < 1e-4f) continue;
                _lastPoses[i] = pose;
                changed = true;
            }
            PosedInventoryRevision = Revision;
            // Once a pass finds nothing new, later calls return early until Revision changes.
            _atRest = !changed;
            if (changed) PoseRevision++;
        }

        // The steepest step between neighbouring columns that coins could still flow down, in degrees.
        public float MaximumSlopeDegrees()
        {
            float steepest = 0;
            void Pair(int a, int b)
            {
                for (int source = LayerStart(a); source < LayerEnd(a); source++)
                {
                    if (_layerCounts[source] == 0) continue;
                    int target = FindLayer(b, Top(source) - PackedRise * .5f);
                    if (target >= 0 && _layerCounts[target] < Capacity(target)) steepest = Math.Max(steepest, Top(source) - Top(target));
                }
            }
            for (int column = 0; column < _counts.Length; column++)
            {
                // The diagonal neighbour in the next row is x−1 on even rows and x+1 on odd rows,
                // matching the half-pitch shift of odd rows.
                int x = column % Size, ring = column / Size, side = x + ((ring & 1) == 0 ? -1 : 1);
                var neighbours = new[] { x + 1 < Size ? column + 1 : -1, ring + 1 < Size ? column + Size : -1,
                    ring + 1 < Size && side >= 0 && side < Size ? side + (ring + 1) * Size : -1 };
                // Each neighbour pair is checked in both directions, so every shared edge of the
                // grid is covered once.
                foreach (int other in neighbours) if (other >= 0) { Pair(column, other); Pair(other, column); }
            }
            // A step equal to the pitch gives 45°.
            return Mathf.Atan2(steepest, Pitch) * Mathf.Rad2Deg;
        }

        // Presentation only, for a pile shown through nothing else: its initial coins up to this fraction of the initial surface.
        public void SetEndingFill(float fraction)
        {
            // Each layer gets the coins whose stack fits below fraction × surface height, capped
            // at its initial count. At 1 the initial counts are used exactly. Example: surface 0.1
            // and fraction 0.5 give height 0.05, so an open layer based at 0 with rise 0.01 gets
            // 5.
            fraction = Mathf.Clamp01(fraction);
            float height = fraction * InitialSurfaceHeight;
            var counts = new int[LayerCount];
            for (int layer = 0; layer < LayerCount; layer++)
                counts[layer] = fraction >= 1 ? _initialLayerCounts[layer] : Math.Clamp((int)math.floor(
                    (math.min(_ceilings[layer], height) - _bases[layer]) / PackedRise + .0001f), 0, _initialLayerCounts[layer]);
            Fill(counts);
        }

        public string Capture()
        {
            // The layout is six header ints, then for each column its layer count, each layer's
            // count, and runs of consecutive ids written as (id − FirstId, length). With FirstId
            // 100, the ids 100, 101, 102, 107 are written as (0, 3), (7, 1).
            using var memory = new MemoryStream();
            // leaveOpen keeps the memory stream alive, and the inner using closes the gzip stream
            // so all data is flushed before the buffer is read.
            using (var writer = new BinaryWriter(new GZipStream(memory, CompressionLevel.Fastest, true)))
            {
                foreach (int value in new[] { Magic, Version, Size, FirstId, InitialCoins, Remaining }) writer.Write(value);
                for (int column = 0; column < _counts.Length; column++)
                {
                    writer.Write7BitEncodedInt(LayerEnd(column) - LayerStart(column));
                    for (int layer = LayerStart(column); layer < LayerEnd(column); layer++) writer.Write7BitEncodedInt(_layerCounts[layer]);
                    DynamicBuffer<StoredPileCoin> coins = Coins(column);
                    for (int i = 0, run; i < coins.Length; i += run)
                    {
                        for (run = 1; i + run < coins.Length && coins[i + run].Id == coins[i].Id + run; run++) { }
                        writer.Write7BitEncodedInt(coins[i].Id - FirstId);
                        writer.Write7BitEncodedInt(run);
                    }
                }
            }
            // GetBuffer can be longer than the written data, so only Length bytes are encoded.
            return Convert.ToBase64String(memory.GetBuffer(), 0, (int)memory.Length);
        }

        // Restores a capture of a pile with this grid and inventory holding exactly expectedRemaining coins;
        // a column whose saved layers no longer fit its air spaces is restacked from the bottom.
        public bool Restore(string encoded, int expectedRemaining)
        {
            if (string.IsNullOrEmpty(encoded) || expectedRemaining < 0 || expectedRemaining > InitialCoins) return false;
            var ids = new int[expectedRemaining];
            var totals = new int[_counts.Length];
            var layers = new int[LayerCount];
            // Marks ids already read, so a duplicate rejects the capture.
            var seen = new bool[InitialCoins];
            try
            {
                using var reader = new BinaryReader(new GZipStream(new MemoryStream(Convert.FromBase64String(encoded)), CompressionMode.Decompress));
                // Every header value must equal this pile's own, including the expected remaining
                // count.
                foreach (int value in new[] { Magic, Version, Size, FirstId, InitialCoins, expectedRemaining })
                    if (reader.ReadInt32() != value) return false;
                int at = 0;
                for (int column = 0; column < totals.Length; column++)
                {
                    int saved = reader.Read7BitEncodedInt(), start = LayerStart(column);
                    // The saved layers are kept only if the column's layer count is unchanged and
                    // each count fits its capacity.
                    bool fits = saved == LayerEnd(column) - start;
                    if (saved < 1 || saved > LayerCount) return false;
                    for (int layer = 0; layer < saved; layer++)
                    {
                        int count = reader.Read7BitEncodedInt();
                        // Bounds each count so the running total cannot exceed expectedRemaining.
                        if (count < 0 || count > expectedRemaining - at - totals[column]) return false;
                        if (fits) { layers[start + layer] = count; fits = count <= Capacity(start + layer); }
                        totals[column] += count;
                    }
                    // Stack overwrites every entry of this column in layers, including any written
                    // before a count failed to fit.
                    if (!fits) Stack(column, totals[column], layers);
                    for (int read = 0; read < totals[column];)
                    {
                        int first = reader.Read7BitEncodedInt(), run = reader.Read7BitEncodedInt();
                        // A run must stay within this column's total and within the pile's id
                        // range.
                        if (run < 1 || run > totals[column] - read || first < 0 || first > InitialCoins - run) return false;
                        for (int id = first; id < first + run; id++)
                        {
                            if (seen[id]) return false;
                            seen[id] = true;
                            ids[at++] = FirstId + id;
                        }
                        read += run;
                    }
                }
                // Every expected id must have been read, with no trailing byte.
                if (at != expectedRemaining || reader.BaseStream.ReadByte() != -1) return false;
            }
            catch (Exception exception) when (exception is FormatException || exception is IOException || exception is InvalidDataException)
            {
                return false;
            }
            // Nothing is written until the whole capture has passed its checks, so a rejected
            // capture leaves the pile unchanged.
            for (int column = 0, at = 0; column < totals.Length; column++)
            {
                DynamicBuffer<StoredPileCoin> coins = Coins(column);
                coins.Clear();
                for (int i = 0; i < totals[column]; i++) coins.Add(new StoredPileCoin { Id = ids[at++] });
                _counts[column] = totals[column];
            }
            for (int layer = 0; layer < LayerCount; layer++) _layerCounts[layer] = layers[layer];
            Remaining = expectedRemaining;
            Rearranged();
            return true;
        }

        // Legacy saves: the initial coins, then each column brought to its count; the coins left over are the collected ones.
        public void ImportCounts(int[] counts, int remaining)
        {
            // Starts again from the full initial pile. Redistribute then drops the surplus, so the
            // coins missing from the counts become the collected ones.
            if (remaining > InitialCoins || Sum(counts) != remaining) throw new ArgumentException("The counts do not hold the remaining coins.");
            for (int column = 0; column < _counts.Length; column++) Coins(column).Clear();
            for (int layer = 0; layer < LayerCount; layer++) _layerCounts[layer] = 0;
            Fill(_initialLayerCounts);
            Redistribute(counts);
        }

        // Moves whole coins between columns until each holds its count; the inventory itself is unchanged.
        public void RemapCounts(int[] counts)
        {
            if (Sum(counts) != Remaining) throw new ArgumentException("The counts do not hold the remaining coins.");
            Redistribute(counts);
        }

        long Sum(int[] counts)
        {
            // Also checks the length and rejects negatives; summing in a long avoids overflow.
            if (counts == null || counts.Length != _counts.Length) throw new ArgumentException("One count per pile column is needed.");
            long sum = 0;
            foreach (int count in counts) sum += count >= 0 ? count : throw new ArgumentException("Negative coin count.");
            return sum;
        }

        void Redistribute(int[] counts)
        {
            var loose = new List<StoredPileCoin>();
            for (int column = 0; column < counts.Length; column++)
            {
                DynamicBuffer<StoredPileCoin> coins = Coins(column);
                for (int layer = LayerEnd(column) - 1; layer >= LayerStart(column) && _counts[column] > counts[column]; layer--)
                    for (; _layerCounts[layer] > 0 && _counts[column] > counts[column]; _layerCounts[layer]--, _counts[column]--)
                    {
                        loose.Add(coins[coins.Length - 1]);
                        coins.RemoveAt(coins.Length - 1);
                    }
            }
            for (int column = 0; column < counts.Length; column++)
            {
                DynamicBuffer<StoredPileCoin> coins = Coins(column);
                int layer = LayerEnd(column) - 1;
                while (layer > LayerStart(column) && _layerCounts[layer] == 0) layer--;
                for (; _counts[column] < counts[column]; _counts[column]++)
                {
                    while (_layerCounts[layer] >= Capacity(layer)) layer++;
                    coins.Insert(Offset(layer) + _layerCounts[layer]++, loose[loose.Count - 1]);
                    loose.RemoveAt(loose.Count - 1);
                }
            }
            Remaining = 0;
            // Remaining is recomputed from the requested counts.
            foreach (int count in counts) Remaining += count;
            Rearranged();
        }

        // Bottom-up stacking of a column's coins over its air spaces; the open top space takes the rest.
        void Stack(int column, int total, int[] layers)
        {
            for (int layer = LayerStart(column); layer < LayerEnd(column); layer++)
            {
                layers[layer] = layer == LayerEnd(column) - 1 ? total : Math.Min(total, Capacity(layer));
                total -= layers[layer];
            }
        }

        // Brings each layer to that many of its initial coins; the layers hold nothing but initial coins, bottom first.
        void Fill(int[] layers)
        {
            // Each layer owns a fixed id block from _initialLayerCounts, whatever it wants now.
            // With initial counts 3 and 4 from id 0, layer 1 owns ids 3 to 6, so a want of 2 gives
            // it 3 and 4.
            Remaining = 0;
            for (int column = 0, id = FirstId; column < _counts.Length; column++)
            {
                DynamicBuffer<StoredPileCoin> coins = Coins(column);
                for (int layer = LayerStart(column), offset = 0; layer < LayerEnd(column); layer++)
                {
                    int have = _layerCounts[layer], want = layers[layer];
                    if (want < have) coins.RemoveRange(offset + want, have - want);
                    for (; have < want; have++) coins.Insert(offset + have, new StoredPileCoin { Id = id + have });
                    _layerCounts[layer] = want;
                    offset += want;
                    id += _initialLayerCounts[layer];
                }
                _counts[column] = coins.Length;
                Remaining += coins.Length;
            }
            Revision++;
        }

        void Rearranged()
        {
            Revision++;
            // Stored positions no longer match their coins, so Take falls back to rest heights.
            // Before the first UpdatePoses the array is empty and the loop does nothing.
            for (int i = 0; i < _valid.Length; i++) _valid[i] = 0;
        }

        float PackRise()
        {
            double free = 0;
            for (int layer = 0; layer < LayerCount; layer++)
                free += Math.Max(0, Math.Min(_ceilings[layer], InitialSurfaceHeight) - _bases[layer]);
            // With no coins the nominal rise is used, so an empty pile never throws.
            if (InitialCoins == 0) return Rise;
            return free > 0 ? (float)(free / InitialCoins) : throw new ArgumentException("The pile has no room below its surface.");
        }

        // Air spaces closed below the initial surface are filled; the rest of the coins are shared over the open
        // spaces by their height below the surface, so the initial surface is flat.
        int[] InitialLayers()
        {
            var layers = new int[LayerCount];
            double open = 0;
            long rest = InitialCoins;
            for (int layer = 0; layer < LayerCount; layer++)
                if (_ceilings[layer] <= InitialSurfaceHeight) rest -= layers[layer] = Capacity(layer);
                else open += Math.Max(0, InitialSurfaceHeight - _bases[layer]);
            double share = 0;
            long given = 0;
            for (int layer = 0; layer < LayerCount; layer++)
            {
                if (_ceilings[layer] <= InitialSurfaceHeight || open <= 0) continue;
                // Using cumulative shares keeps rounding errors from adding up. For 10 coins over
                // three equal spaces, the running totals are 3, 7 and 10, so the layers get 3, 4
                // and 3.
                share += Math.Max(0, InitialSurfaceHeight - _bases[layer]) / open;
                given += layers[layer] = (int)Math.Min(Capacity(layer), Math.Max(0, Math.Round(rest * share) - given));
            }
            // Any coins left by capacity caps go one at a time to each column's top layer,
            // round-robin.
            for (int column = 0; given < rest; column = (column + 1) % _counts.Length, given++) layers[LayerEnd(column) - 1]++;
            return layers;
        }

        // Throws if the columns, layers and ids do not add up to the remaining coins, each id once.
        public void ValidateInventory()
        {
            var seen = new bool[InitialCoins];
            long total = 0;
            for (int column = 0; column < _counts.Length; column++)
            {
                DynamicBuffer<StoredPileCoin> coins = Coins(column);
                int sum = 0;
                for (int layer = LayerStart(column); layer < LayerEnd(column); layer++)
                {
                    // Checks each layer against its capacity, then the column count against the
                    // layer sum and the buffer length, then each id for range and uniqueness, and
                    // finally the grand total against Remaining.
                    if (_layerCounts[layer] < 0 || _layerCounts[layer] > Capacity(layer))
                        throw new InvalidOperationException($"Pile layer {layer} holds {_layerCounts[layer]} coins.");
                    sum += _layerCounts[layer];
                }
                if (sum != _counts[column] || coins.Length != sum)
                    throw new InvalidOperationException($"Pile column {column} counts {_counts[column]} coins, its layers {sum}, its buffer {coins.Length}.");
                for (int i = 0; i < coins.Length; i++)
                {
                    int index = coins[i].Id - FirstId;
                    if ((uint)index >= (uint)InitialCoins || seen[index]) throw new InvalidOperationException($"Pile coin {coins[i].Id} is not a single coin of this pile.");
                    seen[index] = true;
                }
                total += sum;
            }
            if (total != Remaining) throw new InvalidOperationException($"The pile holds {total} coins but counts {Remaining}.");
        }

        public void Dispose()
        {
            // Safe to call twice, since a second call returns at once.
            if (!IsCreated) return;
            IsCreated = false;
            _world.Dispose();
            _cells.Dispose(); _counts.Dispose(); _layerCounts.Dispose(); _layerColumns.Dispose(); _starts.Dispose(); _sideStarts.Dispose();
            _moved.Dispose(); _bases.Dispose(); _ceilings.Dispose(); _poses.Dispose(); _sides.Dispose();
            if (_positions.IsCreated) { _positions.Dispose(); _valid.Dispose(); }
        }
    }
}
