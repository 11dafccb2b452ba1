/*
 * While LeatherBonuses is enabled for the local player, each armor piece in their inventory has
 * its shared data swapped for a filtered copy. The copy has no set or equip effects, no damage
 * modifiers and zero Modifier floats, plus name, description and quality changes for some pieces.
 * A weak table keeps one original/filtered pair per item. Sync restores every tracked item before
 * filtering the current inventory again, and it runs after each change to the local inventory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace OdinsTrials
{
    internal static class NativeArmorRules
    {
        /// <summary>
        /// Weak keys let an entry go away together with its item.
        /// </summary>
        private static readonly ConditionalWeakTable<ItemDrop.ItemData, View> views = new ConditionalWeakTable<ItemDrop.ItemData, View>();
        /// <summary>
        /// Every public float field of SharedData whose name ends in Modifier, zeroed in each
        /// filtered copy.
        /// </summary>
        private static readonly FieldInfo[] modifiers = typeof(ItemDrop.ItemData.SharedData).GetFields()
            .Where(f => f.FieldType == typeof(float) && f.Name.EndsWith("Modifier")).ToArray();
        /// <summary>
        /// Items currently showing filtered data, so Sync can restore them.
        /// </summary>
        private static readonly HashSet<ItemDrop.ItemData> tracked = new HashSet<ItemDrop.ItemData>();
        private static bool wasActive, dirty = true;
        private static Player owner;
        internal static bool IsArmor(ItemDrop.ItemData item)
        { if (item == null) return false; ItemDrop.ItemData.ItemType t = item.m_shared.m_itemType;
            return t == ItemDrop.ItemData.ItemType.Helmet || t == ItemDrop.ItemData.ItemType.Chest ||
                   t == ItemDrop.ItemData.ItemType.Legs || t == ItemDrop.ItemData.ItemType.Shoulder; }
        /// <summary>
        /// A view is created only when filtering is turned on. Turning it off for an item that
        /// never had one does nothing.
        /// </summary>
        internal static void Prepare(ItemDrop.ItemData item, bool active)
        {
            if (!IsArmor(item)) return; View v;
            if (!views.TryGetValue(item, out v))
            {
                if (!active) return;
                // MemberwiseClone is protected and is called through reflection; the copy is
                // shallow, so the damage modifier list gets a new instance below instead of being
                // cleared, which would empty the original's list too.
                object clone = AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(item.m_shared, null);
                v = new View { Original = item.m_shared, Filtered = (ItemDrop.ItemData.SharedData)clone };
                ItemDrop.ItemData.SharedData f = v.Filtered;
                f.m_setStatusEffect = null; f.m_equipStatusEffect = null; f.m_setName = ""; f.m_setSize = 0;
                f.m_damageModifiers = new List<HitData.DamageModPair>(); foreach (FieldInfo x in modifiers) x.SetValue(f, 0f);
                if (CapeRewards.Reduction(Techniques.Prefab(item)) > 0) f.m_maxQuality = 1;
                if (ArmorPlan.Find(Techniques.Prefab(item)) != null || CapeRewards.Reduction(Techniques.Prefab(item)) > 0) f.m_description = "";
                string alias = ArmorPlan.Alias(Techniques.Prefab(item));
                if (alias != null) { f.m_name = alias; f.m_description = ""; }
                views.Add(item, v);
            }
            item.m_shared = active ? v.Filtered : v.Original;
            // Cape rewards are pinned to quality 1, and their durability is capped to the lower
            // maximum.
            if (active && CapeRewards.Reduction(Techniques.Prefab(item)) > 0 && item.m_quality != 1)
            { item.m_quality = 1; item.m_durability = Math.Min(item.m_durability, item.GetMaxDurability()); }
        }
        internal static void Changed() { dirty = true; ArmorProgression.Changed(); }
        internal static void Sync(Player player)
        {
            bool active = player && LeatherBonuses.Enabled(player);
            // Does nothing unless marked dirty or the player or enabled state changed.
            if (!dirty && owner == player && wasActive == active) return; dirty = false;
            bool stateChanged = owner != player || wasActive != active;
            Player oldOwner = owner; owner = player; wasActive = active;
            foreach (ItemDrop.ItemData item in tracked) Prepare(item, false); tracked.Clear();
            if (player) { if (active) foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems()) if (IsArmor(item)) { Prepare(item, true); tracked.Add(item); } }
            // Equipment effects and bonuses are recomputed only when the owner or enabled state
            // changed, for both the old and new owner.
            if (stateChanged) { if (oldOwner && oldOwner != player) Refresh(oldOwner); if (player) Refresh(player); }
        }
        /// <summary>
        /// Calls Humanoid's UpdateEquipmentStatusEffects by reflection, then drops the cached
        /// bonuses.
        /// </summary>
        private static void Refresh(Player p)
        { AccessTools.Method(typeof(Humanoid), "UpdateEquipmentStatusEffects").Invoke(p, null); EquipmentBonuses.Invalidate(p); }
        /// <summary>
        /// Returns a filtered clone built from the original shared data even if the item is already
        /// swapped, so the real item is left as it is; non-armor items, or a disabled state, return
        /// the item itself.
        /// </summary>
        internal static ItemDrop.ItemData Preview(ItemDrop.ItemData item)
        { if (item == null || !IsArmor(item) || !LeatherBonuses.Enabled(Player.m_localPlayer)) return item;
            ItemDrop.ItemData clone = item.Clone(); View v; if (views.TryGetValue(item, out v)) clone.m_shared = v.Original;
            Prepare(clone, true); return clone; }
        private sealed class View { internal ItemDrop.ItemData.SharedData Original, Filtered; }
    }

    [HarmonyPatch(typeof(Inventory), "Changed")] internal static class ArmorInventoryChanged
    { private static void Postfix(Inventory __instance) { Player p = Player.m_localPlayer; if (p && p.GetInventory() == __instance) { NativeArmorRules.Changed(); NativeArmorRules.Sync(p); } } }
}
