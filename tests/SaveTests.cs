/*
 * Checks that a run survives a manual save, a save on quit, the minute autosave, logout and a
 * damaged active save file. Restart quits the driver and starts a new one on the same folder, and
 * can damage a named save file first. State gathers what the player sees into one sorted text, so
 * a run before a restart can be compared with the restored one. Generation reads the newest save
 * record, so each save shows up as an increase.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Play;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace OdinsTrials.Tests;

public class SaveTests : Trial
{
    string SaveFolder => Path.Combine(Folder, "saves", "OdinsTrials");
    /// <summary>
    /// Every save raises the generation of the newest record by one, so the tests count saves
    /// through it.
    /// </summary>
    static long Generation => RunSaveStore.Latest().Generation;

    /// <summary>Starts a run and claims the first starter card.</summary>
    void Begin() { StartRun(); Do("click CLAIM REWARD", "wait 1"); }

    /// <summary>Closes the program and starts it again in the same folder.</summary>
    void Restart(string damaged = null)
    {
        Do("quit");
        Assert.True(Game.Quit);
        // Overwrites the named save file with a fixed JSON text, so loading it fails its check.
        if (damaged != null) File.WriteAllText(Path.Combine(SaveFolder, damaged), "{\"Sha256\":\"\",\"Payload\":\"{}\"}");
        Game = new Driver(Folder);
    }

    /// <summary>What the player sees of the run and the arena, and the run's own counters.</summary>
    string State() => string.Join("\n", $"level {Mod.Progress.Level} xp {Mod.Progress.Xp} credited {Mod.CreditedXp} seconds {Mod.Seconds}",
        $"health {Viking.GetHealth():0.00} stamina {Viking.GetStamina():0.00}", "foods " + string.Join(", ", Viking.GetFoods().Select(f => f.m_name)),
        // What is where, less the player's height and distances: a restore sets the player just above the floor.
        Do("inventory"), Do("creatures"), string.Join("\n", Regex.Replace(Do("where"), @", [\d.]+, |(?m)^ +[\d.]+ m ", ", ").Split('\n').OrderBy(line => line)),
        string.Join("\n", Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Select(c => c.transform.position + ": " +
            string.Join(", ", c.GetInventory().GetAllItems().Select(i => i.m_shared.m_name + " x" + i.m_stack))).OrderBy(line => line)));

    [Fact]
    public void SaveRunAndQuitKeepTheRunThatContinueTrialsRestores()
    {
        Begin();
        var weapon = Viking.GetInventory().GetAllItems().First(i => i.m_customData.ContainsKey("OdinsTrials.Weapon"));
        Do("use " + weapon.m_dropPrefab.name, "goto piece_chest_wood", "interact", "click Take all", "key Escape");
        var food = Viking.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable);
        if (food != null) Do("use " + food.m_dropPrefab.name);
        // After twelve seconds at least one creature has spawned to fight.
        Do("wait 12");
        var creature = Character.GetAllCharacters().First(c => c && !c.IsPlayer()).name.Replace("(Clone)", "");
        Fight(creature);
        // Away from its Bloodstone, which stays on the ground.
        Do("goto 512 497", "wait 2");
        long generation = Generation;
        Assert.Contains("Run saved.", Do("key Escape", "click Save Run"));
        // A manual save adds exactly one generation.
        Assert.Equal(generation + 1, Generation);
        // The quit saves the run as it is two seconds later.
        Do("key Escape", "wait 2", "key Escape");
        var saved = State();
        int level = Mod.Progress.Level;
        Assert.True(weapon.m_equipped);
        Assert.Contains("Bloodstone", saved);
        Restart();

        Assert.Contains("[Start Trials]\n[Continue Trials]", Do("screen").Replace("\r", ""));
        var tooltip = Do("hover Continue Trials");
        Assert.Contains("Meadows · Normal", tooltip);
        Assert.Contains($"Level {level} · ", tooltip);
        Assert.Contains("% cleared\nSaved ", tooltip.Replace("\r", ""));
        Do("click Continue Trials", "wait 3");
        // Paused at the menu until the player resumes.
        Assert.Contains("[Resume Trials]", Do("wait 2", "screen"));
        // The restored run must match the snapshot exactly: counters, vitals, foods, inventory,
        // creatures, objects and chest contents.
        Assert.Equal(saved, State());
        int seconds = Mod.Seconds;
        Do("click Resume Trials", "wait 2");
        Assert.False(Menu.IsVisible());
        // The timer is paused while the menu is open and runs again after Resume.
        Assert.True(Mod.Seconds > seconds);
    }

    [Fact]
    public void AnAutosaveEveryMinuteAndLogoutKeepTheRun()
    {
        Begin();
        long generation = Generation;
        Do("wait 55");
        // No autosave before a minute has passed. The next seven seconds bring one.
        Assert.Equal(generation, Generation);
        Do("wait 7");
        Assert.Equal(generation + 1, Generation);
        Assert.Contains("Run saved.", Do("key Escape", "click Logout", "wait 1"));
        Assert.Null(Viking);
        Assert.Contains("[Continue Trials]", Do("screen"));
        Do("click Continue Trials", "wait 3");
        // The continued run still has about the 62 seconds played before logout.
        Assert.InRange(Mod.Seconds, 61, 63);
    }

    [Fact]
    public void ADamagedSaveFallsBackToTheNewestBackup()
    {
        Begin();
        Do("key Escape", "click Save Run");
        int seconds = Mod.Seconds;
        Do("key Escape", "wait 3");
        // The quit save rewrote active.run, which is damaged before the restart.
        Restart("active.run");
        Assert.Contains("Run restored from an automatic backup.", Do("click Continue Trials", "wait 3"));
        // The restored time is the time at the manual save, not the later time at the quit.
        Assert.Equal(seconds, Mod.Seconds);
        Assert.True(File.Exists(Path.Combine(SaveFolder, "backup-2.run")));
    }
}
