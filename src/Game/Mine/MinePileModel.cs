// Declared for the build: the part of MinePileModel its callers use that MineCoinField.cs lacks; written in a later issue.
using System;
using UnityEngine;

namespace GoldDigger.Mine
{
    public sealed partial class MinePileModel
    {
        public MinePileModel(MineCellSeed[] cells, float pitch, float rise, int initialCoins, string layoutId)
            => throw new NotImplementedException();

        /// <summary>The coin <paramref name="depth"/> places below the top of a cell (0 = top).</summary>
        public MineCoinPose Pose(int cell, int depth) => throw new NotImplementedException();
        public Vector3 Center(int cell) => throw new NotImplementedException();
    }
}
