/*
 * Covers the run's pause menu and its endings. End Survival shows a results table, and Replay
 * starts a new party with a fresh starter hand. F8 opens the menu only when no other window is
 * open. A lethal hit ends the run with its own message, and teleporting away ends it while
 * stage-portal travel keeps it going.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace OdinsTrials.Tests;

public class MenuTests : Trial
{
    [Fact]
    public void EndSurvivalShowsTheResultsAndReplayStartsANewRun()
    {
        StartRun();
        Do("click CLAIM REWARD", "wait 1");
        string run = Mod.Party;
        var menu = Do("key Escape", "screen");
        // The pause menu lists its buttons in this order, including the test-only biome skip.
        Assert.Contains("[Continue]\n[End Survival]\n[Skip biome (+15 levels) [TEST]]\n[Save Run]\n[Logout]", menu.Replace("\r", ""));

        Assert.Contains("You ended Survival.", Do("click End Survival"));
        Assert.False(Mod.Active);
        var results = Do("wait 1", "screen");
        Assert.Contains("RUN RESULTS", results);
        Assert.Contains("RUN ENDED", results);
        Assert.Contains("BIOME  MOBS  TIME  RESULT", results);
        // A results row gives biome, kills against total, mm:ss time and outcome; ending at once
        // gives 0 kills and under ten seconds.
        Assert.Matches(new Regex(@"^Meadows  0/\d+  00:0\d  Ended\r?$", RegexOptions.Multiline), results);
        Assert.DoesNotContain("RUN RESULTS", Do("click CLOSE", "screen"));
        Assert.False(Menu.IsVisible());

        Assert.Contains("[Replay arena]\n[Save]", Do("key Escape", "screen").Replace("\r", ""));
        Assert.Contains("Choose your starting reward.", Do("click Replay arena", "wait 1"));
        Assert.True(Mod.Active && Mod.Progress.Starter);
        // Replay makes a new party string and a three-card starter hand.
        Assert.NotEqual(run, Mod.Party);
        Assert.Equal(3, Mod.Progress.Choices.Length);
        Assert.Contains("FIRST REWARD", Do("screen"));
    }

    [Fact]
    public void TheTrialKeyOpensThePauseMenuOnlyWhenNoOtherWindowIsOpen()
    {
        StartRun();
        Do("click CLAIM REWARD", "wait 1");
        Assert.Contains("[End Survival]", Do("key F8", "screen"));
        Assert.DoesNotContain("[End Survival]", Do("key Escape", "screen"));
        // With the inventory open, F8 leaves it open and shows no pause menu.
        Do("key Tab", "key F8");
        Assert.True(InventoryGui.IsVisible());
        Assert.False(Menu.IsVisible());
    }

    [Fact]
    public void ALethalHitEndsTheRunAndTheResultsFollow()
    {
        StartRun();
        Do("click CLAIM REWARD");
        var creature = WaitForCreature();
        Do("goto " + creature.name.Replace("(Clone)", ""));
        string seen = "";
        // Polls for up to 60 s and keeps every message, so the death notice is found whenever it
        // appeared.
        for (int i = 0; i < 60 && !Viking.IsDead(); i++) seen += Do("wait 1");
        Assert.True(Viking.IsDead());
        Assert.Contains("Your run ended.", seen);
        // A death reports its own message, never the voluntary-end one.
        Assert.DoesNotContain("You ended Survival.", seen);
        Assert.False(Mod.Active);
        Assert.Matches(new Regex(@"^Meadows  0/\d+  \d\d:\d\d  Ended\r?$", RegexOptions.Multiline), Do("screen"));
    }

    [Fact]
    public void TeleportingAwayEndsTheRunButStagePortalTravelDoesNot()
    {
        StartRun();
        // Skipping the biome and claiming every reward leads to the wood portal, which moves the
        // run to stage 1 while it stays active.
        Do("click CLAIM REWARD", "wait 1", "key Escape", "click Skip biome");
        ClaimAll();
        Do("goto portal_wood", "wait 3");
        Assert.True(Mod.Active);
        Assert.Equal(1, Mod.Progress.BiomeStage);

        // A direct teleport elsewhere counts as leaving, so the run ends.
        Viking.TeleportTo(new Vector3(100, 40, 100), Quaternion.identity, true);
        Assert.Contains("You ended Survival.", Do("wait 1"));
        Assert.False(Mod.Active);
        Assert.Contains("RUN RESULTS", Do("screen"));
    }
}
