/*
 * Keeps arrows from being spent and protected weapons from wearing down, and gives the player one
 * arrow that matches the biome stage and is to be equipped. UseAmmo is rewritten so that ammo
 * removal goes through Consume, and several attack and block methods are rewritten so that
 * durability stores go through TrialDurability.Write. Upgrade adds a tagged arrow and remembers it
 * as pending. Maintain then tries on each call to equip that arrow and clears its tag once it
 * succeeds. The Inventory.Changed postfix marks the cached pending arrow stale, so Maintain looks
 * it up again by its tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace OdinsTrials
{
    [HarmonyPatch(typeof(Attack), "UseAmmo")]
    internal static class TrialAmmo
    {
        /// <summary>
        /// Indexed by biome stage, so BiomeStage must stay below 8. Entry 0 is also used when the
        /// plugin is missing or inactive, and TrialEquipmentSlots.Kind uses this list to decide
        /// which arrows get the ammo slot.
        /// </summary>
        internal static readonly string[] Prefabs = new[]
            { "ArrowWood", "ArrowFire", "ArrowIron", "ArrowFrost", "ArrowNeedle", "ArrowCarapace", "ArrowCharred", "ArrowBloodGold" };
        internal static string Prefab
        {
            get
            {
                var plugin = SurvivalPlugin.Instance;
                return Prefabs[plugin && plugin.Active ? plugin.Progress.BiomeStage : 0];
            }
        }

        /// <summary>
        /// At each RemoveItem call site the stack already holds the inventory, the ammo and the
        /// count. The injected loads push m_character and m_weapon as two extra arguments, and
        /// Consume returns a bool as RemoveItem does, so the code after the call is unchanged. The
        /// first injected instruction takes over the call's labels and blocks, so branches that
        /// targeted the call still run the new loads.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var remove = AccessTools.Method(typeof(Inventory), nameof(Inventory.RemoveItem), new[] { typeof(ItemDrop.ItemData), typeof(int) });
            foreach (var instruction in instructions)
            {
                if (instruction.Calls(remove))
                {
                    var use = new CodeInstruction(OpCodes.Ldarg_0) { labels = new List<Label>(instruction.labels) };
                    use.blocks.AddRange(instruction.blocks);
                    yield return use;
                    yield return new CodeInstruction(OpCodes.Ldfld, AccessTools.Field(typeof(Attack), "m_character"));
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Ldfld, AccessTools.Field(typeof(Attack), "m_weapon"));
                    yield return CodeInstruction.Call(typeof(TrialAmmo), nameof(Consume));
                    continue;
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// A protected bow firing its own ammo type only checks that enough arrows are present and
        /// removes none. Protected rejects a null weapon before weapon.m_shared is read. Example: a
        /// stack of 1 with count 1 returns true and the stack stays 1. Any other case removes
        /// arrows normally.
        /// </summary>
        internal static bool Consume(Inventory inventory, ItemDrop.ItemData ammo, int count, Humanoid owner, ItemDrop.ItemData weapon)
        {
            if (TrialDurability.Protected(owner, weapon) && weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow
                && ammo != null && ammo.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && ammo.m_shared.m_ammoType == weapon.m_shared.m_ammoType)
            {
                return inventory.ContainsItem(ammo) && ammo.m_stack >= count;
            }
            return inventory.RemoveItem(ammo, count);
        }

        /// <summary>
        /// The arrow from Upgrade that is not yet equipped, cached for pendingOwner. inventoryDirty
        /// makes Maintain rebuild this cache from the tag.
        /// </summary>
        private static Player pendingOwner;
        private static ItemDrop.ItemData pendingAmmo;
        private static bool inventoryDirty = true;

        /// <summary>
        /// Passes only for the active Viking past stage 0 who carries a bow and holds none of that
        /// stage's arrow. The result of CanAddItem may come from EquipmentStorageCapacity.
        /// </summary>
        internal static bool CanUpgrade(Player player)
        {
            var plugin = SurvivalPlugin.Instance;
            if (!plugin || !plugin.Active || !player || player != plugin.Viking || plugin.Progress.BiomeStage == 0) return false;
            var prefab = Prefab;
            var item = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var inventory = player.GetInventory();
            if (item && inventory.GetAllItems().Any(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow)
                && !inventory.GetAllItems().Any(i => Techniques.Prefab(i) == prefab))
                return inventory.CanAddItem(item, 1);
            return false;
        }

        internal static bool Upgrade(Player player)
        {
            if (!CanUpgrade(player)) return false;
            var prefab = ObjectDB.instance.GetItemPrefab(Prefab);
            // A single arrow cloned from the prefab, unequipped and tagged so that a rescan in
            // Maintain can find it again.
            var ammo = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            ammo.m_dropPrefab = prefab;
            ammo.m_stack = 1;
            ammo.m_equipped = false;
            ammo.m_customData["OdinsTrials.PendingAmmoEquip"] = "1";
            if (!player.GetInventory().AddItem(ammo)) return false;
            // Only the newest arrow keeps the tag, so a rescan cannot pick an older one.
            if (pendingAmmo != null) pendingAmmo.m_customData.Remove("OdinsTrials.PendingAmmoEquip");
            pendingOwner = player;
            pendingAmmo = ammo;
            Maintain(player);
            WeaponProgression.LastResult = ArmorPieces.Name(Techniques.Prefab(ammo)) + " added.";
            return true;
        }

        internal static void Maintain(Player player)
        {
            var plugin = SurvivalPlugin.Instance;
            if (!player || !plugin || !plugin.Active || player != plugin.Viking) { Clear(); return; }
            var inventory = player.GetInventory();
            // When the owner changes or the inventory was marked changed, the last tagged ammo
            // item in inventory order becomes the pending arrow.
            if (pendingOwner != player || inventoryDirty)
            {
                pendingOwner = player;
                inventoryDirty = false;
                pendingAmmo = inventory.GetAllItems().LastOrDefault(i =>
                    i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && i.m_customData.ContainsKey("OdinsTrials.PendingAmmoEquip"));
            }
            if (pendingAmmo == null) return;
            if (!inventory.ContainsItem(pendingAmmo)) { pendingAmmo = null; return; }
            // Equipping waits while the player is busy, and a later call retries. && binds tighter
            // than ||, so swimming blocks only when the player is off the ground.
            if (player.IsDead() || player.InIntro() || player.IsTeleporting() || player.InAttack() || player.InDodge() || player.IsSwimming() && !player.IsOnGround()) return;
            // An arrow already in the ammo slot counts as equipped. Clearing the tag stops later
            // rescans from picking it up.
            if (player.GetAmmoItem() == pendingAmmo || player.EquipItem(pendingAmmo, false))
            {
                pendingAmmo.m_customData.Remove("OdinsTrials.PendingAmmoEquip");
                pendingAmmo = null;
                WeaponProgression.Changed(inventory);
            }
        }

        internal static void InventoryChanged() => inventoryDirty = true;
        internal static void Clear() { pendingOwner = null; pendingAmmo = null; inventoryDirty = true; }
    }

    [HarmonyPatch(typeof(Inventory), "Changed")]
    internal static class TrialAmmoInventoryChanged
    {
        /// <summary>
        /// Only the local player's own inventory marks the ammo and weapon caches stale.
        /// </summary>
        private static void Postfix(Inventory __instance)
        {
            var player = Player.m_localPlayer;
            if (player && player.GetInventory() == __instance)
            {
                TrialAmmo.InventoryChanged();
                TrialWeaponEquip.InventoryChanged();
            }
        }
    }

    // Durability writes cannot wear down the owner's protected weapon.
    [HarmonyPatch]
    internal static class TrialDurability
    {
        /// <summary>
        /// Covers the Viking's weapons except shields, while the plugin is active or
        /// ArenaWorld.Here holds. A null owner or item is never protected.
        /// </summary>
        internal static bool Protected(Humanoid owner, ItemDrop.ItemData item)
        {
            var plugin = SurvivalPlugin.Instance;
            return owner && plugin && owner == plugin.Viking && (plugin.Active || ArenaWorld.Here) && item != null && item.IsWeapon()
                && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield;
        }

        /// <summary>
        /// A lower value on a protected item is skipped, while equal or higher values are written.
        /// Example: durability 80 and a new value of 79 leave it at 80, while 100 sets it to 100.
        /// </summary>
        internal static void Write(ItemDrop.ItemData item, float value, Humanoid owner)
        {
            if (value < item.m_durability && Protected(owner, item)) return;
            item.m_durability = value;
        }

        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var name in new[] { "ProjectileAttackTriggered", "DoNonAttack", "DoAreaAttack", "DoMeleeAttack" })
                yield return AccessTools.Method(typeof(Attack), name);
            yield return AccessTools.Method(typeof(Humanoid), "DrainEquipedItemDurability");
            yield return AccessTools.Method(typeof(Humanoid), "BlockAttack");
        }

        /// <summary>
        /// Each stfld m_durability leaves the item and the value on the stack. ldarg_0 pushes this:
        /// for Attack it is followed by a load of m_character, and for Humanoid it is the owner
        /// itself. Write then consumes all three values in place of the store.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            var field = AccessTools.Field(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.m_durability));
            foreach (var instruction in instructions)
            {
                if (instruction.opcode == OpCodes.Stfld && Equals(instruction.operand, field))
                {
                    var owner = new CodeInstruction(OpCodes.Ldarg_0);
                    owner.labels.AddRange(instruction.labels);
                    owner.blocks.AddRange(instruction.blocks);
                    yield return owner;
                    if (__originalMethod.DeclaringType == typeof(Attack))
                        yield return new CodeInstruction(OpCodes.Ldfld, AccessTools.Field(typeof(Attack), "m_character"));
                    yield return CodeInstruction.Call(typeof(TrialDurability), nameof(Write));
                    continue;
                }
                yield return instruction;
            }
        }
    }
}
