// Stand-in for the game's content and scenes. The items, creatures, pieces and effects are plain
// placeholder data for the names the plug-in uses: stats grow with a tier (0 Meadows ... 7 Deep North),
// icons are blank 64x64 images, meshes are boxes. Boot builds the title scene and the world scene.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ItemType = ItemDrop.ItemData.ItemType;
using SkillType = Skills.SkillType;

/// <summary>
/// Builds the game's content from the text tables into static lists of items, of all prefabs and of
/// status effects, deriving each stat from an entry's tier; a flag makes every call after the first
/// to Load return at once. Items are made before creatures and pieces, because Find looks up
/// earlier prefabs by name and First throws when a name is absent. TitleScene and GameScene each
/// unload the current scene and then build their interface through Part, which sets a component's
/// fields while its object is still inactive and only then activates it. GameScene hands the lists
/// that Load filled to ZNetScene and ObjectDB, so Load must run first for a world to hold any
/// content. Grid builds the shared item cell and tooltip on its first call and reuses them for
/// every later grid.
/// </summary>
public static class Boot
{
    // Weapons by family: skill, item type, damage kind and base damage, then name:tier.
    static readonly string[] Weapons =
    {
        "Swords OneHandedWeapon slash 18|SwordBronze:1 SwordIron:2 SwordSilver:3 SwordBlackmetal:4 SwordMistwalker:5 SwordNiedhogg:6 SwordNiedhoggBlood:6 SwordNiedhoggLightning:6 SwordNiedhoggNature:6 SwordGold:7 SwordGold_BloodLightning:7 SwordGold_FrostFire:7 draugr_sword:2 skeleton_sword_meadows:0 GoblinSword:4",
        "Clubs OneHandedWeapon blunt 16|Club:0 MaceBronze:1 MaceIron:2 MaceSilver:3 MaceNeedle:4 MaceEldner:6 MaceEldnerBlood:6 MaceEldnerLightning:6 MaceEldnerNature:6 MaceGold:7 MaceGold_BloodLightning:7 MaceGold_FrostFire:7",
        "Axes OneHandedWeapon slash 16|AxeFlint:0 AxeEarly:0 AxeIron:2 AxeBlackMetal:4 AxeJotunBane:5 AxeBerzerkr:6 AxeBerzerkrBlood:6 AxeBerzerkrLightning:6 AxeBerzerkrNature:6 AxeGold:7 AxeGold_BloodLightning:7 AxeGold_FrostFire:7",
        "Spears OneHandedWeapon pierce 16|SpearFlint:0 SpearBronze:1 SpearElderbark:2 SpearWolfFang:3 SpearCarapace:5 SpearSplitner:6 SpearSplitner_Blood:6 SpearSplitner_Lightning:6 SpearSplitner_Nature:6 SpearGold:7 SpearGold_BloodLightning:7 SpearGold_FrostFire:7 GoblinSpear:4",
        "Polearms TwoHandedWeapon pierce 22|AtgeirBronze:1 AtgeirIron:2 AtgeirBlackmetal:4 AtgeirHimminAfl:5 AtgeirGold:7 AtgeirGold_BloodLightning:7 AtgeirGold_FrostFire:7",
        "Knives OneHandedWeapon slash 10|KnifeFlint:0 KnifeCopper:1 KnifeChitin:2 KnifeSilver:3 KnifeBlackMetal:4 KnifeSkollAndHati:5 KnifeGold:7 KnifeGold_BloodLightning:7 KnifeGold_FrostFire:7",
        "Bows Bow pierce 14|Bow:0 BowFineWood:1 BowHuntsman:2 BowDraugrFang:3 BowSpineSnap:5 BowAshlands:6 BowAshlandsBlood:6 BowAshlandsStorm:6 BowAshlandsRoot:6 BowGold:7 BowGold_BloodLightning:7 BowGold_FrostFire:7 draugr_bow:2 skeleton_bow:0",
        "Unarmed TwoHandedWeapon slash 14|FistBjornClaw:1 FistFenrirClaw:3 FistBjornUndeadClaw:5 FistGold:7 FistGold_BloodLightning:7 FistGold_FrostFire:7",
    };
    const string Shields = "ShieldWood:0 ShieldWoodTower:0 ShieldBronzeBuckler:1 ShieldIronBuckler:2 ShieldSilver:3 ShieldBlackmetal:4 ShieldCarapaceBuckler:5 ShieldFlametal:6 ShieldGoldBuckler:7";
    // Armour sets: set name, tier, heavy (slows), then the pieces.
    static readonly string[] Sets =
    {
        "Rags 0 0 ArmorRagsChest ArmorRagsLegs", "Leather 1 0 HelmetLeather ArmorLeatherChest ArmorLeatherLegs",
        "Troll 1 0 HelmetTrollLeather ArmorTrollLeatherChest ArmorTrollLeatherLegs", "Bronze 1 1 HelmetBronze ArmorBronzeChest ArmorBronzeLegs",
        "Root 2 0 HelmetRoot ArmorRootChest ArmorRootLegs", "Berserker 2 0 HelmetBerserkerHood ArmorBerserkerChest ArmorBerserkerLegs",
        "Iron 2 1 HelmetIron ArmorIronChest ArmorIronLegs", "Fenring 3 0 HelmetFenring ArmorFenringChest ArmorFenringLegs",
        "Wolf 3 1 HelmetDrake ArmorWolfChest ArmorWolfLegs", "Lox 4 0 HelmetLox ArmorLoxChest ArmorLoxLegs",
        "Undead 4 0 HelmetBerserkerUndead ArmorBerserkerUndeadChest ArmorBerserkerUndeadLegs", "Padded 4 1 HelmetPadded ArmorPaddedCuirass ArmorPaddedGreaves",
        "Mage 5 0 HelmetMage ArmorMageChest ArmorMageLegs", "Carapace 5 1 HelmetCarapace ArmorCarapaceChest ArmorCarapaceLegs",
        "Embla 6 0 HelmetMage_Ashlands ArmorMageChest_Ashlands ArmorMageLegs_Ashlands", "Ask 6 0 HelmetAshlandsMediumHood ArmorAshlandsMediumChest ArmorAshlandsMediumlegs",
        "Flametal 6 1 HelmetFlametal ArmorFlametalChest ArmorFlametalLegs", "Caller 7 0 HelmetDNMage ArmorDeepNorthMageChest ArmorDeepNorthMagelegs",
        "Vanguard 7 0 HelmetDNMediumHood ArmorDeepNorthMediumChest ArmorDeepNorthMediumlegs", "Protector 7 1 HelmetDNHeavy ArmorDeepNorthHeavyChest ArmorDeepNorthHeavylegs",
    };
    const string Capes = "CapeDeerHide:0 CapeTrollHide:1 CapeWolf:3 CapeLox:4 CapeLinen:4 CapeFeather:5 CapeAsh:6 CapeDeepNorth:7";
    const string Arrows = "ArrowWood:0 ArrowFire:1 ArrowIron:2 ArrowFrost:3 ArrowNeedle:4 ArrowCarapace:5 ArrowCharred:6 ArrowBloodGold:7";
    // Foods by tier: those that give more health, then those that give more stamina.
    static readonly string[] Foods =
    {
        "CookedMeat CookedDeerMeat NeckTailGrilled Mushroom|Honey Raspberry", "DeerStew MinceMeatSauce BoarJerky|CarrotSoup QueensJam",
        "Sausages BlackSoup|TurnipStew ShocklateSmoothie", "WolfMeatSkewer WolfJerky|Eyescream OnionSoup", "SerpentStew LoxPie FishWraps|BloodPudding Bread",
        "MisthareSupreme HoneyGlazedChicken MeatPlatter|FishAndBread MushroomOmelette Salad", "PiquantPie MashedMeat FierySvinstew|RoastedCrustPie ScorchingMedley SpicyMarmalade",
        "MooseKebab SealSoup SmokedMooseMeat|Pancakes OatmealLingonberryJam Lingondricka",
    };
    // Meads: name, effect, seconds, health per second, stamina regeneration factor.
    static readonly string[] Meads =
    {
        "MeadHealthMinor Minor healing 10 3 1", "MeadHealthMedium Healing 10 5 1", "MeadHealthMajor Major healing 10 8 1", "MeadHealthLingering Lingering healing 60 1 1",
        "MeadStaminaMinor Minor stamina 60 0 2", "MeadStaminaMedium Stamina 60 0 3", "MeadStaminaLingering Lingering stamina 300 0 1.5",
        "MeadPoisonResist Poison resistance 600 0 1", "MeadFrostResist Frost resistance 600 0 1", "BarleyWine Fire resistance 600 0 1",
        "MeadHasty Tailwind 300 0 1", "MeadBzerker Berserk 60 0 1",
    };
    const string Materials = "Coins GemstoneRed GemstoneBlue GemstoneGreen OrbThunderBlood OrbFrostFire AxeHead1 AxeHead2";
    const string Trophies = "TrophyDeer TrophyEikthyr TrophyTheElder TrophyBonemass TrophyDragonQueen TrophyGoblinKing TrophySeekerQueen TrophyFader FrozenKingDrop CrownJewel";
    // Creatures by tier and faction.
    static readonly string[] Creatures =
    {
        "0 AnimalsVeg Neck Boar Deer", "0 ForestMonsters Greyling", "0 Undead Skeleton Skeleton_NoArcher",
        "1 ForestMonsters Greydwarf Greydwarf_Shaman Greydwarf_Elite Troll", "2 Undead Draugr Blob Draugr_Elite Wraith Abomination",
        "3 MountainMonsters Wolf Hatchling Fenring StoneGolem Fenring_Cultist Ulv", "4 PlainsMonsters Goblin Deathsquito GoblinShaman GoblinBrute Lox",
        "5 MistlandsMonsters Seeker Tick SeekerBrute Gjall", "6 Undead Charred_Twitcher Charred_Melee Charred_Archer Charred_Mage Asksvin Morgen_NonSleeping FallenValkyrie Volture",
        "7 MountainMonsters Greydwarf_Frozen Greydwarf_Shaman_Frozen BlobFrost JotunWarrior TrollFrost Unbjorn Elaking Moose ElakingMole Barka JotunWitch",
    };
    const string Bosses = "Eikthyr:0 gd_king:1 Bonemass:2 Dragon:3 GoblinKing:4 SeekerQueen:5 Fader:6 FrozenKing:7 FrozenKing_p2:7 FrozenKing_p3:7";
    static readonly Dictionary<string, string> BossDrops = new Dictionary<string, string>
    {
        ["Eikthyr"] = "TrophyEikthyr", ["gd_king"] = "TrophyTheElder", ["Bonemass"] = "TrophyBonemass", ["Dragon"] = "TrophyDragonQueen",
        ["GoblinKing"] = "TrophyGoblinKing", ["SeekerQueen"] = "TrophySeekerQueen", ["Fader"] = "TrophyFader", ["FrozenKing_p3"] = "FrozenKingDrop CrownJewel", ["Deer"] = "TrophyDeer Coins",
    };
    static readonly Dictionary<string, string> RandomWeapons = new Dictionary<string, string>
    {
        ["Draugr"] = "draugr_sword draugr_bow", ["Draugr_Elite"] = "draugr_sword", ["Skeleton"] = "skeleton_bow skeleton_sword_meadows",
        ["Skeleton_NoArcher"] = "skeleton_bow skeleton_sword_meadows", ["Goblin"] = "GoblinSpear GoblinSword",
    };

    static readonly List<GameObject> items = new List<GameObject>(), prefabs = new List<GameObject>();
    static readonly List<StatusEffect> effects = new List<StatusEffect>();
    static Texture2D blank;
    static readonly Material stone = new Material { name = "stone" }, wood = new Material { name = "wood" };

    static IEnumerable<(string name, int tier)> Tiered(string list) => list.Split(' ').Select(e => (e.Split(':')[0], int.Parse(e.Split(':')[1])));
    static string Title(string name) => string.Concat(name.Replace('_', ' ').Select((c, i) => i > 0 && char.IsUpper(c) && name[i - 1] != '_' ? " " + char.ToLower(c) : c.ToString()));
    static Sprite Icon() => Sprite.Create(blank, new Rect(0, 0, 64, 64), new Vector2(.5f, .5f));

    static GameObject Asset(string name, params Type[] components)
    {
        var go = Host.Asset(new GameObject(name));
        foreach (var type in components) go.AddComponent(type);
        prefabs.Add(go);
        return go;
    }

    static GameObject Item(string name, ItemType type, Action<ItemDrop.ItemData.SharedData> setup = null)
    {
        var go = Asset(name, typeof(ZNetView), typeof(ItemDrop));
        Model(go.transform, "model", Vector3.one * .4f, Vector3.up * .2f, stone);
        var data = go.GetComponent<ItemDrop>().m_itemData;
        var s = data.m_shared;
        s.m_name = Title(name); s.m_itemType = type; s.m_icons = new[] { Icon() }; s.m_attack = null;
        setup?.Invoke(s);
        data.m_durability = data.GetMaxDurability();
        items.Add(go);
        return go;
    }

    static HitData.DamageTypes Damage(string kind, float amount)
    {
        var d = new HitData.DamageTypes();
        if (kind == "slash") d.m_slash = amount; else if (kind == "blunt") d.m_blunt = amount; else d.m_pierce = amount;
        return d;
    }

    static StatusEffect Effect(string name, string title, float ttl, float healthPerSecond = 0, float staminaRegen = 1)
    {
        var effect = ScriptableObject.CreateInstance<StatusEffect>();
        effect.name = name; effect.m_name = title; effect.m_ttl = ttl; effect.m_icon = Icon();
        effect.m_healthPerSecond = healthPerSecond; effect.m_staminaRegenMultiplier = staminaRegen;
        effects.Add(effect);
        return effect;
    }

    static Mesh Box(Vector3 size)
    {
        var h = size * .5f;
        var mesh = new Mesh { name = "box", vertices = new[] { -1, 1 }.SelectMany(x => new[] { -1, 1 }.SelectMany(y => new[] { -1, 1 }.Select(z => new Vector3(x * h.x, y * h.y, z * h.z)))).ToArray() };
        mesh.RecalculateBounds();
        return mesh;
    }
    static MeshRenderer Model(Transform parent, string name, Vector3 size, Vector3 position, Material material)
    {
        var part = new GameObject(name);
        part.transform.SetParent(parent, false);
        part.transform.localPosition = position;
        part.AddComponent<MeshFilter>().sharedMesh = Box(size);
        var renderer = part.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        return renderer;
    }

    static bool loaded;
    /// <summary>Loads the game's content once: every prefab and effect.</summary>
    public static void Load()
    {
        if (loaded) return;
        loaded = true;
        blank = new Texture2D(64, 64);
        Widgets.Font = ScriptableObject.CreateInstance<TMP_FontAsset>();
        Widgets.Font.name = "AveriaSerifLibre-Regular SDF";
        Widgets.Font.material = new Material();

        foreach (var family in Weapons)
        {
            var head = family.Split('|')[0].Split(' ');
            var skill = (SkillType)Enum.Parse(typeof(SkillType), head[0]);
            var type = (ItemType)Enum.Parse(typeof(ItemType), head[1]);
            float baseDamage = float.Parse(head[3]);
            foreach (var (name, tier) in Tiered(family.Split('|')[1]))
                Item(name, type, s =>
                {
                    s.m_skillType = skill; s.m_maxQuality = 4; s.m_useDurability = true; s.m_maxDurability = 100 + 25 * tier;
                    s.m_damages = Damage(head[2], baseDamage * (1 + .5f * tier)); s.m_damagesPerLevel = Damage(head[2], baseDamage * .25f);
                    s.m_attack = new Attack
                    {
                        m_attackType = type == ItemType.Bow ? Attack.AttackType.Projectile : skill == SkillType.Polearms ? Attack.AttackType.Area : Attack.AttackType.Horizontal,
                        m_attackRange = skill == SkillType.Polearms ? 3f : skill == SkillType.Knives ? 2f : 2.5f,
                    };
                    if (type == ItemType.Bow) s.m_ammoType = "arrows";
                    if (skill == SkillType.Spears) s.m_secondaryAttack = new Attack { m_attackType = Attack.AttackType.Projectile, m_throwWeapon = true, m_projectileVel = 25f };
                });
        }
        foreach (var (name, tier) in Tiered(Shields))
            Item(name, ItemType.Shield, s =>
            {
                s.m_skillType = SkillType.Blocking; s.m_maxQuality = 4; s.m_useDurability = true; s.m_maxDurability = 100 + 25 * tier;
                s.m_blockPower = 10 + 8 * tier; s.m_blockPowerPerLevel = 5; s.m_timedBlockBonus = name.Contains("Buckler") ? 2.5f : 1.5f;
            });
        foreach (var set in Sets.Select(line => line.Split(' ')))
        {
            int tier = int.Parse(set[1]); var pieces = set.Skip(3).ToArray();
            var bonus = pieces.Length == 3 ? Effect("SetEffect_" + set[0], set[0] + " set", 0, 0, 1.1f) : null;
            foreach (var name in pieces)
                Item(name, name.StartsWith("Helmet") ? ItemType.Helmet : name.EndsWith("Greaves") || name.ToLower().EndsWith("legs") ? ItemType.Legs : ItemType.Chest, s =>
                {
                    s.m_maxQuality = 4; s.m_useDurability = true; s.m_maxDurability = 200 + 100 * tier;
                    s.m_armor = 4 + 4 * tier; s.m_armorPerLevel = 2; s.m_movementModifier = set[2] == "1" ? -.05f : 0f;
                    if (bonus) { s.m_setName = set[0]; s.m_setSize = 3; s.m_setStatusEffect = bonus; }
                    if (s.m_itemType == ItemType.Chest) s.m_damageModifiers.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.Resistant });
                });
        }
        var warmth = Effect("CapeWarmth", "Warm cape", 0);
        foreach (var (name, tier) in Tiered(Capes))
            Item(name, ItemType.Shoulder, s => { s.m_maxQuality = 4; s.m_useDurability = true; s.m_maxDurability = 300; s.m_armor = 1 + tier; s.m_armorPerLevel = 1; s.m_equipStatusEffect = warmth; });
        foreach (var (name, tier) in Tiered(Arrows))
            Item(name, ItemType.Ammo, s => { s.m_ammoType = "arrows"; s.m_maxStackSize = 100; s.m_damages = Damage("pierce", 20 + 8 * tier); });
        for (int tier = 0; tier < Foods.Length; tier++)
        {
            var kinds = Foods[tier].Split('|');
            for (int kind = 0; kind < 2; kind++)
                foreach (var name in kinds[kind].Split(' '))
                {
                    int t = tier; bool health = kind == 0;
                    Item(name, ItemType.Consumable, s =>
                    {
                        s.m_maxStackSize = 10; s.m_foodBurnTime = 900 + 150 * t;
                        s.m_food = health ? 20 + 10 * t : 10 + 5 * t; s.m_foodStamina = health ? 10 + 5 * t : 20 + 10 * t; s.m_foodEitr = !health && t >= 5 ? 20 + 10 * t : 0;
                    });
                }
        }
        foreach (var mead in Meads.Select(line => line.Split(' ')))
        {
            var effect = Effect("Potion_" + mead[0], string.Join(" ", mead.Skip(1).Take(mead.Length - 4)), float.Parse(mead[mead.Length - 3]),
                float.Parse(mead[mead.Length - 2]), float.Parse(mead[mead.Length - 1], System.Globalization.CultureInfo.InvariantCulture));
            Item(mead[0], ItemType.Consumable, s => { s.m_maxStackSize = 10; s.m_consumeStatusEffect = effect; });
        }
        foreach (var name in Materials.Split(' ')) Item(name, ItemType.Material, s => s.m_maxStackSize = 50);
        foreach (var name in Trophies.Split(' ')) Item(name, ItemType.Trophy, s => s.m_maxStackSize = 20);
        Effect("Rested", "Rested", 480, 0, 1.5f);
        var natural = Enumerable.Range(0, 8).Select(t => Item("creature_attack" + t, ItemType.OneHandedWeapon, s =>
        {
            s.m_skillType = SkillType.Unarmed; s.m_damages = Damage("blunt", 4 + 4 * t); s.m_attack = new Attack { m_attackRange = 2f };
        })).ToArray();

        foreach (var group in Creatures.Select(line => line.Split(' ')))
            foreach (var name in group.Skip(2))
                Creature(name, int.Parse(group[0]), (Character.Faction)Enum.Parse(typeof(Character.Faction), group[1]), false, natural);
        foreach (var (name, tier) in Tiered(Bosses)) Creature(name, tier, Character.Faction.Boss, true, natural);
        Find("FrozenKing").GetComponent<Character>().m_deathEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Find("FrozenKing_p2") } };
        Find("FrozenKing_p2").GetComponent<Character>().m_deathEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Find("FrozenKing_p3") } };
        Pieces(natural[0]);
    }

    static GameObject Find(string name) => prefabs.First(p => p.name == name);

    static void Creature(string name, int tier, Character.Faction faction, bool boss, GameObject[] natural)
    {
        var go = Asset(name, typeof(ZNetView), typeof(Humanoid), typeof(CapsuleCollider), typeof(MonsterAI), typeof(CharacterDrop));
        var c = go.GetComponent<Humanoid>();
        c.m_name = Title(name); c.m_faction = faction; c.m_boss = boss;
        c.m_health = boss ? 150 + 100 * tier : 20 + 45 * tier;
        c.m_defaultItems = new[] { natural[tier] };
        if (RandomWeapons.TryGetValue(name, out var weapons)) c.m_randomWeapon = weapons.Split(' ').Select(Find).ToArray();
        go.GetComponent<CapsuleCollider>().radius = boss || name.StartsWith("Troll") ? 1.5f : .5f;
        // Bosses drop their trophies; everything else drops a few coins.
        go.GetComponent<CharacterDrop>().m_drops = (BossDrops.TryGetValue(name, out var drops) ? drops.Split(' ') : new[] { "Coins" })
            .Select(d => new CharacterDrop.Drop { m_prefab = Find(d), m_amountMax = boss ? 1 : 3 }).ToList();
    }

    static void Pieces(GameObject unarmed)
    {
        var wall = Asset("stone_wall_4x2", typeof(ZNetView), typeof(WearNTear), typeof(LODGroup));
        var near = Model(wall.transform, "wall", new Vector3(4, 2, 1), new Vector3(0, 1, 0), stone);
        var far = Model(wall.transform, "wall_lod1", new Vector3(4, 2, 1), new Vector3(0, 1, 0), stone);
        wall.GetComponent<LODGroup>().lods = new[] { new LOD { renderers = new Renderer[] { near } }, new LOD { renderers = new Renderer[] { far } } };
        foreach (var tree in new[] { "FirTree", "SwampTree1", "Birch1", "YggaShoot1", "AshlandsTree1" })
        {
            var root = Asset(tree);
            Model(root.transform, "trunk", new Vector3(.8f, 8, .8f), new Vector3(0, 4, 0), wood);
            Model(root.transform, "crown", new Vector3(4, 4, 4), new Vector3(0, 9, 0), wood);
            Model(root.transform, "lod", new Vector3(4, 12, 4), new Vector3(0, 6, 0), wood).gameObject.SetActive(false);
        }
        Asset("piece_chest_wood", typeof(ZNetView), typeof(Container), typeof(WearNTear)).GetComponent<WearNTear>().m_health = 400;
        Asset("portal_wood", typeof(ZNetView), typeof(TeleportWorld), typeof(WearNTear)).GetComponent<WearNTear>().m_health = 1000;
        var grave = Asset("Player_tombstone", typeof(ZNetView), typeof(Container)).GetComponent<Container>();
        grave.m_name = "Grave"; grave.m_width = 8; grave.m_height = 6;
        Asset("LocationProxy", typeof(ZNetView), typeof(LocationProxy));
        var altar = Asset("Eikthyrnir");
        var bowl = new GameObject("offeringbowl");
        bowl.transform.SetParent(altar.transform, false);
        var offering = bowl.AddComponent<OfferingBowl>();
        offering.m_bossPrefab = Find("Eikthyr"); offering.m_bossItem = Find("TrophyDeer").GetComponent<ItemDrop>();
        Asset("projectile", typeof(ZNetView), typeof(Projectile));

        var player = Asset("Player", typeof(ZNetView), typeof(Player), typeof(Skills), typeof(Rigidbody), typeof(CapsuleCollider));
        var p = player.GetComponent<Player>();
        p.m_name = "Player"; p.m_faction = Character.Faction.Players; p.m_health = 25;
        p.m_unarmedWeapon = unarmed.GetComponent<ItemDrop>().m_itemData.Clone();
        p.m_unarmedWeapon.m_shared = new ItemDrop.ItemData.SharedData { m_name = "Fists", m_itemType = ItemType.OneHandedWeapon, m_skillType = SkillType.Unarmed, m_damages = Damage("blunt", 6), m_attack = new Attack { m_attackRange = 2f } };
        player.GetComponent<Skills>().m_skills = Enum.GetValues(typeof(SkillType)).Cast<SkillType>().Select(s => new Skills.SkillDef { m_skill = s, m_icon = Icon() }).ToList();
    }

    // ---- Scenes ----

    static T Part<T>(Transform parent, string name, Action<T> setup = null) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.SetActive(false);
        if (parent) go.transform.SetParent(parent, false);
        var component = go.AddComponent<T>();
        setup?.Invoke(component);
        go.SetActive(true);
        return component;
    }

    static void Persist(Button button, UnityEngine.Object target, string method) => button.onClick.AddPersistentListener(target, method);

    static void Popup(Transform gui) => Part<UnifiedPopup>(gui, "UnifiedPopup", popup =>
    {
        popup.m_panel = Widgets.Rect(popup.transform, "Popup", new Vector2(600, 300), Vector2.zero).gameObject;
        popup.m_header = Widgets.Text(popup.m_panel.transform, "Header");
        popup.m_text = Widgets.Text(popup.m_panel.transform, "Text");
        popup.m_yes = Widgets.Button(popup.m_panel.transform, "Yes", "Yes");
        popup.m_no = Widgets.Button(popup.m_panel.transform, "No", "No");
        popup.m_ok = Widgets.Button(popup.m_panel.transform, "OK", "OK");
    });

    /// <summary>The title screen: the game's menu with its start button, and the world choice.</summary>
    public static void TitleScene()
    {
        Host.UnloadScene();
        Game.Unpause();
        new GameObject("EventSystem").AddComponent<EventSystem>();
        var gui = Widgets.Canvas("GUI");
        Part<FejdStartup>(gui, "FejdStartup", menu =>
        {
            menu.m_menuList = Widgets.Rect(menu.transform, "MenuList", new Vector2(400, 400), new Vector2(0, -100)).gameObject;
            var start = Widgets.Button(menu.m_menuList.transform, "StartGame", "Start Game");
            Persist(start, menu, nameof(FejdStartup.OnStartGame));
            var quit = Widgets.Button(menu.m_menuList.transform, "Quit", "Quit");
            ((RectTransform)quit.transform).anchoredPosition = new Vector2(0, -60);
            Persist(quit, menu, nameof(FejdStartup.OnQuit));
            var panel = Widgets.Rect(menu.transform, "StartGamePanel", new Vector2(800, 600), Vector2.zero);
            menu.m_startGamePanel = panel.gameObject;
            Widgets.Text(panel, "Heading", "Choose a world");
            menu.m_worldList = Widgets.Rect(panel, "Worlds", new Vector2(600, 300), Vector2.zero).gameObject;
            Persist(Widgets.Button(panel, "NewWorld", "New World"), menu, nameof(FejdStartup.OnNewWorld));
            menu.m_openServerToggle = Widgets.Toggle(panel, "Open", "Start server");
            menu.m_publicServerToggle = Widgets.Toggle(panel, "Public", "Community server");
            menu.m_crossplayServerToggle = Widgets.Toggle(panel, "Crossplay", "Crossplay");
            Persist(Widgets.Button(panel, "WorldStart", "Start"), menu, nameof(FejdStartup.OnWorldStart));
            Persist(Widgets.Button(panel, "Back", "Back"), menu, nameof(FejdStartup.OnSelelectCharacterBack));
        });
        Popup(gui);
    }

    /// <summary>A world: the session, terrain, content, the player's spawn and the in-game interface.</summary>
    public static void GameScene(World world, PlayerProfile profile)
    {
        Host.UnloadScene();
        Game.Unpause();
        new GameObject("EventSystem").AddComponent<EventSystem>();
        var main = new GameObject("_GameMain").transform;
        Part<ZNet>(main, "ZNet").Open(world);
        new WorldGenerator(world);
        Part<ZNetScene>(main, "ZNetScene", s => s.m_prefabs = prefabs);
        Part<ObjectDB>(main, "ObjectDB", db => { db.m_items = items; db.m_StatusEffects = effects; });
        Part<ZoneSystem>(main, "ZoneSystem");
        Part<ClutterSystem>(main, "ClutterSystem");
        Part<SpawnSystem>(main, "SpawnSystem");
        Part<Pathfinding>(main, "Pathfinding");
        Part<Game>(main, "Game", game => game.m_playerProfile = profile);

        var gui = Widgets.Canvas("GUI");
        Part<Hud>(gui, "Hud", hud =>
        {
            hud.m_rootObject = Widgets.Rect(hud.transform, "Root", new Vector2(400, 300), new Vector2(-700, -350)).gameObject;
            var root = hud.m_rootObject.transform;
            hud.m_healthText = Widgets.Text(root, "Health"); hud.m_staminaText = Widgets.Text(root, "Stamina"); hud.m_effectsText = Widgets.Text(root, "Effects");
            for (int i = 0; i < 3; i++) { hud.m_foodNames[i] = Widgets.Text(root, "Food " + i); hud.m_foodTime[i] = Widgets.Text(root, "Food time " + i); }
            hud.m_damageScreen = Widgets.Rect(hud.transform, "Damage", Vector2.zero, Vector2.zero).gameObject.AddComponent<Image>();
            hud.m_loadingScreen = Widgets.Rect(hud.transform, "Loading", Vector2.zero, Vector2.zero).gameObject.AddComponent<CanvasGroup>();
            Widgets.Text(hud.m_loadingScreen.transform, "Text", "Loading...");
        });
        Part<Minimap>(gui, "Minimap", map =>
        {
            RectTransform Corner(string name, Vector2 size, float y) { var r = Widgets.Rect(map.transform, name, size, new Vector2(-20, y)); r.anchorMin = r.anchorMax = r.pivot = Vector2.one; return r; }
            Widgets.Stretch((RectTransform)map.transform);
            map.m_mapImageSmall = Corner("Map", new Vector2(200, 200), -20).gameObject.AddComponent<RawImage>();
            map.m_biomeNameSmall = Corner("Biome", new Vector2(200, 30), -225).gameObject.AddComponent<TextMeshProUGUI>();
            map.m_windMarker = Corner("Wind", new Vector2(30, 30), -260);
        });
        Part<InventoryGui>(gui, "InventoryGui", inventory =>
        {
            var root = Widgets.Rect(inventory.transform, "Root", new Vector2(1200, 800), Vector2.zero);
            inventory.m_root = root.gameObject;
            inventory.m_player = Widgets.Rect(root, "Player", new Vector2(600, 300), new Vector2(-250, 150));
            Widgets.Rect(inventory.m_player, "Bkg", new Vector2(600, 300), Vector2.zero).gameObject.AddComponent<Image>().sprite = Icon();
            inventory.m_armor = Widgets.Text(inventory.m_player, "Armor");
            inventory.m_playerGrid = Grid(inventory.m_player);
            inventory.m_container = Widgets.Rect(root, "Container", new Vector2(600, 200), new Vector2(-250, -150));
            inventory.m_containerName = Widgets.Text(inventory.m_container, "Name");
            inventory.m_containerGrid = Grid(inventory.m_container);
            Persist(Widgets.Button(inventory.m_container, "TakeAll", "Take all"), inventory, nameof(InventoryGui.OnTakeAll));
            inventory.m_crafting = Widgets.Rect(root, "Crafting", new Vector2(400, 600), new Vector2(350, 0));
            inventory.m_craftingStationName = Widgets.Text(inventory.m_crafting, "Station", "Workbench");
            Persist(Widgets.Button(inventory.m_crafting, "Craft", "Craft"), inventory, nameof(InventoryGui.OnCraftPressed));
        });
        Part<Menu>(gui, "Menu", menu =>
        {
            menu.m_root = Widgets.Stretch(Widgets.Rect(menu.transform, "Root", Vector2.zero, Vector2.zero)).gameObject;
            Widgets.Stretch((RectTransform)menu.transform);
            menu.m_menuDialog = Widgets.Rect(menu.m_root.transform, "Dialog", new Vector2(400, 400), Vector2.zero);
            menu.m_continueButton = Widgets.Button(menu.m_menuDialog, "Continue", "Continue");
            menu.m_saveButton = Widgets.Button(menu.m_menuDialog, "Save", "Save");
            menu.m_logoutButton = Widgets.Button(menu.m_menuDialog, "Logout", "Logout");
            Persist(menu.m_continueButton, menu, nameof(Menu.OnClose));
            Persist(menu.m_saveButton, menu, nameof(Menu.OnManualSave));
            Persist(menu.m_logoutButton, menu, nameof(Menu.OnLogout));
        });
        Part<MessageHud>(gui, "MessageHud", hud =>
        {
            hud.m_messageText = Widgets.Text(hud.transform, "Message");
            hud.m_messageCenterText = Widgets.Text(hud.transform, "CenterMessage");
            hud.m_messageIcon = Widgets.Rect(hud.transform, "Icon", new Vector2(32, 32), Vector2.zero).gameObject.AddComponent<Image>();
        });
        Part<Chat>(gui, "Chat");
        Popup(gui);
    }

    static GameObject element, tooltip;
    /// <summary>An inventory grid and, once, the item cell it is built from.</summary>
    static InventoryGrid Grid(Transform parent)
    {
        if (!element)
        {
            tooltip = Host.Asset(new GameObject("InventoryTooltip", typeof(RectTransform)));
            element = Host.Asset(new GameObject("InventoryElement", typeof(RectTransform)));
            var cell = element.transform;
            var view = element.AddComponent<InventoryElement>();
            view.m_button = element.AddComponent<Button>();
            element.AddComponent<UIInputHandler>(); element.AddComponent<UIDragHandler>();
            view.m_tooltip = element.AddComponent<UITooltip>();
            view.m_tooltip.m_tooltipPrefab = tooltip;
            Image Picture(string name) => Widgets.Rect(cell, name, new Vector2(60, 60), Vector2.zero).gameObject.AddComponent<Image>();
            view.m_icon = Picture("icon"); view.m_equiped = Picture("equiped"); view.m_queued = Picture("queued");
            view.m_noteleport = Picture("noteleport"); view.m_food = Picture("foodicon"); view.m_dropFocus = Picture("dropFocus");
            view.m_name = Widgets.Text(cell, "name"); view.m_amount = Widgets.Text(cell, "amount"); view.m_quality = Widgets.Text(cell, "quality");
            view.m_selected = Widgets.Rect(cell, "selected", new Vector2(64, 64), Vector2.zero).gameObject;
            view.m_durability = Widgets.Rect(cell, "durability", new Vector2(50, 6), Vector2.zero).gameObject.AddComponent<GuiUtils.source.OptionsElements.GuiBar>();
            Widgets.Text(cell, "binding");
        }
        return Part<InventoryGrid>(parent, "Grid", grid =>
        {
            grid.m_elementPrefab = element;
            grid.m_uiGroup = grid.gameObject.AddComponent<UIGroupHandler>();
        });
    }
}
