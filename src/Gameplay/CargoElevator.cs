/*
 * A lift cab that moves only vertically between a list of stop heights, keeping its own x and z.
 * Initialize must run first: it stores the collaborators and parks the cab at the highest stop. A
 * stop can be chosen only when it is authorized and reachable. Authorization is counted down from
 * the top by the cargo-elevator infrastructure level, and a stop is reachable once a box in front
 * of its door is clear of coins. CallTo moves the empty cab. TravelTo also carries the player:
 * Depart disables the player's CharacterController, Update pins the player to the cab each frame,
 * and Arrive restores control.
 */
using UnityEngine;

namespace GoldDigger
{
    /// <summary>
    /// The Atlas cargo lift: a cab that runs in a shaft beside the pile with one stop per vault layer (floor 0 the lowest).
    /// Learning "Activate elevator" powers it, the cargo-lift rank authorizes stops from the top down, and a stop is
    /// reachable once the coins in front of its door are dug away. The cab carries the player while it travels.
    /// </summary>
    public sealed class CargoElevator : MonoBehaviour
    {
        public const float Speed = 6f;
        public static readonly SkillId ActivationSkill = SkillCatalog.NodeId(2, 1, 1);
        /// <summary>
        /// Stop heights indexed by floor, lowest first; LayerCount is its length and Configure
        /// replaces it.
        /// </summary>
        [SerializeField] private float[] floors = VaultLayerLayout.CreateHeights();
        /// <summary>
        /// Offset from a stop's floor point to the door-side spot whose box must be dug free.
        /// </summary>
        [SerializeField] private Vector3 landing = new Vector3(0f, 0f, 1.6f);
        /// <summary>
        /// Size of the box tested at each landing; its height also lifts the box centre in
        /// IsLayerAccessible.
        /// </summary>
        [SerializeField] private Vector3 landingSize = new Vector3(1.2f, 2f, .9f);
        private GameProgressManager _progress;
        private Transform _player;
        private GoldDiggerHUD _hud;
        private CoinFieldManager _coins;
        private CharacterController _rider;
        /// <summary>
        /// The player's position relative to the cab, kept fixed for the whole ride.
        /// </summary>
        private Vector3 _riderOffset;

        /// <summary>
        /// False until Initialize supplies the progress manager.
        /// </summary>
        public bool IsUnlocked => _progress != null && _progress.HasSkill(ActivationSkill);
        public bool IsMoving { get; private set; }
        public int CurrentFloor { get; private set; }
        public int TargetFloor { get; private set; }
        public int LayerCount => floors.Length;

        // Floor heights from the lowest up, and the door-side spot (from the cab's floor) that must be dug free at each stop.
        public void Configure(float[] heights, Vector3 landingOffset)
        {
            // Initialize reads LayerCount and the heights, so values set here after Initialize
            // leave CurrentFloor and the cab position as they were.
            floors = heights; landing = landingOffset;
        }

        public void Initialize(GameProgressManager progress, Transform player, GoldDiggerHUD hud, CoinFieldManager coins)
        {
            _progress = progress; _player = player; _hud = hud; _coins = coins;
            // The cab starts at the top stop, the one that needs no digging or rank.
            CurrentFloor = TargetFloor = LayerCount - 1;
            transform.position = FloorPosition(CurrentFloor);
        }

        public void Interact()
        {
            // The menu opens only for a powered, stationary cab with a HUD; any other case plays
            // the error sound.
            if (IsUnlocked && !IsMoving && _hud != null) _hud.OpenCargoElevator(this);
            else MenuAudio.Error();
        }

        /// <summary>
        /// Distance from the top must not exceed the lift rank. Example with 5 stops: rank 0 allows
        /// only floor 4, and rank 2 allows floors 2 to 4.
        /// </summary>
        public bool IsAuthorized(int floor) => IsUnlocked && floor >= 0 && floor < LayerCount
            && LayerCount - 1 - floor <= _progress.GetInfrastructureLevel(InfrastructureUpgradeId.CargoElevator);

        /// <summary>
        /// The top stop is always reachable, and every stop is when there is no coin manager.
        /// Otherwise the box is raised by half its height plus 0.12, so its bottom sits 0.12 above
        /// the landing spot. With height 2 the box spans 0.12 to 2.12.
        /// </summary>
        public bool IsLayerAccessible(int floor) => floor == LayerCount - 1 || _coins == null
            || floor >= 0 && floor < LayerCount && _coins.IsExcavationVolumeClear(new Bounds(
                FloorPosition(floor) + landing + Vector3.up * (landingSize.y * .5f + .12f), landingSize));

        /// <summary>
        /// Labels count down from the top: with 5 stops, floor 4 is "Floor 00" and floor 0 is
        /// "Floor 04". An out-of-range index gives an empty string.
        /// </summary>
        public string GetLayerName(int floor) => floor >= 0 && floor < LayerCount ? "Floor " + (LayerCount - 1 - floor).ToString("00") : "";

        /// <summary>
        /// The checks run in priority order, so a locked stop never shows as blocked. The cab's own
        /// floor counts as Current only while it is stopped.
        /// </summary>
        public LiftFloorState GetFloorState(int floor) => !IsAuthorized(floor) ? LiftFloorState.InfrastructureLocked
            : floor == CurrentFloor && !IsMoving ? LiftFloorState.Current
            : !IsLayerAccessible(floor) ? LiftFloorState.GoldBlocked : LiftFloorState.Available;

        /// <summary>
        /// Returns true without moving when the cab is already at the stop. The player is not
        /// carried.
        /// </summary>
        public bool CallTo(int floor)
        {
            if (IsMoving || !IsAuthorized(floor) || !IsLayerAccessible(floor)) return false;
            if (floor != CurrentFloor) Depart(floor, false);
            return true;
        }

        /// <summary>
        /// Unlike CallTo, asking for the current stop fails, because a ride must move the player
        /// somewhere.
        /// </summary>
        public bool TravelTo(int floor)
        {
            if (IsMoving || floor == CurrentFloor || !IsAuthorized(floor) || !IsLayerAccessible(floor)) return false;
            Depart(floor, true);
            return true;
        }

        /// <summary>
        /// Stops a ride at once by snapping to the stop whose height is nearest the cab. The strict
        /// comparison keeps the lower index on a tie.
        /// </summary>
        public void CancelTravel()
        {
            if (!IsMoving) return;
            int nearest = 0;
            for (int floor = 1; floor < LayerCount; floor++)
                if (Mathf.Abs(floors[floor] - transform.position.y) < Mathf.Abs(floors[nearest] - transform.position.y)) nearest = floor;
            transform.position = FloorPosition(nearest);
            CurrentFloor = TargetFloor = nearest;
            Arrive();
        }

        private void Depart(int floor, bool carryPlayer)
        {
            TargetFloor = floor;
            IsMoving = true;
            // Without a rider, _rider stays null after the previous Arrive, so Update moves only
            // the cab and the HUD is not told.
            if (!carryPlayer || _player == null) return;
            _rider = _player.GetComponent<CharacterController>();
            Vector3 offset = _player.position - transform.position;
            // Keeps the player within 0.5 of the cab centre on x and z and 0.02 above its floor. A
            // player standing 0.8 to the side is pulled in to 0.5.
            _riderOffset = new Vector3(Mathf.Clamp(offset.x, -.5f, .5f), .02f, Mathf.Clamp(offset.z, -.5f, .5f));
            // With its controller off, the player can be placed directly every frame without its
            // own movement interfering.
            if (_rider != null) _rider.enabled = false;
            _hud?.SetElevatorMoving(true);
        }

        private void Update()
        {
            if (!IsMoving) return;
            Vector3 target = FloorPosition(TargetFloor);
            // Moves at Speed units per second whatever the frame rate, so a 12-unit trip takes 2
            // seconds.
            transform.position = Vector3.MoveTowards(transform.position, target, Speed * Time.deltaTime);
            if (_rider != null) _player.position = transform.position + _riderOffset;
            // MoveTowards returns the target exactly on the last step, so this exact comparison
            // does end the ride.
            if (transform.position != target) return;
            CurrentFloor = TargetFloor;
            Arrive();
        }

        private void Arrive()
        {
            IsMoving = false;
            if (_rider == null) return;
            // A last placement at the final height before the controller takes over again.
            _player.position = transform.position + _riderOffset;
            _rider.enabled = true;
            _rider = null;
            // Matches Depart, which reports movement to the HUD only for rides that carry the
            // player.
            _hud?.SetElevatorMoving(false);
        }

        private Vector3 FloorPosition(int floor) => new Vector3(transform.position.x, floors[floor], transform.position.z);
    }
}
