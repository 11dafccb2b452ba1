/*
 * Keeps a queue of weapons and shields waiting to be equipped, marked by a tag in each item's
 * custom data, so each hand kind (shield or not) has at most one queued item after Queue. Maintain
 * caches the tagged items, rebuilding the array when marked dirty or when the player changes, and
 * equips them once the player is not attacking, dodging or swimming off the ground. A successful
 * or already-done equip removes the tag. A postfix on Humanoid.EquipItem clears queued tags of the
 * same kind when the local player equips an item with a known weapon family.
 */
using HarmonyLib;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

namespace OdinsTrials
{
    internal static class TrialWeaponEquip
    {
        private const string Tag = "OdinsTrials.PendingWeaponEquip";
        private static ItemDrop.ItemData[] pending = new ItemDrop.ItemData[0];
        private static Player owner;
        private static bool dirty = true;

        private static bool Shield(ItemDrop.ItemData item)
        {
            return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
        }

        internal static bool IsPending(ItemDrop.ItemData item)
        {
            return item != null && item.m_customData.ContainsKey(Tag);
        }

        /// <summary>
        /// Precedence groups this as attacking, dodging, or swimming while not on the ground.
        /// </summary>
        internal static bool Locked(Player player)
        {
            return player.InAttack() || player.InDodge() || player.IsSwimming() && !player.IsOnGround();
        }

        /// <summary>
        /// Untags every item of the same kind first, so a new queue entry replaces an older one.
        /// </summary>
        internal static void Queue(Player player, ItemDrop.ItemData item)
        {
            foreach (var other in player.GetInventory().GetAllItems())
            {
                if (Shield(other) == Shield(item))
                {
                    other.m_customData.Remove(Tag);
                }
            }
            item.m_customData[Tag] = "1";
            owner = player;
            dirty = true;
        }

        internal static void Maintain(Player player)
        {
            var trial = SurvivalPlugin.Instance;
            // Outside an active trial, or for anyone other than the trial's Viking, the queue
            // cache is cleared.
            if (!player || !trial || !trial.Active || player != trial.Viking)
            {
                Clear();
                return;
            }
            var inventory = player.GetInventory();
            if (owner != player || dirty)
            {
                owner = player;
                dirty = false;
                // Ordering by Shield puts non-shields first, so weapons are equipped before
                // shields.
                pending = inventory.GetAllItems().Where(IsPending).OrderBy(Shield).ToArray();
            }
            if (pending.Length == 0 || player.IsDead() || player.InIntro() || player.IsTeleporting() || Locked(player))
            {
                return;
            }
            foreach (var item in pending)
            {
                // An item that left the inventory forces a rebuild on the next call.
                if (!inventory.ContainsItem(item))
                {
                    dirty = true;
                }
                else if (item.m_equipped || player.EquipItem(item, false))
                {
                    item.m_customData.Remove(Tag);
                    dirty = true;
                    WeaponProgression.Changed(inventory);
                }
            }
        }

        /// <summary>
        /// Ignores other characters, null items and items whose WeaponPlan family is negative;
        /// Remove returns true only if a tag existed, so Changed is called only when something was
        /// unqueued.
        /// </summary>
        internal static void Selected(Humanoid player, ItemDrop.ItemData item)
        {
            if (player != Player.m_localPlayer || item == null || WeaponPlan.Family(Techniques.Prefab(item)) < 0)
            {
                return;
            }
            var removed = false;
            foreach (var other in player.GetInventory().GetAllItems())
            {
                if (Shield(other) == Shield(item))
                {
                    removed |= other.m_customData.Remove(Tag);
                }
            }
            dirty = true;
            if (removed)
            {
                WeaponProgression.Changed(player.GetInventory());
            }
        }

        internal static void InventoryChanged()
        {
            dirty = true;
        }

        internal static void Clear()
        {
            owner = null;
            pending = new ItemDrop.ItemData[0];
            dirty = true;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    internal static class TrialWeaponSelected
    {
        /// <summary>
        /// Only successful equips clear the queue.
        /// </summary>
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
        {
            if (__result)
            {
                TrialWeaponEquip.Selected(__instance, item);
            }
        }
    }
}
