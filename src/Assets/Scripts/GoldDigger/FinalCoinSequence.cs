/*
 * Stages the one-time reveal of the last coin: sliding floor hatches, a podium that rises on
 * hydraulic rams, a hinged glass lid, and the coin itself. Initialize builds the geometry once,
 * subscribes Sync and RestorePose to the progress manager, and snaps the pose to the saved stage.
 * Sync releases the coin from the field or pile and asks the manager to present it. Tick then
 * advances two clocks, _reveal in seconds and _lidOpening as a fraction, and ApplyPose turns them
 * into transforms. Interact and Prompt drive the lid-open and collect steps through the manager,
 * which owns the stage.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace GoldDigger
{
    /// <summary>
    /// The complete one-time presentation for the millionth coin:
    /// hatch reveal, podium ascent, lid opening, and collection.
    /// </summary>
    public sealed class FinalCoinSequence : MonoBehaviour
    {
        /// <summary>
        /// Every material made by Material() is kept here so OnDestroy can release it.
        /// </summary>
        private readonly List<Material> _materials = new List<Material>();

        private GameProgressManager _progress;
        private CoinFieldManager _field;
        private GranularCoinPile _pile;
        private GoldDiggerHUD _hud;
        private GameAudio _audio;
        private Transform _player;
        private Transform _leftHatch;
        private Transform _rightHatch;
        private Transform _podium;
        private Transform _lid;
        private Transform _coin;
        private Light _light;
        private AudioSource _liftSound;
        private AudioSource _lidSound;

        /// <summary>
        /// Seconds into the reveal, from 0 to 4: hatches slide during 0–1.5 and the podium rises
        /// during 1.5–4.
        /// </summary>
        private float _reveal;
        /// <summary>
        /// Lid swing as a fraction from 0 (closed) to 1 (fully open).
        /// </summary>
        private float _lidOpening;
        private bool _built;
        /// <summary>
        /// Re-entry guard for Sync, which reacts to ProgressChanged while calling back into the
        /// manager.
        /// </summary>
        private bool _syncing;

        /// <summary>
        /// True once the full 4-second reveal has elapsed.
        /// </summary>
        public bool PresentationReady => _reveal >= 4f;
        public bool LidFullyOpen => _lidOpening >= 1f;
        public Vector3 CoinDisplayPosition => _coin.position;

        /// <summary>
        /// Lerp clamps power to 0..1, so at power 0.5 the light is halfway from gold to green, its
        /// intensity is 3 + 3.5 = 6.5 and the coin has turned 360 degrees about its vertical axis.
        /// </summary>
        public void ShowCurse(float power)
        {
            _coin.gameObject.SetActive(power > 0f || _progress.PodiumCoinCount > 0);
            _light.color = Color.Lerp(new Color(1f, .76f, .35f), new Color(.18f, 1f, .62f), power);
            _light.intensity = 3f + power * 7f;
            _coin.localRotation = Quaternion.Euler(0f, power * 720f, 0f);
        }

        public void Initialize(GameProgressManager progress, CoinFieldManager field,
            GranularCoinPile pile, GoldDiggerHUD hud, GameAudio audio, Transform player)
        {
            _progress = progress;
            _field = field;
            _pile = pile;
            _hud = hud;
            _audio = audio;
            _player = player;
            // Anchors the contraption on the coin field if there is one, else on the pile, else at
            // the origin, lifted 0.03 so the frame sits just above that surface.
            var at = field != null ? field.transform.position :
                pile != null ? pile.transform.position : Vector3.zero;
            transform.position = at + Vector3.up * .03f;
            // Build must come first: CreateMotionSound attaches its sources to _podium, which
            // Build creates.
            Build();
            _liftSound = CreateMotionSound("ContraptionMoving");
            _lidSound = CreateMotionSound("OpeningFinalCoin");
            // The lid sound plays once; UpdateMotionSound restarts only looping sources, so it is
            // started explicitly in Interact.
            _lidSound.loop = false;
            _progress.ProgressChanged += Sync;
            _progress.RunRestored += RestorePose;
            // Applies the saved stage immediately so a resumed run does not replay the reveal.
            RestorePose();
        }

        /// <summary>
        /// Acts only when exactly one coin remains in the pile. It tries ExtractTop on each index
        /// of Counts in turn, and the first success refreshes the pile's collision and instances
        /// and reports true.
        /// </summary>
        public static bool ReleaseFromPile(GranularCoinPile pile)
        {
            if (pile == null || pile.Model.Remaining != 1) return false;
            for (var d = 0; d < pile.Model.Counts.Length; d++)
                if (!pile.Model.ExtractTop(d, out _)) continue;
                else
                {
                    pile.RefreshCollision();
                    pile.RefreshInstances();
                    return true;
                }
            return false;
        }

        private void Sync()
        {
            // If PresentFinalCoin raises ProgressChanged again, the nested call returns at once
            // instead of recursing.
            if (_syncing || _progress == null) return;
            _syncing = true;
            if (_progress.FinalCoinReady && _progress.FinalCoinStage == FinalCoinStage.Ready)
            {
                // Prefers the coin field and falls back to the pile; the coin is presented only if
                // a coin was actually removed from the world.
                var released = _field != null ? _field.ReleaseFinalCoin() : ReleaseFromPile(_pile);
                if (released)
                {
                    _progress.PresentFinalCoin();
                    _audio?.PlayPileImpact(7f);
                }
            }
            // The podium coin is visible only while exactly one coin sits on the podium.
            _coin.gameObject.SetActive(_progress.PodiumCoinCount == 1);
            _light.enabled = _progress.FinalCoinReady;
            _syncing = false;
        }

        private void RestorePose()
        {
            // Captured before Sync, because Sync may move a Ready stage forward. A run restored at
            // Ready therefore starts the reveal from 0 and animates it, while any later stage
            // snaps straight to the finished pose.
            var settled = _progress.FinalCoinStage != FinalCoinStage.Ready;
            Sync();
            _reveal = settled ? 4f : 0f;
            // The lid is posed open for the Open stage and every stage after it.
            _lidOpening = _progress.FinalCoinStage >= FinalCoinStage.Open ? 1f : 0f;
            StopMotionSounds();
            ApplyPose();
        }

        private void Update() => Tick(Time.deltaTime);

        public void Tick(float seconds)
        {
            // Simulation pauses, and both motion sounds pause rather than stop, while the HUD
            // blocks play or, in play mode, the window is unfocused or the Steam overlay is open.
            if (_progress == null || seconds <= 0f ||
                _hud != null && _hud.BlocksSimulation ||
                Application.isPlaying && (!Application.isFocused ||
                SteamService.Instance != null && SteamService.Instance.OverlayOpen))
            {
                _liftSound?.Pause();
                _lidSound?.Pause();
                return;
            }
            if (_progress.FinalCoinStage != FinalCoinStage.Ready && _reveal < 4f)
            {
                // With no player, the offset is set far away so the clearance check below never
                // holds the reveal.
                var relative = _player != null ? _player.position - transform.position : Vector3.one * 100f;
                // A player standing inside this box around the hatch (half-extents 1.65 × 2.5 ×
                // 1.45, slightly larger than the 3.1 × 2.7 frame) freezes the reveal and silences
                // the lift until they step clear.
                if (Mathf.Abs(relative.y) < 2.5f && Mathf.Abs(relative.x) < 1.65f &&
                    Mathf.Abs(relative.z) < 1.45f)
                {
                    _liftSound?.Pause();
                    return;
                }
                _reveal = Mathf.Min(4f, _reveal + seconds);
            }
            if (PresentationReady && _progress.FinalCoinStage >= FinalCoinStage.Open)
                _lidOpening = Mathf.Min(1f, _lidOpening + seconds / 1.1f);
            ApplyPose();
            // The lift sound runs while the podium rises (reveal 1.5–4) and fades over the last
            // 0.2 s; at reveal 3.9 the fade is (4 − 3.9) / 0.2 = 0.5.
            UpdateMotionSound(_liftSound, _reveal > 1.5f && _reveal < 4f,
                Mathf.Clamp01((4f - _reveal) / .2f));
            // The lid sound fades over the last 15% of the swing; at opening 0.925 the fade is
            // 0.5.
            UpdateMotionSound(_lidSound, PresentationReady &&
                _progress.FinalCoinStage >= FinalCoinStage.Open && _lidOpening < 1f,
                Mathf.Clamp01((1f - _lidOpening) / .15f));
        }

        private AudioSource CreateMotionSound(string resource)
        {
            // Sources live on the podium so their 60% 3D sound follows it as it rises.
            var source = _podium.gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = true;
            source.clip = Resources.Load<AudioClip>("Sounds/" + resource);
            source.spatialBlend = .6f;
            source.minDistance = 3f;
            source.maxDistance = 60f;
            source.rolloffMode = AudioRolloffMode.Linear;
            return source;
        }

        private void UpdateMotionSound(AudioSource source, bool moving, float fade)
        {
            if (source == null) return;
            // Stopping rather than pausing means a later Play starts the clip from the beginning.
            if (!moving)
            {
                source.Stop();
                return;
            }
            // The volume follows the game's master and effects levels, with 0.5 used when no
            // GameAudio is present, then scaled by 0.7 and the fade.
            source.volume = (_audio != null ? _audio.MasterVolume * _audio.EffectsVolume : .5f) * .7f * fade;
            if (!Application.isPlaying || source.clip == null) return;
            // UnPause resumes a source paused by Tick; Play restarts only looping sources, so a
            // finished one-shot lid sound stays silent.
            source.UnPause();
            if (source.loop && !source.isPlaying) source.Play();
        }

        private void StopMotionSounds()
        {
            _liftSound?.Stop();
            _lidSound?.Stop();
        }

        private void OnDisable() => StopMotionSounds();

        private void ApplyPose()
        {
            // SmoothStep eases the hatch slide over the first 1.5 s; each hatch moves from ±0.67
            // to ±2.09 along x, clearing the opening.
            var slide = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_reveal / 1.5f));
            _leftHatch.localPosition = new Vector3(-.67f - slide * 1.42f, .07f, 0f);
            _rightHatch.localPosition = new Vector3(.67f + slide * 1.42f, .07f, 0f);

            // The podium rises from 2.25 below the frame to 0.12 above it over the remaining 2.5 s
            // of the reveal.
            var rise = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_reveal - 1.5f) / 2.5f));
            _podium.localPosition = new Vector3(0f, Mathf.Lerp(-2.25f, .12f, rise), 0f);
            // The lid pivot sits at the back edge, so rotating it 112° about x swings the glass
            // case up and back.
            _lid.localRotation = Quaternion.Euler(112f * Mathf.SmoothStep(0f, 1f, _lidOpening), 0f, 0f);
        }

        public string Prompt
        {
            get
            {
                if (!PresentationReady) return "Final coin podium rising — stand clear";
                if (_progress.FinalCoinStage == FinalCoinStage.Presented) return "E  •  Open the final coin lid";
                // Returns null at stages past Open, for example once the coin has been collected.
                if (_progress.FinalCoinStage != FinalCoinStage.Open) return null;
                if (!LidFullyOpen) return "Opening lid…";
                // Taking the coin needs one free carry slot; when carried coins are at capacity,
                // the prompt asks the player to bank first.
                return _progress.CarriedCoins < _progress.CarryCapacity
                    ? "E  •  Take the final coin" : "Bank your carried coins to make room";
            }
        }

        public void Interact()
        {
            // Nothing responds until the podium has fully risen. A successful lid open consumes
            // the press, so collecting needs a second press once the lid is fully open.
            if (!PresentationReady) return;
            if (_progress.OpenFinalCoinLid())
            {
                UpdateMotionSound(_lidSound, true, 1f);
                if (Application.isPlaying && _lidSound.clip != null) _lidSound.Play();
                return;
            }
            if (LidFullyOpen && _progress.CollectFinalCoin())
            {
                _audio?.PlayCollection(1, ToolId.Hands);
                _hud?.ShowPickup(1);
            }
        }

        private void Build()
        {
            // Runs only once, so repeated Initialize calls do not duplicate the geometry.
            if (_built) return;
            _built = true;
            var petrol = Material("Vault petrol steel", new Color(.075f, .19f, .20f), .65f);
            var recess = Material("Recess", new Color(.025f, .035f, .04f), .2f);
            var brass = Material("Final coin brass", new Color(.85f, .54f, .14f), .8f);
            var ivory = Material("Ivory enamel", new Color(.81f, .79f, .65f), .25f);

            Box(transform, "Hatch frame", Vector3.zero, new Vector3(3.1f, .1f, 2.7f), brass);
            Box(transform, "Dark hatch well", new Vector3(0f, .055f, 0f), new Vector3(2.84f, .015f, 2.44f), recess);
            _leftHatch = Box(transform, "Sliding floor lid left", Vector3.zero, new Vector3(1.33f, .1f, 2.4f), petrol);
            _rightHatch = Box(transform, "Sliding floor lid right", Vector3.zero, new Vector3(1.33f, .1f, 2.4f), petrol);
            // Boxes parented to a hatch inherit its scale, so the fastener and grip offsets and
            // sizes are fractions of the hatch box rather than world units.
            foreach (var h in new[] { _leftHatch, _rightHatch })
            {
                for (var z = -1; z <= 1; z += 2)
                    for (var x = -1; x <= 1; x += 2)
                        Box(h, "Panel fastener", new Vector3(x * .42f, .56f, z * .44f), new Vector3(.045f, .12f, .025f), brass);
                Box(h, "Panel grip", new Vector3(0f, .6f, 0f), new Vector3(.36f, .14f, .035f), recess);
            }

            // This empty transform is what ApplyPose raises; everything parented to it (lid, coin,
            // light, collider) rises with it.
            _podium = Child(transform, "Hydraulic contraption");
            Box(_podium, "Lift base", new Vector3(0f, .07f, 0f), new Vector3(2.15f, .14f, 1.85f), petrol);
            for (var x = -1; x <= 1; x += 2)
            {
                Box(_podium, "Hydraulic ram", new Vector3(x * .72f, .55f, 0f), new Vector3(.13f, .95f, .13f), brass);
                Box(_podium, "Ram housing", new Vector3(x * .72f, .25f, 0f), new Vector3(.23f, .46f, .23f), recess);
            }
            Box(_podium, "Podium pedestal", new Vector3(0f, .55f, 0f), new Vector3(1.16f, .96f, 1.06f), ivory);
            Box(_podium, "Brass display rim", new Vector3(0, 1.07f, 0), new Vector3(1.82f, .12f, 1.58f), brass);
            Box(_podium, "Dark display cushion", new Vector3(0, 1.145f, 0), new Vector3(1.6f, .045f, 1.36f), recess);
            Box(_podium, "Coin display stand", new Vector3(0, 1.2f, 0), new Vector3(.34f, .075f, .25f), brass);

            _lid = Child(_podium, "Hinged display lid");
            // The lid's origin is its hinge at the back of the display (z 0.72). The panes below
            // extend toward −z, spanning 1.44 in depth, so the case hangs forward from the hinge.
            _lid.localPosition = new Vector3(0f, 1.14f, .72f);
            var glass = Material("Display glass", new Color(.42f, .82f, .86f, .11f), .05f);
            // Switches this URP Lit material to alpha-blended transparency: transparent surface,
            // no depth writes, source-alpha blending, and the transparent render queue. The 0.11
            // alpha in the base color leaves only a faint tint.
            glass.SetFloat("_Surface", 1f);
            glass.SetFloat("_ZWrite", 0f);
            glass.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
            glass.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
            glass.SetFloat("_Smoothness", .92f);
            glass.SetOverrideTag("RenderType", "Transparent");
            glass.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            glass.renderQueue = (int)RenderQueue.Transparent;
            GlassPane(_lid, "Glass front", new Vector3(0f, .41f, -1.422f), new Vector3(1.66f, .8f, .035f), glass);
            GlassPane(_lid, "Glass back", new Vector3(0f, .41f, -.018f), new Vector3(1.66f, .8f, .035f), glass);
            GlassPane(_lid, "Glass left", new Vector3(-.832f, .41f, -.72f), new Vector3(.035f, .8f, 1.44f), glass);
            GlassPane(_lid, "Glass right", new Vector3(.832f, .41f, -.72f), new Vector3(.035f, .8f, 1.44f), glass);
            GlassPane(_lid, "Glass roof", new Vector3(0f, .812f, -.72f), new Vector3(1.7f, .035f, 1.44f), glass);
            foreach (var x in new[] { -1, 1 })
                foreach (var y in new[] { -1, 1 })
                    Box(_lid, "Lid corner", new Vector3(x * .86f, .4f, -.72f + y * .72f), new Vector3(.05f, .84f, .05f), brass);
            foreach (var y in new[] { -1, 1 })
                Box(_lid, "Lid top rail", new Vector3(0f, .835f, -.72f + y * .75f), new Vector3(1.82f, .065f, .055f), petrol);
            foreach (var x in new[] { -1, 1 })
                Box(_lid, "Lid top rail", new Vector3(x * .885f, .835f, -.72f), new Vector3(.055f, .065f, 1.55f), petrol);
            Box(_lid, "Lid handle", new Vector3(0, .35f, -1.49f), new Vector3(.44f, .07f, .08f), brass);

            _coin = Child(_podium, "The millionth coin");
            _coin.localPosition = new Vector3(0f, 1.55f, 0f);
            BuildCoin(brass);

            var lightTransform = Child(_podium, "Final coin spotlight");
            lightTransform.localPosition = new Vector3(0f, 2.3f, -.35f);
            _light = lightTransform.gameObject.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = new Color(1f, .76f, .35f);
            _light.intensity = 3f;
            _light.range = 7f;
            _light.shadows = LightShadows.None;

            // One collider on the podium stands in for all the decorative boxes, whose own
            // colliders are disabled, and it rises with the podium.
            var collider = _podium.gameObject.AddComponent<BoxCollider>();
            collider.center = new Vector3(0f, 1.12f, 0f);
            collider.size = new Vector3(1.9f, 2.15f, 1.65f);
        }

        private void BuildCoin(Material fallback)
        {
            var model = Resources.Load<GameObject>("Meshes/lastcoin/source/Coin_LP1");
            // If the mesh resource is missing, a 0.4 cube stands in for the coin and an error is
            // logged.
            if (model == null)
            {
                Box(_coin, "Missing coin fallback", Vector3.zero, Vector3.one * .4f, fallback);
                Debug.LogError("Final coin resource mesh is missing.");
                return;
            }
            var instance = Instantiate(model, _coin, false);
            instance.name = "Coin_LP1 — final coin mesh";
            var renderers = instance.GetComponentsInChildren<Renderer>();
            var modelBounds = new Bounds();
            var hasBounds = false;
            // Merges the world-space bounds of every renderer in the mesh.
            foreach (var renderer in renderers)
            {
                if (!hasBounds)
                {
                    modelBounds = renderer.bounds;
                    hasBounds = true;
                }
                else modelBounds.Encapsulate(renderer.bounds);
            }
            var meshSize = modelBounds.size;
            // Turns the thinnest axis toward z so the coin stands on edge facing along z, where
            // the y spin in ShowCurse shows its face. A thin y is rotated 90° about x, a thin x
            // 90° about y, and a thin z is left as is.
            var axisAlign = meshSize.y <= meshSize.x && meshSize.y <= meshSize.z
                ? Quaternion.Euler(90f, 0f, 0f)
                : meshSize.x <= meshSize.z ? Quaternion.Euler(0f, 90f, 0f)
                : Quaternion.identity;
            instance.transform.localRotation = axisAlign * instance.transform.localRotation;
            const float targetSize = .67f;
            // Scales the largest dimension to 0.67, so a 2-unit mesh is scaled by 0.335; the 0.001
            // floor keeps a zero-size bound from dividing by zero.
            var largest = Mathf.Max(.001f, meshSize.x, meshSize.y, meshSize.z);
            instance.transform.localScale *= targetSize / largest;
            // Bounds are measured again after the rotation and scale so the mesh's visual center
            // can be moved onto the _coin anchor.
            modelBounds = renderers[0].bounds;
            foreach (var renderer in renderers) modelBounds.Encapsulate(renderer.bounds);
            instance.transform.position += _coin.position - modelBounds.center;

            var coinMaterial = Material("Final coin textured gold", Color.white, .88f);
            coinMaterial.SetTexture("_BaseMap", Resources.Load<Texture2D>("Meshes/lastcoin/textures/Coin_LP1_Gold_BaseColor"));
            coinMaterial.SetFloat("_Smoothness", .7f);
            foreach (var r in renderers) r.sharedMaterial = coinMaterial;
            // The coin is display-only; the podium's box collider handles contact.
            foreach (var collider in instance.GetComponentsInChildren<Collider>()) collider.enabled = false;
        }

        private Material Material(string label, Color color, float metal)
        {
            // Every material uses the URP Lit shader with smoothness 0.5 unless the caller
            // overrides it.
            var shader = Shader.Find("Universal Render Pipeline/Lit");
            var material = new Material(shader) { name = label };
            material.SetColor("_BaseColor", color);
            material.SetFloat("_Metallic", metal);
            material.SetFloat("_Smoothness", .5f);
            _materials.Add(material);
            return material;
        }

        private static Transform Child(Transform parent, string label)
        {
            var child = new GameObject(label);
            child.transform.SetParent(parent, false);
            return child.transform;
        }

        private static Transform Box(Transform parent, string label, Vector3 position,
            Vector3 scale, Material material)
        {
            // Cube primitives come with a collider, which is disabled so the decorative parts do
            // not collide.
            var box = GameObject.CreatePrimitive(PrimitiveType.Cube);
            box.name = label;
            box.transform.SetParent(parent, false);
            box.transform.localPosition = position;
            box.transform.localScale = scale;
            box.GetComponent<Renderer>().sharedMaterial = material;
            box.GetComponent<Collider>().enabled = false;
            return box.transform;
        }

        private static Transform GlassPane(Transform parent, string label, Vector3 position,
            Vector3 scale, Material material)
        {
            var pane = Box(parent, label, position, scale, material);
            var renderer = pane.GetComponent<Renderer>();
            // Glass panes neither cast nor receive shadows.
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return pane;
        }

        private void OnDestroy()
        {
            if (_progress != null)
            {
                _progress.ProgressChanged -= Sync;
                _progress.RunRestored -= RestorePose;
            }
            // Destroy is not allowed outside play mode, so materials made while editing are
            // released with DestroyImmediate.
            foreach (var material in _materials)
                if (Application.isPlaying) Destroy(material);
                else DestroyImmediate(material);
        }
    }
}
