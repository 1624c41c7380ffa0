/*
 * Serializable snapshot of one run's progress, player state, deposits and pile data, stamped with
 * a format version number.
 */
using UnityEngine;

namespace GoldDigger
{
    [System.Serializable]
    public sealed class GameSaveData
    {
        public const int CurrentVersion = 39;
        /// <summary>
        /// New instances are stamped with CurrentVersion.
        /// </summary>
        public int version = CurrentVersion;
        public string statisticsRunId;
        public string statisticsOwnerId;
        public string statisticsReceipt;
        public string levelId;
        public string skillTreeId;
        public string vaultRulesetId;
        public string runLeaderboardName;
        public int completedVaults;
        public double firstCompletionSeconds;
        public SkillId[] learnedSkills;
        /// <summary>
        /// Defaults to -1 rather than 0.
        /// </summary>
        public int pinnedSkillId = -1;
        public int legacySkillPointCredit;
        public ItemId[] ownedItems;
        public ToolId equippedTool;
        public int collectedCoins, money, carriedCoins;
        public int masterGripSuccesses;
        public double pendingChuteCoins;
        public FinalCoinStage finalCoinStage;
        public bool endingCurseSeen;
        /// <summary>
        /// Both eligibility flags default to true for a new instance.
        /// </summary>
        public bool rankingEligible = true;
        public bool achievementsEligible = true;
        public int trapCoins;
        public SpilledGold[] spilledGold;
        public bool trapDeployed;
        public Vector3 trapPosition;
        public ToolId trapTool;
        public bool stationDeployed;
        public Vector3 stationPosition;
        public int[] upgradeLevels;
        public int[] infrastructureLevels;
        public bool shovelUnlocked, magnetUnlocked, vacuumUnlocked, shopDiscovered, powerRoomDiscovered;
        public float playTimeSeconds;
        public double exactPlayTimeSeconds;
        public int unstuckUses;
        public int earnedAchievementMask;
        /// <summary>
        /// Pile state is held as Base64 strings, alongside pileProfileVersion.
        /// </summary>
        public string coinDensityBase64;
        public string granularPileBase64;
        public int pileProfileVersion;
    }
}
