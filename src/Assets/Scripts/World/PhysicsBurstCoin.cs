/*
 * A pooled rigid-body coin moves through two phases. Launch places it at a reserved surface coin
 * and lets physics fling it, and BeginPickup switches it to a kinematic, scripted flight toward a
 * target. Unless a pickup is under way, Update returns the coin to the pool and restores the
 * surface coin when its lifetime ends or it falls below y = -2. A pickup holds a carry reservation
 * on the progress manager. On arrival, either the field coin is removed and the reservation
 * committed, or the reservation is cancelled and the surface coin restored.
 */
using UnityEngine;

namespace GoldDigger
{
    /// <summary>Temporary physical coin lifted from the surface coins and returned to its pool.</summary>
    public sealed class PhysicsBurstCoin : MonoBehaviour
    {
        private PhysicsCoinBurstPool _pool;
        private Rigidbody _body;
        private Collider _collider;
        private CoinFieldManager _field;
        private GameProgressManager _progress;
        private GameAudio _audio;
        private GoldDiggerHUD _hud;
        private Transform _target;
        private Vector3 _start;
        private Vector3 _fullScale;
        private ToolId _tool;
        private float _pickupAge;
        private float _returnAt;
        private float _flightDuration;
        private bool _collecting;
        /// <summary>
        /// Carry units reserved by BeginPickup and not yet committed or cancelled; ResetForPool
        /// cancels any that are left.
        /// </summary>
        private int _carryReservation;

        public SurfaceCoinRenderer.CoinHit SourceCoin { get; private set; }

        public void Initialize(PhysicsCoinBurstPool pool, Rigidbody body)
        {
            _pool = pool;
            _body = body;
            _collider = GetComponent<Collider>();
            // Captured once, so Launch and ResetForPool can undo the shrink applied during a
            // pickup.
            _fullScale = transform.localScale;
        }

        public void Launch(SurfaceCoinRenderer.CoinHit sourceCoin, Vector3 velocity,
                           Vector3 angularVelocity, float lifetime)
        {
            SourceCoin = sourceCoin;
            transform.position = sourceCoin.Position;
            transform.rotation = sourceCoin.Rotation;
            transform.localScale = _fullScale;
            gameObject.SetActive(true);
            _collecting = false;
            _collider.enabled = true;
            _body.isKinematic = false;
            _body.linearVelocity = velocity;
            _body.angularVelocity = angularVelocity;
            // Lifetime counts from launch in scaled game time.
            _returnAt = Time.time + lifetime;
        }

        public bool BeginPickup(Transform target, CoinFieldManager field, GameProgressManager progress,
            GameAudio audio, GoldDiggerHUD hud, ToolId tool, float flightDuration = .52f)
        {
            // Refuses coins that are already flying or still sitting in the pool.
            if (_collecting || !gameObject.activeInHierarchy) return false;
            _carryReservation = progress != null ? progress.ReserveCarrySpace(1) : 0;
            // With no carry space left, the coin stays under physics and the call reports failure.
            if (_carryReservation == 0) return false;
            _collecting = true;
            _target = target;
            _field = field;
            _progress = progress;
            _audio = audio;
            _hud = hud;
            _tool = tool;
            // The 0.08 s floor keeps the progress division in UpdatePickupFlight away from zero.
            _flightDuration = Mathf.Max(.08f, flightDuration);
            _pickupAge = 0f;
            _start = transform.position;
            _collider.enabled = false;
            _body.linearVelocity = Vector3.zero;
            _body.angularVelocity = Vector3.zero;
            // Velocities are zeroed and the body made kinematic, so only the script moves the
            // coin.
            _body.isKinematic = true;
            return true;
        }

        void Update()
        {
            if (_collecting)
            {
                UpdatePickupFlight();
                return;
            }
            if (Time.time >= _returnAt || transform.position.y < -2f)
                _pool.Return(this, restoreSurfaceCoin: true);
        }

        public void ResetForPool()
        {
            if (_carryReservation > 0 && _progress != null) _progress.CancelCarryReservation(_carryReservation);
            _carryReservation = 0;
            _collecting = false;
            _target = null;
            _body.isKinematic = true;
            transform.localScale = _fullScale;
        }

        void UpdatePickupFlight()
        {
            _pickupAge += Time.deltaTime;
            var t = Mathf.Clamp01(_pickupAge / _flightDuration);
            // Smoothstep easing: t of 0.5 gives 0.5, and t of 0.25 gives about 0.16.
            var smooth = t * t * (3f - 2f * t);
            var forceField = _tool == ToolId.Magnet || _tool == ToolId.TinyMagnet;
            var destination = forceField
                ? _target.position
                : _target.position + _target.forward * .24f - _target.up * .30f;
            // The arc peaks mid-flight at 0.62 up, or at 0.18 for the vacuum.
            var arc = Vector3.up * (Mathf.Sin(t * Mathf.PI) * (_tool == ToolId.Vacuum ? .18f : .62f));
            // Magnets add a spiral around the target's right and up axes, with a radius that
            // shrinks from 0.35 to zero.
            if (forceField) arc += (_target.right * Mathf.Sin(t * 15f) + _target.up * Mathf.Cos(t * 15f)) * (1f - t) * .35f;
            transform.position = Vector3.Lerp(_start, destination, smooth) + arc;
            transform.Rotate(520f * Time.deltaTime, 340f * Time.deltaTime, 0f, Space.Self);
            // Magnet coins keep their size until 78% of the flight and then shrink; other coins
            // shrink with the eased progress. All reach 20% of full size on arrival.
            var contact = forceField ? Mathf.InverseLerp(.78f, 1f, t) : smooth;
            transform.localScale = _fullScale * Mathf.Lerp(1f, .20f, contact);
            if (t < 1f) return;

            // The coin counts as collected only if the field reports removing exactly one coin at
            // the source column.
            var collected = _field.RemoveSingleCoin(SourceCoin.ColumnX, SourceCoin.ColumnZ) == 1;
            if (collected)
            {
                _progress.CommitCarryReservation(_carryReservation, 1);
                _carryReservation = 0;
                _audio.PlayCollection(1, _tool);
                _hud.ShowPickup(1);
            }
            else
            {
                _progress.CancelCarryReservation(_carryReservation);
                _carryReservation = 0;
            }
            // A failed pickup restores the surface coin, and a successful one commits it.
            _pool.Return(this, !collected);
        }
    }
}
