/*
 * Computes banked coins from a save and seals saves with a SHA-256 receipt over their statistics
 * fields, so Valid can tell whether those fields still match what was sealed. Seal sets run and
 * owner before signing, so both are covered by the hash.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace GoldDigger
{
    public static class BankingReceipt
    {
        public static string Hash(string text)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }
        public static int Banked(GameSaveData data)
        {
            long carried = (long)data.carriedCoins + data.trapCoins;
            if (data.spilledGold != null) foreach (SpilledGold spilled in data.spilledGold) carried += spilled.coins;
            // Collected coins minus those still carried, trapped or spilled: 500 collected with
            // 120 carried and 30 spilled gives 350, and a negative result becomes 0. Summing in
            // long avoids overflow.
            return (int)Math.Max(0L, data.collectedCoins - carried);
        }
        public static string Signature(GameSaveData data)
        {
            string material = string.Join("|", new[]
            {
                data.statisticsOwnerId ?? "", data.statisticsRunId ?? "", data.levelId ?? "",
                data.completedVaults.ToString(CultureInfo.InvariantCulture),
                data.collectedCoins.ToString(CultureInfo.InvariantCulture),
                data.money.ToString(CultureInfo.InvariantCulture),
                data.carriedCoins.ToString(CultureInfo.InvariantCulture),
                data.trapCoins.ToString(CultureInfo.InvariantCulture),
                ((int)data.finalCoinStage).ToString(CultureInfo.InvariantCulture),
                Banked(data).ToString(CultureInfo.InvariantCulture)
            });
            return Hash(material);
        }
        /// <summary>
        /// Saves below version 39 pass without a receipt; later ones need a run id and a matching
        /// signature.
        /// </summary>
        public static bool Valid(GameSaveData data) => data != null && (data.version < 39
            || (!string.IsNullOrEmpty(data.statisticsRunId) && data.statisticsReceipt == Signature(data)));
        public static void Seal(GameSaveData data, string run, string owner)
        {
            data.statisticsRunId = run; data.statisticsOwnerId = owner ?? ""; data.statisticsReceipt = Signature(data);
        }
    }
}
