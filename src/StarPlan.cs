/*
 * Promotes the first level-1 roster entries of each listed kind to level 2 or level 3 and sets
 * each promoted entry's StarUnlock value. Rows give normal and hard-mode quotas per kind. Legacy
 * north rosters use two inline rows instead of the biome table. Apply throws when a roster holds
 * too few eligible entries, so the table and the rosters must agree.
 */
using System;
using System.Linq;

namespace OdinsTrials {
    internal static class StarPlan {
        // Per biome: { kind, one-star, two-star, hard one-star, hard two-star }
        internal static readonly int[][][] Upgrades = {
            new[] {
                new[] { 1, 1, 0, 4, 0 }, new[] { 0, 1, 0, 6, 0 }, new[] { 2, 2, 1, 6, 1 }, new[] { 44, 0, 0, 2, 1 }
            },
            new[] {
                new[] { 4, 3, 2, 10, 10 }, new[] { 6, 1, 1, 4, 2 }, new[] { 7, 1, 1, 2, 2 }
            },
            new[] {
                new[] { 9, 12, 2, 30, 8 }, new[] { 49, 5, 1, 12, 6 }, new[] { 11, 3, 1, 6, 2 }
            },
            new[] {
                new[] { 14, 13, 2, 30, 8 }, new[] { 38, 4, 1, 10, 4 }, new[] { 18, 1, 0, 2, 0 }
            },
            new[] {
                new[] { 19, 9, 1, 22, 6 }, new[] { 52, 3, 1, 8, 4 }
            },
            new[] {
                new[] { 25, 3, 0, 8, 2 }, new[] { 24, 6, 1, 14, 4 }
            },
            new[] {
                new[] { 28, 6, 1, 14, 4 }, new[] { 30, 3, 1, 8, 4 }, new[] { 29, 5, 1, 12, 4 }
            },
            new[] {
                new[] { 62, 2, 0, 4, 0 }, new[] { 63, 2, 1, 4, 2 }, new[] { 40, 1, 1, 2, 2 },
                new[] { 66, 1, 1, 2, 2 }, new[] { 65, 1, 0, 2, 0 }
            }
        };

        /// <summary>
        /// SpawnDirector.Fits uses this as the limit on live entries of level 3 or higher.
        /// </summary>
        internal static int TwoStarCap(bool hardMode) {
            return hardMode ? 2 : 1;
        }

        internal static void Apply(EncounterRoster roster, int biome) {
            int[][] rows = roster.LegacyNorth
                ? new[] { new[] { 36, 8, 2, 23, 8 }, new[] { 62, 8, 1, 14, 4 } }
                : Upgrades[biome];
            foreach (int[] row in rows) {
                int oneStar = row[roster.HardMode ? 3 : 1];
                int twoStar = row[roster.HardMode ? 4 : 2];
                if (roster.PreviousNorth && row[0] == 65)
                    twoStar = roster.HardMode ? 2 : 1;
                EncounterRoster.Entry[] picked = roster.Entries
                    .Where(e => e.Kind == row[0] && e.Level == 1 && (biome == 7 || e.Group != 5))
                    .Take(oneStar + twoStar)
                    .ToArray();
                if (picked.Length != oneStar + twoStar)
                    throw new InvalidOperationException("Star quota exceeds eligible roster for biome " + biome + ", kind " + row[0]);
                for (int i = 0; i < picked.Length; i++) {
                    // The first oneStar picks become level 2 with StarUnlock 25 and the rest level
                    // 3 with 70. Kind 4 in normal mode turns 3 entries to level 2 and the next 2
                    // to level 3.
                    picked[i].Level = i < oneStar ? 2 : 3;
                    picked[i].StarUnlock = i < oneStar ? 25 : 70;
                }
            }
        }
    }
}
