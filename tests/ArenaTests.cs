/*
 * Checks the dedicated Trials world. Start Trials creates a fresh world and character, lands the
 * player on the arena floor and holds the challenge picker until START. The chosen mode and spawn
 * speed are stored per world UID in the character's custom data. Further tests cover the
 * confirmation before a saved run is replaced, and the flattened floor blended back into generated
 * terrain at its rim, with trees, locations, grass and natural spawns kept off it. The last test
 * covers late-stage decoration that must be rebuilt without duplicates or colliders.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace OdinsTrials.Tests;

public class ArenaTests : Trial
{
    /// <summary>
    /// Returns NaN when no ground height is available, so an unloaded point fails every equality
    /// check instead of passing as zero.
    /// </summary>
    static float Ground(float x, float z) => ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0, z), out float h) ? h : float.NaN;
    static IEnumerable<Transform> Named(string name) =>
        UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(t => t.name == name);
    /// <summary>
    /// Objects of that name within 82 units by ArenaStage.ArenaDistance, the band the clearing
    /// checks search.
    /// </summary>
    static IEnumerable<Transform> NearArena(string name) => Named(name).Where(t => ArenaStage.ArenaDistance(t.position) < 82f);

    [Fact]
    public void StartTrialsMakesTheWorldLandsThePlayerAndStartsTheChosenRun()
    {
        Do("click Start Trials", "wait 5");
        Assert.Contains("Meadows, stage 0, on the ground", Do("where"));
        // The landing point is 15 units south of the floor centre at 512, 512, at the floor height
        // 40 that the flatness test confirms.
        Assert.True(Vector3.Distance(new Vector3(512, 40, 497), Viking.transform.position) < .1f);

        var world = ZNet.instance.GetWorld();
        // World and character file names carry random hex suffixes of ten and twelve digits, and
        // the character's display name reuses the last six.
        Assert.Matches("^OdinsTrials_[0-9a-f]{10}$", world.m_name);
        Assert.Contains("seed=OTMeadow1", File.ReadAllText(Path.Combine(Folder, "saves", "worlds_local", world.m_name + ".fwl")));
        string character = global::Game.instance.GetPlayerProfile().GetFilename();
        Assert.Matches("^odinstrial_[0-9a-f]{12}$", character);
        Assert.Contains("name=Trial " + character.Substring(character.Length - 6),
            File.ReadAllText(Path.Combine(Folder, "saves", "characters_local", character + ".fch")));

        // The picker holds the menu open until START.
        Assert.Contains("CHOOSE YOUR CHALLENGE", Do("key Escape", "screen"));
        Assert.False(Mod.Active);
        Do("click Hard", "click spawn speed");
        Assert.Contains("Choose your starting reward. Collect red Bloodstones for XP.", Do("click START"));
        var screen = Do("wait 2", "screen").Replace("\r", "").Split('\n').ToList();

        long uid = ZNet.instance.GetWorldUID();
        // Mode and spawn speed are keyed by the world UID, so a choice applies to that world only;
        // the ×2 speed is stored as "2".
        Assert.Equal("Hard", Viking.m_customData["OdinsTrials.Mode." + uid]);
        Assert.Equal("2", Viking.m_customData["OdinsTrials.SpawnSpeed." + uid]);
        Assert.True(Mod.Active && Mod.Progress.HardMode && Mod.Progress.FastSpawns);
        Assert.Contains("MEADOWS • HARD • ×2", screen);
        // The first-reward cards are the lines between the FIRST REWARD title and the REROLL
        // button, and exactly three bracketed buttons must sit there.
        int title = screen.IndexOf("FIRST REWARD"), reroll = screen.FindIndex(l => l.StartsWith("[REROLL"));
        Assert.True(title >= 0 && reroll > title);
        Assert.Equal(3, screen.Skip(title).Take(reroll - title).Count(l => l.StartsWith("[")));
    }

    [Fact]
    public void ASavedRunIsReplacedOnlyAfterTheNewTrialsIsConfirmed()
    {
        StartRun();
        // Save Run then Logout leaves one world file plus the slot id that the next Start Trials
        // asks about.
        Do("click CLAIM REWARD", "key Escape", "click Save Run", "click Logout", "wait 1");
        string worlds = Path.Combine(Folder, "saves", "worlds_local"), slot = Path.Combine(Folder, "saves", "OdinsTrials", "slot.id");
        string saved = File.ReadAllText(slot);

        Assert.Contains("Start new Trials?", Do("click Start Trials", "screen"));
        // Answering No must leave the slot id, the saved run and the single world file unchanged,
        // with no player loaded at the main menu.
        Assert.Contains("[Continue Trials]", Do("click No", "wait 1", "screen"));
        Assert.DoesNotContain("Start new Trials?", Do("screen"));
        Assert.Equal(saved, File.ReadAllText(slot));
        Assert.True(RunSaveStore.HasRun);
        Assert.Single(Directory.GetFiles(worlds));
        Assert.False(Viking);

        // Yes discards the saved run, and a second world file appears next to the first.
        Do("click Start Trials", "click Yes", "wait 5");
        Assert.False(RunSaveStore.HasRun);
        Assert.Equal(2, Directory.GetFiles(worlds).Length);
        Assert.Contains("CHOOSE YOUR CHALLENGE", Do("screen"));
    }

    [Fact]
    public void TheArenaFloorIsFlatAndKeepsTheWildOutWhileTheWorldBeyondIsUntouched()
    {
        StartRun();
        // 21 seconds covers the 20-second natural spawn interval checked below.
        Do("click CLAIM REWARD", "wait 21");
        var native = WorldGenerator.instance;
        // Points at the centre and about 65 to 68 units out, such as (463, 465), all sit at the
        // floor height 40.
        foreach (var (x, z) in new[] { (512f, 512f), (463f, 465f), (561f, 470f) }) Assert.Equal(40f, Ground(x, z), 3);
        // 56 units out the height is halfway between floor and native terrain; for example, native
        // 50 must give 45. At 64 units the native height is back.
        Assert.Equal((40f + native.GetHeight(568, 512)) / 2, Ground(568, 512), 2);
        Assert.Equal(native.GetHeight(576, 512), Ground(576, 512), 3);
        Assert.Empty(NearArena("FirTree(Clone)"));
        Assert.Empty(NearArena("LocationProxy(Clone)"));
        Assert.Empty(NearArena("Grass patch"));
        // The natural spawner's deer, due every 20 seconds, never came.
        Assert.DoesNotContain(Character.GetAllCharacters(), c => c.name.StartsWith("Deer"));

        // Far from the floor the world fills in as usual.
        Do("goto 800 512", "wait 1");
        Assert.Contains(Named("FirTree(Clone)"), t => Mathf.Abs(t.position.x - 800) < 100f);
        Assert.Contains(Named("Grass patch"), t => Mathf.Abs(t.position.x - 800) < 30f);
    }

    [Theory]
    [InlineData(5, "Arena mist banks", "Mistlands border")]
    [InlineData(6, "Arena ash embers", "Ashlands border")]
    public void LateArenasBuildOneSetOfDecorationOnEveryRebuild(int stage, string group, string border)
    {
        var errors = new List<string>();
        var log = UnityEngine.Host.Log;
        // Host.Log is redirected into errors for the test and restored in finally. Any logged
        // error then fails the last assertion, without the hook leaking into later tests.
        UnityEngine.Host.Log = errors.Add;
        try
        {
            StartRun();
            Do("click CLAIM REWARD");
            ReachStage(stage, false);
            // The landing check rebuilds the walls' altars every quarter second.
            Do("wait 1");
            // After repeated rebuilds exactly one bounds root must exist, and it must sit at the
            // floor centre.
            var root = Assert.Single(Named("Odin's Trials - 100m arena bounds")).transform;
            Assert.Equal(ArenaFloor.Center, root.position);
            var children = root.Cast<Transform>().ToList();
            Assert.Single(children, c => c.name == "Batched arena stone");
            var altars = Assert.Single(children, c => c.name == "Arena altars");
            Assert.Single(children, c => c.name == group);
            var ring = children.Where(c => c.name == border).ToList();
            // Sixteen border pieces ring the arena, and no collider may sit under them or under
            // the altars.
            Assert.Equal(16, ring.Count);
            Assert.DoesNotContain(root.GetComponentsInChildren<Collider>(), c => c.transform.IsChildOf(altars) || ring.Any(r => c.transform.IsChildOf(r)));

            var centre = ArenaFloor.Center;
            // The centre reports the stage's biome yet has no lava and is not in mist.
            Assert.Equal(stage == 5 ? Heightmap.Biome.Mistlands : Heightmap.Biome.AshLands, Heightmap.FindBiome(centre));
            Assert.Equal(0f, Heightmap.GetLava(centre));
            Assert.False(ParticleMist.IsInMist(centre));
            Assert.Empty(errors);
        }
        finally { UnityEngine.Host.Log = log; }
    }
}
