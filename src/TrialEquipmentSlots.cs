/*
 * Moves equipped helmet, chest, leg and shoulder items and the current trial arrow into a hidden
 * row just past the last grid row, placed at x 0 to 4 by kind and tagged with that kind. The
 * Inventory.Changed postfix sets a dirty flag, and Maintain runs Sync when the flag is set or the
 * player object changes. Sync places each equipped item, moves aside whatever blocks its slot, and
 * returns unequipped items to the grid. The empty-slot and capacity postfixes count only cells
 * inside the grid, so items in the hidden row take no bag space.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace OdinsTrials
{
    internal static class TrialEquipmentSlots
    {
        internal const string Tag = "OdinsTrials.EquipmentSlot";
        internal static int Suspended;

        internal static bool Trial(Player p)
        {
            var plugin = SurvivalPlugin.Instance;
            return p && p == Player.m_localPlayer && plugin && (plugin.Active || ArenaWorld.Here);
        }

        /// <summary>
        /// Also stays on after the trial while any item still carries the tag, so Sync can move
        /// stored items back into the grid.
        /// </summary>
        internal static bool Enabled(Player p) => Trial(p) ||
            p && p == Player.m_localPlayer && p.GetInventory().GetAllItems().Any(i => i.m_customData.ContainsKey(Tag));

        internal static bool Own(Inventory inv)
        {
            var player = Player.m_localPlayer;
            return player && player.GetInventory() == inv && Enabled(player);
        }

        /// <summary>
        /// Ammo outside TrialAmmo.Prefabs, like every unlisted type, gets -1 and is never stored.
        /// </summary>
        internal static int Kind(ItemDrop.ItemData item)
        {
            if (item == null) return -1;
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet: return 0;
                case ItemDrop.ItemData.ItemType.Chest: return 1;
                case ItemDrop.ItemData.ItemType.Legs: return 2;
                case ItemDrop.ItemData.ItemType.Shoulder: return 3;
                case ItemDrop.ItemData.ItemType.Ammo:
                    return Array.IndexOf(TrialAmmo.Prefabs, Techniques.Prefab(item)) < 0 ? -1 : 4;
                default: return -1;
            }
        }

        /// <summary>
        /// Only a tagged item at or below row GetHeight counts as stored. A tagged item back inside
        /// the grid does not.
        /// </summary>
        internal static bool Stored(Inventory inv, ItemDrop.ItemData item) =>
            item != null && item.m_customData.ContainsKey(Tag) && !(item.m_gridPos.y < inv.GetHeight());

        internal static Vector2i Position(Inventory inv, int slot) => new Vector2i(slot, inv.GetHeight());

        internal static ItemDrop.ItemData Item(Player p, int slot)
        {
            if (!p) return null;
            var inv = p.GetInventory();
            return inv.GetItemAt(slot, inv.GetHeight());
        }

        /// <summary>
        /// Counts empty grid cells and ignores the hidden row, clamped at zero. Example: an 8 by 4
        /// grid with 30 items inside and 3 stored gives 32 - 30 = 2.
        /// </summary>
        internal static int Empty(Inventory inv) => Math.Max(0, inv.GetWidth() * inv.GetHeight() -
            inv.GetAllItems().Count(i => i.m_gridPos.x >= 0 && i.m_gridPos.x < inv.GetWidth() && i.m_gridPos.y >= 0 && i.m_gridPos.y < inv.GetHeight()));

        /// <summary>
        /// Scans the visible grid row by row. (-1, -1) means the grid is full, and callers then
        /// skip the move.
        /// </summary>
        internal static Vector2i Free(Inventory inv)
        {
            for (var y = 0; y < inv.GetHeight(); y++)
                for (var x = 0; x < inv.GetWidth(); x++)
                    if (inv.GetItemAt(x, y) == null) return new Vector2i(x, y);
            return new Vector2i(-1, -1);
        }

        private static bool dirty = true;
        private static bool syncing;
        private static Player owner;

        internal static void Changed() => dirty = true;

        internal static void Maintain(Player p)
        {
            if (owner != p) { owner = p; dirty = true; }
            if (dirty) Sync(p);
        }

        internal static void Sync(Player p)
        {
            // The syncing flag blocks a nested Sync. On an early return dirty stays set, so a
            // later Maintain retries.
            if (syncing || Suspended > 0 || !Enabled(p)) return;
            syncing = true;
            try
            {
                var inv = p.GetInventory();
                var changed = false;
                // While the player is dead no items are placed, and only the cleanup loop below
                // runs.
                if (!p.IsDead())
                {
                    for (var kind = 0; kind < 5; kind++)
                    {
                        var candidate = kind == 4 ? p.GetAmmoItem()
                            : inv.GetAllItems().FirstOrDefault(i => i.m_equipped && Kind(i) == kind);
                        if (candidate == null || !inv.ContainsItem(candidate) || Kind(candidate) != kind) continue;
                        var slot = Position(inv, kind);
                        var occupant = inv.GetItemAt(slot.x, slot.y);
                        if (occupant != null && occupant != candidate)
                        {
                            // The occupant takes the candidate's old grid cell, making a swap, or
                            // else the first free cell. If there is no free cell, this kind is
                            // skipped and both items stay where they are.
                            var target = candidate.m_gridPos.y < inv.GetHeight() ? candidate.m_gridPos : Free(inv);
                            if (target.x < 0) continue;
                            occupant.m_gridPos = target;
                            occupant.m_customData.Remove(Tag);
                            changed = true;
                        }
                        if (candidate.m_gridPos != slot || !candidate.m_customData.ContainsKey(Tag))
                        {
                            candidate.m_gridPos = slot;
                            candidate.m_customData[Tag] = kind.ToString();
                            changed = true;
                        }
                    }
                }
                foreach (var item in inv.GetAllItems())
                {
                    if (!item.m_customData.ContainsKey(Tag)) continue;
                    // A tag on an item inside the grid is stale and is removed, so the tag always
                    // means storage in the hidden row.
                    if (item.m_gridPos.y < inv.GetHeight()) { item.m_customData.Remove(Tag); changed = true; continue; }
                    // A stored item that is neither equipped nor the current ammo goes back to the
                    // first free cell. If the grid is full, it stays tagged until a later sync.
                    if (item.m_equipped || p.GetAmmoItem() == item) continue;
                    var free = Free(inv);
                    if (free.x < 0) continue;
                    item.m_gridPos = free;
                    item.m_customData.Remove(Tag);
                    changed = true;
                }
                if (changed) WeaponProgression.Changed(inv);
                // Cleared only after a full pass, so an exception leaves it set for a retry.
                dirty = false;
            }
            finally { syncing = false; }
        }
    }

    [HarmonyPatch(typeof(Inventory), "GetEmptySlots")]
    internal static class EquipmentStorageSpace
    {
        private static void Postfix(Inventory __instance, ref int __result)
        {
            if (TrialEquipmentSlots.Own(__instance)) __result = TrialEquipmentSlots.Empty(__instance);
        }
    }

    [HarmonyPatch(typeof(Inventory), "HaveEmptySlot")]
    internal static class EquipmentStorageAvailable
    {
        private static void Postfix(Inventory __instance, ref bool __result)
        {
            if (TrialEquipmentSlots.Own(__instance)) __result = TrialEquipmentSlots.Empty(__instance) > 0;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), typeof(ItemDrop.ItemData), typeof(int))]
    internal static class EquipmentStorageCapacity
    {
        private static readonly MethodInfo free = AccessTools.Method(typeof(Inventory), "FindFreeStackSpace");
        private static void Postfix(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
        {
            if (!TrialEquipmentSlots.Own(__instance)) return;
            // Capacity is the room left in matching partial stacks plus one full stack per empty
            // grid cell. It is compared with stack, or with the item's own stack when stack is 0
            // or less. Example: 5 room, 2 empty cells and a max stack of 50 give 105, so a request
            // for 100 returns true.
            __result = (int)free.Invoke(__instance, new object[] { item.m_shared.m_name, (float)item.m_worldLevel })
                + TrialEquipmentSlots.Empty(__instance) * item.m_shared.m_maxStackSize >= (stack > 0 ? stack : item.m_stack);
        }
    }

    [HarmonyPatch(typeof(Inventory), "Changed")]
    internal static class EquipmentStorageDirty
    {
        private static void Postfix(Inventory __instance)
        {
            var player = Player.m_localPlayer;
            if (player && player.GetInventory() == __instance) TrialEquipmentSlots.Changed();
        }
    }
}
