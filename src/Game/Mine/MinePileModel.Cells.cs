/*
 * Holds the Mine's coin supply as a stack of coin ids per floor cell, where a cell's height is its
 * floor plus stack count times Rise. Taking a coin wakes the cell and its eight neighbours; Step
 * drains the active queue by sliding coins from tall stacks onto lower neighbours, and Settle
 * repeats Step until nothing is active. Changes bump Revision and record dirty cells, which
 * consumers drain with TakeDirtyCells. Capture and TryRestore store the stacks and the active
 * queue as base64 gzip binary, and restore rejects any stream that fails its header, count or
 * uniqueness checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace GoldDigger.Mine
{
    /// <summary>Seeded walkable coin floor cell.</summary>
    public readonly struct MineCellSeed
    {
        public readonly Vector2Int Grid;
        public readonly float Floor;
        public readonly float Weight;
        public readonly int LooseCoins;
        public readonly Vector3 Normal;

        public MineCellSeed(Vector2Int grid, float floor, float weight, int looseCoins = 0,
            Vector3 normal = default)
        {
            Grid = grid; Floor = floor; Weight = weight; LooseCoins = looseCoins;
            // Vectors with a squared length of 0.5 or less, including the default zero, become
            // straight up; for example, (0, 0.5, 0) has squared length 0.25 and is replaced.
            Normal = normal.sqrMagnitude > 0.5f ? normal.normalized : Vector3.up;
        }
    }
    public readonly struct MineCoinPose
    {
        public readonly int Id;
        public readonly Vector3 Position;
        public readonly Quaternion Rotation;
        public MineCoinPose(int id, Vector3 position, Quaternion rotation)
        {
            Id = id; Position = position; Rotation = rotation;
        }
    }
    [Serializable] public sealed class MineRunSave
    {
        public string format;
        public string levelId;
        public int version;
        public GameSaveData progress;
        public string inventory;
        public Vector3 playerPosition;
        public float playerYaw;
        public MineCartSave[] carts;
    }
    /// <summary>Bounded coin supply stacked per cell; no per-coin rigidbodies.</summary>
    public sealed partial class MinePileModel
    {
        public const int CoinGoal = 1_000_000;
        /// <summary>
        /// Header value that Capture writes first and TryRestore requires.
        /// </summary>
        private const int Magic = 0x4D494E45;
        private const int Version = 1;
        /// <summary>
        /// The first four entries are orthogonal and the last four diagonal; Step relies on index
        /// &lt; 4 meaning unit spacing, and the neighbour table uses the same column order.
        /// </summary>
        private static readonly Vector2Int[] Directions =
        {
            Vector2Int.right, Vector2Int.up, Vector2Int.left, Vector2Int.down,
            new Vector2Int(1,1), new Vector2Int(-1,1), new Vector2Int(-1,-1), new Vector2Int(1,-1)
        };
        public readonly MineCellSeed[] Cells;
        public readonly float Pitch;
        public readonly float Rise;
        public readonly int InitialCoins;
        public readonly string LayoutId;
        /// <summary>
        /// Coin ids per cell; the last element is the top of the stack.
        /// </summary>
        private readonly List<int>[] _stock;
        /// <summary>
        /// Neighbour cell per cell and direction, with a negative value where there is none.
        /// </summary>
        private readonly int[,] _neighbours;
        private readonly Dictionary<Vector2Int, int> _spatial;
        private readonly Queue<int> _active = new Queue<int>();
        /// <summary>
        /// Marks cells already in _active so that a cell is never enqueued twice.
        /// </summary>
        private readonly bool[] _queued;
        private readonly HashSet<int> _dirty = new HashSet<int>();
        public int Remaining { get; private set; }
        public int Revision { get; private set; }
        public int ActiveCells => _active.Count;
        public int LastCellsStepped { get; private set; }

        public int Count(int cell) => _stock[cell].Count;
        /// <summary>
        /// Example: floor 2, 10 coins and Rise 0.05 give a height of 2.5.
        /// </summary>
        public float Height(int cell) => Cells[cell].Floor + Count(cell) * Rise;
        public int Neighbour(int cell, int direction) => _neighbours[cell, direction];
        public bool TryCell(Vector2Int grid, out int cell) => _spatial.TryGetValue(grid, out cell);
        /// <summary>
        /// Example: with Pitch 0.5, x = 1.24 gives 2.48, which rounds to 2.
        /// </summary>
        public Vector2Int Grid(Vector3 position)
        {
            // Plane coordinates, never world-Y elevation, define floor identity.
            return new Vector2Int(Mathf.RoundToInt(position.x / Pitch),
                Mathf.RoundToInt(position.z / Pitch));
        }

        public static uint Hash(uint value)
        {
            value ^= value >> 16; value *= 0x7feb352d;
            value ^= value >> 15; value *= 0x846ca68b;
            return value ^ (value >> 16);
        }
        /// <summary>
        /// Maps the low 16 bits of the hash onto 0..1, inclusive at both ends.
        /// </summary>
        private static float Random01(uint value) => (Hash(value) & 0xffff) / 65535f;

        private void Wake(int cell)
        {
            // Ignores missing neighbours (negative index) and cells that are already queued.
            if (cell < 0 || _queued[cell]) return;
            _queued[cell] = true; _active.Enqueue(cell);
        }
        private void Changed(int cell)
        {
            _dirty.Add(cell); Wake(cell);
            for (int direction = 0; direction < Directions.Length; direction++) Wake(_neighbours[cell, direction]);
        }

        public bool ExtractTop(int cell, out MineCoinPose coin)
        {
            coin = default;
            if (cell < 0 || cell >= Cells.Length || Count(cell) == 0) return false;
            // The pose is taken before the removal, while the coin is still on the stack.
            coin = Pose(cell, 0);
            _stock[cell].RemoveAt(Count(cell) - 1);
            Remaining--; Revision++; Changed(cell);
            return true;
        }

        /// <summary>Advances the active cells; each neighbour may receive up to eight coins per step.</summary>
        public void Step(int cellBudget = 4096)
        {
            LastCellsStepped = 0;
            // The budget is fixed from the queue length at entry, so cells woken during this call
            // wait for a later Step.
            int budget = Math.Min(Math.Max(0, cellBudget), _active.Count);
            bool changed = false;
            for (int quota = 0; quota < budget; quota++)
            {
                int cell = _active.Dequeue(); _queued[cell] = false;
                LastCellsStepped++;
                for (int direction = 0; direction < Directions.Length; direction++)
                {
                    int other = _neighbours[cell, direction];
                    // Once the source is empty, its remaining directions are skipped.
                    if (other < 0 || Count(cell) == 0) continue;
                    float sourceTop = Height(cell), otherTop = Height(other);
                    // Coins only move when the source top is at least one coin above the
                    // neighbour's floor.
                    if (sourceTop < Cells[other].Floor + Rise) continue;
                    float distance = Pitch * (direction < 4 ? 1f : 1.4142135f);
                    // Example: Rise 0.05, Pitch 0.1, orthogonal, tops 1.0 and 0.5 give (0.5 −
                    // 0.064 − 0.05) / 0.1 = 3.86, so 3 coins move; never more than 8.
                    int transfer = Math.Min(8, Mathf.FloorToInt((sourceTop - otherTop - distance * 0.64f - Rise) / (Rise * 2f)));
                    transfer = Math.Min(transfer, Count(cell));
                    if (transfer <= 0) continue;
                    for (int coin = 0; coin < transfer; coin++)
                    {
                        // Moves whole ids from top to top, so every coin keeps its identity and
                        // the total is conserved.
                        int source = Count(cell) - 1; _stock[other].Add(_stock[cell][source]);
                        _stock[cell].RemoveAt(source);
                    }
                    Changed(cell); Changed(other); changed = true;
                }
            }
            // Revision rises once per Step that moved anything, not once per transfer.
            if (changed) Revision++;
        }
        public void Settle(int maximumSteps = 1024)
        {
            // Each Step may process the whole grid; this stops after maximumSteps even if cells
            // are still active.
            for (int step = 0; step < maximumSteps && ActiveCells > 0; step++)
                Step(Cells.Length);
        }
        public void TakeDirtyCells(List<int> destination)
        {
            // Hands over and clears the dirty set, so each cell is reported once until it changes
            // again.
            destination.Clear(); destination.AddRange(_dirty); _dirty.Clear();
        }

        public void ValidateInventory()
        {
            // Every id must be in range and unique, and the total must equal Remaining.
            bool[] seen = new bool[InitialCoins]; int count = 0;
            foreach (List<int> coins in _stock) foreach (int id in coins)
            {
                if (id < 0 || id >= InitialCoins || seen[id]) throw new InvalidDataException("Invalid or duplicated Mine coin identity.");
                seen[id] = true; count++;
            }
            if (count != Remaining) throw new InvalidDataException("Mine coin conservation failed.");
        }

        public string Capture()
        {
            using var memory = new MemoryStream();
            // The gzip stream leaves memory open, and the inner using block closes before ToArray
            // so the compressed data is fully flushed.
            using (var gzip = new System.IO.Compression.GZipStream(memory,
                System.IO.Compression.CompressionMode.Compress, true))
            using (var writer = new BinaryWriter(gzip))
            {
                // Layout: header, layout id, remaining, cell count, then each cell's count and ids
                // bottom to top, then the active queue in order.
                writer.Write(Magic); writer.Write(Version); writer.Write(LayoutId);
                writer.Write(Remaining); writer.Write(Cells.Length);
                foreach (List<int> coins in _stock) { writer.Write(coins.Count); foreach (int id in coins) writer.Write(id); }
                writer.Write(_active.Count);
                foreach (int cell in _active) writer.Write(cell);
            }
            return Convert.ToBase64String(memory.ToArray());
        }

        public bool TryRestore(string encoded, int expectedRemaining)
        {
            try
            {
                // Rejects empty input, input over 16 million characters, and expected counts
                // outside 0..InitialCoins.
                if (string.IsNullOrEmpty(encoded) || encoded.Length > 16_000_000 ||
                    expectedRemaining < 0 || expectedRemaining > InitialCoins) return false;
                using var memory = new MemoryStream(Convert.FromBase64String(encoded));
                using var gzip = new System.IO.Compression.GZipStream(memory,
                    System.IO.Compression.CompressionMode.Decompress);
                using var reader = new BinaryReader(gzip);
                if (reader.ReadInt32() != Magic || reader.ReadInt32() != Version ||
                    reader.ReadString() != LayoutId || reader.ReadInt32() != expectedRemaining ||
                    reader.ReadInt32() != Cells.Length) return false;
                var restored = new List<int>[Cells.Length];
                bool[] seen = new bool[InitialCoins]; int count = 0;
                for (int cell = 0; cell < Cells.Length; cell++)
                {
                    int size = reader.ReadInt32();
                    // Bounding each size by what is still expected keeps a corrupt count from
                    // growing the restore past the declared total.
                    if (size < 0 || size > expectedRemaining - count) return false;
                    restored[cell] = new List<int>(size + Directions.Length);
                    count += size;
                    for (int slot = 0; slot < size; slot++)
                    {
                        int id = reader.ReadInt32();
                        if (id < 0 || id >= InitialCoins || seen[id]) return false;
                        seen[id] = true; restored[cell].Add(id);
                    }
                }
                if (count != expectedRemaining) return false;
                int activeCount = reader.ReadInt32();
                if (activeCount < 0 || activeCount > Cells.Length) return false;
                int[] active = new int[activeCount];
                bool[] activeSeen = new bool[Cells.Length];
                for (int item = 0; item < activeCount; item++)
                {
                    int cell = reader.ReadInt32();
                    if (cell < 0 || cell >= Cells.Length || activeSeen[cell]) return false;
                    activeSeen[cell] = true; active[item] = cell;
                }
                // Any trailing byte after the active list makes the stream invalid.
                if (reader.Read() != -1) return false;
                // Live state is replaced only after every check has passed, so a false return
                // leaves the model untouched; all cells become dirty so consumers redraw them.
                _active.Clear(); Array.Clear(_queued, 0, _queued.Length);
                for (int cell = 0; cell < Cells.Length; cell++) { _stock[cell] = restored[cell]; _dirty.Add(cell); }
                foreach (int cell in active) Wake(cell);
                Remaining = count; Revision++; return true;
            }
            catch (Exception exception) when (exception is IOException || exception is InvalidDataException || exception is FormatException || exception is ArgumentException)
            {
                return false;
            }
        }
    }
}
