/*
 * Boots a game in a folder and attaches every plug-in class from OdinsTrials.dll to one manager
 * object that is kept across scene loads. It then turns one text command at a time into player
 * input and returns a text report of what followed. Run splits the line into a verb and a rest and
 * dispatches to one handler. It then flushes the Host and appends every hud message shown in the
 * meantime, clearing that list, so each reply holds only what that command caused. Screen commands
 * read the live canvases through Visible and Walk, and world commands start from the local player
 * through Near and Item.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Play;

/// <summary>
/// The host's part: boots the stand-in game in a game folder, loads the plug-in as the loader does,
/// and runs one player action at a time, returning what the player would see.
/// </summary>
public sealed class Driver
{
    /// <summary>
    /// One simulated step is a twentieth of a second, so wait 1 takes about twenty steps and the
    /// attack loop's 60-step limit is about three seconds.
    /// </summary>
    const float Frame = 1f / 20f;
    const string Usage = "Actions: screen, click TEXT, key NAME, hover TEXT, wait SECONDS, where, goto X Z | goto NAME, attack [secondary], inventory, use ITEM, drop ITEM, interact [ITEM], creatures, quit";
    /// <summary>
    /// Holds the reply of the current Run only; Run clears it first and returns it last, and Say is
    /// the only writer.
    /// </summary>
    readonly StringBuilder output = new StringBuilder();
    /// <summary>
    /// Set by the Host.Quitted handler added in the constructor; Wait stops stepping once it is
    /// true.
    /// </summary>
    public bool Quit { get; private set; }

    public Driver(string folder)
    {
        Host.Reset();
        // The folder is made absolute against the current directory and created if absent. The
        // game folder and the BepInEx root both point into it before anything boots, so the game
        // and the plug-ins find their files there.
        folder = Path.GetFullPath(folder);
        Directory.CreateDirectory(folder);
        Utils.GameFolder = folder;
        Paths.BepInExRootPath = Path.Combine(folder, "BepInEx");
        Host.Quitted += () => Quit = true;
        // Boot, title scene and plug-ins run in this order, so plug-ins come up with the title
        // scene already built; one frame is then stepped before the first command.
        Boot.Load();
        Boot.TitleScene();
        LoadPlugins();
        Host.Step(Frame);
    }

    /// <summary>As the loader does: one kept manager object gets every plug-in class of the plug-in assemblies.</summary>
    static void LoadPlugins()
    {
        var manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(manager);
        // The plug-in assembly is read from the running program's own directory, not from the game
        // folder.
        var assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "OdinsTrials.dll"));
        // Only classes that both derive from BaseUnityPlugin and carry BepInPlugin are added, each
        // once, all to the same object.
        foreach (var type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
            manager.AddComponent(type);
    }

    public string Run(string line)
    {
        output.Clear();
        // Splits at the first space only, so "goto 10 20" gives the verb goto and the rest "10
        // 20". A blank line gives the empty verb, which does nothing, and only the verb is
        // lowercased.
        var parts = line.Trim().Split(new[] { ' ' }, 2);
        string verb = parts[0].ToLowerInvariant(), rest = parts.Length > 1 ? parts[1].Trim() : "";
        switch (verb)
        {
            case "": break;
            case "screen": Screen(); break;
            case "click": Click(rest); break;
            case "key": Key(rest); break;
            case "hover": Hover(rest); break;
            case "wait": Wait(rest); break;
            case "where": Where(); break;
            case "goto": Goto(rest); break;
            // Only the exact lowercase word secondary picks the secondary attack; any other rest,
            // including none, makes a primary attack.
            case "attack": Attack(rest == "secondary"); break;
            case "inventory": Inventory(); break;
            case "use": Use(rest); break;
            case "drop": Drop(rest); break;
            case "interact": Interact(rest); break;
            case "creatures": Creatures(); break;
            case "quit": Application.Quit(); Say("The game closes."); break;
            default: Say(Usage); break;
        }
        // Runs after every command, even an empty or unknown one, so hud messages raised meanwhile
        // are reported; clearing MessageHud.Shown keeps the next reply from repeating them.
        Host.Flush();
        foreach (var message in MessageHud.Shown) Say("» " + Clean(message));
        MessageHud.Shown.Clear();
        return output.ToString();
    }

    void Say(string text) => output.AppendLine(text);
    /// <summary>
    /// Localizes, then strips every rich-text tag and trims, so "&lt;b&gt;Start&lt;/b&gt; " becomes
    /// "Start"; null is treated as empty.
    /// </summary>
    static string Clean(string text) => Regex.Replace(Localization.instance.Localize(text ?? ""), "<[^>]*>", "").Trim();
    static Player Viking => Player.m_localPlayer;
    /// <summary>
    /// Instantiated objects carry a (Clone) suffix, removed here so "Chest(Clone)" shows as
    /// "Chest".
    /// </summary>
    static string Name(GameObject g) => g.name.Replace("(Clone)", "");
    /// <summary>
    /// Case-insensitive substring test; an empty text matches every name.
    /// </summary>
    static bool Matches(string name, string text) => name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;

    // ---- The screen: every visible text and control of the interface, in order ----

    /// <summary>What is on screen: texts, and [buttons] with their labels, skipping hidden or faded parts.</summary>
    static IEnumerable<(string line, Selectable control, float y)> Visible()
    {
        // Canvases are walked from the lowest sorting order up; canvases of equal order keep
        // whatever order the unsorted search returns.
        foreach (var canvas in Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None).OrderBy(c => c.sortingOrder))
            foreach (var entry in Walk(canvas.transform)) yield return entry;
    }

    static IEnumerable<(string, Selectable, float)> Walk(Transform t)
    {
        // An inactive object, or one under a fully faded CanvasGroup, hides its whole subtree.
        if (!t.gameObject.activeInHierarchy) yield break;
        var group = t.GetComponent<CanvasGroup>();
        if (group && group.alpha <= .001f) yield break;
        // A Button wins over a Toggle on the same object.
        var control = (Selectable)t.GetComponent<Button>() ?? t.GetComponent<Toggle>();
        // An enabled control yields one bracketed line, such as "[Sound] (on)" or "[Start]
        // (disabled)", and its children are not walked, so its label texts are not listed twice. A
        // control with an empty label hides them all, while a disabled control component is passed
        // over and its object read as plain text.
        if (control && control.enabled)
        {
            string label = Label(control);
            if (label != "")
                yield return ("[" + label + "]" + (control is Toggle toggle ? (toggle.isOn ? " (on)" : " (off)") : "") + (control.IsInteractable() ? "" : " (disabled)"), control, t.position.y);
            yield break;
        }
        var text = t.GetComponent<TMP_Text>();
        // The text's world height goes with it so Screen can join texts that sit at one height.
        if (text && text.enabled && Clean(text.text) != "") yield return (Clean(text.text), null, t.position.y);
        foreach (Transform child in t) foreach (var entry in Walk(child)) yield return entry;
    }

    static string Label(Selectable control)
    {
        // Inventory cells are labelled from their tooltip topic rather than from their child
        // texts.
        var cell = control.GetComponent<InventoryElement>();
        // An empty cell that names itself in its tooltip (an equipment slot) shows that name.
        if (cell && !cell.m_icon.enabled && cell.m_tooltip && cell.m_tooltip.m_topic != "") return Clean(cell.m_tooltip.m_topic);
        // A filled cell reads topic, quality and amount, with newlines shown as " / "; a hidden
        // quality or amount leaves a double space between the others.
        if (cell && cell.m_icon.enabled && cell.m_tooltip && cell.m_tooltip.m_topic != "")
            return Clean(cell.m_tooltip.m_topic + " " + (cell.m_quality.enabled ? cell.m_quality.text : "") + " " + (cell.m_amount.enabled ? cell.m_amount.text : "")).Replace("\n", " / ");
        // Any other control joins its enabled, non-empty child texts with spaces, so child texts
        // "Start" and "game" give "[Start game]".
        return string.Join(" ", control.GetComponentsInChildren<TMP_Text>().Where(t => t.enabled).Select(t => Clean(t.text)).Where(t => t != "")).Replace("\n", " / ");
    }

    /// <summary>Texts side by side, at one height, share a line.</summary>
    void Screen()
    {
        // A NaN height never compares within 1, so a row begun by a control or by a multi-line
        // text takes no further texts.
        string row = null; float height = float.NaN;
        foreach (var (line, control, y) in Visible())
        {
            // A plain single-line text within 1 unit of the row's first text joins that row, so
            // "Health" at y 100 and "25" at y 100.6 print as "Health  25". Anything else ends the
            // row and starts a new one.
            if (row != null && !control && Mathf.Abs(y - height) < 1f && !line.Contains("\n")) { row += "  " + line; continue; }
            if (row != null) Say(row);
            row = line; height = control || line.Contains("\n") ? float.NaN : y;
        }
        if (row != null) Say(row);
    }

    /// <summary>The first control whose label is the text, else the first whose label contains it.</summary>
    Selectable Control(string text) => Visible().Where(v => v.control && Matches(v.line, text))
        .OrderBy(v => v.line.StartsWith("[" + text + "]", StringComparison.OrdinalIgnoreCase) ? 0 : 1).Select(v => v.control).FirstOrDefault();

    void Click(string text)
    {
        // Control prefers a label beginning with the whole text in brackets, so click Play takes
        // "[Play]" over an earlier "[Play online]". Otherwise it takes the first control on screen
        // whose line contains the text, or null.
        var control = Control(text);
        if (!control) { Say("No button \"" + text + "\" on screen."); return; }
        if (!control.IsInteractable()) { Say("That button is disabled."); return; }
        if (control is Toggle toggle) toggle.Press(); else ((Button)control).Press();
        // One frame is stepped so the press takes effect before the reply is gathered.
        Host.Step(Frame);
    }

    void Key(string name)
    {
        // Names are KeyCode members matched without regard to case, so "escape" is KeyCode.Escape;
        // a number also parses, as the member with that value.
        if (!Enum.TryParse(name, true, out KeyCode key)) { Say("Unknown key: " + name); return; }
        // The key is down for exactly one frame and is released afterwards, so code checking for a
        // press sees it once.
        ZInput.Pressed.Add(key);
        Host.Step(Frame);
        ZInput.Pressed.Clear();
    }

    /// <summary>Points at a control and prints what appears: the plug-in's own panel, or the game's tooltip.</summary>
    void Hover(string text)
    {
        var control = Control(text);
        if (control)
        {
            // Removing each earlier line once from this snapshot keeps only lines that are new
            // after the pointer enters. Repeats are counted, so a second copy of a text already on
            // screen counts as new.
            var before = Visible().Select(v => v.line).ToList();
            foreach (var handler in control.GetComponents<IPointerEnterHandler>()) handler.OnPointerEnter(new PointerEventData());
            var shown = Visible().Select(v => v.line).Where(l => !before.Remove(l)).ToList();
            var tooltip = control.GetComponent<UITooltip>();
            // New lines, such as the plug-in's panel, come first; otherwise the game's UITooltip
            // topic and text are used when its text is non-empty.
            if (shown.Count > 0) shown.ForEach(Say);
            else if (tooltip && tooltip.m_text != "") { Say(Clean(tooltip.m_topic)); Say(Clean(tooltip.m_text)); }
            else Say("No tooltip.");
            // The pointer leaves again so the panel does not stay open into the next command.
            foreach (var handler in control.GetComponents<IPointerExitHandler>()) handler.OnPointerExit(new PointerEventData());
            return;
        }
        // With no matching control, an inventory item's tooltip is tried next, then a portal or
        // altar within 10 m.
        var item = Item(text);
        if (item != null) { Say(Clean(item.m_shared.m_name)); Say(Clean(ItemDrop.ItemData.GetTooltip(item, item.m_quality, false, item.m_worldLevel))); return; }
        var hovered = Near(10f).FirstOrDefault(g => Matches(Name(g), text) && HoverText(g) != null);
        Say(hovered ? Clean(HoverText(hovered)) : "Nothing called \"" + text + "\" to point at.");
    }

    /// <summary>
    /// Only portals and offering bowls give hover text; anything else gives null, which Hover and
    /// Describe skip.
    /// </summary>
    static string HoverText(GameObject g) =>
        g.GetComponent<TeleportWorld>()?.GetHoverText() ?? g.GetComponentInChildren<OfferingBowl>()?.GetHoverText();

    void Wait(string seconds)
    {
        // Parsed with the invariant culture, so 0.5 works under any locale; a negative or
        // unreadable number prints the usage.
        if (!float.TryParse(seconds, NumberStyles.Float, CultureInfo.InvariantCulture, out float time) || time < 0) { Say("wait SECONDS"); return; }
        for (float t = 0; t < time && !Quit; t += Frame) Host.Step(Frame);
    }

    // ---- The world ----

    /// <summary>The world's objects near the player: characters, drops, chests, portals, altars and other visible things.</summary>
    static IEnumerable<GameObject> Near(float range)
    {
        var player = Viking;
        // Empty when there is no local player, so world commands find nothing outside a world.
        if (!player) return Enumerable.Empty<GameObject>();
        var p = player.transform.position;
        // The && binds tighter than ||, so the Heightmap test only drops objects that were kept
        // for a renderer. A character, drop, chest, portal or altar is kept whatever else it
        // carries, and results come nearest first.
        return Host.SceneObjects().Where(g => g != player.gameObject && g.GetComponent<Canvas>() == null &&
                (g.GetComponent<Character>() || g.GetComponent<ItemDrop>() || g.GetComponent<Container>() || g.GetComponent<TeleportWorld>() ||
                 g.GetComponentInChildren<OfferingBowl>() || g.GetComponentInChildren<Renderer>() && !g.GetComponent<Heightmap>()))
            .Where(g => Vector3.Distance(g.transform.position, p) <= range)
            .OrderBy(g => Vector3.Distance(g.transform.position, p));
    }

    static string Describe(GameObject g)
    {
        var c = g.GetComponent<Character>();
        // Health is rounded up, so 7.2 of 10 reads (8/10).
        if (c) return $"{Name(g)} ({Mathf.CeilToInt(c.GetHealth())}/{Mathf.CeilToInt(c.GetMaxHealth())})";
        var drop = g.GetComponent<ItemDrop>();
        if (drop) return $"{Name(g)} x{drop.m_itemData.m_stack} (item)";
        var chest = g.GetComponent<Container>();
        if (chest) return $"{Name(g)} ({chest.GetInventory().GetAllItems().Count} items)";
        return Name(g) + (HoverText(g) is string hover ? ": " + Clean(hover).Replace("\n", " ") : "");
    }

    void Where()
    {
        var player = Viking;
        if (!player) { Say("You are not in a world."); return; }
        var p = player.transform.position;
        // The stage is read by reflection from the plug-in's static ArenaStage.Current field,
        // public or not. When the type or field is absent the value is null and prints as nothing
        // after "stage".
        var stage = Type.GetType("OdinsTrials.ArenaStage, OdinsTrials")?.GetField("Current", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(null);
        Say($"Position ({p.x:0.0}, {p.y:0.00}, {p.z:0.0}), {player.GetCurrentBiome()}, stage {stage}{(player.IsOnGround() ? ", on the ground" : "")}" +
            (ParticleMist.IsInMist(p) ? ", in mist" : "") + (Heightmap.GetLava(p) > .5f ? ", on lava" : ""));
        // Every object within 60 m follows, nearest first, with its distance right-aligned in five
        // characters.
        foreach (var g in Near(60f)) Say($"  {Vector3.Distance(g.transform.position, p),5:0.0} m  {Describe(g)}  ({g.transform.position.x:0.0}, {g.transform.position.z:0.0})");
    }

    void Goto(string where)
    {
        var player = Viking;
        if (!player) { Say("You are not in a world."); return; }
        var words = where.Split(' ');
        Vector3 target; GameObject thing = null;
        // Exactly two numbers mean coordinates at the player's current height. Anything else, even
        // a single number, is a name searched for within 1000 m, nearest first.
        if (words.Length == 2 && float.TryParse(words[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) &&
            float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
            target = new Vector3(x, player.transform.position.y, z);
        else
        {
            thing = Near(1000f).FirstOrDefault(g => Matches(Name(g), where));
            if (!thing) { Say("Nothing called \"" + where + "\" nearby."); return; }
            target = thing.transform.position;
            // Beside a creature, on top of anything else.
            if (thing.GetComponent<Character>())
            {
                // The player lands 1.5 m from the creature on the side it approached from, so from
                // (0, 0) towards a creature at (10, 0) ends at (8.5, 0). When standing within 0.1
                // m of it, the player steps back along negative z instead.
                var away = player.transform.position - target; away.y = 0;
                target += (away.sqrMagnitude > .01f ? away.normalized : Vector3.back) * 1.5f;
            }
        }
        float ground = 0;
        // Where the zone knows the ground height, the player is set 5 cm above it.
        bool known = ZoneSystem.instance && ZoneSystem.instance.GetGroundHeight(target, out ground);
        if (known) target.y = ground + .05f;
        SetDown(player, target);
        // The player turns to face the thing. The tiny forward offset keeps the look direction
        // from being zero when the target is the thing's own position.
        if (thing) player.transform.rotation = Quaternion.LookRotation(new Vector3(thing.transform.position.x - target.x, 0, thing.transform.position.z - target.z) + Vector3.forward * 1e-4f);
        Host.Step(Frame);
        // Ground that loads as the player arrives is stood on too.
        if (!known && ZoneSystem.instance && ZoneSystem.instance.GetGroundHeight(target, out ground)) { target.y = ground + .05f; SetDown(player, target); }
        Say($"You are at ({player.transform.position.x:0.0}, {player.transform.position.z:0.0}).");
    }

    /// <summary>A walk, not a fall: any fall is measured from where the walk ends.</summary>
    static void SetDown(Player player, Vector3 target)
    {
        player.transform.position = target;
        // Resetting this private field stops the next physics step from counting the move as a
        // fall from the old height. If the field is not found, this step is silently skipped.
        typeof(Character).GetField("m_maxAirAltitude", BindingFlags.NonPublic | BindingFlags.Instance)?.SetValue(player, target.y);
    }

    void Attack(bool secondary)
    {
        var player = Viking;
        if (!player || player.IsDead()) { Say("You can't attack now."); return; }
        // Picks the nearest living enemy within 4 m plus its radius; when there is none, the
        // attack still starts as a swing at nothing.
        var target = Character.GetAllCharacters().Where(c => c && c != player && !c.IsDead() && BaseAI.IsEnemy(player, c) &&
            Vector3.Distance(c.transform.position, player.transform.position) <= 4f + c.GetRadius())
            .OrderBy(c => Vector3.Distance(c.transform.position, player.transform.position)).FirstOrDefault();
        // The name is taken before the attack because a slain target may be destroyed during it.
        string name = target ? Name(target.gameObject) : null;
        if (!player.StartAttack(target, secondary)) { Say("You can't attack now."); return; }
        for (int frame = 0; frame < 60 && player.InAttack(); frame++) Host.Step(Frame);
        // A destroyed target compares false with Unity's null test, so it is reported as dead.
        if (name == null) Say("You swing at nothing.");
        else if (!target || target.IsDead()) Say(name + " dies.");
        else Say($"{name}: {Mathf.CeilToInt(target.GetHealth())}/{Mathf.CeilToInt(target.GetMaxHealth())} health.");
    }

    /// <summary>
    /// Gives the item's prefab name, or its shared name token when it has no drop prefab.
    /// </summary>
    static string Prefab(ItemDrop.ItemData item) => item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name;
    /// <summary>
    /// An exact prefab name wins. Otherwise it is the first item, in inventory order, whose prefab
    /// or shared name contains the text, and null when there is no player or no match.
    /// </summary>
    static ItemDrop.ItemData Item(string text) => Viking?.GetInventory().GetAllItems()
        .OrderBy(i => Prefab(i).Equals(text, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
        .FirstOrDefault(i => Matches(Prefab(i), text) || Matches(i.m_shared.m_name, text));

    void Inventory()
    {
        var player = Viking;
        if (!player) { Say("You are not in a world."); return; }
        foreach (var i in player.GetInventory().GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x))
            Say($"{Prefab(i)} ({Clean(i.m_shared.m_name)})  Q{i.m_quality}/{i.m_shared.m_maxQuality}  x{i.m_stack}" +
                (i.m_shared.m_useDurability ? $"  durability {i.m_durability:0}/{i.GetMaxDurability():0}" : "") +
                (i.m_equipped ? "  equipped" : "") + $"  slot {i.m_gridPos}" +
                (i.m_customData.Count > 0 ? "  [" + string.Join(", ", i.m_customData.Keys) + "]" : ""));
        if (player.GetInventory().GetAllItems().Count == 0) Say("Your inventory is empty.");
    }

    /// <summary>A right-click on the item's cell in the inventory, which opens for it if closed.</summary>
    void Use(string text)
    {
        var item = Item(text);
        if (item == null) { Say("You have no \"" + text + "\"."); return; }
        var gui = InventoryGui.instance;
        bool open = InventoryGui.IsVisible();
        // The inventory is opened for the item if it was closed, and a zero-length step runs so
        // its cells are current without game time passing.
        if (!open) gui.Show(null);
        Host.Step(0);
        // Finds the cell at the item's grid position, leaving out the container grid so a chest
        // open beside the inventory is not hit.
        var cell = gui.GetComponentsInChildren<InventoryElement>().FirstOrDefault(e => e.m_pos == item.m_gridPos && !e.transform.IsChildOf(gui.m_containerGrid.transform));
        var input = cell ? cell.GetComponent<UIInputHandler>() : null;
        // Calls the cell's right-click handler directly; a cell without one means the item cannot
        // be used.
        if (input && input.m_onRightDown != null) input.m_onRightDown(input);
        else Say("You can't use that.");
        // Closes the inventory only if this command opened it and it is still open.
        if (!open && InventoryGui.IsVisible()) gui.Hide();
        Host.Step(Frame);
    }

    void Drop(string text)
    {
        var item = Item(text);
        if (item == null) { Say("You have no \"" + text + "\"."); return; }
        // Drops one of the stack; Viking is set here because Item found an item.
        Say(Viking.DropItem(Viking.GetInventory(), item, 1) ? "You drop " + Clean(item.m_shared.m_name) + "." : "You can't drop that.");
    }

    void Interact(string text)
    {
        var player = Viking;
        // Acts on the nearest portal, chest, altar or drop within 3 m.
        var thing = Near(3f).FirstOrDefault(g => g.GetComponent<TeleportWorld>() || g.GetComponent<Container>() || g.GetComponentInChildren<OfferingBowl>() || g.GetComponent<ItemDrop>());
        if (!thing) { Say("There is nothing here to use."); return; }
        var bowl = thing.GetComponentInChildren<OfferingBowl>();
        // Given an item, only an altar can take it; with anything else the reply is "Nothing
        // happens."
        if (text != "")
        {
            var item = Item(text);
            if (item == null) Say("You have no \"" + text + "\".");
            else if (!bowl || !bowl.UseItem(player, item)) Say("Nothing happens.");
        }
        else if (thing.GetComponent<TeleportWorld>() is TeleportWorld portal) { Say(Clean(portal.GetHoverText())); portal.Interact(player, false, false); }
        else if (thing.GetComponent<Container>() is Container chest) chest.Interact(player, false, false);
        else if (bowl) bowl.Interact(player, false, false);
        else player.Pickup(thing);
        Host.Step(Frame);
    }

    void Creatures()
    {
        foreach (var c in Character.GetAllCharacters().Where(c => c && !c.IsPlayer() && !c.IsDead()))
        {
            var zdo = c.GetComponent<ZNetView>()?.GetZDO();
            // The run tag is stored on the creature's ZDO under the plug-in's key; creatures
            // without one show no run.
            var run = zdo?.GetString("OdinsTrials.Creature") ?? "";
            Say($"{Name(c.gameObject)}  level {c.GetLevel()}  {Mathf.CeilToInt(c.GetHealth())}/{Mathf.CeilToInt(c.GetMaxHealth())}  at ({c.transform.position.x:0.0}, {c.transform.position.z:0.0})" + (run != "" ? "  run " + run : ""));
        }
    }
}
