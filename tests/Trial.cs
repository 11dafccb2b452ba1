using System;
using System.IO;
using System.Linq;
using OdinsTrials;
using Play;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OdinsTrials.Tests;

/// <summary>
/// A started game in a fresh folder, driven by the start program's actions, as a player drives it.
/// </summary>
public abstract class Trial : IDisposable
{
    protected readonly string Folder = Path.Combine(Path.GetTempPath(), "odinstrials-" + Guid.NewGuid().ToString("N"));
    protected Driver Game;
    protected Trial() => Game = new Driver(Folder);
    protected string Do(params string[] actions) => string.Concat(actions.Select(Game.Run));
    protected static SurvivalPlugin Mod => SurvivalPlugin.Instance;
    protected static Player Viking => Player.m_localPlayer;
    protected static ItemDrop.ItemData Held(string prefab) =>
        Viking.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == prefab);

    /// <summary>Starts a Normal arena run and waits for the starter hand.</summary>
    protected void StartRun(params string[] options) =>
        Do(new[] { "click Start Trials", "wait 5" }.Concat(options).Concat(new[] { "click START", "wait 1" }).ToArray());

    /// <summary>Waits for the first creature to come and returns it.</summary>
    protected Character WaitForCreature()
    {
        for (int i = 0; i < 60 && !Character.GetAllCharacters().Any(c => c && !c.IsPlayer()); i++) Do("wait 1");
        return Character.GetAllCharacters().First(c => c && !c.IsPlayer());
    }

    /// <summary>Attacks the nearest creature until it dies, resting when out of stamina.</summary>
    protected string Fight(string name)
    {
        string said = Do("goto " + name);
        for (int i = 0; i < 20 && !said.Contains(" dies."); i++)
        {
            said = Do("attack");
            if (said.Contains("can't attack")) Do("wait 2", "goto " + name);
        }
        return said;
    }

    /// <summary>Takes every waiting reward: the first card, or the first gem or essence offered.</summary>
    protected string ClaimAll()
    {
        string said = "";
        for (int i = 0; i < 40 && Mod.Progress?.Pending > 0; i++)
            said += Do("screen").Contains("[Collect]") ? Do("click Gemstone", "click Collect", "wait .2") : Do("click CLAIM REWARD", "wait .2");
        return said;
    }

    /// <summary>
    /// Skips and travels stage by stage. The stay in each arena outlasts the arrival guard; the odd
    /// frame shifts the physics steps, so the two callers land on the Plains from the heights both ways.
    /// </summary>
    protected void ReachStage(int stage, bool oddFrame)
    {
        while (ArenaStage.Current < stage)
        {
            Mod.Session.SkipBoss();
            ClaimAll();
            Assert.Contains("Travelling to " + ArenaStage.NextName, Do("goto portal"));
            Do("wait 6", oddFrame ? "wait .05" : "");
            Assert.False(Viking.IsDead());
            Assert.Equal(Viking.GetMaxHealth(), Viking.GetHealth());
            Assert.Equal(ArenaStage.Current == 3 || ArenaStage.Current == 7, (bool)Viking.GetSEMan().GetStatusEffect("Potion_MeadFrostResist".GetStableHashCode()));
        }
    }

    public void Dispose()
    {
        UnityEngine.Host.Reset();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
