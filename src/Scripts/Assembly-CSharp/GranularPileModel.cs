// Declared for the build with the members its callers use; the granular pile's real work is written in a later issue.
using System;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace GoldDigger
{
    public sealed class GranularPileModel : IDisposable
    {
        public GranularPileModel(int size, float pitch, float rise, int initialCoins, int firstId,
            World world = null, PileSupportGeometry geometry = null) => throw new NotImplementedException();

        public int Size { get; }
        public float Pitch { get; }
        public float Rise { get; }
        public int InitialCoins { get; }
        public int FirstId { get; }
        public PileSupportGeometry Geometry { get; }
        public float Width { get; }
        public float Depth { get; }
        public float RowPitch { get; }
        public float PackedRise { get; }
        public float InitialSurfaceHeight { get; }
        public int LayerCount { get; }
        public bool IsCreated { get; private set; }
        public int Remaining { get; private set; }
        public int Revision { get; private set; }
        public int PoseRevision { get; private set; }
        public int PosedInventoryRevision { get; private set; }

        public NativeArray<int> Counts { get; private set; }
        public NativeArray<int> LayerCounts { get; private set; }
        public NativeArray<int> LayerColumns { get; private set; }
        public NativeArray<int> ColumnLayerStarts { get; private set; }
        public NativeArray<float> LayerBases { get; private set; }
        public NativeArray<float> LayerCeilings { get; private set; }
        public NativeArray<GranularCoinPose> Poses { get; private set; }
        public NativeArray<GranularCoinPose> SidePoses { get; private set; }
        public NativeArray<int> SideStarts { get; private set; }

        public Vector3 Center(int cell) => throw new NotImplementedException();
        public Vector3 LayerCenter(int layer) => throw new NotImplementedException();
        public float LayerBase(int layer) => throw new NotImplementedException();
        public int LayerStart(int cell) => throw new NotImplementedException();
        public int LayerEnd(int cell) => throw new NotImplementedException();
        public bool TryCell(Vector3 local, out int cell) => throw new NotImplementedException();
        public int FindLayer(int cell, float localY) => throw new NotImplementedException();
        public bool ExtractTop(int cell, out GranularCoinPose coin) => throw new NotImplementedException();
        public bool ExtractLayerTop(int layer, out GranularCoinPose coin) => throw new NotImplementedException();
        public int ExtractLayerTopRange(int layer, int count) => throw new NotImplementedException();
        public bool ExtractExposedCoin(int layer, int id, out GranularCoinPose coin) => throw new NotImplementedException();
        public void DislodgeLayer(int layer, int targetCell, int amount) => throw new NotImplementedException();
        public void Tick(float dt) => throw new NotImplementedException();
        public void TickInventory() => throw new NotImplementedException();
        public void UpdatePoses(float dt) => throw new NotImplementedException();
        public void SettleForSpawn() => throw new NotImplementedException();
        public void SetEndingFill(float fraction) => throw new NotImplementedException();
        public float MaximumSlopeDegrees() => throw new NotImplementedException();
        public string Capture() => throw new NotImplementedException();
        public bool Restore(string encoded, int expectedRemaining) => throw new NotImplementedException();
        public void RemapCounts(int[] counts) => throw new NotImplementedException();
        public void ImportCounts(int[] counts, int remaining) => throw new NotImplementedException();
        public void ValidateInventory() => throw new NotImplementedException();
        public void Dispose() => throw new NotImplementedException();
    }
}
