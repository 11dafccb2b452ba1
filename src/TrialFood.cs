/*
 * When a trial is running for the mod's own player, or the player is in the arena world, food
 * stops running down. Each eaten item is replaced by a clone whose shared data carries a fixed
 * burn time, and every food is repeatedly reset to full time, health, stamina and eitr. Eating is
 * taken over to hold at most three foods: a same-named food is replaced, and when all slots are
 * full the slot picked through FoodReplacement is used, but only while a commit is under way.
 * CanEat refuses duplicates. UpdateFood, GetTotalFoodValue and the HUD are patched so values stay
 * full and timers read "Active". Tooltips are built from a clone and rewritten to show no expiry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace OdinsTrials;

/// <summary>Trial food has no expiry and keeps full bonuses until replaced.</summary>
static class TrialFood
{
    /// <summary>
    /// The burn time, in seconds, that cloned trial food is given and that every food timer is held
    /// at.
    /// </summary>
    internal const float Duration = 1200f;

    internal static bool Enabled(Player player)
    {
        SurvivalPlugin? mod = SurvivalPlugin.Instance;
        // Unity's implicit bool treats both null and destroyed objects as false.
        return player && mod && player == mod.Viking && (mod.Active || ArenaWorld.Here);
    }

    internal static ItemDrop.ItemData WithDuration(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData clone = item.Clone();
        // The shared data is shallow-copied on its own, so setting the burn time below changes
        // only this clone's copy and not the object that item.m_shared still refers to.
        clone.m_shared = (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(item.m_shared, null);
        clone.m_shared.m_foodBurnTime = Duration;
        return clone;
    }

    internal static void FullStrength(Player player)
    {
        if (!Enabled(player)) return;
        foreach (Player.Food food in player.GetFoods())
        {
            // Only food not yet cloned is cloned again, so repeated calls on the same food do not
            // allocate.
            if (food.m_item.m_shared.m_foodBurnTime != Duration)
            {
                food.m_item = WithDuration(food.m_item);
                food.m_time = Math.Min(food.m_time, Duration);
            }
            food.m_time = Duration;
            food.m_health = food.m_item.m_shared.m_food;
            food.m_stamina = food.m_item.m_shared.m_foodStamina;
            food.m_eitr = food.m_item.m_shared.m_foodEitr;
        }
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.EatFood))]
static class TrialFoodEating
{
    /// <summary>
    /// Returning false skips the original EatFood, and __result starts as false for every early
    /// refusal below.
    /// </summary>
    static bool Prefix(Player __instance, ItemDrop.ItemData __0, ref bool __result)
    {
        if (!TrialFood.Enabled(__instance) || __0 is null || __0.m_shared.m_food <= 0f) return true;
        __result = false;
        if (__instance.IsDead()) return false;
        ItemDrop.ItemData item = TrialFood.WithDuration(__0);
        List<Player.Food> foods = __instance.GetFoods();
        var existing = foods.FirstOrDefault(f => f.m_item.m_shared.m_name == item.m_shared.m_name);
        // This case applies only when no food of the same name exists and all three slots are
        // taken.
        if (existing is null && foods.Count >= 3)
        {
            existing = FoodReplacement.Selected;
            // A full stomach is changed only while FoodReplacement is committing and its chosen
            // food is still in the list; otherwise eating is refused.
            if (!FoodReplacement.Committing || existing is null || !foods.Contains(existing)) return false;
        }
        if (existing is not null) foods.Remove(existing);
        foods.Add(new Player.Food
        {
            m_name = item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name,
            m_item = item,
            m_time = TrialFood.Duration,
            m_health = item.m_shared.m_food,
            m_stamina = item.m_shared.m_foodStamina,
            m_eitr = item.m_shared.m_foodEitr,
        });
        // Invoked with zero elapsed time; the call also passes through TrialFoodClock's prefix and
        // postfix.
        AccessTools.Method(typeof(Player), "UpdateFood").Invoke(__instance, new object[] { 0f, true });
        __result = true;
        return false;
    }

    static void Postfix(Player __instance, ItemDrop.ItemData __0, bool __result)
    {
        if (!__result || !TrialFood.Enabled(__instance)) return;
        // Harmony postfixes still run after a skipping prefix, so this also covers foods added by
        // the prefix above.
        foreach (Player.Food food in __instance.GetFoods()) if (food.m_item.m_shared.m_name == __0.m_shared.m_name) food.m_time = TrialFood.Duration;
        TrialFood.FullStrength(__instance);
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.CanEat))]
static class TrialFoodEligibility
{
    static bool Prefix(Player __instance, ItemDrop.ItemData __0, ref bool __result)
    {
        if (!TrialFood.Enabled(__instance) || __0 is null || __0.m_shared.m_food <= 0f) return true;
        // No three-food limit is applied here; a full stomach is handled at eating time.
        __result = !__instance.IsDead() && !__instance.GetFoods().Any(f => f.m_item.m_shared.m_name == __0.m_shared.m_name);
        return false;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.UpdateFood))]
static class TrialFoodClock
{
    /// <summary>
    /// Timers are padded by the elapsed time, never negative (0.02 gives 1200.02), so deducting
    /// that amount still leaves the full Duration; the postfix then restores full strength either
    /// way.
    /// </summary>
    static void Prefix(Player __instance, float __0) { if (!TrialFood.Enabled(__instance)) return; TrialFood.FullStrength(__instance); foreach (Player.Food food in __instance.GetFoods()) food.m_time = TrialFood.Duration + Math.Max(0f, __0); }
    static void Postfix(Player __instance) => TrialFood.FullStrength(__instance);
}

[HarmonyPatch(typeof(Hud), nameof(Hud.UpdateFood))]
static class TrialFoodHud
{
    static void Postfix(Player __0, TMP_Text[] ___m_foodTime)
    {
        if (!TrialFood.Enabled(__0)) return;
        // Bounded by both the food count and the number of timer labels.
        for (int i = 0; i < __0.GetFoods().Count && i < ___m_foodTime.Length; i++) ___m_foodTime[i].text = "Active";
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
static class TrialFoodValues { static void Prefix(Player __instance) => TrialFood.FullStrength(__instance); }

[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
static class TrialFoodTooltip
{
    /// <summary>
    /// Swapping the argument by ref makes the original build its tooltip from a clone whose burn
    /// time is Duration.
    /// </summary>
    static void Prefix(ref ItemDrop.ItemData __0) { if (__0 is not null && __0.m_shared.m_food > 0f && TrialFood.Enabled(Player.m_localPlayer)) __0 = TrialFood.WithDuration(__0); }

    static void Postfix(ItemDrop.ItemData __0, ref string __result)
    {
        if (__0 is null || __0.m_shared.m_food <= 0f || !TrialFood.Enabled(Player.m_localPlayer)) return;
        // Multiline anchors replace the whole food-duration line.
        __result = Regex.Replace(__result, @"(?m)^\$item_food_duration:.*$", "$item_food_duration: <color=orange>No expiry</color>");
        __result += "\n<color=#edbd59>Trials: full bonuses until replaced. Choose the exact food slot.</color>";
    }
}
