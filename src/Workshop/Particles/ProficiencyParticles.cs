/*
 * Plays short particle effects driven from code for excavation hits, magnetic pulls, lightning
 * contacts and charge-up sparks. The first effect call, or WarmUp, runs Ensure, which builds three
 * materials and five child particle systems with automatic emission and shape turned off. Every
 * particle therefore comes from an explicit Emit call with its own position, velocity, size,
 * lifetime and colour. The effect methods differ only in how they place and aim those particles,
 * and all their randomness comes from one seeded generator. ClearEffects, SimulatePreview and
 * LiveParticles all work before the systems exist.
 */
using System;
using UnityEngine;

namespace GoldDigger
{
    public sealed class ProficiencyParticles : MonoBehaviour
    {
        /// <summary>
        /// Fixed seed 7919: Range and every Emit call draw from this one stream, so reordering or
        /// adding calls shifts every later random value.
        /// </summary>
        private readonly System.Random _random = new(7919);
        private ParticleSystem _shards, _dust, _ions, _cores, _rings;
        private Material _glow, _smoke, _ringMaterial;
        /// <summary>
        /// Sum of the maxParticles caps given to the five emitters in Ensure (448 shards, 128 dust,
        /// 768 ions, 64 cores, 16 rings), 1424 in total; it has to be kept in step if any cap
        /// changes.
        /// </summary>
        public const int ParticleBudget = 448 + 128 + 768 + 64 + 16;
        /// <summary>
        /// Counts 0 for systems not yet built, so it reads 0 before the first effect.
        /// </summary>
        public int LiveParticles => (_shards?.particleCount ?? 0) + (_dust?.particleCount ?? 0) + (_ions?.particleCount ?? 0) + (_cores?.particleCount ?? 0) + (_rings?.particleCount ?? 0);
        /// <summary>
        /// Maps a uniform sample in [0,1) linearly onto low..high; for example, Range(0.4f, 0.9f)
        /// with a sample of 0.5 gives 0.65.
        /// </summary>
        private float Range(float low, float high) => Mathf.Lerp(low, high, (float)_random.NextDouble());

        public void WarmUp() => Ensure();
        /// <summary>
        /// Null-conditional so it can run before Ensure has built anything; it removes live
        /// particles from each built system.
        /// </summary>
        public void ClearEffects()
        {
            _shards?.Clear();
            _dust?.Clear();
            _ions?.Clear();
            _cores?.Clear();
            _rings?.Clear();
        }

        public void LightningContact(Vector3 target, bool empowered)
        {
            Ensure();
            var color = empowered ? new Color(1.4f, 0.30f, 2.0f, 0.85f) : new Color(0.20f, 1.2f, 1.7f, 0.8f);
            // Spreads 6 or 3 ions evenly around the contact point, 60° or 120° apart. Each moves
            // outward and 0.8 up, and empowered contacts double that speed and use size 0.08
            // instead of 0.035.
            int burst = empowered ? 6 : 3;
            for (int i = 0; i < burst; i++)
            {
                float angle = i * Mathf.PI * 2f / burst;
                Emit(_ions, target + Vector3.up * 0.1f, new Vector3(Mathf.Cos(angle), 0.8f, Mathf.Sin(angle)) * (empowered ? 2f : 1f), empowered ? 0.08f : 0.035f, 0.25f, color);
            }
        }

        /// <summary>
        /// Builds everything once, but the guard tests _shards alone, so all five systems must keep
        /// being assigned together in this method.
        /// </summary>
        private void Ensure()
        {
            if (_shards != null) return;
            var shader = Resources.Load<Shader>("ProficiencyParticle");
            _glow = new Material(shader) { name = "Proficiency additive glow" };
            _smoke = new Material(shader) { name = "Proficiency soft dust" };
            // Only the dust material changes its destination blend, to one-minus-source-alpha; the
            // glow material keeps the shader's own blend settings.
            _smoke.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            // Gravity per emitter: shards fall (1.5), dust drifts slightly upward (-0.08), and
            // ions, cores and rings ignore gravity. Shards and ions render stretched along their
            // velocity.
            _shards = Emitter("Excavation gold splinters", 448, _glow, true, 1.5f);
            _dust = Emitter("Excavation dust crown", 128, _smoke, false, -0.08f);
            _ions = Emitter("Magnetic ion trails", 768, _glow, true, 0f);
            _cores = Emitter("Magnetic contact glow", 64, _glow, false, 0f);
            _ringMaterial = new Material(Resources.Load<Shader>("ExcavationRing")) { name = "Excavation amber pressure rings" };
            _rings = Emitter("Excavation expanding ground rings", 16, _ringMaterial, false, 0f);
            // With startRotation3D on, the rotation3D passed in each EmitParams is used, and
            // (90,0,0) lays the ring quad flat.
            var ringMain = _rings.main;
            ringMain.startRotation3D = true; // emitters provide explicit flat-ring orientation.
            var renderer = _rings.GetComponent<ParticleSystemRenderer>();
            // World alignment keeps each ring in its emitted orientation instead of turning it
            // toward the camera. maxParticleSize 1 lifts the 0.12 screen-fraction cap set in
            // Emitter, so large rings are not shrunk on screen.
            renderer.alignment = ParticleSystemRenderSpace.World;
            renderer.maxParticleSize = 1f;
            var grow = _rings.sizeOverLifetime;
            // Replaces Emitter's shrink-to-zero curve: rings grow from 8% to 78% of start size by
            // 35% of life, reach full size at 65% and hold. The alpha keys below fade in within
            // the first 6% and out from 0.8 to 0 over the last 35%.
            grow.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.08f), new Keyframe(0.35f, 0.78f), new Keyframe(0.65f, 1f), new Keyframe(1f, 1f)));
            var ringFade = _rings.colorOverLifetime;
            var ringGradient = new Gradient();
            ringGradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.06f), new GradientAlphaKey(0.80f, 0.65f), new GradientAlphaKey(0f, 1f) });
            ringFade.color = ringGradient;
        }

        /// <summary>
        /// Creates one child GameObject whose particle system only spawns through Emit, because
        /// looping, emission and shape are off and start speed is 0. World simulation space leaves
        /// spawned particles in place if this object moves, and AlwaysSimulate keeps them ageing
        /// while off screen.
        /// </summary>
        private ParticleSystem Emitter(string label, int maximum, Material material, bool stretch, float gravity)
        {
            var go = new GameObject(label);
            go.transform.SetParent(transform, false);
            var system = go.AddComponent<ParticleSystem>();
            // Stops and clears the freshly added system before its modules are edited.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = system.main;
            main.loop = false;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = maximum;
            main.startLifetime = 1f;
            main.startSize = 0.1f;
            main.gravityModifier = gravity;
            main.startSpeed = 0f;
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            var emission = system.emission;
            emission.enabled = false;
            var shape = system.shape;
            shape.enabled = false;
            var grow = system.sizeOverLifetime;
            grow.enabled = true;
            // Default size curve: 40% of start size at birth, full size by 12% of life, then
            // shrinking to 0. Alpha goes from 1 to 0.7 at 30% of life, then to 0.
            grow.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.4f), new Keyframe(0.12f, 1f), new Keyframe(1f, 0f)));
            var fade = system.colorOverLifetime;
            fade.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.7f, 0.3f), new GradientAlphaKey(0f, 1f) });
            fade.color = gradient;
            var renderer = system.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.renderMode = stretch ? ParticleSystemRenderMode.Stretch : ParticleSystemRenderMode.Billboard;
            // The stretch settings only affect the shard and ion systems; maxParticleSize caps
            // each particle at 12% of the screen.
            renderer.lengthScale = 1.4f;
            renderer.velocityScale = 0.08f;
            renderer.maxParticleSize = 0.12f;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // Simulate with restart resets the system to time zero, and Play then starts it so
            // later Emit calls get simulated.
            system.Simulate(0f, false, true, false);
            system.Play(false);
            return system;
        }

        /// <summary>
        /// The EmitParams override the system's start values per particle. Each call draws one
        /// random rotation, which advances the shared random stream.
        /// </summary>
        private void Emit(ParticleSystem system, Vector3 point, Vector3 velocity, float size, float life, Color color)
        {
            var parameters = new ParticleSystem.EmitParams
            {
                position = point,
                velocity = velocity,
                startSize = size,
                startLifetime = life,
                startColor = color,
                rotation = Range(0f, 360f)
            };
            // The systems do not loop, so they can stop on their own; restarting here keeps newly
            // emitted particles moving.
            if (!system.isPlaying) system.Play(false);
            system.Emit(parameters, 1);
        }

        /// <summary>
        /// Dig burst at point: one ground ring, 64 or 110 gold shards, 32 dust puffs and one core
        /// flash. major selects the larger counts, upward speeds, ring lifetime and flash size.
        /// </summary>
        public void Excavation(Vector3 point, float radius, bool major)
        {
            Ensure();
            // Raises tiny or negative radii to 0.05 so positions and sizes stay positive.
            float safe = Mathf.Max(0.05f, radius);
            // Expanding pressure ring on the ground.
            if (!_rings.isPlaying) _rings.Play(false);
            // Emitted directly rather than through Emit, so the flat rotation3D applies and no
            // random rotation is drawn. Start size is the diameter: radius 1.5 gives a 3-unit
            // ring.
            _rings.Emit(new ParticleSystem.EmitParams
            {
                position = point + Vector3.up * 0.07f,
                startSize = safe * 2f,
                startLifetime = major ? 0.64f : 0.48f,
                startColor = new Color(2.2f, 1.25f, 0.28f, 0.85f),
                rotation3D = new Vector3(90f, 0f, 0f)
            }, 1);
            int shards = major ? 110 : 64;
            for (int i = 0; i < shards; i++)
            {
                float angle = Range(0f, Mathf.PI * 2f);
                Vector3 direction = new(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                // Shards start 12% to 72% of the radius out from the centre. Horizontal speed uses
                // Mathf.Min(safe, 4), so radius 10 gives 4 × 0.4–0.9 = 1.6–3.6. Upward speed is
                // 1.5–3.5, or up to 6 for major digs.
                Vector3 origin = point + direction * safe * Range(0.12f, 0.72f) + Vector3.up * 0.1f;
                Emit(_shards, origin, direction * Mathf.Min(safe, 4f) * Range(0.4f, 0.9f) + Vector3.up * Range(1.5f, major ? 6f : 3.5f), Range(0.035f, 0.095f), Range(0.35f, 0.85f), Color.Lerp(new Color(1f, 0.28f, 0.025f), new Color(2.0f, 1.5f, 0.50f), Range(0f, 1f)));
            }
            for (int i = 0; i < 32; i++)
            {
                // The 32 dust puffs are about 11.25° apart with ±0.04 rad jitter, sit at 65% of
                // the radius and drift outward at 0.3 × radius. Size is radius × 0.24 clamped to
                // 0.15–0.85, then scaled by 0.7–1.3: radius 2 gives 0.48, then 0.336–0.624.
                float angle = i * Mathf.PI * 2f / 32f + Range(-0.04f, 0.04f);
                Vector3 direction = new(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                Emit(_dust, point + direction * safe * 0.65f + Vector3.up * 0.1f, direction * safe * 0.3f + Vector3.up * Range(0.15f, 0.4f), Mathf.Clamp(safe * 0.24f, 0.15f, 0.85f) * Range(0.7f, 1.3f), Range(0.4f, 0.7f), new Color(0.68f, 0.43f, 0.18f, 0.3f));
            }
            Emit(_cores, point + Vector3.up * 0.18f, Vector3.zero, major ? 0.9f : 0.5f, 0.16f, new Color(2f, 1.1f, 0.15f, 0.65f));
        }

        /// <summary>
        /// Magnetic pull from from toward target, with radius clamped to 0.4–12. A pulse adds three
        /// rings and a 72-ion inward spiral, and every call adds inflowing ions, a 10-point arc
        /// between the two points and a core glow at target.
        /// </summary>
        public void Magnetic(Vector3 from, Vector3 target, float radius, bool pulse)
        {
            Ensure();
            float safe = Mathf.Clamp(radius, 0.4f, 12f);
            if (pulse)
            {
                // Three stacked rings, each 0.06 higher, with diameters 2, 1.65 and 1.3 × radius
                // and lifetimes 0.6, 0.72 and 0.84 s, so the smaller upper rings last longest.
                for (int ring = 0; ring < 3; ring++)
                    _rings.Emit(new ParticleSystem.EmitParams
                    {
                        position = target + Vector3.up * (0.07f + ring * 0.06f),
                        startSize = safe * (2f - ring * 0.35f),
                        startLifetime = 0.6f + ring * 0.12f,
                        startColor = new Color(0.18f, 1.6f, 2.8f, 0.7f),
                        rotation3D = new Vector3(90f, 0f, 0f)
                    }, 1);
                for (int i = 0; i < 72; i++)
                {
                    float angle = i * Mathf.PI * 2f / 72f;
                    Vector3 outward = new(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                    // Ions start on the circle every 5° and move inward at 1.6 × radius plus a
                    // tangential 1.2 × radius with a slight lift, so they swirl toward the centre.
                    // Over 0.65 s the inward part alone covers 1.04 × radius, just past the
                    // middle.
                    Vector3 tan = new(-outward.z, 0.25f, outward.x);
                    Emit(_ions, target + outward * safe + Vector3.up * 0.15f, -outward * safe * 1.6f + tan * safe * 1.2f, 0.07f, 0.65f, new Color(0.25f, 1.8f, 3f, 0.85f));
                }
            }
            int ions = pulse ? 48 : 16;
            for (int i = 0; i < ions; i++)
            {
                // The 48 or 16 ions are evenly spaced with ±0.06 rad jitter, start on the circle
                // and rush inward at 3 × radius. With 0.2–0.38 s of life they cover 0.6–1.14 ×
                // radius.
                float angle = i * Mathf.PI * 2f / ions + Range(-0.06f, 0.06f);
                Vector3 into = new(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                Vector3 tan = new(-into.z, 0.1f, into.x);
                Vector3 origin = target + into * safe + Vector3.up * Range(0.08f, 0.35f);
                Emit(_ions, origin, -into * safe * 3f + tan * safe * 0.7f, Range(0.025f, 0.06f), Range(0.2f, 0.38f), new Color(0.18f, 1.2f, 1.7f, 0.8f));
            }
            for (int i = 0; i < 10; i++)
            {
                // Ten samples at t = 0.05, 0.15 … 0.95 along the line are raised by sin(tπ) × 0.6,
                // so the arc peaks 0.6 above the midpoint. Each moves toward target at 2–5
                // units/s; if from equals target the normalized direction is zero and they stay
                // still.
                float t = (i + 0.5f) / 10f;
                Vector3 point = Vector3.Lerp(from, target, t) + Vector3.up * (Mathf.Sin(t * Mathf.PI) * 0.6f);
                Emit(_ions, point, (target - from).normalized * Range(2f, 5f), 0.04f, Range(0.12f, 0.24f), new Color(0.65f, 1.6f, 2f, 0.85f));
            }
            Emit(_cores, target + Vector3.up * 0.14f, Vector3.zero, pulse ? 0.65f : 0.3f, 0.22f, new Color(0.25f, 1.2f, 1.8f, 0.8f));
        }

        /// <summary>
        /// Each call adds two short-lived sparks near muzzle. strength is used unclamped: 0 gives
        /// size 0.02 and green 0.7, and 1 gives 0.04 and 1.2.
        /// </summary>
        public void Charge(Vector3 muzzle, float strength)
        {
            Ensure();
            // A small amber gather: sparks converge inward as energy builds.
            for (int i = 0; i < 2; i++)
            {
                Vector3 offset = new(Range(-0.18f, 0.18f), Range(-0.08f, 0.12f), Range(-0.18f, 0.18f));
                // Velocity -offset × 3 pulls each spark back toward muzzle. In its 0.16 s life it
                // closes 48% of the offset while rising 0.056.
                Emit(_shards, muzzle + offset, -offset * 3f + Vector3.up * 0.35f, 0.020f + strength * 0.020f, 0.16f, new Color(1.8f, 0.7f + strength * 0.5f, 0.12f, 0.7f));
            }
        }

        /// <summary>
        /// Advances each built system by seconds without restarting, using fixed time steps;
        /// systems not yet built are skipped.
        /// </summary>
        public void SimulatePreview(float seconds)
        {
            foreach (var system in new[] { _shards, _dust, _ions, _cores, _rings })
                if (system != null) system.Simulate(seconds, false, false, true);
        }

        /// <summary>
        /// The materials are created in code, so they are destroyed here. Destroy is only valid in
        /// play mode, hence DestroyImmediate otherwise.
        /// </summary>
        private void OnDestroy()
        {
            if (Application.isPlaying)
            {
                Destroy(_glow);
                Destroy(_smoke);
                Destroy(_ringMaterial);
            }
            else
            {
                DestroyImmediate(_glow);
                DestroyImmediate(_smoke);
                DestroyImmediate(_ringMaterial);
            }
        }
    }
}
