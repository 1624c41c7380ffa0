using System;
using System.Collections.Generic;
using UnityEngine;

namespace GoldDigger
{
    // The player's equipment: equips the tools the run owns and collects with the held one.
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

        private static readonly (string action, ToolId tool)[] Shortcuts =
        {
            ("Tool1", ToolId.Hands), ("Tool2", ToolId.Shovel), ("Tool3", ToolId.Magnet),
            ("Tool4", ToolId.Cyclone), ("Tool5", ToolId.Vacuum), ("Tool6", ToolId.TinyMagnet)
        };

        private readonly ToolDefinition[] _tuning = ItemCatalog.CreateToolTuning();
        private readonly List<GranularCoinPose> _feedback = new List<GranularCoinPose>(24);
        private readonly PlayerWorldRaycast _pickupRay = new PlayerWorldRaycast();
        private readonly List<ProcWidget> _procWidgets = new List<ProcWidget>(4);
        private Camera _view;
        private CoinFieldManager _coins;
        private GranularCoinPile _pile;
        private GameProgressManager _progress;
        private CosmeticCoinPool _flights;
        private GameAudio _audio;
        private GoldDiggerHUD _hud;
        private HeldToolDisplay _held;
        private RaycastHit _target;
        private Vector3 _aimPoint;
        private float _nextUse;
        private float _useInterval = 1f;
        private int _sequence;

        public IReadOnlyList<ProcWidget> ProcWidgets => _procWidgets;
        public EquipmentReadout Readout { get; private set; } = new EquipmentReadout { Progress = -1f };
        public bool CoinTargetInRange { get; private set; }
        public bool CanThrowGrenade => _progress != null && isActiveAndEnabled &&
            _progress.OwnsItem(ItemId.VacuumGrenade) && !_progress.TrapDeployed;
        public bool GrenadeDeployed => _progress != null && _progress.TrapDeployed && _progress.TrapTool == ToolId.VacuumGrenade;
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
        {
            _view = view;
            _coins = coins;
            _pile = coins != null && coins.UsesGranularPile ? coins.Granular : null;
            _progress = progress;
            _flights = flights;
            _audio = audio;
            _hud = hud;
            _held = view != null ? view.GetComponentInChildren<HeldToolDisplay>(true) : null;
            if (_held != null) _held.Show(progress.EquippedTool);
            Readout = new EquipmentReadout { Item = (ItemId)progress.EquippedTool, Progress = -1f };
        }

        public void Select(ToolId tool)
        {
            if (_progress == null || TryEquip(tool)) return;
            _hud?.ShowToolUnavailable(tool);
            MenuAudio.Error();
        }

        public ToolDefinition GetEffectiveTool(ToolId tool)
        {
            ToolDefinition effective = _progress.ApplyToolSkills(Array.Find(_tuning, t => t.id == tool));
            effective.reach *= _progress.ToolRangeMultiplier;
            effective.radius *= _progress.PickupRadiusMultiplier;
            return effective;
        }

        public ToolMotionState MotionState(ItemId item, bool deployed, bool triggerHeld)
        {
            bool equipped = _progress != null && (ItemId)_progress.EquippedTool == item;
            return new ToolMotionState
            {
                Sequence = _sequence,
                Operating = equipped && triggerHeld,
                Deployed = deployed,
                Intensity = equipped && triggerHeld ? 1f : 0f,
                Charge = item == ItemId.Shovel ? PowerScoopCharge : 0f,
                Recovery = equipped ? Mathf.Clamp01((_nextUse - Time.time) / Mathf.Max(.02f, _useInterval)) : 0f
            };
        }

        // No two-handed grip is being charged and no ricochet orb is in flight until those moves are used.
        public bool TryGetTwoHandedTiming(out float shockwave, out float lower, out float upper)
        {
            shockwave = lower = upper = 0f;
            return false;
        }

        public bool TryGetGrenadeViewport(out Vector3 viewport)
        {
            viewport = default;
            if (!GrenadeDeployed || _view == null) return false;
            viewport = _view.WorldToViewportPoint(_progress.TrapPosition);
            return viewport.z > 0f && viewport.x >= 0f && viewport.x <= 1f && viewport.y >= 0f && viewport.y <= 1f;
        }

        public void GetRicochetReadouts(List<RicochetReadout> results) => results.Clear();

        public void AimHeldGun()
        {
            if (_held != null && isActiveAndEnabled) _held.AimActiveTool(_aimPoint);
        }

        public void ResolveJackhammerImpact(Vector3 anchor, float time, float dropHeight) => throw new NotImplementedException();
        public void CancelJackhammerImpact() { }
        public void ResolveThumperImpact(float dropHeight) => throw new NotImplementedException();
        public void CancelThumperImpact() { }

        public void CancelForUnstuck()
        {
            StopUse();
            DrillMovementLocked = false;
        }

        private void Update()
        {
            if (_progress == null || _view == null) return;
            VisualsPaused = _hud != null && _hud.BlocksGameplay;
            if (VisualsPaused || !Application.isFocused)
            {
                StopUse();
                CoinTargetInRange = false;
                _progress.InterruptHandRhythm();
                return;
            }
            ReadEquipInput();
            ToolId equipped = _progress.EquippedTool;
            if (_held != null) _held.Show(equipped);
            ToolDefinition tool = GetEffectiveTool(equipped);
            Ray ray = new Ray(_view.transform.position, _view.transform.forward);
            bool hit = _pickupRay.CastPickup(transform, ray, tool.reach, out _target);
            CoinTargetInRange = hit && PlayerWorldRaycast.IsCoin(_target.collider);
            _aimPoint = hit ? _target.point : ray.origin + ray.direction * tool.reach;
            DepositMachine deposit = _progress.ActiveDeposit;
            bool depositing = deposit != null && deposit.BlocksToolUse;
            bool held = GameInput.Held("Primary");
            bool want = !depositing && tool.WantsUse(GameInput.Pressed("Primary"), held);
            string secondary = SecondaryLabel(equipped);
            VisualTriggerHeld = want;
            Readout = BuildReadout(tool, depositing, want, secondary);
            _audio?.SetSuctionRunning(equipped, want && !_progress.IsCarryFull && ItemCatalog.UsesSuction(equipped));
            if (!held) _progress.InterruptHandRhythm();
            if (want && Time.time >= _nextUse)
            {
                _useInterval = tool.interval;
                _nextUse = Time.time + tool.interval;
                if (!_progress.IsCarryFull) Use(tool);
            }
            if (!depositing && secondary != null && GameInput.Pressed("Secondary")) UseSecondary(equipped);
            if (GameInput.Pressed("Grenade") && CanThrowGrenade) ThrowGrenade();
        }

        private void OnDisable()
        {
            StopUse();
            CoinTargetInRange = false;
        }

        private void ReadEquipInput()
        {
            foreach ((string action, ToolId tool) in Shortcuts)
                if (GameInput.Pressed(action)) Select(tool);
            int cycle = GameInput.ToolCycle;
            if (cycle == 0) return;
            int current = Mathf.Max(0, Array.FindIndex(_tuning, t => t.id == _progress.EquippedTool));
            for (int offset = 1; offset < _tuning.Length; offset++)
            {
                ToolId candidate = _tuning[((current + cycle * offset) % _tuning.Length + _tuning.Length) % _tuning.Length].id;
                if (_progress.IsToolUnlocked(candidate) && TryEquip(candidate)) return;
            }
        }

        private bool TryEquip(ToolId tool)
        {
            if (!_progress.TryEquipTool(tool)) return false;
            if (_held != null) _held.Show(tool);
            return true;
        }

        private void Use(ToolDefinition tool)
        {
            switch (ItemCatalog.Get(tool.id).Pattern)
            {
                case CollectorPattern.Scoop: Scoop(tool); break;
                default: throw new NotImplementedException();
            }
        }

        // One pickup at the aimed point: a loose coin flies in by itself, the pile gives up to the tool's strength.
        private int Scoop(ToolDefinition tool)
        {
            if (!CoinTargetInRange) return 0;
            Collider collider = _target.collider;
            Transform intake = _held != null && _held.ActiveIntake != null ? _held.ActiveIntake : _view.transform;
            if (collider.TryGetComponent(out LooseCoinPickup loose)
                    ? loose.BeginPickup(intake, _progress, _audio, _hud, tool.id, tool.flightDuration)
                    : collider.TryGetComponent(out PhysicsBurstCoin burst) &&
                      burst.BeginPickup(intake, _coins, _progress, _audio, _hud, tool.id, tool.flightDuration))
            {
                Collected(tool, 1);
                return 1;
            }
            if (_pile == null || collider.GetComponent<GranularCoinPile>() != _pile) return 0;
            int reservation = _progress.ReserveCarrySpace(tool.strength);
            if (reservation == 0) return 0;
            int removed = _coins.ExtractGranular(_target.point, tool.radius, reservation, _feedback);
            int actual = _progress.CommitCarryReservation(reservation, removed);
            if (actual <= 0) return 0;
            Collected(tool, actual);
            _audio?.PlayCollection(actual, tool.id);
            _hud?.ShowPickup(actual);
            if (_flights != null)
                foreach (GranularCoinPose pose in _feedback)
                    _flights.FlyCoin(pose.Position, pose.Rotation, intake, tool.id, tool.flightDuration);
            return actual;
        }

        private void Collected(ToolDefinition tool, int amount)
        {
            _sequence++;
            _progress.RecordHandPickup(amount, Time.time, tool.interval);
            if (_held != null) _held.PlayScoop();
        }

        private string SecondaryLabel(ToolId tool) => tool switch
        {
            ToolId.Hands when _progress.TwoHandedTechniqueUnlocked => "Two-handed grip",
            ToolId.Shovel when _progress.JackhammerUnlocked => "Jackhammer",
            ToolId.Shovel when _progress.PowerScoopUnlocked => "Power scoop",
            ToolId.Magnet when _progress.MagnetPulseUnlocked => "Magnetic pulse",
            _ => null
        };

        private void UseSecondary(ToolId tool) => throw new NotImplementedException();
        private void ThrowGrenade() => throw new NotImplementedException();

        private EquipmentReadout BuildReadout(ToolDefinition tool, bool depositing, bool inUse, string secondary)
        {
            var readout = new EquipmentReadout
            {
                Item = (ItemId)tool.id,
                Active = inUse && CoinTargetInRange,
                Progress = -1f,
                Key = "mouse_left",
                Label = tool.UsesContinuousInput ? "Hold to collect" : "Click to collect",
            };
            if (secondary != null && CoinTargetInRange)
            {
                readout.SecondaryKey = "mouse_right";
                readout.SecondaryLabel = secondary;
            }
            if (depositing || _progress.IsBagFull && (inUse || CoinTargetInRange))
            {
                readout.Warning = true;
                readout.Key = null;
                readout.Label = depositing ? "Banking · Tools wait" : "Bag full · Deposit at a hopper";
            }
            return readout;
        }

        private void StopUse()
        {
            VisualTriggerHeld = false;
            PowerScoopCharge = 0f;
            if (_progress != null) _audio?.SetSuctionRunning(_progress.EquippedTool, false);
        }
    }
}
