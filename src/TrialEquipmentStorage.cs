/*
 * Harmony patches keep the trial equipment slots in step with the local player's equipping and
 * unequipping and with the move of an inventory to a grave. While the local player equips an item
 * with the slots enabled, a shared Suspended counter stays raised for the whole original call.
 * During that time, adding an item to the row just past the grid, at a column equal to its kind,
 * skips the position check. The finalizer lowers the counter and reports a change, and it syncs
 * only when nothing was thrown. On a grave move, tagged items lose their tag and are placed again
 * into free cells of a grid grown to fit them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace OdinsTrials;

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
static class EquipmentStorageEquipped
{
    static void Prefix(Humanoid __instance, out bool __state)
    {
        __state = __instance == Player.m_localPlayer && TrialEquipmentSlots.Enabled(Player.m_localPlayer);
        if (__state) ++TrialEquipmentSlots.Suspended;
    }

    /// <summary>
    /// A Harmony finalizer runs even when EquipItem throws, so the counter is always lowered;
    /// returning the exception unchanged lets it propagate as before.
    /// </summary>
    static Exception? Finalizer(Exception? __exception, bool __state)
    {
        if (__state)
        {
            --TrialEquipmentSlots.Suspended;
            TrialEquipmentSlots.Changed();
            if (__exception is null) TrialEquipmentSlots.Sync(Player.m_localPlayer);
        }
        return __exception;
    }
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
static class EquipmentStorageUnequipped
{
    static void Postfix(Humanoid __instance)
    {
        if (__instance == Player.m_localPlayer) TrialEquipmentSlots.Changed();
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool))]
static class EquipmentSlotTransfer
{
    static void Prefix(Inventory __instance, ItemDrop.ItemData item, int x, int y, ref bool skipValidPositionCheck)
    {
        // The row equal to GetHeight() is one past the last grid row, and only its columns 0 to 4
        // qualify.
        if (TrialEquipmentSlots.Suspended > 0 && TrialEquipmentSlots.Own(__instance) &&
            y == __instance.GetHeight() && x is >= 0 and < 5 &&
            TrialEquipmentSlots.Kind(item) == x)
            skipValidPositionCheck = true;
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveInventoryToGrave))]
static class EquipmentGraveStorage
{
    static void Postfix(Inventory __instance)
    {
        var slots = __instance.GetAllItems()
            .Where(i => i.m_customData.ContainsKey(TrialEquipmentSlots.Tag)).ToArray();
        if (slots.Length == 0) return;
        // This is a ceiling division of item count by width that never shrinks the grid; for
        // example, 23 items at width 8 give (23 + 7) / 8 = 3 rows.
        int height = Math.Max(__instance.GetHeight(), (__instance.GetAllItems().Count + __instance.GetWidth() - 1) / __instance.GetWidth());
        __instance.SetHeight(height);
        // Every tagged item is moved off-grid and untagged before any is placed, so no Free call
        // below sees one of them still sitting at its old slot position.
        foreach (var item in slots) { item.m_gridPos = new(-1, -1); item.m_customData.Remove(TrialEquipmentSlots.Tag); }
        foreach (var item in slots) item.m_gridPos = TrialEquipmentSlots.Free(__instance);
        WeaponProgression.Changed(__instance);
    }
}
