/*
 * Drives a normal new world to Eikthyr's Meadows altar and checks the altar trial from start to
 * end. It covers joining only near the altar and in the Meadows, the starter choice, and packs
 * tagged with the run's party around the altar. It also covers the timed offering that summons a
 * boss bound to that altar, the end of the run on death, and the removal of tagged creatures whose
 * party no player carries. Each test begins with OrdinaryWorld, and Join must come after it
 * because Join walks to the altar proxy before opening the trial menu.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace OdinsTrials.Tests;

public class AltarTests : Trial
{
    /// <summary>The game's own start: a new world with the default character, then to the altar.</summary>
    void OrdinaryWorld() => Do("click Start Game", "click New World", "click Start", "wait 3");

    /// <summary>
    /// Single throws unless exactly one offering bowl is loaded, so every test that reads Altar
    /// also requires the world to hold just that one altar.
    /// </summary>
    static OfferingBowl Altar => Object.FindObjectsByType<OfferingBowl>(FindObjectsSortMode.None).Single();
    /// <summary>
    /// Horizontal distance: both points are dropped to y 0, so height differences on slopes are
    /// ignored; for example (3, 10, 4) against the origin gives 5.
    /// </summary>
    static float Flat(Vector3 a, Vector3 b) => Vector3.Distance(new Vector3(a.x, 0, a.z), new Vector3(b.x, 0, b.z));
    /// <summary>
    /// Live creatures whose stored tag equals the party string. The null-conditional lets creatures
    /// with no data drop out rather than throw, and dead or destroyed ones never count.
    /// </summary>
    static Character[] Pack(string party) => Character.GetAllCharacters().Where(c => c && !c.IsDead() &&
        SurvivalPlugin.Data(c)?.GetString(TrialCreatures.Tag) == party).ToArray();

    void Join()
    {
        // The starter prompt is asserted before the claim, so Join fails at once if the trial was
        // refused.
        Assert.Contains("Choose your starting reward.", Do("goto LocationProxy", "key F8", "click Join altar trial", "wait 1"));
        Do("click CLAIM REWARD", "wait 1");
    }

    [Fact]
    public void AtEikthyrsAltarTheTrialDealsTheStarterAndPacksWhoseKillsGiveXp()
    {
        OrdinaryWorld();
        Assert.Equal(Heightmap.Biome.Meadows, Viking.GetCurrentBiome());
        // 60 metres is the join radius the refusal message names, so the default spawn must
        // already be inside it.
        Assert.True(Vector3.Distance(Viking.transform.position, Altar.transform.position) < 60f);
        Join();
        Assert.True(Mod.Active);
        Do("wait 3");
        Assert.NotEmpty(Pack(Mod.Party));
        Assert.All(Pack(Mod.Party), c =>
        {
            Assert.Contains(c.name.Replace("(Clone)", ""), new[] { "Greyling", "Neck", "Boar" });
            // Pack members must stand on a ring between 21 and 35.5 metres from the altar,
            // measured flat.
            Assert.InRange(Flat(c.transform.position, Altar.transform.position), 21f, 35.5f);
        });
        Fight("Greyling");
        // One Greyling kill, collected at the Bloodstone, must show 2 of the 3 XP needed.
        Assert.Contains("XP  2 / 3", Do("goto Bloodstone", "wait 1", "screen"));
    }

    [Fact]
    public void AfterTenMinutesTheOfferingSpawnsEikthyrForTheAltarAndItsKillClearsTheMeadows()
    {
        OrdinaryWorld();
        Join();
        // Ten minutes of play, less the last half minute, in one tick of the run clock.
        Mod.Session.Tick(570f);
        // After the 570 s jump, 12 more seconds bring the final-push warning, and 20 after that
        // the offering prompt.
        Assert.Contains("Final push. Eikthyr arrives in 20 seconds!", Do("wait 12"));
        Assert.Contains("Offer two deer trophies at Eikthyr's altar.", Do("wait 20"));
        // Two deer trophies from an earlier hunt.
        Viking.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("TrophyDeer"), 2);
        Assert.Contains("The ground shakes.", Do("goto LocationProxy", "interact TrophyDeer", "wait 2"));
        var boss = Character.GetAllCharacters().Single(c => c && c.name.StartsWith("Eikthyr"));
        // The boss stores the altar's ZDO id under BossAltar, which ties its spawn to this altar.
        Assert.Equal(Altar.GetComponentInParent<ZNetView>().GetZDO().m_uid, SurvivalPlugin.Data(boss).GetZDOID(TrialCreatures.BossAltar));
        // A boss worn down to its last hit.
        boss.SetHealth(1f);
        Assert.Contains("Eikthyr dies.", Do("goto Eikthyr", "attack"));
        Assert.Contains("BOSS REWARD", Do("screen"));
        Assert.Contains("Eikthyr defeated. Meadows complete!", Do("click CLAIM REWARD", "goto Bloodstone", "wait 1"));
    }

    [Fact]
    public void TheTrialIsRefusedAwayFromTheAltarOrTheMeadowsAndEndsOnDeath()
    {
        OrdinaryWorld();
        // Two refusals follow: too far from the altar, then outside the Meadows. Neither may start
        // the run or leave the menu open.
        Assert.Contains("Find Eikthyr's altar, then start within 60 metres of it.", Do("goto 120 120", "key F8", "click Join altar trial"));
        Assert.Contains("Stand outdoors near Eikthyr's Meadows altar.", Do("goto 1100 0", "wait 1", "key F8", "click Join altar trial"));
        Assert.False(Mod.Active);
        Assert.False(Menu.IsVisible());
        Do("goto 0 0", "wait 1");
        Join();
        var party = Mod.Party;
        Do("wait 3", "goto Greyling");
        // Standing at the pack until the player dies ends the run, after which none of the party's
        // creatures remain.
        Assert.Contains("Your run ended.", Do("wait 40"));
        Assert.False(Mod.Active);
        Assert.Empty(Pack(party));
    }

    [Fact]
    public void TrialCreaturesOfAPartyNoPlayerCarriesAreCleanedUp()
    {
        OrdinaryWorld();
        Do("goto LocationProxy");
        // A creature of an ended run, south of the altar where no deer wander in.
        var orphan = TrialCreatures.Spawn("a finished run", Altar.transform.position, Mathf.PI, 0, 0);
        // Spawn must not return ZDOID.None, which proves the orphan was created.
        Assert.NotEqual(ZDOID.None, orphan);
        // The orphan is still present after 40 s and gone after 60 s, so cleanup of a party no
        // player carries takes more than 40 seconds.
        Do("wait 40");
        Assert.NotNull(ZDOMan.instance.GetZDO(orphan));
        Do("wait 20");
        Assert.Null(ZDOMan.instance.GetZDO(orphan));
    }
}
