/*
 * Per-phase tables for forest spawns, indexed by phase 0..5. A phase outside that range throws.
 */
namespace OdinsTrials
{
    internal static class ForestPlan
    {
        internal static int Cap(int phase) { return new[] { 6, 7, 9, 10, 12, 13 }[phase]; }
        internal static int Count(int phase) { return new[] { 2, 2, 2, 2, 3, 3 }[phase]; }
        /// <summary>
        /// The table is doubled: phase 0 gives 22, phase 4 gives 18.
        /// </summary>
        internal static int Interval(int phase) { return 2 * new[] { 11, 11, 10, 10, 9, 9 }[phase]; }

        internal static int Kind(int phase, int pack, int slot)
        {
            // The first matching rule wins. For example, phase 3, pack 15, slot 0 gives 8 and not
            // 7.
            if (phase >= 3 && pack % 5 == 0 && slot == 0) return 8;
            if (phase >= 2 && pack % 3 == 0 && slot == 0) return 7;
            if (phase >= 1 && pack % 4 == 0 && slot == 1) return 6;
            return 4;
        }

    }
}
