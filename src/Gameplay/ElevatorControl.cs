/*
 * A button on an elevator landing calls the cab to its floor, and one inside the cab sends the cab
 * there; either kind also shows the floor name and a lamp coloured by the floor's state.
 */
using UnityEngine;

namespace GoldDigger
{
    /// <summary>Call button on a shaft landing, or travel button inside the cab. No floor metadata is hardcoded here.</summary>
    public sealed class ElevatorControl : MonoBehaviour
    {
        [SerializeField] private CargoElevator elevator;
        [SerializeField] private int floor;
        [SerializeField] private bool landingCall;
        [SerializeField] private TextMesh label;
        [SerializeField] private Renderer lamp;
        float _nextRefresh;
        MaterialPropertyBlock _properties;

        /// <summary>
        /// CALL appears only on landing buttons; floors that are not authorized show the hint
        /// instead of the floor name.
        /// </summary>
        public string Prompt => elevator != null
            ? elevator.IsAuthorized(floor)
                ? (landingCall ? "E • CALL " : "E • ") + elevator.GetLayerName(floor)
                : "Lift offline  •  Learn Activate elevator in the proficiencies [Q]"
            : "LIFT";

        public void Configure(CargoElevator lift, int index, bool call, TextMesh text, Renderer indicator)
        {
            elevator = lift; floor = index; landingCall = call; label = text; lamp = indicator;
        }

        public void Interact()
        {
            if (elevator == null) { MenuAudio.Error(); return; }
            // The elevator's result picks the click or the error sound.
            if (landingCall ? elevator.CallTo(floor) : elevator.TravelTo(floor)) MenuAudio.Click();
            else MenuAudio.Error();
        }

        void Update()
        {
            // Unscaled time keeps the 0.3 second refresh running while game time is paused.
            if (Time.unscaledTime < _nextRefresh || elevator == null) return;
            _nextRefresh = Time.unscaledTime + 0.3f;
            Refresh();
        }

        public void Refresh()
        {
            if (elevator == null) return;
            LiftFloorState state = elevator.GetFloorState(floor);
            // The current floor is pale yellow, gold-blocked orange, infrastructure-locked grey,
            // and any other state green.
            Color color = state == LiftFloorState.Current ? new Color(1f, .94f, .7f)
                : state == LiftFloorState.GoldBlocked ? new Color(1f, .59f, .15f)
                : state == LiftFloorState.InfrastructureLocked ? new Color(.5f, .49f, .43f) : new Color(.4f, .85f, .64f);
            if (label != null) label.text = elevator.GetLayerName(floor);
            if (lamp == null) return;
            if (_properties == null) _properties = new MaterialPropertyBlock();
            _properties.SetColor("_BaseColor", color);
            // Emission at half the base colour makes the lamp glow in the same hue.
            _properties.SetColor("_EmissionColor", color * .5f);
            lamp.SetPropertyBlock(_properties);
        }
    }
}
