/*
 * Tracks a survival run's experience, levels and card rewards, and adjusts skill levels while a
 * run is active. Gain turns experience into levels, and each level adds one pending reward.
 * DealCore builds a three-card hand from a HandPool with a seeded random, and Take records the
 * chosen card and consumes one pending reward. GrantBossReward queues extra pending rewards, and a
 * new deal serves those first as boss hands. Two Harmony patches read this state: one raises skill
 * levels by pick rank plus an armor bonus, and one closes the run's world before ZNet shuts down.
 */
using BepInEx;
using HarmonyLib;
using System.Linq;
using System.Collections.Generic;
using System.Reflection.Emit;
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using StackFrame = System.Diagnostics.StackFrame;
using StackTrace = System.Diagnostics.StackTrace;
using Newtonsoft.Json;
using UnityEngine.Events;
using Random = UnityEngine.Random;
using Object = UnityEngine.Object;
using GuiUtils.source.OptionsElements;

namespace OdinsTrials;

[HarmonyPatch(typeof(Skills), nameof(Skills.GetSkillLevel))]
static class SurvivalSkillBonus
{
  /// <summary>
  /// Skipped while RewardingClear is set, for Blocking and Dodge, and for skills already at 100.
  /// Example: base 40 with rank 2 and armor bonus 3 gives min(100, 40 + 10 + 3) = 53.
  /// </summary>
  static void Postfix(Skills __instance, Skills.SkillType __0, ref float __result)
  {
    var s = SurvivalPlugin.Instance;
    if (s && s.Active && !s.RewardingClear && s.Viking &&
        s.Viking.GetSkills() == __instance && __0 != Skills.SkillType.Blocking &&
        __0 != Skills.SkillType.Dodge && __result < 100f)
    {
      __result = Mathf.Min(100f, __result + 5 * s.Progress.Rank((int)__0) + ArmorProgression.Bonus(s.Viking, __0));
    }
  }
}

[HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
static class SurvivalLogout
{
  /// <summary>
  /// As a prefix, CloseWorld runs before ZNet's own shutdown work.
  /// </summary>
  static void Prefix()
  {
    if (SurvivalPlugin.Instance) SurvivalPlugin.Instance.CloseWorld();
  }
}

/// <summary>
/// Card ids are plain ints; every non-negative id counts as repeatable.
/// </summary>
static class Card
{
  internal const int Retrieval = -1, Focus = -2, FollowThrough = -3, Cleave = -4, Leap = -5, Counter = -6, Brace = -7, Leather = -8;
  internal const int Sidestep = -9, Arrows = -10, Endurance = -11, Evasion = -12, Guard = -13, Rested = -14, FireAmmo = -15;
  internal const int AxeHead1 = -1400, AxeHead2 = -1401, EarlyAxesUpgrade = -1420;
  internal static bool IsAxeHead(int id) => id == AxeHead1 || id == AxeHead2;
  // Cards that are gone from the deck.
  internal static bool Removed(int id) =>
    id == -105 || id == -115 || id <= -106 && id >= -108 || id <= -116 && id >= -118
    || id <= -300 && id >= -314 || id <= -320 && id >= -334
    || id <= -700 && id >= -705 || id <= -720 && id >= -725
    || id <= -800 && id >= -802 || id <= -820 && id >= -822
    || id <= -1000 && id >= -1228 && ((-id - 1000) % 100 < 9 || (-id - 1000) % 100 >= 20 && (-id - 1000) % 100 < 29)
    || id <= -1320 && id >= -1327 || id <= Retrieval && id >= Guard
    || id == -102 || id == -112 || id <= -200 && id >= -219 || id <= -600 && id >= -619;
  // Resources and action cards may recur; one-time acquisitions never return.
  internal static bool IsRepeatable(int id) => id >= 0 || id <= Endurance || id == Arrows;
}

/// <summary>
/// Candidate card ids by category, read by DealCore, which removes duplicates in most of the groups
/// it builds; Has searches the five lists but not Equipped.
/// </summary>
sealed class HandPool
{
  internal readonly List<int> Weapons = [], Defense = [], Special = [], Gear = [], Food = [];
  internal readonly HashSet<int> Equipped = [];
  internal bool Has(int id) => Food.Contains(id) || Gear.Contains(id) || Weapons.Contains(id) ||
    Defense.Contains(id) || Special.Contains(id);
}

sealed class SurvivalProgress
{
  internal const int BossTime = 600; // seconds
  public int Xp, Pending;
  public List<BiomeRunStats> Stats = [];
  public int Level = 1;
  public int[] Choices = [];
  public Dictionary<int, int> Picks = [], Offers = [], LastOffered = [];
  public int Seed;
  public bool Starter, HardMode, FastSpawns;
  public int Hands, StageStartLevel = 1, BiomeStage, Rerolls = 2;
  public List<int> BossRewards = [];
  public bool LegacyNorthRoster;
  public int NorthRosterQuota;
  public int QualityAttempts;
  public int InfusionMilestones;
  public string? LastWeaponResult;
  public int BossRewardMask; // Each defeated biome gets one reward hand in defeat order.
  public bool BossHand;
  /// <summary>
  /// Zero means no infusion card is due. One is due only outside starter and boss hands, from stage
  /// 6 on, once per stage (bit BiomeStage of InfusionMilestones), and once RewardLevel is at least
  /// five past StageStartLevel: GemCard at stage 6, EssenceCard later.
  /// </summary>
  internal int DueInfusion => Starter || BossHand || BiomeStage < 6 || (InfusionMilestones & 1 << BiomeStage) != 0 ||
    RewardLevel - StageStartLevel < 5 ? 0 : BiomeStage == 6 ? WeaponPlan.GemCard : WeaponPlan.EssenceCard;
  internal bool GrantBossReward(int biome)
  {
    // Biomes 0 through 7 are accepted once each; the mask bit refuses a repeat.
    if (biome < 0 || biome >= 8 || (BossRewardMask & 1 << biome) != 0) return false;
    BossRewardMask |= 1 << biome; BossRewards.Add(biome); Pending++;
    return true;
  }
  /// <summary>
  /// StageStartLevel set here is the base that Threshold, DueInfusion and StageLevelsRemaining
  /// count from. Example: moving from stage 2 to 4 adds two rerolls, and re-entering a stage adds
  /// none.
  /// </summary>
  internal void EnterStage(int stage)
  {
    // Each newly reached stage adds one reroll.
    if (stage > BiomeStage) Rerolls += stage - BiomeStage;
    BiomeStage = stage;
    StageStartLevel = Level;
    LegacyNorthRoster = false;
    NorthRosterQuota = 0;
  }
  /// <summary>
  /// Example: with TargetLevels 10, StageStartLevel 3 and Level 8, five levels remain; the result
  /// is never negative.
  /// </summary>
  internal int StageLevelsRemaining => Math.Max(0, StageExperience.TargetLevels - Math.Max(0, Level - StageStartLevel));

  internal int CompleteStageLevels()
  {
    int gained = StageLevelsRemaining;
    // Each skipped level adds a pending reward, and leftover experience is dropped.
    if (gained > 0) { Level += gained; Pending += gained; Xp = 0; }
    return gained;
  }

  internal SurvivalProgress(int seed) => Seed = seed;
  public SurvivalProgress() { }
  internal int Threshold =>
    StageExperience.CostForSaved(BiomeStage, Level - StageStartLevel, HardMode, LegacyNorthRoster ? 62 : NorthRosterQuota);
  internal int Rank(int id) => Picks.TryGetValue(id, out var r) ? r : 0;
  internal void Gain(int amount)
  {
    if (amount <= 0) return;
    Xp += amount;
    // Threshold is read again on each pass because Level changes, so one large gain can cross
    // several levels; it must stay positive for the loop to end.
    while (Xp >= Threshold)
    {
      Xp -= Threshold; ++Level; ++Pending;
    }
  }
  // The level a hand on offer was earned at.
  internal int RewardLevel => Starter ? 1 : Level - (Pending - BossRewards.Count) + 1;
  internal int RewardBoss => BossHand && BossRewards.Count > 0 ? BossRewards[0] : -1;
  internal bool FoodOnly => false;
  /// <summary>
  /// Any card offered within the last two hands scores 100000 more, so it loses to any fresh card;
  /// ties go to the seeded random, and duplicates in options weigh heavier. options must not be
  /// empty.
  /// </summary>
  int Pick(List<int> options, System.Random random)
  {
    int Score(int id)
    {
      Offers.TryGetValue(id, out int offers);
      return (LastOffered.TryGetValue(id, out int hand) && Hands - hand < 2 ? 100000 : 0) + offers;
    }
    int best = options.Min(Score);
    var among = options.Where(id => Score(id) == best).ToList();
    return among[random.Next(among.Count)];
  }
  /// <summary>
  /// Each offered card's count rises and it is stamped with the current Hands before Hands
  /// advances, which Pick reads later.
  /// </summary>
  void SetHand(List<int> hand)
  {
    Choices = hand.ToArray();
    foreach (int card in Choices)
    {
      Offers.TryGetValue(card, out int offered);
      Offers[card] = offered + 1;
      LastOffered[card] = Hands;
    }
    Hands++;
  }
  static bool Tool(int id) =>
    Card.IsAxeHead(id) || id == Card.EarlyAxesUpgrade
    || id <= -1000 && id >= -1267 && (-id - 1000) % 100 >= 40 && (-id - 1000) % 100 < 68
    || id <= -100 && id >= -104 || id <= -110 && id >= -114
    || id <= -340 && id >= -347 || id <= -360 && id >= -367
    || id <= -440 && id >= -447 || id <= -460 && id >= -467
    || id <= -740 && id >= -747 || id <= -760 && id >= -767
    || id <= -840 && id >= -847 || id <= -860 && id >= -867;
  static bool Gear(int id) =>
    id <= -2100 && id >= -2107 || id <= -2120 && id >= -2127
    || id <= -1640 && id >= -1908 && ((-id - 1600) % 40 < 9 || (-id - 1600) % 40 >= 20 && (-id - 1600) % 40 < 29)
    || id <= -1300 && id >= -1307 || id <= -1320 && id >= -1327
    || id <= -1000 && id >= -1228 && (-id - 1000) % 100 < 29
    || id <= -105 && id >= -108 || id <= -115 && id >= -118
    || id <= -300 && id >= -314 || id <= -320 && id >= -334
    || id <= -700 && id >= -705 || id <= -720 && id >= -725
    || id <= -800 && id >= -802 || id <= -820 && id >= -822;
  // A level's hand prefers cards offered least often and avoids those of the last hands.
  internal void Deal(HandPool pool) => DealCore(pool, false);

  // Deal again while keeping the current reward kind.
  internal void Redeal(HandPool pool) => DealCore(pool, true);

  /// <summary>
  /// Uses one reroll to deal the pending reward again. Refused, changing nothing, when no reroll is
  /// left, nothing is pending, or the new deal isn't a different three-card hand.
  /// </summary>
  internal bool Reroll(HandPool pool)
  {
    if (Rerolls <= 0 || Pending <= 0) return false;
    // The full deal state is saved so a refused reroll can be rolled back.
    int[] before = Choices;
    int hands = Hands;
    var offers = new Dictionary<int, int>(Offers);
    var lastOffered = new Dictionary<int, int>(LastOffered);
    // DealCore does nothing while Choices is non-empty.
    Choices = [];
    Redeal(pool);
    // Order is ignored, so the same three cards in another order count as unchanged.
    if (Choices.Length == 3 && !Choices.OrderBy(id => id).SequenceEqual(before.OrderBy(id => id)))
    {
      Rerolls--;
      return true;
    }
    Choices = before; Hands = hands; Offers = offers; LastOffered = lastOffered;
    return false;
  }

  /// <summary>
  /// Deals only when a reward is pending and no hand is on offer. Slots fill in this order: starter
  /// cards on a starter hand, then any due infusion, then at most one card each from tools,
  /// backfill and support, then the combined pool. If fewer than three cards are found, Choices
  /// stays empty.
  /// </summary>
  void DealCore(HandPool pool, bool preserveReward)
  {
    if (Pending <= 0 || Choices.Length > 0) return;
    // A fresh deal serves queued boss rewards before level rewards; a redeal keeps the kind
    // already chosen.
    if (!preserveReward) BossHand = !Starter && BossRewards.Count > 0;
    var hand = new List<int>();
    // Seeded per reward and per hand. A reroll has advanced Hands, so it draws differently.
    // Example: Seed 1, Level 5, Pending 2, Hands 4 gives 1 + 1191 + 31676 = 32868.
    var random = new System.Random(Seed + (Level - Pending) * 397 + Hands * 7919);
    if (FoodOnly)
    {
      var options = pool.Food.Distinct().ToList();
      if (options.Count < 3) return;
      while (hand.Count < 3)
      {
        int id = Pick(options, random);
        hand.Add(id);
        options.Remove(id);
      }
      SetHand(hand);
      return;
    }
    var tools = pool.Gear.Where(Tool).Concat(pool.Weapons).Distinct().ToList();
    var gear = pool.Gear.Where(Gear).ToList();
    // When the pool holds a card in -118..-116, cards in -108..-106 appear twice and so weigh
    // double among equally scored picks.
    var backfill = pool.Gear.Any(id => id is >= -118 and <= -116)
      ? gear.Concat(gear.Where(id => id is >= -108 and <= -106)).ToList() : new List<int>(gear);
    // This draw advances the seeded random even if the food card is never used.
    if (pool.Food.Count > 0) backfill.Add(Pick(pool.Food, random));
    var support = pool.Special.Concat(pool.Defense).Concat(pool.Weapons).Distinct().ToList();
    var backfillPool = tools.Concat(gear).Concat(support).Concat(pool.Food).Distinct().Where(id => !Card.Removed(id)).ToList();
    if (Starter)
    {
      var starter = pool.Gear.Where(id => id is >= -104 and <= -100 && !Card.Removed(id)).Distinct().ToList();
      while (hand.Count < 3 && starter.Count > 0)
      {
        int id = Pick(starter, random);
        hand.Add(id);
        starter.Remove(id);
      }
    }
    if (DueInfusion != 0) hand.Add(DueInfusion);
    foreach (var options in new[] { tools, backfill, support })
    {
      if (hand.Count == 3) break;
      var available = options.Where(id => !hand.Contains(id) && !Card.Removed(id)).ToList();
      if (available.Count > 0) hand.Add(Pick(available, random));
    }
    // Cards already in the hand are removed so the fill can't repeat them.
    backfillPool.RemoveAll(hand.Contains);
    while (hand.Count < 3 && backfillPool.Count > 0)
    {
      int id = Pick(backfillPool, random);
      hand.Add(id);
      backfillPool.Remove(id);
    }
    if (hand.Count < 3) return;
    SetHand(hand);
  }
  /// <summary>
  /// Only a card on offer is accepted while a reward is pending. Its rank feeds SurvivalSkillBonus
  /// when the id equals a skill type value.
  /// </summary>
  internal bool Take(int choice)
  {
    if (Pending == 0 || Card.Removed(choice) || Array.IndexOf(Choices, choice) < 0) return false;
    Picks[choice] = Rank(choice) + 1;
    // This runs before BossHand and Pending change, because DueInfusion reads both. Offering the
    // infusion marks the stage's milestone whichever card is taken.
    if (DueInfusion != 0 && Choices.Contains(DueInfusion)) InfusionMilestones |= 1 << BiomeStage;
    // One boss reward is consumed per boss hand.
    if (BossHand) BossRewards.RemoveAt(0);
    BossHand = false;
    Choices = [];
    --Pending;
    Starter = false;
    return true;
  }
}
