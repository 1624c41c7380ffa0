/*
 * Draws the main menu with Unity's immediate-mode GUI. It shows a shaded backdrop, a lifetime
 * banked-coin summary, a level or ruleset picker, the play, settings and quit buttons, and
 * leaderboard panels fed by SteamService. Start imports save files into the banking stats and may
 * submit or report the result. Update re-reads the stats every two real-time seconds and lets back
 * input close the open overlay. OnGUI scales a 1280×800 reference layout to the screen and calls
 * Draw. Draw picks a MenuNavigation scope from the overlay flags, builds its styles and textures
 * once, disables the base controls while an overlay or load is active, and draws overlays last so
 * they cover the menu.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace GoldDigger
{
    public sealed class MainMenuUI : MonoBehaviour
    {
        /// <summary>
        /// Drawn at the top left when set, either from the inspector or through ConfigureLogo;
        /// while it is null, no logo is drawn.
        /// </summary>
        [SerializeField] private Texture2D logoTexture;
        public void ConfigureLogo(Texture2D texture) => logoTexture = texture;
        /// <summary>
        /// The three overlay flags. Draw chooses the navigation scope with confirmation first, then
        /// settings, then credits, and any one of them disables the base menu controls.
        /// </summary>
        bool _confirmNewGame;
        bool _settingsOpen;
        bool _creditsOpen;
        /// <summary>
        /// Scroll offsets of the global and friends boards. They are reset to zero whenever the
        /// level, ruleset, season or ranking type changes, so a newly shown list starts at its top.
        /// </summary>
        Vector2 _globalScroll, _friendScroll;
        /// <summary>
        /// Shown under the buttons. Play sets it when loading fails, and picking another level
        /// clears it.
        /// </summary>
        string _message;
        /// <summary>
        /// Built together on the first Draw, after VaultUI.Ensure has made the theme available;
        /// _rowName being null is the signal to build them.
        /// </summary>
        GUIStyle _rowName, _rowTime, _boardTitle, _timeCaption, _creditsButton, _versionLabel,
            _rankingNote, _rankingNoteShadow, _bankedValue;
        /// <summary>
        /// Cached by RefreshLifetimeCoins. It is null only before the first refresh, and empty
        /// whenever the total must stay hidden.
        /// </summary>
        string _bankedText;
        string _bankedOwner;
        long _bankedTotal;
        /// <summary>
        /// Real-time deadline for the next refresh. Its starting value of zero makes the first
        /// Update refresh at once.
        /// </summary>
        float _nextBankedRefresh;
        bool _bankedAvailable;
        string _bankingLocalIssue;
        VaultTheme _theme;
        /// <summary>
        /// Gradient textures made on first use. They carry HideAndDontSave, so OnDestroy destroys
        /// them explicitly.
        /// </summary>
        Texture2D _shade;
        Texture2D _floorShade;

        void Start()
        {
            // The only call with persist set. It imports every release level's save and may submit
            // or report the banked total; the periodic refreshes only read.
            RefreshLifetimeCoins(persist: true);
            // Restores normal time flow and a free cursor. The cursor stays hidden when a
            // controller is the active input.
            Time.timeScale = 1f;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = !GameInput.UsesController;
            // Puts the collectors board in view before the banking and leaderboard refreshes are
            // requested.
            SteamService.Instance?.SelectCollectorsLeaderboard(false);
            SteamService.Instance?.RefreshBankingForMenu();
            SteamService.Instance?.RefreshLeaderboard();
        }

        void Update()
        {
            // Uses unscaled real time, so the two-second polling keeps running even if timeScale
            // were zero.
            if (Time.realtimeSinceStartup >= _nextBankedRefresh)
            {
                _nextBankedRefresh = Time.realtimeSinceStartup + 2f;
                RefreshLifetimeCoins(persist: false);
            }
            // Back input is ignored while a scene is loading. Credits close first. An open
            // settings panel then gets the first chance to consume back itself, and the return
            // stops further handling that frame. Otherwise the confirmation is dismissed and
            // settings close.
            if ((GameInput.BackPressed || SettingsPanel.RecoveryBackPressed) && !GameNavigation.IsLoading)
            {
                if (_creditsOpen) _creditsOpen = false;
                else if (_settingsOpen && SettingsPanel.HandleBack()) return;
                else
                {
                    _confirmNewGame = false;
                    if (_settingsOpen)
                    {
                        _settingsOpen = false;
                        // Settings closed through back are flushed here. OnDestroy flushes them
                        // again if the menu is torn down while they are open.
                        SettingsPanel.Flush();
                    }
                }
            }
        }

        void OnGUI()
        {
            // Fits the 1280×800 layout inside the screen. For 1920×1080, scale = min(1.5, 1.35) =
            // 1.35, so Draw receives 1422.2×800. One logical dimension always equals its reference
            // size and the other is at least as large.
            float scale = Mathf.Min(Screen.width / 1280f, Screen.height / 800f);
            Matrix4x4 old = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(Vector3.one * scale);
            Draw(Screen.width / scale, Screen.height / scale, SteamService.Instance);
            GUI.matrix = old;
        }

        public void Draw(float width, float height, SteamService steam)
        {
            // One scope per frame, chosen by the same priority as the overlays: confirmation, then
            // settings, then credits, then the base menu. Navigation is only active while nothing
            // is loading.
            MenuNavigation.Begin(
                _confirmNewGame ? "new-game" :
                _settingsOpen ? SettingsPanel.NavigationScope :
                _creditsOpen ? "main-menu-credits" : "main-menu",
                !GameNavigation.IsLoading);
            VaultUI.Ensure();
            // The theme check also rebuilds the styles if the cached theme was lost.
            if (_rowName == null || _theme == null)
            {
                _theme = VaultUI.Theme;
                _rowName = new GUIStyle(_theme.Body) { fontSize = 16, wordWrap = false, richText = false };
                _rowTime = new GUIStyle(_rowName) { alignment = TextAnchor.MiddleRight };
                _boardTitle = new GUIStyle(_theme.Heading) { fontSize = 20 };
                _timeCaption = new GUIStyle(_theme.Caption) { alignment = TextAnchor.MiddleRight };
                _creditsButton = new GUIStyle(_theme.Compact) { fontSize = 17 };
                _versionLabel = new GUIStyle(_theme.Caption)
                { alignment = TextAnchor.MiddleRight, fontSize = 14 };
                _rankingNote = new GUIStyle(_theme.Body)
                {
                    font = Resources.Load<Font>("UI/Fonts/Rajdhani-Bold"),
                    fontSize = 20, alignment = TextAnchor.MiddleLeft,
                    wordWrap = true, richText = false
                };
                _rankingNote.normal.textColor = Color.white;
                _rankingNoteShadow = new GUIStyle(_rankingNote);
                _rankingNoteShadow.normal.textColor = new Color(0f, 0f, 0f, 0.9f);
                _bankedValue = new GUIStyle(_theme.Heading)
                {
                    alignment = TextAnchor.MiddleLeft, fontSize = 24,
                    richText = false
                };
                _bankedValue.normal.textColor = VaultTheme.GoldLight;
            }
            // Horizontal darkening from the left edge. SmoothStep clamps t*2, so alpha eases from
            // 0.83 at pixel 0 to 0.04 around pixel 128 and stays at 0.04 across the right half.
            if (_shade == null)
            {
                _shade = new Texture2D(256, 1) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
                for (int i = 0; i < 256; i++)
                {
                    float t = i / 255f;
                    _shade.SetPixel(i, 0, new Color(0.025f, 0.02f, 0.014f,
                        Mathf.Lerp(0.83f, 0.04f, Mathf.SmoothStep(0f, 1f, t * 2f))));
                }
                _shade.Apply();
            }
            GUI.DrawTexture(new Rect(0, 0, width, height), _shade, ScaleMode.StretchToFill);
            if (_floorShade == null)
            {
                // Vertical shade. Texture row 0 is the bottom, so alpha is 0.22 at the floor and
                // falls quadratically to 0 at the top; row 64 gives about 0.22×0.246 ≈ 0.054.
                _floorShade = new Texture2D(1, 128) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp };
                for (int i = 0; i < 128; i++)
                    _floorShade.SetPixel(0, i, new Color(0.035f, 0.027f, 0.014f, 0.22f * Mathf.Pow(1f - i / 127f, 2f)));
                // The second argument makes the texture non-readable after upload, dropping its
                // CPU-side pixel copy.
                _floorShade.Apply(false, true);
            }
            GUI.DrawTexture(new Rect(0, 0, width, height), _floorShade, ScaleMode.StretchToFill);
            // Covers a Draw that runs before Update's first refresh.
            if (_bankedText == null) RefreshLifetimeCoins(persist: false);
            _bankedValue.fontSize = 24;
            if (!GameNavigation.IsLoading)
            {
                // The required minimum is the profile's own minimum. When the profile belongs to
                // the signed-in Steam user, it is raised to the larger value Steam knows about.
                long minimum = BankingProfiles.MinimumBanked(_bankedOwner);
                if (steam != null && _bankedOwner == steam.UserId.ToString(CultureInfo.InvariantCulture))
                    minimum = Math.Max(minimum, steam.KnownMinimumBanked);
                bool recoveryChecking = steam != null && (steam.CheckingBankingHistory || steam.BankingRecoveryPending);
                // A total below the minimum hides the amount and switches the caption to the
                // recovery message.
                bool recoveryPending = _bankedTotal < minimum;
                if (!string.IsNullOrEmpty(_bankedText) && _bankedAvailable &&
                    !recoveryChecking && !recoveryPending)
                {
                    float coinWidth = _bankedValue.CalcSize(new GUIContent(_bankedText)).x;
                    VaultUI.Coin(new Rect(44f, 23f, 24f, 24f));
                    GUI.Label(new Rect(78f, 19f, coinWidth + 2f, 32f),
                        new GUIContent(_bankedText, "Lifetime coins banked across all runs"),
                        _bankedValue);
                }
                // Caption precedence: recovery needed, then the local history issue, then Steam's
                // loading or sync status, and finally the offline note when Steam is absent.
                GUI.Label(new Rect(78f, 49f, 440f, 23f),
                    recoveryPending ? "Banking history needs recovery" :
                    _bankingLocalIssue ?? (steam != null
                        ? steam.CheckingBankingHistory ? "Loading banking history…" : steam.BankingSyncStatus
                        : "Offline · saved locally"),
                    _theme.Caption);
            }
            // The incoming enabled state is kept so it can be restored after the base controls,
            // which are disabled under any overlay or load.
            bool enabled = GUI.enabled; GUI.enabled = enabled && !GameNavigation.IsLoading && !_confirmNewGame && !_settingsOpen && !_creditsOpen;
            const float x = 86;
            // Centres a 720-unit column vertically, never above 18. At height 800 it starts at 40;
            // at 1024 it starts at 152.
            float logoTop = Mathf.Max(18f, (height - 720f) * 0.5f);
            if (logoTexture != null)
                GUI.DrawTexture(new Rect(30f, logoTop, 500f, 300f), logoTexture,
                    ScaleMode.ScaleToFit,
                    true);
            // The level with id "vault" offers a ruleset choice in place of the level buttons.
            if (GameNavigation.SelectedLevel.id == "vault")
                DrawRulesetSelector(new Rect(x, logoTop + 304f, 356f, 56f), steam);
            else DrawLevelSelector(new Rect(x, logoTop + 310f, 356f, 44f));
            bool canContinue = SaveManager.HasSavedGame;
            // Captured after the overlay check, so the Refresh button later follows the same
            // disabled state as the menu buttons.
            bool savedGameEnabled = GUI.enabled;
            float y = logoTop + 368f;
            // Continue only exists when a save does. New Game becomes the primary button when
            // there is no save, and asks for confirmation when one would be replaced.
            if (canContinue && MenuButton(new Rect(x, y, 356f, 68f),
                "Continue" + SaveManager.SavedRulesetCaption, true)) Play(fresh: false);
            y += 80f; if (MenuButton(new Rect(x, y, 356f, 60f), "New Game",
                !canContinue)) { if (canContinue) _confirmNewGame = true; else Play(fresh: true); }
            y += 72f; if (MenuButton(new Rect(x, y, 356f, 60f), "Settings")) _settingsOpen = true;
            y += 72f; if (MenuButton(new Rect(x, y, 356f, 60f), "Quit Game")) GameNavigation.Quit();
            if (!string.IsNullOrEmpty(_message))
                GUI.Label(new Rect(x, y + 76f, 356f, 46f), _message, _theme.Small);
            if (VaultUI.ActionButton(new Rect(32f, height - 70f, 116f, 34f), "Credits", _creditsButton, true, true))
            {
                _creditsOpen = true;
                CreditsPanel.Open();
            }
            // The left 584 units hold the menu column and 32 units form the right margin. At width
            // 1280: boardArea = 664, global = min(440, 356.4), friends = min(360, 291.6),
            // globalLeft = 891.6 and friendLeft = 584.
            float boardArea = width - 584f - 32f;
            float globalWidth = Mathf.Min(440f, (boardArea - 16f) * 0.55f);
            float friendWidth = Mathf.Min(360f, (boardArea - 16f) * 0.45f);
            float globalLeft = width - 32f - globalWidth;
            float friendLeft = globalLeft - 16f - friendWidth;
            // At height 800, top = 100 and boardHeight = min(548, 588) = 548, leaving 112 units
            // below for the note and Refresh.
            float top = Mathf.Max(90f, (height - 600f) * 0.5f);
            float boardHeight = Mathf.Min(548f, height - top - 112f);
            DrawRankingSelector(new Rect(width - 450f, 14f, 418f, 34f), steam);
            // Collector rankings use one wide global board spanning both columns. The friends
            // board is drawn only for timed rankings, and it is shorter.
            bool collectorBoard = steam == null || steam.ViewingCollectors;
            DrawSeasonSelector(new Rect(globalLeft, top - 38f, globalWidth, 30f), steam);
            DrawBoard(new Rect(collectorBoard ? friendLeft : globalLeft, top, collectorBoard ? friendWidth + 16f + globalWidth : globalWidth, boardHeight), steam, friends: false, ref _globalScroll);
            if (!collectorBoard)
                DrawBoard(new Rect(friendLeft, top, friendWidth, Mathf.Min(408f, boardHeight - 40f)), steam, friends: true, ref _friendScroll);
            if (collectorBoard)
            {
                // The note is trimmed by 120 units so its right edge, width − 152, stops short of
                // the Refresh button at width − 134. The first label is a shadow offset by 1.5
                // units.
                Rect noteArea = new Rect(friendLeft, top + boardHeight + 10f, friendWidth + 16f + globalWidth - 120f, 44f);
                GUI.Label(new Rect(noteArea.x + 13.5f, noteArea.y + 5.5f,
                        noteArea.width - 24f, noteArea.height - 8f),
                    "Rounded down to whole thousands.", _rankingNoteShadow);
                GUI.Label(new Rect(noteArea.x + 12f, noteArea.y + 4f,
                        noteArea.width - 24f, noteArea.height - 8f),
                    "Rounded down to whole thousands.", _rankingNote);
            }
            // Refresh needs the base menu enabled, a Steam service and no leaderboard read in
            // progress.
            GUI.enabled = savedGameEnabled && steam != null && !steam.IsLoading;
            if (VaultUI.ActionButton(new Rect(width - 134f, top + boardHeight + 14f, 102f, 36f), "Refresh", _theme.Compact, true, true)) steam.RefreshLeaderboard();
            GUI.enabled = enabled;
            GUI.Label(new Rect(width - 232f, height - 32f, 200f, 24f),
                "Version " + Application.version, _versionLabel);
            // Overlays come after the base menu so they paint over it. Each one starts with a 70%
            // black tint.
            if (_creditsOpen)
            {
                Tint(new Rect(0, 0, width, height), new Color(0f, 0f, 0f, 0.7f));
                float panelHeight = Mathf.Min(560f, height - 64f);
                if (CreditsPanel.Draw(new Rect((width - 820f) / 2f, (height - panelHeight) / 2f,
                    820f, panelHeight), _theme)) _creditsOpen = false;
            }
            if (_settingsOpen)
            {
                Tint(new Rect(0, 0, width, height), new Color(0, 0, 0, .7f));
                if (SettingsPanel.Draw(new Rect((width - 600f) / 2, (height - SettingsPanel.Height) / 2f, 600f, SettingsPanel.Height), null, _theme)) _settingsOpen = false;
            }
            if (_confirmNewGame)
            {
                Tint(new Rect(0, 0, width, height), new Color(0, 0, 0, .7f)); DrawConfirmation(width, height);
            }
            // Drawn last so the loading panel covers every overlay.
            if (GameNavigation.IsLoading)
            {
                Tint(new Rect(0, 0, width, height), new Color(VaultTheme.Ink.r, VaultTheme.Ink.g, VaultTheme.Ink.b, .94f));
                _theme.Panel(new Rect((width - 360f) / 2, height / 2 - 44, 360f, 88), 86f);
                GUI.Label(new Rect(0, height / 2 - 35, width, 70), "Loading…", _theme.Center);
            }
            // The scope is closed before the input hints, which are drawn outside it. The last
            // argument is true only on the base menu with leaderboard results.
            MenuNavigation.End();
            if (!GameNavigation.IsLoading)
                InputPrompts.MenuHints(86f,
                    height - 36f,
                    !_settingsOpen && !_confirmNewGame && !_creditsOpen
                    && steam != null && steam.HasResults);
        }

        bool MenuButton(Rect r, string label, bool primary = false)
        {
            return VaultUI.ActionButton(r, label,
                primary ? _theme.Primary : _theme.Button, true, true);
        }

        /// <summary>
        /// Opens the default banking profile. When persist is set, each release level's save file
        /// is imported first. A successful flush of an eligible profile submits the total;
        /// otherwise a history issue is reported. The minimum is then derived exactly as in Draw
        /// and the results are cached for display.
        /// </summary>
        void RefreshLifetimeCoins(bool persist)
        {
            LifetimeCoinStats stats = BankingProfiles.OpenDefault();
            if (persist)
                foreach (LevelDefinition level in LevelCatalog.ReleaseLevels)
                {
                    string path = LevelCatalog.SavePath(level, Application.persistentDataPath);
                    stats.ImportSave(path, level);
                }
            if (persist && stats.Flush() && stats.UploadEligible)
                SteamService.Instance?.SubmitLifetimeBankedCoins(stats.TotalBanked);
            else if (persist && stats.HistoryIssue != null)
                SteamService.Instance?.ReportBankingIssue(stats.HistoryIssue);
            long minimum = BankingProfiles.MinimumBanked(stats.OwnerId);
            SteamService steam = SteamService.Instance;
            if (steam != null && stats.OwnerId == steam.UserId.ToString(CultureInfo.InvariantCulture))
                minimum = Math.Max(minimum, steam.KnownMinimumBanked);
            bool checking = steam != null && (steam.CheckingBankingHistory || steam.BankingRecoveryPending);
            _bankedOwner = stats.OwnerId;
            _bankedTotal = stats.TotalBanked;
            _bankedAvailable = stats.Available;
            // The checking flag blanks the text while Steam is checking history or a recovery is
            // pending.
            _bankedText = FormatBankedTotal(stats.TotalBanked, stats.Available, minimum, checking);
            // A missing profile or a total below the minimum always shows the recovery message.
            // Otherwise the profile's own issue, which may be null, is kept.
            _bankingLocalIssue = stats.Available && stats.TotalBanked >= minimum ? stats.HistoryIssue : "Banking history needs recovery";
        }

        /// <summary>
        /// Formats with the current culture's grouping; total 1234567 gives "Total banked:
        /// 1,234,567" under en-US. It returns an empty string when the total is unavailable, still
        /// being checked, or below the minimum.
        /// </summary>
        public static string FormatBankedTotal(long total, bool available, long minimum, bool checking = false)
            => available && !checking && total >= minimum ? "Total banked: " + total.ToString("N0") : "";
        public void SelectRuleset(string ruleset, SteamService steam)
        {
            // Nothing changes when GameNavigation rejects the ruleset. Otherwise the leaderboard
            // follows it, with season 1 for "vault-1.0" and season 0 for anything else.
            if (!GameNavigation.SelectVaultRuleset(ruleset)) return;
            if (steam != null) steam.SelectLeaderboardSeason(ruleset == "vault-1.0" ? 1 : 0, true);
            _globalScroll = _friendScroll = Vector2.zero;
        }
        void DrawRulesetSelector(Rect rect, SteamService steam)
        {
            GUI.Label(new Rect(rect.x, rect.y, rect.width, 18f),
                "SKILL TREE BALANCE", _theme.Caption);
            string[] ids = { "vault-1.1", "vault-1.0" };
            string[] labels = { "v1.1 · Current", "v1.0 · Legacy" };
            // Two equal buttons split the row: (356 − 8) / 2 = 174 units each.
            float gap = 8f; float width = (rect.width - gap) / 2f;
            for (int i = 0; i < ids.Length; i++)
                if (VaultUI.ActionButton(new Rect(rect.x + i * (width + gap),
                    rect.y + 21f, width,
                    32f), labels[i], GameNavigation.SelectedVaultRuleset == ids[i]
                    ? _theme.CompactPrimary : _theme.Compact)) SelectRuleset(ids[i], steam);
        }
        void DrawLevelSelector(Rect rect)
        {
            IReadOnlyList<LevelDefinition> levels = LevelCatalog.ReleaseLevels;
            // With fewer than two release levels there is nothing to choose, so no selector is
            // drawn.
            if (levels.Count < 2) return;
            float width = (rect.width - (levels.Count - 1) * 8) / levels.Count;
            for (int i = 0; i < levels.Count; i++)
            {
                LevelDefinition level = levels[i];
                bool selected = GameNavigation.SelectedLevel == level;
                // The button is always drawn. The !selected check only prevents reselecting the
                // current level from resetting scroll and message.
                if (VaultUI.ActionButton(new Rect(rect.x + i * (width + 8f), rect.y, width, rect.height),
                    level.Title, selected ? _theme.CompactPrimary : _theme.Compact) && !selected)
                {
                    GameNavigation.SelectLevel(level);
                    _globalScroll = _friendScroll = Vector2.zero;
                    _message = null;
                }
            }
        }
        public void SelectSeason(SteamService steam, int season)
        {
            // Out-of-range seasons, the season already shown, and a missing Steam service are
            // ignored, so scroll offsets are reset only on a real change.
            if (steam == null || season < 0 || season >= steam.BoardLevel.LeaderboardCount ||
                steam.SelectedSeason == season) return;
            steam.SelectLeaderboardSeason(season, true);
            _globalScroll = _friendScroll = Vector2.zero;
        }
        public void SelectRankings(SteamService steam, bool collectors)
        {
            if (steam == null || steam.ViewingCollectors == collectors) return;
            if (collectors) steam.SelectCollectorsLeaderboard(true);
            else steam.SelectTimedLeaderboard(true);
            _globalScroll = _friendScroll = Vector2.zero;
        }
        void DrawRankingSelector(Rect rect, SteamService steam)
        {
            // Without Steam both buttons are disabled, and "Top hoarders" is highlighted to match
            // the collectors board Draw lays out in that case.
            bool enabled = GUI.enabled; GUI.enabled = enabled && steam != null;
            float gap = 8f; float width = (rect.width - gap) / 2f;
            if (VaultUI.ActionButton(new Rect(rect.x, rect.y, width, rect.height), "Top hoarders",
                steam == null || steam.ViewingCollectors ? _theme.CompactPrimary : _theme.Compact))
                SelectRankings(steam, true);
            if (VaultUI.ActionButton(new Rect(rect.x + width + gap, rect.y, width, rect.height),
                "Fastest runs", steam != null && !steam.ViewingCollectors ? _theme.CompactPrimary : _theme.Compact))
                SelectRankings(steam, false);
            GUI.enabled = enabled;
        }
        void DrawSeasonSelector(Rect rect, SteamService steam)
        {
            // Seasons are offered only for timed rankings with at least two boards.
            if (steam == null || steam.ViewingCollectors || steam.BoardLevel.LeaderboardCount < 2) return;
            float gap = 8f;
            // Buttons are capped at 106 units. At width 1280 with two boards: min(106, (356.4 − 8)
            // / 2) = 106.
            float width = Mathf.Min(106f,
                (rect.width - gap * (steam.BoardLevel.LeaderboardCount - 1)) / steam.BoardLevel.LeaderboardCount);
            for (int i = 0; i < steam.BoardLevel.LeaderboardCount; i++)
                if (VaultUI.ActionButton(new Rect(rect.x + i * (width + gap), rect.y, width, rect.height),
                    steam.BoardLevel.LeaderboardLabelAt(i), i == steam.SelectedSeason
                    ? _theme.CompactPrimary : _theme.Compact)) SelectSeason(steam, i);
            // The label starts after the second button slot, and its width is clamped at zero when
            // the row is too narrow.
            if (steam.ViewingArchivedSeason && steam.SelectedLeaderboardName != "speedruns")
                GUI.Label(new Rect(rect.x + 2f * (width + gap), rect.y,
                    Mathf.Max(0f, rect.width - 2f * (width + gap)), rect.height),
                    "ARCHIVED", _timeCaption);
        }
        static void Tint(Rect rect, Color color)
        {
            // GUI.color multiplies the white texture into a flat fill of the given colour. The
            // previous colour is restored afterwards.
            Color old = GUI.color; GUI.color = color; GUI.DrawTexture(rect, Texture2D.whiteTexture); GUI.color = old;
        }
        void OnDestroy()
        {
            if (_settingsOpen) SettingsPanel.Flush();
            if (_shade != null) DestroyImmediate(_shade);
            if (_floorShade != null) DestroyImmediate(_floorShade);
        }
        void DrawBoard(Rect p, SteamService steam, bool friends, ref Vector2 scroll)
        {
            // The board also counts as banked when Steam is absent, matching Draw's layout choice.
            bool banked = steam == null || steam.ViewingCollectors;
            const float rankStart = 16f, nameStart = 98f, headerTop = 43f, headerHeight = 20f;
            _theme.Panel(p, 68);
            GUI.Label(new Rect(p.x + rankStart, p.y + 10, p.width - 112, 30), friends ? "FRIENDS" : "GLOBAL", _boardTitle);
            // Status precedence: loading or refreshing, then a failed refresh over stale results,
            // then the row-limit caption for the board type.
            string status = steam != null && steam.IsLoading
                ? steam.HasResults ? "Refreshing…" : "Loading…"
                : steam != null && steam.LeaderboardReadFailed && steam.HasResults ? "Refresh failed"
                : friends ? "TOP 10" : banked ? "TOP 1,000" : "TOP 100";
            GUI.Label(new Rect(p.xMax - 134f, p.y + 12, 116f, 28f), status, _timeCaption);
            GUI.Label(new Rect(p.x + rankStart, p.y + headerTop, 44f, headerHeight), "RANK", _theme.Caption);
            GUI.Label(new Rect(p.x + nameStart, p.y + headerTop, p.width - nameStart - 112f, headerHeight), "PLAYER", _theme.Caption);
            GUI.Label(new Rect(p.xMax - (banked ? 208 : 136), p.y + headerTop, banked ? 170 : 98, headerHeight), banked ? "COINS BANKED" : "TIME", _timeCaption);
            IReadOnlyList<SpeedrunEntry> entries = friends ? steam?.FriendEntries : steam?.GlobalEntries;
            // The own-rank footer appears only on the global board, once results exist and Steam
            // has an entry for the player. It takes 42 extra units off the list height.
            bool hasFooter = !friends && steam != null && steam.HasResults && steam.OwnEntry != null;
            Rect list = new Rect(p.x + 10f, p.y + 70,
                p.width - 10f * 2f, p.height - (hasFooter ? 124f : 82f));
            if (steam != null && steam.HasResults && entries != null && entries.Count > 0)
            {
                var oldSkin = GUI.skin;
                GUI.skin = _theme.ScrollSkin;
                // MenuNavigation may move the offset first, for example for controller scrolling.
                // GUI.BeginScrollView then applies its own changes.
                scroll = MenuNavigation.Scroll(list, scroll, entries.Count * 30f);
                scroll = GUI.BeginScrollView(list, scroll, new Rect(0, 0, list.width - 22f,
                    entries.Count * 30f));
                // Only rows near the viewport are drawn, one extra on each side. With 30-unit
                // rows, scroll.y = 95 and a 396-unit list give rows 2 up to 17, stopping at the
                // entry count.
                int first = Mathf.Max(0, Mathf.FloorToInt(scroll.y / 30f) - 1);
                int last = Mathf.Min(entries.Count, Mathf.CeilToInt((scroll.y + list.height) / 30f) + 1);
                // The content is 22 units narrower than the view to leave room for the scrollbar.
                // Friend rows are numbered by their position in the list.
                for (int i = first; i < last; i++) DrawRow(new Rect(0, i * 30f, list.width - 22f, 30f - 2f),
                    entries[i], steam.UserId, friendRank: friends ? i + 1 : 0, steam: steam);
                GUI.EndScrollView();
                // The theme's scroll skin applies only inside this block and is swapped back
                // afterwards.
                GUI.skin = oldSkin;
            }
            else GUI.Label(list, steam != null && steam.HasResults
                ? banked ? "No banked totals yet" : "No times yet" : steam?.BoardStatus ?? "Rankings unavailable", _theme.Center);

            if (!hasFooter) return;
            Rect own = new Rect(p.x + 12f, p.yMax - 48f,
                p.width - 12f * 2f, 36f);
            VaultUI.Fill(new Rect(p.x + 1f, own.y - 8f,
                p.width - 1f * 2f, 1f),
                VaultTheme.Line, 0);
            // SpeedrunRanking decides whether the player needs a separate footer row. Otherwise
            // the footer only states the global rank.
            if (SpeedrunRanking.ShowSeparateSelf(steam.OwnEntry, steam.GlobalLeaderboardLimit))
                DrawRow(own, steam.OwnEntry, steam.UserId, 0, globalFooter: true, steam: steam);
            else GUI.Label(new Rect(own.x + 8f, own.y,
                    own.width - 8f * 2f, own.height),
                $"YOU  ·  Global #{steam.OwnEntry.GlobalRank:N0}", _rowName);
        }
        /// <summary>
        /// Draws one leaderboard row. Columns shift right by 24 units for banked totals to fit
        /// wider ranks. A friendRank above zero replaces the global rank shown.
        /// </summary>
        public void DrawRow(Rect rect, SpeedrunEntry entry, ulong self, int friendRank,
            bool globalFooter = false, SteamService steam = null)
        {
            bool banked = steam != null && steam.ViewingCollectors;
            float valueWidth = banked ? 170 : 100;
            bool own = entry.SteamId == self;
            // The player's own row gets a gold-tinted fill and a gold underline. Other rows
            // alternate by global-rank parity, with even ranks on Surface.
            Tint(rect, own ? Color.Lerp(VaultTheme.Surface, VaultTheme.Gold, 0.16f)
                : entry.GlobalRank % 2 == 0 ? VaultTheme.Surface : VaultTheme.Navigation);
            if (own) VaultUI.Fill(new Rect(rect.x, rect.yMax - 1f,
                rect.width, 1f), VaultTheme.Gold, 0);
            GUI.Label(new Rect(rect.x + 6f, rect.y, banked ? 72 : 48, rect.height),
                $"#{(friendRank > 0 ? friendRank : entry.GlobalRank):N0}", _rowName);
            string name = (own ? "YOU · " : "") + entry.Name;
            const float avatarSize = 24f;
            Rect avatarRect = new Rect(rect.x + (banked ? 82 : 58),
                rect.center.y - avatarSize * 0.5f, avatarSize, avatarSize);
            // Without an avatar texture, a placeholder silhouette is built from three fills: a
            // square, a round head and rounded shoulders.
            Texture2D avatar = steam?.GetAvatar(entry.SteamId);
            if (avatar != null) GUI.DrawTexture(avatarRect, avatar, ScaleMode.ScaleToFit);
            else
            {
                VaultUI.Fill(avatarRect, VaultTheme.Line, 0);
                VaultUI.Fill(new Rect(avatarRect.x + 9, avatarRect.y + 4, 6, 6), VaultTheme.Muted, 3);
                VaultUI.Fill(new Rect(avatarRect.x + 5, avatarRect.y + 12, 14, 8), VaultTheme.Muted, 4);
            }
            float nameLeft = rect.x + (banked ? 112 : 88);
            // The full name is also passed as the tooltip, since the label can cut off long names.
            GUI.Label(new Rect(nameLeft, rect.y, rect.width - (nameLeft - rect.x) - valueWidth - 8f, rect.height), new GUIContent(name, name), _rowName);
            GUI.Label(new Rect(rect.xMax - valueWidth - 6, rect.y, valueWidth, rect.height),
                banked ? CollectorsRanking.FormatCoins(entry.BankedThousands) : SpeedrunRanking.FormatTime(entry.Milliseconds), _rowTime);
        }

        void Play(bool fresh)
        {
            // Only a failed load is reported. On success the message is left unchanged.
            if (!GameNavigation.Play(fresh)) _message = "The game scene could not be loaded.";
        }

        void DrawConfirmation(float w, float h)
        {
            // Reopens the confirmation scope, so its buttons are navigable even though Draw began
            // that scope earlier in the frame.
            MenuNavigation.Begin("new-game", !GameNavigation.IsLoading);
            Rect p = new Rect((w - 560f) / 2,
                (h - 280f) / 2,
                560f, 280f);
            _theme.Panel(p, 78);
            GUI.Label(new Rect(p.x + 28f, p.y + 22f,
                p.width - 28f * 2f, 40f),
                "Start a new game?", _theme.Title);
            GUI.Label(new Rect(p.x + 28f, p.y + 90f,
                p.width - 28f * 2f, 75f),
                "This replaces your saved progress for "
                + GameNavigation.SelectedLevel.Title + ".", _theme.Body);
            const float buttonWidth = 218f;
            const float gap = 20f;
            const float firstLeft = 28f;
            // The second button takes the rest of the row: 560 − 266 − 28 = 266 units.
            float secondLeft = firstLeft + buttonWidth + gap;
            float secondWidth = p.width - secondLeft - 28f;
            float buttonTop = p.y + p.height - 88f;
            // Re-enables the buttons that Draw disabled for the base menu. They stay usable unless
            // a load is in progress.
            GUI.enabled = !GameNavigation.IsLoading;
            if (VaultUI.ActionButton(new Rect(p.x + firstLeft, buttonTop, buttonWidth, 52f),
                "Cancel  [Esc]", _theme.Compact)) _confirmNewGame = false;
            if (VaultUI.ActionButton(new Rect(p.x + secondLeft, buttonTop, secondWidth, 52f),
                "New Game", _theme.CompactPrimary)) Play(fresh: true);
            GUI.enabled = true;
        }
    }
}
