// Declared for the build with the members its callers use; the lift's real work is written in a later issue.
using System;
using UnityEngine;

namespace GoldDigger
{
    public sealed class CargoElevator : MonoBehaviour
    {
        public bool IsUnlocked { get; private set; }
        public bool IsMoving { get; private set; }
        public int CurrentFloor { get; private set; }
        public int TargetFloor { get; private set; }
        public int LayerCount { get; private set; }

        public void Initialize(GameProgressManager progress, Transform player, GoldDiggerHUD hud, CoinFieldManager coins)
            => throw new NotImplementedException();
        public void Interact() => throw new NotImplementedException();
        public bool IsAuthorized(int floor) => throw new NotImplementedException();
        public bool IsLayerAccessible(int floor) => throw new NotImplementedException();
        public string GetLayerName(int floor) => throw new NotImplementedException();
        public LiftFloorState GetFloorState(int floor) => throw new NotImplementedException();
        public bool CallTo(int floor) => throw new NotImplementedException();
        public bool TravelTo(int floor) => throw new NotImplementedException();
        public void CancelTravel() => throw new NotImplementedException();
    }
}
