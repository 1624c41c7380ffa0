/*
 * Draws the HUD's immediate-mode screens: vault improvements, the cargo lift, the pause menu with
 * its confirmations and settings, and the completion results. It also opens and closes the
 * inventory and controls the cursor and time scale. Flags such as _paused, _optionsOpen,
 * _leaveConfirmation, _newGameConfirmation, _completionOpen and _inventoryOpen choose which
 * routine draws and whether Time.timeScale sits at 0 with a free cursor. Screens that leave or
 * reload the scene try to save or clear progress first, and navigate only when that succeeds. Data
 * comes from an infrastructure terminal or cargo lift when one is assigned, otherwise from
 * _progress and the catalogs.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;

namespace GoldDigger
{
    public sealed partial class GoldDiggerHUD : MonoBehaviour
    {
        /// <summary>
        /// Panel height grows 86 px per project from a 190 px base, clamped to 420–720. For
        /// example, 3 projects give 190 + 258 = 448, and 7 projects give 792, which clamps to 720.
        /// Rows start 108 px below the panel top.
        /// </summary>
        void DrawInfrastructure()
        {
            // An assigned terminal supplies its own project list; without one, the catalog
            // defaults are listed.
            int count = _infrastructureTerminal != null ? _infrastructureTerminal.Projects.Count : InfrastructureCatalog.Defaults.Length;
            Rect panel = CenteredRect(900f, Mathf.Clamp(190f + count * 86f, 420f, 720f));
            DrawPanel(panel, new Color(0.045f, 0.035f, 0.025f, 0.99f));
            GUI.Label(new Rect(panel.x + 30f, panel.y + 20f, panel.width - 60f, 44f), "Build your vault", _notificationStyle);
            GUI.Label(new Rect(panel.x + 30f, panel.y + 64f, panel.width - 60f, 28f), $"{_progress.Money:N0} BANKED GOLD  /  VAULT IMPROVEMENTS", _centerStyle);
            for (int i = 0; i < count; i++)
            {
                // The same source is used as for count, so the index always stays within the list
                // being counted.
                InfrastructureDefinition entry = _infrastructureTerminal != null ? _infrastructureTerminal.Projects[i] : InfrastructureCatalog.Defaults[i];
                DrawInfrastructureRow(panel, panel.y + 108f + i * 86f, entry);
            }
            if (VaultUI.ActionButton(new Rect(panel.center.x - 100f, panel.yMax - 52f, 200f, 40f), "Close  [Esc]", _buttonStyle))
                CloseInfrastructure();
        }

        /// <summary>
        /// Rank, purchasability and the purchase itself all go through the terminal when present
        /// and through _progress otherwise. This keeps one row consistent with the panel's data
        /// source.
        /// </summary>
        void DrawInfrastructureRow(Rect panel, float y, InfrastructureDefinition project)
        {
            int rank = _infrastructureTerminal != null ? _infrastructureTerminal.GetRank(project) : _progress.GetInfrastructureLevel(project.Id);
            // A project counts as complete once its rank reaches or passes its maximum rank.
            bool complete = rank >= project.MaximumRank;
            bool canBuy = _infrastructureTerminal != null ? _infrastructureTerminal.CanPurchase(project) : _progress.CanPurchaseInfrastructure(project);
            VaultUI.Fill(new Rect(panel.x + 20f, y - 3f, panel.width - 40f, 78f), VaultTheme.Navigation, 6f);
            // Storage shows the tier the player is in, rank + 1, in Roman numerals: rank 0 shows
            // I, rank 1 shows II, and any higher rank shows III. The cargo elevator counts stops,
            // and every other project shows a plain rank fraction.
            string level = project.Id == InfrastructureUpgradeId.Storage ? "TIER " + ToRoman(rank + 1) :
                           project.Id == InfrastructureUpgradeId.CargoElevator ? $"{rank}/{project.MaximumRank} STOPS" : $"RANK {rank}/{project.MaximumRank}";
            GUI.Label(new Rect(panel.x + 34f, y, 530f, 27f), project.DisplayName, VaultUI.Heading);
            GUI.Label(new Rect(panel.x + 34f, y + 27f, 560f, 22f), project.Description, _smallStyle);
            GUI.Label(new Rect(panel.x + 34f, y + 49f, 560f, 22f), project.Effect, _smallStyle);
            GUI.Label(new Rect(panel.x + 602f, y + 2f, 95f, 28f), level, _centerStyle);
            // The price shown is for the current rank, which is the cost of the next purchase.
            string action = complete ? "Complete" : $"Build  {project.PriceForRank(rank):N0}";
            // Disabling GUI makes the button inert when the purchase isn't possible. The flag is
            // reset after the button so later controls are not greyed out.
            GUI.enabled = canBuy;
            if (VaultUI.ActionButton(new Rect(panel.x + 715f, y + 4f, 150f, 54f), action, VaultUI.Theme.CompactPrimary, true))
            {
                // The purchase sound plays only when the purchase call reports success.
                if (_infrastructureTerminal != null ? _infrastructureTerminal.TryPurchase(project) : _progress.TryPurchaseInfrastructure(project))
                    _audio?.PlayShopBuy();
            }
            GUI.enabled = true;
        }

        /// <summary>
        /// With no lift assigned, count is 0, so the loop never runs and the lift is not touched
        /// inside it. The panel then shows only the title and the close button.
        /// </summary>
        void DrawCargoElevator()
        {
            int count = _cargoElevator != null ? _cargoElevator.LayerCount : 0;
            Rect panel = CenteredRect(430f, 148f + count * 54f);
            DrawPanel(panel, new Color(0.025f, 0.04f, 0.05f, 0.99f));
            GUI.Label(new Rect(panel.x + 20f, panel.y + 22f, panel.width - 40f, 44f), "Atlas cargo lift", _notificationStyle);
            // Floors are listed from the highest index down, so index count-1 sits at the top.
            // With 3 floors, i = 2 lands at +72, i = 1 at +126 and i = 0 at +180 in a panel 148 +
            // 162 = 310 px tall.
            for (int i = count - 1; i >= 0; i--)
            {
                float y = panel.y + 72f + (count - 1 - i) * 54f;
                // A floor can be chosen only if it is authorized, its landing is accessible, and
                // it isn't the floor the player is already on.
                bool unlocked = _cargoElevator.IsAuthorized(i) && _cargoElevator.IsLayerAccessible(i) && i != _cargoElevator.CurrentFloor;
                // The suffix gives one reason in priority order: the current floor first, then
                // missing authorization, then an unexcavated landing.
                string suffix = i == _cargoElevator.CurrentFloor ? " · You are here" : !_cargoElevator.IsAuthorized(i) ? " · Not authorized" : !_cargoElevator.IsLayerAccessible(i) ? " · Excavate landing" : "";
                GUI.enabled = unlocked;
                if (VaultUI.ActionButton(new Rect(panel.x + 40f, y, panel.width - 80f, 48f), $"{_cargoElevator.GetLayerName(i)}{suffix}", _buttonStyle))
                {
                    // The menu closes and the cursor relocks before travel starts, so gameplay
                    // input resumes with the trip.
                    _elevatorOpen = false;
                    SetCursorLocked(true);
                    _cargoElevator.TravelTo(i);
                }
                GUI.enabled = true;
            }
            if (VaultUI.ActionButton(new Rect(panel.x + 115f, panel.yMax - 54f, 200f, 40f), "Close  [Esc]", _buttonStyle))
            {
                _elevatorOpen = false;
                SetCursorLocked(true);
            }
        }

        static string ToRoman(int value) => value switch { 2 => "II", 1 => "I", _ => "III" };

        /// <summary>
        /// Sub-screens take precedence in a fixed order: leave confirmation, then new-game
        /// confirmation, then settings. Only when none is open is the main pause panel drawn.
        /// </summary>
        void DrawPause()
        {
            if (_leaveConfirmation) { DrawLeaveConfirmation(); return; }
            if (_newGameConfirmation) { DrawNewGameConfirmation(); return; }
            if (_optionsOpen) { DrawOptions(); return; }
            Rect panel = CenteredRect(460f, 548f);
            VaultUI.Panel(panel);
            VaultUI.Fill(new Rect(panel.x + 40f, panel.y + 42f, 5f, 22f), VaultUI.Gold, 1f);
            VaultUI.Fill(new Rect(panel.x + 50f, panel.y + 42f, 5f, 22f), VaultUI.Gold, 1f);
            GUI.Label(new Rect(panel.x + 72f, panel.y + 28f, panel.width - 112f, 50f), "Paused", VaultUI.Title);
            if (VaultUI.ActionButton(new Rect(panel.x + 40f, panel.y + 112f, panel.width - 80f, 50f), "Resume", VaultUI.Theme.CompactPrimary, true))
                Resume();
            if (VaultUI.ActionButton(new Rect(panel.x + 40f, panel.y + 174f, panel.width - 80f, 50f), "Settings", _buttonStyle))
                _optionsOpen = true;

            // The outer GUI.enabled value is saved and restored, not forced to true. This way the
            // unstuck gate doesn't re-enable controls that an outer scope disabled.
            bool enabled = GUI.enabled;
            GUI.enabled = enabled && CanUnstuck;
            if (VaultUI.ActionButton(new Rect(panel.x + 40f, panel.y + 236f, panel.width - 80f, 50f), "Unstuck (+60s penalty)", _buttonStyle))
                TryUnstuck();
            GUI.enabled = enabled;
            VaultUI.Rule(panel.x + 40f, panel.y + 314f, panel.width - 80f);

            // Both buttons open the same confirmation; _quitToDesktop decides its wording and
            // where ReturnToMenu goes.
            if (VaultUI.ActionButton(new Rect(panel.x + 40f, panel.y + 342f, panel.width - 80f, 50f), "Main menu", _buttonStyle))
            { _quitToDesktop = false; _leaveConfirmation = true; }
            if (VaultUI.ActionButton(new Rect(panel.x + 40f, panel.y + 404f, panel.width - 80f, 50f), "Quit Game", _buttonStyle))
            { _quitToDesktop = true; _leaveConfirmation = true; }
            VaultUI.Rule(panel.x + 40f, panel.yMax - 76f, panel.width - 80f);
            Rect saveButton = new Rect(panel.xMax - 190f, panel.yMax - 60f, 150f, 36f);
            // Hover is sampled before the button is drawn so the disk icon below can change colour
            // with it.
            bool saveHovered = saveButton.Contains(Event.current.mousePosition);
            if (VaultUI.ActionButton(saveButton, "Save game", _buttonStyle))
            {
                // In test mode no save is attempted and the real save is left untouched. The
                // status uses unscaled time because the pause holds timeScale at 0, and it lasts 3
                // seconds.
                _pauseSaveStatus = _progress.TestingLoadoutActive
                    ? "Test mode · Save preserved"
                    : (SaveHudProgress() ? "Progress saved" : "Save failed · Please retry");
                _pauseSaveStatusUntil = Time.unscaledTime + 3f;
            }

            Color disk = saveHovered ? VaultUI.Cream : VaultUI.Gold;
            // The disk icon is built from filled rectangles in the hover-dependent colour against
            // the raised panel colour.
            Rect icon = new Rect(panel.x + 40f, saveButton.y + 8f, 18f, 20f);
            VaultUI.Fill(icon, disk, 2f);
            VaultUI.Fill(new Rect(icon.x + 4f, icon.y, 10f, 7f), VaultUI.Raised, 0f);
            VaultUI.Fill(new Rect(icon.x + 10f, icon.y + 1f, 2f, 4f), disk, 0f);
            VaultUI.Fill(new Rect(icon.x + 3f, icon.y + 11f, 12f, 9f), VaultUI.Raised, 1f);
            VaultUI.Fill(new Rect(icon.x + 5f, icon.y + 14f, 8f, 1f), disk, 0f);
            string statusText = Time.unscaledTime < _pauseSaveStatusUntil ? _pauseSaveStatus : "Save your progress";
            GUI.Label(new Rect(panel.x + 68f, saveButton.y, 190f, saveButton.height), statusText, VaultUI.Small);
        }

        /// <summary>
        /// Unstuck is offered only on the plain pause panel with no sub-screen, completion view,
        /// scene load or ending in control. Progress must allow it, and the player's controller
        /// must report that it can return to spawn.
        /// </summary>
        public bool CanUnstuck =>
            _paused && !_optionsOpen && !_leaveConfirmation && !_newGameConfirmation && !_completionOpen && !GameNavigation.IsLoading &&
            (_ending == null || !_ending.OwnsView) && _progress != null && _progress.CanUseUnstuck &&
            _player != null && _player.TryGetComponent(out FirstPersonController controller) && controller.CanReturnToSpawn;

        /// <summary>
        /// Any lift trip is cancelled before the teleport. If ReturnToSpawn fails, nothing is
        /// recorded and false is returned. On success, the active deposit and salvage travel
        /// tracking are reset before the use is recorded and saved. A failed save still leaves the
        /// unstuck applied and only changes the notification.
        /// </summary>
        public bool TryUnstuck()
        {
            if (!CanUnstuck) return false;
            // CanUnstuck has already confirmed that this component exists.
            FirstPersonController controller = _player.GetComponent<FirstPersonController>();
            if (_cargoElevator != null && _cargoElevator.IsMoving) _cargoElevator.CancelTravel();
            if (!controller.ReturnToSpawn()) return false;

            _progress.ActiveDeposit?.CancelDeposit();
            _salvageAutomation?.ResetTravelTracking();
            _progress.RecordUnstuck();
            bool saved = _progress.TestingLoadoutActive || SaveHudProgress();
            SetInteractionPrompt(null, null);
            Resume();
            ShowNotification(saved
                ? "UNSTUCK · +60 seconds to your final time"
                : "UNSTUCK · +60 seconds · Save failed; please retry saving", 5f);
            return true;
        }

        /// <summary>
        /// Save-and-leave is disabled in test mode and during a load; cancel and
        /// leave-without-saving are blocked only during a load.
        /// </summary>
        void DrawLeaveConfirmation()
        {
            Rect panel = CenteredRect(620f, 248f);
            VaultUI.Panel(panel);
            GUI.Label(new Rect(panel.x + 28f, panel.y + 24f, panel.width - 56f, 44f),
                _quitToDesktop ? "Quit game?" : "Return to the main menu?", VaultUI.Heading);
            GUI.enabled = !_progress.TestingLoadoutActive && !GameNavigation.IsLoading;
            if (VaultUI.ActionButton(new Rect(panel.x + 28f, panel.y + 92f, panel.width - 56f, 48f),
                _quitToDesktop ? "Save and quit" : "Save and return to menu", VaultUI.Theme.CompactPrimary, true)) ReturnToMenu(true);

            GUI.enabled = !GameNavigation.IsLoading;
            if (VaultUI.ActionButton(new Rect(panel.x + 28f, panel.y + 160f, 220f, 48f), "Cancel  [Esc]", _buttonStyle)) _leaveConfirmation = false;
            if (VaultUI.ActionButton(new Rect(panel.x + 268f, panel.y + 160f, 324f, 48f), "Leave without saving", _buttonStyle)) ReturnToMenu(false);
            GUI.enabled = true;
        }

        /// <summary>
        /// Does nothing while an ending owns the view, in skill-tree-only mode, or when already
        /// paused. Otherwise it closes the inventory, upgrade tree, infrastructure and lift screens
        /// before freezing time and freeing the cursor.
        /// </summary>
        void PauseForExternalUI()
        {
            if (_ending != null && _ending.OwnsView)
                return;
            if (SkillTreeOnly) return;
            if (_paused) return;
            if (_inventoryOpen) CloseInventory();
            CloseUpgradeTree();
            CloseInfrastructure();
            _elevatorOpen = false;
            _paused = true;
            Time.timeScale = 0f;
            SetCursorLocked(false);
        }

        /// <summary>
        /// The menu scene is checked only when returning to the menu, not when quitting. A
        /// completed run clears its save whatever save says; otherwise a requested save must
        /// succeed. Either failure shows a message and keeps the session open.
        /// </summary>
        void ReturnToMenu(bool save)
        {
            if (!_quitToDesktop && !Application.CanStreamedLevelBeLoaded("Assets/GoldDigger/Scenes/MainMenu.unity"))
            {
                ShowNotification("Main menu scene is missing from this build.", 4f);
                return;
            }
            if (_progress.IsComplete)
            {
                if (!ClearHudCompletedRun())
                {
                    ShowNotification("Could not clear the completed save. Please try again.", 5f);
                    return;
                }
            }
            else if (save && !SaveHudProgress())
            {
                ShowNotification("Save failed. Your session is still open; retry saving before leaving.", 5f);
                return;
            }
            // Without a session, lifetime coins are saved here; with one, the session's leave
            // preparation runs instead.
            if (_session == null) _saveManager?.SaveLifetimeCoins();
            _session?.PrepareToLeave();
            if (_quitToDesktop) GameNavigation.Quit();
            else GameNavigation.MainMenu();
        }

        /// <summary>
        /// The current scene is reloaded by path. Setting _startingNewGame disables both buttons,
        /// and makes CancelNewGame ignore Esc, while the async load runs.
        /// </summary>
        void DrawNewGameConfirmation()
        {
            Rect panel = CenteredRect(560f, 230f);
            VaultUI.Panel(panel);
            GUI.Label(new Rect(panel.x + 28f, panel.y + 28f, panel.width - 56f, 80f),
                "Do you want to delete the save file and start a new game?", VaultUI.Center);
            GUI.enabled = !_startingNewGame;
            if (VaultUI.ActionButton(new Rect(panel.x + 28f, panel.y + 144f, 190f, 52f), "Cancel  [Esc]", _buttonStyle)) CancelNewGame();
            if (VaultUI.ActionButton(new Rect(panel.x + 236f, panel.y + 144f, 296f, 52f), "Start new game", VaultUI.Theme.CompactPrimary, true))
            {
                string scene = gameObject.scene.path;
                if (!Application.CanStreamedLevelBeLoaded(scene))
                {
                    ShowNotification("This scene cannot be restarted.", 4f);
                }
                else if (StartHudNewGame())
                {
                    _startingNewGame = true;
                    // Time scale is global and outlives scene loads, so it is restored from the
                    // paused 0 before loading.
                    Time.timeScale = 1f;
                    SceneManager.LoadSceneAsync(scene);
                }
                else ShowNotification("Could not start a new game. Your current session is still open.", 4f);
            }
            GUI.enabled = true;
        }

        /// <summary>
        /// Cancelling is refused once a new game has started loading.
        /// </summary>
        void CancelNewGame()
        {
            if (!_startingNewGame) _newGameConfirmation = false;
        }

        /// <summary>
        /// The settings panel reports when it should close, and that clears _optionsOpen so the
        /// pause panel returns.
        /// </summary>
        void DrawOptions()
        {
            if (SettingsPanel.Draw(CenteredRect(600f, SettingsPanel.Height), _audio))
                _optionsOpen = false;
        }

        /// <summary>
        /// The final build stats and final build tree replace this panel when open. The centered
        /// styles are built again on each call from the shared VaultUI styles.
        /// </summary>
        void DrawCompletion()
        {
            if (_proficiencyStatsOpen) { DrawBuildStats(true); return; }
            if (_finalBuildTreeOpen) { DrawUpgradeTree(); return; }
            SetCursorLocked(false);
            Rect panel = CenteredRect(680f, 500f);
            VaultUI.Theme.Panel(panel, 78f);
            GUIStyle title = new GUIStyle(VaultUI.Title) { alignment = TextAnchor.MiddleCenter, fontSize = 40 };
            GUIStyle body = new GUIStyle(VaultUI.Body) { alignment = TextAnchor.MiddleCenter };
            GUIStyle small = new GUIStyle(VaultUI.Caption) { alignment = TextAnchor.MiddleCenter };
            GUI.Label(new Rect(panel.x + 30f, panel.y + 32f, panel.width - 60f, 60f), "Every last coin.", title);
            GUI.Label(new Rect(panel.x + 30f, panel.y + 102f, panel.width - 60f, 36f), "1,000,000 coins collected. Every one delivered.", body);
            VaultUI.Rule(panel.x + 100f, panel.y + 158f, panel.width - 200f);
            GUI.Label(new Rect(panel.x + 30f, panel.y + 179f, panel.width - 60f, 24f), "YOUR COMPLETION TIME", small);
            string completionTime = FormatRunTime(_progress.ExactPlayTimeSeconds);
            GUIStyle timeStyle = new GUIStyle(title) { fontSize = 34 };
            timeStyle.normal.textColor = VaultTheme.GoldLight;
            GUI.Label(new Rect(panel.x + 30f, panel.y + 205f, panel.width - 60f, 48f), completionTime, timeStyle);
            // The breakdown appears only if unstuck was used, showing active play time plus the
            // accumulated penalty.
            if (_progress.UnstuckUses > 0)
                GUI.Label(new Rect(panel.x + 30f, panel.y + 252f, panel.width - 60f, 22f),
                    $"Play time {FormatRunTime(_progress.ActivePlayTimeSeconds)} + {_progress.UnstuckPenaltySeconds:N0}s unstuck penalty", small);
            GUIStyle finalRow = new GUIStyle(VaultUI.Small)
            { alignment = TextAnchor.MiddleCenter };
            Rect extrasRow = new Rect(panel.x + 40f, panel.y + 270f, panel.width - 80f, 44f);
            string freeplayStatus;
            // A non-freeplay clear without a session shows the Steam upload status, or "Steam is
            // unavailable." when there is no instance. Freeplay shows the next clear number,
            // CompletedVaults + 1.
            if (!_progress.IsFreeplay)
                freeplayStatus = _session == null ? (SteamService.Instance?.UploadStatus ?? "Steam is unavailable.") : "Development level · This time is not ranked.";
            else
                freeplayStatus = $"FREEPLAY · {(_session == null ? "Vault" : _progress.Level.title)} {_progress.CompletedVaults + 1L} cleared. This time is not ranked.";
            GUI.Label(extrasRow, freeplayStatus, finalRow);
            GUI.Label(new Rect(panel.x + 30f, panel.y + 312f, panel.width - 60f, 42f), _session == null ? "Keep your upgrades. Refill the vault. Earn more points.\nFurther clears do not count toward leaderboards." : "Keep your upgrades. Refill the " + _progress.Level.title.ToLowerInvariant() + ". Earn more points.\nFurther clears do not count toward leaderboards.", small);
            GUI.enabled = !_startingNewGame;
            if (VaultUI.ActionButton(new Rect(panel.x + 30f, panel.y + 365f, 300f, 50f), "Keep Playing", VaultUI.Theme.CompactPrimary, true))
            {
                string scene = gameObject.scene.path;
                if (!Application.CanStreamedLevelBeLoaded(scene))
                    ShowNotification("This scene cannot be restarted.", 4f);
                else if (ContinueHudRun(() =>
                {
                    Time.timeScale = 1f;
                    SceneManager.LoadSceneAsync(scene);
                }))
                    _startingNewGame = true;
                else
                    ShowNotification(HudSaveStatus ?? "Could not start freeplay. Your completed run is still open.", 5f);
            }
            if (VaultUI.ActionButton(new Rect(panel.x + 346f, panel.y + 365f, 304f, 50f), "Main menu", VaultUI.Theme.Compact))
            { _quitToDesktop = false; ReturnToMenu(false); }
            if (VaultUI.ActionButton(new Rect(panel.x + 190f, panel.y + 431f, 300f, 42f), "View final build", VaultUI.Theme.Compact))
                OpenBuildStats(true);
            GUI.enabled = true;
        }

        /// <summary>
        /// Converts seconds to whole milliseconds, rounding up: 12.3441 s gives 12344.1, which
        /// becomes 12345 ms. Anything above int.MaxValue / 1000, about 2,147,483 s or roughly 24.9
        /// days, and NaN fail the negated test and return the fallback text.
        /// </summary>
        static string FormatRunTime(double seconds)
        {
            if (!(seconds <= int.MaxValue / 1000d)) return "Over 24 days";
            return SpeedrunRanking.FormatTime((int)Math.Ceiling(seconds * 1000d));
        }

        /// <summary>
        /// Pending presentation settings are flushed before the pause and settings flags clear,
        /// time resumes and the cursor relocks.
        /// </summary>
        void Resume()
        {
            PresentationSettings.Flush();
            _optionsOpen = false;
            _paused = false;
            Time.timeScale = 1f;
            SetCursorLocked(true);
        }

        /// <summary>
        /// When an ending object exists or in skill-tree-only mode, the results screen is not
        /// opened here.
        /// </summary>
        void OnGameCompleted()
        {
            if (_ending != null) return;
            if (SkillTreeOnly) return;
            ShowCompletionResults();
        }

        /// <summary>
        /// Setting _notificationUntil to 0 hides any current notification; results and pause are
        /// dismissed and the cursor relocks for the ending.
        /// </summary>
        public void BeginEndingPresentation()
        {
            _completionOpen = false;
            _paused = false;
            _notificationUntil = 0f;
            SetInteractionPrompt(null, null);
            SetCursorLocked(true);
        }

        /// <summary>
        /// Other screens are closed and the final-build sub-views are reset, so DrawCompletion
        /// shows the summary first.
        /// </summary>
        public void ShowCompletionResults()
        {
            if (_inventoryOpen) CloseInventory();
            CloseUpgradeTree();
            CloseInfrastructure();
            _proficiencyStatsOpen = _finalBuildTreeOpen = false;
            _completionOpen = true;
            SetCursorLocked(false);
        }

        /// <summary>
        /// The Heading reference works as a cache key. Styles are copied or rebuilt only when
        /// VaultUI hands out a new Heading instance.
        /// </summary>
        void EnsureStyles()
        {
            VaultUI.Ensure();
            if (_titleStyle == VaultUI.Heading)
                return;
            _titleStyle = VaultUI.Heading;
            _labelStyle = VaultUI.Body;
            _smallStyle = VaultUI.Small;
            _centerStyle = VaultUI.Center;
            _promptStyle = new GUIStyle(VaultUI.Heading) { fontSize = 20, alignment = TextAnchor.MiddleCenter, wordWrap = true };
            _notificationStyle = new GUIStyle(VaultUI.Title) { alignment = TextAnchor.MiddleCenter };
            _buttonStyle = VaultUI.Button;
            _pauseStatusStyle = new GUIStyle(VaultUI.Small) { alignment = TextAnchor.MiddleRight };
        }

        /// <summary>
        /// Sets all eight normal and "on" states so the colour holds through hover, press and
        /// focus.
        /// </summary>
        static void SetTextColor(GUIStyle style, Color color)
        {
            style.normal.textColor = color;
            style.hover.textColor = color;
            style.active.textColor = color;
            style.focused.textColor = color;
            style.onNormal.textColor = color;
            style.onHover.textColor = color;
            style.onActive.textColor = color;
            style.onFocused.textColor = color;
        }

        static void DrawPanel(Rect rect, Color color)
        {
            VaultUI.Panel(rect, false);
        }

        /// <summary>
        /// Centres on the UI canvas size: on 1920×1080, a 460×548 panel sits at x = 730, y = 266.
        /// </summary>
        static Rect CenteredRect(float width, float height)
        {
            return new Rect((_uiWidth - width) * 0.5f, (_uiHeight - height) * 0.5f, width, height);
        }

        /// <summary>
        /// Outside play mode the cursor is left alone.
        /// </summary>
        void SetCursorLocked(bool locked)
        {
            if (!Application.isPlaying) return;
            SetCursorState(locked);
        }

        /// <summary>
        /// Each property is written only when it changes. The cursor stays hidden when unlocked if
        /// a controller is in use.
        /// </summary>
        static void SetCursorState(bool locked)
        {
            CursorLockMode mode = locked ? CursorLockMode.Locked : CursorLockMode.None;
            if (Cursor.lockState != mode)
                Cursor.lockState = mode;
            bool visible = !locked && !GameInput.UsesController;
            if (Cursor.visible != visible)
                Cursor.visible = visible;
        }

        /// <summary>
        /// Time scale is restored to 1 so a HUD destroyed while paused doesn't leave the game
        /// frozen; progress event handlers are detached only when progress exists.
        /// </summary>
        void OnDestroy()
        {
            PresentationSettings.Flush();
            Time.timeScale = 1f;
            if (_progress == null) return;
            _progress.GameCompleted -= OnGameCompleted;
            _progress.SkillPointsEarned -= OnSkillPointsEarned;
            _progress.SkillLearned -= OnSkillLearned;
            _progress.ProgressChanged -= InvalidateBuildStats;
            _progress.GoldRushStarted -= OnGoldRushStarted;
        }
        public bool InventoryVisible => _inventoryOpen;

        /// <summary>
        /// Losing focus cancels any inventory drag, flushes settings and, when in play with
        /// progress and no load under way, pauses through PauseForExternalUI.
        /// </summary>
        private void OnApplicationFocus(bool focused)
        {
            if (focused) return;
            _dragItem = null;
            _dragging = false;
            PresentationSettings.Flush();
            if (Application.isPlaying && _progress != null && !GameNavigation.IsLoading)
                PauseForExternalUI();
        }

        /// <summary>
        /// Requires progress and tools. While another screen blocks gameplay, opening is refused
        /// unless that screen is the pause menu, which the inventory then replaces.
        /// </summary>
        public void OpenInventory()
        {
            if (_progress == null || _tools == null) return;
            if (BlocksGameplay && !_paused) return;
                
            _paused = false;
            _optionsOpen = false;
            _inventoryOpen = true;
            // The equipped tool value is cast straight to an item id so the inspector starts on
            // the current tool.
            _inspectedItem = (ItemId)_progress.EquippedTool;
            _inventoryCategory = 0;
            _inventoryScroll = Vector2.zero;
            _dragItem = null;
            _dragging = false;
            _lastClickedItem = null;

            // Time is frozen even though _paused is cleared; CloseInventory is what restores it.
            if (Application.isPlaying)
                Time.timeScale = 0f;
            SetCursorLocked(false);
        }

        public void CloseInventory()
        {
            _inventoryOpen = false;
            _dragItem = null;
            _dragging = false;

            if (Application.isPlaying)
                Time.timeScale = 1f;

            // The cursor relocks only if no other screen still blocks gameplay.
            SetCursorLocked(!BlocksGameplay);
        }

        /// <summary>
        /// Passive or unknown items can't be equipped. For unowned items an error sound and message
        /// play. The result is true only if the tool selection actually changed the equipped tool.
        /// </summary>
        public bool EquipInventoryItem(ItemId id)
        {
            ItemDefinition item = ItemCatalog.Get(id);
            if (item == null || item.IsPassive || _progress == null || _tools == null)
                return false;

            if (!_progress.OwnsItem(id))
            {
                MenuAudio.Error();
                ShowToolUnavailable(item.Tool);
                return false;
            }

            _tools.Select(item.Tool);
            return _progress.EquippedTool == item.Tool;
        }


        /// <summary>
        /// Rebuilds the list of owned items for the current category. Category 0 holds active
        /// items, 1 carry bonuses, 2 deposit multipliers without a carry bonus, 3 utilities, and
        /// any other value trinkets.
        /// </summary>
        void CollectVisibleItems()
        {
            _visibleItems.Clear();

            foreach (ItemDefinition item in ItemCatalog.All)
            {
                if (!_progress.OwnsItem(item.Id))
                    continue;

                bool visible = _inventoryCategory switch
                {
                    0 => !item.IsPassive,
                    1 => item.CarryBonus > 0,
                    2 => item.DepositMultiplier > 1f && item.CarryBonus == 0,
                    3 => item.IsUtility,
                    _ => item.IsTrinket
                };

                if (visible)
                    _visibleItems.Add(item);
            }
        }
    }
}
