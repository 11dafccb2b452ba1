/*
 * Defines weapon progression: a table of stages by family, card id schemes for new weapons and
 * quality upgrades, Gem and Essence variant names, and the quality upgrade roll. Decode reverses
 * the id schemes by scanning the table. Base, Family and Tier map any prefab, including infused
 * variants, back to its place on the path.
 */
using System.Linq;
using UnityEngine;

namespace OdinsTrials {
// The shared weapon path for native effects and Valhalla Path.
internal static class WeaponPlan {
 internal const int MaxQuality = 10;
 internal const int GemCard = -1500;
 internal const int EssenceCard = -1501;
 /// <summary>
 /// Indexed by target quality; qualities 0 and 1 are never upgrade targets and read 0.
 /// </summary>
 internal static readonly int[] SuccessChances = {0, 0, 100, 100, 100, 90, 80, 70, 60, 50, 40};
 /// <summary>
 /// Rows are stages 0 to 7 and columns are families 0 to 8, with family 8 the shields. A null cell
 /// means that family has no weapon at that stage. Rows 6 and 7 are the bases for Gem and Essence
 /// infusion.
 /// </summary>
 internal static readonly string[][] Paths = {
  new[] { null, "Club", "AxeEarly", "SpearFlint", null, "KnifeFlint", "Bow", null, "ShieldWood" },
  new[] { "SwordBronze", "MaceBronze", "AxeEarly", "SpearBronze", "AtgeirBronze", "KnifeCopper", "BowFineWood", "FistBjornClaw", "ShieldBronzeBuckler" },
  new[] { "SwordIron", "MaceIron", "AxeIron", "SpearElderbark", "AtgeirIron", "KnifeChitin", "BowHuntsman", "FistBjornClaw", "ShieldIronBuckler" },
  new[] { "SwordSilver", "MaceSilver", "AxeIron", "SpearWolfFang", "AtgeirIron", "KnifeSilver", "BowDraugrFang", "FistFenrirClaw", "ShieldSilver" },
  new[] { "SwordBlackmetal", "MaceNeedle", "AxeBlackMetal", "SpearWolfFang", "AtgeirBlackmetal", "KnifeBlackMetal", "BowDraugrFang", "FistFenrirClaw", "ShieldBlackmetal" },
  new[] { "SwordMistwalker", "MaceNeedle", "AxeJotunBane", "SpearCarapace", "AtgeirHimminAfl", "KnifeSkollAndHati", "BowSpineSnap", "FistBjornUndeadClaw", "ShieldCarapaceBuckler" },
  new[] { "SwordNiedhogg", "MaceEldner", "AxeBerzerkr", "SpearSplitner", "AtgeirHimminAfl", "KnifeSkollAndHati", "BowAshlands", "FistBjornUndeadClaw", "ShieldFlametal" },
  new[] { "SwordGold", "MaceGold", "AxeGold", "SpearGold", "AtgeirGold", "KnifeGold", "BowGold", "FistGold", "ShieldGoldBuckler" }
 };
 internal static readonly string[] Gems = { "GemstoneRed", "GemstoneBlue", "GemstoneGreen" };
 internal static readonly string[] Essences = { "OrbThunderBlood", "OrbFrostFire" };
 // Final Gem branches in order: Blood, Storm and Primal.
 internal static readonly string[][] GemVariants = {
  new[] { "SwordNiedhoggBlood", "SwordNiedhoggLightning", "SwordNiedhoggNature" },
  new[] { "MaceEldnerBlood", "MaceEldnerLightning", "MaceEldnerNature" },
  new[] { "AxeBerzerkrBlood", "AxeBerzerkrLightning", "AxeBerzerkrNature" },
  new[] { "SpearSplitner_Blood", "SpearSplitner_Lightning", "SpearSplitner_Nature" },
  null, null,
  new[] { "BowAshlandsBlood", "BowAshlandsStorm", "BowAshlandsRoot" },
  null, null
 };
 internal static int UpgradeSuccessPercent(int targetQuality) =>
  targetQuality < 2 || targetQuality > MaxQuality ? 0 : SuccessChances[targetQuality];
 internal static bool IsInfusion(int id) => id == GemCard || id == EssenceCard;
 /// <summary>
 /// Shields use -2100 minus the stage, and stage 0 uses the table, where int.MaxValue marks no new
 /// card. Later stages subtract the family from a per-stage base, so stage 2 family 3 gives -443
 /// and stage 6 family 1 gives -1141.
 /// </summary>
 internal static int NewId(int stage, int family) {
  if (family == 8) return -2100 - stage;
  if (stage == 0) {
   int[] normal = {int.MaxValue, -100, int.MaxValue, -101, int.MaxValue, -103, -104, int.MaxValue};
   return normal[family];
  }
  switch (stage) {
   case 1: return -340 - family;
   case 2: return -440 - family;
   case 3: return -740 - family;
   case 4: return -840 - family;
   default: return -1040 - (stage - 5) * 100 - family;
  }
 }
 /// <summary>
 /// Upgrade ids sit 20 below the new id, or 10 below at stage 0, where the axe family uses its own
 /// card instead. Stage 0 family 1 gives -110.
 /// </summary>
 internal static int UpgradeId(int stage, int family) =>
  family == 8 ? NewId(stage, family) - 20
  : stage == 0 ? (family == 2 ? Card.EarlyAxesUpgrade : NewId(stage, family) - 10)
  : NewId(stage, family) - 20;
 /// <summary>
 /// Scans every non-null path cell, checks the upgrade id before the new id, and returns the first
 /// match. With no match, stage and family are -1 and upgrade is false.
 /// </summary>
 internal static bool Decode(int id, out int stage, out int family, out bool upgrade) {
  for (stage = 0; stage < 8; stage++)
   for (family = 0; family < 9; family++)
    if (Paths[stage][family] != null) {
     if (id == UpgradeId(stage, family)) { upgrade = true; return true; }
     if (NewId(stage, family) != int.MaxValue && id == NewId(stage, family)) { upgrade = false; return true; }
    }
  stage = family = -1; upgrade = false; return false;
 }
 /// <summary>
 /// Family 8 has no variants. Essence names add a suffix to the stage 7 weapon, so family 0 branch
 /// 0 gives SwordGold_BloodLightning.
 /// </summary>
 internal static string Variant(int family, int card, int branch) {
  if (family < 0 || family >= 8 || branch < 0) return null;
  if (card == GemCard) return branch < 3 && GemVariants[family] != null ? GemVariants[family][branch] : null;
  if (card != EssenceCard || branch >= 2) return null;
  return Paths[7][family] + (branch == 0 ? "_BloodLightning" : "_FrostFire");
 }
 internal static string Base(string prefab) {
  if (string.IsNullOrEmpty(prefab)) return prefab;
  // Every Gem/Essence variant belongs to its base weapon family.
  for (int family = 0; family < 9; family++) {
   if (GemVariants[family] != null && GemVariants[family].Contains(prefab)) return Paths[6][family];
   if (Variant(family, EssenceCard, 0) == prefab || Variant(family, EssenceCard, 1) == prefab)
    return Paths[7][family];
  }
  return prefab;
 }
 internal static int Family(string prefab) {
  prefab = Base(prefab);
  // The first family whose column holds the base prefab wins; a few off-path prefabs are mapped by
  // name.
  for (int family = 0; family < 9; family++) if (Paths.Any(row => row[family] != null && row[family] == prefab)) return family;
  return prefab == "AxeFlint" || prefab == "AxeBronze" || prefab == "BattleaxeCrystal" ? 2
    : prefab == "SledgeDemolisher" ? 1 : -1;
 }
 internal static int Tier(string prefab) {
  prefab = Base(prefab);
  // Searching down from the last stage returns the highest stage that lists the prefab, so
  // AxeIron, found on stages 2 and 3, gives 3.
  for (int stage = 7; stage >= 0; stage--) if (Paths[stage].Contains(prefab)) return stage;
  return prefab == "AxeFlint" ? 0 : prefab == "AxeBronze" ? 1 : prefab == "BattleaxeCrystal" ? 3
    : prefab == "SledgeDemolisher" ? 5 : -1;
 }
 /// <summary>
 /// The result is fixed by its inputs: the same seed, attempt and target quality always give the
 /// same outcome. Mixes the inputs with multiply and xor-shift steps, scales the 32-bit result into
 /// the range 0 to 1, and succeeds when it falls below the chance. Targets outside 2 to 10 always
 /// fail.
 /// </summary>
 internal static bool QualitySucceeds(int seed, int attempt, int targetQuality) {
  uint x = (uint)(seed + unchecked((int)0x9E3779B9) * (attempt + 1));
  x ^= x >> 16; x *= 0x85EBCA6B; x ^= x >> 13; x *= 0xC2B2AE35; x ^= x >> 16;
  return x / 4294967296.0 < UpgradeSuccessPercent(targetQuality) / 100.0;
 }
}
}
