/*
 * Builds the coin pile from cell seeds and places its coins. The constructor checks the seeds,
 * indexes cells by grid position and fills the neighbour table. It then gives each cell its loose
 * coins plus a weighted share of the rest, numbering coins 0 to initialCoins - 1 in cell order,
 * and wakes every stack that holds coins. Pose derives a coin's world pose from its id and slot
 * alone, so the same coin always lands in the same place. Center gives a stack's top point.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GoldDigger.Mine
{
    public sealed partial class MinePileModel
    {
        /// <summary>Stacks exactly <paramref name="initialCoins"/> coins, each cell's loose coins and the rest shared by weight, all awake to settle.</summary>
        public MinePileModel(MineCellSeed[] cells, float pitch, float rise, int initialCoins, string layoutId)
        {
            // The negated comparisons reject NaN as well as values that are zero or less.
            if (cells == null || cells.Length == 0 || !(pitch > 0f) || !(rise > 0f) || initialCoins < 0)
                throw new ArgumentException("A Mine pile needs cells, a positive pitch and rise and a coin count.");
            Cells = cells; Pitch = pitch; Rise = rise; InitialCoins = initialCoins; LayoutId = layoutId ?? "";
            int count = cells.Length;
            _stock = new List<int>[count];
            _neighbours = new int[count, Directions.Length];
            _spatial = new Dictionary<Vector2Int, int>(count);
            _queued = new bool[count];
            long loose = 0; double weight = 0d;
            for (int cell = 0; cell < count; cell++)
            {
                // TryAdd fails when a grid position repeats, so each position maps to exactly one
                // cell.
                if (!_spatial.TryAdd(cells[cell].Grid, cell)) throw new ArgumentException("Two Mine cells share a grid position.");
                // !(Weight >= 0) also catches NaN, which a plain < 0 test would let through.
                if (cells[cell].LooseCoins < 0 || !(cells[cell].Weight >= 0f) || float.IsInfinity(cells[cell].Weight))
                    throw new ArgumentException("Mine cell weights and loose coins must be finite and not negative.");
                // Loose coins are summed in a long so that many large counts cannot overflow.
                loose += cells[cell].LooseCoins; weight += cells[cell].Weight;
            }
            // Since && binds tighter than ||, this rejects more loose coins than the total, or a
            // shortfall when no weight exists to share it.
            if (loose > initialCoins || loose < initialCoins && weight <= 0d)
                throw new ArgumentException("The Mine cells cannot hold exactly the initial coins.");
            // Each neighbour slot holds the index of the cell one Directions step away, or -1 when
            // there is none.
            for (int cell = 0; cell < count; cell++)
                for (int direction = 0; direction < Directions.Length; direction++)
                    _neighbours[cell, direction] = _spatial.TryGetValue(cells[cell].Grid + Directions[direction], out int other) ? other : -1;
            // Cumulative rounding shares the weighted coins out so that the cells sum to exactly initialCoins.
            long shared = initialCoins - loose, placed = 0; double sum = 0d; int id = 0;
            // For example, with shared = 10 and weights 1, 1, 1, the running totals round to 3,
            // then 7, and the last cell takes 10, giving 3, 4 and 3.
            for (int cell = 0; cell < count; cell++)
            {
                sum += cells[cell].Weight;
                // Math.Max with epsilon avoids dividing by zero when all weights are 0; the check
                // above ensures shared is then 0.
                long upTo = cell == count - 1 ? shared : Math.Min(shared, (long)Math.Round(sum / Math.Max(weight, double.Epsilon) * shared));
                int coins = cells[cell].LooseCoins + (int)(upTo - placed);
                placed = upTo;
                // Capacity is reserved for a few more coins than the cell starts with.
                _stock[cell] = new List<int>(coins + Directions.Length);
                // Ids are consecutive across cells, so each coin gets a unique id.
                for (int coin = 0; coin < coins; coin++) _stock[cell].Add(id++);
            }
            Remaining = initialCoins;
            for (int cell = 0; cell < count; cell++)
                if (Count(cell) > 0) Wake(cell);
        }

        /// <summary>The coin <paramref name="depth"/> places below the top of a cell (0 = top).</summary>
        public MineCoinPose Pose(int cell, int depth)
        {
            // Slots count up from the floor, so depth 0 is slot Count - 1. A depth outside
            // 0..Count-1 indexes outside the stack.
            int slot = Count(cell) - 1 - depth, id = _stock[cell][slot];
            MineCellSeed seed = Cells[cell];
            // Multiplying the id by 5 gives each coin its own five keys, key to key + 4, one for
            // each random component below.
            uint key = (uint)id * 5u;
            // Cells with loose coins scatter them 0.8 pitch wide with 6° tilt; other cells use 0.5
            // and 24°.
            float spread = seed.LooseCoins > 0 ? 0.8f : 0.5f, tilt = seed.LooseCoins > 0 ? 6f : 24f;
            var position = new Vector3((seed.Grid.x + (Random01(key) - 0.5f) * spread) * Pitch,
                seed.Floor + (slot + 0.5f) * Rise, (seed.Grid.y + (Random01(key + 1) - 0.5f) * spread) * Pitch);
            // The coin first turns to the cell's surface normal, then gets a random tilt and a
            // full random spin.
            Quaternion rotation = Quaternion.FromToRotation(Vector3.up, seed.Normal) *
                Quaternion.Euler((Random01(key + 2) - 0.5f) * tilt, Random01(key + 3) * 360f, (Random01(key + 4) - 0.5f) * tilt);
            return new MineCoinPose(id, position, rotation);
        }

        /// <summary>The top centre of a cell's stack in world space.</summary>
        public Vector3 Center(int cell) => new Vector3(Cells[cell].Grid.x * Pitch, Height(cell), Cells[cell].Grid.y * Pitch);
    }
}
