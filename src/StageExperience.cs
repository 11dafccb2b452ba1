/*
 * Prices each level-up so that a stage's whole XP (roster XP plus BossXp) buys exactly
 * TargetLevels levels along a rising curve. Budgets are computed once, during static
 * initialization, by building each roster variant and summing its XP. Saved runs pass a north
 * quota that selects which biome 7 roster variant priced them.
 */
using System;
using System.Linq;

namespace OdinsTrials {
    internal static class StageExperience {
        internal const int TargetLevels = 15;
        internal const int BossXp = 12;

        private static readonly int[][] budgets = { Forecast(false), Forecast(true) };
        private static readonly int[] legacyNorthBudgets = {
            BossXp + new EncounterRoster(7, false, true).Entries.Sum(e => e.Xp),
            BossXp + new EncounterRoster(7, true, true).Entries.Sum(e => e.Xp)
        };
        private static readonly int[] previousNorthBudgets = {
            BossXp + new EncounterRoster(7, false, false, 32).Entries.Sum(e => e.Xp),
            BossXp + new EncounterRoster(7, true, false, 32).Entries.Sum(e => e.Xp)
        };
        private static readonly int[] unswappedNorthBudgets = {
            BossXp + new EncounterRoster(7, false, false, 30).Entries.Sum(e => e.Xp),
            BossXp + new EncounterRoster(7, true, false, 30).Entries.Sum(e => e.Xp)
        };

        /// <summary>
        /// Quota 30 or 32 selects a stored variant budget, 62 selects the legacy north roster, and
        /// any other value selects the current roster.
        /// </summary>
        internal static int BudgetForSaved(int biome, bool hardMode, int northQuota) {
            if (biome == 7 && northQuota == 30)
                return unswappedNorthBudgets[hardMode ? 1 : 0];
            if (biome == 7 && northQuota == 32)
                return previousNorthBudgets[hardMode ? 1 : 0];
            return BudgetForRoster(biome, hardMode, northQuota == 62);
        }

        internal static int Budget(int biome, bool hardMode = false) {
            return BudgetForRoster(biome, hardMode, false);
        }

        internal static int BudgetForRoster(int biome, bool hardMode, bool legacyNorth) {
            if (biome == 7 && legacyNorth)
                return legacyNorthBudgets[hardMode ? 1 : 0];
            // The biome is clamped to 0 through 7, so out-of-range values price as the nearest
            // end.
            return budgets[hardMode ? 1 : 0][Math.Max(0, Math.Min(7, biome))];
        }

        private static int[] Forecast(bool hardMode) {
            int[] totals = new int[8];
            for (int biome = 0; biome < totals.Length; biome++) {
                totals[biome] = BossXp;
                foreach (EncounterRoster.Entry entry in new EncounterRoster(biome, hardMode).Entries)
                    totals[biome] += entry.Xp;
            }
            return totals;
        }

        private static long Weight(int levels) {
            // Cumulative weight of n levels: the first costs 8 and each later one 3 more (8, 11,
            // 14, …). Weight(15) = 120 + 315 = 435.
            return 8L * levels + 3L * levels * (levels - 1) / 2L;
        }

        internal static int Cost(int biome, int earned, bool hardMode = false) {
            return CostForRoster(biome, earned, hardMode, false);
        }

        internal static int CostForRoster(int biome, int earned, bool hardMode, bool legacyNorth) {
            return CostForSaved(biome, earned, hardMode, legacyNorth ? 62 : 0);
        }

        internal static int CostForSaved(int biome, int earned, bool hardMode, int northQuota) {
            earned = Math.Max(0, earned);
            long budget = BudgetForSaved(biome, hardMode, northQuota);
            long total = Weight(TargetLevels);
            // Each cost is a difference of floored cumulative shares, so levels 0 to 14 add up to
            // exactly the budget unless the floor of 1 applies. With a budget of 870, earned 0
            // costs 8 × 870 / 435 = 16. Levels past 15 keep rising along the curve.
            return (int)Math.Max(1L, Weight(earned + 1) * budget / total - Weight(earned) * budget / total);
        }
    }
}
