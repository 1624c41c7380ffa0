/*
 * Keeps the Mine's save file, plus .bak and .tmp files beside it. Initialize sets the path,
 * handles a requested fresh start, then loads the main file, the backup, or new progress if
 * neither file exists. A save is accepted only when it checks out against the level and the coin
 * inventory. Save writes to a temporary file and swaps it in, keeping the previous file as the
 * backup. New game, clearing and freeplay all leave CanSave false, so this session writes nothing
 * more until the scene loads again.
 */
using System;
using System.IO;
using UnityEngine;

namespace GoldDigger.Mine
{
    /// <summary>The Mine's save slot: progress, the coin inventory, the carts and the player's place in one MineRunSave file.</summary>
    public sealed class MineSaveStore : MonoBehaviour
    {
        /// <summary>
        /// Load rejects any file whose format and version do not equal these two values.
        /// </summary>
        public const string Format = "one-million-coins-mine";
        public const int FormatVersion = 1;
        private GameProgressManager _progress;
        private MineCoinField _field;
        private Transform _player;
        private MineCart[] _carts;
        private string _path;

        public string StatusMessage { get; private set; }
        /// <summary>
        /// Stays false after a failed load, so the unreadable files are never overwritten.
        /// </summary>
        public bool CanSave { get; private set; }
        public bool HasRestoredPosition { get; private set; }
        public Vector3 RestoredPosition { get; private set; }
        public float RestoredYaw { get; private set; }

        public void Initialize(GameProgressManager progress, MineCoinField field, Transform player, MineCart[] carts,
            string saveOverridePath)
        {
            _progress = progress; _field = field; _player = player; _carts = carts;
            // An override path is used as given; otherwise the level's save path under
            // persistentDataPath is used.
            _path = saveOverridePath ?? LevelCatalog.SavePath(progress.Level, Application.persistentDataPath);
            // A fresh start deletes the files before Load, so Load then finds none and begins new
            // progress; if the delete fails, the old save loads.
            if (GameNavigation.ConsumeFreshStart() && !StartNewGame())
                Debug.LogWarning("Fresh start failed; loading the existing Mine save instead.");
            Load();
        }

        private void Load()
        {
            // Resetting first means only a successful branch below re-enables saving.
            CanSave = false;
            if (!File.Exists(_path) && !File.Exists(_path + ".bak"))
            {
                // With no files, the run starts from new progress for this level and skill tree,
                // not eligible for ranking.
                _progress.Restore(new GameSaveData { levelId = _progress.Level.id, skillTreeId = _progress.SkillTree.Id, rankingEligible = false });
                CanSave = true;
                return;
            }
            // If only the backup exists, the first attempt fails at its existence check and the
            // backup is tried.
            if (TryLoad(_path)) CanSave = true;
            else if (TryLoad(_path + ".bak")) { CanSave = true; StatusMessage = "SAVE RECOVERED FROM BACKUP"; }
            else
            {
                StatusMessage = "SAVE COULD NOT BE LOADED — EXISTING FILES PRESERVED; SAVING DISABLED";
                Debug.LogWarning(StatusMessage);
            }
        }

        // Everything is checked before anything changes; the inventory must hold exactly the coins the progress has not collected.
        private bool TryLoad(string path)
        {
            try
            {
                if (!File.Exists(path)) return false;
                var save = JsonUtility.FromJson<MineRunSave>(File.ReadAllText(path));
                GameSaveData data = save?.progress;
                // The inventory check runs last and must match the coins the save says are left:
                // with 40 collected, the inventory must hold CoinGoal - 40.
                if (data == null || save.format != Format || save.version != FormatVersion || save.levelId != _progress.Level.id
                    || data.version > GameSaveData.CurrentVersion || !LevelCatalog.MatchesSave(data, _progress.Level)
                    || data.collectedCoins < 0 || data.collectedCoins > MinePileModel.CoinGoal || data.money < 0
                    || data.carriedCoins < 0 || data.carriedCoins > data.collectedCoins || data.completedVaults < 0
                    || !GameProgressManager.ValidFinalCoin(data) || !Finite(save.playerPosition) || !float.IsFinite(save.playerYaw)
                    || !_field.Model.TryRestore(save.inventory, MinePileModel.CoinGoal - data.collectedCoins)) return false;
                // Progress is restored only after the model has accepted the inventory.
                _progress.Restore(data);
                foreach (MineCart cart in _carts)
                {
                    // Carts are matched by stableId; a missing list counts as empty, null entries
                    // are skipped, and carts with no entry keep their scene state.
                    MineCartSave saved = Array.Find(save.carts ?? Array.Empty<MineCartSave>(), entry => entry != null && entry.stableId == cart.stableId);
                    if (saved != null) cart.SetActive(saved.active);
                }
                HasRestoredPosition = true; RestoredPosition = save.playerPosition; RestoredYaw = save.playerYaw;
                // Surfaces are refreshed once the restored inventory is in place.
                _field.RefreshSurfaces(true);
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
            {
                Debug.LogWarning("Mine save could not be loaded: " + e.Message);
                return false;
            }
        }

        public bool Save()
        {
            if (!CanSave || _field.Model == null) return false;
            // Remaining plus collected must equal CoinGoal, the same rule Load enforces, so no
            // file is written that would fail to load.
            if (_field.Model.Remaining + _progress.CollectedCoins != MinePileModel.CoinGoal)
            {
                StatusMessage = "SAVE REFUSED — MINE COINS DO NOT ADD UP";
                return false;
            }
            var save = new MineRunSave
            {
                format = Format, levelId = _progress.Level.id, version = FormatVersion, progress = _progress.Capture(""),
                inventory = _field.Model.Capture(), playerPosition = _player.position, playerYaw = _player.eulerAngles.y,
                carts = Array.ConvertAll(_carts, cart => new MineCartSave { stableId = cart.stableId, active = cart.Active })
            };
            // On failure Write has already logged and set the status message.
            if (!Write(save, "SAVE FAILED — PROGRESS IS NOT ON DISK")) return false;
            StatusMessage = null;
            return true;
        }

        public bool StartNewGame()
        {
            // All three files are removed. With CanSave false, this session writes nothing until
            // Initialize runs again after a reload.
            if (!Delete("NEW GAME FAILED — COULD NOT REPLACE THE SAVE")) return false;
            CanSave = false; StatusMessage = null;
            return true;
        }

        public bool ClearCompletedRun()
        {
            // Clearing is allowed only for a completed run.
            if (_progress == null || !_progress.IsComplete || !Delete("COULD NOT CLEAR THE COMPLETED SAVE")) return false;
            CanSave = false; StatusMessage = null;
            return true;
        }

        /// <summary>Freeplay: the completed run's build on a full mine, written for the scene reload that follows.</summary>
        public bool ContinueCompletedRun()
        {
            // The int.MaxValue check stops completedVaults++ below from overflowing.
            if (!CanSave || !_progress.IsComplete || _progress.CompletedVaults == int.MaxValue) return false;
            // The fresh model is built from the same seeds, so it holds the full initial coins; it
            // is settled before it is captured.
            MinePileModel model = _field.Model, fresh = new MinePileModel(model.Cells, model.Pitch, model.Rise, model.InitialCoins, model.LayoutId);
            fresh.Settle();
            GameSaveData data = _progress.Capture("");
            // The first completion time is recorded only on the first completion.
            if (data.completedVaults == 0) data.firstCompletionSeconds = data.exactPlayTimeSeconds;
            data.completedVaults++;
            // Coin, money and play-time counters restart, while the rest of the captured progress
            // carries into freeplay.
            data.collectedCoins = data.money = data.carriedCoins = data.trapCoins = 0;
            data.finalCoinStage = FinalCoinStage.Locked; data.endingCurseSeen = false;
            data.playTimeSeconds = 0f; data.exactPlayTimeSeconds = 0d; data.unstuckUses = 0;
            var save = new MineRunSave
            {
                format = Format, levelId = data.levelId, version = FormatVersion, progress = data,
                inventory = fresh.Capture(),
                playerPosition = _player.position, playerYaw = _player.eulerAngles.y,
                carts = Array.ConvertAll(_carts, cart => new MineCartSave { stableId = cart.stableId, active = cart.Active })
            };
            if (!Write(save, "COULD NOT START FREEPLAY — YOUR COMPLETED RUN IS STILL OPEN")) return false;
            // Saving stays off, so the finished run's scene cannot overwrite the freeplay file
            // before the reload.
            CanSave = false; StatusMessage = null;
            return true;
        }

        private bool Write(MineRunSave save, string failure)
        {
            string temp = _path + ".tmp";
            try
            {
                // GetFullPath gives a relative path a directory to create.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
                File.WriteAllText(temp, JsonUtility.ToJson(save));
                // File.Replace moves the old save to .bak as the new one takes its place, keeping
                // the copy Load falls back to; the first save has nothing to replace, so it is
                // moved.
                if (File.Exists(_path)) File.Replace(temp, _path, _path + ".bak");
                else File.Move(temp, _path);
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Debug.LogWarning("Mine save failed: " + e.Message);
                StatusMessage = failure;
                return false;
            }
        }

        private bool Delete(string failure)
        {
            try
            {
                // Files are deleted in the order .tmp, .bak, main; if a delete fails, the files
                // already removed stay gone.
                foreach (string path in new[] { _path + ".tmp", _path + ".bak", _path })
                    if (File.Exists(path)) File.Delete(path);
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Debug.LogWarning("Mine save could not be removed: " + e.Message);
                StatusMessage = failure;
                return false;
            }
        }

        /// <summary>
        /// Rejects NaN and infinite components in a saved position.
        /// </summary>
        private static bool Finite(Vector3 value) => float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z);
    }
}
