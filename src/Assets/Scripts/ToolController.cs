// Declared for the build with the members its callers use; the tools' real work is written in a later issue.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GoldDigger
{
    public sealed class ToolController : MonoBehaviour
    {
        public struct EquipmentReadout
        {
            public ItemId Item;
            public bool Warning, Active;
            public float Progress;
            public int Segments;
            public string Key, Label, SecondaryKey, SecondaryLabel;
        }

        public struct RicochetReadout
        {
            public int Contacts;
        }

        public struct ToolMotionState
        {
            public int Sequence;
            public bool Operating, Deployed;
            public float Intensity, Charge, Heat, Recovery;
        }

        public struct ProcWidget
        {
            public float Started, Updated;
            public Vector3 Position;
            public string Text;
            public Color Color;
        }

        private readonly List<ProcWidget> _procWidgets = new List<ProcWidget>(4);

        public IReadOnlyList<ProcWidget> ProcWidgets => _procWidgets;
        public EquipmentReadout Readout { get; private set; }
        public bool CoinTargetInRange { get; private set; }
        public bool CanThrowGrenade { get; private set; }
        public bool GrenadeDeployed { get; private set; }
        public bool DrillMovementLocked { get; private set; }
        public bool VisualTriggerHeld { get; private set; }
        public bool VisualsPaused { get; private set; }
        public float PowerScoopCharge { get; private set; }
        public float SuctionRepairRemaining { get; private set; }
        public float SuctionTarget { get; private set; }
        public float SuctionTargetWidth { get; private set; }
        public float SuctionOverload { get; private set; }

        public void Initialize(Camera view, CoinFieldManager coins, SurfaceCoinRenderer surfaceCoins,
            GameProgressManager progress, CosmeticCoinPool flights, GameAudio audio, GoldDiggerHUD hud)
            => throw new NotImplementedException();
        public void Select(ToolId tool) => throw new NotImplementedException();
        public ToolDefinition GetEffectiveTool(ToolId tool) => throw new NotImplementedException();
        public ToolMotionState MotionState(ItemId item, bool deployed, bool triggerHeld) => throw new NotImplementedException();
        public bool TryGetTwoHandedTiming(out float shockwave, out float lower, out float upper) => throw new NotImplementedException();
        public bool TryGetGrenadeViewport(out Vector3 viewport) => throw new NotImplementedException();
        public void GetRicochetReadouts(List<RicochetReadout> results) => throw new NotImplementedException();
        public void AimHeldGun() => throw new NotImplementedException();
        public void ResolveJackhammerImpact(Vector3 anchor, float time, float dropHeight) => throw new NotImplementedException();
        public void CancelJackhammerImpact() => throw new NotImplementedException();
        public void ResolveThumperImpact(float dropHeight) => throw new NotImplementedException();
        public void CancelThumperImpact() => throw new NotImplementedException();
        public void CancelForUnstuck() => throw new NotImplementedException();
    }
}
