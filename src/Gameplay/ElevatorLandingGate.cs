using UnityEngine;

namespace GoldDigger
{
    /// <summary>
    /// Presentation-only gate at the mine-floor cab opening. Collision, travel, and animation remain elsewhere;
    /// this component only slides a visible barrier open when the unlocked car is present and idle.
    /// </summary>
    public sealed class ElevatorLandingGate : MonoBehaviour
    {
        [SerializeField] private CargoElevator elevator;
        [SerializeField] private int floor;
        [SerializeField] private Transform barrier;
        [SerializeField] private Vector3 openTravel = new Vector3(3.1f, 0f, 0f);
        Vector3 _closed;

        public void Configure(CargoElevator lift, int index, Transform gate, Vector3? travel = null)
        {
            elevator = lift;
            floor = index;
            barrier = gate;
            // The closed pose is taken from the gate's current local position, so the gate must be
            // closed when Configure is called.
            _closed = gate.localPosition;
            if (travel.HasValue) openTravel = travel.Value;
        }

        /// <summary>
        /// Awake captures the closed pose for a barrier assigned in the inspector.
        /// </summary>
        void Awake() { if (barrier != null) _closed = barrier.localPosition; }
        void Update() { Tick(Time.deltaTime); }

        public void Tick(float seconds)
        {
            if (barrier == null || elevator == null) return;
            // The gate opens only when the lift is unlocked, idle and at this floor.
            bool open = elevator.IsUnlocked && !elevator.IsMoving && elevator.CurrentFloor == floor;
            // The gate moves 6 units per second, so the default 3.1 travel takes about 0.52 s.
            barrier.localPosition = Vector3.MoveTowards(barrier.localPosition,
                _closed + (open ? openTravel : Vector3.zero), seconds * 6f);
        }
    }
}
