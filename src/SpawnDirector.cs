/*
 * Decides, each time the release timer comes due, which roster entries spawn next and marks them
 * reserved. Release collects the unlocked groups that still hold waiting, star-unlocked entries
 * and orders them least recently served first, with random tie-breaks. A special group goes first
 * when one is wanted; if it cannot place anyone, the whole release is held and WaitingGroup names
 * it. Reserve draws entries one by one through Fits, which checks caps, pressure and escort rules
 * against the live list that Reserve grows as it picks. Save and Load carry the random state,
 * served stamps, sequence, waiting group and timer, so a resumed run repeats the same choices.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OdinsTrials {
    internal sealed class SpawnDirector {
        private readonly EncounterRoster roster;
        private readonly int biome;
        private readonly RunRandom random;
        /// <summary>
        /// Per-group stamp from sequence, taken at the last release that placed at least one entry
        /// of that group, indexed by group minus 1. Zero means never served, so unserved groups
        /// sort first.
        /// </summary>
        private readonly int[] served = new int[7];
        private int sequence;
        private int summonPressure;
        private int twoStarSummons;
        internal int WaitingGroup;
        internal readonly int Interval;
        internal float NextPackAt;

        internal SpawnDirector(EncounterRoster roster, int biome, int seed) : this(roster, biome, seed, false) {
        }

        internal SpawnDirector(EncounterRoster roster, int biome, int seed, bool fastSpawns) {
            this.roster = roster;
            this.biome = biome;
            random = new RunRandom(seed);
            Interval = SpawnPlan.Gap(biome, fastSpawns);
            // The first release comes one full interval after time zero.
            NextPackAt = Interval;
        }

        private bool Special(int group) {
            // Legacy north rosters treat every group from 3 up as special and ignore SpawnPlan's
            // biome rule.
            if (roster.LegacyNorth)
                return group >= 3;
            return SpawnPlan.IsSpecial(biome, group);
        }

        private int Pressure(EncounterRoster.Entry entry) {
            return SpawnPlan.Pressure(entry.Kind, entry.Group, entry.Level, roster.LegacyNorth);
        }

        internal DirectorState Save() {
            return new DirectorState {
                RandomState = random.State,
                Served = (int[])served.Clone(),
                Sequence = sequence,
                WaitingGroup = WaitingGroup,
                NextRelease = NextPackAt
            };
        }

        internal void Load(DirectorState state) {
            if (state == null)
                return;
            random.State = state.RandomState;
            // Array.Copy throws if the saved Served array holds fewer than 7 entries.
            Array.Copy(state.Served, served, 7);
            sequence = state.Sequence;
            WaitingGroup = state.WaitingGroup;
            NextPackAt = state.NextRelease;
        }

        /// <summary>
        /// Returns roster indices to spawn, or an empty array when the roster is complete or the
        /// timer is not due. Pressure from summons is the larger of the summon count and
        /// externalPressure, whose default of -1 leaves the count in charge: 2 summons and no
        /// external value give pressure 2.
        /// </summary>
        internal int[] Release(float now, int summons, int externalPressure = -1, int externalTwoStars = 0) {
            if (roster.Complete || now < NextPackAt)
                return new int[0];
            summonPressure = Math.Max(summons, externalPressure);
            twoStarSummons = Math.Max(0, externalTwoStars);
            // The timer restarts before any selection, so a release that comes back empty or held
            // still waits a full interval.
            NextPackAt = now + Interval;
            WaitingGroup = 0;

            List<EncounterRoster.Entry> alive = roster.Entries
                .Where(e => e.State == 1 || e.State == 2)
                .ToList();
            // Each group draws one random key for tie-breaking, so the random sequence advances
            // even when served stamps already decide the order.
            List<int> groups = Enumerable.Range(1, SpawnPlan.UnlockedGroup(roster))
                .Where(g => roster.Entries.Any(e => e.State == 0 && e.Group == g && roster.StarUnlocked(e)))
                .OrderBy(g => served[g - 1])
                .ThenBy(g => random.Next())
                .ToList();
            List<int> result = new List<int>();

            int specialsAlive = alive.Count(e => Special(e.Group));
            // In biome 7 specials are wanted until PackSize of them are alive (1, or 2 in hard
            // mode). Elsewhere they are wanted only when none is alive.
            bool wantSpecial = biome == 7 ? specialsAlive < SpawnPlan.PackSize(roster.HardMode) : specialsAlive == 0;
            int specialGroup = wantSpecial
                ? groups.Where(g => Special(g)).OrderBy(g => served[g - 1]).ThenBy(g => g).FirstOrDefault()
                : 0;
            if (specialGroup != 0) {
                // A special group that places nothing blocks every other group this time.
                if (!Reserve(specialGroup, alive, summons, result)) {
                    WaitingGroup = specialGroup;
                    return new int[0];
                }
                groups.Remove(specialGroup);
            }
            foreach (int group in groups)
                Reserve(group, alive, summons, result);
            return result.ToArray();
        }

        /// <summary>
        /// Picks up to PackSize entries, rebuilding the candidate list after every pick because the
        /// new entry has been added to alive and the caps tighten. Each pick is uniform among the
        /// candidates and sets the entry's State to 1. It returns whether anything was placed.
        /// </summary>
        private bool Reserve(int group, List<EncounterRoster.Entry> alive, int summons, List<int> result) {
            int reserved = 0;
            for (int i = 0; i < SpawnPlan.PackSize(roster.HardMode); i++) {
                int[] candidates = Enumerable.Range(0, roster.Total)
                    .Where(n => roster.Entries[n].State == 0
                        && roster.Entries[n].Group == group
                        && roster.StarUnlocked(roster.Entries[n])
                        && Fits(roster.Entries[n], alive, summons))
                    .ToArray();
                if (candidates.Length == 0)
                    break;
                int index = candidates[random.Next(candidates.Length)];
                EncounterRoster.Entry entry = roster.Entries[index];
                entry.State = 1;
                alive.Add(entry);
                result.Add(index);
                reserved++;
            }
            if (reserved > 0)
                served[group - 1] = ++sequence;
            return reserved > 0;
        }

        /// <summary>
        /// Checks run in order: the global cap with summons counted, the per-group cap, the cap on
        /// level 3 and higher entries (external two-star summons included), then total pressure. In
        /// normal mode the pressure limit is 6, so alive pressures 1 and 2, summon pressure 1 and a
        /// new entry of 3 make 7 and are rejected.
        /// </summary>
        private bool Fits(EncounterRoster.Entry entry, List<EncounterRoster.Entry> alive, int summons) {
            int group = entry.Group;
            if (alive.Count + summons >= SpawnPlan.GlobalCap(biome, roster.HardMode)
                || alive.Count(e => e.Group == group) >= SpawnPlan.GroupCap(group, roster.HardMode))
                return false;
            if (entry.Level >= 3
                && alive.Count(e => e.Level >= 3) + twoStarSummons >= StarPlan.TwoStarCap(roster.HardMode))
                return false;
            if (alive.Sum(e => Pressure(e)) + summonPressure + Pressure(entry) > SpawnPlan.PressureLimit(roster.HardMode))
                return false;

            bool specialAlive = alive.Any(e => Special(e.Group));
            // In biome 7 a special joins while fewer than PackSize specials live and non-specials
            // plus summons are at most the escort limit. A non-special joins beside a live special
            // only while that count is below the limit.
            if (biome == 7) {
                if (Special(group)) {
                    if (alive.Count(e => Special(e.Group)) < SpawnPlan.PackSize(roster.HardMode))
                        return alive.Count(e => !Special(e.Group)) + summons <= SpawnPlan.EscortLimit(roster.HardMode);
                    return false;
                }
                if (specialAlive)
                    return alive.Count(e => !Special(e.Group)) + summons < SpawnPlan.EscortLimit(roster.HardMode);
                return true;
            }
            // Outside biome 7, groups 5 and 7 join only when every live entry is in groups 1 to 2
            // or in the same group, with escorts and summons within the limit.
            if (group == 5 || group == 7) {
                if (alive.All(e => e.Group <= 2 || e.Group == group))
                    return alive.Count(e => e.Group <= 2) + summons <= SpawnPlan.EscortLimit(roster.HardMode);
                return false;
            }
            if (specialAlive) {
                // While a special is alive, only groups 1 and 2 may join as escorts, and only
                // below the limit.
                if (group <= 2)
                    return alive.Count(e => e.Group <= 2) + summons < SpawnPlan.EscortLimit(roster.HardMode);
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Plain snapshot of SpawnDirector for persistence. Load expects Served to hold at least 7
    /// stamps.
    /// </summary>
    internal sealed class DirectorState {
        public uint RandomState;
        public int[] Served;
        public int Sequence;
        public int WaitingGroup;
        public float NextRelease;
    }
}
