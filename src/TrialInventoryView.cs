/*
 * Adds a five-slot equipment strip under the player inventory panel, built from clones of the
 * player grid's element prefab and driven every frame by a postfix on InventoryGui.Update. Tick
 * hides the crafting panel, shifts an open container down to make room, redraws the slots every
 * 0.1 seconds and runs gamepad navigation while a slot has focus. Restore puts the crafting panel
 * and container back when the trial ends or the component is destroyed. Clicks, drags and drops
 * reuse InventoryGui's private drag state and OnSelectedItem through reflection, with
 * TrialEquipmentSlots.Suspended raised around each move and Sync called afterward. Further patches
 * skip DoCrafting in a trial, move gamepad focus between grid and strip, and unequip a stored item
 * dragged back into the grid.
 */
using HarmonyLib;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace OdinsTrials
{
    internal sealed class TrialInventoryView : MonoBehaviour
    {
        /// <summary>
        /// Indexed by slot number; Drop compares TrialEquipmentSlots.Kind(item) with this index, so
        /// the order must match the kinds Kind returns.
        /// </summary>
        internal static readonly string[] Names = { "Head", "Chest", "Legs", "Cape", "Active arrow" };
        /// <summary>
        /// Reflection handles to private InventoryGui and InventoryGrid members, resolved once when
        /// the type loads.
        /// </summary>
        private static readonly FieldInfo drag = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
        private static readonly FieldInfo dragInventory = AccessTools.Field(typeof(InventoryGui), "m_dragInventory");
        private static readonly MethodInfo setupDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
        private static readonly MethodInfo onSelectedItem = AccessTools.Method(typeof(InventoryGui), "OnSelectedItem");
        private static readonly MethodInfo tooltip = AccessTools.Method(typeof(InventoryGrid), "CreateItemTooltip");

        /// <summary>
        /// Explicit parameter types pick the (UIGroupHandler, bool) overload of SetActiveGroup.
        /// </summary>
        private static readonly MethodInfo group = AccessTools.Method(
            typeof(InventoryGui),
            "SetActiveGroup",
            new Type[]
            {
                typeof(UIGroupHandler),
                typeof(bool)
            });

        /// <summary>
        /// One element per entry in Names; the array index is the slot number.
        /// </summary>
        internal readonly InventoryElement[] Slots = new InventoryElement[5];
        internal RectTransform Panel;
        private InventoryGui gui;
        /// <summary>
        /// hiddenCraft is set on the first trial frame and craftWasActive keeps the crafting
        /// panel's state from before it was hidden, so Restore can put it back as it was.
        /// </summary>
        private bool hiddenCraft;
        private bool craftWasActive;
        /// <summary>
        /// Saved container layout, valid only while containerMoved is true.
        /// </summary>
        private bool containerMoved;
        private float nextRefresh;
        private Vector2 containerMin;
        private Vector2 containerMax;
        private Vector2 containerPivot;
        private Vector2 containerSize;
        private Vector2 containerPosition;
        /// <summary>
        /// Gamepad-focused slot, or -1 for none; while it is 0 or more the player grid's own
        /// UpdateGamepad is skipped.
        /// </summary>
        internal int Focus = -1;

        /// <summary>
        /// Null when no drag is in progress.
        /// </summary>
        internal static ItemDrop.ItemData Drag(InventoryGui g)
        {
            return (ItemDrop.ItemData)drag.GetValue(g);
        }

        internal static Inventory DragInventory(InventoryGui g)
        {
            return (Inventory)dragInventory.GetValue(g);
        }

        internal void Initialize(InventoryGui value)
        {
            gui = value;
            // The anchors and pivot set below stretch the strip along the bottom edge of the
            // player panel with its top edge as pivot, so it hangs downward from there.
            Panel = NativeInventoryArt.Rect("OdinsTrials_EquipmentStrip", gui.m_player, new Vector2(0f, 142f), new Vector2(0f, -6f));
            Panel.anchorMin = new Vector2(0f, 0f);
            Panel.anchorMax = new Vector2(1f, 0f);
            Panel.pivot = new Vector2(0.5f, 1f);
            NativeInventoryArt.Background(Panel, gui.m_player);
            var heading = NativeInventoryArt.Text(Panel, "Equipment heading", "EQUIPMENT", gui.m_craftingStationName, 24,
                new Vector2(340f, 30f), new Vector2(0f, -20f));
            heading.rectTransform.anchorMin = heading.rectTransform.anchorMax = new Vector2(.5f, 1f);
            // Five equal columns: center is (i + 0.5) / 5, giving anchor x values 0.1, 0.3, 0.5,
            // 0.7 and 0.9.
            for (var i = 0; i < 5; i++)
            {
                // A copy of the loop index for the lambdas; capturing i itself would leave every
                // handler seeing 5 after the loop ends.
                var slot = i;
                var center = (i + .5f) / 5f;
                var label = NativeInventoryArt.Text(Panel, "Slot label " + i, Names[i], gui.m_armor, 17,
                    new Vector2(100f, 24f), new Vector2(0f, -53f));
                label.rectTransform.anchorMin = label.rectTransform.anchorMax = new Vector2(center, 1f);
                var element = Instantiate(gui.m_playerGrid.m_elementPrefab, Panel);
                element.name = "OdinsTrials_EquipmentSlot" + i;
                var element_rect = (RectTransform)element.transform;
                element_rect.anchorMin = element_rect.anchorMax = new Vector2(center, 1f);
                element_rect.pivot = new Vector2(.5f, .5f);
                element_rect.anchoredPosition = new Vector2(0f, -99f);
                element_rect.sizeDelta = new Vector2(62f, 62f);
                var view = element.GetComponent<InventoryElement>();
                view.Initialize(i, Player.m_localPlayer.GetInventory().GetHeight());
                Slots[i] = view;
                var binding = element.transform.Find("binding");
                if (binding)
                {
                    binding.gameObject.SetActive(false);
                }
                // The cloned prefab's left-button handlers are cleared so left clicks reach only
                // the button listener below; right-press uses the item, and pointer entry drops
                // gamepad focus unless a gamepad is the exclusive input.
                var input = element.GetComponentInChildren<UIInputHandler>(true);
                input.m_onLeftDown = null;
                input.m_onLeftClick = null;
                input.m_onLeftUp = null;
                input.m_onRightDown = handler => Use(slot);
                input.m_onPointerEnter = handler => { if (!ZInput.IsExclusiveGamepadActive()) { Focus = -1; } };
                // Starting a drag picks up the slot's item and releasing on a slot drops the
                // dragged item there; the end-drag handler is cleared.
                var drag = element.GetComponentInChildren<UIDragHandler>(true);
                if (drag)
                {
                    drag.m_onBeginDrag = handler => BeginDrag(slot);
                    drag.m_onEndDrag = null;
                    drag.m_onReleasedOn = handler => Drop(slot);
                }
                // A fresh event discards listeners copied from the prefab, and navigation is
                // turned off so Unity UI navigation does not move focus; Controller handles
                // gamepad movement instead.
                view.m_button.onClick = new Button.ButtonClickedEvent();
                view.m_button.onClick.AddListener(() => { if (!ZInput.IsExclusiveGamepadActive()) Click(slot); });
                view.m_button.navigation = new Navigation { mode = Navigation.Mode.None };
            }
            // Starts hidden; Tick shows it only when its conditions hold.
            Panel.gameObject.SetActive(false);
        }

        internal void Tick()
        {
            var player = Player.m_localPlayer;
            // Maintain runs before the checks below so slot contents are current for this frame.
            TrialEquipmentSlots.Maintain(player);
            var trial = TrialEquipmentSlots.Enabled(player);
            if (trial)
            {
                // The state is saved only on the first trial frame, because hiding it below would
                // otherwise make the saved value false on every later frame.
                if (!hiddenCraft)
                {
                    craftWasActive = gui.m_crafting.gameObject.activeSelf;
                    hiddenCraft = true;
                }
                // Checked every frame so the crafting panel is hidden again if it gets activated
                // while the trial is on.
                if (gui.m_crafting.gameObject.activeSelf)
                {
                    gui.m_crafting.gameObject.SetActive(false);
                }
            }
            else
            {
                Restore();
            }
            // The strip shows only during a trial with the inventory open and the player alive;
            // otherwise focus is cleared so grid navigation resumes.
            var active = trial && InventoryGui.IsVisible() && !player.IsDead();
            if (Panel.gameObject.activeSelf != active)
            {
                Panel.gameObject.SetActive(active);
            }
            if (!active)
            {
                Focus = -1;
                return;
            }
            MoveContainer();
            // Unscaled time keeps the 0.1 second refresh running even when the game's time scale
            // is zero.
            if (Time.unscaledTime >= nextRefresh)
            {
                nextRefresh = Time.unscaledTime + .1f;
                Refresh();
            }
            if (Focus >= 0)
            {
                Controller();
            }
        }

        /// <summary>
        /// Saves the container layout once per opening and moves it 148 units down below the strip;
        /// the containerMoved check stops the offset from adding up on later frames, and a closed
        /// container is restored.
        /// </summary>
        private void MoveContainer()
        {
            if (!gui.IsContainerOpen())
            {
                RestoreContainer();
                return;
            }
            if (containerMoved)
            {
                return;
            }
            var rect = gui.m_container;
            containerMin = rect.anchorMin;
            containerMax = rect.anchorMax;
            containerPivot = rect.pivot;
            containerSize = rect.sizeDelta;
            containerPosition = rect.anchoredPosition;
            rect.anchoredPosition = containerPosition + new Vector2(0f, -148f);
            containerMoved = true;
        }

        private void RestoreContainer()
        {
            // Guards against a destroyed gui or container, since this also runs from OnDestroy.
            if (!containerMoved || !gui || !gui.m_container)
            {
                return;
            }
            var rect = gui.m_container;
            rect.anchorMin = containerMin;
            rect.anchorMax = containerMax;
            rect.pivot = containerPivot;
            rect.sizeDelta = containerSize;
            rect.anchoredPosition = containerPosition;
            containerMoved = false;
        }

        private void Restore()
        {
            RestoreContainer();
            if (hiddenCraft && gui && gui.m_crafting)
            {
                gui.m_crafting.gameObject.SetActive(craftWasActive);
                hiddenCraft = false;
            }
        }

        private void OnDestroy()
        {
            Restore();
            // The panel is parented under gui.m_player, not under this component's object, so it
            // is destroyed explicitly.
            if (Panel)
            {
                Destroy(Panel.gameObject);
            }
        }

        /// <summary>
        /// Copies slot contents into the cloned elements the way the native grid does, turning off
        /// markers that do not apply here.
        /// </summary>
        internal void Refresh()
        {
            var player = Player.m_localPlayer;
            if (!player)
            {
                return;
            }
            for (var i = 0; i < 5; i++)
            {
                var element = Slots[i];
                var item = TrialEquipmentSlots.Item(player, i);
                var filled = item != null;
                element.m_icon.enabled = filled;
                if (filled)
                {
                    element.m_icon.sprite = item.GetIcon();
                    element.m_icon.color = Color.white;
                }
                element.m_amount.enabled = false;
                // Quality shows only for items that can be upgraded past level 1.
                element.m_quality.enabled = filled && item.m_shared.m_maxQuality > 1;
                if (element.m_quality.enabled)
                {
                    element.m_quality.text = item.m_quality.ToString();
                }
                element.m_equiped.enabled = filled && item.m_equipped;
                element.m_queued.enabled = false;
                element.m_noteleport.enabled = false;
                element.m_food.enabled = false;
                element.m_dropFocus.enabled = false;
                element.m_selected.SetActive(i == Focus);
                // The bar shows only when an item is damaged; at 50 of 100 durability the bar is
                // set to 0.5.
                element.m_durability.gameObject.SetActive(filled && item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability());
                if (filled && item.m_shared.m_useDurability)
                {
                    element.m_durability.SetValue(item.m_durability / item.GetMaxDurability());
                }
                if (filled)
                {
                    // Filled slots reuse the player grid's tooltip builder; empty slots get the
                    // slot name and a hint.
                    tooltip.Invoke(gui.m_playerGrid, new object[] { item, element.m_tooltip });
                }
                else
                {
                    element.m_tooltip.m_topic = Names[i];
                    element.m_tooltip.m_text = "Drag matching equipment here.";
                }
            }
        }

        /// <summary>
        /// Ignored while a drag is already in progress; otherwise starts a native drag of the whole
        /// stack with the player inventory as its source.
        /// </summary>
        internal void BeginDrag(int slot)
        {
            var player = Player.m_localPlayer;
            if (!player || Drag(gui) != null)
            {
                return;
            }
            var item = TrialEquipmentSlots.Item(player, slot);
            if (item != null)
            {
                setupDrag.Invoke(gui, new object[] { item, player.GetInventory(), item.m_stack });
            }
        }

        /// <summary>
        /// A click while something is being dragged drops it here; otherwise it picks up the slot's
        /// item.
        /// </summary>
        internal void Click(int slot)
        {
            if (Drag(gui) != null)
            {
                Drop(slot);
                return;
            }
            BeginDrag(slot);
        }

        /// <summary>
        /// Returns false and changes nothing when nothing is dragged, the item belongs to another
        /// slot, or the player is mid-action.
        /// </summary>
        internal bool Drop(int slot)
        {
            var player = Player.m_localPlayer;
            var item = Drag(gui);
            if (!player || item == null)
            {
                return false;
            }
            if (TrialEquipmentSlots.Kind(item) != slot)
            {
                SurvivalPlugin.Notice("Use the matching equipment slot.");
                return false;
            }
            if (TrialWeaponEquip.Locked(player))
            {
                SurvivalPlugin.Notice("Finish your current action first.");
                return false;
            }
            var inventory = player.GetInventory();
            // Suspended is raised before the native move and lowered in the finally block, so it
            // stays balanced on early return or exception.
            TrialEquipmentSlots.Suspended++;
            try
            {
                // The fourth parameter of OnSelectedItem is an enum whose type is read from the
                // method, so its zero value is built with Enum.ToObject.
                var empty = Enum.ToObject(onSelectedItem.GetParameters()[3].ParameterType, 0);
                // Acts like a click on the player grid at the slot's position, passing the item
                // currently in the slot, so the native code moves or swaps the dragged item.
                onSelectedItem.Invoke(gui, new object[]
                {
                    gui.m_playerGrid,
                    TrialEquipmentSlots.Item(player, slot),
                    TrialEquipmentSlots.Position(inventory, slot),
                    empty
                });
                // The slot is read again after the native move; if it is empty or holds the wrong
                // kind, nothing is equipped, though the finally block still runs.
                var placed = TrialEquipmentSlots.Item(player, slot);
                if (placed == null || TrialEquipmentSlots.Kind(placed) != slot)
                {
                    return false;
                }
                // The slot index is stored in the item's custom data under TrialEquipmentSlots.Tag
                // before equipping.
                placed.m_customData[TrialEquipmentSlots.Tag] = slot.ToString();
                player.EquipItem(placed, true);
            }
            finally
            {
                // Runs on every path out of the try, including the false return above.
                TrialEquipmentSlots.Suspended--;
                TrialEquipmentSlots.Sync(player);
                Refresh();
            }
            return true;
        }

        /// <summary>
        /// Right-click or gamepad X; an equipped item is refused when TrialEquipmentSlots.Empty
        /// reports zero for the inventory.
        /// </summary>
        internal bool Use(int slot)
        {
            var player = Player.m_localPlayer;
            var item = TrialEquipmentSlots.Item(player, slot);
            if (item == null)
            {
                return false;
            }
            if (item.m_equipped && TrialEquipmentSlots.Empty(player.GetInventory()) == 0)
            {
                SurvivalPlugin.Notice("Inventory is full.");
                return false;
            }
            player.UseItem(player.GetInventory(), item, true);
            TrialEquipmentSlots.Changed();
            return true;
        }

        /// <summary>
        /// Clamps to 0–4, so callers may pass an out-of-range column mapping.
        /// </summary>
        internal void Select(int slot)
        {
            Focus = Mathf.Clamp(slot, 0, 4);
            Slots[Focus].m_button.Select();
            Refresh();
        }

        private void Controller()
        {
            if (!ZInput.IsExclusiveGamepadActive())
            {
                Focus = -1;
                return;
            }
            // Left and right wrap around: from slot 0, (0 + 4) % 5 selects slot 4.
            if (ZInput.GetButtonDown("JoyDPadLeft") || ZInput.GetButtonDown("JoyLStickLeft")) Select((Focus + 4) % 5);
            if (ZInput.GetButtonDown("JoyDPadRight") || ZInput.GetButtonDown("JoyLStickRight")) Select((Focus + 1) % 5);
            if (ZInput.GetButtonDown("JoyDPadUp") || ZInput.GetButtonDown("JoyLStickUp"))
            {
                // Maps the slot's center onto a grid column: with width 8 and Focus 2, 2.5 / 5 × 8
                // − 0.5 = 3.5, which rounds to column 4 on the grid's bottom row.
                var column = Mathf.RoundToInt((Focus + .5f) / 5f * Player.m_localPlayer.GetInventory().GetWidth() - .5f);
                Focus = -1;
                gui.m_playerGrid.SetGamepadSelection(new Vector2i(column, Player.m_localPlayer.GetInventory().GetHeight() - 1));
                group.Invoke(gui, new object[] { gui.m_playerGrid.m_uiGroup, false });
                return;
            }
            // Down moves focus to the container grid only while a container is open.
            if (gui.IsContainerOpen() && (ZInput.GetButtonDown("JoyDPadDown") || ZInput.GetButtonDown("JoyLStickDown")))
            {
                Focus = -1;
                group.Invoke(gui, new object[] { gui.m_container.GetComponentInChildren<InventoryGrid>().m_uiGroup, false });
                return;
            }
            if (ZInput.GetButtonDown("JoyButtonX")) Use(Focus);
            if (ZInput.GetButtonDown("JoyButtonA")) Click(Focus);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Update")]
    internal static class NativeTrialInventory
    {
        /// <summary>
        /// The view is added the first time Enabled is true; after that Tick runs on every Update
        /// even when the trial is off, which lets Restore undo the layout changes.
        /// </summary>
        private static void Postfix(InventoryGui __instance)
        {
            var view = __instance.GetComponent<TrialInventoryView>();
            if (!view && TrialEquipmentSlots.Enabled(Player.m_localPlayer))
            {
                view = __instance.gameObject.AddComponent<TrialInventoryView>();
                view.Initialize(__instance);
            }
            if (view)
            {
                view.Tick();
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    internal static class NoTrialCrafting
    {
        /// <summary>
        /// Returning false skips DoCrafting whenever TrialEquipmentSlots.Trial holds.
        /// </summary>
        private static bool Prefix()
        {
            return !TrialEquipmentSlots.Trial(Player.m_localPlayer);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "MoveToLowerInventoryGrid")]
    internal static class EquipmentControllerEntry
    {
        /// <summary>
        /// While the strip is visible, moving down from the player grid selects the strip slot
        /// under that column instead; with width 8, x = 7 gives 7.5 / 8 × 5 − 0.5 ≈ 4.19, so slot
        /// 4.
        /// </summary>
        private static bool Prefix(InventoryGui __instance, Vector2i previousGridPosition)
        {
            var view = __instance.GetComponent<TrialInventoryView>();
            if (!view || !view.Panel.gameObject.activeInHierarchy)
            {
                return true;
            }
            view.Select(Mathf.RoundToInt((previousGridPosition.x + .5f) / Player.m_localPlayer.GetInventory().GetWidth() * 5f - .5f));
            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), "UpdateGamepad")]
    internal static class EquipmentControllerFocus
    {
        /// <summary>
        /// Skips the player grid's gamepad update while a strip slot has focus; other grids are
        /// untouched.
        /// </summary>
        private static bool Prefix(InventoryGrid __instance)
        {
            var gui = InventoryGui.instance;
            if (!gui || __instance != gui.m_playerGrid)
            {
                return true;
            }
            var view = gui.GetComponent<TrialInventoryView>();
            return !view || view.Focus < 0;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
    internal static class EquipmentNativeDrag
    {
        /// <summary>
        /// Handles a stored equipment item being dropped onto an ordinary slot; drags from
        /// elsewhere and player grid positions at or past the grid height pass straight through.
        /// </summary>
        private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, out bool __state)
        {
            __state = false;
            var player = Player.m_localPlayer;
            if (!TrialEquipmentSlots.Enabled(player))
            {
                return true;
            }
            var dragged = TrialInventoryView.Drag(__instance);
            if (dragged == null || TrialInventoryView.DragInventory(__instance) != player.GetInventory() || !TrialEquipmentSlots.Stored(player.GetInventory(), dragged) ||
                (grid == __instance.m_playerGrid && pos.y >= player.GetInventory().GetHeight()))
            {
                return true;
            }
            // An occupied target is refused so the stored item is never swapped with another item.
            if (item != null)
            {
                SurvivalPlugin.Notice("Choose an empty inventory slot.");
                return false;
            }
            // __state tells the Finalizer to undo the Suspended increment and Sync once the native
            // move finishes.
            __state = true;
            TrialEquipmentSlots.Suspended++;
            player.UnequipItem(dragged, false);
            return true;
        }

        /// <summary>
        /// Runs even if OnSelectedItem throws; returning __exception lets any exception continue.
        /// </summary>
        private static Exception Finalizer(Exception __exception, bool __state)
        {
            if (__state)
            {
                TrialEquipmentSlots.Suspended--;
                TrialEquipmentSlots.Sync(Player.m_localPlayer);
            }
            return __exception;
        }
    }
}
