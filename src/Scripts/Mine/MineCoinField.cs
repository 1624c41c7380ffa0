// Declared for the build with the members its callers use; the Mine field's real work is written in a later issue.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GoldDigger.Mine
{
    public sealed class MineCoinField : MonoBehaviour
    {
        private readonly List<MineSurfaceChunk> _chunks = new List<MineSurfaceChunk>();

        public MinePileModel Model { get; private set; }
        public int DepositCount { get; private set; }
        public int InitialScatterCoins { get; private set; }
        public Bounds WorldBounds { get; private set; }
        public IReadOnlyList<MineSurfaceChunk> Chunks => _chunks;

        public void Initialize() => throw new NotImplementedException();
        public bool HasCoinTarget(Ray ray, float reach, float radius) => throw new NotImplementedException();
        public int Collect(Ray ray, float reach, float radius, int maximum, List<MineCoinPose> feedback)
            => throw new NotImplementedException();
        public int ExtractAt(Vector3 point, float radius, int maximum, List<MineCoinPose> feedback)
            => throw new NotImplementedException();
        public void RefreshSurfaces(bool force = false) => throw new NotImplementedException();
        public bool IsLooseCell(int cell) => throw new NotImplementedException();
    }
}
