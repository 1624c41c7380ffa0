/*
 * Drives the first-person tool model, what the player can interact with, and a shared physics
 * query helper. HeldToolDisplay enables the visual that matches the selected tool and poses it.
 * Each LateUpdate it layers walk bob, an equip dip, a scoop kick and a charge tilt onto a captured
 * rest rotation. PlayerInteraction casts from the camera every Update and checks the nearest hit
 * against a fixed priority list. It sets the HUD prompt, acts on Interact, and carries and throws
 * a gold bar. PlayerWorldRaycast returns the nearest usable hit, skipping the player's own
 * colliders and, on request, fixtures or coins, and widens pickup casts with a sphere to catch
 * coins.
 */
using Unity.Entities;
using UnityEngine;
using Random = UnityEngine.Random;

namespace GoldDigger
{
    public sealed class HeldToolDisplay : MonoBehaviour
    {
        [SerializeField] private GameObject shovelVisual;
        [SerializeField] private GameObject magnetVisual;
        [SerializeField] private GameObject vacuumVisual;
        /// <summary>
        /// Tool art beyond the three built-in visuals. Show matches entries by their tool field,
        /// and ApplyHeldPoses poses each entry by that same field.
        /// </summary>
        [SerializeField] private AdditionalVisual[] additionalVisuals = System.Array.Empty<AdditionalVisual>();
        /// <summary>
        /// LateUpdate composes every motion offset onto this, so it must be captured while the
        /// transform is still at rest.
        /// </summary>
        private Quaternion _restRotation;
        /// <summary>
        /// Base magnet scale; Show multiplies it by .32 for TinyMagnet so switching tools back and
        /// forth never compounds the shrink.
        /// </summary>
        private Vector3 _magnetScale;
        private Transform _playerRoot;
        private Vector3 _lastPosition;
        /// <summary>
        /// Phase of the bob sine wave, advanced 3.5 radians per metre of horizontal travel.
        /// </summary>
        private float _stride;
        /// <summary>
        /// Smoothed 0..1 speed fraction where 6 m/s counts as full motion.
        /// </summary>
        private float _motionWeight;
        /// <summary>
        /// Pitch dip in degrees, set to 9 on each tool change and decayed to zero in LateUpdate.
        /// </summary>
        private float _equipOffset;
        private float _scoopKick;
        /// <summary>
        /// Backward tilt in degrees that follows the power-scoop charge while the shovel is shown.
        /// </summary>
        private float _chargePose;
        private bool _resourceMeshesLoaded;

        [System.Serializable]
        public struct AdditionalVisual
        {
            public ToolId tool;
            public GameObject visual;
        }

        public void ConfigureAdditional(AdditionalVisual[] visuals)
        {
            additionalVisuals = visuals;
            ApplyHeldPoses();
            // An invalid id defeats Show's early return, so Show(Hands) re-evaluates every visual
            // against the new array.
            _shownTool = (ToolId)(-1);
            Show(ToolId.Hands);
        }
        /// <summary>
        /// The kick is applied only when no authored art is active; LateUpdate eases it back to
        /// zero.
        /// </summary>
        public void PlayScoop() { if (ActiveArt == null) _scoopKick = 18f; }
        public AuthoredToolVisual ActiveArt { get; private set; }
        /// <summary>
        /// Prefers the authored art's intake. For either magnet tool it falls back to the magnet's
        /// "Intake" child, or to the magnet root if that child is absent. Otherwise it is null.
        /// </summary>
        public Transform ActiveIntake => ActiveArt != null && ActiveArt.Intake != null ? ActiveArt.Intake :
            (_shownTool == ToolId.Magnet || _shownTool == ToolId.TinyMagnet) && magnetVisual != null ?
            (magnetVisual.transform.Find("Intake") ?? magnetVisual.transform) : null;
        public void AimActiveTool(Vector3 target)
        {
            // Only the three gun tools with authored art and an intake are aimed.
            if (ActiveArt == null || ActiveArt.Intake == null || _shownTool != ToolId.CoinRailgun && _shownTool != ToolId.CoinShotgun && _shownTool != ToolId.PrismRail) return;
            // Each pass turns the art so its back axis points from the intake toward the target.
            // The intake sits away from the pivot, so each turn moves it, and repeating the turn
            // brings the aim closer.
            for (int step = 0; step < 3; step++)
            {
                Vector3 direction = target - ActiveArt.Intake.position;
                // Stops within about 3 cm (√.001) of the target, where normalizing the direction
                // would be unstable.
                if (direction.sqrMagnitude < .001f) return;
                ActiveArt.transform.rotation = Quaternion.FromToRotation(-ActiveArt.transform.forward, direction.normalized) * ActiveArt.transform.rotation;
            }
        }

        public GameObject ShovelVisual => shovelVisual;
        public GameObject MagnetVisual => magnetVisual;
        public GameObject VacuumVisual => vacuumVisual;
        public const string ResourceShovelPath = "Meshes/Shovel/source/shovel";
        public const string ResourceMagnetPath = "Meshes/stylised_magnet/scene";
        public void UseResourceMeshes()
        {
            // Runs once. Both meshes are loaded before anything is hidden, so a missing mesh
            // throws while the old visuals are still shown.
            if (_resourceMeshesLoaded) return;
            GameObject shovel = CreateResourceTool(ResourceShovelPath, "Resource shovel", 1.45f);
            GameObject magnet = CreateResourceTool(ResourceMagnetPath, "Resource magnet", .58f);
            if (shovelVisual != null) shovelVisual.SetActive(false);
            if (magnetVisual != null) magnetVisual.SetActive(false);
            foreach (AdditionalVisual additional in additionalVisuals) if (additional.visual != null) additional.visual.SetActive(false);
            shovelVisual = shovel;
            magnetVisual = magnet;
            // Refreshed so Show's TinyMagnet shrink is based on the new mesh's scale.
            _magnetScale = magnet.transform.localScale;
            _resourceMeshesLoaded = true;
            ApplyHeldPoses();
            _shownTool = (ToolId)(-1);
            Show(ToolId.Hands);
        }

        /// <summary>
        /// Builds an inactive holder with the prefab inside it. The combined renderer bounds are
        /// measured in holder space, then the model is scaled so its longest side equals length and
        /// its centre sits on the holder origin.
        /// </summary>
        private GameObject CreateResourceTool(string path, string label, float length)
        {
            GameObject prefab = Resources.Load<GameObject>(path);
            if (prefab == null) throw new System.InvalidOperationException("Missing supplied tool mesh: Resources/" + path);
            GameObject holder = new GameObject(label);
            holder.transform.SetParent(transform, false);
            GameObject model = Instantiate(prefab, holder.transform, false);
            model.name = "Supplied mesh";
            Bounds localBounds = default;
            bool initialized = false;
            foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                Bounds bounds = renderer.localBounds;
                for (int corner = 0; corner < 8; corner++)
                {
                    // The three low bits of corner pick the sign on each axis; corner 5 (binary
                    // 101) gives +x, −y, +z.
                    Vector3 point = bounds.center + Vector3.Scale(bounds.extents, new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                    // Passing through world space folds each renderer's own transform into the
                    // holder-space bounds.
                    point = holder.transform.InverseTransformPoint(renderer.transform.TransformPoint(point));
                    if (!initialized) { localBounds = new Bounds(point, Vector3.zero); initialized = true; }
                    else localBounds.Encapsulate(point);
                }
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            // Example: a longest side of 2.9 and a length of 1.45 give a scale of .5. The .001
            // floor avoids dividing by a zero size.
            float scale = length / Mathf.Max(.001f, Mathf.Max(localBounds.size.x, localBounds.size.y, localBounds.size.z));
            // After this shift and scale, any holder-space point x lands at scale·(x − centre), so
            // the bounds centre ends up at the holder origin.
            model.transform.localPosition = (model.transform.localPosition - localBounds.center) * scale;
            model.transform.localScale *= scale;
            if (path == ResourceMagnetPath)
            {
                GameObject intake = new GameObject("Intake");
                intake.transform.SetParent(holder.transform, false);
                // Places the intake 1.2 cm above the top of the scaled magnet.
                intake.transform.localPosition = new Vector3(0f, localBounds.extents.y * scale + .012f, 0f);
            }
            // Disabling the colliders keeps the held mesh out of all physics.
            foreach (Collider collider in model.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
            holder.SetActive(false);
            return holder;
        }

        /// <summary>
        /// Replaces the three built-in visuals and recaptures the rest rotation after reposing.
        /// </summary>
        public void Configure(GameObject shovel, GameObject magnet, GameObject vacuum)
        {
            shovelVisual = shovel;
            magnetVisual = magnet;
            vacuumVisual = vacuum;
            ApplyHeldPoses();
            _restRotation = transform.localRotation;
            Show(ToolId.Hands);
        }

        private void Awake()
        {
            ApplyHeldPoses();
            _restRotation = transform.localRotation;
            FirstPersonController controller = GetComponentInParent<FirstPersonController>();
            // Falls back to the hierarchy root when no FirstPersonController is found among the
            // parents.
            _playerRoot = controller != null ? controller.transform : transform.root;
            // Seeding the position keeps the first LateUpdate from reading a jump as movement.
            _lastPosition = _playerRoot.position;
            if (magnetVisual != null) _magnetScale = magnetVisual.transform.localScale;
        }

        private void OnEnable() => ApplyHeldPoses();

        /// <summary>
        /// Gives every visual a fixed local offset. Additional visuals first get a default pose.
        /// Those carrying AuthoredToolVisual then get a per-tool pose and an absolute scale, so
        /// calling this again gives the same result.
        /// </summary>
        public void ApplyHeldPoses()
        {
            SetPose(shovelVisual, new Vector3(.06f, -.15f, .67f), new Vector3(-70.4f, -31.9f, 35f));
            SetPose(magnetVisual, new Vector3(.34f, -.28f, .72f), new Vector3(65f, -18f, -8f));
            SetPose(vacuumVisual, new Vector3(.34f, -.28f, .78f), new Vector3(-115f, -25f, -25f));
            foreach (AdditionalVisual additional in additionalVisuals)
            {
                SetPose(additional.visual, new Vector3(.34f, -.28f, .78f), new Vector3(-8f, 164f, 0f));
                if (additional.visual == null || additional.visual.GetComponent<AuthoredToolVisual>() == null) continue;
                // The first matching branch wins, and any tool not listed takes the final else
                // pose.
                if (additional.tool == ToolId.Cyclone) SetPose(additional.visual, new Vector3(.28f, -.39f, .61f), new Vector3(8f, -20f, 0f));
                else if (additional.tool == ToolId.DrillVac) SetPose(additional.visual, new Vector3(.34f, -.17f, .68f), new Vector3(0f, -20f, -8f));
                else if (additional.tool == ToolId.Shovel) SetPose(additional.visual, new Vector3(.27f, -.24f, .62f), new Vector3(88f, 164f, -8f));
                else if (additional.tool == ToolId.CoinRake) SetPose(additional.visual, new Vector3(.27f, -.30f, .64f), new Vector3(-110f, -16f, -8f));
                else if (additional.tool == ToolId.GravityAnchor) SetPose(additional.visual, new Vector3(.27f, -.36f, .50f), new Vector3(-8f, 164f, 0f));
                else if (additional.tool == ToolId.TeslaFork || additional.tool == ToolId.VacuumGrenade) SetPose(additional.visual, new Vector3(.25f, -.34f, .42f), new Vector3(-4f, -20f, -8f));
                else if (additional.tool == ToolId.PrismRail || additional.tool == ToolId.CoinRailgun ||
                         additional.tool == ToolId.CoinShotgun || additional.tool == ToolId.Vortex ||
                         additional.tool == ToolId.Singularity || additional.tool == ToolId.GravityAnchor)
                    SetPose(additional.visual, new Vector3(.27f, -.28f, .58f), new Vector3(-8f, 164f, 0f));
                else if (additional.tool == ToolId.Vacuum) SetPose(additional.visual, new Vector3(.27f, -.34f, .64f), new Vector3(-4f, 178f, 0f));
                else if (additional.tool == ToolId.Magnet || additional.tool == ToolId.TinyMagnet) SetPose(additional.visual, new Vector3(.26f, -.29f, .54f), new Vector3(10f, 164f, 0f));
                else SetPose(additional.visual, new Vector3(.28f, -.27f, .59f), new Vector3(-4f, -20f, -8f));
                // The scale is .53 for DrillVac and .44 for everything else, then overridden to
                // .32 for TinyMagnet and .62 for Shovel and CoinRake.
                additional.visual.transform.localScale = Vector3.one * (additional.tool == ToolId.DrillVac ? .53f : .44f);
                if (additional.tool == ToolId.TinyMagnet) additional.visual.transform.localScale = Vector3.one * .32f;
                if (additional.tool == ToolId.Shovel || additional.tool == ToolId.CoinRake) additional.visual.transform.localScale = Vector3.one * .62f;
            }
        }

        private static void SetPose(GameObject visual, Vector3 position, Vector3 euler)
        {
            if (visual == null) return;
            visual.transform.SetLocalPositionAndRotation(position, Quaternion.Euler(euler));
        }

        private ToolId _shownTool = (ToolId)(-1);

        /// <summary>
        /// Shovel and Magnet always use the built-in visuals and hide every additional one. Any
        /// other tool uses a matching additional visual if one exists, and otherwise falls back to
        /// a built-in one. Example: Vacuum with an authored Vacuum entry hides vacuumVisual and
        /// shows the entry.
        /// </summary>
        public void Show(ToolId tool)
        {
            // Repeating the same tool does not restart the equip dip.
            if (_shownTool == tool) return;
            _shownTool = tool;
            _equipOffset = 9f;
            _scoopKick = 0f;
            ActiveArt = null;
            bool principal = tool == ToolId.Shovel || tool == ToolId.Magnet;
            bool additional = !principal && System.Array.Exists(additionalVisuals,
                visual => visual.tool == tool && visual.visual != null);
            if (shovelVisual != null) shovelVisual.SetActive(!additional && tool == ToolId.Shovel);
            if (magnetVisual != null)
            {
                // Captures the base scale here if Awake found no magnet.
                if (_magnetScale == Vector3.zero) _magnetScale = magnetVisual.transform.localScale;
                magnetVisual.transform.localScale = _magnetScale * (tool == ToolId.TinyMagnet ? .32f : 1f);
                magnetVisual.SetActive(!additional && (tool == ToolId.Magnet || tool == ToolId.TinyMagnet));
            }
            if (vacuumVisual != null) vacuumVisual.SetActive(!additional && tool == ToolId.Vacuum);
            foreach (AdditionalVisual visual in additionalVisuals)
            {
                if (visual.visual != null)
                {
                    visual.visual.SetActive(!principal && visual.tool == tool);
                    // ActiveArt is null when the visual lacks AuthoredToolVisual. If several
                    // entries share the tool, the last one wins.
                    if (!principal && visual.tool == tool) ActiveArt = visual.visual.GetComponent<AuthoredToolVisual>();
                }
            }
        }

        /// <summary>
        /// Measures the player's horizontal displacement each frame. A paused frame (deltaTime 0)
        /// changes nothing.
        /// </summary>
        private void LateUpdate()
        {
            if (_playerRoot == null || Time.deltaTime <= 0f) return;
            Vector3 delta = _playerRoot.position - _lastPosition;
            _lastPosition = _playerRoot.position;
            delta.y = 0f;
            // The .3 m per-frame cap keeps teleports from producing a huge bob.
            float distance = Mathf.Min(delta.magnitude, .3f);
            // The blend is frame-rate independent; at 60 fps it is 1 − e^−0.2 ≈ .18.
            float blend = 1f - Mathf.Exp(-12f * Time.deltaTime);
            // Example: moving .05 m in 1/60 s is 3 m/s, which gives a target weight of .5.
            _motionWeight = Mathf.Lerp(_motionWeight, Mathf.Clamp01((distance / Time.deltaTime) / 6f), blend);
            _stride += distance * 3.5f;
            _equipOffset = Mathf.Lerp(_equipOffset, 0f, blend);
            _scoopKick = Mathf.Lerp(_scoopKick, 0f, blend);
            float bob = Mathf.Sin(_stride) * .85f * _motionWeight;
            // The bob pitches up to .85° and adds .4 of that as yaw and −.35 of it as roll. With
            // ToolMotion off the rest rotation is used unchanged.
            transform.localRotation = PresentationSettings.ToolMotion
                ? _restRotation * Quaternion.Euler(bob + _equipOffset + _scoopKick - _chargePose, bob * .4f, -bob * .35f)
                : _restRotation;
            ToolController controller = _playerRoot.GetComponent<ToolController>();
            // Moves toward charge × 25° at 100°/s while the shovel is shown. It is computed after
            // the rotation is written, so it shows the next frame.
            _chargePose = Mathf.MoveTowards(_chargePose, _shownTool == ToolId.Shovel ? (controller?.PowerScoopCharge ?? 0f) * 25f : 0f, Time.deltaTime * 100f);
            controller?.AimHeldGun();
        }
    }

    public sealed class PlayerInteraction : MonoBehaviour
    {
        private Camera _camera;
        private GoldDiggerHUD _hud;
        private ThrowableObject _heldObject;
        /// <summary>
        /// Deposit currently told that Interact is held. It must be released whenever the player
        /// looks away, loses focus or is disabled.
        /// </summary>
        private DepositMachine _heldDeposit;
        private readonly PlayerWorldRaycast _worldRay = new PlayerWorldRaycast();

        public void Initialize(Camera playerCamera, GoldDiggerHUD hud)
        {
            _camera = playerCamera;
            _hud = hud;
        }

        private void Update()
        {
            if (_camera == null || _hud == null) { ReleaseDeposit(); return; }
            // The prompt is cleared each frame, so only the branch reached below sets one.
            _hud.SetInteractionPrompt(null, null);
            if (_hud.BlocksGameplay || !Application.isFocused) { ReleaseDeposit(); return; }
            bool pressed = GameInput.Pressed("Interact");
            // Carrying a bar outranks any look target.
            if (_heldObject != null)
            {
                ReleaseDeposit();
                _hud.SetInteractionPrompt("E  •  Throw gold bar");
                if (pressed) ThrowHeldObject();
                return;
            }

            // A 3.5 m ray that includes triggers. Only the single nearest hit is tested, in order:
            // bar, finale, shop item, upgrade terminal, deposit, skills terminal, elevator, cargo
            // lift.
            if (_worldRay.Cast(transform, new Ray(_camera.transform.position, _camera.transform.forward), 3.5f, QueryTriggerInteraction.Collide, out RaycastHit hit)
                && hit.collider.TryGetComponent(out ThrowableObject throwable))
            {
                ReleaseDeposit();
                _hud.SetInteractionPrompt("E  •  Pick up gold bar");
                if (pressed) PickUp(throwable);
                return;
            }
            // When Cast fails, hit is default and its collider is null.
            if (hit.collider != null)
            {
                // Only the finale is searched among parents; every other check looks only at the
                // hit collider itself.
                FinalCoinSequence finale = hit.collider.GetComponentInParent<FinalCoinSequence>();
                if (finale != null)
                {
                    ReleaseDeposit(); _hud.SetInteractionPrompt(finale.Prompt);
                    if (pressed) finale.Interact(); return;
                }
            }
            if (hit.collider != null && hit.collider.TryGetComponent(out ShopDisplayItem item))
            {
                ReleaseDeposit(); _hud.SetInteractionPrompt(item.HoverPrompt); _hud.SetShopPreview(item);
                if (pressed) _hud.TryBuyTool(item); return;
            }
            if (hit.collider != null && hit.collider.TryGetComponent(out UpgradeTerminal upgrades))
            {
                ReleaseDeposit(); _hud.SetInteractionPrompt("E  •  Improve the vault");
                if (pressed) upgrades.Interact(_hud); return;
            }
            if (hit.collider != null && hit.collider.TryGetComponent(out DepositMachine deposit))
            {
                // Switching between deposits releases the previous one first.
                if (_heldDeposit != null && _heldDeposit != deposit) _heldDeposit.SetInteractionHeld(false);
                _heldDeposit = deposit;
                _hud.SetInteractionPrompt(deposit.IsUnlocked
                    ? GameProgressManager.Instance != null && GameProgressManager.Instance.FinalDeliveryWaitingForGold
                        ? "Recover the spilled gold before final delivery"
                        : "Deposit"
                    : "Hopper offline", deposit.IsUnlocked ? "E" : null);
                // Deposits respond to holding the key, not pressing it, and the held state is
                // refreshed every frame.
                deposit.SetInteractionHeld(GameInput.Held("Interact")); return;
            }
            if (hit.collider != null && hit.collider.TryGetComponent(out InfrastructureTerminal infrastructure))
            {
                ReleaseDeposit(); _hud.SetInteractionPrompt("E  •  Improve your skills");
                if (pressed) infrastructure.Interact(_hud); return;
            }
            if (hit.collider != null && hit.collider.TryGetComponent(out ElevatorControl elevator))
            {
                ReleaseDeposit(); _hud.SetInteractionPrompt(elevator.Prompt);
                if (pressed) elevator.Interact(); return;
            }
            if (hit.collider != null && hit.collider.TryGetComponent(out CargoElevator cargoLift))
            {
                ReleaseDeposit();
                _hud.SetInteractionPrompt(cargoLift.IsUnlocked
                    ? "E  •  Atlas cargo lift"
                    : "Lift offline  •  Learn Activate elevator in the proficiencies [Q]");
                if (pressed) cargoLift.Interact(); return;
            }
            ReleaseDeposit();
        }

        private void OnDisable()
        {
            ReleaseDeposit();
            if (_heldObject == null) return;
            // A bar carried at disable drops where it is, with no throw velocity.
            _heldObject.Body.isKinematic = false;
            _heldObject.Body.detectCollisions = true;
            _heldObject = null;
        }

        private void OnApplicationFocus(bool focused) { if (!focused) ReleaseDeposit(); }

        private void ReleaseDeposit()
        {
            if (_heldDeposit == null) return;
            _heldDeposit.SetInteractionHeld(false);
            _heldDeposit = null;
        }

        private void LateUpdate()
        {
            if (_heldObject == null || _camera == null) return;
            Transform cargo = _heldObject.transform;
            // Holds the bar 1.35 m ahead of and .18 m below the camera. Lerp clamps t, so below
            // about 18 fps the bar snaps straight to the target.
            Vector3 target = _camera.transform.position + _camera.transform.forward * 1.35f - _camera.transform.up * .18f;
            cargo.position = Vector3.Lerp(cargo.position, target, Time.deltaTime * 18f);
            cargo.rotation = Quaternion.Slerp(cargo.rotation, _camera.transform.rotation * Quaternion.Euler(18f, 25f, 8f), Time.deltaTime * 14f);
        }

        private void PickUp(ThrowableObject throwable)
        {
            _heldObject = throwable;
            // Kinematic and without collisions, so LateUpdate can move it freely.
            throwable.Body.isKinematic = true;
            throwable.Body.detectCollisions = false;
        }

        private void ThrowHeldObject()
        {
            ThrowableObject thrown = _heldObject;
            _heldObject = null;
            thrown.Body.isKinematic = false;
            thrown.Body.detectCollisions = true;
            // Launches at 10 m/s along the view plus 1.2 m/s upward, with random spin up to 8
            // rad/s.
            thrown.Body.linearVelocity = _camera.transform.forward * 10f + Vector3.up * 1.2f;
            thrown.Body.angularVelocity = Random.insideUnitSphere * 8f;
        }
    }
    public sealed class PlayerWorldRaycast
    {
        public const float PickupAssistRadius = .18f;
        /// <summary>
        /// Reused between calls and doubled whenever a cast fills it.
        /// </summary>
        private RaycastHit[] _hits = new RaycastHit[16];
        /// <summary>
        /// Tries an exact ray first. Otherwise a .18 m sphere runs no further than the exact hit,
        /// so an assisted coin can't sit behind what the ray struck. Example: a wall at 2 m and a
        /// coin .1 m off-axis at 1.5 m returns the coin.
        /// </summary>
        public bool CastPickup(Transform player, Ray ray, float distance, out RaycastHit hit)
        {
            bool exact = Cast(player, ray, distance, QueryTriggerInteraction.Ignore, out hit, pickupFixtures: true);
            if (exact && IsCoin(hit.collider)) return true;
            float assistedRange = exact ? Mathf.Min(distance, hit.distance) : distance;
            if (Cast(player, ray, assistedRange, QueryTriggerInteraction.Ignore, out RaycastHit assistedHit, PickupAssistRadius, true) &&
                IsCoin(assistedHit.collider) && Vector3.Distance(ray.origin, assistedHit.point) <= distance &&
                Vector3.Dot(assistedHit.point - ray.origin, ray.direction.normalized) <= assistedRange)
            { hit = assistedHit; return true; }
            return exact;
        }
        public static bool IsCoin(Collider collider) => collider.GetComponentInParent<CoinFieldManager>() != null ||
            collider.GetComponentInParent<GranularCoinPile>() != null ||
            collider.GetComponent<LooseCoinPickup>() != null ||
            collider.GetComponent<PhysicsBurstCoin>() != null;
        /// <summary>
        /// Pickup casts skip these, so the rays pass through machines, gates, railings and thin
        /// supports.
        /// </summary>
        public static bool IsPickupFixture(Collider collider) => collider.GetComponentInParent<DepositMachine>() != null ||
            collider.GetComponentInParent<BuriedDiscovery>() != null ||
            collider.GetComponentInParent<ShopTerminal>() != null ||
            collider.GetComponentInParent<CargoElevator>() != null ||
            collider.GetComponentInParent<ElevatorLandingGate>() != null ||
            IsOpenRailing(collider) || IsSteelSupport(collider);
        /// <summary>
        /// Only the listed support names count, and only when at most .9 m wide on both x and z.
        /// </summary>
        private static bool IsSteelSupport(Collider collider)
        {
            string name = collider.name;
            if (name != "Continuous gallery column" && name != "Continuous service column" &&
                name != "Continuous shaft frame" && name != "Column footing" &&
                name != "Concrete column footing" && name != "Masonry pier") return false;
            Vector3 size = collider.bounds.size;
            return size.x <= .9f && size.z <= .9f;
        }
        public static bool IsOpenRailing(Collider collider)
        {
            Vector3 visibleSize;
            if (collider is BoxCollider box)
            {
                // For boxes, the size times lossy scale avoids the growth that rotation adds to
                // the world bounds.
                visibleSize = Vector3.Scale(box.size, collider.transform.lossyScale);
            }
            else visibleSize = collider.bounds.size;
            // Anything thicker than .35 m on every axis is rejected before the name search up the
            // hierarchy.
            if (Mathf.Min(Mathf.Abs(visibleSize.x), Mathf.Abs(visibleSize.y), Mathf.Abs(visibleSize.z)) > .35f) return false;
            for (Transform current = collider.transform; current != null; current = current.parent)
                if (current.name.IndexOf("rail", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                    current.name.IndexOf("baluster", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                    current.name == "Gallery post") return true;
            return false;
        }
        public bool CastCoinBlocker(Transform player, Ray ray, float distance, out RaycastHit hit) =>
            Cast(player, ray, distance, QueryTriggerInteraction.Ignore, out hit, pickupFixtures: true, ignoreCoins: true);
        /// <summary>
        /// Collects every hit, then keeps the nearest one that passes the filters; a sphere is cast
        /// when radius &gt; 0.
        /// </summary>
        public bool Cast(Transform player, Ray ray, float distance, QueryTriggerInteraction triggers, out RaycastHit hit, float radius = 0f, bool pickupFixtures = false, bool ignoreCoins = false)
        {
            PhysicsScene scene = player.gameObject.scene.GetPhysicsScene();
            int count;
            // A full buffer may mean hits were dropped, so the buffer doubles (16, 32, 64…) and
            // the cast repeats.
            while ((count = radius > 0f
                ? scene.SphereCast(ray.origin, radius, ray.direction, _hits, distance, Physics.DefaultRaycastLayers, triggers)
                : scene.Raycast(ray.origin, ray.direction, _hits, distance, Physics.DefaultRaycastLayers, triggers)) == _hits.Length)
                System.Array.Resize(ref _hits, _hits.Length * 2);
            hit = default; float nearest = float.PositiveInfinity;
            for (int index = 0; index < count; index++)
            {
                RaycastHit candidate = _hits[index];
                // IsChildOf skips the player's own colliders, and any hit farther than the current
                // best is skipped too.
                if (candidate.collider == null || candidate.collider.transform.IsChildOf(player) || candidate.distance >= nearest) continue;
                if (pickupFixtures && IsPickupFixture(candidate.collider)) continue;
                if (ignoreCoins && IsCoin(candidate.collider)) continue;
                nearest = candidate.distance; hit = candidate;
            }
            return hit.collider != null;
        }
    }
}
