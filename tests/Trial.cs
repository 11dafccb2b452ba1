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

    /// <summary>Starts a Normal arena run and waits for the starter hand.</summary>
    protected void StartRun(params string[] options) =>
        Do(new[] { "click Start Trials", "wait 5" }.Concat(options).Concat(new[] { "click START", "wait 1" }).ToArray());

    /// <summary>Claims the starter card whose name holds the text.</summary>
    protected void Claim(string card) => Do("click " + card, "click CLAIM REWARD", "wait 1");

    public void Dispose()
    {
        UnityEngine.Host.Reset();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
