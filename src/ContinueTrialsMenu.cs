/*
 * Adds a "Continue Trials" button to the start menu, right under a given template button, but only
 * when a saved run exists. It clones the template and, when the parent has no layout group, shifts
 * the lower buttons down by hand to make room. It relabels the clone and points its click at
 * RunContinuation.Begin, then builds a tooltip summarising the latest snapshot. Finally it splices
 * the clone into the template's explicit up/down navigation and inserts it into the caller's
 * button array just after the template.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace OdinsTrials
{
internal static class ContinueTrialsMenu
{
    internal static void Add(FejdStartup menu, Button template, ref Button[] menuButtons)
    {
        RunSnapshot snapshot = RunSaveStore.Latest();
        // Without a saved snapshot nothing is created and menuButtons is left as it was.
        if (snapshot == null) return;

        Button continueButton = Object.Instantiate(template, template.transform.parent, false);
        continueButton.name = "OdinsTrialsContinue";
        // Sibling order places the clone directly after the template, which is what a layout group
        // uses for placement.
        continueButton.transform.SetSiblingIndex(template.transform.GetSiblingIndex() + 1);
        // With no layout group, positions are set by hand: every sibling button below the template
        // moves down one step and the clone takes the freed slot.
        if (!template.transform.parent.GetComponent<LayoutGroup>())
        {
            RectTransform source = (RectTransform)template.transform;
            RectTransform[] siblings = template.transform.parent.GetComponentsInChildren<Button>(true)
                .Where(button => button.transform.parent == source.parent &&
                                 button != template && button != continueButton)
                .Select(button => (RectTransform)button.transform).ToArray();
            // The 0.1 margin ignores buttons level with the template; the nearest button below it
            // sets the spacing.
            RectTransform lower = siblings.Where(rect => rect.anchoredPosition.y < source.anchoredPosition.y - 0.1f)
                .OrderByDescending(rect => rect.anchoredPosition.y).FirstOrDefault();
            // Example: a template at y -100 and the next button at -160 give a step of 60, so the
            // lower buttons move down 60 and the clone lands at -160; with no lower button the
            // step is the template's height, but at least 30.
            float step = lower ? source.anchoredPosition.y - lower.anchoredPosition.y : Mathf.Max(30f, source.rect.height);
            foreach (RectTransform rect in siblings) if (rect.anchoredPosition.y < source.anchoredPosition.y) rect.anchoredPosition -= Vector2.up * step;
            ((RectTransform)continueButton.transform).anchoredPosition = source.anchoredPosition - Vector2.up * step;
        }
        continueButton.GetComponentInChildren<TMP_Text>(true).text = "Continue Trials";
        // A fresh event replaces the one cloned from the template, so a click does only the
        // continuation.
        continueButton.onClick = new Button.ButtonClickedEvent();
        continueButton.onClick.AddListener(() => RunContinuation.Begin(menu));

        UITooltip tooltip = continueButton.GetComponent<UITooltip>() ?? continueButton.gameObject.AddComponent<UITooltip>();
        tooltip.m_topic = "Saved Trials";
        UITooltip existing = Resources.FindObjectsOfTypeAll<UITooltip>()
            .FirstOrDefault(other => other != tooltip && other.m_tooltipPrefab);
        // The popup prefab is borrowed from any other tooltip that has one; if none exists this
        // tooltip is disabled.
        if (existing) tooltip.m_tooltipPrefab = existing.m_tooltipPrefab;
        else tooltip.enabled = false;
        int total = snapshot.Encounter == null ? 0 : snapshot.Encounter.States.Length;
        // Example: 4 encounter states with 3 of them equal to 3 show 75%; with no encounter the
        // text shows 100%.
        int cleared = snapshot.Encounter == null ? 0 : snapshot.Encounter.States.Count(state => state == 3);
        tooltip.m_text = ArenaStage.Names[snapshot.Progress.BiomeStage] + " · " +
            (snapshot.Progress.HardMode ? "Hard" : "Normal") + (snapshot.Progress.FastSpawns ? " • ×2 spawns" : "") +
            "\nLevel " + snapshot.Progress.Level + " · " +
            (total == 0 ? 100 : cleared * 100 / total) +
            "% cleared\nSaved " + System.DateTime.Parse(snapshot.SavedUtc).ToLocalTime().ToString("g");

        // Navigation is a struct, so each change is made on a copy and assigned back; the clone's
        // up leads to the template and its down leads to what the template's down used to be.
        Navigation navigation = template.navigation;
        Selectable below = navigation.selectOnDown;
        navigation.selectOnDown = continueButton;
        template.navigation = navigation;
        navigation.selectOnUp = template;
        navigation.selectOnDown = below;
        continueButton.navigation = navigation;
        if (below)
        {
            navigation = below.navigation;
            navigation.selectOnUp = continueButton;
            below.navigation = navigation;
        }
        List<Button> buttons = new List<Button>(menuButtons);
        // IndexOf gives -1 when the template is not in the array, which puts the clone at index 0.
        buttons.Insert(buttons.IndexOf(template) + 1, continueButton);
        menuButtons = buttons.ToArray();
    }
}
}
