/*
 * Treats the gems and essences listed in WeaponPlan as infusion materials. Decode turns an item
 * into a card and a branch, where the branch is the item's index in its list. The UseItem prefix
 * takes over a material's use, checks for compatible weapons through WeaponInfusions.Targets and
 * opens InfusionPicker in the menu. A tooltip postfix adds a right-click hint while the plugin is
 * active.
 */
using HarmonyLib;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace OdinsTrials
{
    internal static class InfusionMaterials
    {
        internal static bool Decode(ItemDrop.ItemData item, out int card, out int branch)
        {
            card = 0;
            branch = -1;
            if (item == null)
                return false;
            string prefab = Techniques.Prefab(item);
            // Gems are checked before essences. If neither list matches, card stays 0 and branch
            // ends at -1.
            branch = Array.IndexOf(WeaponPlan.Gems, prefab);
            if (branch >= 0)
            {
                card = WeaponPlan.GemCard;
                return true;
            }
            branch = Array.IndexOf(WeaponPlan.Essences, prefab);
            if (branch < 0)
                return false;
            card = WeaponPlan.EssenceCard;
            return true;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "UseItem", new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(bool) })]
    internal static class UseInfusionMaterial
    {
        private static bool Prefix(Humanoid __instance, Inventory __0, ItemDrop.ItemData __1)
        {
            SurvivalPlugin plugin = SurvivalPlugin.Instance;
            int card, branch;
            // Returning true leaves every other item, and every user other than the plugin's
            // Viking, to the game's own handling.
            if (!plugin || !plugin.Active || __instance != plugin.Viking
                || !InfusionMaterials.Decode(__1, out card, out branch))
                return true;
            Player player = plugin.Viking;
            // Once the item is known to be a material, every path returns false, so the game's
            // normal use never runs for it.
            if (player.IsDead() || RunContinuation.Holding || __0 != player.GetInventory()
                || !__0.ContainsItem(__1) || __1.m_stack < 1)
                return false;
            if (WeaponInfusions.Targets(player, card, branch).Count == 0)
            {
                // The notice names Ashlands for gems and Nord for essences, and the item stays in
                // the inventory.
                SurvivalPlugin.Notice("Keep this material until you have a compatible " + (card == WeaponPlan.GemCard ? "Ashlands" : "Nord") + " weapon.");
                return false;
            }
            if (!Menu.instance)
                return false;
            // Closes the inventory before showing the menu, and the picker is then opened over
            // that menu.
            if (InventoryGui.instance)
                InventoryGui.instance.Hide();
            Menu.instance.Show();
            InfusionPicker.OpenMaterial(Menu.instance, plugin, __1, card, branch);
            return false;
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip",
        new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    internal static class InfusionMaterialHint
    {
        private static void Postfix(ItemDrop.ItemData __0, ref string __result)
        {
            int card, branch;
            SurvivalPlugin plugin = SurvivalPlugin.Instance;
            if (plugin && plugin.Active && InfusionMaterials.Decode(__0, out card, out branch))
                __result += "\n\n<color=#edbd59>Right-click to infuse a compatible weapon.</color>";
        }
    }
}
