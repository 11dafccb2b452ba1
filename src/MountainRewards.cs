/*
 * Mountain tuning for the arena: per-phase pack sizes, timings and creature kinds, a frost-resist
 * effect kept topped up on mountain stages, and a landing point that keeps boss trophies inside
 * the stage.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace OdinsTrials
{
    internal static class MountainPlan
    {
        /// <summary>
        /// Phase must be 0 to 5, or these array lookups throw.
        /// </summary>
        internal static int Cap(int phase) { return new[]{6,7,8,9,10,12}[phase]; }
        internal static int Count(int phase) { return new[]{2,2,2,2,3,3}[phase]; }
        /// <summary>
        /// Stored values are doubled, so phase 0 gives 22 and phase 5 gives 18.
        /// </summary>
        internal static int Interval(int phase) { return new[]{11,11,10,10,9,9}[phase] * 2; }
        /// <summary>
        /// Returns a TrialCreatures.Prefabs index; earlier rules win. Phase 4, pack 28, slot 0
        /// gives 17 (StoneGolem); phase 2, pack 8, slot 0 gives 16 (Fenring); phase 1, pack 3, slot
        /// 1 gives 15 (Hatchling); anything else gives 14 (Wolf).
        /// </summary>
        internal static int Kind(int phase, int pack, int slot)
        {
            if (phase >= 4 && pack % 7 == 0 && slot == 0) return 17;
            if (phase >= 3 && pack % 5 == 0 && slot == 1) return 18;
            if (phase >= 2 && pack % 4 == 0 && slot == 0) return 16;
            if (phase >= 1 && (pack + slot) % 4 == 0) return 15;
            return 14;
        }
    }
    internal static class MountainProtection
    {
        private static Player recipient;
        private static StatusEffect granted;
        internal static void Ensure(SurvivalPlugin mod)
        {
            // The effect is given only on arena stages 3 and 7; every other case removes any
            // effect granted earlier.
            if (!ArenaWorld.Here || (ArenaStage.Current != 3 && ArenaStage.Current != 7)) { Clear(); return; }
            Player p = mod.Viking;
            if (!p || p.IsDead() || !ObjectDB.instance) return;
            GameObject item = ObjectDB.instance.GetItemPrefab("MeadFrostResist");
            StatusEffect mead = item ? item.GetComponent<ItemDrop>().m_itemData.m_shared.m_consumeStatusEffect : null;
            if (!mead) return;
            StatusEffect active = p.GetSEMan().GetStatusEffect(mead.name.GetStableHashCode());
            // Adds the frost mead's effect only if the player has none running, and remembers it
            // as granted.
            if (!active) { granted = p.GetSEMan().AddStatusEffect(mead, false); recipient = p; active = granted; }
            // Only an effect this code granted is renewed to a fresh 60 s by resetting the private
            // elapsed time; a mead the player drank runs out normally.
            if (active && active == granted)
            {
                active.m_ttl = 60f; AccessTools.Field(typeof(StatusEffect), "m_time").SetValue(active, 0f);
            }
        }
        /// <summary>
        /// Removes only the effect this class granted, from the player it went to.
        /// </summary>
        internal static void Clear()
        {
            if (recipient && granted) recipient.GetSEMan().RemoveStatusEffect(granted, true);
            recipient = null; granted = null;
        }
    }

    internal static class MountainRewards
    {
        /// <summary>
        /// Clamps a point into the 80 m square around the current stage center. If it lands within
        /// 16 m of the center on both axes, it is moved to 18 m south; for example, an offset of
        /// (5, 3) becomes (5, -18). Height is set to the center's.
        /// </summary>
        internal static Vector3 Point(Vector3 position)
        {
            Vector3 center = ArenaStage.Position(ArenaStage.Current);
            position.x = Mathf.Clamp(position.x, center.x - 40f, center.x + 40f);
            position.z = Mathf.Clamp(position.z, center.z - 40f, center.z + 40f);
            if (Mathf.Max(Mathf.Abs(position.x - center.x), Mathf.Abs(position.z - center.z)) < 16f)
                position.z = center.z - 18f;
            position.y = center.y;
            return position;
        }
    }
    [HarmonyPatch(typeof(CharacterDrop), "DropItems")]
    internal static class MountainTrophyLanding
    {
        private static void Prefix(System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<GameObject,int>> __0, ref Vector3 __1, ref float __2)
        {
            // From arena stage 3 on, a drop list with one of the listed boss trophies or items
            // lands at Point plus 2 m up, and its spread radius is capped at 2.
            if (!ArenaWorld.Here || ArenaStage.Current < 3) return;
            if (!__0.Any(x => x.Key && (x.Key.name == "TrophyDragonQueen" || x.Key.name == "TrophyGoblinKing" ||
                x.Key.name == "TrophySeekerQueen" || x.Key.name == "TrophyFader" || x.Key.name == "FrozenKingDrop" || x.Key.name == "CrownJewel"))) return;
            __1 = MountainRewards.Point(__1) + Vector3.up * 2f;
            __2 = Mathf.Min(__2, 2f);
        }
    }

}
