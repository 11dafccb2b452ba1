// Stand-in for the game's interface: the title screen (FejdStartup), the pause menu (Menu), the HUD,
// messages, minimap, popups, and the inventory with its grids and item cells. Each holds the plain
// widgets the plug-in reaches; the start program reads their texts as the screen.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>The widgets the stand-in's screens are built from.</summary>
public static class Widgets
{
    public static TMP_FontAsset Font;
    public static RectTransform Rect(Transform parent, string name, Vector2 size, Vector2 position)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        rect.sizeDelta = size; rect.anchoredPosition = position;
        return rect;
    }
    public static TMP_Text Text(Transform parent, string name, string text = "")
    {
        var label = Rect(parent, name, new Vector2(300, 30), Vector2.zero).gameObject.AddComponent<TextMeshProUGUI>();
        label.font = Font; label.text = text;
        return label;
    }
    public static Button Button(Transform parent, string name, string label, UnityAction action = null)
    {
        var rect = Rect(parent, name, new Vector2(300, 50), Vector2.zero);
        var button = rect.gameObject.AddComponent<Button>();
        button.targetGraphic = rect.gameObject.AddComponent<Image>();
        Text(rect, "Text", label);
        if (action != null) button.onClick.AddListener(action);
        return button;
    }
    public static Toggle Toggle(Transform parent, string name, string label)
    {
        var rect = Rect(parent, name, new Vector2(300, 40), Vector2.zero);
        var toggle = rect.gameObject.AddComponent<Toggle>();
        Text(rect, "Label", label);
        return toggle;
    }
    /// <summary>A screen-space canvas the size of the screen, its centre at the screen's centre.</summary>
    public static RectTransform Canvas(string name, int order = 0)
    {
        var root = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        root.sizeDelta = new Vector2(Screen.width, Screen.height);
        root.localPosition = new Vector3(Screen.width / 2f, Screen.height / 2f, 0);
        var canvas = root.gameObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = order;
        return root;
    }
    public static RectTransform Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.sizeDelta = Vector2.zero; rect.anchoredPosition = Vector2.zero;
        return rect;
    }
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public GameObject m_menuList, m_startGamePanel, m_worldList;
    public Toggle m_openServerToggle, m_publicServerToggle, m_crossplayServerToggle;
    Button[] m_menuButtons;
    List<World> m_worlds = new List<World>();
    List<PlayerProfile> m_profiles = new List<PlayerProfile>();
    int m_profileIndex;
    ServerJoinData m_queuedJoinServer;
    World m_world;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    void Start()
    {
        m_menuList.SetActive(true);
        m_startGamePanel.SetActive(false);
        m_menuButtons = m_menuList.GetComponentsInChildren<Button>();
    }

    /// <summary>The game's own start: the first saved character, or a new one.</summary>
    public void OnStartGame()
    {
        m_profiles = PlayerProfile.All();
        if (m_profiles.Count == 0)
        {
            var profile = new PlayerProfile("viking", FileHelpers.FileSource.Local);
            profile.SetName("Viking"); profile.Save();
            m_profiles.Add(profile);
        }
        m_profileIndex = 0;
        OnCharacterStart();
    }

    /// <summary>Opens the world choice for the chosen character.</summary>
    public void OnCharacterStart()
    {
        if (m_profiles.Count == 0) return;
        m_menuList.SetActive(false);
        m_startGamePanel.SetActive(true);
        m_worlds = SaveSystem.GetWorldList();
        ShowWorlds();
    }

    void ShowWorlds()
    {
        foreach (Transform old in m_worldList.transform) Object.Destroy(old.gameObject);
        for (int i = 0; i < m_worlds.Count; i++)
        {
            int index = i;
            Widgets.Button(m_worldList.transform, "World", (m_world != null && m_worlds[i].m_uid == m_world.m_uid ? "> " : "") + m_worlds[i].m_name, () => OnSelectWorld(index));
        }
    }

    void OnSelectWorld(int index) { m_world = m_worlds[index]; ShowWorlds(); }

    public void OnNewWorld()
    {
        var world = new World("World " + (m_worlds.Count + 1), Guid.NewGuid().ToString("N").Substring(0, 10));
        world.SaveWorldFWLData(DateTime.Now);
        m_worlds = SaveSystem.GetWorldList();
        OnSelectWorld(m_worlds.FindIndex(w => w.m_uid == world.m_uid));
    }

    /// <summary>Loads the chosen world with the chosen character when the frame ends.</summary>
    public void OnWorldStart()
    {
        if (m_world == null || m_profiles.Count == 0) return;
        var world = m_world; var profile = m_profiles[m_profileIndex];
        Host.EndOfFrame(() => Boot.GameScene(world, profile));
    }

    public void OnSelelectCharacterBack()
    {
        m_startGamePanel.SetActive(false);
        m_menuList.SetActive(true);
    }

    public void OnQuit() => Application.Quit();
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public GameObject m_root;
    public Transform m_menuDialog;
    public Button m_continueButton, m_saveButton, m_logoutButton;
    bool m_rebuildLayout, visible;
    Button m_firstMenuButton;

    void Awake() { instance = this; m_root.SetActive(false); }
    void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance && instance.visible;
    public static bool IsActive() => IsVisible();

    /// <summary>Opens the pause menu; a single-player game pauses while it is open.</summary>
    public void Show()
    {
        visible = true;
        m_root.SetActive(true);
        Game.Pause();
        UpdateNavigation();
    }
    public void Hide()
    {
        visible = false;
        m_root.SetActive(false);
        Game.Unpause();
    }
    public void OnClose() => Hide();
    public void OnManualSave()
    {
        if (Game.instance) Game.instance.SavePlayerProfile();
        if (MessageHud.instance) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "Game saved.");
    }
    public void OnLogout()
    {
        Hide();
        if (Game.instance) Game.instance.Logout();
    }

    /// <summary>Links the dialog's active buttons top to bottom and picks the first for focus.</summary>
    void UpdateNavigation()
    {
        var buttons = m_menuDialog.GetComponentsInChildren<Button>().Where(b => b.transform.parent == m_menuDialog).ToArray();
        for (int i = 0; i < buttons.Length; i++)
            buttons[i].navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnUp = i > 0 ? buttons[i - 1] : null, selectOnDown = i + 1 < buttons.Length ? buttons[i + 1] : null };
        m_firstMenuButton = buttons.FirstOrDefault();
        m_rebuildLayout = true;
    }

    void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.Escape) && !InventoryGui.IsVisible() && !UnifiedPopup.IsVisible())
        {
            if (visible) OnClose();
            else if (Player.m_localPlayer) Show();
        }
        if (!visible || !m_rebuildLayout) return;
        m_rebuildLayout = false;
        int row = 0;
        foreach (Transform child in m_menuDialog)
            if (child.gameObject.activeSelf && child is RectTransform rect) rect.anchoredPosition = new Vector2(0, 120 - 60 * row++);
        if (m_firstMenuButton) m_firstMenuButton.Select();
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public CanvasGroup m_loadingScreen;
    public Image m_damageScreen;
    public TMP_Text m_healthText, m_staminaText, m_effectsText;
    public TMP_Text[] m_foodNames = new TMP_Text[3], m_foodTime = new TMP_Text[3];
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>
    /// Always false in this stub, unlike the game, where it is true while the player has hidden the
    /// HUD.
    /// </summary>
    public static bool IsUserHidden() => false;

    void Update()
    {
        var player = Player.m_localPlayer;
        bool loading = !player || !Game.instance || Game.instance.WaitingForRespawn() || player.IsTeleporting();
        m_loadingScreen.alpha = loading ? 1f : 0f;
        m_loadingScreen.gameObject.SetActive(loading);
        m_rootObject.SetActive(!loading);
        if (loading) return;
        m_healthText.text = $"Health {Mathf.CeilToInt(player.GetHealth())}/{Mathf.CeilToInt(player.GetMaxHealth())}";
        m_staminaText.text = $"Stamina {Mathf.CeilToInt(player.GetStamina())}/{Mathf.CeilToInt(player.GetMaxStamina())}";
        m_effectsText.text = string.Join(", ", player.GetSEMan().GetStatusEffects().Select(s => s.m_name + (s.m_ttl > 0 ? $" {Mathf.CeilToInt(s.GetRemaningTime())}s" : "")));
        UpdateFood(player);
    }

    /// <summary>Each food's name and the minutes it has left.</summary>
    public void UpdateFood(Player player)
    {
        var foods = player.GetFoods();
        for (int i = 0; i < m_foodTime.Length; i++)
        {
            bool eaten = i < foods.Count;
            m_foodNames[i].text = eaten ? Localization.instance.Localize(foods[i].m_item.m_shared.m_name) : "";
            m_foodTime[i].text = eaten ? Mathf.CeilToInt(foods[i].m_time / 60f) + "m" : "";
        }
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    /// <summary>Every message shown, oldest first; the start program prints and empties it.</summary>
    public static readonly List<string> Shown = new List<string>();
    public TMP_Text m_messageText, m_messageCenterText;
    public Image m_messageIcon;
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        text = Localization.instance.Localize(text);
        (type == MessageType.Center ? m_messageCenterText : m_messageText).text = text;
        Shown.Add(text);
    }
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public RawImage m_mapImageSmall;
    public TMP_Text m_biomeNameSmall;
    public RectTransform m_windMarker;
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>
    /// Always false in this stub, unlike the game, where it is true while the large map is open.
    /// </summary>
    public static bool IsOpen() => false;
    void Update() { if (Player.m_localPlayer) m_biomeNameSmall.text = Player.m_localPlayer.GetCurrentBiome().ToString(); }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>
    /// Always false in this stub, unlike the game, where it is true while the chat input has focus.
    /// </summary>
    public bool HasFocus() => false;
}

/// <summary>
/// Both IsVisible checks are always false in this stub, unlike the game, where they report whether
/// the console or the text input dialog is showing.
/// </summary>
public class Console : MonoBehaviour { public static bool IsVisible() => false; }
public class TextInput : MonoBehaviour { public static bool IsVisible() => false; }

public delegate void PopupButtonCallback();
public abstract class PopupBase { public string m_header, m_text; }
public class YesNoPopup : PopupBase
{
    public PopupButtonCallback m_yes, m_no;
    public YesNoPopup(string header, string text, PopupButtonCallback yesCallback, PopupButtonCallback noCallback, bool localizeText = true, bool critical = false)
    { m_header = header; m_text = text; m_yes = yesCallback; m_no = noCallback; }
}
public class WarningPopup : PopupBase
{
    public PopupButtonCallback m_ok;
    public WarningPopup(string header, string text, PopupButtonCallback okCallback, bool localizeText = true)
    { m_header = header; m_text = text; m_ok = okCallback; }
}

/// <summary>A stack of popups; the top one shows with its buttons.</summary>
public class UnifiedPopup : MonoBehaviour
{
    static UnifiedPopup instance;
    readonly Stack<PopupBase> m_popups = new Stack<PopupBase>();
    public GameObject m_panel;
    public TMP_Text m_header, m_text;
    public Button m_yes, m_no, m_ok;
    void Awake()
    {
        instance = this;
        m_yes.onClick.AddListener(() => (m_popups.Peek() as YesNoPopup)?.m_yes?.Invoke());
        m_no.onClick.AddListener(() => (m_popups.Peek() as YesNoPopup)?.m_no?.Invoke());
        m_ok.onClick.AddListener(() => (m_popups.Peek() as WarningPopup)?.m_ok?.Invoke());
        Refresh();
    }
    void OnDestroy() { if (instance == this) instance = null; }
    public static void Push(PopupBase popup) { instance.m_popups.Push(popup); instance.Refresh(); }
    public static void Pop() { if (instance && instance.m_popups.Count > 0) instance.m_popups.Pop(); if (instance) instance.Refresh(); }
    public static bool IsVisible() => instance && instance.m_popups.Count > 0;
    void Refresh()
    {
        var top = m_popups.Count > 0 ? m_popups.Peek() : null;
        m_panel.SetActive(top != null);
        if (top == null) return;
        m_header.text = top.m_header; m_text.text = top.m_text;
        m_yes.gameObject.SetActive(top is YesNoPopup); m_no.gameObject.SetActive(top is YesNoPopup); m_ok.gameObject.SetActive(top is WarningPopup);
    }
}

public class UITooltip : MonoBehaviour
{
    public string m_topic = "", m_text = "";
    public GameObject m_tooltipPrefab, m_gamepadFocusObject;
    public void Set(string topic, string text) { m_topic = topic; m_text = text; }
}

public class UIInputHandler : MonoBehaviour
{
    public Action<UIInputHandler> m_onLeftDown, m_onLeftClick, m_onLeftUp, m_onRightDown, m_onPointerEnter;
}

public class UIDragHandler : MonoBehaviour
{
    public Action<UIDragHandler> m_onBeginDrag, m_onEndDrag, m_onReleasedOn;
}

public class UIGroupHandler : MonoBehaviour { }

namespace GuiUtils.source.OptionsElements
{
    /// <summary>A bar filled to a fraction.</summary>
    public class GuiBar : MonoBehaviour
    {
        public float m_value;
        public void SetValue(float value) => m_value = value;
    }
}

/// <summary>One cell of an inventory grid.</summary>
public class InventoryElement : MonoBehaviour
{
    public Image m_icon, m_equiped, m_queued, m_noteleport, m_food, m_dropFocus;
    public TMP_Text m_amount, m_quality, m_name;
    public GameObject m_selected;
    public GuiUtils.source.OptionsElements.GuiBar m_durability;
    public UITooltip m_tooltip;
    public Button m_button;
    public Vector2i m_pos;
    public void Initialize(int x, int y) => m_pos = new Vector2i(x, y);
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move }
    public GameObject m_elementPrefab;
    public UIGroupHandler m_uiGroup;
    internal Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    internal Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    Inventory m_inventory;
    readonly List<InventoryElement> m_elements = new List<InventoryElement>();
    Vector2i m_gamepadSelection;
    public Inventory GetInventory() => m_inventory;

    /// <summary>One cell per grid position, showing the item there.</summary>
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        int cells = inventory.GetWidth() * inventory.GetHeight();
        while (m_elements.Count > cells) { Object.Destroy(m_elements[m_elements.Count - 1].gameObject); m_elements.RemoveAt(m_elements.Count - 1); }
        while (m_elements.Count < cells)
        {
            var element = Object.Instantiate(m_elementPrefab, transform).GetComponent<InventoryElement>();
            element.Initialize(m_elements.Count % inventory.GetWidth(), m_elements.Count / inventory.GetWidth());
            // A click always reports Modifier.Select in this stub, unlike the game, whose grid
            // reports Split or Move when a modifier key is held with the click.
            element.m_button.onClick.AddListener(() => m_onSelected?.Invoke(this, m_inventory.GetItemAt(element.m_pos.x, element.m_pos.y), element.m_pos, Modifier.Select));
            element.GetComponent<UIInputHandler>().m_onRightDown = h => m_onRightClick?.Invoke(this, m_inventory.GetItemAt(element.m_pos.x, element.m_pos.y), element.m_pos);
            m_elements.Add(element);
        }
        foreach (var element in m_elements)
        {
            var item = inventory.GetItemAt(element.m_pos.x, element.m_pos.y);
            bool filled = item != null;
            element.m_icon.enabled = filled; element.m_icon.sprite = filled ? item.GetIcon() : null;
            element.m_name.text = filled ? Localization.instance.Localize(item.m_shared.m_name) : "";
            element.m_amount.text = filled && item.m_stack > 1 ? "x" + item.m_stack : "";
            element.m_quality.text = filled && item.m_shared.m_maxQuality > 1 ? "Q" + item.m_quality : "";
            element.m_equiped.enabled = filled && item.m_equipped;
            element.m_selected.SetActive(item != null && item == dragItem);
            element.m_durability.SetValue(filled && item.m_shared.m_useDurability ? item.m_durability / item.GetMaxDurability() : 1f);
            if (filled) CreateItemTooltip(item, element.m_tooltip); else element.m_tooltip.Set("", "");
        }
        UpdateGamepad(Time.unscaledDeltaTime);
    }

    void UpdateGamepad(float dt)
    {
        if (!ZInput.IsExclusiveGamepadActive()) return;
        if (ZInput.GetButtonDown("JoyButtonA")) m_onSelected?.Invoke(this, m_inventory.GetItemAt(m_gamepadSelection.x, m_gamepadSelection.y), m_gamepadSelection, Modifier.Select);
    }
    void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip) =>
        tooltip.Set(item.m_shared.m_name, item.GetTooltip());
    public void SetGamepadSelection(Vector2i pos) => m_gamepadSelection = pos;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public GameObject m_root;
    public RectTransform m_player, m_container, m_crafting;
    public InventoryGrid m_playerGrid, m_containerGrid;
    public TMP_Text m_armor, m_craftingStationName, m_containerName;
    ItemDrop.ItemData m_dragItem;
    Inventory m_dragInventory;
    int m_dragAmount;
    Container m_currentContainer;
    UIGroupHandler m_activeGroup;
    bool visible;

    void Awake()
    {
        instance = this;
        m_root.SetActive(false);
        foreach (var grid in new[] { m_playerGrid, m_containerGrid }) { grid.m_onSelected = OnSelectedItem; grid.m_onRightClick = OnRightClickItem; }
    }
    void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance && instance.visible;
    public bool IsContainerOpen() => m_currentContainer;

    public void Show(Container container, int activeGroup = 1)
    {
        visible = true; m_root.SetActive(true);
        m_currentContainer = container;
        m_container.gameObject.SetActive(container);
        if (container) m_containerName.text = container.m_name;
        Update();
    }
    public void Hide()
    {
        visible = false; m_root.SetActive(false);
        m_currentContainer = null;
        SetupDragItem(null, null, 0);
    }

    void Update()
    {
        var player = Player.m_localPlayer;
        if (!player || player.IsDead()) { if (visible) Hide(); return; }
        if (visible && ZInput.GetKeyDown(KeyCode.Escape)) { ZInput.Pressed.Remove(KeyCode.Escape); Hide(); return; }
        if (ZInput.GetKeyDown(KeyCode.Tab)) { ZInput.Pressed.Remove(KeyCode.Tab); if (visible) Hide(); else if (!Menu.IsVisible()) Show(null); }
        if (!visible) return;
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        if (m_currentContainer) m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
        m_armor.text = "Armor " + Mathf.RoundToInt(player.GetBodyArmor());
    }

    void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item; m_dragInventory = inventory; m_dragAmount = amount;
    }

    /// <summary>A click on a cell: picks its item up, or puts the held item down there (swapping within one inventory).</summary>
    void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        var player = Player.m_localPlayer;
        var target = grid.GetInventory();
        if (m_dragItem == null) { if (item != null) SetupDragItem(item, target, item.m_stack); return; }
        if (!m_dragInventory.ContainsItem(m_dragItem)) { SetupDragItem(null, null, 0); return; }
        if (m_dragInventory != target && m_dragItem.m_equipped) player.UnequipItem(m_dragItem, false);
        if (item != null && item != m_dragItem && m_dragInventory == target && item.m_shared.m_name != m_dragItem.m_shared.m_name)
            target.Swap(item, m_dragItem);
        else target.MoveItemToThis(m_dragInventory, m_dragItem, m_dragAmount, pos.x, pos.y);
        SetupDragItem(null, null, 0);
    }

    void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (item != null && Player.m_localPlayer && grid == m_playerGrid) Player.m_localPlayer.UseItem(grid.GetInventory(), item, true);
    }

    void MoveToLowerInventoryGrid(Vector2i previousGridPosition)
    {
        if (IsContainerOpen()) SetActiveGroup(m_containerGrid.m_uiGroup, false);
    }
    void SetActiveGroup(UIGroupHandler group, bool playSound) => m_activeGroup = group;

    /// <summary>The workbench makes ten wood arrows.</summary>
    void DoCrafting(Player player)
    {
        var arrows = ObjectDB.instance.GetItemPrefab("ArrowWood");
        // The stub always adds ten wood arrows without a recipe, station or cost, unlike the game,
        // which crafts the selected recipe and spends its resources.
        if (arrows && player.GetInventory().AddItem(arrows, 10)) player.Message(MessageHud.MessageType.TopLeft, "Crafted 10 wood arrows.");
    }
    public void OnCraftPressed() { if (Player.m_localPlayer) DoCrafting(Player.m_localPlayer); }
    public void OnTakeAll() { if (m_currentContainer && Player.m_localPlayer) m_currentContainer.TakeAll(Player.m_localPlayer); }
}
