/*
 * Static tuning for spawning: per-biome rosters of kind, count and group (eight biomes, biome 7
 * without a group 7), group unlock thresholds, caps and the pressure formula. Most limits scale
 * with PackSize, which doubles every cap in hard mode. SpawnDirector reads these values on every
 * release, and StageExperience and StarPlan read the rosters through EncounterRoster.
 */
using System;

namespace OdinsTrials {
    internal static class SpawnPlan {
        internal static readonly int[] Packs = { 1, 1, 1, 1, 1, 1, 1 };
        internal static readonly int[] Intervals = { 8, 8, 8, 8, 8, 8, 8 };
        /// <summary>
        /// Indexed by group minus 1. GroupCap multiplies the entry by PackSize.
        /// </summary>
        internal static readonly int[] Caps = { 3, 2, 1, 1, 1, 1, 1 };
        /// <summary>
        /// Percent of the roster that must be killed before the next group opens. UnlockedGroup
        /// reads Unlock[g] to open group g+1, so index 0 is never read. With 100 entries, 10 kills
        /// open group 2 and 25 open group 3.
        /// </summary>
        internal static readonly int[] Unlock = { 0, 10, 25, 40, 55, 70, 90 };

        // Per biome: { kind, count, group }
        internal static readonly int[][][] Rosters = {
            new[] {
                new[] { 1, 16, 1 }, new[] { 0, 16, 2 }, new[] { 2, 10, 3 }, new[] { 3, 4, 4 },
                new[] { 43, 1, 5 }, new[] { 44, 4, 6 }, new[] { 45, 1, 7 }
            },
            new[] {
                new[] { 4, 44, 1 }, new[] { 46, 10, 2 }, new[] { 6, 6, 3 }, new[] { 7, 4, 4 },
                new[] { 8, 3, 5 }, new[] { 47, 2, 6 }, new[] { 48, 1, 7 }
            },
            new[] {
                new[] { 9, 48, 1 }, new[] { 10, 14, 2 }, new[] { 49, 12, 3 }, new[] { 11, 4, 4 },
                new[] { 13, 1, 5 }, new[] { 12, 3, 6 }, new[] { 50, 1, 7 }
            },
            new[] {
                new[] { 14, 43, 1 }, new[] { 38, 10, 2 }, new[] { 15, 9, 3 }, new[] { 16, 2, 4 },
                new[] { 17, 2, 5 }, new[] { 18, 3, 6 }, new[] { 51, 1, 7 }
            },
            new[] {
                new[] { 19, 30, 1 }, new[] { 52, 10, 2 }, new[] { 21, 4, 3 }, new[] { 53, 4, 4 },
                new[] { 23, 1, 5 }, new[] { 22, 1, 5 }, new[] { 20, 12, 6 }, new[] { 54, 1, 7 }
            },
            new[] {
                new[] { 25, 14, 1 }, new[] { 24, 26, 2 }, new[] { 55, 2, 3 }, new[] { 56, 2, 4 },
                new[] { 26, 3, 5 }, new[] { 27, 1, 5 }, new[] { 57, 1, 6 }, new[] { 58, 1, 7 }
            },
            new[] {
                new[] { 28, 20, 1 }, new[] { 35, 8, 2 }, new[] { 30, 10, 3 }, new[] { 29, 14, 4 },
                new[] { 32, 2, 5 }, new[] { 33, 1, 5 }, new[] { 34, 1, 5 }, new[] { 31, 3, 6 },
                new[] { 59, 1, 7 }
            },
            new[] {
                new[] { 62, 10, 1 }, new[] { 63, 6, 2 }, new[] { 64, 2, 3 }, new[] { 40, 6, 4 },
                new[] { 66, 4, 5 }, new[] { 65, 2, 6 }
            }
        };

        internal static int UnlockedGroup(EncounterRoster roster) {
            int group = 1;
            // Compares kills×100 against Total×percent, which avoids integer-division rounding. It
            // never passes roster.MaxGroup.
            while (group < roster.MaxGroup && roster.Killed * 100 >= roster.Total * Unlock[group])
                group++;
            return group;
        }

        internal static int PackSize(bool hardMode) {
            return hardMode ? 2 : 1;
        }

        internal static int GlobalCap(int biome, bool hardMode = false) {
            // Biomes 0 and 1 allow 6 live entries, biome 5 allows 4 and the rest allow 5, each
            // doubled in hard mode.
            return (biome < 2 ? 6 : biome == 5 ? 4 : 5) * PackSize(hardMode);
        }

        internal static int GroupCap(int group, bool hardMode) {
            return Caps[group - 1] * PackSize(hardMode);
        }

        internal static int PressureLimit(bool hardMode) {
            return 6 * PackSize(hardMode);
        }

        internal static int EscortLimit(bool hardMode) {
            return 2 * PackSize(hardMode);
        }

        internal static bool IsSpecial(int biome, int group) {
            // Biome 7 treats every group from 2 up as special. Other biomes treat groups 5 and 7
            // as special.
            if (biome == 7)
                return group >= 2;
            return group == 5 || group == 7;
        }

        internal static int Gap(int biome, bool fastSpawns = false) {
            // The biome argument does not affect the result: 4 with fast spawns, otherwise 8.
            return fastSpawns ? 4 : 8;
        }

        /// <summary>
        /// The base value comes from kind-specific cases first, tested in order, then from the
        /// group. One point is added for each level above 1. Kind 65 is matched before the 63 to 66
        /// range and kind 40 before the group 5 branch. Kind 33 in group 5 at level 2 gives 5 + 1 =
        /// 6.
        /// </summary>
        internal static int Pressure(int kind, int group, int level = 1, bool legacyNorth = false) {
            int basePressure;
            if (kind == 65)
                basePressure = legacyNorth ? 5 : 4;
            else if (kind >= 63 && kind <= 66)
                basePressure = 3;
            else if (kind == 40)
                basePressure = 4;
            else if (group == 5) {
                if (kind == 27 || kind == 34)
                    basePressure = 6;
                else if (kind == 33 || (kind >= 40 && kind <= 42))
                    basePressure = 5;
                else
                    basePressure = 4;
            }
            else if (group == 4 || group == 7)
                basePressure = 3;
            else if (group == 3 || group == 6)
                basePressure = 2;
            else
                basePressure = 1;
            return basePressure + Math.Max(0, level - 1);
        }

        internal static int NativeLevel(int kind) {
            // Kinds not listed default to level 1.
            switch (kind) {
                case 43: case 45: case 51: case 54: case 57: case 58: case 61:
                    return 3;
                case 3: case 46: case 47: case 48: case 50: case 53: case 55: case 56: case 59: case 60:
                    return 2;
                default:
                    return 1;
            }
        }
    }
}
