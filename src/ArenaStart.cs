/*
 * Harmony patches that hook Odin's Trials into the title screen and the game's spawn. The
 * FejdStartup.Start postfix clears arena state and clones the normal start button into a "Start
 * Trials" button that calls ArenaWorld.Begin. The OnCharacterStart postfix passes the menu's world
 * list to ArenaWorld.Launch. Normal start and character-back both cancel a pending arena choice.
 * Inside an arena world, the FindSpawnPoint and SpawnPlayer patches replace the spawn position
 * with the arena floor's arrival point.
 */
namespace OdinsTrials
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using BepInEx;
    using HarmonyLib;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;

    [HarmonyPatch(typeof(FejdStartup), "Start")]
    static class ArenaMainMenu
    {
        static void Postfix(FejdStartup __instance, ref Button[] ___m_menuButtons)
        {
            ArenaWorld.Reset();
            RunContinuation.MainMenu();
            GameObject menu = __instance.m_menuList;
            // Returning when a child named "OdinsTrialsStart" already exists keeps the menu from
            // getting a second Trials button.
            if (menu == null || menu.transform.Find("OdinsTrialsStart")) return;
            Button[] buttons = menu.GetComponentsInChildren<Button>(true);
            // The template is the button whose serialized click listener calls OnStartGame. A
            // button named "StartGame" or "Start" is only the fallback.
            Button template = buttons.FirstOrDefault(button =>
                Enumerable.Range(0, button.onClick.GetPersistentEventCount())
                    .Any(index => button.onClick.GetPersistentMethodName(index) == "OnStartGame"));
            if (!template) template = buttons.FirstOrDefault(button =>
                button.name.Equals("StartGame", StringComparison.OrdinalIgnoreCase) ||
                button.name.Equals("Start", StringComparison.OrdinalIgnoreCase));
            if (!template) return;
            Button clone = UnityEngine.Object.Instantiate(template, template.transform.parent, false);
            clone.name = "OdinsTrialsStart";
            clone.transform.SetSiblingIndex(template.transform.GetSiblingIndex() + 1);
            // Without a layout group, positions are set by hand. The step is the gap to the
            // nearest lower sibling, or max(30, template height) when there is none. For example,
            // with the template at y=-100 and the next button at y=-160, the step is 60: every
            // lower sibling moves down 60 and the clone lands at -160.
            if (!clone.transform.parent.GetComponent<LayoutGroup>())
            {
                RectTransform rect = (RectTransform)template.transform;
                RectTransform[] others = buttons.Where(button =>
                    button.transform.parent == rect.parent && button != template)
                    .Select(button => (RectTransform)button.transform).ToArray();
                RectTransform below = others.Where(item =>
                    item.anchoredPosition.y < rect.anchoredPosition.y - .1f)
                    .OrderByDescending(item => item.anchoredPosition.y).FirstOrDefault();
                float step = below ? rect.anchoredPosition.y - below.anchoredPosition.y :
                    Mathf.Max(30f, rect.rect.height);
                foreach (RectTransform item in others)
                    if (item.anchoredPosition.y < rect.anchoredPosition.y)
                        item.anchoredPosition -= Vector2.up * step;
                ((RectTransform)clone.transform).anchoredPosition = rect.anchoredPosition - Vector2.up * step;
            }
            TMP_Text text = clone.GetComponentInChildren<TMP_Text>(true);
            if (text) text.text = "Start Trials";
            // Instantiate copies the template's serialized listeners, so the event is replaced to
            // stop the clone from also running OnStartGame.
            clone.onClick = new Button.ButtonClickedEvent();
            clone.onClick.AddListener(() => ArenaWorld.Begin(__instance));
            // With explicit navigation, the clone is spliced between the template and the
            // template's old down target. nav is a struct copy of the template's navigation, so
            // the clone keeps its left and right links.
            Navigation nav = template.navigation, current;
            Selectable oldDown;
            if (nav.mode == Navigation.Mode.Explicit)
            {
                current = template.navigation;
                oldDown = current.selectOnDown;
                current.selectOnDown = clone;
                template.navigation = current;
                nav.selectOnUp = template;
                nav.selectOnDown = oldDown;
                clone.navigation = nav;
                if (oldDown)
                {
                    current = oldDown.navigation;
                    current.selectOnUp = clone;
                    oldDown.navigation = current;
                }
            }
            // When m_menuButtons is null, every button found under the menu is used. If the
            // template is not in the list, IndexOf gives -1 and the clone goes first.
            List<Button> list = new List<Button>(___m_menuButtons ?? buttons);
            list.Insert(list.IndexOf(template) + 1, clone);
            ___m_menuButtons = list.ToArray();
            ContinueTrialsMenu.Add(__instance, clone, ref ___m_menuButtons);
            NativeMenuBounds.Attach(menu.gameObject);
        }
    }

    [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.OnStartGame))]
    static class NormalTitleStart
    {
        static void Prefix() => ArenaWorld.CancelChoice();
    }

    [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.OnSelelectCharacterBack))]
    static class CancelArena
    {
        static void Prefix() => ArenaWorld.CancelChoice();
    }

    [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.OnCharacterStart))]
    static class ArenaCharacterStart
    {
        static void Postfix(FejdStartup __instance, List<World> ___m_worlds) => ArenaWorld.Launch(__instance, ___m_worlds);
    }

    [HarmonyPatch(typeof(Game), "FindSpawnPoint")]
    static class ArenaSpawn
    {
        /// <summary>
        /// A false return skips the original FindSpawnPoint. Spawn returns true outside the arena,
        /// so the original still runs there.
        /// </summary>
        static bool Prefix(ref Vector3 __0, ref bool __1, ref bool __result)
            => ArenaWorld.Spawn(ref __0, ref __1, ref __result);
    }

    [HarmonyPatch(typeof(Game), "SpawnPlayer")]
    static class ArenaArrival
    {
        static void Prefix(ref Vector3 __0, ref bool __1)
        {
            if (!ArenaWorld.Here) return;
            // In the arena, the second argument is forced to false and the position is moved onto
            // the arrival point, lifted 0.05 above it.
            __1 = false;
            __0 = ArenaFloor.Arrival + Vector3.up * .05f;
        }
        static void Postfix(Player __result)
        {
            if (!ArenaWorld.Here) return;
            ArenaFloor.EnsureBoundary();
            if (__result) ArenaSpawnSafety.Attach(__result);
        }
    }
}
