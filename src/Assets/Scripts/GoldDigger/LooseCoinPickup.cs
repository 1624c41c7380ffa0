/*
 * Flies a loose coin into the player's carry. BeginPickup reserves one carry slot up front,
 * disables the collider so the coin cannot be picked again, and records the start pose. Update
 * then moves, spins and shrinks the coin toward the target, commits the reservation on arrival,
 * and deactivates the coin. Disabling the coin mid-flight cancels the reservation and restores the
 * coin.
 */
using UnityEngine;

namespace GoldDigger
{
    [RequireComponent(typeof(Collider))]
    public sealed class LooseCoinPickup : MonoBehaviour
    {
        private Transform _target;
        private GameProgressManager _progress;
        private GameAudio _audio;
        private GoldDiggerHUD _hud;
        private Vector3 _start;
        private Vector3 _startScale;
        private float _age;
        private ToolId _tool;
        private float _flightDuration;
        private bool _collecting;
        private int _carryReservation;

        public bool BeginPickup(Transform target, GameProgressManager progress,
            GameAudio audio, GoldDiggerHUD hud, ToolId tool = ToolId.Hands, float flightDuration = .52f)
        {
            if (_collecting || target == null || !isActiveAndEnabled) return false;
            // Reserving before the flight holds the slot so other pickups cannot claim it; with no
            // room, or no manager, the pickup is refused.
            _carryReservation = progress != null ? progress.ReserveCarrySpace(1) : 0;
            if (_carryReservation == 0) return false;
            _collecting = true;
            _target = target;
            _progress = progress;
            _audio = audio;
            _hud = hud;
            _start = transform.position;
            _startScale = transform.localScale;
            _age = 0f;
            _tool = tool;
            // The 0.08 s floor keeps the progress division finite.
            _flightDuration = Mathf.Max(.08f, flightDuration);
            GetComponent<Collider>().enabled = false;
            return true;
        }

        private void Update()
        {
            if (!_collecting) return;
            if (_target == null || _progress == null) { CancelPickup(); return; }
            _age += Time.deltaTime;
            var t = Mathf.Clamp01(_age / _flightDuration);
            // Smoothstep easing: at t = 0.5 the coin is halfway and the arc is at its peak, 0.65
            // high, or 0.16 high for the vacuum.
            var eased = t * t * (3f - 2f * t);
            var magnetic = _tool == ToolId.Magnet || _tool == ToolId.TinyMagnet;
            // Magnets pull the coin to the target itself; other tools aim at a point 0.24 ahead of
            // and 0.3 below it.
            var mouth = magnetic
                ? _target.position
                : _target.position + _target.forward * .24f - _target.up * .3f;
            var arc = Vector3.up * (Mathf.Sin(t * Mathf.PI) * (_tool == ToolId.Vacuum ? .16f : .65f));
            if (magnetic)
                arc += (_target.right * Mathf.Sin(t * 15f) + _target.up * Mathf.Cos(t * 15f)) * (1f - t) * .32f;
            transform.position = Vector3.Lerp(_start, mouth, eased) + arc;
            transform.Rotate(420f * Time.deltaTime, 300f * Time.deltaTime, 0f, Space.Self);
            // Magnetic pickups shrink only in the last 22% of the flight; others shrink along the
            // eased path, down to 20% of the start size.
            var consumed = magnetic ? Mathf.InverseLerp(.78f, 1f, t) : eased;
            transform.localScale = _startScale * Mathf.Lerp(1f, .2f, consumed);
            if (t < 1f) return;
            // _collecting is cleared before SetActive(false), so the OnDisable that follows does
            // not cancel the reservation just committed.
            var added = _progress.CommitCarryReservation(_carryReservation, 1); _carryReservation = 0; _collecting = false;
            if (added > 0) { _audio?.PlayCollection(1, _tool); _hud?.ShowPickup(1); }
            gameObject.SetActive(false);
        }

        private void OnDisable() => CancelPickup();

        private void CancelPickup()
        {
            if (!_collecting) return;
            // Returns the reserved slot, then puts the coin back where it started and makes it
            // collectable again.
            if (_progress != null) _progress.CancelCarryReservation(_carryReservation);
            _carryReservation = 0;
            _collecting = false;
            transform.position = _start;
            transform.localScale = _startScale;
            GetComponent<Collider>().enabled = true;
        }
    }
}
