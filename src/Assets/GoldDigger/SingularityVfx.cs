/*
 * Builds a procedural black-hole effect under an anchor transform. It hides the anchor's existing
 * renderers, then adds a child root holding a tilted quad for the accretion disk, a dark sphere
 * core and a particle system that never emits but has its whole particle buffer rewritten on each
 * Step. Step advances an internal clock scaled by drive, rescales the core and disk, passes time
 * and drive to the disk shader, and rebuilds the ring, disk-streak and infall particles. The
 * constructor runs Step once so the buffer is filled immediately, and Dispose restores the hidden
 * renderers and destroys everything created here.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace GoldDigger
{
    internal sealed class SingularityVfx
    {
        /// <summary>
        /// Must cover every particle Step writes: 160 ring + 96×5 disk + 48×5 infall = 880, which
        /// fits in 1024; Add does not check bounds.
        /// </summary>
        private const int Capacity = 1024;
        /// <summary>
        /// Shared by the disk quad's rotation and the disk particles' positions, so the streaks lie
        /// in the quad's plane.
        /// </summary>
        private static readonly Quaternion DiskTilt = Quaternion.Euler(64f, 0f, -18f);
        private readonly GameObject _root;
        private readonly ParticleSystem _system;
        private readonly Material _plasma;
        private readonly Material _dark;
        private readonly Material _diskMaterial;
        private readonly Transform _core;
        private readonly Transform _disk;
        /// <summary>
        /// Renderers under the anchor, inactive ones included, that stay hidden while this effect
        /// exists.
        /// </summary>
        private readonly Renderer[] _oldCore;
        private readonly ParticleSystem.Particle[] _particles = new ParticleSystem.Particle[Capacity];
        /// <summary>
        /// Effect clock, advanced faster at higher drive rather than by raw elapsed time.
        /// </summary>
        private float _time;
        private int _count;

        public SingularityVfx(Transform anchor)
        {
            // Collected before the root is created, so the effect's own renderers are not hidden
            // or later re-enabled.
            _oldCore = anchor.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in _oldCore) renderer.forceRenderingOff = true;
            _root = new GameObject("Singularity • event horizon");
            _root.transform.SetParent(anchor, false);
            _root.layer = anchor.gameObject.layer;
            _plasma = new Material(Resources.Load<Shader>("VFX/SingularityPlasma")) { name = "Singularity plasma (instance)" };
            _dark = new Material(Shader.Find("Universal Render Pipeline/Unlit")) { name = "Singularity void (instance)" };
            _dark.SetColor("_BaseColor", new Color(0.001f, 0.0005f, 0.003f, 1f));
            _diskMaterial = new Material(Resources.Load<Shader>("VFX/SingularityDisk")) { name = "Singularity accretion (instance)" };
            GameObject disk = GameObject.CreatePrimitive(PrimitiveType.Quad);
            disk.name = "Shearing accretion disk";
            disk.layer = _root.layer;
            disk.transform.SetParent(_root.transform, false);
            _disk = disk.transform;
            _disk.localRotation = DiskTilt;
            // Primitive colliders are disabled and destroyed so the visuals take no part in
            // physics.
            Collider diskCollider = disk.GetComponent<Collider>();
            diskCollider.enabled = false;
            Release(diskCollider);
            Renderer diskRenderer = disk.GetComponent<Renderer>();
            diskRenderer.sharedMaterial = _diskMaterial;
            diskRenderer.shadowCastingMode = ShadowCastingMode.Off;
            diskRenderer.receiveShadows = false;
            GameObject core = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            core.name = "Lightless core";
            core.layer = _root.layer;
            core.transform.SetParent(_root.transform, false);
            _core = core.transform;
            _core.localScale = Vector3.one * 0.33f;
            Collider coreCollider = core.GetComponent<Collider>();
            coreCollider.enabled = false;
            Release(coreCollider);
            Renderer coreRenderer = core.GetComponent<Renderer>();
            coreRenderer.sharedMaterial = _dark;
            coreRenderer.shadowCastingMode = ShadowCastingMode.Off;
            coreRenderer.receiveShadows = false;
            _system = _root.AddComponent<ParticleSystem>();
            // With emission, shape and playOnAwake off, the system shows only what SetParticles
            // writes.
            _system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = _system.main;
            main.playOnAwake = false;
            main.loop = false;
            main.maxParticles = Capacity;
            // Positions are written in root-local units and follow the anchor's movement and
            // scale.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            var emission = _system.emission;
            emission.enabled = false;
            var shape = _system.shape;
            shape.enabled = false;
            var rendererComponent = _system.GetComponent<ParticleSystemRenderer>();
            rendererComponent.sharedMaterial = _plasma;
            rendererComponent.renderMode = ParticleSystemRenderMode.Billboard;
            rendererComponent.sortMode = ParticleSystemSortMode.Distance;
            rendererComponent.shadowCastingMode = ShadowCastingMode.Off;
            rendererComponent.receiveShadows = false;
            // Fixed culling bounds; the half-extent of 1.5 exceeds the largest infall radius of
            // 0.97 at full drive.
            rendererComponent.localBounds = new Bounds(Vector3.zero, Vector3.one * 3f);
            // A tiny positive dt passes the guard in Step and fills the buffer with drive and
            // pulse at zero.
            Step(0.001f, 0f, 0f);
        }

        public void Step(float dt, float drive, float pulse)
        {
            if (dt <= 0f || _system == null) return;
            // Mathf.Lerp clamps drive to 0..1, so the clock runs between 0.35× dt (drive 0) and
            // 1.3× dt (drive 1).
            _time += dt * Mathf.Lerp(0.35f, 1.3f, drive);
            _count = 0;
            // Scale is not clamped: drive 1 and pulse 1 give 1.063, so the core scale becomes
            // about 0.351.
            float scale = 1f + drive * 0.045f + pulse * 0.018f;
            _core.localScale = Vector3.one * (0.33f * scale);
            _disk.localScale = Vector3.one * Mathf.Lerp(1.02f, 1.3f, drive);
            _diskMaterial.SetFloat("_FlowTime", _time);
            _diskMaterial.SetFloat("_Drive", drive);
            // Ring particles sit evenly on a circle of radius 0.174×scale in the untilted XY
            // plane; their alpha flickers between 0.6 and 1 in seven lobes that travel around the
            // ring.
            for (int i = 0; i < 160; i++)
            {
                float angle = i * Mathf.PI * 2f / 160f;
                float flicker = 0.8f + 0.2f * Mathf.Sin(angle * 7f - _time * 13f);
                Add(new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f) * (0.174f * scale), 0.026f,
                    new Color(1f, 0.66f + drive * 0.2f, 0.34f + drive * 0.35f, flicker));
            }
            for (int i = 0; i < 96; i++)
            {
                // Fractional parts of multiples of a constant spread phase over [0,1); squaring it
                // pushes radii toward the inner edge.
                float phase = Fraction(i * 0.618034f);
                float radius = Mathf.Lerp(0.19f, 0.48f + drive * 0.12f, phase * phase);
                // Inner orbits turn faster: radius 0.19 gives a speed of about 9.47, radius 0.48
                // about 3.54.
                float speed = 1.1f / (radius * radius + 0.08f);
                float baseAngle = i * 2.39996f + _time * speed;
                // Each streak has five particles, each lagging 0.047 rad behind the previous, with
                // alpha factors 1, 0.8, 0.6, 0.4 and 0.2.
                for (int trail = 0; trail < 5; trail++)
                {
                    float angle = baseAngle - trail * 0.047f;
                    Vector3 position = DiskTilt * new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, Mathf.Sin(angle * 3f + i) * 0.008f);
                    Color color = Color.Lerp(new Color(1f, 0.86f, 0.54f), new Color(0.46f, 0.13f, 1f), phase);
                    color.a = (1f - trail / 5f) * Mathf.Lerp(0.30f, 0.82f, drive) * (1f + pulse * 0.12f);
                    Add(position, Mathf.Lerp(0.018f, 0.038f, phase), color);
                }
            }
            for (int i = 0; i < 48; i++)
            {
                for (int trail = 0; trail < 5; trail++)
                {
                    // Fraction moves through [0,1) over time and wraps; as it nears 1, the radius
                    // shrinks to 0.17 and z rises toward 0.
                    float fraction = Fraction(i * 0.754877f + _time * 0.48f - trail * 0.008f);
                    float remaining = 1f - fraction;
                    float radius = 0.17f + remaining * remaining * (0.42f + drive * 0.38f);
                    float angle = i * 2.39996f + fraction * 5.8f;
                    Vector3 position = new Vector3(
                        Mathf.Cos(angle) * radius,
                        Mathf.Sin(angle) * radius,
                        -remaining * (0.15f + drive * 0.55f) + Mathf.Sin(angle * 2f) * radius * 0.18f);
                    Color color = i % 3 == 0 ? new Color(1f, 0.68f, 0.2f) : new Color(0.56f, 0.30f, 1f);
                    // Sin(fraction·π) is zero at both ends, so the wrap from 1 back to 0 does not
                    // pop visibly.
                    color.a = Mathf.Sin(fraction * Mathf.PI) * (1f - trail / 5f) * Mathf.Lerp(0.16f, 0.85f, drive);
                    Add(position, 0.015f + (1f - remaining) * 0.012f, color);
                }
            }
            _system.SetParticles(_particles, _count);
            // Pausing keeps the system from simulating the particles, so they stay exactly as
            // written until the next Step.
            _system.Pause();
        }

        private void Add(Vector3 position, float size, Color color)
        {
            // The index is taken before the initializer runs, so randomSeed is index+1 and stays
            // the same for each slot from frame to frame.
            _particles[_count++] = new ParticleSystem.Particle
            {
                position = position,
                startSize = size,
                startColor = color,
                startLifetime = 10f,
                remainingLifetime = 10f,
                randomSeed = (uint)_count
            };
        }
        /// <summary>
        /// Returns a value in [0,1) for negatives too, e.g. -0.25 gives 0.75, which matters because
        /// trails subtract an offset.
        /// </summary>
        private static float Fraction(float value) { return value - Mathf.Floor(value); }

        public void Dispose()
        {
            // Skips renderers destroyed since construction, which compare equal to null in Unity.
            foreach (Renderer renderer in _oldCore) if (renderer != null) renderer.forceRenderingOff = false;
            Release(_root);
            Release(_plasma);
            Release(_dark);
            Release(_diskMaterial);
        }

        private static void Release(Object value)
        {
            if (value == null) return;
            // Destroy is deferred and meant for play mode, so edit mode uses DestroyImmediate
            // instead.
            if (Application.isPlaying) Object.Destroy(value);
            else Object.DestroyImmediate(value);
        }
    }
}
