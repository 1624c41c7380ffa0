/*
 * Manages one save slot per level on disk, plus the lifetime banking statistics kept with it.
 * Initialize resolves the paths and statistics profile, optionally runs a pending fresh start,
 * then calls Load. Load reads the main file or falls back to .bak, and enables saving only on
 * success or when no file exists. Save writes a .tmp file and swaps it in, keeping the previous
 * file as .bak. ContinueCompletedRun, ClearCompletedRun and StartNewGame rewrite or remove the
 * slot and then disable saving for this instance. Lifetime coins are flushed every 30 seconds and
 * on disable, quit, pause or focus loss.
 */
using System;
using System.IO;
using UnityEngine;

namespace GoldDigger
{
    /// <summary>One local save slot for the One Million Coins run.</summary>
    public sealed class SaveManager : MonoBehaviour
    {
        private CoinFieldManager _coinField;
        private GameProgressManager _progress;
        /// <summary>
        /// _canSave gates every write to the slot, and _recoveredBackup marks a slot that was
        /// loaded from .bak.
        /// </summary>
        private bool _canSave, _loaded, _recoveredBackup;
        private string _savePath;
        private LifetimeCoinStats _lifetimeCoins;
        private string _statisticsRunId, _statisticsOwnerId;
        /// <summary>
        /// This flag can only be cleared after loading. While it is false, receipts are not sealed
        /// and banked coins are neither recorded nor uploaded.
        /// </summary>
        private bool _statisticsValid = true;
        /// <summary>
        /// This is the completion count that the loaded receipt vouches for. Banking only proceeds
        /// while CompletedVaults still equals it.
        /// </summary>
        private int _validatedVaultIndex;
        private bool _customStatisticsPath;
        /// <summary>
        /// Real-time deadline for the next periodic statistics flush.
        /// </summary>
        private float _nextStatisticsSave;
        /// <summary>Freeplay continuation kept in memory while a testing loadout is active.</summary>
        private static GameSaveData _testingContinuation;
        /// <summary>
        /// The caption is cached by path and write time, so the file is parsed again only after it
        /// changes.
        /// </summary>
        private static string _captionPath, _caption;
        private static long _captionStamp;
        public static string DefaultSavePath
            => LevelCatalog.SavePath(GameNavigation.SelectedLevel, Application.persistentDataPath);
        /// Legacy data is inherited only while the current slot has neither chunk
        /// nor a pending fresh-run marker, so a crash can never let stale Vault
        /// progress resurrect or veto a new game.
        public static string ResolveSavePath(string current, string legacy)
            => !System.IO.File.Exists(current) && !System.IO.File.Exists(current + ".bak")
               && !System.IO.File.Exists(current + ".completed")
               && (System.IO.File.Exists(legacy) || System.IO.File.Exists(legacy + ".bak"))
                ? legacy : current;
        /// <summary>
        /// A backup alone counts as a saved game, matching Load's fallback to .bak.
        /// </summary>
        public static bool HasSavedGame => File.Exists(DefaultSavePath) || File.Exists(DefaultSavePath + ".bak");
        /// <summary>" · Ruleset" caption for the continue panel header.</summary>
        public static string SavedRulesetCaption
        {
            get
            {
                // Only the vault level shows a ruleset caption.
                if (GameNavigation.SelectedLevel.id != "vault") return "";
                // If neither file exists, the .bak path is used with stamp 0, which yields an
                // empty caption.
                string path = File.Exists(DefaultSavePath) ? DefaultSavePath : DefaultSavePath + ".bak";
                try
                {
                    long stamp = File.Exists(path) ? File.GetLastWriteTimeUtc(path).Ticks : 0;
                    // The file is read again only when the chosen file or its write time differs
                    // from the cached one.
                    if (path != _captionPath || stamp != _captionStamp)
                    {
                        _captionPath = path; _captionStamp = stamp; _caption = "";
                        if (stamp != 0)
                        {
                            var data = JsonUtility.FromJson<GameSaveData>(File.ReadAllText(path));
                            if (LevelCatalog.MatchesSave(data, LevelCatalog.Vault))
                                _caption = " · " + VaultRulesets.Label(VaultRulesets.ForSave(data));
                        }
                    }
                    // I/O, permission and argument errors all produce an empty caption instead of
                    // an exception.
                    return _caption ?? "";
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException) { return ""; }
            }
        }
        public string StatusMessage { get; private set; }
        private string SavePath => _savePath ?? DefaultSavePath;

        /// <summary>
        /// Returns early once Load has run. An explicit savePath keeps the statistics in a file
        /// next to that save instead of the default banking profile.
        /// </summary>
        public void Initialize(CoinFieldManager coinField, GameProgressManager progress, string savePath = null)
        {
            if (_loaded) return;
            _savePath = savePath ?? LevelCatalog.SavePath(progress.Level, Application.persistentDataPath);
            // The placeholder run id "legacy:<level>" is replaced when a loaded save supplies its
            // own id.
            _coinField = coinField; _progress = progress; _statisticsRunId = "legacy:" + progress.Level.id;
            _customStatisticsPath = savePath != null;
            _lifetimeCoins = savePath == null ? BankingProfiles.OpenDefault() : new LifetimeCoinStats(LifetimeCoinStats.BesideSave(SavePath));
            _statisticsOwnerId = _lifetimeCoins.OwnerId;
            // Catalog-driven Vault: enter play on the player's pick, frozen at
            // first entry (save data restores the frozen ruleset over this).
            if (progress.Level.id == "vault" && progress.CollectedCoins == 0
                && progress.SpentSkillPoints == 0) progress.ConfigureVaultRuleset(GameNavigation.SelectedVaultRuleset);
            // New Game/Start Vault writes the fresh-start marker first and then
            // erases old chunks, so an interrupted handoff becomes a new game
            // instead of mixed data that the next load could trust.
            if (GameNavigation.ConsumeFreshStart() && !StartNewGame())
                Debug.LogWarning("Fresh start failed; loading the existing save instead.");
            // Flushing straight after Load records statistics for the restored run before any play
            // happens.
            Load();
            FlushLifetimeCoins();
            // Settle the restored pile and refresh its collision and instances.
            if (_coinField != null && _coinField.UsesGranularPile)
            {
                // The pile is settled before collision and instances are rebuilt, so both reflect
                // the settled state.
                var field = _coinField.Granular;
                field.Model.SettleForSpawn();
                field.RefreshCollision();
                field.RefreshInstances();
            }
        }

        /// <summary>
        /// Saving is refused after a failed load, after any of the end-of-run operations, during a
        /// testing loadout, or when a non-prototype level has no pile.
        /// </summary>
        public bool Save()
        {
            if (!_canSave || _progress == null || (_coinField == null && !_progress.Level.prototype)
                || _progress.TestingLoadoutActive) return false;
            try
            {
                // The banking profile is resolved before Capture, so the owner id written into the
                // save is the current one.
                EnsureBankingProfile();
                // Granular piles pass an empty density to Capture, because their encoded pile goes
                // into granularPileBase64 instead.
                var data = _progress.Capture(_coinField == null || _coinField.UsesGranularPile ? "" : _coinField.EncodeDensity());
                data.statisticsRunId = _statisticsRunId; data.statisticsOwnerId = _statisticsOwnerId;
                // The banking receipt is sealed only while the loaded statistics
                // are valid for this completion count.
                if (_statisticsValid && data.completedVaults == _validatedVaultIndex)
                    BankingReceipt.Seal(data, _statisticsRunId, _statisticsOwnerId);
                if (_coinField != null && _coinField.UsesGranularPile) { data.pileProfileVersion = 1; data.granularPileBase64 = _coinField.EncodeDensity(); }
                string json = JsonUtility.ToJson(data);
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(SavePath)));
                // The JSON is written to .tmp and then swapped in with File.Replace, which keeps
                // the old file as .bak. After recovering from a backup, the replace makes no new
                // backup, so the good .bak is not overwritten by the file that failed to load.
                string temp = SavePath + ".tmp";
                File.WriteAllText(temp, json);
                if (File.Exists(SavePath))
                    File.Replace(temp, SavePath, _recoveredBackup ? null : SavePath + ".bak");
                else File.Move(temp, SavePath);
                _recoveredBackup = false;
                // The game save still counts as successful if the statistics flush fails; only the
                // status message reports it.
                StatusMessage = FlushLifetimeCoins() ? null : "LIFETIME COIN TOTAL COULD NOT BE SAVED";
                return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning("One Million Coins save failed: " + e.Message);
                StatusMessage = "SAVE FAILED — PROGRESS IS NOT ON DISK";
                return false;
            }
        }

        public bool ContinueCompletedRun()
        {
            // Requires a completed run on a granular pile. The int.MaxValue check stops the
            // completion counter from overflowing when it is incremented. A testing loadout may
            // continue even though its saving is disabled.
            if (_progress == null || (!_canSave && !_progress.TestingLoadoutActive) || !_progress.IsComplete
                || _coinField == null || !_coinField.UsesGranularPile || _progress.CompletedVaults == int.MaxValue) return false;
            string temp = SavePath + ".freeplay.tmp";
            try
            {
                // Banked coins are flushed before the save is overwritten, and the method stops if
                // that flush fails.
                if (!_progress.TestingLoadoutActive && !PreserveLifetimeCoins()) return false;
                var data = _progress.Capture("");
                data.statisticsRunId = _statisticsRunId;
                // Freeplay starts on a fresh pile; the previous save is kept as
                // .bak by Replace.
                var source = _coinField.Granular.Model;
                // A new model with the source pile's dimensions and initial coins produces a full
                // pile to capture, and it is disposed right after use.
                using (var paid = new GranularPileModel(source.Size, source.Pitch, source.Rise, source.InitialCoins,
                                                        source.FirstId, geometry: source.Geometry))
                {
                    data.pileProfileVersion = 1;
                    data.granularPileBase64 = paid.Capture();
                    // The first completion time is recorded only on the first completion.
                    if (data.completedVaults == 0) data.firstCompletionSeconds = data.exactPlayTimeSeconds;
                    data.completedVaults++;
                    // Freeplay is not ranked.
                    data.rankingEligible = false;
                    data.collectedCoins = data.money = data.carriedCoins = data.trapCoins = 0;
                    data.pendingChuteCoins = 0;
                    data.spilledGold = System.Array.Empty<SpilledGold>();
                    data.trapDeployed = data.stationDeployed = false;
                    // The old finale is not bonus coins and cannot survive the
                    // respawn; Freeplay starts a deliberately new final check.
                    data.finalCoinStage = FinalCoinStage.Locked; data.endingCurseSeen = false;
                    data.playTimeSeconds = 0f; data.exactPlayTimeSeconds = 0;
                    data.unstuckUses = 0;
                    data.statisticsOwnerId = _statisticsOwnerId;
                    // Sealing compares the completion count before the increment against the
                    // validated index.
                    if (_statisticsValid && _progress.CompletedVaults == _validatedVaultIndex)
                        BankingReceipt.Seal(data, _statisticsRunId, _statisticsOwnerId);
                    if (_progress.TestingLoadoutActive)
                    {
                        // In testing, the continuation stays only in memory. The next Load on a
                        // matching level consumes it.
                        _testingContinuation = data;
                        StatusMessage = null;
                        return true;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(SavePath)));
                    File.WriteAllText(temp, JsonUtility.ToJson(data));
                    if (File.Exists(SavePath)) File.Replace(temp, SavePath, SavePath + ".bak");
                    else File.Move(temp, SavePath);
                }
                // Saving is disabled so this instance's finished in-memory run cannot overwrite
                // the freeplay save on disk.
                _canSave = false; _recoveredBackup = false; StatusMessage = null; return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning("Freeplay could not be saved: " + e.Message);
                StatusMessage = "COULD NOT START FREEPLAY — YOUR COMPLETED RUN IS STILL OPEN";
                return false;
            }
            finally
            {
                // The temp file is removed whether the method succeeds or not, and cleanup errors
                // are ignored.
                try { if (File.Exists(temp)) File.Delete(temp); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        /// <summary>
        /// The .completed marker is written before any file is deleted. ResolveSavePath treats the
        /// marker as the slot being in use, so legacy data is not inherited after a partial
        /// cleanup. The main file is deleted last.
        /// </summary>
        public bool ClearCompletedRun()
        {
            if (_progress == null || !_progress.IsComplete) return false;
            // A testing loadout has nothing on disk to remove, so this only stops saving.
            if (_progress.TestingLoadoutActive) { _canSave = false; return true; }
            try
            {
                if (!PreserveLifetimeCoins()) return false;
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(SavePath)));
                File.WriteAllText(SavePath + ".completed", "Completed run cleared.");
                foreach (string path in new[] { SavePath + ".bak", SavePath + ".tmp",
                    SavePath + ".new-game.tmp", SavePath + ".pre-granular", SavePath })
                    if (File.Exists(path)) File.Delete(path);
                _canSave = false; _recoveredBackup = false; StatusMessage = null;
                return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning("Completed run cleanup failed: " + e.Message);
                StatusMessage = "COULD NOT CLEAR THE COMPLETED SAVE";
                return false;
            }
        }

        public bool StartNewGame()
        {
            // Clearing the continuation first means a later testing Load starts blank.
            _testingContinuation = null; // fresh runs supersede any continuation
            // Without a pile, only prototype levels may start a new game.
            if (_coinField == null)
            {           // Early main-menu/debug collection calls must stay side
                        // effect free; gameplay scenes still carry the pile.
                if (_progress == null || !_progress.Level.prototype) return false;
            }
            if (_progress != null && _progress.TestingLoadoutActive)
            {
                _canSave = false; StatusMessage = null;
                return true;
            }
            string replacement = SavePath + ".new-game.tmp";
            try
            {
                if (!PreserveLifetimeCoins()) return false;
                // The GUID in "N" format is 32 hex digits with no hyphens, and it gives the new
                // run its own statistics id. Prototype runs are not ranked.
                var data = new GameSaveData { levelId = _progress.Level.id, skillTreeId = _progress.SkillTree.Id,
                    statisticsRunId = Guid.NewGuid().ToString("N"),
                    runLeaderboardName = _progress.ExpectedLeaderboardName,
                    vaultRulesetId = _progress.Level.id == "vault" ? _progress.VaultRulesetId : null,
                    rankingEligible = !_progress.Level.prototype };
                // A new model with the source pile's dimensions yields the full starting pile.
                if (_coinField != null && _coinField.UsesGranularPile)
                {
                    var source = _coinField.Granular.Model;
                    using (var fresh = new GranularPileModel(source.Size, source.Pitch, source.Rise, source.InitialCoins, source.FirstId, geometry: source.Geometry))
                    {
                        data.pileProfileVersion = 1; data.granularPileBase64 = fresh.Capture();
                    }
                }
                else if (!_progress.Level.prototype)
                {
                    StatusMessage = "NEW GAME REQUIRES THE MAIN BUNKER SCENE";
                    return false;
                }

                // The fresh run is sealed under its new run id and the current profile owner.
                BankingReceipt.Seal(data, data.statisticsRunId, _lifetimeCoins.OwnerId);
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(SavePath)));
                // The replacement file is written completely before the backups are deleted.
                // Replacing with a null backup path means the previous save is not kept.
                File.WriteAllText(replacement, JsonUtility.ToJson(data));
                foreach (string path in new[] { SavePath + ".bak", SavePath + ".pre-granular", SavePath + ".tmp" })
                    if (File.Exists(path)) File.Delete(path);
                if (File.Exists(SavePath)) File.Replace(replacement, SavePath, null);
                else File.Move(replacement, SavePath);
                _canSave = false; _recoveredBackup = false; StatusMessage = null;
                return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning("New game could not replace the save: " + e.Message);
                StatusMessage = "NEW GAME FAILED — COULD NOT REPLACE THE SAVE";
                return false;
            }
            finally
            {
                // This removes a leftover replacement file if the swap did not consume it.
                try { if (File.Exists(replacement)) File.Delete(replacement); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        public void Load()
        {
            // Load runs at most once per instance, because _loaded is set before any work.
            if (_loaded || _progress == null || (_coinField == null && !_progress.Level.prototype)) return;
            _loaded = true;
            // A testing loadout never reads the disk save; it only picks up the
            // in-memory freeplay continuation, if one matches this level.
            if (_progress.TestingLoadoutActive)
            {
                var continuation = _testingContinuation;
                _testingContinuation = null;
                // The continuation is consumed either way. It is restored only if the level
                // matches and its pile decodes; otherwise the run starts blank.
                if (continuation != null && LevelCatalog.MatchesSave(continuation, _progress.Level)
                    && _coinField != null && _coinField.TryDecodeDensity(continuation.granularPileBase64, 0))
                    _progress.Restore(continuation);
                else _progress.Restore(new GameSaveData { levelId = _progress.Level.id, skillTreeId = _progress.SkillTree.Id });
                _canSave = false;
                return;
            }
            bool saved = File.Exists(SavePath);
            bool backup = File.Exists(SavePath + ".bak");
            // With no files, this is a new slot, so saving is enabled. Prototype levels get an
            // explicit unranked restore.
            if (!saved && !backup)
            {
                // Prototype levels have no pile and are not ranked.
                if (_progress.Level.prototype)
                    _progress.Restore(new GameSaveData { levelId = _progress.Level.id,
                        skillTreeId = _progress.SkillTree.Id, rankingEligible = false });
                _canSave = true; return;
            }
            if (saved && TryLoadFile(SavePath)) { _canSave = true; return; }
            // A save from a newer version stops here without trying .bak, and saving stays
            // disabled so nothing overwrites it.
            if (StatusMessage == "SAVE IS FROM A NEWER GAME VERSION") return;
            // On recovery, the next Save swaps in without creating a new backup.
            if (backup && TryLoadFile(SavePath + ".bak"))
            {
                _canSave = true; _recoveredBackup = true; StatusMessage = "SAVE RECOVERED FROM BACKUP"; return;
            }
            // If both files fail, saving stays disabled so neither file is overwritten.
            StatusMessage = "SAVE COULD NOT BE LOADED — EXISTING FILES PRESERVED; SAVING DISABLED";
            Debug.LogWarning(StatusMessage);
        }

        /// <summary>
        /// Checks run in this order: version, then level and skill tree match, then value ranges,
        /// then pile decoding. A restore happens only after every check passes.
        /// </summary>
        private bool TryLoadFile(string path)
        {
            try
            {
                var data = JsonUtility.FromJson<GameSaveData>(File.ReadAllText(path));
                if (data != null && data.version > GameSaveData.CurrentVersion)
                {
                    StatusMessage = "SAVE IS FROM A NEWER GAME VERSION"; return false;
                }
                if (!LevelCatalog.MatchesSave(data, _progress.Level))
                {
                    StatusMessage = "SAVE BELONGS TO ANOTHER LEVEL OR SKILL TREE"; return false;
                }
                // Rejects non-finite or negative counters and times. It also rejects pending chute
                // coins above the ordinary goal, collected coins above the total goal, and a
                // deployed station or trap with non-finite coordinates. A trap must be a
                // grenade-pattern tool or the gravity anchor.
                if (data == null || data.version < 2 || data.completedVaults < 0
                    || !double.IsFinite(data.pendingChuteCoins) || data.pendingChuteCoins < 0 || data.pendingChuteCoins > GameProgressManager.OrdinaryCoinGoal
                    || !double.IsFinite(data.firstCompletionSeconds) || data.firstCompletionSeconds < 0
                    || data.collectedCoins < 0 || data.collectedCoins > GameProgressManager.TotalCoinGoal
                    || data.money < 0 || data.carriedCoins < 0 || data.trapCoins < 0
                    || !GameProgressManager.ValidSpills(data)
                    || !GameProgressManager.ValidFinalCoin(data) || !GameProgressManager.ValidUnstuckPenalty(data)
                    || (data.stationDeployed && (!float.IsFinite(data.stationPosition.x) || !float.IsFinite(data.stationPosition.y)
                        || !float.IsFinite(data.stationPosition.z)))
                    || (data.trapDeployed && ((ItemCatalog.Get(data.trapTool)?.Pattern != CollectorPattern.Grenade
                        && data.trapTool != ToolId.GravityAnchor)
                        || !float.IsFinite(data.trapPosition.x) || !float.IsFinite(data.trapPosition.y)
                        || !float.IsFinite(data.trapPosition.z)))
                    || float.IsNaN(data.playTimeSeconds) || float.IsInfinity(data.playTimeSeconds) || data.playTimeSeconds < 0
                    // Exact play time is checked from save version 8 on.
                    || (data.version >= 8 && (double.IsNaN(data.exactPlayTimeSeconds) || double.IsInfinity(data.exactPlayTimeSeconds)
                        || data.exactPlayTimeSeconds < 0)))
                    return false;
                if (_progress.Level.prototype)
                {
                    // A prototype save must carry no coins, completions or spills.
                    if (data.collectedCoins != 0 || data.money != 0 || data.carriedCoins != 0 || data.trapCoins != 0
                        || data.completedVaults != 0 || (data.spilledGold != null && data.spilledGold.Length != 0))
                        return false;
                    // The reset scene has no pile or upgrade to resume.
                    _progress.Restore(data); return true;
                }
                // Saves older than version 5 on a granular level go through legacy migration. The
                // original file is copied once to .pre-granular as an archive.
                if (_coinField.UsesGranularPile && data.version < 5)
                {
                    if (!_coinField.MigrateLegacyDensity(data.coinDensityBase64, data.collectedCoins)) return false;
                    string archive = SavePath + ".pre-granular"; if (!File.Exists(archive)) File.Copy(path, archive);
                }
                else if (!_coinField.TryDecodeDensity(_coinField.UsesGranularPile ? data.granularPileBase64 : data.coinDensityBase64,
                    data.collectedCoins + GameProgressManager.PodiumCoinsInSave(data))) return false;
                // Piles saved before profile version 1 are converted to the carpet layout.
                if (_coinField.UsesGranularPile && data.pileProfileVersion < 1) _coinField.MigrateToCarpet(data.collectedCoins);
                _statisticsRunId = LifetimeCoinStats.RunId(data, _progress.Level);
                _statisticsOwnerId = string.IsNullOrEmpty(data.statisticsOwnerId) ? _lifetimeCoins.OwnerId : data.statisticsOwnerId;
                // Statistics are valid only with a valid receipt and an owner the current profile
                // may credit.
                _statisticsValid = BankingReceipt.Valid(data)
                    && BankingProfiles.MayCredit(data.statisticsOwnerId, _lifetimeCoins.OwnerId);
                // Before version 24 the index is 0. For example, a version 23 save with 2
                // completions is never equal to the index, so banking is withheld and reported as
                // needing recovery.
                _validatedVaultIndex = data.version >= 24 ? data.completedVaults : 0;
                _progress.Restore(data); return true;
            }
            catch (Exception e)
            {
                // Any exception is treated as an unreadable file, which lets Load fall back to the
                // backup.
                Debug.LogWarning("One Million Coins save could not be loaded: " + e.Message);
                return false;
            }
        }

        private void Update()
        {
            // Flushes once every 30 seconds of real time, which is unaffected by the game's time
            // scale.
            if (Time.realtimeSinceStartup < _nextStatisticsSave) return;
            _nextStatisticsSave = Time.realtimeSinceStartup + 30; // crash resilience, not a spinning disk
            FlushLifetimeCoins();
        }
        /// Flushes the lifetime banking statistics right away.
        public bool SaveLifetimeCoins() => FlushLifetimeCoins();

        /// <summary>
        /// Returns true without doing anything in testing, on prototype levels or when there are no
        /// statistics. The vault is recorded only while saving is enabled and the receipt covers
        /// the current completion count. An upload follows only a successful flush, and otherwise a
        /// banking issue is reported instead.
        /// </summary>
        private bool FlushLifetimeCoins()
        {
            if (_progress == null || _progress.TestingLoadoutActive || _progress.Level.prototype || _lifetimeCoins == null) return true;
            EnsureBankingProfile();
            if (_canSave && _statisticsValid && _progress.CompletedVaults == _validatedVaultIndex)
                _lifetimeCoins.RecordVault(_statisticsRunId, _progress.CompletedVaults, _progress.TotalDepositedCoins);
            bool statsSaved = _lifetimeCoins.Flush();
            if (statsSaved && _statisticsValid && _progress.CompletedVaults == _validatedVaultIndex && _lifetimeCoins.UploadEligible)
                SteamService.Instance?.SubmitLifetimeBankedCoins(_lifetimeCoins.TotalBanked);
            else if (!_statisticsValid || _progress.CompletedVaults != _validatedVaultIndex) SteamService.Instance?.ReportBankingIssue("Banking history needs recovery");
            else if (_lifetimeCoins.HistoryIssue != null) SteamService.Instance?.ReportBankingIssue(_lifetimeCoins.HistoryIssue);
            return statsSaved;
        }

        /// <summary>
        /// Moves from a non-default statistics file to the default profile, flushing the old file
        /// first. Legacy data is imported only when crediting is allowed and the old file has no
        /// owner. Validity can only be lowered here.
        /// </summary>
        private void EnsureBankingProfile()
        {
            if (_customStatisticsPath || _lifetimeCoins == null || _lifetimeCoins.ProfilePath == LifetimeCoinStats.DefaultPath) return;
            _lifetimeCoins.Flush();
            var profile = BankingProfiles.OpenDefault();
            bool allowed = BankingProfiles.MayCredit(_statisticsOwnerId, profile.OwnerId);
            if (allowed && string.IsNullOrEmpty(_lifetimeCoins.OwnerId)) profile.ImportLegacy(_lifetimeCoins.ProfilePath);
            _statisticsValid &= allowed;
            if (_statisticsValid) _statisticsOwnerId = profile.OwnerId;
            _lifetimeCoins = profile;
        }

        private bool PreserveLifetimeCoins()
        {
            // Before any load, the statistics in the save on disk are imported so they are not
            // lost.
            if (!_loaded) _lifetimeCoins?.ImportSave(SavePath, _progress.Level);
            if (FlushLifetimeCoins()) return true;
            StatusMessage = "LIFETIME COIN TOTAL COULD NOT BE SAVED — PLEASE RETRY";
            return false;
        }

        /// <summary>
        /// Unity lifecycle events flush the statistics so a quit, pause or alt-tab keeps banked
        /// coins on disk.
        /// </summary>
        private void OnDisable() => FlushLifetimeCoins();
        private void OnApplicationQuit() => FlushLifetimeCoins();
        private void OnApplicationPause(bool paused) { if (paused) FlushLifetimeCoins(); }
        private void OnApplicationFocus(bool focused) { if (!focused) FlushLifetimeCoins(); }
    }
}
