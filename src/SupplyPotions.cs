/*
 * Fills five supply chests with potion names for a stage from 0 to 7. Roll gives each chest a
 * capacity from Quantity, raises empty chests until every Core potion fits, tops the list up with
 * Extra, then deals the potions out at random. Stages 4 and up also use Utilities at index stage
 * minus 4.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Random = System.Random;

namespace OdinsTrials
{
    internal static class SupplyPotions
    {
        internal static readonly string[][] Core =
        {
            new[] { "MeadHealthMinor", "MeadStaminaMinor" },
            new[] { "MeadHealthMinor", "MeadStaminaMinor" },
            new[] { "MeadHealthMedium", "MeadStaminaMinor", "MeadPoisonResist" },
            new[] { "MeadHealthMedium", "MeadStaminaMedium", "MeadFrostResist" },
            new[] { "MeadHealthMedium", "MeadStaminaMedium", "BarleyWine" },
            new[] { "MeadHealthMajor", "MeadStaminaMedium", "MeadPoisonResist" },
            new[] { "MeadHealthMajor", "MeadStaminaMedium", "BarleyWine" },
            new[] { "MeadHealthMajor", "MeadStaminaMedium", "MeadFrostResist" }
        };

        internal static readonly string[][] Utilities =
        {
            new[] { "MeadHasty" },
            new[] { "MeadHasty", "MeadStaminaLingering" },
            new[] { "MeadHasty", "MeadStaminaLingering", "MeadHealthLingering", "MeadBzerker" },
            new[] { "MeadHasty", "MeadStaminaLingering", "MeadHealthLingering", "MeadBzerker" }
        };

        internal const double UtilityChance = 0.10;

        internal static string[] Pool(int stage)
        {
            return stage >= 4 ? Core[stage].Concat(Utilities[stage - 4]).ToArray() : Core[stage];
        }

        internal static int Quantity(Random random)
        {
            // Two independent 30% trials give 0, 1 or 2 with chances 0.49, 0.42 and 0.09.
            return (random.NextDouble() < 0.30 ? 1 : 0) + (random.NextDouble() < 0.30 ? 1 : 0);
        }

        internal static string Extra(int stage, Random random)
        {
            if (stage >= 4)
            {
                // rolled runs 0 to 9, about 10% each. At stage 6 the row has four utilities, so
                // rolls 0 to 3 return one (40% in all) and the rest fall through to a uniform Core
                // pick.
                var rolled = (int)(random.NextDouble() / UtilityChance);
                if (rolled < Utilities[stage - 4].Length) return Utilities[stage - 4][rolled];
            }
            var pool = Core[stage];
            return pool[random.Next(pool.Length)];
        }

        private static readonly Func<int, List<string>> chest = _ => new List<string>();
        private static readonly Func<List<string>, string[]> view = c => c.ToArray();

        internal static string[][] Roll(int stage, Random random)
        {
            var capacity = Enumerable.Range(0, 5).Select(_ => Quantity(random)).ToArray();
            var required = Core[stage];
            int total = capacity.Sum();
            // Each pass gives one empty chest a single slot. A total below three means at most two
            // chests have slots, so empty candidates remain.
            for (; total < required.Length; total++)
            {
                var candidates = Enumerable.Range(0, 5).Where(i => capacity[i] == 0).ToArray();
                capacity[candidates[random.Next(candidates.Length)]] = 1;
            }

            // Every Core entry goes in once and extras fill the rest, so pending's count equals
            // total capacity.
            var pending = new List<string>(required);
            while (pending.Count < total) pending.Add(Extra(stage, random));

            var chests = Enumerable.Range(0, 5).Select(chest).ToArray();
            while (pending.Count > 0)
            {
                int pick = random.Next(pending.Count);
                string potion = pending[pick];
                pending.RemoveAt(pick);
                var open = Enumerable.Range(0, 5).Where(i => chests[i].Count < capacity[i]).ToArray();
                // Chests without this potion are preferred. Open is never empty, because pending
                // always matches the free capacity.
                var fresh = open.Where(i => !chests[i].Contains(potion)).ToArray();
                var pool = fresh.Length > 0 ? fresh : open;
                chests[pool[random.Next(pool.Length)]].Add(potion);
            }
            return chests.Select(view).ToArray();
        }
    }
}
