/*
 * Plays a short ghostly glove animation over a target point. Build instantiates an authored glove
 * mesh under a child body and replaces every material slot with a tinted copy of a translucent
 * surface material. Appear starts a grab at a given time, and Pose, called each frame with the
 * current time, sets height, hand closure blend shapes and opacity from that grab's age. Busy,
 * Cancel and Pose share the grab and cancel timestamps, so a cancel only shortens the grab that
 * was current when it was made. Build has to run before Appear or Pose, since Pose scales the body
 * that Build creates.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GoldDigger
{
    public sealed class GhostGloveVisual : MonoBehaviour
    {
        /// <summary>
        /// Seconds from Appear until the glove reaches its lowest point; Pose uses it as the
        /// descent window.
        /// </summary>
        public const float GrabDelay = 0.22f;
        /// <summary>
        /// Total seconds a grab stays Busy unless it is cancelled.
        /// </summary>
        public const float Duration = 0.56f;

        /// <summary>
        /// Parallel lists: the material at index i is tinted with the base colour at the same
        /// index, which SetOpacity relies on.
        /// </summary>
        private readonly List<Material> _ghostMaterials = new List<Material>();
        private readonly List<Color> _materialColors = new List<Color>();
        private Transform _body;
        private SkinnedMeshRenderer[] _deforming;
        private Vector3 _target;
        /// <summary>
        /// -100 keeps Busy false before the first Appear, since any real time is far past -100 +
        /// Duration.
        /// </summary>
        private float _grabAt = -100;
        /// <summary>
        /// A cancel counts only when it is at or after the current grab time, so -100 means no
        /// cancel.
        /// </summary>
        private float _cancelAt = -100;
        private float _cancelOpacity;
        private Quaternion _worldRotation;
        private int _index;

        public float Opacity { get; private set; }
        public Vector3 Target => _target;
        public Transform Intake => transform;

        public bool Busy(float now)
        {
            // True from the grab time until Duration later; once cancelled, true only for another
            // 0.14 s, which matches the fade in Pose.
            return now >= _grabAt && now < _grabAt + Duration && (_cancelAt < _grabAt || now < _cancelAt + .14f);
        }

        public void Build(GameObject prefab = null)
        {
            _body = new GameObject("Animated glove").transform;
            _body.SetParent(transform, false);
            if (prefab == null) prefab = Resources.Load<GameObject>("GhostHands/GhostGlove");
            if (prefab == null)
            {
                Debug.LogError("Missing authored GhostHands/GhostGlove mesh.", this);
                return;
            }
            var instance = Instantiate(prefab, _body);
            // Colliders are disabled so the glove touches nothing, and animators are disabled so
            // Pose alone drives the blend shapes.
            foreach (var collider in instance.GetComponentsInChildren<Collider>()) collider.enabled = false;
            foreach (var animator in instance.GetComponentsInChildren<Animator>()) animator.enabled = false;
            _deforming = instance.GetComponentsInChildren<SkinnedMeshRenderer>();
            // Skinned bounds are recomputed every frame, so they follow the blend shape
            // deformation even when offscreen.
            foreach (var renderer in _deforming) renderer.updateWhenOffscreen = true;
            PrepareGhostMaterials();
        }

        void PrepareGhostMaterials()
        {
            var ghost = Resources.Load<Material>("GhostHands/GhostSurface");
            if (ghost == null)
            {
                Debug.LogError("Missing GhostHands/GhostSurface material.", this);
                return;
            }
            foreach (var renderer in _body.GetComponentsInChildren<Renderer>(true))
            {
                var materials = renderer.sharedMaterials;
                for (var i = 0; i < materials.Length; i++)
                {
                    var source = materials[i];
                    // Reads the first colour property the source has among several naming schemes,
                    // and falls back to white for empty slots or materials with none of them.
                    var color = source != null && source.HasProperty("_BaseColor")
                        ? source.GetColor("_BaseColor") : source != null && source.HasProperty("baseColorFactor")
                        ? source.GetColor("baseColorFactor") : source != null && source.HasProperty("_BaseColorFactor")
                        ? source.GetColor("_BaseColorFactor") : source != null && source.HasProperty("_Color") ? source.color : Color.white;
                    // Cool tint: red is scaled to 0.78 and green to 0.96.
                    color *= new Color(.78f, .96f, 1, 1);
                    var material = new Material(ghost);
                    materials[i] = material;
                    _ghostMaterials.Add(material);
                    _materialColors.Add(color);
                }
                renderer.sharedMaterials = materials;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
            // The glove starts fully transparent until a grab is posed.
            SetOpacity(0);
        }

        void SetOpacity(float value)
        {
            Opacity = value;
            for (var i = 0; i < _ghostMaterials.Count; i++)
            {
                var color = _materialColors[i]; color.a = value;
                _ghostMaterials[i].SetColor("_BaseColor", color);
            }
        }

        public void Appear(Vector3 target, Vector3 facing, int index, float now)
        {
            _target = target; _grabAt = now; _cancelAt = -100; _index = index;
            // Flattens facing onto the ground plane; a near-zero vector falls back to world
            // forward.
            facing.y = 0; if (facing.sqrMagnitude < .01f) facing = Vector3.forward;
            // On top of an 85 degree pitch, even indices roll -12 degrees and odd indices roll
            // +12, so alternating gloves lean opposite ways.
            _worldRotation = Quaternion.LookRotation(facing.normalized, Vector3.up) * Quaternion.Euler(85, 0, index % 2 == 0 ? -12 : 12);
            gameObject.SetActive(true);
            Pose(now);
        }

        public void Cancel(float now)
        {
            // Only the first cancel of a grab is kept, which freezes the opacity that the fade
            // starts from.
            if (_cancelAt >= _grabAt) return;
            _cancelOpacity = Opacity; _cancelAt = now;
        }

        public void Pose(float now)
        {
            var age = now - _grabAt;
            // Outside the Busy window the glove is hidden and deactivated, so ending a grab needs
            // no separate call.
            if (!Busy(now)) { SetOpacity(0); gameObject.SetActive(false); return; }
            var close = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.12f, .28f, age));
            var descend = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0, GrabDelay, age));
            var recede = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.28f, Duration, age));
            // Height above the target goes from 0.42 down to 0.12 at GrabDelay, then climbs to
            // 0.46 by Duration as recede reaches 1.
            transform.position = _target + Vector3.up * (.42f - .30f * descend + .34f * recede);
            transform.rotation = _worldRotation;
            // Odd indices mirror the body on X.
            _body.localScale = new Vector3(_index % 2 == 0 ? 1 : -1, 1, 1);
            if (_deforming != null)
                foreach (var renderer in _deforming)
                {
                    var mesh = renderer.sharedMesh;
                    for (var i = 0; i < mesh.blendShapeCount; i++)
                    {
                        var shape = mesh.GetBlendShapeName(i);
                        // HalfGrab rises to full at close 0.52 and falls back to zero at close 1
                        // while Grab takes over. For example, close 0.76 gives both shapes a
                        // weight of 0.5.
                        var weight = shape == "HalfGrab" ? close < .52f ? close / .52f : (1 - close) / .48f :
                            shape == "Grab" ? Mathf.Clamp01((close - .52f) / .48f) : 0;
                        // Each weight is scaled by the shape's last frame weight, so a weight of 1
                        // means the fully authored shape.
                        renderer.SetBlendShapeWeight(i, weight * mesh.GetBlendShapeFrameWeight(i, mesh.GetBlendShapeFrameCount(i) - 1));
                    }
                }
            // Fades in to 0.78 over the first 0.12 s and fades out between 0.32 s and Duration.
            // SmoothStep clamps its input, so both terms hold outside those ranges.
            var value = Mathf.SmoothStep(0, .78f, age / .12f) * (1 - Mathf.SmoothStep(0, 1, (age - .32f) / .24f));
            // After a cancel, opacity drops linearly from its value at the cancel to zero within
            // 0.14 s.
            if (_cancelAt >= _grabAt) value = _cancelOpacity * (1 - Mathf.Clamp01((now - _cancelAt) / .14f));
            SetOpacity(value);
        }

        void OnDestroy()
        {
            foreach (var material in _ghostMaterials)
                if (material != null)
                {
                    // Uses DestroyImmediate outside play mode, because Destroy cannot be used
                    // there.
                    if (Application.isPlaying) Destroy(material); else DestroyImmediate(material);
                }
        }
    }
}
