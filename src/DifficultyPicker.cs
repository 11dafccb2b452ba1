/*
 * Shows an in-game overlay where the player picks Normal or Hard and an optional doubled spawn
 * speed before a trial starts. ShowInGame opens the game menu and hides its dialog through a
 * CanvasGroup, remembering the old settings, then builds the cards, the checkbox and the Start
 * button. The choices sit in static fields until Start passes them to ArenaWorld.SelectOptions.
 * Select keeps the glows and the checkbox and Start navigation matched to the chosen card, and
 * Current records which control Focus should select. Hide restores the dialog, destroys the
 * overlay and clears every static field, so the next ShowInGame starts fresh.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace OdinsTrials
{
internal static class DifficultyPicker
{
    private static RectTransform overlay;
    /// <summary>
    /// The dialog's CanvasGroup and its alpha, interactable and raycast values from before the
    /// overlay hid it; Hide puts these back.
    /// </summary>
    private static CanvasGroup underlying;
    private static float oldAlpha;
    private static bool oldInteract, oldRaycast;
    private static bool selectedHard;
    private static bool selectedFast;
    private static Button normal, hard, start, speed;
    private static RectTransform checkmark;
    private static Image normalGlow, hardGlow;
    /// <summary>
    /// Control that Focus reselects; it is set by card selection, by the checkbox and by Start's
    /// focus callback.
    /// </summary>
    internal static Button Current;

    /// <summary>
    /// The overlay doubles as the visibility flag, true only while it refers to a live object.
    /// </summary>
    internal static bool Visible => overlay;

    internal static void ShowInGame(SurvivalPlugin mod)
    {
        // Does nothing when the overlay is already shown, when the plugin is missing or already
        // active, before LandingReady, or when there is no game menu.
        if (Visible || !mod || mod.Active || !mod.LandingReady || !Menu.instance) return;
        Menu menu = Menu.instance;
        menu.Show();
        Transform dialog = menu.m_menuDialog;
        // Without a menu dialog, the overlay is parented beside the continue button and nothing is
        // hidden.
        Transform parent = dialog ? dialog.parent : menu.m_continueButton.transform.parent;
        if (dialog)
        {
            // The dialog is made invisible and unclickable rather than deactivated, and its
            // previous values are kept for Hide.
            underlying = dialog.GetComponent<CanvasGroup>() ?? dialog.gameObject.AddComponent<CanvasGroup>();
            oldAlpha = underlying.alpha;
            oldInteract = underlying.interactable;
            oldRaycast = underlying.blocksRaycasts;
            underlying.alpha = 0f;
            underlying.interactable = false;
            underlying.blocksRaycasts = false;
        }

        overlay = SagaArt.Shell("OdinsTrials_Difficulty", parent, "CHOOSE YOUR CHALLENGE");
        TMP_Text font = menu.m_continueButton.GetComponentInChildren<TMP_Text>(true);
        SagaArt.Label(overlay, font, "Progression note", "Choose difficulty and spawn speed, then press Start",
            20, new Vector2(730f, 28f), SagaArt.Point(836f, 314f), SagaArt.Cream);
        normal = SagaArt.Card(overlay, font, 0, 2, "", "Standard enemies\nStandard packs", null, () => Select(false), out normalGlow);
        hard = SagaArt.Card(overlay, font, 1, 2, "", "Double enemies\nDouble packs", null, () => Select(true), out hardGlow);
        ((SagaSelectionGlow)normalGlow).RingY = ((SagaSelectionGlow)hardGlow).RingY = 30f;
        // The checkbox is built before Start; Select later links the navigation between them.
        speed = SpeedCheckbox(font);
        // The Visible check means a click arriving after Hide does nothing.
        start = SagaArt.Button(overlay, font, "OdinsTrials_StartTrial", "START", new Vector2(312f, 72f), SagaArt.Point(836f, 750f), true,
            () => { if (Visible) ArenaWorld.SelectOptions(selectedHard, selectedFast); });
        start.gameObject.AddComponent<RewardFocus>().Selected = () => Current = start;

        Button[] buttons = { normal, hard };
        // Index 0 is Normal and 1 is Hard; the cards sit 280 apart, at x 696 and 976, and left or
        // right from either card leads to the other.
        for (int index = 0; index < buttons.Length; ++index)
        {
            Button button = buttons[index];
            bool hardMode = index == 1;
            button.name = hardMode ? "OdinsTrials_Hard" : "OdinsTrials_Normal";
            RectTransform rect = (RectTransform)button.transform;
            rect.sizeDelta = new Vector2(260f, 250f);
            rect.anchoredPosition = SagaArt.Point(696 + index * 280, 470f);
            (hardMode ? hardGlow : normalGlow).rectTransform.sizeDelta = new Vector2(321f, 310f);
            ((RectTransform)button.transform.Find("Engraved divider")).anchoredPosition = new Vector2(0f, -49f);
            ((RectTransform)button.transform.Find("Effect")).anchoredPosition = new Vector2(0f, -84f);
            SagaArt.Label(button.transform, font, "Difficulty name", hardMode ? "Hard" : "Normal", 43,
                new Vector2(214f, 80f), new Vector2(0f, 30f), SagaArt.Cream, true);
            // Moving focus onto a card selects it, the same as clicking it.
            button.GetComponent<RewardFocus>().Selected = () => Select(hardMode);
            button.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnLeft = buttons[1 - index], selectOnRight = buttons[1 - index], selectOnDown = speed };
        }

        SagaArt.Label(overlay, font, "Pause", "Game paused", 20, new Vector2(190f, 28f), SagaArt.Point(841f, 837f), SagaArt.Cream);
        // Each opening starts with spawn speed off and Normal chosen, then focuses the Normal
        // card.
        selectedFast = false;
        checkmark.gameObject.SetActive(false);
        Select(false);
        Focus();
    }

    /// <summary>
    /// Builds the checkbox row: a gold box with a dark inset, a checkmark made of two gold strokes
    /// tilted -45° and 45°, and a label. The row itself is the Button, with the box as its target
    /// graphic.
    /// </summary>
    private static Button SpeedCheckbox(TMP_Text font)
    {
        RectTransform row = RewardPicker.Rect("OdinsTrials_FastSpawns", overlay, new Vector2(370f, 48f), SagaArt.Point(836f, 652f));
        RewardPicker.ImageOn(row, null, new Color(0f, 0f, 0f, 0.001f));
        Image box = RewardPicker.ImageOn(RewardPicker.Rect("Checkbox", row, new Vector2(34f, 34f), new Vector2(-147f, 0f)), null, SagaArt.Gold);
        RewardPicker.ImageOn(RewardPicker.Rect("Checkbox inset", box.transform, new Vector2(30f, 30f), Vector2.zero), null, new Color(.08f, .1f, .13f));
        checkmark = RewardPicker.Rect("Checked", box.transform, new Vector2(28f, 28f), Vector2.zero);
        RectTransform shortStroke = RewardPicker.Rect("Check short stroke", checkmark, new Vector2(11f, 4f), new Vector2(-6.5f, -3.5f));
        shortStroke.localRotation = Quaternion.Euler(0f, 0f, -45f);
        RectTransform tall = RewardPicker.Rect("Check long stroke", checkmark, new Vector2(21f, 4f), new Vector2(4f, 0f));
        tall.localRotation = Quaternion.Euler(0f, 0f, 45f);
        RewardPicker.ImageOn(shortStroke, null, SagaArt.Gold);
        RewardPicker.ImageOn(tall, null, SagaArt.Gold);
        SagaArt.Label(row, font, "Spawn speed", "×2 spawn speed", 26, new Vector2(286f, 40f), new Vector2(30f, 0f), SagaArt.Cream);
        Button button = row.gameObject.AddComponent<Button>();
        button.targetGraphic = box;
        // Each click flips selectedFast and shows or hides the checkmark to match.
        button.onClick.AddListener(() => { selectedFast = !selectedFast; checkmark.gameObject.SetActive(selectedFast); Current = speed; });
        row.gameObject.AddComponent<RewardFocus>().Selected = () => Current = speed;
        UITooltip tip = row.gameObject.AddComponent<UITooltip>();
        tip.m_text = "Unchecked: every 8 seconds\nChecked: every 4 seconds";
        return button;
    }

    /// <summary>
    /// Runs on every card change: only the chosen card's glow shows, up from the checkbox returns
    /// to that card, and up from Start leads to the checkbox.
    /// </summary>
    private static void Select(bool hardMode)
    {
        selectedHard = hardMode;
        Current = hardMode ? hard : normal;
        normalGlow.enabled = !hardMode;
        hardGlow.enabled = hardMode;
        speed.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnUp = Current, selectOnDown = start };
        start.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnUp = speed };
    }

    internal static void Focus()
    {
        // Skipped when nothing is current or when no EventSystem exists to take the selection.
        if (Current && EventSystem.current) Current.Select();
    }

    /// <summary>
    /// Every step checks its field first, so this also runs cleanly when nothing is shown.
    /// </summary>
    internal static void Hide()
    {
        if (underlying)
        {
            underlying.alpha = oldAlpha;
            underlying.interactable = oldInteract;
            underlying.blocksRaycasts = oldRaycast;
        }
        if (overlay)
        {
            // Deactivating first hides the overlay at once, because Object.Destroy takes effect
            // only at the end of the frame.
            overlay.gameObject.SetActive(false);
            Object.Destroy(overlay.gameObject);
        }
        overlay = null;
        underlying = null;
        Current = start = hard = normal = speed = null;
        checkmark = null;
        hardGlow = normalGlow = null;
        selectedHard = selectedFast = false;
    }
}
}
