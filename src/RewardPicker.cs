/*
 * Builds and tears down a three-card reward overlay on the in-game pause menu, and patches logout
 * and menu close so they go through the run-save logic. Show either refreshes the texts when the
 * same menu and the same Choices array are already on screen, or rebuilds everything. A rebuild
 * hides the old panel, hides the native dialog through a CanvasGroup, and creates the cards,
 * reroll, claim and an optional skip button, all with explicit gamepad navigation. All state is
 * static and shared, so only one picker exists at a time. Hide restores the dialog's saved
 * CanvasGroup values and nulls every reference. Select and Focus track which card the claim button
 * acts on, and they defer to InfusionPicker while it is open.
 */
using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace OdinsTrials;

internal static class RewardPicker
{
    static RectTransform panel;
    /// <summary>
    /// The native dialog's CanvasGroup, hidden while the panel is up; the three old* fields hold
    /// its prior values so Hide can put them back.
    /// </summary>
    static CanvasGroup underlying;
    static float oldAlpha;
    static bool oldInteract, oldRaycast;
    static Menu owner;
    /// <summary>
    /// The Choices array the panel was built from; it is compared by reference, so a new array from
    /// the mod forces a rebuild even if its contents are equal.
    /// </summary>
    static int[] hand;
    /// <summary>
    /// Index into hand and cards, 0 to 2, written only by Select; the claim button acts on
    /// hand[selected].
    /// </summary>
    static int selected;
    static readonly Button[] cards = new Button[3];
    static readonly Image[] outlines = new Image[3];
    static Button confirm, reroll, skip;
    static TMP_Text rewardTitle;
    static readonly Color bronze = new(.4f, .31f, .2f);
    static readonly Color gold = new(1f, .75f, .3f);

    /// <summary>
    /// Boss hand wins over starter, which wins over the level text; a hand flagged both boss and
    /// starter shows "BOSS REWARD".
    /// </summary>
    static string Title(SurvivalProgress progress) =>
        progress.BossHand ? "BOSS REWARD" :
        progress.Starter ? "FIRST REWARD" :
        $"LEVEL {progress.RewardLevel}";

    /// <summary>
    /// Anchors and pivot are all centred, so position is an offset from the parent's centre and
    /// size is in absolute units.
    /// </summary>
    internal static RectTransform Rect(string name, Transform parent, Vector2 size, Vector2 position)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        // Passing false keeps the local layout values instead of compensating for the parent's
        // transform.
        rect.SetParent(parent, false);
        rect.anchorMin = rect.anchorMax = rect.pivot = new(.5f, .5f);
        rect.sizeDelta = size;
        rect.anchoredPosition = position;
        return rect;
    }

    internal static Image ImageOn(RectTransform rect, Sprite sprite, Color color)
    {
        var image = rect.gameObject.AddComponent<Image>();
        image.sprite = sprite;
        image.color = color;
        // Only sprites with a nine-slice border are drawn sliced; null or borderless sprites keep
        // the default type.
        if (sprite && sprite.border != Vector4.zero) image.type = Image.Type.Sliced;
        return image;
    }

    internal static TMP_Text TextOn(Transform parent, TMP_Text font, string name, string text,
        int size, Vector2 bounds, Vector2 pos, Color color)
    {
        var rect = Rect(name, parent, bounds, pos);
        rect.gameObject.SetActive(false);
        var label = rect.gameObject.AddComponent<TextMeshProUGUI>();
        // Borrows the font asset and material of an existing label so new text matches it; without
        // one, TextMeshPro's default font stays.
        if (font && font.font) { label.font = font.font; label.fontSharedMaterial = font.fontSharedMaterial; }
        label.text = text;
        label.fontSize = size;
        // Auto-sizing may shrink text to 80% to fit the bounds, e.g. size 20 can go down to 16 but
        // never above 20.
        label.enableAutoSizing = true; label.fontSizeMax = size; label.fontSizeMin = size * .8f;
        label.color = color;
        label.alignment = TextAlignmentOptions.Center;
        label.textWrappingMode = TextWrappingModes.Normal;
        // Labels do not take raycasts, so clicks fall through to the card or button underneath.
        label.raycastTarget = false;
        rect.gameObject.SetActive(true);
        return label;
    }

    internal static void Show(Menu menu, SurvivalPlugin mod)
    {
        if (!mod.RewardPromptReady) { Hide(); return; }
        // While InfusionPicker reports itself valid for this menu, the reward panel is left
        // exactly as it is.
        if (InfusionPicker.Valid(menu, mod)) return;
        // Fast path: same menu and same hand array, so only the title and skip texts are refreshed
        // instead of rebuilding.
        if (panel && owner == menu && ReferenceEquals(hand, mod.Progress.Choices))
        {
            if (rewardTitle) rewardTitle.text = Title(mod.Progress);
            if (skip) skip.GetComponentInChildren<TMP_Text>(true).text = mod.SkipLabel;
            return;
        }
        // Hide first restores the previous dialog's CanvasGroup and destroys the old panel, so
        // nothing from another menu or hand survives.
        Hide();
        owner = menu;
        hand = mod.Progress.Choices;
        var dialog = menu.m_menuDialog;
        var parent = dialog ? dialog.parent : menu.m_continueButton.transform.parent;
        if (dialog)
        {
            // The CanvasGroup is reused or added; its values are recorded before it is made
            // invisible and non-interactive under the picker.
            underlying = dialog.GetComponent<CanvasGroup>() ?? dialog.gameObject.AddComponent<CanvasGroup>();
            oldAlpha = underlying.alpha;
            oldInteract = underlying.interactable;
            oldRaycast = underlying.blocksRaycasts;
            underlying.alpha = 0f;
            underlying.interactable = false;
            underlying.blocksRaycasts = false;
        }
        panel = SagaArt.Shell("OdinsTrials_RewardPicker", parent);
        // The continue button's label is the style source passed to every label, card and button
        // built below.
        var label = menu.m_continueButton.GetComponentInChildren<TMP_Text>(true);
        rewardTitle = SagaArt.Label(panel, label, "Title", Title(mod.Progress), 26, new(220, 39),
            SagaArt.Point(836, 281), SagaArt.Cream);
        SagaArt.Label(panel, label, "Reward context", mod.Progress.BossHand
            ? $"{ArenaStage.Bosses[mod.Progress.RewardBoss]} • Extra reward"
            : mod.Progress.Starter
                ? "MEADOWS • STARTING EQUIPMENT"
                : $"{ArenaStage.Name.ToUpperInvariant()} • {mod.Progress.Pending} REWARD(S) WAITING",
            18, new(730, 26), SagaArt.Point(836, 314), SagaArt.Cream, false);
        SagaArt.Label(panel, label, "Pause", ZNet.IsSinglePlayer ? "Game paused" : "Choose one reward",
            20, new(190, 28), SagaArt.Point(841, 837), SagaArt.Cream, false);

        // hand must hold at least three keys; a shorter Choices array throws here.
        for (var i = 0; i < 3; i++)
        {
            // slot copies i so each click lambda keeps its own index; capturing i directly would
            // make every card call Select(3).
            var slot = i;
            var key = hand[i];
            cards[i] = SagaArt.Card(panel, label, i, 3, SagaCards.Name(mod, key),
                SagaCards.Summary(mod, key), WeaponRewards.Icon(mod.Viking, key), () => Select(slot),
                out outlines[i]);
            SagaCards.Tooltip(cards[i], mod.ChoiceName(key), mod.Combat.Detail(key));
            UpgradePreview.Attach(cards[i], mod, key);
            cards[i].name = $"OdinsTrials_Offer{i}";
        }
        reroll = SagaArt.Button(panel, label, "OdinsTrials_Reroll", $"REROLL  {mod.Progress.Rerolls}",
            new(296, 68), SagaArt.Point(660, 750), false, () =>
            {
                // The panel is only refreshed when the reroll succeeds.
                if (mod.Reroll()) SurvivalMenu.Refresh(menu);
            });
        reroll.interactable = mod.Progress.Rerolls > 0;
        confirm = SagaArt.Button(panel, label, "OdinsTrials_Choose", "CLAIM REWARD",
            new(312, 72), SagaArt.Point(1018, 750), true, () =>
            {
                // If the run ended or the hand was replaced since the panel was built, the menu is
                // refreshed instead of claiming a stale card.
                if (!mod.Active || !ReferenceEquals(hand, mod.Progress.Choices))
                {
                    SurvivalMenu.Refresh(menu);
                    return;
                }
                // Infusion keys open the second picker rather than being chosen directly.
                if (WeaponPlan.IsInfusion(hand[selected]))
                {
                    InfusionPicker.Open(menu, mod, hand[selected]);
                }
                else
                {
                    mod.Choose(hand[selected]);
                    // The menu closes when the run ended or no rewards are pending; otherwise a
                    // refresh shows the next hand.
                    if (!mod.Active || mod.Progress.Pending == 0) menu.OnClose();
                    else SurvivalMenu.Refresh(menu);
                }
            });
        var navigation = reroll.navigation;
        navigation.mode = Navigation.Mode.Explicit;
        navigation.selectOnRight = confirm;
        navigation.selectOnUp = cards[0];
        reroll.navigation = navigation;
        for (var i = 0; i < 3; i++)
        {
            var cardNav = cards[i].navigation;
            cardNav.mode = Navigation.Mode.Explicit;
            // Wrap-around: (i + 2) % 3 is the left neighbour, so card 0 goes left to card 2 and
            // card 2 goes right to card 0.
            cardNav.selectOnLeft = cards[(i + 2) % 3];
            cardNav.selectOnRight = cards[(i + 1) % 3];
            // Down leads to reroll from the first card and to claim from the other two.
            cardNav.selectOnDown = i == 0 ? reroll : confirm;
            cards[i].navigation = cardNav;
        }
        // Without this branch skip stays null from Hide, and Select then points claim's right to
        // reroll and its down to nothing.
        if (mod.Session.CanSkipBoss)
        {
            skip = SagaArt.Button(panel, label, "OdinsTrials_SkipBiomeCard", mod.SkipLabel,
                new(330, 40), SagaArt.Point(1180, 838), false, () =>
                {
                    // The panel is hidden before the refresh, so the next Show builds a fresh one.
                    if (mod.Session.SkipBoss()) { Hide(); SurvivalMenu.Refresh(menu); }
                });
            var skipLabel = skip.GetComponentInChildren<TMP_Text>(true);
            skipLabel.fontSize = skipLabel.fontSizeMax = 17f;
            skipLabel.fontSizeMin = 14f;
            var skipNav = skip.navigation;
            skipNav.mode = Navigation.Mode.Explicit;
            skipNav.selectOnLeft = confirm;
            skipNav.selectOnUp = confirm;
            skip.navigation = skipNav;
        }
        // Select runs after every button exists, so claim's navigation can point at the card,
        // reroll and skip.
        Select(0);
        Focus();
    }

    /// <summary>
    /// Shows only the chosen card's outline and rewires claim's up to that card, so moving up from
    /// claim returns to the current selection.
    /// </summary>
    static void Select(int slot)
    {
        selected = slot;
        for (var i = 0; i < 3; i++)
            if (outlines[i]) outlines[i].enabled = i == slot;
        if (confirm)
        {
            var navigation = confirm.navigation;
            navigation.mode = Navigation.Mode.Explicit;
            navigation.selectOnUp = cards[slot];
            navigation.selectOnLeft = reroll;
            navigation.selectOnRight = skip ? skip : reroll;
            navigation.selectOnDown = skip;
            confirm.navigation = navigation;
        }
    }

    /// <summary>
    /// The infusion picker's button comes first, then the selected card while the panel exists,
    /// otherwise null.
    /// </summary>
    internal static Button Current => InfusionPicker.Opened ? InfusionPicker.Current
        : panel ? cards[selected] : null;

    internal static void Focus()
    {
        if (InfusionPicker.Opened) { InfusionPicker.Focus(); return; }
        if (panel && EventSystem.current && cards[selected])
            cards[selected].Select();
    }

    /// <summary>
    /// Every step checks for null, so calling this with nothing shown only resets the fields; the
    /// infusion picker is closed first.
    /// </summary>
    internal static void Hide()
    {
        InfusionPicker.Hide();
        if (underlying)
        {
            underlying.alpha = oldAlpha;
            underlying.interactable = oldInteract;
            underlying.blocksRaycasts = oldRaycast;
        }
        if (panel)
        {
            // The object is deactivated first because Destroy takes effect only at the end of the
            // frame.
            panel.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(panel.gameObject);
        }
        for (var i = 0; i < 3; i++) { cards[i] = null; outlines[i] = null; }
        underlying = null;
        panel = null;
        owner = null;
        hand = null;
        rewardTitle = null;
        confirm = null;
        reroll = null;
        skip = null;
    }
}

[HarmonyPatch(typeof(Game), "Logout")]
static class SaveTrialLogout
{
    /// <summary>
    /// A false return cancels the game's Logout. A held snapshot not awaiting resume passes through
    /// as closing. A trial that cannot save yet is blocked with a notice. A savable run is saved
    /// first, and a failed save blocks logout. Everything else passes.
    /// </summary>
    static bool Prefix()
    {
        if (RunContinuation.Holding && !RunContinuation.AwaitingResume)
        {
            RunContinuation.Closing = true;
            return true;
        }
        if (RunContinuation.Trial && !RunContinuation.CanSave && !RunContinuation.Closing)
        {
            SurvivalPlugin.Notice("Your run is still loading. Please wait before logging out.");
            return false;
        }
        if (RunContinuation.CanSave && !RunContinuation.Closing)
        {
            if (!RunContinuation.SaveNow(true)) return false;
            RunContinuation.Closing = true;
        }
        return true;
    }
}

/// <summary>
/// Odin's menu owns its complete save-and-main-menu handoff. Do not let the native
/// menu's later logout request start a second travel during local reload.
/// </summary>
[HarmonyPatch(typeof(Menu), "OnLogout")]
static class SaveTrialMenuLogout
{
    static bool Prefix()
    {
        if (RunContinuation.Pending != null)
        {
            // Closing is set before the Logout call, and with Pending still set, SaveTrialLogout's
            // first branch lets this call through without saving.
            RunContinuation.Closing = true;
            Game.Unpause();
            Time.timeScale = 1f;
            Game.instance.Logout(false, true);
            return false;
        }
        if (!RunContinuation.Trial) return true;
        RunContinuation.SaveAndQuit();
        return false;
    }
}

[HarmonyPatch(typeof(Menu), "OnClose")]
static class ResumeSavedTrial
{
    /// <summary>
    /// Closing is refused while a snapshot is pending or being restored; once a restored run awaits
    /// resume, closing the menu resumes it.
    /// </summary>
    static bool Prefix()
    {
        if (RunContinuation.Pending != null || RunContinuation.Restoring) return false;
        if (RunContinuation.AwaitingResume) RunContinuation.Resume();
        return true;
    }
}
