/*
 * Runs a prototype coin-digging round. Start wires the pile, progress, HUD, movement, audio and
 * each landing's deposit machine, then, outside benchmark mode, loads the save and adds the vault
 * ending, wall chutes and salvage automation. Each Update reads input and casts one camera ray: a
 * hatch, shop board or deposit machine takes priority, and otherwise held clicks become Collect
 * calls that reserve carry space, extract coins and commit what was removed. Landing discovery is
 * polled into _discovered, which Save and Load persist with progress and the pile's coin state,
 * and OnGUI draws from the same fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GoldDigger
{
    /// <summary>
    /// Prototype-only root. It completely replaces the production ramp scene.
    /// A million particles form one pile; landings expose whole layers and
    /// the bounded tools carve/apply exact material volume.
    /// </summary>
    public sealed class GranularPrototypeGame : MonoBehaviour
    {
        public GranularCoinPile pile;
        public GameProgressManager progress;
        public FirstPersonController movement;
        public Camera view;
        public HeldToolDisplay held;
        public CosmeticCoinPool flights;
        public GameAudio audioManager;
        public GranularLanding[] landings;
        public Vector3 home = new Vector3(0f, 0.65f, 3.5f);
        /// <summary>
        /// Highest floor index found uncovered; Load recomputes it from _discovered and Update
        /// raises it as landings clear.
        /// </summary>
        public int DeepestDiscovered { get; private set; }
        public bool BenchmarkMode => _benchmark;

        ToolDefinition[] _tools;
        /// <summary>
        /// Pose buffer handed to pile.Extract; Collect launches one cosmetic coin flight for each
        /// pose left in it.
        /// </summary>
        readonly List<GranularCoinPose> _feedback = new List<GranularCoinPose>(24);
        /// <summary>
        /// One flag per floor index 0 to 5; floor 0 is set in Start and Load never touches it, so
        /// it is always discovered.
        /// </summary>
        readonly bool[] _discovered = new bool[6];
        /// <summary>
        /// Time.time before which another pickup is refused; set from the skilled tool interval
        /// each time a pickup fires.
        /// </summary>
        float _nextPickup;
        float _noticeUntil;
        float _nextLandingCheck;
        string _notice;
        string _hint;
        bool _inventory;
        bool _benchmark;
        GoldDiggerHUD _skillHud;
        VaultCurseEnding _ending;
        bool _skillTreeWasOpen;
        /// <summary>
        /// Cleared when a load fails so Save will not overwrite the file that could not be read; a
        /// later successful load sets it again.
        /// </summary>
        bool _saveWritable = true;
        /// <summary>
        /// Deposit machine whose hold flag is currently on, kept so it can be released when E goes
        /// up or the skill tree opens.
        /// </summary>
        DepositMachine _depositHeld;
        string _savePath;
        GUIStyle _text;
        GUIStyle _title;
        GUIStyle _small;
        GUIStyle _button;
        /// <summary>
        /// Hit buffer for TryWorldRaycast; it only ever grows, by doubling.
        /// </summary>
        RaycastHit[] _worldHits = new RaycastHit[16];
        readonly PlayerWorldRaycast _pickupRay = new PlayerWorldRaycast();

        /// <summary>
        /// JSON shape of the save file; Load accepts it only with version 1.
        /// </summary>
        [Serializable]
        sealed class PrototypeSave
        {
            public int version = 1;
            public GameSaveData progress;
            public string coins;
            public bool[] discovered;
        }

        void Start()
        {
            // Benchmark mode comes from the process command line and turns off loading, saving,
            // input handling and the extra systems added below.
            _benchmark = Environment.GetCommandLineArgs().Contains("-granularBenchmark");
            _savePath = Path.Combine(Application.persistentDataPath, "granular-prototype-v1.json");
            _tools = ItemCatalog.CreateToolTuning();
            pile.Initialize();
            flights.Initialize();
            audioManager.Initialize();
            held.UseResourceMeshes();
            _skillHud = gameObject.AddComponent<GoldDiggerHUD>();
            _skillHud.SkillTreeOnly = true;
            _skillHud.Initialize(progress, null, movement.transform, null, audioManager);
            movement.Initialize(view.transform, _skillHud, audioManager);
            // Shops are hidden; each deposit machine gets the default intake rate for its floor
            // and stays exposed, with its visibility then left to RefreshDepositSpawns.
            foreach (GranularLanding landing in landings)
            {
                landing.shop.gameObject.SetActive(false);
                landing.deposit.Configure(DepositMachine.DefaultCoinsPerSecond, landing.floor);
                landing.deposit.SetAlwaysExposed(true);
                landing.deposit.Initialize(progress, movement.transform);
                landing.deposit.SetFeedback(flights, audioManager, view.transform);
            }
            // RefreshDepositSpawns also runs once at the end of Start, so machine visibility
            // matches progress even if no change event follows.
            progress.ProgressChanged += RefreshDepositSpawns;
            // Floor 0 is discovered from the start; IsClear also treats it as clear.
            _discovered[0] = true;
            if (!_benchmark)
            {
                // Load runs before the ending, chutes and automation are built, so they initialize
                // against the restored progress and pile.
                Load();
            }

            if (!_benchmark)
            {
                GameObject hatchObject = new GameObject("Final coin vault hatch");
                FinalCoinSequence hatch = hatchObject.AddComponent<FinalCoinSequence>();
                hatch.Initialize(progress, null, pile, _skillHud, audioManager, movement.transform);
                _ending = hatchObject.AddComponent<VaultCurseEnding>();
                _ending.Initialize(progress, pile, hatch, view, movement.transform, _skillHud, null, audioManager);
            }
            if (!_benchmark)
            {
                gameObject.AddComponent<PassiveWallChutes>().Initialize(
                    progress,
                    pile,
                    null,
                    flights,
                    _skillHud,
                    landings.Select(l => l.height).ToArray(),
                    audioManager,
                    view.transform);
            }
            if (!_benchmark)
            {
                gameObject.AddComponent<SalvageAutomation>().Initialize(
                    progress,
                    pile,
                    null,
                    movement.transform,
                    _skillHud,
                    flights,
                    audioManager);
            }
            RefreshDepositSpawns();
            // If the ending already controls the camera after loading, the player is not moved and
            // the cursor is left alone.
            if (_ending == null || !_ending.OwnsView)
            {
                TeleportHome();
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }
            Notice("HOLD TO COLLECT  •  BUILD YOUR PROFICIENCIES WITH Q", 8f);
            if (_benchmark)
            {
                movement.enabled = false;
                // Movement is disabled and a benchmark component takes over, holding a reference
                // back to this game.
                gameObject.AddComponent<GranularPrototypeBenchmark>().game = this;
            }
        }

        void Update()
        {
            // Input is ignored before Start has built the tool table, in benchmark mode, and while
            // the ending owns the view.
            if (_tools == null || _benchmark || (_ending != null && _ending.OwnsView)) return;
            Keyboard keyboard = Keyboard.current;
            Mouse mouse = Mouse.current;
            if (keyboard == null || mouse == null) return;

            // Keeps last frame's skill tree visibility so the frame on which the tree closes is
            // also swallowed.
            bool skillTreeWasOpenLastFrame = _skillTreeWasOpen;
            _skillTreeWasOpen = _skillHud.SkillTreeVisible;
            // While the skill tree is open, has just closed, or Q is pressed, the tool panel
            // closes, any held deposit is released, the vacuum sound stops and nothing else runs.
            if (_skillTreeWasOpen || skillTreeWasOpenLastFrame || keyboard.qKey.wasPressedThisFrame)
            {
                _inventory = false;
                movement.enabled = true;
                _depositHeld?.SetInteractionHeld(false);
                _depositHeld = null;
                audioManager.SetVacuumRunning(false);
                return;
            }
            if (_inventory || !Application.isFocused)
            {
                audioManager.SetVacuumRunning(false);
                return;
            }
            if (keyboard.f5Key.wasPressedThisFrame) Save();
            if (keyboard.f9Key.wasPressedThisFrame) { Load(); TeleportHome(); }
            // Falling below y = -3 returns the player to home.
            if (movement.transform.position.y < -3f) TeleportHome();

            // Scrolling steps through the tool list in the wheel's direction, skipping locked
            // tools and wrapping; e.g. with 4 tools, index 0 and a downward scroll, the first
            // candidate is (0 - 1 + 4) % 4 = 3. With no other tool unlocked, the loop comes back
            // to the current one.
            float wheel = mouse.scroll.ReadValue().y;
            if (Mathf.Abs(wheel) > 0.1f)
            {
                int current = Array.FindIndex(_tools, t => t.id == progress.EquippedTool);
                int step = wheel > 0f ? 1 : -1;
                for (int offset = 1; offset <= _tools.Length; offset++)
                {
                    ToolDefinition candidate = _tools[(current + step * offset + _tools.Length) % _tools.Length];
                    if (progress.IsToolUnlocked(candidate.id)) { Equip(candidate.id); break; }
                }
            }
            held.Show(progress.EquippedTool);
            // First throws if the equipped id has no entry in _tools.
            ToolDefinition tool = _tools.First(t => t.id == progress.EquippedTool);
            _hint = null;
            bool aimingAtUiEntity = false;
            // One camera ray serves the interaction check, the pile hint and the pickup.
            var ray = new Ray(view.transform.position, view.transform.forward);
            // Short 3.5 m cast that includes triggers; a hatch wins over a shop board, which wins
            // over a deposit machine, and aiming at any of them blocks tool use this frame.
            if (TryWorldRaycast(ray, 3.5f, QueryTriggerInteraction.Collide, out RaycastHit uiHit))
            {
                ShopDisplayItem display = uiHit.collider.GetComponentInParent<ShopDisplayItem>();
                DepositMachine deposit = uiHit.collider.GetComponentInParent<DepositMachine>();
                FinalCoinSequence hatch = uiHit.collider.GetComponentInParent<FinalCoinSequence>();
                if (hatch != null)
                {
                    _hint = hatch.Prompt;
                    if (keyboard.eKey.wasPressedThisFrame) hatch.Interact();
                    aimingAtUiEntity = true;
                }
                else if (display != null)
                {
                    // The board belongs to the landing whose shop contains it; buying stays locked
                    // until that floor is discovered or its landing is clear.
                    GranularLanding shopLanding = landings.First(l => display.transform.IsChildOf(l.shop.transform));
                    bool known = _discovered[shopLanding.floor] || IsClear(shopLanding);
                    _hint = known ? display.HoverPrompt : $"FLOOR {shopLanding.floor:00}  •  UNCOVER THE LANDING BELOW THIS BOARD";
                    if (known && keyboard.eKey.wasPressedThisFrame && display.TryPurchase())
                    {
                        audioManager.PlayShopBuy();
                        Notice("PURCHASED " + display.Offer.DisplayName);
                    }
                    aimingAtUiEntity = true;
                }
                else if (deposit != null)
                {
                    _hint = "HOLD E  •  BANK YOUR COINS";
                    // Holding E keeps the machine's hold flag on; it is released further down once
                    // E is up.
                    if (keyboard.eKey.isPressed)
                    {
                        _depositHeld = deposit;
                        deposit.SetInteractionHeld(true);
                    }
                    aimingAtUiEntity = true;
                }
            }
            // The hint cast reaches at least 6 m so a pile seen but out of reach gets a
            // move-closer hint; e.g. reach 2, multiplier 1 and the pile at 4 m gives that hint.
            if (!aimingAtUiEntity && TryWorldRaycast(
                    ray,
                    Mathf.Max(6f, tool.reach * progress.ToolRangeMultiplier),
                    QueryTriggerInteraction.Ignore,
                    out RaycastHit hit) &&
                hit.collider.GetComponent<GranularCoinPile>() == pile)
            {
                _hint = hit.distance <= tool.reach * progress.ToolRangeMultiplier
                    ? (tool.UsesContinuousInput ? "HOLD LMB  •  COLLECT COINS" : "CLICK LMB  •  COLLECT ONCE")
                    : "MOVE CLOSER TO THE COINS  •  STEP ONTO THE PILE";
            }
            if (!keyboard.eKey.isPressed && _depositHeld != null)
            {
                _depositHeld.SetInteractionHeld(false);
                _depositHeld = null;
            }
            // The tool decides from click and hold state whether it fires; aiming at a hatch,
            // board or machine suppresses it.
            bool want = !aimingAtUiEntity && tool.WantsUse(mouse.leftButton.wasPressedThisFrame, mouse.leftButton.isPressed);
            audioManager.SetSuctionRunning(tool.id, want && !progress.IsCarryFull && ItemCatalog.UsesSuction(tool.id));
            // Pickups are rate-limited by the skilled tool interval, and the timer advances even
            // when carry is full.
            if (want && Time.time >= _nextPickup)
            {
                _nextPickup = Time.time + progress.ApplyToolSkills(tool).interval;
                if (progress.IsCarryFull) _hint = "CARRY FULL  •  RETURN TO A HOPPER";
                else TryCollectFromRay(ray, tool);
            }
            // Landing discovery is polled every 0.2 s; each newly clear landing is marked once,
            // raises DeepestDiscovered and gets a notice and sound.
            if (Time.time >= _nextLandingCheck)
            {
                _nextLandingCheck = Time.time + 0.2f;
                foreach (GranularLanding landing in landings)
                {
                    if (!_discovered[landing.floor] && IsClear(landing))
                    {
                        _discovered[landing.floor] = true;
                        DeepestDiscovered = Mathf.Max(DeepestDiscovered, landing.floor);
                        Notice($"FLOOR {landing.floor:00} UNCOVERED", 6f);
                        audioManager.PlayShopBuy();
                    }
                }
            }
        }

        /// <summary>
        /// Never short-circuit on a trigger. Coins, floors, crates, and the
        /// player capsule may be encountered in any order by one aiming ray.
        /// </summary>
        public bool TryWorldRaycast(Ray ray, float distance,
                QueryTriggerInteraction triggers, out RaycastHit hit)
        {
            // Casts against every layer except layer 2, Unity's Ignore Raycast layer. A full
            // buffer may mean dropped hits, so it doubles (16, 32, 64 ...) and the cast repeats
            // until there is room to spare.
            int count;
            var physics = gameObject.scene.GetPhysicsScene();
            while ((count = physics.Raycast(
                ray.origin,
                ray.direction,
                _worldHits,
                distance,
                ~(1 << 2),
                triggers)) == _worldHits.Length)
            {
                Array.Resize(ref _worldHits, _worldHits.Length * 2);
            }
            hit = default;
            float nearest = Mathf.Infinity;
            // Keeps the nearest hit, skipping colliders under the player's transform so the ray
            // never stops on the player's own body.
            for (int i = 0; i < count; i++)
            {
                RaycastHit candidate = _worldHits[i];
                if (candidate.collider == null ||
                    (movement != null &&
                     candidate.collider.transform.IsChildOf(movement.transform))) continue;
                if (candidate.distance >= nearest) continue;
                nearest = candidate.distance;
                hit = candidate;
            }
            // False when nothing but the player, or nothing at all, was hit; hit is then default.
            return hit.collider != null;
        }

        public int TryCollectFromRay(Ray ray, ToolDefinition tool)
        {
            // Casts from the player's transform, or this object's when movement is missing, with
            // the skilled reach; only a hit on this pile's own collider counts, otherwise 0 is
            // returned.
            if (!_pickupRay.CastPickup(
                    movement != null ? movement.transform : transform,
                    ray,
                    progress.ApplyToolSkills(tool).reach,
                    out RaycastHit hit) ||
                hit.collider.GetComponent<GranularCoinPile>() != pile) return 0;
            return Collect(hit.point, tool);
        }

        public int Collect(Vector3 point, ToolDefinition tool)
        {
            // Callers pass base tuning; skills are applied here.
            tool = progress.ApplyToolSkills(tool);
            int requested = tool.strength;
            // Carry space is reserved before extracting, so the pile never gives up more than the
            // carry can take; a zero reservation ends the call.
            int reservation = progress.ReserveCarrySpace(requested);
            if (reservation == 0) return 0;
            // Radius is the skilled tool radius times the pickup multiplier, never below 0.27;
            // e.g. radius 0.2 with multiplier 1 still uses 0.27.
            int removed = pile.Extract(
                point,
                Mathf.Max(0.27f, tool.radius * progress.PickupRadiusMultiplier),
                reservation,
                _feedback);
            // The reservation is settled against the count actually removed, which can be lower
            // when fewer coins lie in range; sound and flights play only for a positive result.
            int actual = progress.CommitCarryReservation(reservation, removed);
            if (actual > 0)
            {
                audioManager.PlayCollection(actual, tool.id);
                foreach (GranularCoinPose pose in _feedback)
                    flights.FlyCoin(pose.Position, pose.Rotation, view.transform, tool.id,
                        tool.flightDuration);
            }
            return actual;
        }

        public bool IsClear(GranularLanding landing)
        {
            // Floor 0 counts as clear without asking the pile.
            return landing.floor == 0 || pile.IsLandingClear(
                landing.approach,
                landing.height);
        }

        void Equip(ToolId id)
        {
            // If progress refuses the tool, the held model and notice stay as they were.
            if (!progress.TryEquipTool(id)) return;
            held.Show(id);
            Notice($"EQUIPPED {ItemCatalog.Get(id).Name}", 1.5f);
        }
        /// <summary>
        /// Notices use unscaled time so they still expire while Time.timeScale is changed.
        /// </summary>
        void Notice(string message, float duration = 3f) { _notice = message; _noticeUntil = Time.unscaledTime + duration; }
        void TeleportHome()
        {
            // The CharacterController is disabled around the move, since an enabled controller
            // would put the transform back to the position it tracks.
            CharacterController body = movement.GetComponent<CharacterController>();
            body.enabled = false;
            movement.transform.position = home;
            body.enabled = true;
        }
        void OnGUI()
        {
            if (progress == null || _tools == null || (_ending != null && _ending.OwnsView) ||
                (_skillHud != null && _skillHud.SkillTreeVisible)) return;
            // Styles are built lazily inside OnGUI because GUI.skin can only be read during GUI
            // calls.
            _text ??= new GUIStyle(GUI.skin.label) { fontSize = 19, wordWrap = true, normal = { textColor = new Color(.95f, .89f, .71f) } };
            _title ??= new GUIStyle(_text) { fontSize = 26, fontStyle = FontStyle.Bold };
            _small ??= new GUIStyle(_text) { fontSize = 15 };
            _button ??= new GUIStyle(GUI.skin.button) { fontSize = 17, wordWrap = true };
            GUI.Box(new Rect(16, 16, 390, 154), GUIContent.none);
            GUI.Label(new Rect(30, 25, 360, 35), $"{progress.CollectedCoins:N0} / 1,000,000", _title);
            GUI.Label(new Rect(30, 65, 360, 65), $"CARRY  {progress.CarriedCoins:N0} / {progress.CarryCapacity:N0}\nBANK  {progress.Money:N0}   •   {ItemCatalog.Get(progress.EquippedTool).Name}", _text);
            GUI.Label(new Rect(30, 137, 360, 24), "Q proficiencies   •   Wheel switches tools", _small);
            GUI.Label(new Rect(20, Screen.height - 35, Screen.width - 40, 30),
                "WASD move  •  Space jump  •  Hold LMB collect  •  Hold E deposit  •  R workshop lift  •  F5 save / F9 load", _small);
            if (Time.unscaledTime < _noticeUntil) GUI.Label(new Rect(Screen.width * .25f, 25, Screen.width * .65f, 75), _notice, _text);

            if (!_inventory)
            {
                // A floating label marks the first undiscovered landing in array order, 0.4 above
                // the pile cell at its approach, or above its authored height when no cell is
                // found.
                GranularLanding likelyLanding = landings.FirstOrDefault(l => !_discovered[l.floor]);
                if (likelyLanding != null)
                {
                    float label_y = pile.Model.TryCell(likelyLanding.approach, out int cell)
                        ? pile.Model.Center(cell).y
                        : likelyLanding.height;
                    Vector3 screen = view.WorldToScreenPoint(new Vector3(likelyLanding.approach.x, label_y + .4f, likelyLanding.approach.z));
                    // Drawn only in front of the camera and at least 100 px from both sides; y is
                    // flipped from screen to GUI space and clamped between 180 px from the top and
                    // 100 px from the bottom.
                    if (screen.z > 0f && screen.x > 100f && screen.x < Screen.width - 100)
                        GUI.Label(new Rect(screen.x - 100, Mathf.Clamp(Screen.height - screen.y, 180, Screen.height - 100), 220, 70), $"FLOOR {likelyLanding.floor:00}\nDIG THIS APPROACH", _small);
                }
                if (progress.IsComplete)
                    GUI.Label(new Rect(Screen.width * .35f, 120, Screen.width * .6f, 80), "PILE CLEARED  •  ONE MILLION COINS", _title);
                GUI.Label(new Rect(Screen.width * .5f - 5, Screen.height * .5f - 15, 20, 30), "+", _text);
                if (_hint != null)
                    GUI.Label(new Rect(Screen.width * .5f - 290, Screen.height * .62f, 580, 120), _hint, _text);
                return;
            }
            // Tool panel, at most 880 px wide and centered; it lists only the scoop, shovel and
            // magnet, one row every 77 px from y 300.
            float w = Mathf.Min(880, Screen.width - 32), x = (Screen.width - w) * .5f;
            GUI.Box(new Rect(x, 185, w, Mathf.Min(420, Screen.height - 225)), GUIContent.none);
            GUI.Label(new Rect(x + 20, 200, w - 40, 35), "TOOLS  •  UNLOCK THROUGH THE PROFICIENCIES [Q]", _title);
            int row = 0;
            foreach (ItemDefinition item in ItemCatalog.All.Where(i =>
                         i.Id == ItemId.Scoop || i.Id == ItemId.Shovel || i.Id == ItemId.Magnet))
            {
                float y = 300 + row++ * 77;
                bool owned = progress.OwnsItem(item.Id);
                GUI.Label(new Rect(x + 20, y, w - 190, 70), $"{item.Name}  •  {(owned ? "OWNED" : "UNLOCK IN PROFICIENCIES")}\n{item.Description}", _small);
                // Equip buttons are live only for owned, non-passive items.
                GUI.enabled = owned && !item.IsPassive;
                if (GUI.Button(new Rect(x + w - 150, y, 125, 42),
                        owned && !item.IsPassive && progress.EquippedTool == item.Tool ? "EQUIPPED" : "EQUIP", _button)) Equip(item.Tool);
                GUI.enabled = true;
            }
            if (GUI.Button(new Rect(x + 20, 544, 150, 36), "USE HANDS", _button)) Equip(ToolId.Hands);
        }
        public void Save()
        {
            // Skipped in benchmark mode, after a failed load, and before the pile model exists.
            if (_benchmark || !_saveWritable || pile.Model == null) return;
            try
            {
                // The discovered array is stored as it stands; progress is captured with an empty
                // argument.
                PrototypeSave save = new PrototypeSave
                {
                    progress = progress.Capture(""),
                    coins = pile.Model.Capture(),
                    discovered = _discovered
                };
                // Writes a .tmp file first, then replaces the save and keeps the previous file as
                // .bak, so an interrupted write leaves the old save intact; the first save just
                // moves the temp file into place.
                Directory.CreateDirectory(Path.GetDirectoryName(_savePath));
                string temporary = _savePath + ".tmp";
                File.WriteAllText(temporary, JsonUtility.ToJson(save));
                if (File.Exists(_savePath)) File.Replace(temporary, _savePath, _savePath + ".bak");
                else File.Move(temporary, _savePath);
                Notice("PROTOTYPE SAVED");
            }
            catch (Exception e)
            {
                // A failed save only logs and notifies; the running game is left as it is.
                Debug.LogWarning(e);
                Notice("SAVE FAILED  •  CURRENT RUN IS STILL ACTIVE");
            }
        }
        void Load()
        {
            // No file means a fresh run.
            if (_benchmark || !File.Exists(_savePath)) return;
            try
            {
                PrototypeSave save = JsonUtility.FromJson<PrototypeSave>(File.ReadAllText(_savePath));
                GameSaveData coreSave = save != null ? save.progress : null;
                // Rejects the file unless version is 1, counts are non-negative, collected coins
                // fit the goal, bank plus carry fits within collected coins (summed as long so it
                // cannot overflow), the final coin is valid and the pile accepts its coin data for
                // an expected remainder; e.g. goal 1,000,000, collected 250,000 and no podium
                // coins expects 750,000.
                if (save == null ||
                    save.version != 1 ||
                    coreSave == null ||
                    coreSave.collectedCoins < 0 ||
                    coreSave.collectedCoins > GameProgressManager.TotalCoinGoal ||
                    coreSave.carriedCoins < 0 ||
                    coreSave.money < 0 ||
                    (long)coreSave.money + coreSave.carriedCoins > coreSave.collectedCoins||
                    !GameProgressManager.ValidFinalCoin(coreSave) ||
                    !pile.Model.Restore(save.coins,
                        GameProgressManager.TotalCoinGoal - coreSave.collectedCoins -
                        GameProgressManager.PodiumCoinsInSave(coreSave)))
                    throw new InvalidDataException("Prototype save validation failed.");
                // Progress is restored only after every check has passed.
                progress.Restore(coreSave);
                // Floors 1 to 5 take the saved flag and fall back to false when the array is
                // missing or short.
                for (int i = 1; i < 6; i++)
                    _discovered[i] = save.discovered != null && i < save.discovered.Length && save.discovered[i];
                // Max always has a value because floor 0 is always discovered.
                DeepestDiscovered = Enumerable.Range(0, 6).Where(i => _discovered[i]).Max();
                // Pile collision and instances are rebuilt from the restored model.
                pile.RefreshCollision();
                pile.RefreshInstances();
                _saveWritable = true;
                Notice("PROTOTYPE LOADED");
            }
            catch (Exception e)
            {
                Debug.LogWarning(e);
                // Saving is turned off so the file that failed to load is not overwritten during
                // this run.
                _saveWritable = false;
                Notice("SAVE COULD NOT BE LOADED  •  EXISTING FILE PRESERVED", 8f);
            }
        }
        /// <summary>
        /// Quitting saves, with the same skips as F5.
        /// </summary>
        void OnApplicationQuit() { Save(); }
        void RefreshDepositSpawns()
        {
            // Each landing's deposit machine is shown only when progress has unlocked a station
            // for that floor; this runs once at start and on every progress change.
            foreach (GranularLanding landing in landings)
            {
                if (landing.deposit != null)
                    landing.deposit.gameObject.SetActive(
                        progress.IsDepositStationUnlocked(landing.floor));
            }
        }
        void OnDestroy()
        {
            // Undoes the subscription and puts back time scale and cursor state, which outlive
            // this object.
            if (progress != null)
            {
                progress.ProgressChanged -= RefreshDepositSpawns;
            }
            Time.timeScale = 1f;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
    }
}
