/*
 * Tables that set wave size, cap, interval and enemy kind from a stage derived from elapsed
 * seconds, plus experience per kind. SwampPlan gives its own cap, count, interval and kind values
 * indexed by phase.
 */
namespace OdinsTrials;

static class WavePlan
{
  /// <summary>
  /// Example: age 200 seconds gives stage 2; 540 seconds and later stay at 5.
  /// </summary>
  internal static int Stage(float age) =>
    age < 60 ? 0 : age < 180 ? 1 : age < 300 ? 2 : age < 420 ? 3 : age < 540 ? 4 : 5;
  /// <summary>
  /// Two ten-second windows, starting at 180 and 360 seconds.
  /// </summary>
  internal static bool Rest(float age) =>
    age >= 180 && age < 190 || age >= 360 && age < 370;
  internal static int Count(int stage, int pack) => (new[] { 2, 3, 3, 4, 4, 5 })[stage];
  internal static int Cap(int stage) => (new[] { 8, 11, 14, 18, 21, 24 })[stage];
  /// <summary>
  /// Doubled table values, so 16 at stage 0 down to 12 at stage 5.
  /// </summary>
  internal static int Interval(int stage) => 2 * (new[] { 8, 8, 7, 7, 6, 6 })[stage];
  internal static int Kind(int stage, int pack, int slot)
  {
    if (stage == 0) return pack >= 4 && slot != 0 ? 2 : 0;
    if (stage >= 2 && pack % 3 == 0 && slot == 0) return 3;
    return (pack + slot) % 3;
  }
  static readonly int[] XpBySpecies =
  [
    4, 4, 6, 8, 15,
    7, 8, 11, 12, 25, 9, 10, 14, 30, 16,
    13, 17, 23, 36, 40,
    20, 10, 45, 65, 20, 26, 24, 35, 38, 65, 80, 18, 28, 40, 32, 30, 70, 95, 85,
  ];
  static readonly int[] XpByLateSpecies =
  [
    9, 4, 12, 8, 12, 16, 7, 22, 27, 13, 26, 39, 20, 40, 30, 60, 52, 56, 96, 40, 65, 70, 100, 65,
  ];
  /// <summary>
  /// Kinds 0-3 are fixed, 4-42 index XpBySpecies and 43 up index XpByLateSpecies. Example: kind 10
  /// reads XpBySpecies[6] = 8.
  /// </summary>
  internal static int Xp(int kind) =>
    kind < 4 ? kind == 3 ? 6 : kind == 2 ? 3 : 2 :
    kind < 43 ? XpBySpecies[kind - 4] : XpByLateSpecies[kind - 43];
}

static class SwampPlan
{
  internal static int Cap(int phase) => (new[] { 7, 9, 10, 12, 14, 16 })[phase];
  internal static int Count(int phase) => (new[] { 2, 2, 2, 3, 3, 3 })[phase];
  internal static int Interval(int phase) => 2 * (new[] { 10, 10, 9, 9, 8, 8 })[phase];
  /// <summary>
  /// Rules are checked from kind 13 down, so a slot matching several gets the first. Example: phase
  /// 4, pack 28, slot 0 gives 13.
  /// </summary>
  internal static int Kind(int phase, int pack, int slot)
  {
    if (phase >= 4 && pack % 7 == 0 && slot == 0) return 13;
    if (phase >= 3 && pack % 5 == 0 && slot == 1) return 12;
    if (phase >= 2 && pack % 4 == 0 && slot == 0) return 11;
    if (phase >= 1 && (pack + slot) % 4 == 0) return 10;
    return 9;
  }
}
