/*
 * Picks five distinct food names for a biome by drawing two from its Health row, two from its
 * Stamina row and one from its Fifth row, then shuffling them. Each table has one row per biome,
 * so biome must be 0 to 7. Roll passes one Random through every draw, and Draw skips names already
 * chosen.
 */
using System.Linq;
using Random = System.Random;

namespace OdinsTrials
{
    internal static class SupplyFood
    {
        internal static readonly string[][] Health = {
            new[] { "CookedDeerMeat", "CookedMeat" },
            new[] { "DeerStew", "MinceMeatSauce" },
            new[] { "Sausages", "BlackSoup" },
            new[] { "WolfMeatSkewer", "Sausages" },
            new[] { "SerpentStew", "LoxPie", "FishWraps" },
            new[] { "MisthareSupreme", "HoneyGlazedChicken", "MeatPlatter" },
            new[] { "PiquantPie", "MashedMeat", "FierySvinstew" },
            new[] { "MooseKebab", "SealSoup", "SmokedMooseMeat" }
        };
        internal static readonly string[][] Stamina = {
            new[] { "Honey", "Raspberry" },
            new[] { "CarrotSoup", "QueensJam" },
            new[] { "TurnipStew", "ShocklateSmoothie" },
            new[] { "Eyescream", "OnionSoup" },
            new[] { "BloodPudding", "Bread" },
            new[] { "FishAndBread", "MushroomOmelette", "Salad" },
            new[] { "RoastedCrustPie", "ScorchingMedley", "SpicyMarmalade" },
            new[] { "Pancakes", "OatmealLingonberryJam", "Lingondricka" }
        };
        internal static readonly string[][] Fifth = {
            new[] { "Mushroom", "NeckTailGrilled" },
            new[] { "BoarJerky" },
            new[] { "DeerStew", "CarrotSoup" },
            new[] { "WolfJerky" },
            new[] { "SerpentStew", "LoxPie", "FishWraps" },
            new[] { "MisthareSupreme", "HoneyGlazedChicken", "MeatPlatter", "FishAndBread", "MushroomOmelette", "Salad" },
            new[] { "PiquantPie", "MashedMeat", "FierySvinstew", "RoastedCrustPie", "ScorchingMedley", "SpicyMarmalade" },
            new[] { "MooseKebab", "SealSoup", "SmokedMooseMeat", "Pancakes", "OatmealLingonberryJam", "Lingondricka" }
        };

        /// <summary>
        /// Concat keeps the health, stamina, fifth order and Distinct drops repeats, so biome 4
        /// yields five names because its Fifth row repeats its Health row.
        /// </summary>
        internal static string[] Pool(int biome) => Health[biome].Concat(Stamina[biome]).Concat(Fifth[biome]).Distinct().ToArray();

        private static void Draw(System.Collections.Generic.List<string> result, System.Collections.Generic.IEnumerable<string> pool, int count, Random random)
        {
            // Excluding names already in result stops cross-row repeats: at biome 4, once two of
            // SerpentStew, LoxPie and FishWraps come from Health, the Fifth draw can only get the
            // third.
            var candidates = pool.Distinct().Where(p => !result.Contains(p)).ToList();
            for (int i = 0; i < count; i++)
            {
                int index = random.Next(candidates.Count);
                result.Add(candidates[index]);
                // Removing the taken entry makes the draws within one call without replacement.
                candidates.RemoveAt(index);
            }
        }

        internal static string[] Roll(int biome, Random random)
        {
            var result = new System.Collections.Generic.List<string>(5);
            Draw(result, Health[biome], 2, random);
            Draw(result, Stamina[biome], 2, random);
            Draw(result, Fifth[biome], 1, random);
            // Fisher–Yates shuffle with index drawn from 0 to i inclusive, so the five positions
            // no longer follow the draw order.
            for (int i = result.Count - 1; i > 0; i--)
            {
                int index = random.Next(i + 1);
                string choice = result[i];
                result[i] = result[index];
                result[index] = choice;
            }
            return result.ToArray();
        }
    }
}
