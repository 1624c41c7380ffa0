/*
 * Drives a first-person CharacterController: each Update reads look and move input and applies
 * gravity, jumping, hover, decaying tool impulses, footstep sounds and an out-of-world reset, all
 * through one shared `_verticalVelocity`. Tool motions are separate modes. `BeginToolSlam` or
 * `BeginJackhammerLeap` arms a slam. While it is active, Update skips normal walking and calls
 * `StepToolSlam`, which moves the body in small substeps and reports the landing to
 * `ToolController`. `_airbornePeak` is tracked in both modes so a slam can measure how far it
 * fell. `Initialize` must run first: Update does nothing until it has stored the controller, and
 * it also records the spawn pose.
 */
using UnityEngine;

namespace GoldDigger
{
    [RequireComponent(typeof(CharacterController))]
    public sealed class FirstPersonController : MonoBehaviour
    {
        public const float BaseMoveSpeed = 6.0f;
        private const float LookSensitivity = 0.11f;
        private const float Gravity = -24.0f;
        public const float JumpHeight = 1.65f;
        /// <summary>
        /// Horizontal distance walked on the ground between two ordinary footstep sounds.
        /// </summary>
        private const float StepDistance = 2.15f;

        private CharacterController _controller;
        private Transform _cameraTransform;
        private GoldDiggerHUD _hud;
        private GameAudio _audio;
        private CoinFieldManager _coinField;
        private Collider _coinFieldCollider;
        private float _pitch;
        private float _verticalVelocity;
        private float _distanceSinceStep;
        private Vector3 _spawnPoint;
        private Quaternion _spawnRotation;
        private bool _spawnInitialized;
        /// <summary>
        /// Highest y reached since the body last stood on the ground. `float.MinValue` means no
        /// height has been recorded yet.
        /// </summary>
        private float _airbornePeak = float.MinValue;
        private bool _wasGrounded;
        private ToolController _tools;
        private Vector3 _toolImpulse;
        private float _slamAge;
        private float _slamPeak;
        private float _impactShake;
        private bool _slamLift;
        private bool _jackhammerLeap;
        private Vector3 _jackhammerDestination;
        private float _jackhammerHorizontalSpeed;
        private float _jackhammerVerticalSpeed;

        public bool CanReturnToSpawn =>
            _spawnInitialized && _controller != null;
        /// <summary>
        /// Height lost since the highest point of the current slam, or zero when no slam is active.
        /// For example, a peak of 10 and a current y of 4 gives 6.
        /// </summary>
        public float SlamDropHeight => ToolSlamActive
            ? Mathf.Max(0f, _slamPeak - transform.position.y)
            : 0f;
        public bool ToolSlamActive { get; private set; }
        public Vector3 ToolImpulse => _toolImpulse;
        /// <summary>
        /// Fetches the controller lazily so a tool can call this before `Initialize`. Refuses when
        /// the controller is disabled or a slam is already running. A grounded start gets a lift
        /// phase measured from the current height; an airborne start counts the fall already under
        /// way by using the recorded peak.
        /// </summary>
        public bool BeginToolSlam()
        {
            if (_controller == null) _controller = GetComponent<CharacterController>();
            if (!_controller.enabled || ToolSlamActive) return false;
            if (_tools == null) _tools = GetComponent<ToolController>();
            _slamLift = _controller.isGrounded;
            _slamPeak = _slamLift ? transform.position.y : Mathf.Max(transform.position.y, _airbornePeak);
            ToolSlamActive = true;
            _slamAge = 0f;
            _verticalVelocity = 0f;
            _toolImpulse = Vector3.zero;
            return true;
        }
        /// <summary>
        /// The horizontal offset to the target is flattened and capped at 25 units. The flight
        /// lasts at least 0.65 s at about 18 units/s. The launch speed h/T + 12T lands exactly at
        /// target height under the 24 units/s² fall used when stepping. For example, 9 units flat
        /// gives T = 0.65, a horizontal speed of about 13.85, and a vertical speed of 7.8.
        /// </summary>
        public bool BeginJackhammerLeap(Vector3 target)
        {
            if (!BeginToolSlam()) return false;
            _jackhammerLeap = true;
            _jackhammerDestination = transform.position +
                Vector3.ClampMagnitude(Vector3.ProjectOnPlane(target - transform.position, Vector3.up), 25f);
            float distance = Vector3.Distance(transform.position, _jackhammerDestination);
            float duration = Mathf.Max(0.65f, distance / 18f);
            _jackhammerHorizontalSpeed = distance / duration;
            float targetHeight = target.y - _controller.bounds.min.y;
            _jackhammerVerticalSpeed = Mathf.Max(7.5f, targetHeight / duration + 12f * duration);
            return true;
        }
        /// <summary>
        /// The horizontal push accumulates up to 14 units/s, and the vertical part is added to the
        /// fall speed within -27..10. Pitch drops by 3.5 degrees, which Update applies as an upward
        /// view kick.
        /// </summary>
        public void AddToolImpulse(Vector3 impulse)
        {
            _toolImpulse = Vector3.ClampMagnitude(_toolImpulse +
                new Vector3(impulse.x, 0f, impulse.z), 14f);
            _verticalVelocity = Mathf.Clamp(_verticalVelocity + impulse.y, -27f, 10f);
            _pitch = Mathf.Clamp(_pitch - 3.5f, -85f, 85f);
        }
        /// <summary>
        /// `ToolController` is told to drop a pending jackhammer impact only while a leap is in
        /// flight. Every other tool state here is simply zeroed.
        /// </summary>
        public void CancelToolMotion()
        {
            if (_jackhammerLeap) _tools?.CancelJackhammerImpact();
            _jackhammerLeap = false;
            ToolSlamActive = false; _toolImpulse = Vector3.zero; _verticalVelocity = 0f;
            _airbornePeak = float.MinValue; _impactShake = 0f;
        }
        /// <summary>
        /// Sets the starting camera shake strength, which `LateUpdate` then fades out.
        /// </summary>
        public void PlaySlamImpact(float power)
        {
            _impactShake = Mathf.Clamp(power, 0.15f, 1f);
        }
        /// <summary>
        /// The controller is disabled around the teleport because an enabled CharacterController
        /// would override a direct transform change. Peak and step state are reset so no landing or
        /// footstep is triggered by the jump in position.
        /// </summary>
        public bool ReturnToSpawn()
        {
            if (!CanReturnToSpawn) return false;
            CancelToolMotion();
            _tools?.CancelForUnstuck();
            _controller.enabled = false;
            transform.SetPositionAndRotation(_spawnPoint, _spawnRotation);
            _pitch = 0f;
            if (_cameraTransform != null) _cameraTransform.localRotation = Quaternion.identity;
            _airbornePeak = _spawnPoint.y; _distanceSinceStep = 0f; _wasGrounded = false;
            _controller.enabled = true;
            return true;
        }
        /// <summary>
        /// Shake fades at 1.6 per second, so a full-strength shake lasts about 0.63 s. It stays
        /// frozen while the HUD blocks gameplay. When the ToolMotion setting is off, the shake
        /// still fades but the camera is left alone.
        /// </summary>
        private void LateUpdate()
        {
            if (_impactShake <= 0f || _cameraTransform == null || _hud != null && _hud.BlocksGameplay) return;
            _impactShake = Mathf.Max(0f, _impactShake - Time.deltaTime * 1.6f);
            if (PresentationSettings.ToolMotion)
                _cameraTransform.localRotation = Quaternion.Euler(
                    _pitch + Mathf.Sin(Time.time * 57f) * _impactShake * 1.3f,
                    Mathf.Sin(Time.time * 43f) * _impactShake * 0.55f, 0f);
        }
        /// <summary>
        /// Refused during a slam so a teleport cannot break an active slam. The peak restarts at
        /// the destination, and -2 keeps the body pressed to the ground the same way Update does.
        /// </summary>
        public bool BlinkTo(Vector3 destination)
        {
            if (_controller == null) _controller = GetComponent<CharacterController>();
            if (!_controller.enabled || ToolSlamActive) return false;
            _controller.enabled = false;
            transform.position = destination;
            _controller.enabled = true;
            _airbornePeak = destination.y; _verticalVelocity = -2f; _toolImpulse = Vector3.zero;
            _distanceSinceStep = 0; return true;
        }
        /// <summary>
        /// A long frame is capped at 0.25 s and split into 0.02 s substeps so fast falls resolve
        /// contacts step by step. During lift, the body rises for 0.32 s at a speed easing from 4.5
        /// to 0.5. It then falls at 27 + 15·age, reaching the 65 cap at about 2.53 s of age.
        /// </summary>
        public bool StepToolSlam(float dt)
        {
            if (!ToolSlamActive || dt <= 0f) return false;
            if (_jackhammerLeap) return StepJackhammerLeap(dt);
            float remaining = Mathf.Min(dt, .25f);
            while (remaining > 0f && ToolSlamActive)
            {
                float step = Mathf.Min(.02f, remaining);
                remaining -= step;
                _slamAge += step;
                float velocity = _slamLift && _slamAge < .32f
                    ? Mathf.Lerp(4.5f, .5f, _slamAge / .32f)
                    : -Mathf.Min(65f, 27f + _slamAge * 15f);
                var flags = _controller.Move(Vector3.up * (velocity * step));
                _slamPeak = Mathf.Max(_slamPeak, transform.position.y);
                // Hitting a ceiling ends the lift phase at once, so the fall starts immediately.
                if ((flags & CollisionFlags.Above) != 0) _slamAge = Mathf.Max(.32f, _slamAge);
                // Ground contact counts as the impact only after the lift phase; before that, the
                // body is still leaving the floor.
                if (!_slamLift || _slamAge >= .32f)
                    if ((flags & CollisionFlags.Below) != 0)
                    {
                        float impactDrop = SlamDropHeight;
                        ToolSlamActive = false; _airbornePeak = transform.position.y; _verticalVelocity = -2f;
                        // `continue` ends the loop, since the while condition now fails with the
                        // slam cleared.
                        _tools?.ResolveThumperImpact(impactDrop); _audio?.PlayFootstep(IsOnCoinPile(), true); continue;
                    }
                // Gives up after 15 s without finding ground, and cancels the pending thumper
                // impact.
                if (_slamAge > 15f) { ToolSlamActive = false; _tools?.CancelThumperImpact(); }
            }
            return true;
        }
        /// <summary>
        /// Uses the same substepping as the slam. Each horizontal move is clamped to its share of
        /// the speed, so the body stops at the destination instead of overshooting it.
        /// </summary>
        private bool StepJackhammerLeap(float dt)
        {
            float remaining = Mathf.Min(dt, .25f);
            while (remaining > 0f && ToolSlamActive)
            {
                float step = Mathf.Min(.02f, remaining);
                remaining -= step;
                _slamAge += step;
                // Using the mid-step velocity (v - 12·dt) with a 24 units/s² decrease gives exact
                // parabolic height per substep, matching the launch formula.
                float velocity = _jackhammerVerticalSpeed - 12f * step;
                _jackhammerVerticalSpeed -= 24f * step;
                Vector3 toTarget = _jackhammerDestination - transform.position;
                Vector3 horizontal = Vector3.ClampMagnitude(Vector3.ProjectOnPlane(toTarget, Vector3.up), _jackhammerHorizontalSpeed * step);
                var flags = _controller.Move(horizontal + Vector3.up * (velocity * step));
                _slamPeak = Mathf.Max(_slamPeak, transform.position.y);
                if ((flags & CollisionFlags.Above) != 0)
                    _jackhammerVerticalSpeed = Mathf.Min(0f, _jackhammerVerticalSpeed);
                // Requiring a non-rising velocity keeps contact with the launch floor from
                // counting as a landing.
                if (velocity <= 0f && (flags & CollisionFlags.Below) != 0)
                {
                    float drop = SlamDropHeight;
                    ToolSlamActive = false; _jackhammerLeap = false;
                    _airbornePeak = transform.position.y; _verticalVelocity = -2f;
                    Vector3 anchor = transform.position;
                    // The impact point is placed just above the collider's bottom, on the surface
                    // that was hit.
                    anchor.y = _controller.bounds.min.y + .04f;
                    _tools?.ResolveJackhammerImpact(anchor, Time.time, drop);
                    break;
                }
                // `_jackhammerLeap` is still set here, so `CancelToolMotion` also cancels the
                // jackhammer impact.
                if (_slamAge > 15f) { CancelToolMotion(); break; }
            }
            return true;
        }

        /// <summary>
        /// Stores the collaborators and records the current pose as the spawn used by
        /// `ReturnToSpawn` and the fall reset.
        /// </summary>
        public void Initialize(Transform cameraTransform, GoldDiggerHUD hud = null, GameAudio audio = null,
            CoinFieldManager coinField = null)
        {
            _controller = GetComponent<CharacterController>();
            _tools = GetComponent<ToolController>();
            _cameraTransform = cameraTransform;
            _hud = hud;
            _audio = audio;
            _coinField = coinField;
            _coinFieldCollider = coinField != null ? coinField.GetComponent<Collider>() : null;
            _spawnPoint = transform.position;
            _spawnRotation = transform.rotation;
            _spawnInitialized = true;
            _wasGrounded = _controller.isGrounded;
        }

        private void Update()
        {
            // With the window out of focus, all movement and look stop for that frame.
            if (_controller == null || !Application.isFocused)
                return;
            // With the controller switched off, any tool motion is cancelled. Looking is allowed
            // only when the HUD permits it during a lift. Motion state is cleared so nothing
            // carries over when control returns.
            if (!_controller.enabled)
            {
                CancelToolMotion();
                _tools?.CancelThumperImpact();
                if (_hud != null && _hud.CanLookDuringLift)
                {
                    Vector2 liftLook = GameInput.LookDelta(LookSensitivity);
                    if (PresentationSettings.InvertLook) liftLook.y = -liftLook.y;
                    transform.Rotate(0f, liftLook.x, 0f);
                    _pitch = Mathf.Clamp(_pitch - liftLook.y, -85f, 85f);
                    _cameraTransform.localRotation = Quaternion.Euler(_pitch, 0f, 0f);
                }
                _verticalVelocity = 0f;
                _distanceSinceStep = 0f;
                _wasGrounded = false;
                return;
            }
            bool blocked = _hud != null && _hud.BlocksGameplay;

            if (!blocked)
            {
                Vector2 look = GameInput.LookDelta(LookSensitivity);
                if (PresentationSettings.InvertLook) look.y = -look.y;
                transform.Rotate(0f, look.x, 0f);
                _pitch = Mathf.Clamp(_pitch - look.y, -85f, 85f);
                _cameraTransform.localRotation = Quaternion.Euler(_pitch, 0f, 0f);
            }
            // A slam replaces normal movement entirely, and it is not advanced while the HUD
            // blocks gameplay.
            if (ToolSlamActive)
            {
                if (!blocked) StepToolSlam(Time.deltaTime);
                return;
            }
            bool drillBrace = _tools != null && _tools.DrillMovementLocked;
            // A blocking HUD or a drill that locks movement zeroes the move input. Diagonal input
            // is capped so it is not faster than straight input.
            Vector2 stick = blocked || drillBrace ? Vector2.zero : GameInput.Move;
            stick = Vector2.ClampMagnitude(stick, 1f);
            float movementMultiplier = GameProgressManager.Instance != null
                ? GameProgressManager.Instance.MovementSpeedMultiplier
                : 1f;
            Vector3 move = (transform.right * stick.x + transform.forward * stick.y)
                * (BaseMoveSpeed * movementMultiplier);

            bool grounded = _controller.isGrounded;
            // On the ground the peak follows the current height; in the air it keeps the highest
            // point reached.
            _airbornePeak = grounded ? transform.position.y
                : Mathf.Max(_airbornePeak, transform.position.y);
            if (grounded)
            {
                // The landing sound plays only on the first grounded frame after a fall faster
                // than 4 units/s.
                if (!_wasGrounded && _verticalVelocity < -4f)
                    _audio?.PlayFootstep(IsOnCoinPile(), true);
                // A small downward speed keeps `isGrounded` reliable on the next frame.
                if (_verticalVelocity < 0f)
                    _verticalVelocity = -2f;
                if (!blocked && !drillBrace && GameInput.Pressed("Jump"))
                    _verticalVelocity = JumpVelocity;
            }
            else
            {
                _verticalVelocity += Gravity * Time.deltaTime;
                GameProgressManager progressForHover = GameProgressManager.Instance;
                if (!blocked && !drillBrace && _verticalVelocity < -2f
                    && GameInput.Held("Jump")
                    && progressForHover != null
                    && progressForHover.OwnsItem(ItemId.HoverRig))
                {
                    // Held Jump + Hover Rig caps falls at a slow, controlled rate.
                    _verticalVelocity = -2.0f;
                }
            }
            move.y = _verticalVelocity;
            if (!blocked && !drillBrace) move += _toolImpulse;
            // The impulse fades at 22 units/s, so a full 14 takes about 0.64 s. It keeps fading
            // even while blocked, when it is not applied.
            _toolImpulse = Vector3.MoveTowards(_toolImpulse, Vector3.zero, Time.deltaTime * 22f);

            Vector3 moveStart = transform.position;
            CollisionFlags collisionFlags = _controller.Move(move * Time.deltaTime);
            // Stop rising as soon as the player hits a ceiling.
            if ((collisionFlags & CollisionFlags.Above) != 0 && _verticalVelocity > 0f)
                _verticalVelocity = 0f;
            Vector3 traveled = transform.position - moveStart;
            traveled.y = 0f;

            // The ground check after the move counts the controller's own flag as well as a
            // collision below.
            bool collisionGrounded = (collisionFlags & CollisionFlags.Below) != 0
                || _controller.isGrounded;
            bool groundedForSteps = grounded || collisionGrounded;
            if (groundedForSteps && stick.sqrMagnitude > 0.01f)
            {
                _distanceSinceStep += traveled.magnitude;
                if (_distanceSinceStep >= StepDistance)
                {
                    // The modulo keeps the leftover distance, so 2.3 becomes 0.15 and the step
                    // rhythm stays even.
                    _distanceSinceStep %= StepDistance;
                    _audio?.PlayFootstep(IsOnCoinPile(), false);
                }
            }
            else if (!groundedForSteps)
            {
                // Step distance restarts after any airborne frame.
                _distanceSinceStep = 0f;
            }
            _wasGrounded = collisionGrounded;

            // Only the position is reset here; the facing direction is kept, unlike
            // `ReturnToSpawn`.
            if (transform.position.y < -3f)
            {
                // The player fell out of the world: put them back at the spawn point.
                _controller.enabled = false;
                transform.position = _spawnPoint;
                _airbornePeak = _spawnPoint.y; _verticalVelocity = 0f;
                _distanceSinceStep = 0f;
                _wasGrounded = false;
                _controller.enabled = true;
            }

        }

        /// <summary>
        /// Uses v = sqrt(2·g·h). The base 1.65 height with gravity 24 gives sqrt(79.2), about 8.9
        /// units/s.
        /// </summary>
        private float JumpVelocity => Mathf.Sqrt(JumpHeight
            * (GameProgressManager.Instance != null ? GameProgressManager.Instance.JumpHeightMultiplier : 1f)
            * -2.0f * Gravity);

        /// <summary>
        /// The ray starts 0.25 above the pivot and reaches 0.9 down, ignoring triggers.
        /// </summary>
        private bool IsOnCoinPile()
        {
            if (_coinField == null || _coinFieldCollider == null)
                return false;

            Vector3 origin = transform.position + Vector3.up * 0.25f;
            if (!Physics.Raycast(origin, Vector3.down, out RaycastHit hit, 0.9f,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                return false;

            // Only a collider belonging to the coin field counts as standing on the pile;
            // ordinary ground still uses the base soundset.
            if (hit.collider.GetComponentInParent<CoinFieldManager>() != _coinField)
                return false;

            // Converts the hit into the coin field's local space, because clear areas are checked
            // in local x and z.
            Vector3 localPoint = _coinField.transform.InverseTransformPoint(hit.point);
            bool inClearArea = _coinField.IsInClearArea(localPoint.x, localPoint.z, 0.05f);

            // No gold footstep on a cleared area or where the matching column is empty.
            return !inClearArea && _coinField.TryGetColumn(hit.point,
                out int x, out int z)
                && _coinField.GetRemainingCoins(x, z) > 0;
        }
    }
}
