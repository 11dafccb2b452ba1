using System;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace OdinsTrials
{
    [HarmonyPatch(typeof(Menu), "UpdateNavigation")]
    internal static class SurvivalMenu
    {
        /// <summary>
        /// Delegate bound to Menu's non-public UpdateNavigation through reflection, so Refresh can
        /// re-run it after a successful boss skip.
        /// </summary>
        private static readonly Action<Menu> updateNavigation = (Action<Menu>)Delegate.CreateDelegate(typeof(Action<Menu>),
            AccessTools.Method(typeof(Menu), "UpdateNavigation"));
        /// <summary>
        /// Records which Menu the clones were built for. A different Menu causes a rebuild.
        /// </summary>
        private static Menu owner;
        private static Button action;
        private static Button skip;
        internal static void Refresh(Menu menu) => updateNavigation(menu);

        internal static void Labels(Menu menu)
        {
            // Labels are only rewritten while the menu dialog is active in the hierarchy.
            if (menu.m_menuDialog == null || !menu.m_menuDialog.gameObject.activeInHierarchy)
            {
                return;
            }

            if (menu.m_continueButton != null)
            {
                menu.m_continueButton.GetComponentInChildren<TMP_Text>(true).text = RunContinuation.AwaitingResume ? "Resume Trials" : Localization.instance.Localize("$menu_continue");
            }

            if (menu.m_logoutButton != null)
            {
                menu.m_logoutButton.GetComponentInChildren<TMP_Text>(true).text = Localization.instance.Localize("$menu_logout");
            }

            if (menu.m_saveButton != null)
            {
                menu.m_saveButton.GetComponentInChildren<TMP_Text>(true).text = RunContinuation.Trial ? "Save Run" : Localization.instance.Localize("$menu_save");
            }
        }

        /// <summary>
        /// Harmony binds the triple-underscore parameters by reference to Menu's private fields, so
        /// these assignments change the menu. Every visibility change sets the rebuild flag.
        /// </summary>
        static void Postfix(Menu __instance, ref bool ___m_rebuildLayout, ref Button ___m_firstMenuButton)
        {
            SurvivalPlugin mod = SurvivalPlugin.Instance;
            Button continueButton = __instance.m_continueButton;
            if (!mod || continueButton == null || !continueButton.GetComponentInChildren<TMP_Text>(true))
            {
                return;
            }

            if (__instance.m_logoutButton != null)
            {
                __instance.m_logoutButton.GetComponentInChildren<TMP_Text>(true).text = Localization.instance.Localize("$menu_logout");
            }

            continueButton.GetComponentInChildren<TMP_Text>(true).text = RunContinuation.AwaitingResume ? "Resume Trials" : Localization.instance.Localize("$menu_continue");
            // While a run is held, the clones and the reward picker are hidden and focus goes to
            // continue.
            if (RunContinuation.Holding)
            {
                RewardPicker.Hide();
                if (action != null && action.gameObject.activeSelf)
                {
                    action.gameObject.SetActive(false);
                    ___m_rebuildLayout = true;
                }

                if (skip != null && skip.gameObject.activeSelf)
                {
                    skip.gameObject.SetActive(false);
                    ___m_rebuildLayout = true;
                }

                ___m_firstMenuButton = continueButton;
                return;
            }

            // Open pickers come first, in this order: infusion, food, difficulty. Each only moves
            // focus to its current button and returns before the clones are created or updated.
            if (InfusionPicker.Valid(__instance, mod))
            {
                if (InfusionPicker.Current != null)
                {
                    ___m_firstMenuButton = InfusionPicker.Current;
                }

                return;
            }

            if (FoodReplacement.Visible)
            {
                if (FoodReplacement.Current != null)
                {
                    ___m_firstMenuButton = FoodReplacement.Current;
                }

                return;
            }

            if (DifficultyPicker.Visible)
            {
                if (DifficultyPicker.Current != null)
                {
                    ___m_firstMenuButton = DifficultyPicker.Current;
                }

                return;
            }
            // Unity's null check counts a destroyed clone as null, so a lost clone or a new Menu
            // makes Remove clear the old pair before both are rebuilt.
            if (owner != __instance || action == null)
            {
                Remove();
                owner = __instance;
                action = UnityEngine.Object.Instantiate(continueButton, continueButton.transform.parent, false);
                action.name = "OdinsTrials_Survival";
                // Sibling indexes put action right after continue and skip right after action.
                action.transform.SetSiblingIndex(continueButton.transform.GetSiblingIndex() + 1);
                // A fresh event keeps the clone from running click handlers serialized on the
                // continue button.
                action.onClick = new Button.ButtonClickedEvent();
                // Stops Survival if it is running, otherwise starts it, and closes the menu either
                // way.
                action.onClick.AddListener(() =>
                {
                    if (mod.Active) mod.Stop("You ended Survival.");
                    else mod.StartSurvival();
                    __instance.OnClose();
                });
                skip = UnityEngine.Object.Instantiate(continueButton, continueButton.transform.parent, false);
                skip.name = "OdinsTrials_SkipBoss";
                skip.transform.SetSiblingIndex(action.transform.GetSiblingIndex() + 1);
                skip.GetComponentInChildren<TMP_Text>(true).text = mod.SkipLabel;
                skip.onClick = new Button.ButtonClickedEvent();
                skip.onClick.AddListener(() => { if (mod.Session.SkipBoss()) Refresh(__instance); });
                ___m_rebuildLayout = true;
            }

            // After a run ends, a pending summary replaces the reward picker and takes focus.
            if (!mod.Active && RunSummary.Pending)
            {
                RewardPicker.Hide();
                RunSummary.Show(__instance);
                if (RunSummary.CloseButton)
                {
                    ___m_firstMenuButton = RunSummary.CloseButton;
                }

                return;
            }

            bool available = mod.Session.CanSkipBoss;
            if (skip != null)
            {
                skip.GetComponentInChildren<TMP_Text>(true).text = mod.SkipLabel;
            }
            if (skip != null && skip.gameObject.activeSelf != available)
            {
                skip.gameObject.SetActive(available);
                ___m_rebuildLayout = true;
            }

            bool visible = mod.Viking && !mod.Viking.IsDead();
            // Action is shown only while mod.Viking exists and is not dead.
            if (action.gameObject.activeSelf != visible)
            {
                action.gameObject.SetActive(visible);
                ___m_rebuildLayout = true;
            }

            action.GetComponentInChildren<TMP_Text>(true).text = mod.Active ? "End Survival" : ArenaWorld.Here ? "Replay arena" : "Join altar trial";
            // Navigation is a struct, so each change is made on a copy and assigned back. The
            // below != action test stops action from being spliced in twice.
            UnityEngine.UI.Navigation navigation = continueButton.navigation;
            Selectable below = navigation.selectOnDown;
            if (visible && below != null && below != action)
            {
                navigation.selectOnDown = action;
                continueButton.navigation = navigation;
                navigation = action.navigation;
                navigation.mode = UnityEngine.UI.Navigation.Mode.Explicit;
                navigation.selectOnUp = continueButton;
                navigation.selectOnDown = below;
                action.navigation = navigation;
                navigation = below.navigation;
                navigation.selectOnUp = action;
                below.navigation = navigation;
            }

            if (skip != null)
            {
                UnityEngine.UI.Navigation actionNavigation = action.navigation;
                // Skip is linked in below action when available and unlinked when not, and the
                // neighbour's selectOnUp is updated each way.
                if (available && actionNavigation.selectOnDown != skip)
                {
                    UnityEngine.UI.Navigation skipNavigation = skip.navigation;
                    skipNavigation.mode = UnityEngine.UI.Navigation.Mode.Explicit;
                    skipNavigation.selectOnUp = action;
                    skipNavigation.selectOnDown = actionNavigation.selectOnDown;
                    skip.navigation = skipNavigation;
                    actionNavigation.selectOnDown = skip;
                    action.navigation = actionNavigation;
                    if (skipNavigation.selectOnDown != null)
                    {
                        UnityEngine.UI.Navigation belowNavigation = skipNavigation.selectOnDown.navigation;
                        belowNavigation.selectOnUp = skip;
                        skipNavigation.selectOnDown.navigation = belowNavigation;
                    }
                }
                else if (!available && actionNavigation.selectOnDown == skip)
                {
                    actionNavigation.selectOnDown = skip.navigation.selectOnDown;
                    action.navigation = actionNavigation;
                    if (actionNavigation.selectOnDown != null)
                    {
                        UnityEngine.UI.Navigation belowNavigation = actionNavigation.selectOnDown.navigation;
                        belowNavigation.selectOnUp = action;
                        actionNavigation.selectOnDown.navigation = belowNavigation;
                    }
                }
            }

            // The reward picker appears only with exactly three choices, and takes focus when it
            // has a current button.
            if (visible && mod.Active && mod.RewardPromptReady && mod.Progress.Choices.Length == 3)
            {
                RewardPicker.Show(__instance, mod);
                if (RewardPicker.Current)
                {
                    ___m_firstMenuButton = RewardPicker.Current;
                    return;
                }
            }
            else
            {
                RewardPicker.Hide();
            }
        }

        /// <summary>
        /// Destroys both clones and clears the statics, so the next postfix builds fresh ones.
        /// </summary>
        internal static void Remove()
        {
            RewardPicker.Hide();
            if (action) UnityEngine.Object.Destroy(action.gameObject);
            if (skip) UnityEngine.Object.Destroy(skip.gameObject);
            skip = null;
            owner = null;
            action = null;
        }
    }

    [HarmonyPatch(typeof(Menu), "Update")]
    internal static class TrialMenuLabels
    {
        /// <summary>
        /// Runs after every Menu.Update, so labels follow run state changes.
        /// </summary>
        private static void Postfix(Menu __instance) => SurvivalMenu.Labels(__instance);
    }

    [HarmonyPatch(typeof(Menu), "OnManualSave")]
    internal static class SaveTrialMenu
    {
        /// <summary>
        /// Returning false skips the game's manual save during a trial, after the run has been
        /// saved instead.
        /// </summary>
        private static bool Prefix()
        {
            if (RunContinuation.Trial)
            {
                RunContinuation.SaveNow(true);
                return false;
            }
            else
            {
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(Menu), "Show")]
    internal static class OpenSurvivalMenu
    {
        private static void Prefix()
        {
            if (SurvivalPlugin.Instance) SurvivalPlugin.Instance.RefreshHand();
        }

        /// <summary>
        /// Focus goes to the difficulty picker, else the food picker, else the reward picker; a
        /// summary close button is selected last and wins.
        /// </summary>
        private static void Postfix()
        {
            if (DifficultyPicker.Visible) DifficultyPicker.Focus();
            else if (FoodReplacement.Visible)
            {
                if (FoodReplacement.Current) FoodReplacement.Current.Select();
            }
            else
            {
                RewardPicker.Focus();
                if (RunSummary.CloseButton) RunSummary.CloseButton.Select();
            }
        }
    }

    [HarmonyPatch(typeof(Menu), "Hide")]
    internal static class CloseSurvivalMenu
    {
        /// <summary>
        /// Returning false keeps the menu open while a run is held or the difficulty picker is up.
        /// Otherwise the overlays are cleared before the game hides the menu.
        /// </summary>
        private static bool Prefix()
        {
            if (RunContinuation.Holding || DifficultyPicker.Visible)
            {
                return false;
            }

            FoodReplacement.Hide();
            RewardPicker.Hide();
            RunSummary.Dismiss();
            return true;
        }
    }
}
