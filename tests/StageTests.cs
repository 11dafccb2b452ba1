/*
 * Follows a run from stage to stage: the boss is summoned when the roster is cleared, its death
 * opens a portal, the portal refuses while rewards are pending, travel builds the next arena, and
 * a trip that never arrives is rolled back. It also checks both ways a run ends at the last stage:
 * by skipping it, or by beating the Frozen King's three forms and picking up his last Bloodstone.
 * ClearRoster and Boss are shared helpers, and ClaimAll and ReachStage come from the base class.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace OdinsTrials.Tests;

public class StageTests : Trial
{
    /// <summary>Marks the roster killed before the first pack, so the boss comes next.</summary>
    string ClearRoster()
    {
        // State 3 counts an entry as killed, so two seconds later the boss arrives instead of a
        // pack.
        foreach (var entry in Mod.Session.Encounter.Entries) entry.State = 3;
        return Do("wait 2");
    }

    static Character Boss() => Character.GetAllCharacters().Single(c => c.IsBoss() && !c.IsDead());

    [Fact]
    public void TheClearedRosterSummonsTheBossWhoseDeathOpensThePortalToTheNextStage()
    {
        StartRun();
        Do("click CLAIM REWARD");
        Assert.Contains("Eikthyr enters the arena!", ClearRoster());
        var boss = Boss();
        // The boss spawns 32 units north of the arena centre. The height is dropped before
        // comparing.
        Assert.Equal(new Vector3(512f, 0f, 544f), Vector3.Scale(boss.transform.position, new Vector3(1, 0, 1)));

        boss.SetHealth(1);
        var death = Do("goto Eikthyr", "attack");
        Assert.Contains("Boss defeated! An extra reward is ready, separate from your level rewards.", death);
        Assert.Contains("Eikthyr defeated! Collect the trophy, then enter the Black Forest portal.", death);
        Assert.Contains("portal_wood: Black Forest [E] Enter next stage  (512.0, 490.0)", Do("where"));

        Do("goto 512 492");
        Assert.Contains("Black Forest\n[E] Enter next stage", Do("hover portal").Replace("\r", ""));
        // The portal refuses travel until every pending reward is claimed, and the stage number
        // stays 0.
        Assert.Contains("Choose your remaining rewards before entering the next stage.", Do("interact"));
        Assert.Equal(0, ArenaStage.Current);
        ClaimAll();
        Assert.Contains("Travelling to Black Forest.", Do("interact"));
        Assert.Contains("Black Forest - defeat the full enemy roster to summon The Elder.", Do("wait 3"));
        Assert.Contains("BlackForest, stage 1", Do("where"));
        Assert.Equal(SpawnPlan.Rosters[1].Sum(row => row[1]), Mod.Session.Encounter.Total);
        var arena = UnityEngine.Host.SceneObjects().Single(g => g.name.Contains("arena bounds"));
        Assert.Equal(new Vector3(2048f, 40f, 512f), arena.transform.position);
        // Each stage's arena is built at its own position, with trees that belong to its biome.
        Assert.Equal(16, arena.transform.Cast<Transform>().Count(t => t.name == "Black Forest fir"));
        Assert.Contains("The Elder enters the arena!", ClearRoster());
        Assert.Equal("gd_king(Clone)", Boss().name);
    }

    [Fact]
    public void SkipBiomeOpensThePortalAndATripThatNeverArrivesRollsBack()
    {
        StartRun();
        Do("click CLAIM REWARD", "key Escape");
        // Skipping the biome adds the stage's 15 remaining level rewards as pending.
        Assert.Contains("Biome skipped for testing. Added 15 remaining level rewards.", Do("click Skip biome"));
        Assert.Equal(15, Mod.Progress.Pending);
        ClaimAll();
        Assert.Contains("Travelling to Black Forest.", Do("goto portal"));
        Do("wait 1.5", "goto 512 512");
        // Stepping back from the portal mid-trip makes the travel fail to finish. After 20 seconds
        // the run returns to stage 0, and the portal can be used again.
        Assert.Contains("Portal travel did not complete. Try the portal again.", Do("wait 20"));
        Assert.Equal(0, ArenaStage.Current);
        Assert.Contains("Meadows, stage 0", Do("where"));
        Assert.Contains("Travelling to Black Forest.", Do("goto portal"));
        Assert.Contains("Black Forest - defeat", Do("wait 3"));
    }

    [Fact]
    public void SkippingTheLastStageEndsTheRunOnceItsRewardsAreTaken()
    {
        StartRun();
        Do("click CLAIM REWARD");
        ReachStage(7, false);
        Assert.Contains("DeepNorth, stage 7", Do("where"));
        Assert.Contains("Final biome skipped. Test run complete. Choose your remaining rewards.", Do("key Escape", "click Skip biome"));
        // The run stays active until the rewards left after the final skip are claimed.
        Assert.True(Mod.Active);
        Assert.Contains("Deep North survival complete!", ClaimAll());
        Assert.False(Mod.Active);
        var results = Do("screen");
        Assert.Contains("RUN RESULTS", results);
        Assert.Contains("Deep North", results);
    }

    [Fact]
    public void TheFrozenKingChangesFormTwiceAndHisFinalBloodstoneClearsTheRun()
    {
        StartRun();
        Do("click CLAIM REWARD");
        ReachStage(7, true);
        Assert.Contains("The Frozen King enters the arena!", ClearRoster());
        Viking.m_baseHP = 5000;
        Do("wait 1.1");
        // A larger health pool keeps the player alive through the three boss fights.
        Viking.SetHealth(5000);
        foreach (var phase in new[] { "FrozenKing_p2", "FrozenKing_p3" })
        {
            Boss().SetHealth(1);
            Assert.Contains("The Frozen King changes form. The battle continues!", Do("goto FrozenKing", "attack"));
            // Each time a form is defeated, the next form takes its place.
            Assert.Equal(phase + "(Clone)", Boss().name);
        }
        Boss().SetHealth(1);
        Assert.Contains("Boss defeated!", Do("goto FrozenKing", "attack"));
        Assert.DoesNotContain(Character.GetAllCharacters(), c => !c.IsPlayer());
        foreach (var trophy in new[] { "FrozenKingDrop", "CrownJewel" })
            Assert.Single(Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None), d => d.name.StartsWith(trophy)
                && Mathf.Abs(d.transform.position.x - 3584f) <= 40f && Mathf.Abs(d.transform.position.z - 2048f) <= 40f);
        Assert.Contains("Bloodstone essence", Do("where"));
        Assert.True(Mod.Active);
        // The final message may come from claiming the rewards or from picking up the Bloodstone,
        // so both outputs are searched together.
        Assert.Contains("The Frozen King defeated. Deep North complete!", ClaimAll() + Do("goto Bloodstone", "wait 1"));
        Assert.False(Mod.Active);
        Assert.Contains("RUN RESULTS", Do("screen"));
    }
}
