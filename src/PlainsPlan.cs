/*
 * Per-phase tables for plains waves, where phase must be 0 to 5. Kind checks its rules in order,
 * so phase 4, pack 40, slot 0 yields 23.
 */
namespace OdinsTrials;

internal static class PlainsPlan {
	internal static int Cap(int phase) => new[] { 6, 7, 8, 9, 10, 12 }[phase];
	internal static int Count(int phase) => new[] { 2, 2, 2, 2, 3, 3 }[phase];
	internal static int Interval(int phase) => 2 * new[] { 12, 12, 11, 11, 10, 10 }[phase];
	internal static int Kind(int phase, int pack, int slot) {
		if (phase >= 4 && pack % 8 == 0 && slot == 0) return 23;
		if (phase >= 3 && pack % 6 == 0 && slot == 0) return 22;
		if (phase >= 2 && pack % 5 == 0 && slot == 1) return 21;
		if (phase >= 1 && (pack + slot) % 5 == 0) return 20;
		return 19;
	}
}
