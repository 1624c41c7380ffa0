/*
 * A Unity MonoBehaviour that draws the game's immediate-mode interface and tracks which menu layer
 * is open through a set of boolean flags. Initialize, or InitializeSession, must run first: it
 * stores the progress manager and subscribes to its events, and much of the class dereferences
 * `_progress`. Each frame, Update reads input and routes Back presses to HandleBack, which closes
 * one layer at a time in a fixed priority order. LateUpdate then matches the cursor lock to
 * MenuCursorRequired, and OnGUI calls DrawInterface, which scales the GUI to a 1120×800 reference
 * and draws at most one main menu. Other objects read BlocksGameplay and BlocksSimulation to
 * decide whether player input and world simulation should run.
 */
using UnityEngine;

namespace GoldDigger
{
    public sealed partial class GoldDiggerHUD : MonoBehaviour
    {
        /// <summary>
        /// Session entry point. It rejects a null session with ArgumentNullException, then passes
        /// null for field, save manager and audio. From then on the save helpers below go to the
        /// session, and `_audio?` calls play no sound.
        /// </summary>
        public void InitializeSession(GameProgressManager progress, Transform player, IGameplayHudSession session)
        {
            _session = session ?? throw new System.ArgumentNullException(nameof(session));
            Initialize(progress, null, player, null, null);
        }

        /// <summary>
        /// Each helper goes to `_session` when one is set. Otherwise it falls back to
        /// `_saveManager`, using Unity's object-to-bool test, so with neither object the result is
        /// null or false and nothing is called.
        /// </summary>
        string HudSaveStatus => _session == null ? (_saveManager ? _saveManager.StatusMessage : null) : _session.StatusMessage;
        bool SaveHudProgress() => _session == null
            ? _saveManager && _saveManager.Save()
            : _session.Save();
        bool ClearHudCompletedRun() => _session == null
            ? _saveManager && _saveManager.ClearCompletedRun()
            : _session.ClearCompletedRun();
        bool StartHudNewGame() => _session == null
            ? _saveManager && _saveManager.StartNewGame()
            : _session.StartNewGame();
        /// <summary>
        /// Without a session, `ready` is handed to the ending's BeginContinuation, which decides
        /// when to run it. With a session, `ready` runs right away, and only after
        /// ContinueCompletedRun succeeds; on failure it is never invoked.
        /// </summary>
        bool ContinueHudRun(System.Action ready)
        {
            if (_session == null) return _ending && _ending.BeginContinuation(ready);
            if (!_session.ContinueCompletedRun()) return false;
            ready();
            return true;
        }

        /// <summary>
        /// When neither menu is requested and nothing is open, the call does nothing. Otherwise
        /// every open layer is torn down before the requested one opens, and `pause` wins if both
        /// flags are true.
        /// </summary>
        public void SetSessionMenu(bool pause, bool skills)
        {
            if (!pause && !skills && !MenuCursorRequired && !_optionsOpen) return;
            if (_inventoryOpen) CloseInventory();
            if (_upgradeTreeOpen) CloseUpgradeTree();
            Resume();
            if (pause) PauseForExternalUI();
            else if (skills) { _paused = true; OpenUpgradeTree(); }
        }
        public void DrawGameplayInterface(float width, float height) => DrawInterface(width, height);
        public void PauseSessionForExternalUI() => PauseForExternalUI();

        /// <summary>
        /// Dropping the cache makes the next DrawBuildStats call recapture through `??=`.
        /// Initialize also subscribes this to ProgressChanged, so any progress change refreshes the
        /// numbers.
        /// </summary>
        void InvalidateBuildStats() => _buildStats = null;
        void ToggleBuildStats()
        {
            // A second press closes the stats page instead of reopening it.
            if (_proficiencyStatsOpen) { _proficiencyStatsOpen = false; return; }
            OpenBuildStats(false);
        }
        void OpenBuildStats(bool completed)
        {
            // The final-build tree, the inspected skill and the icon credits are closed so only
            // the stats page draws, and the cache is dropped so it shows current progress.
            _proficiencyStatsOpen = true;
            _finalBuildTreeOpen = false;
            _browserInspect = null;
            _iconCreditsOpen = false;
            InvalidateBuildStats();
        }

        void DrawBuildStats(bool completed)
        {
            // Styles are built once and reused. The stats snapshot is captured only when the cache
            // is null, so one capture serves every frame until InvalidateBuildStats runs.
            EnsureBrowserArt();
            _statsName ??= new GUIStyle(VaultUI.Heading) { fontSize = 22, wordWrap = false };
            _statsValue ??= new GUIStyle(VaultUI.Heading) { fontSize = 32, wordWrap = false };
            _statsNote ??= new GUIStyle(VaultUI.Small) { fontSize = 17, wordWrap = true };
            _statsGain ??= new GUIStyle(VaultUI.Body) { fontSize = 19, wordWrap = false };
            _buildStats ??= ProficiencyStats.Capture(_progress, _progress.EquippedTool);
            VaultTheme.DrawBackdrop(new Rect(0f, 0f, _uiWidth, _uiHeight));
            if (!completed) DrawProficiencyHeader();
            else
            {
                VaultTheme.DrawPanel(new Rect(12f, 10f, _uiWidth - 24f, 72f));
                GUI.Label(new Rect(BrowserLeft, 22f, 500f, 44f), "Your final build", VaultUI.Title);
                // Switches from the stats page to the final-build tree view, reset and fitted the
                // same way the Proficiencies key does it on the results screen.
                if (BrowserButton(new Rect(_uiWidth - 376f, 24f, 112f, 40f), "Tree"))
                {
                    _proficiencyStatsOpen = false;
                    _finalBuildTreeOpen = true;
                    _skillOverview = true;
                    ResetSkillView();
                    FitProficiencyView();
                }
                if (BrowserButton(new Rect(_uiWidth - 248f, 24f, 224f, 40f), "Back to results  [Esc]")) _proficiencyStatsOpen = false;
            }
            // Cards are laid out 3 per row inside a band capped at 1120 wide. DrawInterface keeps
            // `_uiWidth` at least 1120 and `_uiHeight` at least 800. For 1120×800: width = 1056,
            // left = 32, cardWidth = (1056 − 32) / 3 ≈ 341.3, and cardHeight = min(178, (800 − 228
            // − 32) / 3 = 180) = 178.
            float width = Mathf.Min(1120f, _uiWidth - 64f);
            float left = (_uiWidth - width) * 0.5f, gap = 16f, cardWidth = (width - gap * 2f) / 3f;
            float cardHeight = Mathf.Min(178f, (_uiHeight - 228f - gap * 2f) / 3f);
            GUI.Label(new Rect(left, 112f, width, 40f), "Your build  /  " + _buildStats.SelectedTool.id, VaultUI.Heading);
            GUI.Label(new Rect(left, 153f, width, 30f), _buildStats.FullStreak
                ? "At full streak. Short-lived boosts are not included."
                : "Your upgrades so far. Short-lived boosts are not included.", _statsNote);
            for (int index = 0; index < _buildStats.Rows.Count; index++)
            {
                ProficiencyStat row = _buildStats.Rows[index];
                // `index % 3` picks the column and `index / 3` (integer division) picks the row.
                // With the 1120×800 numbers, row 4 lands at x ≈ 32 + 341.3 + 16 = 389.3 and y =
                // 200 + 178 + 16 = 394.
                var card = new Rect(left + index % 3 * (cardWidth + gap), 200f + index / 3 * (cardHeight + gap), cardWidth, cardHeight);
                VaultTheme.DrawPanel(card);
                float innerLeft = card.x + 20f, innerWidth = card.width - 40f;
                GUI.Label(new Rect(innerLeft, card.y + 12f, innerWidth, 30f), row.Name, _statsName);
                // The value and gain styles are shared by every card, so size and colour are set
                // again for each row. Values longer than 17 characters drop to 26pt.
                _statsValue.fontSize = row.Value.Length > 17 ? 26 : 32;
                GUI.Label(new Rect(innerLeft, card.y + 47f, innerWidth, 42f), row.Value, _statsValue);
                _statsGain.normal.textColor = row.Improved ? new Color(0.56f, 0.85f, 0.65f) : VaultUI.Muted;
                GUI.Label(new Rect(innerLeft, card.y + 91f, innerWidth, 28f), row.Change, _statsGain);
                GUI.Label(new Rect(innerLeft, card.y + 125f, innerWidth, card.height - 129f), row.Note, _statsNote);
            }
        }

        /// <summary>
        /// If any of these layers is open the cursor must be free. SynchronizeCursor checks this
        /// every LateUpdate, and SetSessionMenu uses it to decide whether there is anything to
        /// close.
        /// </summary>
        bool MenuCursorRequired => _inventoryOpen || _upgradeTreeOpen || _infrastructureOpen || _elevatorOpen || _paused || _completionOpen;
        /// <summary>
        /// Without a camera focus the terminal menu counts as ready at once. With one, it waits for
        /// the focus to report IsReady, so the upgrade and infrastructure menus draw only after
        /// that point.
        /// </summary>
        bool TerminalMenuReady => !_terminalUsesFocus || _terminalFocus != null && _terminalFocus.IsReady;
        public bool UpgradeMenuVisible => _upgradeTreeOpen && TerminalMenuReady;
        public bool InfrastructureMenuVisible => _infrastructureOpen && TerminalMenuReady;

        public void SetInteractionPrompt(string prompt, string inputOnlyKey = null)
        {
            _interactionPrompt = prompt;
            // The input-only key is kept only while there is prompt text. The shop preview is
            // cleared only for a null prompt, not for an empty string.
            _interactionPromptOnlyKey = string.IsNullOrEmpty(prompt) ? null : inputOnlyKey;
            if (prompt == null) _shopPreview = null;
        }

        public void SetEnding(VaultCurseEnding ending)
        {
            _ending = ending;
        }

        public bool CompletionVisible => _completionOpen;
        /// <summary>
        /// The upgrade tree blocks player gameplay but not simulation, so the world keeps running
        /// while it is open; OpenUpgradeTree also sets timeScale to 1. `&amp;&amp;` binds tighter
        /// than `||`, so the last clause applies focus loss and the overlay check only in play
        /// mode.
        /// </summary>
        public bool BlocksGameplay => _upgradeTreeOpen || BlocksSimulation;
        public bool BlocksSimulation => _ending && _ending.OwnsView || _inventoryOpen || _infrastructureOpen || _elevatorOpen || _elevatorMoving || _paused || _completionOpen
            || _terminalFocus != null && _terminalFocus.IsActive
            || Application.isPlaying && (!Application.isFocused || SteamService.Instance != null && SteamService.Instance.OverlayOpen);

        void Start()
        {
            // Opens the results screen for a run that is already complete, unless the ending
            // sequence is currently playing. It stays false when `_progress` has not been set.
            _completionOpen = _progress != null && _progress.IsComplete && (_ending == null || !_ending.IsPlaying);
        }

        public void Initialize(GameProgressManager progress, CoinFieldManager field, Transform player, SaveManager saveManager, GameAudio audio)
        {
            _progress = progress;
            _field = field;
            _player = player;
            _saveManager = saveManager;
            _audio = audio;
            // The handlers are attached to the progress manager's events; `progress` must be
            // non-null, since it is dereferenced here.
            _progress.GameCompleted += OnGameCompleted;
            _progress.SkillPointsEarned += OnSkillPointsEarned;
            _progress.SkillLearned += OnSkillLearned;
            _progress.ProgressChanged += InvalidateBuildStats;
            _progress.GoldRushStarted += OnGoldRushStarted;
            // The warmup coroutine is stored in `_proficiencyIconWarmup`, which OnDisable stops.
            // The cursor starts locked for play.
            BeginProficiencyIconWarmup();
            SetCursorLocked(true);
        }

        void OnGoldRushStarted()
        {
            ShowNotification("GOLD RUSH - stations pull gold, chutes drain twice as fast!", 3f);
        }

        public void SetTools(ToolController tools)
        {
            _tools = tools;
        }

        public void SetUpgradeTerminal(UpgradeTerminal terminal)
        {
            _upgradeTerminal = terminal;
        }

        public void SetDepositMachine(DepositMachine machine)
        {
            _depositMachine = machine;
        }

        public void SetActiveDeposit(DepositMachine machine)
        {
            // A null argument keeps the current machine, unlike SetDepositMachine, which stores
            // null as given.
            _depositMachine = machine ?? _depositMachine;
        }

        public void SetInfrastructureTerminal(InfrastructureTerminal terminal)
        {
            _infrastructureTerminal = terminal;
        }

        public void SetCargoElevator(CargoElevator elevator)
        {
            _cargoElevator = elevator;
        }

        public void SetElevatorMoving(bool moving)
        {
            _elevatorMoving = moving;
        }

        /// <summary>
        /// The player may look around only while the lift moves and none of the menu layers that
        /// free the cursor is open.
        /// </summary>
        public bool CanLookDuringLift => _elevatorMoving && !_paused && !_inventoryOpen && !_upgradeTreeOpen && !_infrastructureOpen && !_elevatorOpen;

        public void ShowNotification(string message, float duration = 2.5f)
        {
            _notification = message;
            // Uses unscaled time so notifications still expire while pausing has set timeScale to
            // 0.
            _notificationUntil = Time.unscaledTime + duration;
        }

        public void ShowPickup(int amount)
        {
            // Zero and negative amounts are ignored and change neither the counter nor the kick.
            if (amount <= 0)
                return;

            _pickupKickUntil = Time.unscaledTime + 0.16f;
            // Kick strength grows with log10(amount + 1), reaching its cap at 999. For example,
            // amount 9 gives log10(10) / 3 ≈ 0.33, so strength ≈ 0.7 + 1.3 × 0.33 ≈ 1.13; any
            // amount of 999 or more gives 2.
            _pickupKickStrength = Mathf.Lerp(0.7f, 2f, Mathf.Clamp01(Mathf.Log10(amount + 1) / 3f));

            // The running total restarts when the last display has expired or the current window
            // is older than 0.6 s. Pickups of 5 at t = 0 and 3 at t = 0.3 show 8 until t = 1.15,
            // while a pickup of 2 at t = 0.7 starts a fresh total of 2.
            if (Time.unscaledTime >= _pickupUntil || Time.unscaledTime - _pickupWindowStarted > 0.6f)
            {
                _pickupAmount = 0;
                _pickupWindowStarted = Time.unscaledTime;
            }

            _pickupAmount += amount;
            _pickupUntil = Time.unscaledTime + 0.85f;
            // Shown at most once per HUD instance, and only before any coin has been deposited. A
            // session-supplied text replaces the default wording.
            if (!_bagFullHintShown && _progress.IsCarryFull && _progress.TotalDepositedCoins == 0)
            {
                _bagFullHintShown = true;
                EnqueueQolHint(_session?.BagFullHint ?? "Deposit gold at a hopper");
            }
        }

        void EnqueueQolHint(string text, string inputKey = null, float holdDuration = 2f)
        {
            var hint = new QolHint(text, inputKey, holdDuration);
            // With nothing showing, the hint starts immediately; otherwise it waits in FIFO order
            // behind earlier hints.
            if (_activeQolHint == null)
            {
                _activeQolHint = hint;
                _qolHintStartedAt = Time.unscaledTime;
                return;
            }
            _queuedQolHints.Enqueue(hint);
        }

        void AdvanceQolHint()
        {
            // An empty queue leaves no active hint. The start time resets either way so the next
            // hint's timing starts from this moment.
            _activeQolHint = _queuedQolHints.Count > 0 ? _queuedQolHints.Dequeue() : null;
            _qolHintStartedAt = Time.unscaledTime;
        }

        public bool TryBuyTool(ShopDisplayItem item)
        {
            // Returns false with no feedback when gameplay is blocked, the item is null or the
            // purchase fails. The puff position is the collider's bounds centre when one exists,
            // else the item's transform.
            if (BlocksGameplay || item == null) return false;
            Vector3 puffPosition = item.InteractionCollider != null
                ? item.InteractionCollider.bounds.center
                : item.transform.position;
            if (!item.TryPurchase()) return false;
            _interactionPrompt = null;
            _audio?.PlayShopBuy();
            GetComponent<WorkshopFeedback>()?.Celebrate(puffPosition);
            var definition = ItemCatalog.Get(item.Item);
            // Passive items report that their bonus is active; other items tell the player to
            // equip them with the mouse wheel.
            ShowNotification(definition.IsPassive
                ? VaultUI.Name(definition) + " · Bonus active"
                : VaultUI.Name(definition) + " · Equip with the mouse wheel", 3f);
            return true;
        }

        /// <summary>
        /// The terminal overload brings in that terminal's own camera focus. The parameterless
        /// overload uses no focus, so the menu opens without a camera move and counts as ready at
        /// once.
        /// </summary>
        public void OpenUpgradeTree(UpgradeTerminal terminal) => OpenUpgradeTree(terminal, terminal != null ? terminal.GetComponent<TerminalCameraFocus>() : null);
        public void OpenUpgradeTree() => OpenUpgradeTree(_upgradeTerminal, null);
        void OpenUpgradeTree(UpgradeTerminal terminal, TerminalCameraFocus focus)
        {
            // Aborts when progress is missing or another layer blocks gameplay. The exception is
            // pause, so the tree can open from the pause menu, which it then replaces.
            if (_progress == null || BlocksGameplay && !_paused) return;
            _paused = false;
            _optionsOpen = false;
            if (!BeginTerminalFocus(focus)) return;
            _upgradeTreeOpen = true;
            ResetSkillView();
            _skillOverview = true;
            FitProficiencyView();
            _browserInspect = null;
            _proficiencyStatsOpen = false;
            // A player who has spent no points starts on the first branch. timeScale is restored
            // to 1 because pause may have set it to 0.
            if (_progress.SpentSkillPoints == 0) _browserBranch = 0;
            if (Application.isPlaying) Time.timeScale = 1f;
            SetCursorLocked(false);
        }

        public void OpenInfrastructure(InfrastructureTerminal terminal)
        {
            OpenInfrastructure(terminal, terminal != null ? terminal.GetComponent<TerminalCameraFocus>() : null);
        }

        public void OpenInfrastructure(TerminalCameraFocus focus)
        {
            OpenInfrastructure(_infrastructureTerminal, focus);
        }

        void OpenInfrastructure(InfrastructureTerminal terminal, TerminalCameraFocus focus)
        {
            // Both public OpenInfrastructure overloads land here. They open the upgrade tree with
            // the given focus and set no infrastructure flag.
            OpenUpgradeTree(_upgradeTerminal, focus);
        }

        bool BeginTerminalFocus(TerminalCameraFocus focus)
        {
            // Records the focus. A null focus needs no camera move and succeeds. Otherwise the
            // player's child camera, or null when there is no player, goes to Begin, and the menu
            // opens only if Begin returns true.
            _terminalFocus = focus;
            _terminalUsesFocus = focus != null;
            if (!_terminalUsesFocus) return true;
            Camera camera = _player != null ? _player.GetComponentInChildren<Camera>() : null;
            return _terminalFocus.Begin(camera);
        }

        public void OpenCargoElevator(CargoElevator elevator)
        {
            // Ignored until Initialize has run or when no elevator is given.
            if (_progress == null || elevator == null)
                return;

            _cargoElevator = elevator;
            _elevatorOpen = true;

            SetCursorLocked(false);
        }

        void Update()
        {
            // No input is processed while the ending plays, a new game is starting, a scene is
            // loading or the window is unfocused.
            if (_ending != null && _ending.IsPlaying) return;
            if (_startingNewGame || GameNavigation.IsLoading || !Application.isFocused) return;
            // Inside the options sub-menu only Back is handled, with SettingsPanel's recovery key
            // also accepted, so settings keys reach nothing else.
            if (_paused && _optionsOpen)
            {
                if (GameInput.BackPressed || SettingsPanel.RecoveryBackPressed) HandleBack();
                return;
            }
            // While the Steam overlay is open the HUD pauses itself and skips the rest of this
            // frame's input.
            if (SteamService.Instance != null && SteamService.Instance.OverlayOpen)
            {
                PauseForExternalUI();
                return;
            }
            // While a leave or restart confirmation is open, Back is the only key read here; other
            // keys are left to the dialog's own GUI.
            if (_leaveConfirmation)
            {
                if (GameInput.BackPressed)
                    HandleBack();
                return;
            }
            if (_newGameConfirmation)
            {
                if (GameInput.BackPressed)
                    HandleBack();
                return;
            }

            // On the results screen this key toggles the read-only final-build tree. During play
            // it closes the inventory, then toggles the upgrade tree.
            if (GameInput.Pressed("Proficiencies"))
            {
                if (_completionOpen)
                {
                    _proficiencyStatsOpen = false;
                    _finalBuildTreeOpen = !_finalBuildTreeOpen;
                    if (_finalBuildTreeOpen)
                    {
                        _skillOverview = true;
                        ResetSkillView();
                        FitProficiencyView();
                    }
                    return;
                }
                if (_inventoryOpen) CloseInventory();
                if (_upgradeTreeOpen) CloseUpgradeTree();
                else OpenUpgradeTree();
                return;
            }
            if (_proficiencyStatsOpen && GameInput.BackPressed)
            {
                HandleBack();
                return;
            }
            if (_iconCreditsOpen && GameInput.BackPressed)
            {
                HandleBack();
                return;
            }
            if (_upgradeTreeOpen || _finalBuildTreeOpen) HandleSkillNavigation();

            // Quick-buy learns the pinned skill. If one is pinned but cannot be learned an error
            // sound plays; with no pin nothing happens.
            if (!BlocksGameplay && !_upgradeTreeOpen && _progress != null && GameInput.Pressed("QuickBuy"))
            {
                if (_progress.TryLearnPinnedSkill()) MenuAudio.Click();
                else if (_progress.PinnedSkill.HasValue) MenuAudio.Error();
            }

            // In skill-tree-only mode, terminal and Back handling are skipped until the tree
            // opens.
            if (SkillTreeOnly && !_upgradeTreeOpen)
                return;

            // When a terminal's camera focus stops being active, the menu is closed so the flags
            // follow the camera.
            if ((_upgradeTreeOpen || _infrastructureOpen) && _terminalUsesFocus && (_terminalFocus == null || !_terminalFocus.IsActive))
            {
                if (_upgradeTreeOpen) CloseUpgradeTree(); else CloseInfrastructure();
            }

            if (!GameInput.BackPressed) return;
            HandleBack();
        }

        void LateUpdate()
        {
            // Running after every Update means the cursor reflects the flags as they stand at the
            // end of the frame.
            if (!Application.isPlaying || _progress == null || !Application.isFocused || GameNavigation.IsLoading) return;
            SynchronizeCursor();
        }

        void SynchronizeCursor()
        {
            SetCursorState(!MenuCursorRequired);
        }

        void HandleBack()
        {
            // Each Back press closes exactly one layer, checked from the topmost down: dialogs,
            // stats and credits, inventory, the final tree, then the results screen (kept while
            // the ending owns the view), terminals and the elevator.
            if (_leaveConfirmation) { _leaveConfirmation = false; return; }
            if (_newGameConfirmation) { CancelNewGame(); return; }
            if (_proficiencyStatsOpen) { _proficiencyStatsOpen = false; _treeChromeFocus = false; return; }
            if (_iconCreditsOpen) { _iconCreditsOpen = false; return; }
            if (_inventoryOpen) { CloseInventory(); return; }
            if (_finalBuildTreeOpen) { _finalBuildTreeOpen = false; return; }
            if (_completionOpen)
            {
                if (_ending != null && _ending.OwnsView) return;
                _completionOpen = false; SetCursorLocked(true); return;
            }
            if (_upgradeTreeOpen) { CloseUpgradeTree(); return; }
            if (_infrastructureOpen) { CloseInfrastructure(); return; }
            // A focus still active after the menus closed swallows Back while its camera finishes.
            if (_terminalFocus != null && _terminalFocus.IsActive) return;
            if (_elevatorOpen) { _elevatorOpen = false; SetCursorLocked(true); return; }

            if (_paused && _optionsOpen)
            {
                // SettingsPanel handles nested pages first. Only when it declines are settings
                // flushed and the options menu closed.
                if (SettingsPanel.HandleBack()) return;
                SettingsPanel.Flush(); _optionsOpen = false;
                return;
            }

            // When not paused, only the Pause action pauses the game; when paused, any Back press
            // unpauses. Pausing sets timeScale to 0 and frees the cursor.
            if (!_paused && !GameInput.Pressed("Pause")) return;
            _paused = !_paused;
            Time.timeScale = _paused ? 0f : 1f;
            SetCursorLocked(!_paused);
        }

        public bool SkillTreeOnly { get; set; }

        void OnGUI()
        {
            DrawInterface(Screen.width, Screen.height);
        }

        void DrawInterface(float width, float height)
        {
            // Skipped while the ending plays and, in skill-tree-only mode, unless the tree or
            // results are open. GUI colours are reset because they carry over between draws.
            if (_ending != null && _ending.IsPlaying) return;
            if (SkillTreeOnly && !_upgradeTreeOpen && !_completionOpen) return;
            GUI.color = Color.white;
            GUI.contentColor = Color.white;
            GUI.backgroundColor = Color.white;
            EnsureStyles();

            // Scales to fit a 1120×800 reference, so the virtual size is at least that in both
            // directions. For 1920×1080, scale = min(1.714, 1.35) = 1.35, giving 1422.2 × 800.
            float scale = Mathf.Min(width / 1120f, height / 800f);
            _uiWidth = width / scale;
            _uiHeight = height / scale;
            GUI.matrix = Matrix4x4.Scale(Vector3.one * scale);

            bool skillChrome = (_upgradeTreeOpen || _finalBuildTreeOpen) && !_proficiencyStatsOpen && !_iconCreditsOpen;
            // Navigation scope follows the topmost layer, in the same order HandleBack uses. The
            // tree gets keyboard focus only when its chrome focus is set.
            string menuScope = _leaveConfirmation ? "leave-game"
                : _newGameConfirmation ? "restart-game"
                : _proficiencyStatsOpen ? "build-stats"
                : _iconCreditsOpen ? "icon-credits"
                : skillChrome ? "skill-tree"
                : _completionOpen ? "results"
                : _optionsOpen ? SettingsPanel.NavigationScope
                : _paused ? "pause"
                : _elevatorOpen ? "elevator"
                : _infrastructureOpen ? "infrastructure" : null;
            MenuNavigation.Begin(menuScope, !skillChrome || _treeChromeFocus);
            DrawHud();
            // The inventory draws with no dim overlay, because the trailing `!_inventoryOpen`
            // excludes it. The other menus listed darken the scene first.
            if ((_inventoryOpen || UpgradeMenuVisible || InfrastructureMenuVisible || _elevatorOpen || _paused || _completionOpen) && !_inventoryOpen)
            {
                VaultUI.Fill(new Rect(0f, 0f, _uiWidth, _uiHeight), VaultTheme.Overlay);
            }

            // Only one main menu draws. The results screen draws on top of whichever is open, and
            // the toast comes after it.
            if (_inventoryOpen)
                DrawInventory();
            else if (UpgradeMenuVisible)
                DrawUpgradeTree();
            else if (InfrastructureMenuVisible)
                DrawInfrastructure();
            else if (_elevatorOpen)
                DrawCargoElevator();
            else if (_paused)
                DrawPause();

            if (_completionOpen)
                DrawCompletion();

            DrawToast();
            MenuNavigation.End();
            if (menuScope != null && !skillChrome) InputPrompts.MenuHints(28f, _uiHeight - 34f);
            // The matrix is reset so later GUI code draws at normal scale.
            GUI.matrix = Matrix4x4.identity;
        }

        public void CloseUpgradeTree()
        {
            // timeScale changes only if the tree was actually open. The cursor relocks unless
            // pause or the results screen still needs it.
            bool wasOpen = _upgradeTreeOpen;
            _proficiencyStatsOpen = false;
            _upgradeTreeOpen = false;
            EndTerminalFocus();
            if (wasOpen && Application.isPlaying)
                Time.timeScale = _paused ? 0f : 1f;
            SetCursorLocked(!_paused && !_completionOpen);
        }

        public void CloseInfrastructure()
        {
            _infrastructureOpen = false;
            EndTerminalFocus();
            SetCursorLocked(!_paused && !_completionOpen);
        }

        void EndTerminalFocus()
        {
            // `_terminalFocus` stays set after End; clearing `_terminalUsesFocus` makes
            // TerminalMenuReady true again.
            _terminalFocus?.End(); _terminalUsesFocus = false;
        }

        void OnDisable()
        {
            // Stops the icon warmup and closes open menus. The camera focus is restored
            // immediately instead of being animated back.
            if (_proficiencyIconWarmup != null)
            {
                StopCoroutine(_proficiencyIconWarmup);
                _proficiencyIconWarmup = null;
            }
            if (_inventoryOpen)
                CloseInventory();

            if (_upgradeTreeOpen)
                CloseUpgradeTree();

            _optionsOpen = false;
            _upgradeTreeOpen = false;
            _infrastructureOpen = false;
            _terminalFocus?.RestoreImmediately();
        }

        /// <summary>
        /// While null, the save helpers use `_saveManager` instead.
        /// </summary>
        IGameplayHudSession _session;
        bool _proficiencyStatsOpen, _finalBuildTreeOpen;
        /// <summary>
        /// Cached build snapshot: null means DrawBuildStats recaptures on its next call.
        /// </summary>
        ProficiencyStats _buildStats;
        GUIStyle _statsName, _statsValue, _statsNote, _statsGain;
        GameProgressManager _progress;
        CoinFieldManager _field;
        Transform _player;
        ToolController _tools;
        SaveManager _saveManager;
        GameAudio _audio;
        UpgradeTerminal _upgradeTerminal;
        CargoElevator _cargoElevator;
        DepositMachine _depositMachine;
        InfrastructureTerminal _infrastructureTerminal;

        GUIStyle _titleStyle;
        GUIStyle _labelStyle;
        GUIStyle _smallStyle;
        GUIStyle _centerStyle;
        GUIStyle _promptStyle;
        GUIStyle _notificationStyle;
        GUIStyle _buttonStyle;
        GUIStyle _pauseStatusStyle;

        string _pauseSaveStatus;
        float _pauseSaveStatusUntil;
        string _notification;
        float _notificationUntil;
        /// <summary>
        /// The pickup total collects amounts inside one window that starts at
        /// `_pickupWindowStarted`. It is shown until `_pickupUntil`, and the kick lasts until
        /// `_pickupKickUntil`.
        /// </summary>
        int _pickupAmount;
        float _pickupUntil;
        float _pickupKickUntil;
        float _pickupKickStrength;
        float _pickupWindowStarted;
        QolHint _activeQolHint;
        float _qolHintStartedAt;
        bool _bagFullHintShown;
        const float QolHintFadeDuration = 0.3f;

        bool _upgradeTreeOpen;
        bool _infrastructureOpen;
        bool _elevatorOpen;
        bool _elevatorMoving;
        bool _paused;
        bool _optionsOpen;
        bool _newGameConfirmation;
        bool _startingNewGame;
        bool _leaveConfirmation;
        bool _quitToDesktop;
        bool _completionOpen;
        string _interactionPrompt;
        string _interactionPromptOnlyKey;
        TerminalCameraFocus _terminalFocus;
        bool _terminalUsesFocus;
        VaultCurseEnding _ending;
        bool _inventoryOpen;
        const float RejectionFeedbackDuration = 0.42f;
        GUIStyle _inventoryDescriptionStyle;
        ItemId _inspectedItem;
        ItemId? _dragItem, _lastClickedItem;
        Vector2 _dragStart, _inventoryScroll, _inventoryDetailScroll;
        ItemId? _detailScrollItem;
        bool _dragging;
        int _inventoryCategory;
        GUIStyle _passiveItemStyle;
        /// <summary>
        /// These are static, so every HUD instance shares the virtual size from the most recent
        /// DrawInterface call. DrawBuildStats lays out its cards from them.
        /// </summary>
        static float _uiWidth;
        static float _uiHeight;
        float _hudMessageBottom;
        float _aimReadoutY;
        Texture2D _bagIcon;
        Texture2D _chuteOverdriveIcon;
        ShopDisplayItem _shopPreview;
        SalvageAutomation _salvageAutomation;
        GUIStyle _bagStatusStyle;
        GUIStyle _bagCountStyle;
        GUIStyle _coinTotalStyle;
        GUIStyle _shopShortfallStyle;
        GUIStyle _shopPromptStyle;
        GUIStyle _qolHintStyle;
        GUIStyle _hudLabelStyle;
        GUIStyle _hudValueStyle;
        GUIStyle _aimStateStyle;
        GUIStyle _aimHintStyle;
        GUIStyle _masterGripLabel;
        GUIStyle _flowLabel;
        GUIStyle _flowValue;
        GUIStyle _browserPrimaryButton;
        GUIStyle _browserLabel;
        GUIStyle _browserNavTitle;
        GUIStyle _browserNavSub;
        GUIStyle _browserHeroTitle;
        GUIStyle _browserPoints;
        GUIStyle _browserCard;
        GUIStyle _browserCardBody;
        GUIStyle _browserCardSmall;
        GUIStyle _browserCardTitle;
        GUIStyle _browserCardHero;
        GUIStyle _browserCardLabel;
        Texture2D _browserCardTexture;
        bool _skillOverview;
        int _browserBranch, _browserTrack;
        SkillId? _browserInspect, _browserFocus, _cardPressed;
        float _prerequisiteHighlightUntil;
        Vector2 _browserDetailScroll;
        GUIStyle _browserBody, _browserTitle, _browserSmall, _browserButton, _browserRankNumber;
        GUIStyle _treeBranchStyle;
        SkillTreeDefinition _treeColumnTree;
        Rect _treeColumnViewport;
        Vector2 _treeColumnPan;
        float _treeColumnZoom;
        bool _treeChromeFocus;
        float _treeColumnWidthScale;
        SkillId? _selectedSkill, _hoveredSkill, _animatedSkill, _pressedSkill, _soundedSkill;
        float _skillLearnedAt;
        float _displaySkillProgress;
        Vector2 _treePan, _treeDragStart, _treeLastMouse, _treeFitSize;
        bool _treeFitted;
        SkillTreeDefinition _treeFitTree;
        bool _treePointerDown, _treeDragging;
        int _treePointerButton;
        Rect _skillTooltipRect;
        Rect _skillTooltipBridge;
        Rect _skillPrerequisiteRect;
        bool _treeNavigationSelection;
        bool _treeTooltipAnchored;
        Rect _treeTooltipAnchor;
        Vector2 _tooltipLinkStart;
        Vector2 _tooltipLinkEnd;
        Vector2 _treeLastHoverPointer;
        bool _treeHasHoverPointer;
        GUIStyle _skillNameStyle;
        GUIStyle _skillStateStyle;
        GUIStyle _treeDetailHeading;
        GUIStyle _treeDetailBody;
        GUIStyle _treeDetailStatus;
        Coroutine _proficiencyIconWarmup;
        string _proficiencyArtTree;
        bool _iconCreditsOpen;
        Vector2 _treeDetailScroll;
        SkillId? _treeDetailSkill;
    }
}
