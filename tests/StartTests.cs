/*
 * Checks startup: that the plugin is loaded, its config file is written with default values, every
 * Harmony patch class it declares is applied, and the title screen offers Start Trials with no
 * Continue Trials while no save exists.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace OdinsTrials.Tests;

public class StartTests : Trial
{
    [Fact]
    public void TheLoaderCreatesThePluginWithItsConfigAndEveryPatch()
    {
        Assert.True(Mod);
        var config = File.ReadAllText(Path.Combine(Folder, "BepInEx", "config", "com.fenrovan.odinstrials.cfg"));
        Assert.Contains("Open trial = F8", config);
        Assert.Contains("World ID = 0", config);
        // Collects every type that supplies a prefix, postfix, transpiler or finalizer under the
        // plugin's Harmony ID.
        var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(info => info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
            .Where(patch => patch.owner == "com.fenrovan.odinstrials").Select(patch => patch.PatchMethod.DeclaringType).ToHashSet();
        var declared = typeof(SurvivalPlugin).Assembly.GetTypes().Where(t => t.GetCustomAttributes<HarmonyPatch>().Any()).ToList();
        Assert.True(declared.Count > 100);
        // Every type with a HarmonyPatch attribute must appear among the applied patches, so no
        // patch class is left unapplied.
        Assert.DoesNotContain(declared, t => !applied.Contains(t));
    }

    [Fact]
    public void TheTitleShowsStartTrialsBesideTheGamesStart()
    {
        var title = Do("screen");
        Assert.Contains("[Start Game]\n[Start Trials]", title.Replace("\r", ""));
        Assert.DoesNotContain("Continue Trials", title);
    }
}
