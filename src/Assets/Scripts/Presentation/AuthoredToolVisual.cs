/*
 * Animates the ANIM_-prefixed child transforms of a hand-held tool model and tints its emissive
 * renderers from the motion state a ToolController reports. The first call to any property,
 * Configure, SetContext, OnEnable or an animate method runs CacheParts once. That pass reparents
 * loose visuals under ANIM_Handling during play, records each ANIM_ transform's rest pose and
 * groups renderers by material name. Every frame, AnimateState resets each part to its rest pose
 * and then applies that item's offsets, so motion never accumulates between frames. A rising
 * Sequence number restarts the pulse clock behind recoil-style motions.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace GoldDigger
{
    /// <summary>Drives named ANIM_ channels on the imported hand models.</summary>
    public sealed class AuthoredToolVisual : MonoBehaviour
    {
        [SerializeField] private ItemId item;

        public ItemId Item => item;
        /// <summary>
        /// Returns null when no child is named SOCKET_Intake.
        /// </summary>
        public Transform Intake { get { CacheParts(); return _intake; } }
        public int MovingPartCount
        {
            // Counts only transforms whose names start with ANIM_.
            get { CacheParts(); return _parts.Count; }
        }
        public void Configure(ItemId id)
        {
            item = id;
            // CacheParts runs only once, so a new id here changes which animation branch runs but
            // not which parts were cached.
            CacheParts();
        }
        public void SetContext(ToolController tools, bool deployed)
        {
            _tools = tools;
            _deployed = deployed;
            CacheParts();
        }
        /// <summary>
        /// Runs the one-time cache, falls back to a parent ToolController, and puts every part back
        /// at rest.
        /// </summary>
        private void OnEnable()
        {
            CacheParts();
            if (!_tools) _tools = GetComponentInParent<ToolController>();
            // An age of 100 is beyond every pulse duration used, so Pulse and DelayedPulse return
            // 0 until a new sequence arrives.
            _pulseAge = 100f;
            _drive = 0;
            foreach (Pose p in _parts.Values) p.Reset();
            // Seeds the last sequence from the current state so re-enabling does not replay an old
            // pulse.
            if (_tools) _lastSequence = _tools.MotionState(item, _deployed, false).Sequence;
        }
        /// <summary>
        /// Rest pose captured at cache time; every animation step is applied relative to it.
        /// </summary>
        private sealed class Pose
        {
            public Transform Transform;
            public Vector3 Position;
            public Vector3 Scale;
            public Quaternion Rotation;
            public void Reset()
            {
                Transform.localPosition = Position;
                Transform.localRotation = Rotation;
                Transform.localScale = Scale;
            }
        }
        /// <summary>
        /// Keyed by transform name, so when two parts share a name the one found last is kept.
        /// </summary>
        private readonly Dictionary<string, Pose> _parts = new Dictionary<string, Pose>();
        private ToolController _tools;
        private bool _deployed;
        private bool _cached;
        private Renderer[] _heat;
        private Renderer[] _energy;
        private Renderer[] _allRenderers;
        private MaterialPropertyBlock _block;
        private float _clock;
        private float _pulseAge = 100f;
        /// <summary>
        /// Ramps between 0 and 1 and follows whether the tool is operating.
        /// </summary>
        private float _drive;
        /// <summary>
        /// Accumulated rotation in degrees; it keeps growing while the tool runs.
        /// </summary>
        private float _spin;
        private int _lastSequence;
        private SingularityVfx _singularityVfx;
        private Transform _intake;
        private void OnDestroy() => _singularityVfx?.Dispose();

        private void CacheParts()
        {
            // The flag is set before the work, so later calls return at once whatever happens
            // below.
            if (_cached) return;
            _cached = true;
            // Reparenting only happens in play mode, which leaves the edit-time hierarchy
            // unchanged.
            if (Application.isPlaying) RepairHandlingHierarchy(transform);
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "SOCKET_Intake") _intake = t;
                if (!t.name.StartsWith("ANIM_")) continue;
                _parts[t.name] = new Pose { Transform = t, Position = t.localPosition, Rotation = t.localRotation,
                    Scale = t.localScale };
            }
            var all = GetComponentsInChildren<Renderer>(true);
            _allRenderers = all;
            // The m && test skips empty material slots before their names are read.
            _heat = all.Where(r => r.sharedMaterials.Any(m => m && m.name.Contains("HeatMetal"))).ToArray();
            _energy = all.Where(r => r.sharedMaterials.Any(m => m && m.name.Contains("Energy"))).ToArray();
            _block = new MaterialPropertyBlock();
        }

        /// <summary>
        /// Moves each renderer, ANIM_ or SOCKET_ transform that is not already inside
        /// ANIM_Handling, and is not one of its ancestors, under ANIM_Handling, keeping its world
        /// pose. IsChildOf checks the live hierarchy, so children of an already moved transform are
        /// skipped and nested structure is kept. The result is that handling offsets move the whole
        /// visible tool.
        /// </summary>
        public static void RepairHandlingHierarchy(Transform root)
        {
            Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
            Transform handling = transforms.FirstOrDefault(t => t.name == "ANIM_Handling");
            if (!handling) return;
            foreach (Transform candidate in transforms)
            {
                if (candidate == root || candidate.IsChildOf(handling) || handling.IsChildOf(candidate)) continue;
                bool authoredVisual = candidate.GetComponent<Renderer>() || candidate.name.StartsWith("ANIM_")
                    || candidate.name.StartsWith("SOCKET_");
                if (authoredVisual) candidate.SetParent(handling, true);
            }
        }

        private void LateUpdate()
        {
            // Animation stops while the application lacks focus.
            if (!_tools || !Application.isPlaying || !Application.isFocused) return;
            Animate(Time.deltaTime, _tools.VisualTriggerHeld);
        }

        public void Animate(float dt, bool triggerHeld)
        {
            RefreshAvailability();
            // A zero delta or paused visuals leave the pose from the previous frame in place.
            if (!_tools || dt <= 0 || _tools.VisualsPaused) return;
            AnimateState(dt, _tools.MotionState(item, _deployed, triggerHeld));
        }
        public void RefreshAvailability()
        {
            CacheParts();
            // A deployed grenade is a separate, persistent world object: hide the live in-hand model.
            bool show = !_tools || item != ItemId.VacuumGrenade || _deployed || !_tools.GrenadeDeployed;
            foreach (Renderer r in _allRenderers) r.enabled = show;
        }
        public void AnimateState(float dt, ToolController.ToolMotionState state)
        {
            CacheParts();
            if (dt <= 0) return;
            _clock += dt;
            _pulseAge += dt;
            // Example: when the sequence goes from 5 to 6, the age resets to 0, so Pulse(0.34)
            // gives 1, and 0.17 s later it gives (1-0.5)^2 = 0.25.
            if (state.Sequence > _lastSequence) _pulseAge = 0;
            _lastSequence = state.Sequence;
            // Ramps at 4 per second, so going from idle to full drive takes 0.25 s.
            _drive = Mathf.MoveTowards(_drive, state.Operating ? 1f : 0f, dt * 4f);
            // At full drive this adds 720 degrees per second, which is two turns.
            _spin += _drive * dt * 720f;
            // Resetting first keeps the changes below absolute rather than stacking on the last
            // frame.
            foreach (Pose part in _parts.Values) part.Reset();
            float pulse = Pulse(0.34f), shimmer = Mathf.Sin(_clock * 22f);
            // At zero intensity the base colour is scaled by 0.08; at intensity 1 it is scaled by
            // 2.08.
            Color energy = new Color(0.025f, 0.600f, 0.72f) * (0.08f + state.Intensity * 2f);
            switch (item)
            {
                case ItemId.Shovel:
                    // The shovel uses a longer 0.55 s pulse than the shared 0.34 s one.
                    Shift("ANIM_Handling", new Vector3(0, -0.060f * Pulse(0.55f), 0.130f * Pulse(0.55f))); Rotate("ANIM_Handling", Vector3.right, 26f * Pulse(0.55f)); break;
                case ItemId.CoinRake:
                    Shift("ANIM_Handling", new Vector3(0, -0.020f * pulse, -0.120f * pulse)); Rotate("ANIM_RakeHead", Vector3.right, -13f * pulse); break;
                case ItemId.TinyMagnet:
                    Rotate("ANIM_ChargeNeedle", Vector3.forward, -8f + 210f * pulse); Rotate("ANIM_Handling", Vector3.right, 14f * pulse); Shift("ANIM_Handling", new Vector3(0, 0.015f * pulse, 0.075f * pulse)); energy *= 1f + pulse * 3f; break;
                case ItemId.Magnet:
                    Rotate("ANIM_MagnetFan", Vector3.up, _spin); Shift("ANIM_Handling", new Vector3(0, shimmer * 0.0015f * _drive, 0)); break;
                case ItemId.Vacuum:
                    Rotate("ANIM_VacuumFan", Vector3.forward, _spin); Scale("ANIM_Bellows", new Vector3(1, 1, 1 + shimmer * 0.075f * _drive));
                    // The front and rear needles swing in opposite directions by the same
                    // charge-driven angle.
                    Rotate("ANIM_PressureNeedle", Vector3.forward, -8f + 250f * state.Charge); Rotate("ANIM_PressureNeedleRear", Vector3.forward, 8f - 250f * state.Charge);
                    float heat = state.Heat;
                    Shift("ANIM_ReliefValve", Vector3.up * heat * (0.018f + 0.014f * Mathf.Sin(_clock * 35f)));
                    Shift("ANIM_Handling", new Vector3(Mathf.Sin(_clock * 43f), shimmer, 0) * (0.003f * heat));
                    break;
                case ItemId.CoinRailgun:
                    Shift("ANIM_RailCarriage", Vector3.back * pulse * 0.09f); Shift("ANIM_Handling", Vector3.back * pulse * 0.04f); energy *= 0.25f + (1f - state.Recovery) * 2f + pulse * 4f; break;
                case ItemId.CoinShotgun:
                    Shift("ANIM_Barrel", Vector3.back * 0.13f * pulse); Rotate("ANIM_Handling", Vector3.right, -9f * pulse); Shift("ANIM_Pump", Vector3.back * 0.14f * DelayedPulse(0.1f, 0.32f)); break;
                case ItemId.Vortex:
                    // While the tool operates, the hook is scaled almost to zero, which hides it.
                    Rotate("ANIM_WinchReel", Vector3.right, -_spin * 0.6f); Scale("ANIM_WinchHook", Vector3.one * (state.Operating ? 0.001f : 1f));
                    Shift("ANIM_Handling", Vector3.back * 0.012f * _drive * (1f + 0.4f * shimmer)); break;
                case ItemId.DrillVac:
                    Rotate("ANIM_DrillAuger", Vector3.up, _spin); Rotate("ANIM_DrillFan", Vector3.up, _spin + _clock * state.Heat * 300f);
                    Rotate("ANIM_HeatNeedle", Vector3.forward, -73f + 240f * state.Heat);
                    // SmoothStep eases from 0 to 1.8 over heat clamped to 0..1; for example, a
                    // heat of 0.5 gives 0.9.
                    Glow(_heat, new Color(1f, 0.12f, 0.015f) * Mathf.SmoothStep(0,1.8f,state.Heat));
                    Shift("ANIM_Handling", Vector3.up * shimmer * 0.004f * _drive); break;
                case ItemId.Cyclone:
                    Rotate("ANIM_BankRotor", Vector3.up, _spin * 0.28f); break;
                case ItemId.VacuumGrenade:
                    Rotate("ANIM_GrenadeRotor", Vector3.up, _spin); Shift("ANIM_GrenadePin", Vector3.down * (state.Deployed ? 0.13f : 0));
                    if (!state.Deployed)
                    {
                        Rotate("ANIM_Handling", Vector3.right, -38f * pulse); Shift("ANIM_Handling", Vector3.down * pulse * 0.22f);
                    }
                    energy *= 0.4f + state.Charge * 2f; break;
                case ItemId.TeslaFork:
                    if (!state.Deployed)
                    {
                        Rotate("ANIM_PostL", Vector3.forward, -8f * state.Charge); Rotate("ANIM_PostR", Vector3.forward, 8f * state.Charge); Rotate("ANIM_Handling", Vector3.right, 10f * pulse);
                    }
                    energy *= 1f + 0.2f * Mathf.Sin(_clock * 37f); break;
                case ItemId.SeismicThumper:
                    // Half-sine over 0.48 s after a pulse, peaking at 1 when 0.24 s have passed.
                    float impact = _pulseAge < 0.48f ? Mathf.Sin(Mathf.PI * Mathf.Clamp01(_pulseAge / 0.48f)) : 0f;
                    // Charge pulls the piston up while impact pushes it down in proportion to
                    // intensity.
                    Shift("ANIM_ThumperPiston", Vector3.down * (0.13f * impact * state.Intensity - 0.10f * state.Charge));
                    Scale("ANIM_ThumperSpring", new Vector3(1, 1 - 0.30f * impact - 0.35f * state.Charge, 1));
                    Shift("ANIM_Handling", Vector3.down * 0.06f * impact * state.Intensity); break;
                case ItemId.PrismRail:
                    Rotate("ANIM_PrismCore", Vector3.up, _clock * 32f + _spin * 0.1f); Scale("ANIM_PrismCore", Vector3.one * (1f - 0.28f * state.Recovery));
                    Shift("ANIM_PrismRails", Vector3.back * 0.07f * pulse); Shift("ANIM_Handling", Vector3.back * 0.035f * pulse); energy *= 0.5f + (1f-state.Recovery) * 3f; break;
                case ItemId.GravityAnchor:
                    Rotate("ANIM_Dish", Vector3.forward, _spin * 0.5f); Shift("ANIM_Handling", Vector3.forward * 0.09f * pulse); Scale("ANIM_Dish", Vector3.one * (1f + 0.12f * pulse));
                    energy *= 1f + state.Charge * 4f + pulse * 3f; break;
                case ItemId.Singularity:
                    Rotate("ANIM_Orbit0", Vector3.up, _clock * 8f + _spin * 0.035f); Rotate("ANIM_Orbit1", Vector3.right, -_clock * 6f - _spin * 0.025f); Rotate("ANIM_Orbit2", Vector3.forward, _clock * 10f + _spin * 0.04f);
                    // The effect is created lazily, and only when an ANIM_Singularity part exists;
                    // OnDestroy disposes it.
                    if (_singularityVfx is null && _parts.TryGetValue("ANIM_Singularity", out Pose sp))
                        _singularityVfx = new SingularityVfx(sp.Transform);
                    _singularityVfx?.Step(dt, _drive, pulse); break;
            }
            // Energy glow is applied after the switch for every item, using any per-item changes
            // made to the colour.
            Glow(_energy, energy);
        }
        /// <summary>
        /// Quadratic fall-off from 1 to 0 across the duration; for example, halfway through it
        /// gives 0.25.
        /// </summary>
        private float Pulse(float duration) => _pulseAge < duration ? Mathf.Pow(1f - Mathf.Clamp01(_pulseAge / duration), 2f) : 0f;
        /// <summary>
        /// Half-sine window that starts after the delay; with a delay of 0.1 and a duration of 0.32
        /// it peaks at 0.26 s.
        /// </summary>
        private float DelayedPulse(float delay, float duration) => _pulseAge >= delay && _pulseAge < delay + duration ? Mathf.Sin(Mathf.PI * (_pulseAge - delay) / duration) : 0f;
        /// <summary>
        /// Part names not present on the model are ignored, so items missing an optional part still
        /// animate.
        /// </summary>
        private void Shift(string name, Vector3 offset) { if (_parts.TryGetValue(name, out Pose p)) p.Transform.localPosition = p.Position + offset; }
        private void Scale(string name, Vector3 multiplier) { if (_parts.TryGetValue(name, out Pose p)) p.Transform.localScale = Vector3.Scale(p.Scale, multiplier); }
        /// <summary>
        /// The rotation is applied after the rest rotation, so the axis is in the part's own rest
        /// frame.
        /// </summary>
        private void Rotate(string name, Vector3 axis, float angle) { if (_parts.TryGetValue(name, out Pose p)) p.Transform.localRotation = p.Rotation * Quaternion.AngleAxis(angle, axis); }
        private void Glow(Renderer[] renderers, Color color)
        {
            foreach (Renderer r in renderers)
            {
                // Reading the existing block first keeps other property overrides; a single shared
                // block serves all renderers.
                r.GetPropertyBlock(_block); _block.SetColor("_EmissionColor", color); r.SetPropertyBlock(_block);
            }
        }
    }
}
