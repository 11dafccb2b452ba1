/*
 * Builds and updates an overlay panel placed below the minimap. It shows trial level, experience,
 * biome-clear progress, active time, biome, mode and unlock info, and encounter status. Refresh is
 * the single entry point, and Draw forwards to it. It hides the canvas when the HUD is missing or
 * a loading screen shows, when the run is inactive or the HUD is hidden, when the map is open, or
 * when a menu other than the reward or infusion pickers is up. Otherwise it builds the canvas
 * lazily, repositions it on every call, and rewrites the texts at most every 0.1 seconds of
 * unscaled time. Static fields hold the built objects, and Close destroys the canvas and clears
 * them so the next Refresh builds it afresh.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace OdinsTrials;

/// <summary>Progress panel placed below the minimap.</summary>
static class TrialHud
{
    static GameObject? canvas;
    static RectTransform? panel;
    static TMP_Text? level;
    static TMP_Text? xp;
    static TMP_Text? clear;
    static TMP_Text? time;
    static TMP_Text? info;
    static TMP_Text? status;
    static Image? xpFill;
    static Image? clearFill;
    /// <summary>
    /// Reused buffer for the four world corners, so measuring allocates nothing per call.
    /// </summary>
    static readonly Vector3[] corners = new Vector3[4];
    /// <summary>
    /// Unscaled time of the next text update; zero means the next visible Refresh updates at once.
    /// </summary>
    static float nextRefresh;

    /// <summary>
    /// The checks run in priority order: travelling first, then ready-to-enter, then rewarding,
    /// then a waiting group with no boss, then no boss, and the boss phase last.
    /// </summary>
    internal static string Status(SurvivalPlugin mod) => ArenaStage.Transferring ? "TRAVELLING TO " + ArenaStage.Name.ToUpperInvariant() :
        mod.Session.CanEnterNext ? "CLEARED - ENTER THE PORTAL" : mod.RewardingClear ? "STAGE CLEARED" :
        mod.Boss == ZDOID.None && mod.Session.WaitingGroup > 0 ? "CLEAR NEARBY FOES FOR L" + mod.Session.WaitingGroup :
        mod.Boss == ZDOID.None ? "CLEAR THE ROSTER TO SUMMON BOSS" : ArenaStage.BossName.ToUpperInvariant() + " - BOSS PHASE";

    /// <summary>Finds the rendered screen rectangle of a UI element.</summary>
    static bool ScreenBounds(RectTransform? rect, out Rect bounds)
    {
        bounds = default;
        if (!rect || !rect!.gameObject.activeInHierarchy) return false;
        Canvas? targetCanvas = rect.GetComponentInParent<Canvas>();
        // Overlay canvases need a null camera for WorldToScreenPoint.
        Camera? camera = targetCanvas && targetCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? targetCanvas.worldCamera : null;
        rect.GetWorldCorners(corners);
        Vector2 min = new(float.MaxValue, float.MaxValue), max = new(float.MinValue, float.MinValue);
        foreach (Vector3 corner in corners)
        {
            Vector2 screen = RectTransformUtility.WorldToScreenPoint(camera, corner);
            min = Vector2.Min(min, screen); max = Vector2.Max(max, screen);
        }
        // Screen points grow upward, so y is flipped to a top-down rectangle; yMax is then the
        // element's bottom edge as seen on screen.
        bounds = Rect.MinMaxRect(min.x, Screen.height - max.y, max.x, Screen.height - min.y);
        // A rectangle of one pixel or less counts as not found.
        return bounds.width > 1f && bounds.height > 1f;
    }

    internal static Rect PanelRect(float scale)
    {
        // These fallbacks are in scaled units and apply when the minimap cannot be measured: right
        // edge 16 from the screen edge, top at 260.
        float width = 250f, right = Screen.width / scale - 16f, top = 260f;
        Minimap? minimap = Minimap.instance;
        if (minimap && minimap.m_mapImageSmall && ScreenBounds(minimap.m_mapImageSmall.rectTransform, out Rect map))
        {
            // The panel is right-aligned with the map, and its top sits under the lowest of the
            // map, the biome name and the wind marker, plus a 12-unit gap.
            right = map.xMax / scale; top = map.yMax / scale;
            if (minimap.m_biomeNameSmall && ScreenBounds(minimap.m_biomeNameSmall.rectTransform, out Rect biome)) top = Mathf.Max(top, biome.yMax / scale);
            if (ScreenBounds(minimap.m_windMarker, out Rect wind)) top = Mathf.Max(top, wind.yMax / scale);
            top += 12f;
        }
        // Clamping keeps 12-unit margins, and Max(12, …) keeps the upper bound at or above the
        // lower one, so on tiny screens the panel pins to 12. At scale 1 and width 1920, a map
        // edge at 1900 gives x = 1650, inside 12–1658.
        return new(Mathf.Clamp(right - width, 12f, Mathf.Max(12f, Screen.width / scale - width - 12f)),
            Mathf.Clamp(top, 12f, Mathf.Max(12f, Screen.height / scale - 235f - 12f)), width, 235f);
    }

    /// <summary>
    /// Offsets are measured down from the top of the 235-high panel; 117.5 is half its height, so y
    /// = 35 sits 82.5 above the centre.
    /// </summary>
    static TMP_Text Label(TMP_Text font, string name, string text, int size, float y) => SagaArt.Label(panel!,
        font, name, text, size, new(198f, 30f), new(0f, 117.5f - y), SagaArt.Cream, true);

    static Image Bar(string name, float y, Color color)
    {
        RectTransform track = RewardPicker.Rect(name + " track", panel!, new(185f, 8f), new(0f, 117.5f - y));
        RewardPicker.ImageOn(track, null, new Color(0.03f, 0.025f, 0.02f));
        RectTransform fill = RewardPicker.Rect(name + " fill", track, new(185f, 8f), Vector2.zero);
        // The fill is left-pivoted and left-anchored, so narrowing its width empties the bar from
        // the right.
        fill.pivot = new Vector2(0f, .5f); fill.anchorMin = fill.anchorMax = new(0f, .5f); fill.anchoredPosition = Vector2.zero;
        return RewardPicker.ImageOn(fill, null, color)!;
    }

    static void Build()
    {
        // The font is borrowed from the menu's continue button; if none is found, Build creates
        // nothing and Refresh tries again next call.
        TMP_Text? font = Menu.instance ? Menu.instance.m_continueButton.GetComponentInChildren<TMP_Text>(true) : null;
        if (!font || !font.font) return;
        canvas = new GameObject("OdinsTrials_SagaHud", typeof(RectTransform), typeof(Canvas));
        Canvas c = canvas.GetComponent<Canvas>();
        c.renderMode = RenderMode.ScreenSpaceOverlay; c.sortingOrder = 1000;
        panel = RewardPicker.Rect("Saga HUD", canvas.transform, new(250f, 235f), Vector2.zero);
        panel.anchorMin = panel.anchorMax = panel.pivot = new Vector2(0f, 1f);
        SagaArt.Picture(panel, "Carved HUD frame", "saga-hud", new(286f, 240f), Vector2.zero);
        // The panel field briefly points at the content child so that Label and Bar attach there;
        // it is restored at the end so Refresh moves the outer frame.
        RectTransform origin = panel;
        panel = RewardPicker.Rect("HUD content", origin, new(250f, 235f), new(125f, -117.5f));
        panel.anchorMin = panel.anchorMax = new Vector2(0f, 1f);
        level = Label(font, "Level", "", 25, 35f);
        xp = Label(font, "Experience", "", 20, 72f); xpFill = Bar("Experience", 94f, new(.24f, .61f, .84f));
        clear = Label(font, "Biome clear", "", 19, 123f); clearFill = Bar("Biome progress", 145f, new(.48f, .72f, .28f));
        time = Label(font, "Active time", "", 23, 182f);
        info = SagaArt.Label(panel, font, "Biome and unlocks", "", 14, new(250f, 37f), new(0f, -135f), SagaArt.Cream, false);
        status = SagaArt.Label(panel, font, "Encounter status", "", 14, new(250f, 38f), new(0f, -173f), SagaArt.Gold, false);
        // Raycasts are turned off so the overlay never blocks clicks.
        foreach (Graphic graphic in canvas.GetComponentsInChildren<Graphic>()) graphic.raycastTarget = false;
        panel = origin;
    }

    internal static void Refresh(SurvivalPlugin mod)
    {
        Hud? hud = Hud.instance;
        // A missing HUD is treated as loading.
        bool loading = !hud || hud!.m_loadingScreen && hud.m_loadingScreen.gameObject.activeInHierarchy &&
            hud.m_loadingScreen.alpha > .001f;
        bool visible = !loading && mod && mod.Active && mod.Viking && !Hud.IsUserHidden() &&
            !Minimap.IsOpen() && (!Menu.IsActive() || RewardPicker.Current || InfusionPicker.Opened);
        if (!visible)
        {
            if (canvas) canvas!.SetActive(false);
            return;
        }
        if (!canvas) Build();
        if (!canvas) return;
        if (!canvas!.activeSelf) canvas.SetActive(true);
        // The scale is set against a 941-pixel reference height; 1080 pixels gives about 1.15,
        // clamped to 0.65–1.8.
        float scale = Mathf.Clamp(Screen.height / 941f, .65f, 1.8f);
        Rect rect = PanelRect(scale);
        panel!.localScale = Vector3.one * scale;
        // The rectangle is in scaled units, so it is multiplied back, and y is negated because the
        // frame is anchored to the top-left.
        panel.anchoredPosition = new(rect.x * scale, -rect.y * scale);
        // Position updates every call, while the texts below update at most ten times per second.
        if (Time.unscaledTime < nextRefresh) return;
        nextRefresh = Time.unscaledTime + .1f;
        level!.text = "LEVEL " + mod.Progress.Level;
        xp!.text = "XP  " + mod.Progress.Xp + " / " + mod.Progress.Threshold;
        // The fill width follows the XP ratio; 30 of 120 XP gives 185 × 0.25 = 46.25.
        xpFill!.rectTransform.sizeDelta = new(185f * Mathf.Clamp01(mod.Progress.Xp / (float)mod.Progress.Threshold), 8f);
        // A Required of zero shows 0% instead of dividing by zero.
        float progress = mod.Session.Required > 0 ? Mathf.Clamp01(mod.Session.Defeated / (float)mod.Session.Required) : 0f;
        clear!.text = "BIOME CLEAR " + Mathf.RoundToInt(progress * 100f) + "%";
        clearFill!.rectTransform.sizeDelta = new(185f * progress, 8f);
        time!.text = RunSummary.TimeText(mod.Seconds);
        int unlocked = mod.Session.UnlockedGroup;
        // With 3 groups unlocked and a maximum of 7 this reads "L1–L3 • L4 AT" plus
        // SpawnPlan.Unlock[3]; the maximum defaults to 7 without an encounter, and once it is
        // reached the text shows the boss at 100%.
        info!.text = ArenaStage.Name.ToUpperInvariant() + " • " + (mod.Progress.HardMode ? "HARD" : "NORMAL") + (mod.Progress.FastSpawns ? " • ×2" : "") +
            "\nL1" + (unlocked > 1 ? "–L" + unlocked : "") + " • " + (unlocked < (mod.Session.Encounter?.MaxGroup ?? 7) ? "L" + (unlocked + 1) + " AT " + SpawnPlan.Unlock[unlocked] + "%" : "BOSS AT 100%");
        // Pending rewards take the place of the encounter status.
        status!.text = mod.Progress.Pending > 0 ? mod.Progress.Pending + " REWARD(S) WAITING" : Status(mod);
        if (mod.Session.TrollsRequired > 0) status.text += "\nTROLLS " + mod.Session.TrollsKilled + " / " + mod.Session.TrollsRequired;
    }

    internal static void Draw(SurvivalPlugin mod) => Refresh(mod);

    internal static void Close()
    {
        if (canvas) UnityEngine.Object.Destroy(canvas);
        // Clearing these makes the next visible Refresh rebuild the canvas and fill its texts at
        // once.
        canvas = null; panel = null; nextRefresh = 0f;
    }
}
