using System;
using System.Collections.Generic;
using UnityEngine;

namespace GoldDigger
{
    // The player's equipment: equips the tools the run owns and uses the held one through its collector pattern.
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

        private sealed class Orb
        {
            public Vector3 Position, Velocity;
            public float Radius, Travel;
            public int Contacts;
        }

        private static readonly (string action, ToolId tool)[] Shortcuts =
        {
            ("Tool1", ToolId.Hands), ("Tool2", ToolId.Shovel), ("Tool3", ToolId.Magnet),
            ("Tool4", ToolId.Cyclone), ("Tool5", ToolId.Vacuum), ("Tool6", ToolId.TinyMagnet)
        };
        private static readonly Color ProcGold = new Color(1f, .82f, .3f), ProcBlue = new Color(.45f, .9f, 1f);

        // From the item texts: DrillVac overheats past 2 s of heat for 3 s; the vacuum's repair takes 8 s; the thumper's harvest tops out
        // at 82,000; the prism's direct hit is half its four-bounce blast. The other numbers are this class's own choices.
        private const float DrillHeatLimit = 2f, DrillOverheat = 3f, VacuumRepair = 8f, VacuumZoneWidth = .24f;
        private const int ThumperMaximum = 82000, PrismMaximumContacts = 5, FanPellets = 5;
        private const float OrbSpeed = 30f, OrbGrowth = .6f, OrbMaximumRadius = .9f, TrapFillSeconds = 6f, TrapPickupRange = 1.6f, TrapReturnSpeed = 18f;
        private const float RelocateHold = .5f, RelocateRange = 4f, UnloadRange = 3f, RakeStroke = .1f;

        private readonly ToolDefinition[] _tuning = ItemCatalog.CreateToolTuning();
        private readonly List<GranularCoinPose> _feedback = new List<GranularCoinPose>(24);
        private readonly PlayerWorldRaycast _pickupRay = new PlayerWorldRaycast();
        private readonly List<ProcWidget> _procWidgets = new List<ProcWidget>(4);
        private readonly List<Orb> _orbs = new List<Orb>();
        private readonly GhostGloveVisual[] _gloves = new GhostGloveVisual[6];
        private Camera _view;
        private CoinFieldManager _coins;
        private GranularCoinPile _pile;
        private GameProgressManager _progress;
        private CosmeticCoinPool _flights;
        private GameAudio _audio;
        private GoldDiggerHUD _hud;
        private HeldToolDisplay _held;
        private FirstPersonController _movement;
        private ProficiencyParticles _particles;
        private Transform _stationMarker, _trapMarker;
        private RaycastHit _target;
        private Vector3 _aimPoint, _gripPoint, _rakeFrom;
        private Vector3? _tether;
        private ToolId _beforeStation = ToolId.Hands, _equipped = ToolId.Hands;
        /// <summary>
        /// A value of -1 in _gripStart or _chargeStart means no grip or charge is running.
        /// </summary>
        private float _nextUse, _useInterval = 1f, _nextGhost, _gripStart = -1f, _gripReady, _lastGrip, _chargeStart = -1f, _shovelReady, _pulseReady;
        private float _heavyReady, _chainReady, _heat, _overheatUntil, _pressure, _suctionSince, _stationTick, _trapTick, _trapSince, _relocateHeld, _unloadCredit;
        private int _sequence, _gripStreak, _gloveIndex, _heavyCollections, _chainCollections;
        private bool _striking, _suction, _placing, _placeValid, _trapReturning, _slamPending, _unloading;

        public IReadOnlyList<ProcWidget> ProcWidgets => _procWidgets;
        /// <summary>
        /// A Progress below 0 means no bar is shown.
        /// </summary>
        public EquipmentReadout Readout { get; private set; } = new EquipmentReadout { Progress = -1f };
        public bool CoinTargetInRange { get; private set; }
        /// <summary>
        /// Only one trap can be out at a time, whichever tool threw it.
        /// </summary>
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

        /// <summary>
        /// This falls back to the camera when the held tool shows no intake.
        /// </summary>
        private Transform Intake => _held != null && _held.ActiveIntake != null ? _held.ActiveIntake : _view.transform;
        private Ray ViewRay => new Ray(_view.transform.position, _view.transform.forward);
        private Vector3 FlatForward => Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
        private ProficiencyParticles Particles => _particles != null ? _particles
            : _particles = new GameObject("Proficiency particles").AddComponent<ProficiencyParticles>();

        public void Initialize(Camera view, CoinFieldManager coins, SurfaceCoinRenderer surfaceCoins,
            GameProgressManager progress, CosmeticCoinPool flights, GameAudio audio, GoldDiggerHUD hud)
        {
            _view = view;
            _coins = coins;
            // This is null unless the field uses a granular pile, and OnPile and the ghost hands
            // then find no pile.
            _pile = coins != null && coins.UsesGranularPile ? coins.Granular : null;
            _progress = progress;
            _flights = flights;
            _audio = audio;
            _hud = hud;
            _movement = GetComponent<FirstPersonController>();
            _held = view != null ? view.GetComponentInChildren<HeldToolDisplay>(true) : null;
            // progress must be set here, though view may be null.
            if (_held != null) _held.Show(progress.EquippedTool);
            if (view != null) new GameObject("Perk pops").AddComponent<WorldProcLabels>().Initialize(this, view);
            _stationMarker = Marker("Pocket bank", PrimitiveType.Cylinder, new Vector3(.5f, .35f, .5f));
            _trapMarker = Marker("Vacuum grenade", PrimitiveType.Sphere, Vector3.one * .3f);
            Readout = new EquipmentReadout { Item = (ItemId)progress.EquippedTool, Progress = -1f };
        }

        public void Select(ToolId tool)
        {
            // With no progress manager nothing happens; a refused tool shows the HUD notice and
            // plays the error sound.
            if (_progress == null || TryEquip(tool)) return;
            _hud?.ShowToolUnavailable(tool);
            MenuAudio.Error();
        }

        public ToolDefinition GetEffectiveTool(ToolId tool)
        {
            ToolDefinition effective = _progress.ApplyToolSkills(Array.Find(_tuning, t => t.id == tool));
            effective.reach *= _progress.ToolRangeMultiplier;
            effective.radius *= _progress.PickupRadiusMultiplier;
            // The cap comes after the pickup-radius multiplier, so the multiplier cannot push the
            // shovel past it.
            if (tool == ToolId.Shovel) effective.radius = Mathf.Min(effective.radius, _progress.ShovelScoopRadiusCap);
            return effective;
        }

        public ToolMotionState MotionState(ItemId item, bool deployed, bool triggerHeld)
        {
            // Recovery is the share of the cooldown still to run: 0.25 s left of a 1 s interval
            // gives .25. The .02 floor keeps a zero interval from dividing by zero, and the parked
            // slam reads 1.
            bool equipped = _progress != null && (ItemId)_progress.EquippedTool == item;
            return new ToolMotionState
            {
                Sequence = _sequence,
                Operating = equipped && triggerHeld,
                Deployed = deployed,
                Intensity = equipped && triggerHeld ? item == ItemId.Vacuum ? _pressure : 1f : 0f,
                Charge = item == ItemId.Shovel ? PowerScoopCharge : 0f,
                Heat = item == ItemId.DrillVac ? _heat / DrillHeatLimit : 0f,
                Recovery = equipped ? Mathf.Clamp01((_nextUse - Time.time) / Mathf.Max(.02f, _useInterval)) : 0f
            };
        }

        // The grip's cursor runs in seconds since the right button went down; the sweet spot is the progress manager's window.
        public bool TryGetTwoHandedTiming(out float cursor, out float lower, out float upper)
        {
            cursor = lower = upper = 0f;
            if (_gripStart < 0f || _progress == null) return false;
            // The cursor is clamped to 0..1, so a hold past one second stays at the end of the
            // bar.
            cursor = Mathf.Clamp01(Time.time - _gripStart);
            lower = _progress.TwoHandedSweetStart;
            upper = _progress.TwoHandedSweetEnd;
            return true;
        }

        public bool TryGetGrenadeViewport(out Vector3 viewport)
        {
            viewport = default;
            if (!GrenadeDeployed || _view == null) return false;
            viewport = _view.WorldToViewportPoint(_progress.TrapPosition);
            // z > 0 keeps out points behind the camera, and x and y must fall on screen.
            return viewport.z > 0f && viewport.x >= 0f && viewport.x <= 1f && viewport.y >= 0f && viewport.y <= 1f;
        }

        public void GetRicochetReadouts(List<RicochetReadout> results)
        {
            results.Clear();
            // Contacts are capped at four, like the bounces Blast counts.
            foreach (Orb orb in _orbs) results.Add(new RicochetReadout { Contacts = Mathf.Min(4, orb.Contacts) });
        }

        public void AimHeldGun()
        {
            if (_held != null && isActiveAndEnabled) _held.AimActiveTool(_aimPoint);
        }

        // The jackhammer's slam lands: its budget, radius and depth grow with the drop; cooldown counts from the landing.
        public void ResolveJackhammerImpact(Vector3 anchor, float time, float dropHeight)
        {
            ToolDefinition shovel = GetEffectiveTool(ToolId.Shovel);
            float radius = _progress.JackhammerRadius(shovel, dropHeight), floor = anchor.y - _progress.JackhammerDepth(dropHeight);
            int got = Harvest(shovel, _progress.JackhammerCoinBudget(shovel, dropHeight),
                r => Fly(_coins.ExtractGranular(anchor, radius, r, _feedback, minimumWorldY: floor), shovel));
            // The cooldown counts from the landing time passed in, not from this call.
            _shovelReady = time + _progress.JackhammerCooldown;
            Impact(anchor, radius, "JACKHAMMER", got);
        }

        public void CancelJackhammerImpact()
        {
            // A value beyond now plus the cooldown, such as the in-flight marker, is cleared to
            // ready; a running cooldown is left alone.
            if (_shovelReady > Time.time + _progress.JackhammerCooldown) _shovelReady = Time.time;
        }

        // The thumper's slam lands: a wider shockwave and a far bigger harvest the longer the drop; what the bag cannot hold is banked.
        public void ResolveThumperImpact(float dropHeight)
        {
            if (!_slamPending) return;
            _slamPending = false;
            ToolDefinition tool = GetEffectiveTool(ToolId.SeismicThumper);
            // Power grows half a unit per metre dropped. A 4 m drop gives 3, so the harvest is
            // three times the strength (at most ThumperMaximum), the radius 3^0.3 ≈ 1.39 times (at
            // most 14), and the slam feedback 3 / 8 = .375.
            float power = 1f + Mathf.Max(0f, dropHeight) * .5f;
            int coins = Mathf.Min(ThumperMaximum, Mathf.RoundToInt(tool.strength * power));
            float radius = Mathf.Min(14f, tool.radius * Mathf.Pow(power, .3f));
            Vector3 feet = transform.position;
            // The whole harvest is reserved, but the extraction is asked for all of it rather than
            // the reservation; what comes out past the reservation goes to the bank.
            int reservation = _progress.ReserveCarrySpace(coins);
            int removed = Fly(_coins.ExtractGranular(feet, radius, coins, _feedback), tool);
            int carried = Keep(tool, reservation, Mathf.Min(removed, reservation));
            int banked = _progress.BankWorldCoins(removed - carried);
            // The interval restarts from the landing, since the slam had parked _nextUse at
            // float.MaxValue.
            _useInterval = tool.interval;
            _nextUse = Time.time + tool.interval;
            _movement?.PlaySlamImpact(Mathf.Clamp01(power / 8f));
            Impact(feet, radius, "SHOCKWAVE", carried + banked);
        }

        public void CancelThumperImpact()
        {
            if (!_slamPending) return;
            _slamPending = false;
            // The thumper is ready again at once.
            _nextUse = Time.time;
        }

        public void CancelForUnstuck()
        {
            StopUse();
            DrillMovementLocked = false;
        }

        private void Update()
        {
            if (_progress == null || _view == null) return;
            float now = Time.time, dt = Time.deltaTime;
            // The ghost gloves keep animating even while paused.
            foreach (GhostGloveVisual glove in _gloves)
                if (glove != null && glove.gameObject.activeSelf) glove.Pose(now);
            VisualsPaused = _hud != null && _hud.BlocksGameplay;
            // When paused or unfocused, any use stops and the station, grenade and orbs do not
            // tick, so orbs hang where they are.
            if (VisualsPaused || !Application.isFocused)
            {
                StopUse();
                CoinTargetInRange = false;
                _progress.InterruptHandRhythm();
                return;
            }
            TickStation(now, dt);
            TickTrap(now, dt);
            TickOrbs(dt);
            ReadEquipInput();
            ToolId equipped = _progress.EquippedTool;
            if (equipped != _equipped)
            {
                // A tool taken in hand is ready at once; the previous tool's hold, hook or suction ends.
                StopUse();
                _equipped = equipped;
                _nextUse = now;
            }
            // This remembers the last tool other than the Pocket Bank's, which PlaceStation hands
            // back after placing.
            if (equipped != ToolId.Cyclone) _beforeStation = equipped;
            if (_held != null) _held.Show(equipped);
            ToolDefinition tool = GetEffectiveTool(equipped);
            CollectorPattern pattern = ItemCatalog.Get(equipped).Pattern;
            Ray ray = ViewRay;
            bool hit = _pickupRay.CastPickup(transform, ray, tool.reach, out _target);
            CoinTargetInRange = hit && PlayerWorldRaycast.IsCoin(_target.collider);
            _aimPoint = hit ? _target.point : ray.origin + ray.direction * tool.reach;
            DepositMachine deposit = _progress.ActiveDeposit;
            // && binds tighter than ||. Tools wait while the active deposit blocks them, or while
            // unloading at the Pocket Bank without the working deposit; TickStation set _unloading
            // earlier this frame.
            bool depositing = deposit != null && deposit.BlocksToolUse || _unloading && !_progress.WorkingDepositUnlocked;
            bool pressed = GameInput.Pressed("Primary"), held = GameInput.Held("Primary");
            bool want = !depositing && tool.WantsUse(pressed, held);
            VisualTriggerHeld = want;
            // Letting go of the primary button breaks the hand rhythm.
            if (!held) _progress.InterruptHandRhythm();
            // On idle frames the rake's origin stays at the feet, so a stroke counts only what was
            // walked while collecting.
            if (!want) _rakeFrom = transform.position;
            if (depositing) StopUse();
            else switch (pattern)
            {
                case CollectorPattern.Cone: Vacuum(tool, pressed, held, now, dt); break;
                case CollectorPattern.Tether: Tether(tool, pressed, held, now); break;
                case CollectorPattern.PocketBank: PlaceStation(held, hit); break;
                case CollectorPattern.DownwardDrill: Drill(tool, held, now, dt); break;
                default:
                    // An open shovel charge holds back the primary use.
                    if (!want || now < _nextUse || _chargeStart >= 0f) break;
                    _useInterval = tool.interval;
                    _nextUse = now + tool.interval;
                    // A full bag stops every pattern but the slam and the grenade: the slam banks
                    // what the bag cannot hold, and the grenade stores coins in itself.
                    if (!_progress.IsCarryFull || pattern is CollectorPattern.GroundPulse or CollectorPattern.Grenade) Use(tool, pattern);
                    break;
            }
            if (want && pattern == CollectorPattern.Scoop) Ghosts(tool, now);
            if (!depositing) Secondary(tool, equipped, now);
            if (GameInput.Pressed("Grenade") && CanThrowGrenade) ThrowGrenade();
            // The vacuum's sound follows its suction state, which outlives the click; other tools
            // follow the trigger.
            _audio?.SetSuctionRunning(equipped, (pattern == CollectorPattern.Cone ? _suction : want) && !_progress.IsCarryFull && ItemCatalog.UsesSuction(equipped));
            Readout = BuildReadout(tool, pattern, depositing, want);
        }

        private void OnDisable()
        {
            StopUse();
            CoinTargetInRange = false;
            // A slam still running is stopped along with the tool.
            if (_movement != null && _movement.ToolSlamActive) _movement.CancelToolMotion();
        }

        private void ReadEquipInput()
        {
            foreach ((string action, ToolId tool) in Shortcuts)
                if (GameInput.Pressed(action)) Select(tool);
            int cycle = GameInput.ToolCycle;
            if (cycle == 0) return;
            // An equipped tool missing from the tuning table gives -1, and cycling then starts
            // from the first entry.
            int current = Mathf.Max(0, Array.FindIndex(_tuning, t => t.id == _progress.EquippedTool));
            for (int offset = 1; offset < _tuning.Length; offset++)
            {
                // C#'s % keeps the dividend's sign, so the index is wrapped twice. With six tools,
                // current 0 and cycle -1, (0 - 1) % 6 is -1; adding 6 and taking % 6 again gives
                // 5. Offsets stop short of the array length, so the current tool is never retried.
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

        private void Use(ToolDefinition tool, CollectorPattern pattern)
        {
            switch (pattern)
            {
                case CollectorPattern.Fan: Fan(tool); break;
                case CollectorPattern.Ray: Beam(tool); break;
                case CollectorPattern.Chain: if (CoinTargetInRange) Chain(tool, _target.point, FlatForward, 4, tool.radius, tool.radius * 1.6f, tool.strength, false); break;
                case CollectorPattern.WalkingRake: Rake(tool); break;
                case CollectorPattern.Prism: _orbs.Add(new Orb { Position = ViewRay.origin + ViewRay.direction * .4f, Velocity = ViewRay.direction * OrbSpeed, Radius = tool.radius }); _sequence++; break;
                // A slam parks _nextUse at float.MaxValue so the default branch cannot fire again.
                // Only ResolveThumperImpact or CancelThumperImpact sets it back, and _slamPending
                // keeps a second slam from starting meanwhile.
                case CollectorPattern.GroundPulse: if (!_slamPending && _movement != null && _movement.BeginToolSlam()) { _slamPending = true; _nextUse = float.MaxValue; _sequence++; } break;
                case CollectorPattern.Grenade: if (CanThrowGrenade) ThrowGrenade(); break;
                default: Scoop(tool, pattern); break;
            }
        }

        // One pickup at the aimed point: a loose coin flies in by itself, the pile gives up to the tool's strength
        // (magnets pull from the surface; the transmitter's rift is the same broad scoop at long reach).
        private int Scoop(ToolDefinition tool, CollectorPattern pattern)
        {
            if (!CoinTargetInRange) return 0;
            Collider collider = _target.collider;
            if (collider.TryGetComponent(out LooseCoinPickup loose)
                    ? loose.BeginPickup(Intake, _progress, _audio, _hud, tool.id, tool.flightDuration)
                    : collider.TryGetComponent(out PhysicsBurstCoin burst) &&
                      burst.BeginPickup(Intake, _coins, _progress, _audio, _hud, tool.id, tool.flightDuration))
            {
                Collected(tool, 1, _target.point);
                return 1;
            }
            if (!OnPile(collider)) return 0;
            bool surface = tool.id is ToolId.Magnet or ToolId.TinyMagnet;
            Vector3 point = _target.point;
            int got = Harvest(tool, tool.strength, r => Fly(_coins.ExtractGranular(point, tool.radius, r, _feedback, surface), tool));
            if (got > 0 && pattern == CollectorPattern.Translocator) Particles.Excavation(point, tool.radius, false);
            return got;
        }

        // A spread of pellets across the view, each a short line through the gold; the recoil hops the player back.
        private int Fan(ToolDefinition tool)
        {
            Ray view = ViewRay;
            int got = Harvest(tool, tool.strength, reservation =>
            {
                int removed = 0;
                for (int pellet = 0; pellet < FanPellets && removed < reservation; pellet++)
                {
                    // FanPellets / 2 is integer division (2), so the five pellets sit at -15,
                    // -7.5, 0, 7.5 and 15 degrees about the camera's up axis.
                    var ray = new Ray(view.origin, Quaternion.AngleAxis((pellet - FanPellets / 2) * 7.5f, _view.transform.up) * view.direction);
                    // Each pellet asks for an even share of what is still unfilled, rounded up. A
                    // reservation of 12 asks 3, 3, 2, 2, 2, and a pellet that comes up short
                    // leaves more for the later ones.
                    int share = Mathf.CeilToInt((reservation - removed) / (float)(FanPellets - pellet));
                    removed += Fly(_coins.ExtractGranularRay(ray, OpenReach(ray, tool.reach), tool.radius * .4f, share, _feedback), tool);
                }
                return removed;
            });
            // The recoil comes with every shot, whether or not anything was collected.
            _movement?.AddToolImpulse(-FlatForward * 5f + Vector3.up * 2.5f);
            return got;
        }

        private int Beam(ToolDefinition tool)
        {
            Ray ray = ViewRay;
            return Harvest(tool, tool.strength, r => Fly(_coins.ExtractGranularRay(ray, OpenReach(ray, tool.reach), tool.radius, r, _feedback), tool));
        }

        // Walls stop lines and beams: the reach ends at the first solid that is not gold.
        private float OpenReach(Ray ray, float reach) => _pickupRay.CastCoinBlocker(transform, ray, reach, out RaycastHit wall) ? wall.distance : reach;

        // Each stroke needs the player to have moved: it sweeps the surface just ahead of the feet.
        private int Rake(ToolDefinition tool)
        {
            // Only horizontal travel counts. The origin moves on every call, so each stroke must
            // cover .1 since the last one.
            Vector3 moved = Vector3.ProjectOnPlane(transform.position - _rakeFrom, Vector3.up);
            _rakeFrom = transform.position;
            if (moved.magnitude < RakeStroke) return 0;
            Vector3 ahead = transform.position + FlatForward * Mathf.Min(1.1f, tool.reach);
            return Harvest(tool, tool.strength, r => Fly(_coins.ExtractGranular(ahead, tool.radius, r, _feedback, true), tool));
        }

        // Hold to bore straight down under the feet; heat builds while held and cools when released, past the limit the drill stalls.
        private void Drill(ToolDefinition tool, bool held, float now, float dt)
        {
            // Heat cools at the same rate it builds, including through the stall: 2 s of boring
            // stalls the drill for 3 s, by whose end the heat is back to zero.
            if (!held || now < _overheatUntil) { _heat = Mathf.Max(0f, _heat - dt); return; }
            _heat += dt;
            if (_heat >= DrillHeatLimit) { _heat = DrillHeatLimit; _overheatUntil = now + DrillOverheat; return; }
            if (now < _nextUse || _progress.IsCarryFull) return;
            _useInterval = tool.interval;
            _nextUse = now + tool.interval;
            // The bore starts .3 above the feet and runs straight down for the tool's reach.
            var bore = new Ray(transform.position + Vector3.up * .3f, Vector3.down);
            Harvest(tool, tool.strength, r => Fly(_coins.ExtractGranularRay(bore, tool.reach, tool.radius, r, _feedback), tool));
        }

        // A click starts suction; holding raises pressure, releasing lowers it. Inside the moving zone the cone pulls its full
        // strength, below it a quarter; above it strain builds, and a full strain spills the bag and starts the repair.
        private void Vacuum(ToolDefinition tool, bool pressed, bool held, float now, float dt)
        {
            // While repairing, nothing else runs, including pressure and strain.
            if (SuctionRepairRemaining > 0f) { SuctionRepairRemaining = Mathf.Max(0f, SuctionRepairRemaining - dt); return; }
            if (!_suction)
            {
                SuctionOverload = Mathf.Max(0f, SuctionOverload - dt * .12f);
                if (!pressed) return;
                _suction = true;
                _suctionSince = now;
            }
            SuctionTargetWidth = VacuumZoneWidth;
            // The zone's centre swings between .22 and .78 with a period of 2π / .9 ≈ 7 s, so its
            // band stays within .1 to .9.
            SuctionTarget = .5f + .28f * Mathf.Sin((now - _suctionSince) * .9f);
            // Pressure climbs .9 per second while held and falls .7 per second when released, so
            // it takes about 1.1 s to go from empty to full.
            _pressure = Mathf.Clamp01(_pressure + (held ? .9f : -.7f) * dt);
            float upper = SuctionTarget + VacuumZoneWidth * .5f, lower = SuctionTarget - VacuumZoneWidth * .5f;
            // Above the band, strain fills in 2 s. In or below it, strain eases at .12 per second,
            // the same rate as while idle.
            SuctionOverload = Mathf.Clamp01(SuctionOverload + (_pressure > upper ? .5f : -.12f) * dt);
            _audio?.SetVacuumPower(_pressure);
            if (SuctionOverload >= 1f)
            {
                _progress.SpillCarriedCoins(transform.position);
                SuctionRepairRemaining = VacuumRepair;
                SuctionOverload = _pressure = 0f;
                _suction = false;
                return;
            }
            // Suction ends once the button is up and the pressure has drained; a new click is
            // needed to start again.
            if (!held && _pressure <= 0f) { _suction = false; return; }
            if (now < _nextUse || _progress.IsCarryFull || _pressure < .05f) return;
            _useInterval = tool.interval;
            _nextUse = now + tool.interval;
            Ray ray = ViewRay;
            // Below the band the cone pulls a quarter, rounded up (strength 10 gives 3). Above the
            // band the full strength still comes, at the cost of strain.
            int coins = _pressure >= lower ? tool.strength : Mathf.CeilToInt(tool.strength * .25f);
            Harvest(tool, coins, r => Fly(_coins.ExtractGranularRay(ray, OpenReach(ray, tool.reach), tool.radius, r, _feedback, true), tool));
        }

        // Click hooks the aimed seam; holding reels its gold in. Too far or out of sight breaks the cable, an empty seam ends it:
        // either way the button must be released and clicked again.
        private void Tether(ToolDefinition tool, bool pressed, bool held, float now)
        {
            if (!held) { _tether = null; return; }
            if (_tether == null)
            {
                if (!pressed || !CoinTargetInRange || !OnPile(_target.collider)) return;
                _tether = _target.point;
                // The first reel comes on the same frame as the click.
                _nextUse = now;
                _sequence++;
            }
            Vector3 anchor = _tether.Value, eye = _view.transform.position;
            float distance = Mathf.Max(.01f, Vector3.Distance(eye, anchor));
            // The cable breaks past 1.5 times the reach, or when something not gold lies on the
            // line up to .2 short of the anchor.
            if (distance > tool.reach * 1.5f || _pickupRay.CastCoinBlocker(transform, new Ray(eye, (anchor - eye) / distance), distance - .2f, out _))
            {
                _tether = null;
                return;
            }
            if (now < _nextUse || _progress.IsCarryFull) return;
            _useInterval = tool.interval;
            _nextUse = now + tool.interval;
            // A pull that yields nothing ends the hook.
            if (Harvest(tool, tool.strength, r => Fly(_coins.ExtractGranular(anchor, tool.radius, r, _feedback), tool)) == 0) _tether = null;
        }

        // Patches struck one after another: each hop goes to the nearest neighbouring column that still holds gold.
        private int Chain(ToolDefinition tool, Vector3 start, Vector3 heading, int patches, float radius, float hop, int coins, bool pulse)
        {
            Vector3 at = start;
            int total = 0;
            for (int patch = 0; patch < patches; patch++)
            {
                // The first patch is the start itself. The chain ends at the first hop that finds
                // no gold, or at the first patch that yields nothing.
                if (patch > 0 && !NextPatch(ref at, ref heading, hop)) break;
                Vector3 point = at;
                int got = Harvest(tool, coins, r => Fly(_coins.ExtractGranular(point, radius, r, _feedback), tool));
                if (got == 0) break;
                total += got;
                Particles.LightningContact(point, pulse);
                _audio?.PlayLightningBounce(point);
            }
            if (total > 0) Proc(start, (pulse ? "PULSE" : "CHAIN") + "\n+" + total.ToString("N0"), ProcBlue);
            return total;
        }

        private bool NextPatch(ref Vector3 at, ref Vector3 heading, float hop)
        {
            for (int turn = 0; turn < 6; turn++)
            {
                // (turn + 1) / 2 is integer division, so the six headings tried are straight on,
                // -60, +60, -120, +120 and -180 degrees. The first neighbouring column that still
                // holds gold wins.
                Vector3 direction = Quaternion.AngleAxis((turn + 1) / 2 * 60f * (turn % 2 == 0 ? 1f : -1f), Vector3.up) * heading;
                if (!_coins.TryGetColumn(at + direction * hop, out int x, out int z) || _coins.GetRemainingCoins(x, z) <= 0) continue;
                at = _coins.GetColumnSurfacePosition(x, z);
                heading = direction;
                return true;
            }
            return false;
        }

        private void TickOrbs(float dt)
        {
            if (_orbs.Count == 0 || dt <= 0f) return;
            ToolDefinition prism = GetEffectiveTool(ToolId.PrismRail);
            // This runs backwards so that removing an orb leaves the unvisited indices intact.
            for (int index = _orbs.Count - 1; index >= 0; index--)
            {
                Orb orb = _orbs[index];
                orb.Radius = Mathf.Min(OrbMaximumRadius, orb.Radius + OrbGrowth * dt);
                Vector3 direction = orb.Velocity.normalized;
                float step = orb.Velocity.magnitude * dt;
                if (_pickupRay.Cast(transform, new Ray(orb.Position, direction), step, QueryTriggerInteraction.Ignore, out RaycastHit hit, 0f, true))
                {
                    orb.Travel += hit.distance;
                    // The || short-circuits: hitting gold blasts without counting a contact, and
                    // the fifth wall contact blasts at the wall.
                    if (PlayerWorldRaycast.IsCoin(hit.collider) || ++orb.Contacts >= PrismMaximumContacts)
                    {
                        _orbs.RemoveAt(index);
                        Blast(prism, orb, hit.point);
                        continue;
                    }
                    // This is a mirror reflection, v - 2(v·n)n, so the speed is unchanged.
                    orb.Velocity -= 2f * Vector3.Dot(orb.Velocity, hit.normal) * hit.normal;
                    // The orb restarts a little off the wall so the next cast does not begin
                    // inside it; the rest of this frame's step is dropped.
                    orb.Position = hit.point + hit.normal * .05f;
                }
                else
                {
                    orb.Position += direction * step;
                    orb.Travel += step;
                }
                // Orbs that never reach gold or a fifth contact lapse after three times the
                // prism's reach.
                if (orb.Travel > prism.reach * 3f) _orbs.RemoveAt(index);
            }
        }

        // A direct hit takes half the prism's strength; each wall bounce before it widens the blast and adds an eighth.
        private void Blast(ToolDefinition prism, Orb orb, Vector3 point)
        {
            int bounces = Mathf.Min(4, orb.Contacts);
            // Each bounce adds a quarter of the half strength, so four bounces give .5 × 2, the
            // full strength. The radius starts at twice the orb's (at least 1.2) and grows alike:
            // a full-grown .9 orb after four bounces blasts 1.8 × 2 = 3.6.
            int coins = Mathf.RoundToInt(prism.strength * .5f * (1f + bounces * .25f));
            float radius = Mathf.Max(1.2f, orb.Radius * 2f) * (1f + bounces * .25f);
            int got = Harvest(prism, coins, r => Fly(_coins.ExtractGranular(point, radius, r, _feedback), prism));
            if (got > 0) Impact(point, radius, bounces > 0 ? "RICOCHET x" + bounces : "DIRECT HIT", got);
        }

        // While collecting, ghost hands grab in turn at the aimed gold (or, with the search skill, at gold near the player).
        private void Ghosts(ToolDefinition tool, float now)
        {
            int count = _progress.GhostHandCount;
            if (count <= 0 || now < _nextGhost || _pile == null) return;
            // Several hands split the grab interval: n hands grab once every interval / n.
            _nextGhost = now + GameProgressManager.GhostGrabInterval / count;
            Vector3 point;
            if (CoinTargetInRange && OnPile(_target.collider))
                point = _target.point + new Vector3(UnityEngine.Random.Range(-1f, 1f), 0f, UnityEngine.Random.Range(-1f, 1f)) * tool.radius;
            else if (!_progress.GhostHandsSearch || !SearchGold(tool.reach, out point)) return;
            int coins = _progress.GhostCoinsPerGrab(tool);
            int got;
            // Delivery near a placed Pocket Bank banks the grab directly, without taking bag
            // space, and the coins fly to the bank.
            if (_progress.GhostDelivery && _progress.StationDeployed && Vector3.Distance(point, _progress.StationPosition) <= _progress.PocketBankRange)
                got = _progress.BankWorldCoins(Fly(_coins.ExtractGranular(point, tool.radius, coins, _feedback), tool, _stationMarker));
            else got = Harvest(tool, coins, r => Fly(_coins.ExtractGranular(point, tool.radius, r, _feedback), tool));
            if (got <= 0) return;
            // Hands take turns, and each is built on first use.
            int index = _gloveIndex++ % count;
            if (_gloves[index] == null)
            {
                _gloves[index] = new GameObject("Ghost hand " + index).AddComponent<GhostGloveVisual>();
                _gloves[index].Build();
            }
            _gloves[index].Appear(point, FlatForward, index, now);
        }

        private bool SearchGold(float reach, out Vector3 point)
        {
            for (int attempt = 0; attempt < 4; attempt++)
            {
                // Probes fall in a square whose side is twice the reach; surfaces farther than the
                // reach in 3D are rejected, including the square's corners.
                Vector3 probe = transform.position + new Vector3(UnityEngine.Random.Range(-reach, reach), 0f, UnityEngine.Random.Range(-reach, reach));
                if (!_coins.TryGetColumn(probe, out int x, out int z) || _coins.GetRemainingCoins(x, z) <= 0) continue;
                point = _coins.GetColumnSurfacePosition(x, z);
                if (Vector3.Distance(point, transform.position) <= reach) return true;
            }
            point = default;
            return false;
        }

        private void Secondary(ToolDefinition tool, ToolId equipped, float now)
        {
            bool pressed = GameInput.Pressed("Secondary"), held = GameInput.Held("Secondary");
            // A recall that succeeds takes the click; otherwise the tool's own secondary still
            // gets it.
            if (pressed && GrenadeDeployed && RecallGrenade()) return;
            if (equipped == ToolId.Hands && _progress.TwoHandedTechniqueUnlocked) Grip(tool, pressed, held, now);
            else if (equipped == ToolId.Shovel && (_progress.JackhammerUnlocked || _progress.PowerScoopUnlocked)) ChargeShovel(tool, pressed, held, now);
            else if (equipped == ToolId.Magnet && _progress.MagnetPulseUnlocked && pressed && now >= _pulseReady) Pulse(tool, now);
            else _gripStart = _chargeStart = -1f;
        }

        // Two-handed grip: hold on gold, release inside the sweet spot. Early, late or held past the tail is a fumble.
        private void Grip(ToolDefinition hands, bool pressed, bool held, float now)
        {
            if (_gripStart < 0f)
            {
                if (!pressed || !CoinTargetInRange || now < _gripReady) return;
                _gripStart = now;
                _gripPoint = _target.point;
                return;
            }
            // The grab point follows the aim while the button is held on gold.
            if (CoinTargetInRange) _gripPoint = _target.point;
            float elapsed = now - _gripStart;
            // Holding is fine until the tail past the sweet end; held beyond that, it falls
            // through as a fumble.
            if (held && elapsed <= _progress.TwoHandedSweetEnd + GameProgressManager.TwoHandedTimingTail) return;
            _gripStart = -1f;
            if (held || elapsed < _progress.TwoHandedSweetStart || elapsed > _progress.TwoHandedSweetEnd)
            {
                _progress.ResetMasterGrip();
                _gripStreak = 0;
                _gripReady = now + _progress.TwoHandedFumbleCooldown;
                return;
            }
            // A persistent grip uses the bonus level; otherwise the streak carries on only inside
            // TwoHandedStreakWindow.
            int streak = _progress.PersistentMasterGrip ? _progress.MasterGripBonusLevel
                : now - _lastGrip <= GameProgressManager.TwoHandedStreakWindow ? _gripStreak : 0;
            int reservation = _progress.ReserveTwoHandedCarrySpace(_progress.TwoHandedCoinBudget(hands, streak));
            Vector3 point = _gripPoint;
            // With no room the extraction is skipped, yet the success still counts toward the
            // streak.
            int got = reservation == 0 ? 0 : Keep(hands, reservation,
                Fly(_coins.ExtractGranular(point, hands.radius * _progress.TwoHandedRadiusMultiplier, reservation, _feedback), hands));
            _progress.RecordMasterGripSuccess();
            _gripStreak = streak + 1;
            _lastGrip = now;
            _gripReady = now + _progress.TwoHandedCooldown;
            // Primary use is only ever delayed here, never brought forward.
            _nextUse = Mathf.Max(_nextUse, now + _progress.TwoHandedRecovery);
            Impact(point, hands.radius * _progress.TwoHandedRadiusMultiplier, "TWO-HANDED", got);
        }

        // Shovel right mouse: held for the charge time, the jackhammer leaps at once; the power scoop fires on release.
        private void ChargeShovel(ToolDefinition shovel, bool pressed, bool held, float now)
        {
            if (_chargeStart < 0f)
            {
                PowerScoopCharge = 0f;
                if (pressed && now >= _shovelReady) _chargeStart = now;
                return;
            }
            PowerScoopCharge = Mathf.Clamp01((now - _chargeStart) / _progress.PowerScoopChargeTime);
            bool jackhammer = _progress.JackhammerUnlocked;
            // With the jackhammer, the leap fires as soon as the charge is full, while still held;
            // the power scoop waits for release.
            if (held && !(jackhammer && PowerScoopCharge >= 1f)) return;
            bool charged = PowerScoopCharge >= 1f;
            _chargeStart = -1f;
            // Every release, charged or not, delays primary use by the shovel interval times the
            // recovery.
            _nextUse = Mathf.Max(_nextUse, now + shovel.interval * _progress.PowerScoopRecovery);
            PowerScoopCharge = 0f;
            // An early release does nothing but apply that delay.
            if (!charged) return;
            if (jackhammer) { Leap(); return; }
            if (!CoinTargetInRange || !OnPile(_target.collider)) return;
            Vector3 point = _target.point;
            float radius = shovel.radius * _progress.PowerScoopWidth;
            int got = Harvest(shovel, Mathf.RoundToInt(shovel.strength * _progress.PowerScoopCoins),
                r => Fly(_coins.ExtractGranular(point, radius, r, _feedback), shovel));
            _shovelReady = now + _progress.PowerScoopCooldown;
            Impact(point, radius, "POWER SCOOP", got);
        }

        private void Leap()
        {
            if (_movement == null) return;
            Ray ray = ViewRay;
            // The leap goes to the aimed surface within the target range, or else to the point at
            // the leap range along the view.
            Vector3 target = _pickupRay.Cast(transform, ray, GameProgressManager.JackhammerTargetRange, QueryTriggerInteraction.Ignore, out RaycastHit hit, 0f, true)
                ? hit.point : ray.origin + ray.direction * GameProgressManager.JackhammerLeapRange;
            if (!_movement.BeginJackhammerLeap(target)) return;
            // float.MaxValue marks a leap in flight. The impact replaces it with a real cooldown,
            // CancelJackhammerImpact clears it, and SecondaryLabel shows it as "in use".
            _shovelReady = float.MaxValue;
            _sequence++;
        }

        // Magnetic pulse: a lightning storm from the aimed point.
        private void Pulse(ToolDefinition magnet, float now)
        {
            if (!CoinTargetInRange) return;
            PickupEffectStats stats = _progress.MagnetPulseEffects(magnet);
            Particles.Magnetic(Intake.position, _target.point, stats.ChainRadius, true);
            Lightning(magnet, _target.point, stats, true);
            _pulseReady = now + _progress.MagnetPulseCooldown;
        }

        // Chains fan out from the point, sharing the coins of each bounce; each keeps jumping while the continue chance rolls.
        private void Lightning(ToolDefinition tool, Vector3 start, PickupEffectStats stats, bool pulse)
        {
            int forks = Mathf.Max(1, stats.ChainForks), bounces = stats.ChainJumps;
            while (bounces < 32 && UnityEngine.Random.value < _progress.ChainContinueChance) bounces++;
            // Shares round up: 10 coins over 3 forks asks 4 from each.
            int share = Mathf.CeilToInt(stats.ChainCoins / (float)forks);
            // _striking stops Keep from calling Collected, so chain pickups neither build Flow nor
            // roll the passives again.
            _striking = true;
            for (int fork = 0; fork < forks; fork++)
                Chain(tool, start, Quaternion.AngleAxis(360f * fork / forks, Vector3.up) * FlatForward, bounces, stats.ChainRadius, stats.ChainRange, share, pulse);
            _striking = false;
        }

        // Heavy Strike and Static Discharge: while ready, each successful collection rolls them; a strike starts its recovery.
        private void Passives(ToolDefinition tool, Vector3 point)
        {
            float now = Time.time;
            // Roll runs only when the effect is learned and out of recovery, so the guarantee
            // counts only collections made while ready.
            bool heavy = _progress.HeavyStrikeUnlocked && now >= _heavyReady
                && Roll(ref _heavyCollections, _progress.HeavyStrikeReadyCollections(tool), _progress.HeavyStrikeRollChance(tool));
            bool lightning = _progress.StaticDischargeUnlocked && now >= _chainReady
                && Roll(ref _chainCollections, ChainGuarantee(tool), GameProgressManager.EffectRollChance(_progress.LightningChance, tool, true));
            if (!heavy && !lightning) return;
            PickupEffectStats stats = _progress.PickupEffectsForStats(tool);
            float power = _progress.ToolProcPower(tool.id), recovery = _progress.ToolProcRecovery(tool.id);
            if (heavy)
            {
                _heavyReady = now + stats.HeavyRecovery * recovery;
                int coins = Mathf.RoundToInt(stats.HeavyCoins * power);
                Vector3 at = point, heading = FlatForward;
                Strike(tool, at, stats.HeavyRadius, coins, "HEAVY STRIKE");
                // The aftershock lands on the next column with gold, HeavyRadius away.
                if (_progress.AftershockUnlocked && NextPatch(ref at, ref heading, stats.HeavyRadius)) Strike(tool, at, stats.HeavyRadius, coins, "AFTERSHOCK");
            }
            if (!lightning) return;
            _chainReady = now + stats.ChainRecovery * recovery;
            // This scales the copy handed to Lightning.
            stats.ChainCoins = Mathf.RoundToInt(stats.ChainCoins * power);
            Lightning(tool, point, stats, false);
        }

        // The collection counts toward the guarantee; the effect fires on its chance, or surely once the guarantee is reached.
        private static bool Roll(ref int collections, int guarantee, float chance)
        {
            // The counter always advances. Reaching the guarantee fires for certain, otherwise the
            // random roll decides, and firing resets the counter. A guarantee of 1 or less fires
            // every time.
            if (++collections < guarantee && UnityEngine.Random.value >= chance) return false;
            collections = 0;
            return true;
        }

        private int ChainGuarantee(ToolDefinition tool) => GameProgressManager.EffectGuarantee(_progress.ChainGuarantee, tool, true);

        private void Strike(ToolDefinition tool, Vector3 point, float radius, int coins, string label)
        {
            _striking = true;
            Impact(point, radius, label, Harvest(tool, coins, r => Fly(_coins.ExtractGranular(point, radius, r, _feedback), tool)));
            _striking = false;
        }

        // The Pocket Bank: hold to preview, release on open ground within reach to place it; then the previous tool comes back.
        private void PlaceStation(bool held, bool hit)
        {
            // A normal.y above .7 accepts surfaces tilted less than about 45.6 degrees. The check
            // runs every frame so the preview label follows the aim.
            _placeValid = hit && _target.normal.y > .7f && !_progress.StationDeployed;
            if (held) { _placing = true; return; }
            if (!_placing) return;
            _placing = false;
            if (!_placeValid || !_progress.PlacePocketBank(_target.point)) return;
            // The first banking tick comes a second after placing.
            _stationTick = Time.time + 1f;
            _sequence++;
            // The tool held before the Pocket Bank comes back, or hands if that fails.
            if (!TryEquip(_beforeStation)) TryEquip(ToolId.Hands);
        }

        // A placed Pocket Bank banks the visible gold around it every second; F held nearby packs it up, E held close unloads the bag.
        private void TickStation(float now, float dt)
        {
            bool deployed = _progress.StationDeployed;
            _stationMarker.gameObject.SetActive(deployed);
            // This is cleared every frame and set again below only while unloading; Update reads
            // it later in the same frame.
            _unloading = false;
            if (!deployed) { _relocateHeld = 0f; return; }
            _stationMarker.position = _progress.StationPosition + Vector3.up * .35f;
            if (now >= _stationTick)
            {
                _stationTick = now + 1f;
                ToolDefinition bank = GetEffectiveTool(ToolId.Cyclone);
                _progress.BankWorldCoins(Fly(_coins.ExtractGranular(_progress.StationPosition + Vector3.up * .3f, bank.radius, bank.strength, _feedback, true),
                    bank, _stationMarker));
            }
            // Only horizontal distance counts.
            float distance = Vector3.Distance(Vector3.ProjectOnPlane(transform.position - _progress.StationPosition, Vector3.up), Vector3.zero);
            // The hold restarts on release or on leaving RelocateRange.
            _relocateHeld = GameInput.Held("Relocate") && distance <= RelocateRange ? _relocateHeld + dt : 0f;
            if (_relocateHeld >= RelocateHold)
            {
                _relocateHeld = 0f;
                _progress.PackPocketBank();
                TryEquip(ToolId.Cyclone);
                return;
            }
            if (!_progress.PocketBankDeposits || !GameInput.Held("Interact") || distance > UnloadRange || _progress.BankableCarriedCoins(true) <= 0) { _unloadCredit = 0f; return; }
            _unloading = true;
            // Credit grows at half the default deposit rate times both multipliers and is paid out
            // in whole coins; what the pump did not take stays for the next frame. At 10 coins a
            // second with both multipliers at 1, that is 5 a second, one coin about every 12
            // frames at 60 fps.
            _unloadCredit += DepositMachine.DefaultCoinsPerSecond * _progress.ItemDepositMultiplier * _progress.DepositSpeedMultiplier * .5f * dt;
            _unloadCredit -= _progress.PumpCarriedCoins(Mathf.FloorToInt(_unloadCredit));
        }

        private void ThrowGrenade()
        {
            ToolDefinition grenade = GetEffectiveTool(ToolId.VacuumGrenade);
            Ray ray = ViewRay;
            // An aimed surface is stepped .15 along its normal, then the point drops to whatever
            // lies up to 60 below it. With nothing below, it stays in the air.
            Vector3 point = _pickupRay.Cast(transform, ray, grenade.reach, QueryTriggerInteraction.Ignore, out RaycastHit hit, 0f, true)
                ? hit.point + hit.normal * .15f : ray.origin + ray.direction * grenade.reach;
            if (_pickupRay.Cast(transform, new Ray(point, Vector3.down), 60f, QueryTriggerInteraction.Ignore, out RaycastHit ground, 0f, true)) point = ground.point;
            if (!_progress.DeployTrap(ToolId.VacuumGrenade, point)) return;
            // The first fill comes at once, and _trapSince starts the pickup grace.
            _trapTick = _trapSince = Time.time;
            _trapReturning = false;
            _sequence++;
        }

        // Right mouse recalls the grenade when it is in view with a clear path (the wormhole coil recalls it from anywhere).
        private bool RecallGrenade()
        {
            // If the grenade is already coming back, returning false lets the right click fall
            // through to the tool's own secondary.
            if (_trapReturning) return false;
            Vector3 eye = _view.transform.position, trap = _progress.TrapPosition;
            float distance = Mathf.Max(.01f, Vector3.Distance(eye, trap));
            bool clear = TryGetGrenadeViewport(out _) && !_pickupRay.CastCoinBlocker(transform, new Ray(eye, (trap - eye) / distance), distance - .3f, out _);
            // The recall coil recalls the grenade without sight of it.
            if (!clear && !_progress.OwnsItem(ItemId.RecallCoil)) return false;
            _trapReturning = true;
            return true;
        }

        // A thrown grenade drinks the gold around it up to its capacity; walking over it, or recalling it, empties it into the bag.
        private void TickTrap(float now, float dt)
        {
            bool deployed = GrenadeDeployed;
            _trapMarker.gameObject.SetActive(deployed);
            if (!deployed) { _trapReturning = false; return; }
            ToolDefinition grenade = GetEffectiveTool(ToolId.VacuumGrenade);
            if (_trapReturning)
                _progress.MoveReturningTrap(Vector3.MoveTowards(_progress.TrapPosition, _view.transform.position - Vector3.up * .6f, TrapReturnSpeed * dt));
            else if (now >= _trapTick && _progress.TrapCoins < grenade.strength)
            {
                _trapTick = now + grenade.interval;
                // Each tick takes its share of a fill lasting TrapFillSeconds, capped at the room
                // left. Strength 300 at a .5 s interval takes 25 a tick and fills in 12 ticks, 6
                // s, about the same whatever the interval.
                int room = Mathf.Min(grenade.strength - _progress.TrapCoins, Mathf.CeilToInt(grenade.strength * grenade.interval / TrapFillSeconds));
                _progress.StoreTrapCoins(Fly(_coins.ExtractGranular(_progress.TrapPosition, grenade.radius, room, _feedback), grenade, _trapMarker));
            }
            _trapMarker.position = _progress.TrapPosition;
            // A fresh throw cannot be picked up in its first second unless it is being recalled.
            // The distance is measured from half a metre above the feet.
            if ((_trapReturning || now - _trapSince >= 1f) && Vector3.Distance(_progress.TrapPosition, transform.position + Vector3.up * .5f) <= TrapPickupRange)
            {
                int retrieved = _progress.RetrieveTrapCoins();
                if (retrieved > 0) { _hud?.ShowPickup(retrieved); _audio?.PlayCollection(retrieved, ToolId.VacuumGrenade); }
            }
        }

        // Reserves bag space, lets the extraction fill it, and keeps what came out.
        private int Harvest(ToolDefinition tool, int coins, Func<int, int> extract)
        {
            int reservation = _progress.ReserveCarrySpace(coins);
            // With no room, the extraction is never called.
            return reservation == 0 ? 0 : Keep(tool, reservation, extract(reservation));
        }

        private int Keep(ToolDefinition tool, int reservation, int removed)
        {
            int actual = _progress.CommitCarryReservation(reservation, removed);
            if (actual <= 0) return 0;
            _audio?.PlayCollection(actual, tool.id);
            _hud?.ShowPickup(actual);
            // The pickup point is the first extracted pose, or the aim point when there is none.
            if (!_striking) Collected(tool, actual, _feedback.Count > 0 ? _feedback[0].Position : _aimPoint);
            return actual;
        }

        // The extracted coins' poses fly to the intake (or to the object that took them).
        private int Fly(int removed, ToolDefinition tool, Transform target = null)
        {
            // Every extraction here is given _feedback, so each Fly must follow its own extraction
            // before another one refills the list.
            if (_flights != null && removed > 0)
                foreach (GranularCoinPose pose in _feedback)
                    _flights.FlyCoin(pose.Position, pose.Rotation, target != null ? target : Intake, tool.id, tool.flightDuration);
            return removed;
        }

        private bool OnPile(Collider collider) => _pile != null && collider.GetComponentInParent<GranularCoinPile>() == _pile;

        // A successful collection: it animates the tool, builds Flow and rolls the learned passives.
        private void Collected(ToolDefinition tool, int amount, Vector3 point)
        {
            _sequence++;
            _progress.RecordHandPickup(amount, Time.time, tool.interval);
            if (_held != null) _held.PlayScoop();
            Passives(tool, point);
        }

        private void Impact(Vector3 point, float radius, string label, int coins)
        {
            Particles.Excavation(point, radius, true);
            if (coins > 0) Proc(point, label + "\n+" + coins.ToString("N0"), ProcGold);
        }

        private void Proc(Vector3 position, string text, Color color)
        {
            // At most four pop-ups are kept, and the oldest goes first.
            if (_procWidgets.Count == 4) _procWidgets.RemoveAt(0);
            _procWidgets.Add(new ProcWidget { Started = Time.time, Updated = Time.time, Position = position, Text = text, Color = color });
        }

        private static Transform Marker(string name, PrimitiveType shape, Vector3 size)
        {
            GameObject marker = GameObject.CreatePrimitive(shape);
            marker.name = name;
            // Markers carry no collider, so they do not block the rays or the player.
            DestroyImmediate(marker.GetComponent<Collider>());
            marker.transform.localScale = size;
            marker.SetActive(false);
            return marker.transform;
        }

        private string SecondaryLabel(ToolId tool, float now)
        {
            (string label, float ready) = tool switch
            {
                ToolId.Hands when _progress.TwoHandedTechniqueUnlocked => ("Two-handed grip", _gripReady),
                ToolId.Shovel when _progress.JackhammerUnlocked => ("Jackhammer", _shovelReady),
                ToolId.Shovel when _progress.PowerScoopUnlocked => ("Power scoop", _shovelReady),
                ToolId.Magnet when _progress.MagnetPulseUnlocked => ("Magnetic pulse", _pulseReady),
                _ => (null, 0f)
            };
            // Anything more than 600 s away is read as the in-flight marker and shows "in use"
            // instead of a countdown; otherwise whole seconds are shown.
            return label == null || now >= ready ? label : ready > now + 600f ? label + " · in use" : $"{label} · {ready - now:0}s";
        }

        private EquipmentReadout BuildReadout(ToolDefinition tool, CollectorPattern pattern, bool depositing, bool inUse)
        {
            float now = Time.time;
            var readout = new EquipmentReadout
            {
                Item = (ItemId)tool.id,
                Active = inUse && CoinTargetInRange,
                Progress = -1f,
                Key = "mouse_left",
                Label = tool.UsesContinuousInput ? "Hold to collect" : "Click to collect",
            };
            switch (pattern)
            {
                case CollectorPattern.PocketBank:
                    readout.Active = _placing && _placeValid;
                    readout.Label = _placing ? _placeValid ? "Release to place" : "Aim at open ground" : "Hold to preview";
                    break;
                case CollectorPattern.DownwardDrill:
                    readout.Progress = _heat / DrillHeatLimit;
                    if (now < _overheatUntil) { readout.Warning = true; readout.Label = $"Overheated · {_overheatUntil - now:0.0}s"; }
                    break;
                case CollectorPattern.Cone:
                    readout.Progress = SuctionRepairRemaining > 0f ? 1f - SuctionRepairRemaining / VacuumRepair : _suction ? _pressure : -1f;
                    readout.Label = _suction ? "Hold to raise pressure" : "Click to start suction";
                    if (SuctionRepairRemaining > 0f) { readout.Warning = true; readout.Label = $"Repairing · {SuctionRepairRemaining:0.0}s"; }
                    break;
                case CollectorPattern.Tether:
                    readout.Active = _tether.HasValue;
                    readout.Label = _tether.HasValue ? "Hold to reel in" : "Click to hook a seam";
                    break;
                case CollectorPattern.GroundPulse:
                    readout.Label = "Click to slam down";
                    // During a pending slam the recovery reads 1, so the bar shows 0.
                    if (now < _nextUse) readout.Progress = 1f - MotionState((ItemId)tool.id, false, false).Recovery;
                    break;
                case CollectorPattern.Grenade:
                    readout.Label = GrenadeDeployed ? "Walk over it or right-click to recall" : "Click to throw";
                    break;
            }
            // An open shovel charge overrides any other bar.
            if (_chargeStart >= 0f) readout.Progress = PowerScoopCharge;
            string secondary = SecondaryLabel(tool.id, now);
            // The right-button prompt shows only while aiming at gold or charging; otherwise the
            // relocate hint may take its place.
            if (secondary != null && (CoinTargetInRange || _chargeStart >= 0f))
            {
                readout.SecondaryKey = "mouse_right";
                readout.SecondaryLabel = secondary;
            }
            else if (_progress.StationDeployed && Vector3.Distance(transform.position, _progress.StationPosition) <= RelocateRange)
            {
                readout.SecondaryKey = "f";
                readout.SecondaryLabel = "Hold to relocate the Pocket Bank";
                if (_relocateHeld > 0f) readout.Progress = _relocateHeld / RelocateHold;
            }
            // The segment bar shows only when nothing else fills the bar.
            if (readout.Progress < 0f && pattern != CollectorPattern.PocketBank && (_progress.HeavyStrikeUnlocked || _progress.StaticDischargeUnlocked))
            {
                // Segments: the ready collections toward Heavy Strike's guarantee (Static Discharge's when only it is learned).
                bool heavy = _progress.HeavyStrikeUnlocked;
                readout.Segments = heavy ? _progress.HeavyStrikeReadyCollections(tool) : ChainGuarantee(tool);
                readout.Progress = (heavy ? _heavyCollections : _chainCollections) / (float)readout.Segments;
            }
            // && binds tighter than ||. Depositing always warns; a full bag warns only while using
            // or aiming, and not for the patterns that work with a full bag.
            if (depositing || _progress.IsBagFull && (inUse || CoinTargetInRange) && pattern is not (CollectorPattern.PocketBank or CollectorPattern.GroundPulse or CollectorPattern.Grenade))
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
            _gripStart = _chargeStart = -1f;
            _tether = null;
            _placing = _suction = false;
            _pressure = 0f;
            // StopUse leaves heat, overheat and a pending slam as they are.
            if (_progress != null) _audio?.SetSuctionRunning(_progress.EquippedTool, false);
        }
    }
}
