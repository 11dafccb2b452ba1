/*
 * Checks how arena creatures spawn and fight and what they drop: Bloodstone pickups that give run
 * XP and levels, the roster size and packs in hard mode, when starred creatures may appear, how
 * allied creatures and the boss treat each other, and the supply chests around the arena. Each
 * test starts a run, claims the first reward to start the encounter, and then advances time with
 * wait commands, watching the creatures through Live, Character.GetAllCharacters and
 * Mod.Session.Encounter.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace OdinsTrials.Tests;

public class RosterTests : Trial
{
    /// <summary>
    /// The arena centre that the chests ring, at the height used to flatten their positions.
    /// </summary>
    static readonly Vector3 Centre = new Vector3(512f, 40f, 512f);

    /// <summary>
    /// Splits the creatures command's output into one trimmed line per live creature, dropping
    /// blank lines.
    /// </summary>
    string[] Live() => Do("creatures").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    [Fact]
    public void AKillLeavesABloodstoneWhosePickupRaisesTheRunXpAndEnoughXpDealsALevelHand()
    {
        StartRun();
        Do("click CLAIM REWARD", "wait 10");
        var pack = Live();
        Assert.Single(pack);
        // Each creature line gives its name, level, health out of maximum, position and the run's
        // party tag.
        Assert.Matches(@"^Neck  level 1  20/20  at \(.*\)  run " + Mod.Party + "$", pack[0]);

        Assert.Contains("Neck dies.", Fight("Neck"));
        var where = Do("where");
        Assert.Contains("Bloodstone essence", where);
        // Kills drop a Bloodstone instead of coins.
        Assert.DoesNotContain("Coins", where);
        var stone = UnityEngine.Host.SceneObjects().Single(g => g.name == "Bloodstone essence");
        Assert.True(stone.GetComponentInChildren<MeshFilter>());
        // The kill alone gives no XP. The XP comes only when the Bloodstone is picked up.
        Assert.Equal(0, Mod.Progress.Xp);

        Do("goto Bloodstone", "wait 1");
        Assert.Equal(2, Mod.Progress.Xp);
        var hud = Do("screen");
        foreach (var line in new[] { "LEVEL 1", "XP  2 / 3", "BIOME CLEAR 2%", "MEADOWS • NORMAL", "CLEAR THE ROSTER TO SUMMON BOSS" })
            Assert.Contains(line, hud);
        // The HUD timer is printed as minutes and seconds on a line of its own.
        Assert.Matches(@"\n00:\d\d\r?\n", hud);

        Do("wait 8");
        // Setting the next creature to 1 health makes the fight short.
        Character.GetAllCharacters().First(c => !c.IsPlayer()).SetHealth(1);
        Assert.Contains(" dies.", Fight("Neck"));
        var levelled = Do("goto Bloodstone", "wait 1", "screen");
        Assert.Contains("Level 2  |  Choose one of three upgrades.", levelled);
        Assert.Contains("[CLAIM REWARD]", levelled);
        // A second Bloodstone gives another 2 XP, so XP reaches 4 against the 3 needed and the
        // level rises to 2, dealing a level hand.
        Assert.Equal(2, Mod.Progress.Level);
    }

    [Fact]
    public void HardModeDoublesTheRosterAndItsPacksAndFastSpawnsReleaseEveryFourSeconds()
    {
        StartRun("click Hard", "click spawn speed");
        Do("click CLAIM REWARD", "wait 6.5");
        // Hard mode doubles the roster, which is the sum of the second column of each row for
        // stage 0.
        Assert.Equal(2 * SpawnPlan.Rosters[0].Sum(row => row[1]), Mod.Session.Encounter.Total);
        Assert.Equal(2, Live().Length);
        Do("wait 4");
        var pack = Character.GetAllCharacters().Where(c => !c.IsPlayer()).Select(c => c.transform.position).ToList();
        // Four seconds after two creatures were out, the fast spawn speed has released a second
        // pack of two, and no two creatures stand closer than 2 units.
        Assert.Equal(4, pack.Count);
        for (int i = 0; i < pack.Count; i++)
            for (int j = i + 1; j < pack.Count; j++) Assert.True(Vector3.Distance(pack[i], pack[j]) >= 2f);
    }

    [Fact]
    public void StarredCreaturesWaitForAQuarterOfTheRosterAndNoGroupPassesItsCap()
    {
        StartRun("click Hard");
        Do("click CLAIM REWARD");
        var roster = Mod.Session.Encounter;
        var foes = () => Character.GetAllCharacters().Where(c => !c.IsPlayer() && !c.IsDead()).ToList();
        // Each second the player is healed to 25 health to stay alive, and no group from 1 to 7
        // may have more entries in state 2 than its hard-mode cap.
        for (int second = 0; second < 50; second++, Do("wait 1"), Viking.SetHealth(25))
            Assert.All(Enumerable.Range(1, 7), g => Assert.True(roster.Entries.Count(e => e.Group == g && e.State == 2) <= SpawnPlan.GroupCap(g, true)));
        Assert.Equal(6, foes().Count);
        // Necks and Greylings are level 1 unless starred.
        bool starred = false;
        for (int second = 0; second < 300 && !starred; second++, Do("wait 1"))
        {
            starred = foes().Any(c => c.GetLevel() > 1 && (c.name.StartsWith("Neck") || c.name.StartsWith("Greyling")));
            // Starred creatures may only appear once Killed times four reaches Total. For a roster
            // of 40, that is 10 kills.
            Assert.True(!starred || roster.Killed * 4 >= roster.Total);
            var blow = new HitData();
            blow.m_damage.m_blunt = 1e4f;
            blow.SetAttacker(Viking);
            // A blunt hit of 10,000 credited to the player kills every live foe each second, which
            // moves Killed on quickly.
            foes().ForEach(c => c.Damage(blow));
        }
        Assert.True(starred);
    }

    [Fact]
    public void TrialCreaturesAndTheirBossAreAlliesThatNeverHurtEachOther()
    {
        StartRun();
        Do("click CLAIM REWARD", "wait 10");
        // Marking every roster entry as state 3 counts the roster as killed, so the boss is
        // summoned.
        foreach (var entry in Mod.Session.Encounter.Entries) entry.State = 3;
        Assert.Contains("Eikthyr enters the arena!", Do("wait 4"));
        var neck = Character.GetAllCharacters().Single(c => c.name.StartsWith("Neck"));
        var boss = Character.GetAllCharacters().Single(c => c.IsBoss());
        Assert.True(Vector3.Distance(neck.transform.position, boss.transform.position) < 3f);
        // The boss and the remaining Neck both start at full health.
        Assert.Equal(neck.GetMaxHealth(), neck.GetHealth());
        Assert.Equal(boss.GetMaxHealth(), boss.GetHealth());
        Assert.False(BaseAI.IsEnemy(boss, neck));
        Assert.True(BaseAI.IsEnemy(boss, Viking));
        var bite = new HitData();
        bite.m_damage.m_blunt = 10;
        bite.SetAttacker(boss);
        neck.Damage(bite);
        // The boss's hit on the Neck does no damage, because the two are allies.
        Assert.Equal(neck.GetMaxHealth(), neck.GetHealth());
    }

    [Fact]
    public void FiveSupplyChestsRingTheArenaEachWithOneFoodAndTakeNoDamage()
    {
        StartRun();
        Do("click CLAIM REWARD", "wait 1");
        var chests = UnityEngine.Host.SceneObjects().Select(g => g.GetComponent<Container>()).Where(c => c).ToList();
        Assert.Equal(5, chests.Count);
        foreach (var chest in chests)
        {
            // The height is replaced with the centre's height, so only the horizontal distance is
            // measured.
            float distance = Vector3.Distance(new Vector3(chest.transform.position.x, 40f, chest.transform.position.z), Centre);
            Assert.InRange(distance, 27f, 37f);
            var items = chest.GetInventory().GetAllItems();
            Assert.Single(items, i => i.m_shared.m_food > 0);
            // Every non-food item in a chest has a status effect on use.
            Assert.All(items.Where(i => i.m_shared.m_food <= 0), i => Assert.NotNull(i.m_shared.m_consumeStatusEffect));
            // Chests take no damage, and the count below confirms that none of the five was
            // destroyed.
            Assert.False(chest.GetComponent<WearNTear>().ApplyDamage(1000f));
        }
        Assert.Equal(5, UnityEngine.Host.SceneObjects().Count(g => g.GetComponent<Container>()));

        // The nearest chest is the one that the goto command is expected to reach.
        var food = chests.OrderBy(c => Vector3.Distance(c.transform.position, Viking.transform.position)).First()
            .GetInventory().GetAllItems().Single(i => i.m_shared.m_food > 0).m_shared.m_name;
        Do("goto piece_chest_wood", "interact", "click Take all");
        Assert.Contains(Viking.GetInventory().GetAllItems(), i => i.m_shared.m_name == food);
    }
}
