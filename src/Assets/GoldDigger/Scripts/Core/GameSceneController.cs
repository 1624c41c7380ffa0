/*
 * Wires the vault scene together at startup. It hides shop terminals, shop items and ranked
 * deposit spawns, initializes the coin pile and its renderers, then hands shared references to the
 * player, HUD, terminal, machine and elevator components found in the scene. The coin pile is
 * initialized first because later steps branch on whether it uses a granular pile. That choice
 * switches between surface-coin rendering and the granular-only ending, chute and salvage
 * components. After setup it listens to progress events to re-show deposit spawns as ranks unlock
 * and to submit completed runs, and it removes those listeners when destroyed.
 */
using UnityEngine;
using Unity.Entities;

namespace GoldDigger
{
    /// <summary>
    /// Single authored vault root. Assembles authored systems and performs light runtime scene queries
    /// because the inherited GameObject hierarchy can be edited directly in the scene.
    /// </summary>
    [DefaultExecutionOrder(-500)]
    public sealed class GameSceneController : MonoBehaviour
    {
        [Header("Authored scene references")]
        [SerializeField] private GameProgressManager progress;
        [SerializeField] private CoinFieldManager coinPile;
        [SerializeField] private SurfaceCoinRenderer surfaceCoins;
        [SerializeField] private CosmeticCoinPool flyingCoinPool;
        [SerializeField] private PhysicsCoinBurstPool physicsCoinPool;
        [SerializeField] private GameAudio audioManager;
        [SerializeField] private SaveManager saveManager;
        [SerializeField] private GoldDiggerHUD hud;
        [SerializeField] private Transform player;
        [SerializeField] private Camera playerCamera;
        [SerializeField] private FirstPersonController movement;
        [SerializeField] private ToolController tools;
        [SerializeField] private PlayerInteraction interaction;
        [SerializeField] private ShopTerminal shopTerminal;
        [SerializeField] private BuriedDiscovery shopDiscovery;
        [SerializeField] private ThrowableObject[] throwables;
        /// <summary>
        /// Set by the first InitializeScene call so that later calls, including the one from Awake,
        /// return at once.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// Every DepositMachine found at startup, inactive ones included, kept so that their spawn
        /// roots can be toggled when progress changes.
        /// </summary>
        private DepositMachine[] _depositMachines;

        [Header("Playtesting")]
        [SerializeField, Tooltip("When playing this scene directly in the editor, start fresh with 1,000 Proficiencies points and normal starting stats. Test sessions neither load nor overwrite the normal save. Main-menu launches use normal saves and the saved skill-tree version.")]
        private bool testingLoadout;

        /// <summary>
        /// An alternative to the serialized references. It only stores them, so it must run before
        /// InitializeScene, which reads these fields.
        /// </summary>
        public void Configure(
            GameProgressManager gameProgress, CoinFieldManager field, SurfaceCoinRenderer visibleCoins, CosmeticCoinPool flyingPool,
            PhysicsCoinBurstPool physicsPool, GameAudio gameAudio, SaveManager saves, GoldDiggerHUD gameHud,
            Transform playerRoot, Camera camera, FirstPersonController playerMovement, ToolController toolController,
            PlayerInteraction playerInteraction, ShopTerminal terminal, BuriedDiscovery discovery, ThrowableObject[] throwableObjects)
        {
            (progress, coinPile, surfaceCoins, flyingCoinPool, physicsCoinPool) = (gameProgress, field, visibleCoins, flyingPool, physicsPool);
            (audioManager, saveManager, hud, player, playerCamera) = (gameAudio, saves, gameHud, playerRoot, camera);
            (movement, tools, interaction, shopTerminal, shopDiscovery, throwables) =
                (playerMovement, toolController, playerInteraction, terminal, discovery, throwableObjects);
        }
        /// <summary>
        /// DefaultExecutionOrder(-500) makes this Awake run ahead of scripts with the default
        /// order, and the guard in InitializeScene lets another caller run setup earlier without it
        /// repeating.
        /// </summary>
        private void Awake() => InitializeScene();

        public void InitializeScene()
        {
            if (_initialized) return;
            _initialized = true;
            // FindObjectsInactive.Include finds inactive objects too, so every shop terminal and
            // display item starts deactivated.
            foreach (var terminal in Object.FindObjectsByType<ShopTerminal>(FindObjectsInactive.Include))
                terminal.gameObject.SetActive(false);
            foreach (var item in Object.FindObjectsByType<ShopDisplayItem>(FindObjectsInactive.Include))
                item.gameObject.SetActive(false);
            _depositMachines = Object.FindObjectsByType<DepositMachine>(FindObjectsInactive.Include);
            foreach (var machine in _depositMachines)
                if (machine && machine.RequiredStationRank > 0) DepositSpawnRoot(machine).SetActive(false);

            coinPile.Initialize();
            // The surface renderer is only initialized and given the camera when the pile is not
            // granular.
            if (!coinPile.UsesGranularPile)
            {
                surfaceCoins.Initialize();
                surfaceCoins.SetViewCamera(playerCamera);
            }
            audioManager.Initialize(); flyingCoinPool.Initialize();
            // The physics pool receives one backend: the surface renderer for a non-granular pile,
            // or the granular pile otherwise, with null passed for the other.
            physicsCoinPool.Initialize(coinPile.UsesGranularPile ? null : surfaceCoins);
            physicsCoinPool.SetGranularPile(coinPile.UsesGranularPile ? coinPile.Granular : null);
            hud.Initialize(progress, coinPile, player, saveManager, audioManager);

            // If the player starts over the pile's column grid less than 0.15 above the sampled
            // surface, they are lifted to that height in pile-local space. For a surface at 4.0, a
            // player at 3.9 moves to 4.15, while a player at 4.2 stays where they are.
            var localSpawn = coinPile.transform.InverseTransformPoint(player.position);
            if (coinPile.TryGetColumn(player.position, out var ix, out var iz))
            {
                float surface = coinPile.SampleLocalSurface(localSpawn.x, localSpawn.z, out _);
                if (localSpawn.y < surface + 0.15f)
                    player.position = coinPile.transform.TransformPoint(new Vector3(localSpawn.x, surface + 0.15f, localSpawn.z));
            }
            movement.Initialize(playerCamera.transform, hud, audioManager, coinPile);
            tools.Initialize(playerCamera, coinPile, surfaceCoins, progress, flyingCoinPool, audioManager, hud);
            interaction.Initialize(playerCamera, hud);
            foreach (var terminal in Object.FindObjectsByType<ShopTerminal>())
                terminal.Initialize(progress, coinPile);
            UpgradeTerminal upgradeTerminal = null;
            // Every upgrade terminal is initialized, but only the first one found is handed to the
            // HUD, and the same holds for infrastructure terminals and cargo elevators below.
            foreach (var terminal in Object.FindObjectsByType<UpgradeTerminal>())
            {
                terminal.Initialize(progress); upgradeTerminal ??= terminal;
            }
            DepositMachine depositMachine = null;
            foreach (var machine in _depositMachines)
            {
                machine.Initialize(progress, player, hud);
                machine.SetFeedback(flyingCoinPool, audioManager, playerCamera.transform, coinPile);
                // The HUD gets the machine with the lowest required rank, with the first one found
                // winning ties. For ranks 2, 0 and 1 it picks the rank-0 machine.
                if (!depositMachine || machine.RequiredStationRank < depositMachine.RequiredStationRank)
                    depositMachine = machine;
            }
            InfrastructureTerminal infrastructureTerminal = null;
            foreach (var terminal in Object.FindObjectsByType<InfrastructureTerminal>())
            {
                terminal.Initialize(progress); infrastructureTerminal ??= terminal;
            }
            foreach (var visual in Object.FindObjectsByType<InfrastructureFeatureVisual>())
                visual.Initialize(progress);
            CargoElevator cargoElevator = null;
            foreach (var lift in Object.FindObjectsByType<CargoElevator>())
            {
                lift.Initialize(progress, player, hud, coinPile); cargoElevator ??= lift;
            }
            foreach (var discoveryObject in Object.FindObjectsByType<BuriedDiscovery>())
                discoveryObject.Initialize(coinPile, progress);
            hud.SetTools(tools);
            hud.SetUpgradeTerminal(upgradeTerminal);
            hud.SetDepositMachine(depositMachine);
            hud.SetInfrastructureTerminal(infrastructureTerminal);
            hud.SetCargoElevator(cargoElevator);
            // Null entries in the throwables array are skipped.
            if (throwables != null)
                foreach (var throwable in throwables) if (throwable) throwable.Initialize(coinPile, progress, physicsCoinPool, audioManager, hud);
            // The test loadout only stays on in the editor when the scene was not started through
            // GameNavigation.Play, which sets MenuRunActive.
            testingLoadout &= Application.isEditor && !GameNavigation.MenuRunActive;
            progress.SetTestingLoadout(testingLoadout);
            saveManager.Initialize(coinPile, progress, null);
            // The final sequence is created at runtime as a child of this object, so it is
            // destroyed along with it.
            var finalSequenceObject = new GameObject("Final coin vault hatch");
            finalSequenceObject.transform.SetParent(transform);
            var finalSequence = finalSequenceObject.AddComponent<FinalCoinSequence>();
            finalSequence.Initialize(progress, coinPile, null, hud, audioManager, player);
            // The curse ending, wall chutes and salvage automation are only added for a granular
            // pile, and they are all given its Granular model.
            if (coinPile.UsesGranularPile)
                finalSequenceObject.AddComponent<VaultCurseEnding>().Initialize(
                    progress, coinPile.Granular, finalSequence, playerCamera, player, hud, saveManager, audioManager);
            if (coinPile.UsesGranularPile)
            {
                var chuteObject = new GameObject("Automatic wall chutes");
                chuteObject.transform.SetParent(transform);
                chuteObject.AddComponent<PassiveWallChutes>().Initialize(
                    progress, coinPile.Granular, coinPile, flyingCoinPool, hud,
                    VaultLayerLayout.CreateHeights(), audioManager, playerCamera.transform);
                chuteObject.AddComponent<SalvageAutomation>().Initialize(
                    progress, coinPile.Granular, coinPile, player, hud, flyingCoinPool, audioManager);
            }
            // Subscribing and then calling once applies the current unlock state immediately
            // instead of waiting for the next change.
            progress.ProgressChanged += RefreshDepositMachineSpawns;
            RefreshDepositMachineSpawns();
            // A run that is already complete when setup reaches this point is submitted at once,
            // and later completions arrive through the event.
            progress.GameCompleted += SubmitSpeedrun;
            if (progress.IsComplete) SubmitSpeedrun();
            gameObject.AddComponent<GameAchievementTracker>().Initialize(progress);
            // The loadout flag is applied again after the save manager and the remaining
            // components have initialized, and outside freeplay the selected tool is set to bare
            // hands.
            if (testingLoadout) { progress.SetTestingLoadout(true); if (!progress.IsFreeplay) tools.Select(ToolId.Hands); }
            // Reuses a WorkshopFeedback already on the HUD object rather than adding a second one.
            var workshopFeedback = hud.GetComponent<WorkshopFeedback>();
            if (!workshopFeedback) workshopFeedback = hud.gameObject.AddComponent<WorkshopFeedback>();
            workshopFeedback.Initialize(playerCamera.transform);
            if (testingLoadout)
                hud.ShowNotification("TEST MODE · 1,000 Proficiencies points [Q] · Saving disabled", 5f);
        }

        /// <summary>
        /// Does nothing when SteamService has no instance.
        /// </summary>
        private void SubmitSpeedrun() => SteamService.Instance?.SubmitCompletedRun(progress);

        private void RefreshDepositMachineSpawns()
        {
            // Returns early if called before InitializeScene has found the machines, or once
            // progress has been destroyed.
            if (_depositMachines == null || !progress) return;
            foreach (var machine in _depositMachines)
            {
                // Rank-0 stations are never toggled here. Other stations are active exactly when
                // their rank is unlocked, and SetActive is only called when the state changes.
                if (!machine || machine.RequiredStationRank <= 0) continue;
                bool unlocked = progress.IsDepositStationUnlocked(machine.RequiredStationRank);
                var spawnRoot = DepositSpawnRoot(machine);
                if (spawnRoot.activeSelf != unlocked) spawnRoot.SetActive(unlocked);
            }
        }

        /// <summary>
        /// A machine's spawn root is its parent object when it has one, otherwise the machine
        /// itself, so hiding the root also hides any siblings under that parent.
        /// </summary>
        private static GameObject DepositSpawnRoot(DepositMachine machine) =>
            machine.transform.parent ? machine.transform.parent.gameObject : machine.gameObject;

        private void OnDestroy()
        {
            // If progress is already destroyed there is nothing to unsubscribe from.
            if (!progress) return;
            progress.ProgressChanged -= RefreshDepositMachineSpawns;
            progress.GameCompleted -= SubmitSpeedrun;
        }
    }
}
