/*
 * Moves the camera from its rig pose to a terminal's view point and back over transitionSeconds of
 * unscaled time, easing position, rotation and field of view together. Begin records the camera's
 * local pose and FOV, along with the prior enabled state of the controller and held tools. End
 * starts the return. RestoreImmediately puts everything back and is also the final step of a
 * return and of OnDisable.
 */
using UnityEngine;

namespace GoldDigger
{
    /// <summary>
    /// Gently aligns the first-person camera with a terminal until the player leaves it.
    /// Movement, viewing, and equipment are suppressed only while focused.
    /// </summary>
    public sealed class TerminalCameraFocus : MonoBehaviour
    {
        [SerializeField, Range(20f, 70f)] private float focusedFieldOfView = 42f;
        [SerializeField, Min(0.1f)] private float transitionSeconds = 0.55f;
        [SerializeField] private Transform viewPoint;

        private Camera _camera;
        private FirstPersonController _movement;
        private GameObject _heldTools;
        private bool _movementWasEnabled;
        private bool _toolsWereActive;
        private bool _returning;
        private Vector3 _savedPosition;
        private Vector3 _fromPosition;
        private Quaternion _savedRotation;
        private Quaternion _fromRotation;
        private float _savedFov;
        private float _fromFov;
        private float _elapsed;

        public bool IsActive { get; private set; }
        /// <summary>
        /// True only once the inbound transition has finished and no return has begun.
        /// </summary>
        public bool IsReady => IsActive && !_returning && _elapsed >= transitionSeconds;
        public Transform ViewPoint => viewPoint;

        public void Configure(Transform target) => viewPoint = target;

        public bool Begin(Camera camera)
        {
            // Refuses while already focused, so the saved pose is never overwritten by a focused
            // one.
            if (IsActive || camera == null || viewPoint == null) return false;
            _camera = camera;
            // Saved in local space so the return target follows the parent if it moves during
            // focus.
            _savedPosition = camera.transform.localPosition;
            _savedRotation = camera.transform.localRotation;
            _savedFov = camera.fieldOfView;

            _movement = camera.GetComponentInParent<FirstPersonController>();
            if (_movement != null)
            {
                _movementWasEnabled = _movement.enabled;
                _movement.enabled = false;
            }

            var tools = camera.GetComponentInChildren<HeldToolDisplay>(true);
            _heldTools = tools != null ? tools.gameObject : null;
            if (_heldTools != null)
            {
                _toolsWereActive = _heldTools.activeSelf;
                _heldTools.SetActive(false);
            }

            IsActive = true;
            _returning = false;
            StartTransition();
            return true;
        }

        public void End()
        {
            // Ignored while already returning; during the inbound move the return starts from the
            // camera's current mid-way pose.
            if (!IsActive || _returning) return;
            _returning = true;
            StartTransition();
        }

        private void StartTransition()
        {
            _elapsed = 0f;
            // Transition start values are stored in world space, unlike the saved pose.
            _fromPosition = _camera.transform.position;
            _fromRotation = _camera.transform.rotation;
            _fromFov = _camera.fieldOfView;
        }

        private void LateUpdate()
        {
            // Unscaled time keeps the transition running while the game is paused with a zero time
            // scale.
            Advance(Time.unscaledDeltaTime);
        }

        public void Advance(float deltaTime)
        {
            if (!IsActive) return;
            if (_camera == null || viewPoint == null)
            {
                // A lost camera or view point ends focus straight away rather than easing toward a
                // missing target.
                RestoreImmediately();
                return;
            }

            _elapsed += Mathf.Max(0f, deltaTime);
            // Eased progress: with 0.55 s, 0.1375 s elapsed gives linear 0.25 and smoothed 0.156;
            // the inbound move then holds at the view point until End.
            float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_elapsed / transitionSeconds));
            Transform parent = _camera.transform.parent;
            Vector3 savedWorldPosition = parent != null
                ? parent.TransformPoint(_savedPosition)
                : _savedPosition;
            Quaternion savedWorldRotation = parent != null
                ? parent.rotation * _savedRotation
                : _savedRotation;
            Vector3 target = _returning ? savedWorldPosition : viewPoint.position;
            Quaternion targetRotation = _returning ? savedWorldRotation : viewPoint.rotation;
            _camera.transform.SetPositionAndRotation(
                Vector3.Lerp(_fromPosition, target, t),
                Quaternion.Slerp(_fromRotation, targetRotation, t));
            _camera.fieldOfView = Mathf.Lerp(_fromFov,
                _returning ? _savedFov : focusedFieldOfView, t);

            // The return finishes with an exact snap to the saved local pose and the other
            // restorations.
            if (_returning && _elapsed >= transitionSeconds)
                RestoreImmediately();
        }

        public void RestoreImmediately()
        {
            if (!IsActive) return;
            if (_camera != null)
            {
                _camera.transform.SetLocalPositionAndRotation(_savedPosition, _savedRotation);
                _camera.fieldOfView = _savedFov;
            }
            // Restores the state recorded by Begin rather than forcing components on.
            if (_movement != null) _movement.enabled = _movementWasEnabled;
            if (_heldTools != null) _heldTools.SetActive(_toolsWereActive);
            IsActive = false;
        }

        private void OnDisable()
        {
            RestoreImmediately();
        }
    }
}
