/*
 * Harmony patches that feed the local player's technique build, Techniques.Local, with what
 * happens in native combat. Scope patches set static markers in NativeAttack around an original
 * method: the running melee attack, a full bow draw, the projectile that is hitting, and whether
 * the player is dodging. Each scope restores the previous value in a Finalizer, so nested calls
 * and exceptions leave the markers as they were. Launch and swing patches attach per-instance
 * records to Attack and Projectile objects. The damage, block, stagger, drop and pickup patches
 * read those markers and records and call back into the build, mostly only when the build owns the
 * character involved.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace OdinsTrials
{
[HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
internal static class MeleeScope
{
    /// <summary>
    /// A private Humanoid flag, read by reflection, that tells a secondary attack from a primary
    /// one.
    /// </summary>
    private static readonly FieldInfo secondary = AccessTools.Field(typeof(Humanoid), "m_currentAttackIsSecondary");

    private static void Prefix(Attack __instance, Humanoid ___m_character, ItemDrop.ItemData ___m_weapon, out Attack __state)
    {
        // The outer value is saved and Melee is cleared first, so a swing by a character the build
        // doesn't own leaves no marker for damage dealt during it.
        __state = NativeAttack.Melee;
        NativeAttack.Melee = null;
        Techniques build = Techniques.Local;
        if (build == null || !build.Own(___m_character)) return;
        // Each Attack instance has one record, which is reused and overwritten on every swing of
        // that instance.
        NativeAttack.Swing swing = NativeAttack.Swings.GetOrCreateValue(__instance);
        swing.Weapon = Techniques.Prefab(___m_weapon);
        swing.Secondary = (bool)secondary.GetValue(___m_character);
        // The axe refund is armed only for axes and only if BeginAxeSwing returns true; that call
        // also fills AxeVictim.
        swing.AxeRefund = ForestWeapons.IsAxe(swing.Weapon) && build.BeginAxeSwing(out swing.AxeVictim);
        NativeAttack.Melee = __instance;
    }

    private static void Finalizer(Attack __state) => NativeAttack.Melee = __state;
}

[HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
internal static class DrawScope
{
    private static void Prefix(float ___m_attackDrawPercentage, out bool __state)
    {
        __state = NativeAttack.Draw;
        // A draw of 0.999 or more counts as full, which allows for float rounding just below 1.
        NativeAttack.Draw = ___m_attackDrawPercentage >= 0.999f;
    }

    private static void Finalizer(bool __state) => NativeAttack.Draw = __state;
}

[HarmonyPatch(typeof(Projectile), "Setup")]
internal static class ProjectileLaunched
{
    /// <summary>
    /// __0 is the shooter and __4 the item fired; only bows and spears belonging to the local build
    /// are tracked.
    /// </summary>
    private static void Postfix(Projectile __instance, Character __0, ItemDrop.ItemData __4)
    {
        Techniques build = Techniques.Local;
        if (build == null || !build.Own(__0)) return;
        string prefab = Techniques.Prefab(__4);
        if (!ForestWeapons.IsBow(prefab) && !ForestWeapons.IsSpear(prefab)) return;
        NativeAttack.Shot shot = NativeAttack.Shots.GetOrCreateValue(__instance);
        shot.Build = build;
        // Full takes whatever the draw marker holds at launch, and Hit starts false for each
        // launch.
        shot.Full = NativeAttack.Draw;
        shot.Spear = ForestWeapons.IsSpear(prefab);
        shot.Item = __4;
        shot.Hit = false;
    }
}

[HarmonyPatch(typeof(Projectile), "OnHit")]
internal static class ImpactScope
{
    private static void Prefix(Projectile __instance, out NativeAttack.Shot __state)
    {
        __state = NativeAttack.Flying;
        // A shot counts as flying only if it belongs to the current local build; otherwise the
        // marker is null for this impact.
        NativeAttack.Flying = NativeAttack.Shots.TryGetValue(__instance, out NativeAttack.Shot shot) &&
                              shot.Build == Techniques.Local ? shot : null;
    }

    private static void Finalizer(NativeAttack.Shot __state) => NativeAttack.Flying = __state;
}

[HarmonyPatch(typeof(Character), "Damage")]
internal static class WeaponImpact
{
    private static void Prefix(Character __instance, HitData __0)
    {
        Techniques build = Techniques.Local;
        // Players, dead characters and hits from anyone the build doesn't own are ignored.
        if (build == null || __instance.IsPlayer() || __instance.IsDead() ||
            !build.Own(__0.GetAttacker())) return;
        NativeAttack.Shot flying = NativeAttack.Flying;
        // Arrows go to ArrowHit with their full-draw flag before the Target check, which applies
        // only to spears and melee.
        if (flying != null && !flying.Spear)
        {
            build.ArrowHit(__instance, __0, flying.Full);
            return;
        }
        if (!build.Target(__instance)) return;
        // Marking the spear as having hit lets SpearLanded report its drop.
        if (flying != null && flying.Spear) flying.Hit = true;
        // Melee damage counts only while a tracked swing is running.
        if (NativeAttack.Melee != null && NativeAttack.Swings.TryGetValue(NativeAttack.Melee, out var swing))
            build.MeleeHit(__instance, swing);
    }
}

/// <summary>
/// When the striking spear drops as an item during OnHit, its network id is reported. This needs
/// the same item instance and a nonzero Rank(Card.Retrieval).
/// </summary>
[HarmonyPatch(typeof(ItemDrop), "DropItem", typeof(ItemDrop.ItemData), typeof(int), typeof(Vector3), typeof(Quaternion))]
internal static class SpearLanded
{
    private static void Postfix(ItemDrop __result, ItemDrop.ItemData __0)
    {
        NativeAttack.Shot flying = NativeAttack.Flying;
        if (flying == null || !flying.Spear || !flying.Hit || flying.Build != Techniques.Local ||
            flying.Build.Rank(Card.Retrieval) == 0 || !ReferenceEquals(flying.Item, __0) || !__result) return;
        // The id comes from the drop's network object, so a drop without a valid view is not
        // reported.
        ZNetView view = __result.GetComponent<ZNetView>();
        if (view && view.IsValid()) flying.Build.SpearDrop(view.GetZDO().m_uid);
    }
}

[HarmonyPatch(typeof(Humanoid), "Pickup", typeof(GameObject), typeof(bool), typeof(bool))]
internal static class SpearPickup
{
    /// <summary>
    /// The picked-up object's id is read before the original runs and is reported only if Pickup
    /// returns true; for a character the build doesn't own, or with no Retrieval rank, __state
    /// stays None.
    /// </summary>
    private static void Prefix(Humanoid __instance, GameObject __0, out ZDOID __state)
    {
        __state = ZDOID.None;
        Techniques build = Techniques.Local;
        if (build == null || !build.Own(__instance) || build.Rank(Card.Retrieval) == 0 || !__0) return;
        ZNetView view = __0.GetComponent<ZNetView>();
        if (view && view.IsValid()) __state = view.GetZDO().m_uid;
    }

    private static void Postfix(bool __result, ZDOID __state)
    {
        if (__result && __state != ZDOID.None && Techniques.Local != null)
            Techniques.Local.PickedUp(__state);
    }
}

[HarmonyPatch(typeof(Humanoid), "BlockAttack")]
internal static class ShieldBlock
{
    /// <summary>
    /// The blockable damage before the block, and whether the block fell in the timed window.
    /// </summary>
    internal struct Before { internal float Damage; internal bool Timed; }

    private static void Prefix(Humanoid __instance, HitData __0, float ___m_blockTimer, out Before __state)
    {
        __state = new Before();
        Techniques build = Techniques.Local;
        if (build == null || !build.Own(__instance)) return;
        __state.Damage = __0.GetTotalBlockableDamage();
        ItemDrop.ItemData shield = __instance.LeftItem;
        // Timed means the shield has a timed-block bonus above 1 and the block timer is at least 0
        // and under 0.25; for example, 0.1 counts and 0.3 does not.
        __state.Timed = shield != null && shield.m_shared.m_timedBlockBonus > 1f &&
                        ___m_blockTimer >= 0f && ___m_blockTimer < .25f;
    }

    private static void Postfix(bool __result, Humanoid __instance, HitData __0, Character __1, Before __state)
    {
        Techniques build = Techniques.Local;
        // A block counts only if it succeeded, lowered the blockable damage and left the blocker
        // not staggering; for example, 40 before and 10 after qualifies.
        if (__result && build != null && build.Own(__instance) &&
            __state.Damage > __0.GetTotalBlockableDamage() && !__instance.IsStaggering())
            build.Blocked(__1, __state.Timed);
    }
}

[HarmonyPatch(typeof(Character), "AddStaggerDamage")]
internal static class StaggerImpact
{
    private static void Prefix(Character __instance, ref float __0, HitData __2, out bool __state)
    {
        // __state defaults to true, which makes the Postfix skip; it drops to false only for
        // tagged trial creatures that were not already staggering.
        __state = true;
        Techniques build = Techniques.Local;
        if (__2 == null) return;
        if (__instance.IsPlayer())
        {
            // Stagger that the player takes from a target is multiplied by StaggerScale; for
            // example, 20 becomes 10 at a scale of 0.5.
            if (build != null && build.Own(__instance) && build.Target(__2.GetAttacker()))
                __0 *= build.StaggerScale;
            return;
        }
        ZDO data = SurvivalPlugin.Data(__instance);
        if (data != null && data.GetString(TrialCreatures.Tag, "").Length > 0)
            __state = __instance.IsStaggering();
    }

    private static void Postfix(Character __instance, bool __result, HitData __2, bool __state)
    {
        // Only a new stagger is reported: not staggering before, the original returned true, this
        // client owns the instance, and the attacker is a player.
        if (__state || !__result || __2 == null || __instance.IsPlayer() || !__instance.IsOwner()) return;
        Player player = __2.GetAttacker() as Player;
        if (!player) return;
        ZDO data = SurvivalPlugin.Data(__instance);
        if (data == null) return;
        string creature = data.GetString(TrialCreatures.Tag, "");
        if (creature.Length > 0 && SurvivalPlugin.Instance)
            SurvivalPlugin.Instance.Session.CombatNotice(player, creature, data.m_uid, "stagger");
    }
}

[HarmonyPatch(typeof(Player), "UpdateDodge")]
internal static class DodgeScope
{
    private static void Prefix(Player __instance, out bool __state)
    {
        __state = NativeAttack.Rolling;
        // Rolling is true during the dodge update only for the local build's own player.
        NativeAttack.Rolling = Techniques.Local != null && Techniques.Local.Own(__instance);
    }

    private static void Finalizer(bool __state) => NativeAttack.Rolling = __state;
}

[HarmonyPatch(typeof(Player), "GetDodgeStaminaUse")]
internal static class DodgeCost
{
    private static void Postfix(Player __instance, ref float __result)
    {
        Techniques build = Techniques.Local;
        // While LeapReady is set, a dodge costs 70% of its normal stamina; for example, 10 becomes
        // 7.
        if (build != null && build.Own(__instance) && build.LeapReady) __result *= .7f;
    }
}

[HarmonyPatch(typeof(Character), "RPC_Damage")]
internal static class EvadedHit
{
    private static void Prefix(Character __instance, HitData __1)
    {
        Techniques build = Techniques.Local;
        // A dodgeable hit from a target that arrives while the owner is dodge-invincible counts as
        // evaded.
        if (build != null && build.Own(__instance) && __1.m_dodgeable &&
            __instance.IsDodgeInvincible() && build.Target(__1.GetAttacker())) build.Evaded();
    }
}
}
