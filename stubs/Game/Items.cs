// Stand-in for the game's items and their holders: item data and world drops (ItemDrop), inventories,
// the item and effect database (ObjectDB), status effects, skills, hits and damage, chests and loot.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Minimal versions of the game's item, inventory, status-effect, skill, damage, chest and loot
/// classes, enough for code that holds, moves, saves and drops items to run. ItemDrop instances add
/// themselves to s_instances and look up their drop prefab through ObjectDB.instance, so ObjectDB's
/// Awake must have filled its hash lookup first or the prefab stays unset. Inventory keeps its
/// items in one flat list placed by Vector2i grid cells and calls m_onChanged after each change.
/// Container wraps one Inventory and writes it into its ZDO through Inventory.Save. Vector2i here
/// offers only equality, hashing and text.
/// </summary>
public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public override bool Equals(object o) => o is Vector2i v && v == this;
    public override int GetHashCode() => x * 7919 ^ y;
    public override string ToString() => $"({x},{y})";
}

public class ItemDrop : MonoBehaviour
{
    internal static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();
    /// <summary>The player picks the drop up by walking near it; not for what the player dropped.</summary>
    public bool m_autoPickup = true;

    void Awake()
    {
        s_instances.Add(this);
        if (!m_itemData.m_dropPrefab && ObjectDB.instance) m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(ZNetScene.PrefabName(gameObject));
    }
    void OnDestroy() => s_instances.Remove(this);

    /// <summary>Puts a copy of the item into the world as a drop of the given amount.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (!item.m_dropPrefab) return null;
        var drop = Object.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        return drop;
    }

    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Legs, Trophy, TwoHandedWeapon, Torch, Shoulder, Utility }

        [Serializable]
        public class SharedData
        {
            public string m_name = "", m_description = "", m_ammoType = "", m_setName = "";
            public ItemType m_itemType;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1, m_maxQuality = 1, m_setSize;
            public bool m_useDurability;
            public float m_maxDurability = 100, m_durabilityPerLevel = 50, m_durabilityDrain = 1, m_useDurabilityDrain = 1;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public float m_food, m_foodStamina, m_foodEitr, m_foodBurnTime;
            public float m_movementModifier;
            public StatusEffect m_setStatusEffect, m_equipStatusEffect, m_attackStatusEffect, m_consumeStatusEffect;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public float m_armor, m_armorPerLevel, m_blockPower, m_blockPowerPerLevel, m_timedBlockBonus = 1.5f;
            public HitData.DamageTypes m_damages, m_damagesPerLevel;
            public Attack m_attack = new Attack(), m_secondaryAttack;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1, m_quality = 1, m_variant, m_worldLevel;
        public float m_durability = 100;
        public bool m_equipped;
        [NonSerialized] public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public Vector2i m_gridPos;
        public long m_crafterID;
        public string m_crafterName = "";

        /// <summary>A copy with its own custom data; the shared data stays shared.</summary>
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }
        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Math.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[Math.Min(m_variant, m_shared.m_icons.Length - 1)] : null;
        public bool IsWeapon() => m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeapon ||
            m_shared.m_itemType == ItemType.Bow || m_shared.m_itemType == ItemType.Torch;
        public float GetArmor() => GetArmor(m_quality, m_worldLevel);
        /// <summary>
        /// worldLevel is ignored in this stub, unlike the game, which adds a world-level armor
        /// bonus on top of the quality-based value.
        /// </summary>
        public float GetArmor(int quality, float worldLevel) => m_shared.m_armor + Math.Max(0, quality - 1) * m_shared.m_armorPerLevel;
        public float GetBlockPower(int quality, float worldLevel) => m_shared.m_blockPower + Math.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;
        public float GetBlockPower() => GetBlockPower(m_quality, m_worldLevel);
        public HitData.DamageTypes GetDamage() => GetDamage(m_quality);
        public HitData.DamageTypes GetDamage(int quality) => m_shared.m_damages.Add(m_shared.m_damagesPerLevel, Math.Max(0, quality - 1));

        /// <summary>The item's tooltip, with $tokens that the interface localizes.</summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool detailed = true)
        {
            var s = item.m_shared; var text = new StringBuilder(s.m_description);
            if (s.m_maxQuality > 1) text.Append("\n$item_quality: " + qualityLevel);
            if (s.m_useDurability) text.Append($"\n$item_durability: {item.m_durability:0}/{item.GetMaxDurability(qualityLevel):0}");
            var damage = item.GetDamage(qualityLevel);
            if (damage.GetTotalDamage() > 0) text.Append($"\n$item_damage: {damage}");
            if (s.m_armor > 0) text.Append($"\n$item_armor: {item.GetArmor(qualityLevel, worldLevel):0}");
            if (s.m_blockPower > 0) text.Append($"\n$item_blockpower: {item.GetBlockPower(qualityLevel, worldLevel):0}");
            if (s.m_movementModifier != 0) text.Append($"\n$item_movement_modifier: {s.m_movementModifier * 100:0}%");
            if (s.m_setName != "" && s.m_setStatusEffect) text.Append($"\n$item_seteffect: {s.m_setStatusEffect.m_name} ({s.m_setSize} pieces)");
            if (s.m_food > 0)
                text.Append($"\n$item_food_health: {s.m_food:0}\n$item_food_stamina: {s.m_foodStamina:0}\n$item_food_duration: {s.m_foodBurnTime:0}s");
            return text.ToString();
        }
        public string GetTooltip() => GetTooltip(this, m_quality, false, m_worldLevel);
    }
}

public class Inventory
{
    readonly string m_name;
    int m_width, m_height;
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    /// <summary>
    /// The sprite argument is dropped in this stub, while the game's Inventory keeps it as the
    /// grid's background.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public void SetHeight(int height) { m_height = height; Changed(true, false); }
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count(i => Inside(i.m_gridPos.x, i.m_gridPos.y));
    public bool HaveEmptySlot() => GetEmptySlots() > 0;
    bool Inside(int x, int y) => x >= 0 && y >= 0 && x < m_width && y < m_height;
    Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }
    bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b) => a != b && a.m_shared.m_name == b.m_shared.m_name &&
        a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel && a.m_shared.m_maxStackSize > 1;
    public int FindFreeStackSpace(string name, float worldLevel) => m_inventory
        .Where(i => i.m_shared.m_name == name && i.m_worldLevel == (int)worldLevel).Sum(i => Math.Max(0, i.m_shared.m_maxStackSize - i.m_stack));

    public bool CanAddItem(GameObject prefab, int stack = -1) => CanAddItem(prefab.GetComponent<ItemDrop>().m_itemData, stack);
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) =>
        FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) + GetEmptySlots() * item.m_shared.m_maxStackSize >= (stack > 0 ? stack : item.m_stack);

    /// <summary>Adds the item, filling stacks of the same item first, then empty cells in reading order.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item, item.m_stack)) return false;
        int left = item.m_stack;
        foreach (var other in m_inventory.Where(i => Stacks(i, item)))
        {
            int moved = Math.Min(left, other.m_shared.m_maxStackSize - other.m_stack);
            other.m_stack += moved; left -= moved;
        }
        while (left > 0)
        {
            var part = left > item.m_shared.m_maxStackSize ? item.Clone() : item;
            part.m_stack = Math.Min(left, item.m_shared.m_maxStackSize);
            left -= part.m_stack;
            part.m_gridPos = FindEmptySlot();
            m_inventory.Add(part);
        }
        Changed(true, false);
        return true;
    }
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos) => AddItem(item, item.m_stack, pos.x, pos.y, true);
    /// <summary>Puts the item in one cell: an empty one, or a stack of the same item with room.</summary>
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool skipValidPositionCheck)
    {
        if (!skipValidPositionCheck && !Inside(x, y)) return false;
        var there = GetItemAt(x, y);
        if (there == item) return true;
        if (there != null)
        {
            if (!Stacks(there, item) || there.m_stack + amount > there.m_shared.m_maxStackSize) return false;
            there.m_stack += amount;
        }
        else
        {
            item.m_stack = amount; item.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(item);
        }
        Changed(true, false);
        return true;
    }
    public bool AddItem(GameObject prefab, int amount)
    {
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab; item.m_stack = amount; item.m_durability = item.GetMaxDurability();
        return AddItem(item);
    }
    /// <summary>Moves an item of another inventory, or this one, into a cell of this one.</summary>
    public bool MoveItemToThis(Inventory from, ItemDrop.ItemData item, int amount, int x, int y)
    {
        var old = item.m_gridPos;
        from.m_inventory.Remove(item);
        if (AddItem(item, amount, x, y, false)) { if (from != this) from.Changed(true, false); return true; }
        item.m_gridPos = old; from.m_inventory.Add(item);
        return false;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed(true, false);
        return true;
    }
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item) || item.m_stack < amount) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed(true, false);
        return true;
    }
    public void Swap(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        (a.m_gridPos, b.m_gridPos) = (b.m_gridPos, a.m_gridPos);
        Changed(true, false);
    }
    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);
    public void RemoveItem(string name, int amount)
    {
        foreach (var item in m_inventory.Where(i => i.m_shared.m_name == name).ToArray())
        {
            int take = Math.Min(amount, item.m_stack);
            RemoveItem(item, take); amount -= take;
            if (amount <= 0) return;
        }
    }

    /// <summary>A grave takes every item of the dead player's inventory.</summary>
    public void MoveInventoryToGrave(Inventory original)
    {
        foreach (var item in original.m_inventory) { item.m_equipped = false; m_inventory.Add(item); }
        original.m_inventory.Clear();
        original.Changed(true, false);
        Changed(true, false);
    }

    /// <summary>
    /// Both flags are ignored here and only m_onChanged runs; the game's inventory also recomputes
    /// its total weight when asked to.
    /// </summary>
    void Changed(bool updateTotals, bool quiet) => m_onChanged?.Invoke();

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (var item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab ? item.m_dropPrefab.name : ""); pkg.Write(item.m_stack); pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x); pkg.Write(item.m_gridPos.y); pkg.Write(item.m_equipped); pkg.Write(item.m_quality);
            pkg.Write(item.m_variant); pkg.Write(item.m_crafterID); pkg.Write(item.m_crafterName); pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_customData.Count);
            foreach (var pair in item.m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        }
    }
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int n = 0; n < count; n++)
        {
            string name = pkg.ReadString(); int stack = pkg.ReadInt(); float durability = pkg.ReadSingle();
            var pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt()); bool equipped = pkg.ReadBool(); int quality = pkg.ReadInt();
            int variant = pkg.ReadInt(); long crafter = pkg.ReadLong(); string crafterName = pkg.ReadString(); int level = pkg.ReadInt();
            var data = new Dictionary<string, string>();
            for (int c = pkg.ReadInt(); c > 0; c--) data[pkg.ReadString()] = pkg.ReadString();
            var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
            if (!prefab) continue;
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab; item.m_stack = stack; item.m_durability = durability; item.m_gridPos = pos;
            item.m_equipped = equipped; item.m_quality = quality; item.m_variant = variant; item.m_crafterID = crafter;
            item.m_crafterName = crafterName; item.m_worldLevel = level; item.m_customData = data;
            m_inventory.Add(item);
        }
        Changed(true, false);
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    readonly Dictionary<int, GameObject> items = new Dictionary<int, GameObject>();
    void Awake()
    {
        instance = this;
        foreach (var i in m_items) items[i.name.GetStableHashCode()] = i;
    }
    void OnDestroy() { if (instance == this) instance = null; }
    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => items.TryGetValue(hash, out var p) ? p : null;
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(s => s.NameHash() == nameHash);
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public Sprite m_icon;
    public float m_ttl;
    protected internal float m_time;
    public float m_healthPerSecond, m_staminaRegenMultiplier = 1f;
    public Character m_character;
    public int NameHash() => name.Replace("(Clone)", "").Trim().GetStableHashCode();
    public float GetRemaningTime() => m_ttl - m_time;
    public bool IsDone() => m_ttl > 0 && m_time >= m_ttl;
    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
        if (m_healthPerSecond > 0 && m_character) m_character.Heal(m_healthPerSecond * dt, false);
    }
}

/// <summary>A character's status effects, each a copy of its database entry.</summary>
public class SEMan
{
    readonly Character m_character;
    readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public SEMan(Character character) { m_character = character; }
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.FirstOrDefault(s => s.NameHash() == nameHash);
    /// <summary>
    /// itemLevel, skillLevel and variant are ignored in this stub, and the copy is neither set up
    /// nor given a level, unlike the game, which calls the effect's setup with the character and
    /// passes it the item and skill levels.
    /// </summary>
    public StatusEffect AddStatusEffect(StatusEffect effect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int variant = -1)
    {
        if (!effect) return null;
        var existing = GetStatusEffect(effect.NameHash());
        if (existing)
        {
            if (resetTime) existing.m_time = 0f;
            return existing;
        }
        var copy = Object.Instantiate(effect);
        copy.m_character = m_character;
        m_statusEffects.Add(copy);
        return copy;
    }
    /// <summary>
    /// Only takes the effect off the list; the game also stops the effect when it removes it.
    /// </summary>
    public void RemoveStatusEffect(StatusEffect effect, bool quiet = false) => m_statusEffects.Remove(effect);
    public void RemoveAllStatusEffects(bool quiet = false) => m_statusEffects.Clear();
    public void Update(float dt)
    {
        foreach (var s in m_statusEffects.ToArray())
        {
            s.UpdateStatusEffect(dt);
            if (s.IsDone()) m_statusEffects.Remove(s);
        }
    }
    public float StaminaRegenMultiplier() => m_statusEffects.Aggregate(1f, (m, s) => m * s.m_staminaRegenMultiplier);
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, Unarmed = 11, Jump = 100, Run = 102, Dodge = 108, All = 999 }
    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill;
        public Sprite m_icon;
        public string m_description = "";
    }
    public List<SkillDef> m_skills = new List<SkillDef>();
    readonly Dictionary<SkillType, float> levels = new Dictionary<SkillType, float>();
    public float GetSkillLevel(SkillType skill) => levels.TryGetValue(skill, out var level) ? level : 0f;
    public void SetSkillLevel(SkillType skill, float level) => levels[skill] = Mathf.Clamp(level, 0, 100);
    /// <summary>Using a skill raises it a little.</summary>
    public void RaiseSkill(SkillType skill, float factor = 1f) => SetSkillLevel(skill, GetSkillLevel(skill) + .1f * factor);
    public void Save(ZPackage pkg)
    {
        pkg.Write(levels.Count);
        foreach (var pair in levels) { pkg.Write((int)pair.Key); pkg.Write(pair.Value); }
    }
    public void Load(ZPackage pkg)
    {
        levels.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) levels[(SkillType)pkg.ReadInt()] = pkg.ReadSingle();
    }
}

public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune }
    public enum DamageType { Blunt, Slash, Pierce, Fire, Frost, Lightning, Poison, Spirit }
    [Serializable] public struct DamageModPair { public DamageType m_type; public DamageModifier m_modifier; }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public DamageTypes Add(DamageTypes per, int times) => new DamageTypes
        {
            m_damage = m_damage + per.m_damage * times, m_blunt = m_blunt + per.m_blunt * times, m_slash = m_slash + per.m_slash * times,
            m_pierce = m_pierce + per.m_pierce * times, m_fire = m_fire + per.m_fire * times, m_frost = m_frost + per.m_frost * times,
            m_lightning = m_lightning + per.m_lightning * times, m_poison = m_poison + per.m_poison * times, m_spirit = m_spirit + per.m_spirit * times,
        };
        public void Modify(float f)
        {
            m_damage *= f; m_blunt *= f; m_slash *= f; m_pierce *= f; m_fire *= f; m_frost *= f; m_lightning *= f; m_poison *= f; m_spirit *= f;
        }
        public override string ToString() => $"{GetTotalDamage():0}";
    }

    public DamageTypes m_damage;
    public Skills.SkillType m_skill;
    public bool m_ranged, m_dodgeable = true, m_blockable = true;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point, m_dir;
    public ZDOID m_attacker;
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public float GetTotalBlockableDamage() => GetTotalDamage();
    public void SetAttacker(Character attacker) => m_attacker = attacker ? attacker.GetZDOID() : ZDOID.None;
    public Character GetAttacker()
    {
        var g = ZNetScene.instance ? ZNetScene.instance.FindInstance(m_attacker) : null;
        return g ? g.GetComponent<Character>() : null;
    }
    /// <summary>Lowers the damage by the block power, spread evenly over its kinds.</summary>
    public void BlockDamage(float power)
    {
        float total = GetTotalBlockableDamage();
        if (total > 0) m_damage.Modify(Math.Max(0, total - power) / total);
    }
}

[Serializable]
public class EffectList
{
    [Serializable] public class EffectData { public GameObject m_prefab; public bool m_enabled = true; }
    public EffectData[] m_effectPrefabs = new EffectData[0];
    public void Create(Vector3 position, Quaternion rotation)
    {
        foreach (var e in m_effectPrefabs) if (e.m_enabled && e.m_prefab) Object.Instantiate(e.m_prefab, position, rotation);
    }
}

public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 5, m_height = 2;
    Inventory m_inventory;
    ZNetView m_nview;
    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
    }
    public Inventory GetInventory() => m_inventory;
    void Save()
    {
        var pkg = new ZPackage(); m_inventory.Save(pkg);
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetArray());
    }
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // No ward, ownership or in-use check here, which the game's chest makes before it opens.
        if (hold || !(user is Player) || !InventoryGui.instance) return false;
        InventoryGui.instance.Show(this);
        return true;
    }
    /// <summary>Moves every item that fits into the player's inventory.</summary>
    public void TakeAll(Humanoid user)
    {
        foreach (var item in m_inventory.GetAllItems().ToArray())
            if (user.GetInventory().AddItem(item.Clone())) m_inventory.RemoveItem(item);
        Save();
    }
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable] public class Drop { public GameObject m_prefab; public int m_amountMin = 1, m_amountMax = 1; public float m_chance = 1f; }
    public List<Drop> m_drops = new List<Drop>();
    Character m_character;
    void Awake() => m_character = GetComponent<Character>();
    public void OnDeath() => DropItems(GenerateDropList(), transform.position + Vector3.up * .5f, .5f);
    public List<KeyValuePair<GameObject, int>> GenerateDropList() => m_drops
        .Where(d => d.m_prefab && UnityEngine.Random.value <= d.m_chance)
        .Select(d => new KeyValuePair<GameObject, int>(d.m_prefab, UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax + 1))).ToList();
    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (var drop in drops)
        {
            var offset = new Vector3(UnityEngine.Random.Range(-dropArea, dropArea), 0, UnityEngine.Random.Range(-dropArea, dropArea));
            var item = Object.Instantiate(drop.Key, centerPos + offset, Quaternion.identity).GetComponent<ItemDrop>();
            if (item) item.m_itemData.m_stack = drop.Value;
        }
    }
}
