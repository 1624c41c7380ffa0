/*
 * Adds ambient dust motes under certain lamps and a short glimmer burst for purchases. Initialize
 * loads the material and builds one looping dust emitter per matching point light, plus one burst
 * emitter. Update then rechecks every 0.4 unscaled seconds which dust emitters should play.
 * Celebrate moves and fires the burst emitter, OnDisable stops everything, and OnDestroy removes
 * the created objects and the material.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GoldDigger
{
    public sealed class WorkshopFeedback : MonoBehaviour
    {
        private readonly List<ParticleSystem> _dust = new();
        private ParticleSystem _purchase;
        private Material _material;
        private Transform _viewer;
        private float _nextVisibilityCheck;
        public int DustEmitterCount => _dust.Count;

        /// <summary>
        /// The guard is _material, which stays null if the shader is missing or unsupported, so a
        /// later call tries again. Until then no emitters exist and Celebrate does nothing.
        /// </summary>
        public void Initialize(Transform viewer)
        {
            if (_material != null) return;
            _viewer = viewer;
            var shader = Resources.Load<Shader>("UI/WorkshopMote");
            if (shader == null || !shader.isSupported) return;
            _material = new Material(shader) { name = "Workshop motes (runtime)", hideFlags = HideFlags.DontSave };

            foreach (var root in gameObject.scene.GetRootGameObjects())
            {
                foreach (var lamp in root.GetComponentsInChildren<Light>(false))
                {
                    // Only active point lights with exactly this name qualify, taken in scene scan
                    // order, and at most 48 emitters are made. Each one sits 0.6 below its lamp.
                    if (lamp.type != LightType.Point || lamp.name != "Warm pool of light" || _dust.Count >= 48) continue;
                    var emitter = Create("Dust in lamplight", lamp.transform.position + Vector3.down * 0.6f, false);
                    _dust.Add(emitter);
                }
            }
            // The burst emitter is created after the dust loop, so its seed follows on from the
            // final dust count.
            _purchase = Create("Equipment purchase glimmer", transform.position, true);
            RefreshVisibility();
        }

        private ParticleSystem Create(string label, Vector3 position, bool burst)
        {
            var object3D = new GameObject(label);
            object3D.transform.SetParent(transform, false);
            object3D.transform.position = position;
            var system = object3D.AddComponent<ParticleSystem>();
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            system.useAutoRandomSeed = false;
            // Each emitter gets a fixed seed from the count so far: dust emitters get 173, 202,
            // 231 and so on, so their motion repeats between runs.
            system.randomSeed = (uint)(173 + _dust.Count * 29);

            var main = system.main;
            main.playOnAwake = false;
            main.loop = !burst;
            // duration is set after the Stop above, since Unity only lets it change on a stopped
            // system.
            main.duration = 6f;
            main.maxParticles = burst ? 40 : 24;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Ambient emitters loop at 3 particles/s with 3–6 s lives, which keeps about 9–18
            // alive under their cap of 24. The burst emitter has rate 0 and relies on Celebrate's
            // Emit.
            main.startLifetime = burst ? new ParticleSystem.MinMaxCurve(0.45f, 0.85f) : new ParticleSystem.MinMaxCurve(3f, 6f);
            main.startSpeed = burst ? new ParticleSystem.MinMaxCurve(0.18f, 0.6f) : new ParticleSystem.MinMaxCurve(0.015f, 0.05f);
            main.startSize = burst ? new ParticleSystem.MinMaxCurve(0.025f, 0.055f) : new ParticleSystem.MinMaxCurve(0.018f, 0.035f);
            main.startColor = burst ? new Color(1f, 0.79f, 0.43f, 0.8f) : new Color(1f, 0.90f, 0.69f, 0.24f);
            main.gravityModifier = burst ? 0.025f : -0.001f;

            var shape = system.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            // Ambient motes spawn in a sphere flattened to 2.4 × 1.3 × 2.4 units and drift with
            // low-quality noise. Bursts use a 0.18 sphere without noise.
            shape.radius = burst ? 0.18f : 1f;
            shape.scale = burst ? Vector3.one : new Vector3(1.2f, 0.65f, 1.2f);

            var emission = system.emission;
            emission.rateOverTime = burst ? 0 : 3;

            var fade = system.colorOverLifetime;
            fade.enabled = true;
            var gradient = new Gradient();
            // Alpha fades in over the first 18% of life, eases to 0.6 by 65%, and falls to 0 at
            // the end.
            gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.18f), new GradientAlphaKey(0.6f, 0.65f), new GradientAlphaKey(0f, 1f) });
            fade.color = gradient;

            var curl = system.noise;
            curl.enabled = !burst;
            curl.strength = 0.07f;
            curl.frequency = 0.35f;
            curl.scrollSpeed = 0.12f;
            curl.quality = ParticleSystemNoiseQuality.Low;

            var renderer = system.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = _material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            renderer.maxParticleSize = 0.025f;
            return system;
        }

        public void Celebrate(Vector3 position)
        {
            if (_purchase == null) return;
            // World simulation space leaves earlier glimmer particles where they were when the
            // emitter moves.
            _purchase.transform.position = position;
            _purchase.Play();
            _purchase.Emit(18);
        }

        private void Update()
        {
            // Uses unscaled time so the check still runs when the game's time scale is 0.
            if (Time.unscaledTime < _nextVisibilityCheck) return;
            _nextVisibilityCheck = Time.unscaledTime + 0.4f;
            RefreshVisibility();
        }

        private void RefreshVisibility()
        {
            int active = 0;
            foreach (var dust in _dust)
            {
                // 144 is 12 squared, so a dust emitter plays only within 12 units of the viewer.
                // At most 8 play, chosen as the first 8 that qualify in list order rather than the
                // nearest. The rest are stopped and cleared.
                bool show = isActiveAndEnabled && PresentationSettings.AmbientDust && _viewer != null && (dust.transform.position - _viewer.position).sqrMagnitude < 144f && active < 8;
                if (show)
                {
                    active++;
                    if (!dust.isPlaying) dust.Play();
                }
                else if (!dust.isStopped)
                    dust.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }

        private void OnDisable()
        {
            foreach (var dust in _dust) if (dust != null) dust.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            if (_purchase != null) _purchase.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            PresentationSettings.Flush();
        }

        private void OnDestroy()
        {
            foreach (var dust in _dust)
                if (dust != null) DestroyOwned(dust.gameObject);
            if (_purchase != null)
                DestroyOwned(_purchase.gameObject);
            if (_material != null)
                DestroyOwned(_material);
        }

        /// <summary>
        /// Destroy is not allowed outside play mode, so teardown at edit time uses
        /// DestroyImmediate.
        /// </summary>
        private static void DestroyOwned(Object value)
        {
            if (Application.isPlaying)
                Destroy(value);
            else
                DestroyImmediate(value);
        }
    }
}
