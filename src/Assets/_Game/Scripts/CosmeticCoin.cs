/*
 * Animates one pooled coin from its launch point toward a target transform over a set duration,
 * then hands it back to its pool and runs an arrival callback. Launch resets every per-flight
 * field and picks an arc, a start delay and a path style from the tool. LateUpdate feeds Tick each
 * frame. Tick blends a smoothstepped lerp with tool-specific offsets, then may replace that
 * position with an excavation pop or an intake approach. The coin shrinks near the end, all the
 * way to zero for exact-target flights.
 */
using System;
using UnityEngine;

namespace GoldDigger
{
    /// <summary>
    /// Running after default-order scripts lets the coin chase target positions already moved
    /// earlier in the frame.
    /// </summary>
    [DefaultExecutionOrder(200)]
    public sealed class CosmeticCoin : MonoBehaviour
    {
        Transform _target;
        float _duration, _age, _delay;
        Vector3 _start, _arc, _fullScale;
        Action _onArrived;
        CosmeticCoinPool _pool;
        ToolId _tool;
        float _spiralDirection;
        bool _exactTarget;
        Vector3? _intakeApproach;
        bool _excavation;
        Vector3 _ejection;
        /// <summary>
        /// Prefab scale is captured once so each relaunch can restore full size after the previous
        /// flight shrank it.
        /// </summary>
        void Awake() { _fullScale = transform.localScale; }
        public void Launch(Vector3 position, Quaternion rotation, Transform target, float duration, ToolId tool, CosmeticCoinPool pool,
            Action onArrived, bool exactTarget = false, Vector3? intakeApproach = null, Vector3? excavationCenter = null)
        {
            transform.position = position;
            // Duration is floored at 0.12 s so the progress division in Tick never divides by
            // zero.
            transform.rotation = rotation; _target = target; _duration = Mathf.Max(0.12f, duration); _age = 0f;
            // Default arc is a random offset of up to 0.75 plus a lift of 0.45 to 1.1; the tool
            // branches below replace it.
            _start = position; _arc = UnityEngine.Random.insideUnitSphere * 0.75f + Vector3.up * UnityEngine.Random.Range(0.45f, 1.1f);
            if (tool == ToolId.Pickaxe) _arc = Vector3.up * UnityEngine.Random.Range(0.12f, 0.24f);
            else if (tool == ToolId.Shovel) _arc = Vector3.zero;
            else if (tool == ToolId.Magnet || tool == ToolId.TinyMagnet)
            {
                _arc = Vector3.up * 0.18f;
            }
            else if (tool == ToolId.Cyclone) _arc = Vector3.up * UnityEngine.Random.Range(0.45f, 0.8f) + UnityEngine.Random.insideUnitSphere * 0.16f;
            // Magnet tools always fly to the exact target point, whatever the caller passed.
            _tool = tool; _exactTarget = exactTarget || tool == ToolId.Magnet || tool == ToolId.TinyMagnet; _intakeApproach = intakeApproach;
            _excavation = excavationCenter.HasValue; _ejection = Vector3.zero;
            if (_excavation)
            {
                // The offset is flattened onto the horizontal plane; a coin directly above or
                // below the centre normalizes to zero and is ejected straight up.
                Vector3 radial = Vector3.ProjectOnPlane(position - excavationCenter.Value, Vector3.up).normalized;
                _ejection = radial * UnityEngine.Random.Range(0.12f, 0.38f) + Vector3.up * UnityEngine.Random.Range(0.55f, 0.95f);
            }
            _spiralDirection = UnityEngine.Random.value > 0.5f ? 1f : -1f;
            // Magnet coins start at random times within 0.42 s, while excavation coins always
            // start at once.
            _delay = tool == ToolId.Magnet || tool == ToolId.TinyMagnet ? UnityEngine.Random.Range(0f, 0.42f) : 0f;
            if (_excavation) _delay = 0f;
            // A delayed coin is hidden at zero scale until its delay runs out.
            _pool = pool; _onArrived = onArrived; transform.localScale = _delay > 0f ? Vector3.zero : _fullScale; gameObject.SetActive(true);
        }
        void LateUpdate() { Tick(Time.deltaTime); }
        void Tick(float deltaTime)
        {
            _age += deltaTime;
            // During the delay the coin neither moves nor spins.
            if (_age < _delay) return;
            float raw = Mathf.Clamp01((_age - _delay) / _duration);
            // Smoothstep easing: raw 0.25 gives 0.0625 × 2.5 = 0.156, while raw 0.5 stays 0.5.
            float t = raw * raw * (3 - 2 * raw);
            bool onRails = (_tool == ToolId.Magnet || _tool == ToolId.TinyMagnet) && _target != null;
            // Without an exact target the coin aims 0.24 ahead of and 0.3 below the target; with
            // no target it returns to its start, so it just hops in place.
            Vector3 targetPosition = _target != null ? _exactTarget ? _target.position : _target.position + _target.forward * 0.24f - _target.up * 0.3f : _start;
            // 4r(1−r) is zero at both ends and 1 at raw 0.5, so the arc never moves the start or
            // end points.
            Vector3 offset = _arc * (4f * raw * (1f - raw));
            if (onRails)
            {
                // The spiral swells and then fades; at raw 0.5 its radius is 1 × 0.5 × 0.42 =
                // 0.21.
                float intensity = Mathf.Sin(raw * Mathf.PI) * (1f - raw) * 0.42f;
                offset += (_target.right * Mathf.Sin(raw * 14f) + _target.up * Mathf.Cos(raw * 14f)) * intensity * _spiralDirection;
            }
            else if (_tool == ToolId.Vacuum && _target != null)
            {
                // Vacuum keeps 35% of the arc and adds a tighter, faster wobble that dies off
                // quadratically.
                float suction = Mathf.Sin(raw * Mathf.PI) * (1f - raw) * (1f - raw);
                offset = offset * 0.35f + (_target.right * Mathf.Sin(raw * 20f) + _target.up * Mathf.Cos(raw * 20f)) * suction * 0.18f;
            }
            transform.position = Vector3.Lerp(_start, targetPosition, t) + offset;
            if (_excavation)
            {
                // The first 42% is the pop: horizontal motion is linear and height follows 2e−e²,
                // which reaches _ejection.y at e = 1 with zero vertical speed.
                if (raw < 0.42f)
                {
                    float eject = raw / 0.42f;
                    transform.position = _start + new Vector3(_ejection.x * eject, _ejection.y * (2f * eject - eject * eject), _ejection.z * eject);
                }
                else
                {
                    // The remaining 58% eases from the top of the pop to the target.
                    float settle = Mathf.SmoothStep(0f, 1f, (raw - 0.42f) / 0.58f);
                    transform.position = Vector3.Lerp(_start + _ejection, targetPosition, settle);
                }
            }
            // The intake path replaces every position set above, and it is re-evaluated in the
            // target's local space each frame so it follows a moving target.
            if (_intakeApproach.HasValue && _target != null)
            {
                Vector3 intake = _target.TransformPoint(_intakeApproach.Value);
                if (raw < 0.72f)
                {
                    // The first 72% goes to the intake point with a 0.18 hop, and the last 28%
                    // goes from there to the target.
                    float toIntake = raw / 0.72f;
                    transform.position = Vector3.Lerp(_start, intake, Mathf.SmoothStep(0f, 1f, toIntake)) +
                                         Vector3.up * (Mathf.Sin(toIntake * Mathf.PI) * 0.18f);
                }
                else
                {
                    transform.position = Vector3.Lerp(intake, targetPosition,
                        Mathf.SmoothStep(0f, 1f, (raw - 0.72f) / 0.28f));
                }
            }
            // Spin rates are in degrees per second.
            float speed = _tool == ToolId.Pickaxe ? 180f : _tool == ToolId.Shovel ? 640f : 420f;
            transform.Rotate(speed * deltaTime, speed * 0.66f * deltaTime, 0f, Space.Self);
            // Exact targets hold full size until raw 0.72 and then shrink to zero; raw 0.86 gives
            // SmoothStep(0.5) = 0.5 scale. Other flights shrink with t to 22%.
            float closeFraction = _exactTarget ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.72f, 1f, raw)) : t;
            if (_excavation) closeFraction = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.65f, 1f, raw));
            transform.localScale = _fullScale * Mathf.Lerp(1f, _exactTarget ? 0f : 0.22f, closeFraction);
            if (raw < 1f) return;
            // The callback is cleared before it runs so it fires only once. The coin is returned
            // before the callback runs, so a callback that relaunches a coin cannot have its new
            // state wiped by this cleanup.
            Action callback = _onArrived; _onArrived = null;
            _pool.Return(this);
            callback?.Invoke();
        }
    }
}
