/*
 * Shows the cab's current floor name, or "current > target" while the cab moves, refreshing every
 * 0.15 seconds of unscaled time so the readout keeps updating while game time is paused.
 */
using UnityEngine;

namespace GoldDigger
{
    /// <summary>Live in-cab depth readout, refreshed a few times per second with data-driven floor names.</summary>
    public sealed class ElevatorFloorIndicator : MonoBehaviour
    {
        [SerializeField] private CargoElevator elevator;
        [SerializeField] private TextMesh display;
        float _nextUpdate;
        public void Configure(CargoElevator lift, TextMesh text) { elevator = lift; display = text; }
        void Update()
        {
            if (elevator == null || display == null || Time.unscaledTime < _nextUpdate) return;
            _nextUpdate = Time.unscaledTime + 0.15f;
            display.text = elevator.IsMoving
                ? elevator.GetLayerName(elevator.CurrentFloor) + "  >  " + elevator.GetLayerName(elevator.TargetFloor)
                : elevator.GetLayerName(elevator.CurrentFloor);
        }
    }
}
