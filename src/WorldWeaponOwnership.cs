/*
 * Records which player owns a trial weapon, and reports whether a weapon of a given family is
 * still out in the world near that player. Harmony patches feed it: a projectile's setup marks its
 * item and adds it to the in-flight list, a projectile that registers a hit leaves the list, and
 * dropping an item from the player's own inventory marks it. Recoverable checks in-flight
 * projectiles first, then ground drops.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace OdinsTrials;

internal static class WorldWeaponOwnership
{
    /// <summary>
    /// Custom-data key whose value is the owner's player ID as invariant-culture text.
    /// </summary>
    private const string OwnerTag = "OdinsTrials.WeaponOwner";
    private static readonly FieldInfo drops = AccessTools.Field(typeof(ItemDrop), "s_instances");
    /// <summary>
    /// Projectiles carrying marked items. Destroyed entries are pruned in Recoverable and the list
    /// is emptied by Clear.
    /// </summary>
    private static readonly List<Projectile> flights = [];

    private static bool Active(Player player)
    {
        SurvivalPlugin plugin = SurvivalPlugin.Instance;
        return player && plugin && plugin.Active && ReferenceEquals(player, plugin.Viking);
    }

    private static string Key(Player player) => player.GetPlayerID().ToString(CultureInfo.InvariantCulture);

    internal static void Mark(Player player, ItemDrop.ItemData item)
    {
        // Items whose weapon family comes back negative are never tagged.
        if (!Active(player) || item == null || WeaponPlan.Family(Techniques.Prefab(item)) < 0) return;
        item.m_customData[OwnerTag] = Key(player);
    }

    private static bool Owned(Player player, ItemDrop.ItemData item, int family)
    {
        if (item == null || WeaponPlan.Family(Techniques.Prefab(item)) != family) return false;
        if (item.m_customData.TryGetValue(OwnerTag, out string owner)) return owner == Key(player);
        // An untagged item counts only in single player, and only when it carries the progression
        // tag.
        return ZNet.IsSinglePlayer && item.m_customData.ContainsKey(WeaponProgression.Tag);
    }

    private static bool Nearby(Player player, Vector3 position)
    {
        // Outside the arena, anything within 128 units counts. Squared lengths are compared, so no
        // square root is taken.
        if (!ArenaWorld.Here) return (position - player.transform.position).sqrMagnitude < 128f * 128f;
        // Inside the arena, a 132 by 132 box around the floor centre, with height under 100 either
        // way.
        Vector3 local = position - ArenaFloor.Center;
        return Math.Abs(local.x) <= 66f && Math.Abs(local.z) <= 66f && Math.Abs(local.y) < 100f;
    }

    internal static bool Recoverable(Inventory inventory, int family)
    {
        Player player = Player.m_localPlayer;
        if (!Active(player) || player.GetInventory() != inventory) return false;
        // Unity's overloaded bool drops projectiles whose objects were destroyed.
        flights.RemoveAll(projectile => !projectile);
        foreach (Projectile flight in flights)
            if (Owned(player, flight.m_spawnItem, family) && Nearby(player, flight.transform.position)) return true;
        // The static ItemDrop instance list is read through reflection.
        foreach (ItemDrop drop in (List<ItemDrop>)drops.GetValue(null))
        {
            if (drop && Nearby(player, drop.transform.position) && Owned(player, drop.m_itemData, family) &&
                drop.GetComponent<ZNetView>() is { } view && view && view.IsValid()) return true;
        }
        return false;
    }

    internal static void Launched(Projectile projectile, Character owner)
    {
        Player player = owner as Player;
        if (!Active(player) || projectile.m_spawnItem == null || WeaponPlan.Family(Techniques.Prefab(projectile.m_spawnItem)) < 0) return;
        Mark(player, projectile.m_spawnItem);
        if (!flights.Contains(projectile)) flights.Add(projectile);
    }

    internal static void Landed(Projectile projectile) => flights.Remove(projectile);
    internal static void Clear() => flights.Clear();
}

[HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
internal static class TrackTrialWeaponThrow
{
    private static void Postfix(Projectile __instance, Character __0) => WorldWeaponOwnership.Launched(__instance, __0);
}

[HarmonyPatch(typeof(Projectile), "OnHit")]
internal static class TrackTrialWeaponLanding
{
    /// <summary>
    /// Only impacts that actually hit stop the tracking.
    /// </summary>
    private static void Postfix(Projectile __instance, bool ___m_didHit) { if (___m_didHit) WorldWeaponOwnership.Landed(__instance); }
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropItem), typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int))]
internal static class TrackTrialWeaponDrop
{
    private static void Prefix(Humanoid __instance, Inventory __0, ItemDrop.ItemData __1)
    {
        // Only drops from the player's own inventory are marked.
        if (__instance is Player player && player && ReferenceEquals(player.GetInventory(), __0)) WorldWeaponOwnership.Mark(player, __1);
    }
}
