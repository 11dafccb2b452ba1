/*
 * Runs a modal picker, drawn over the menu's dialog, for spending an infusion reward. From a
 * reward card the player picks a material (step 0); from a held material the player picks an owned
 * weapon (step 1) and then confirms the result (step 2). All session state lives in static fields
 * that Open or OpenMaterial set and Hide clears, so only one picker exists at a time. Show
 * rebuilds the whole panel on every change of step or page. Valid re-checks the session before
 * each rebuild and action and closes the picker once the player, progress, hand or material no
 * longer match.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace OdinsTrials
{
	internal static class InfusionPicker
	{
		/// <summary>
		/// Parallel to edges: index i of both lists belongs to the same card, and both are refilled
		/// only by Show and emptied by ClearPanel.
		/// </summary>
		private static readonly List<Button> choices = new List<Button>();
		private static readonly List<Image> edges = new List<Image>();
		private static readonly Color gold = new Color(1f, 0.75f, 0.3f), ink = new Color(0.91f, 0.86f, 0.77f);
		private static Menu owner;
		private static SurvivalPlugin mod;
		private static SurvivalProgress progress;
		/// <summary>
		/// Holds the reward array seen at Open; Valid compares it by reference, so a replaced
		/// choice array closes the picker even if it holds the same values.
		/// </summary>
		private static int[] hand;
		/// <summary>
		/// step is 0 for material choice, 1 for weapon choice and 2 for confirmation; selected
		/// indexes within the current page of three, not into targets.
		/// </summary>
		private static int card, step, branch, selected, page;
		private static ItemDrop.ItemData target, material;
		private static RectTransform panel;
		private static List<ItemDrop.ItemData> targets = new List<ItemDrop.ItemData>();
		private static CanvasGroup underlying;
		/// <summary>
		/// Saved state of the dialog's CanvasGroup, put back by ClearPanel before any rebuild or
		/// close.
		/// </summary>
		private static float oldAlpha;
		private static bool oldInteract, oldRaycast;
		private static Button confirm;

		internal static bool Opened { get { return owner != null; } }
		/// <summary>
		/// Falls back to the confirm button when no card has been built at the selected index.
		/// </summary>
		internal static Button Current { get { return choices.Count > selected ? choices[selected] : confirm; } }

		/// <summary>
		/// Besides answering, this closes the picker through Hide when the check fails, so callers
		/// can simply stop on false.
		/// </summary>
		internal static bool Valid(Menu menu, SurvivalPlugin plugin)
		{
			if (!Opened) return false;
			if (owner == menu && mod == plugin && mod.Active && mod.Viking && !mod.Viking.IsDead() && progress == mod.Progress)
			{
				// Material session: the item must still be in the inventory with a stack and have
				// at least one weapon it can infuse.
				if (material != null && mod.Viking.GetInventory().ContainsItem(material) && material.m_stack > 0
					&& WeaponInfusions.Targets(mod.Viking, card, branch).Count > 0) return true;
				// Card session: the offered hand must be unchanged and still contain this card,
				// and the card must still be eligible.
				if (material == null && ReferenceEquals(hand, progress.Choices) && hand.Contains(card) && WeaponInfusions.Eligible(mod.Viking, card)) return true;
			}
			Hide();
			return false;
		}

		internal static void Open(Menu menu, SurvivalPlugin plugin, int id)
		{
			// Leaves any open picker untouched when the card is not eligible.
			if (!WeaponInfusions.Eligible(plugin.Viking, id)) return;
			RewardPicker.Hide();
			owner = menu; mod = plugin; progress = plugin.Progress; hand = progress.Choices; card = id; target = null;
			selected = page = branch = step = 0;
			Show();
		}

		internal static void OpenMaterial(Menu menu, SurvivalPlugin plugin, ItemDrop.ItemData item, int id, int selectedBranch)
		{
			// Refuses to open when no owned weapon can take this material and branch, so step 1
			// never starts with an empty list.
			if (!plugin.Active || !plugin.Viking.GetInventory().ContainsItem(item)
				|| WeaponInfusions.Targets(plugin.Viking, id, selectedBranch).Count == 0) return;
			RewardPicker.Hide();
			material = item; owner = menu; mod = plugin; progress = plugin.Progress; card = id;
			step = 1; branch = selectedBranch; page = selected = 0; target = null;
			Show();
		}

		private static Sprite Icon(string key)
		{
			var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(key) : null;
			return prefab ? prefab.GetComponent<ItemDrop>().m_itemData.GetIcon() : null;
		}

		private static Button Footer(string name, string text, float x, System.Action action)
		{
			var template = owner.m_continueButton.GetComponentInChildren<TMP_Text>(true);
			// Only the sign of x matters: positive gives the smaller 330x40 button, negative and
			// zero each pick a fixed 300x70 spot.
			var more = x > 0;
			return SagaArt.Button(panel, template, name, text, more ? new Vector2(330, 40) : new Vector2(300, 70),
				SagaArt.Point(more ? 490 : x < 0 ? 660 : 1018, more ? 838 : 750), x == 0, action);
		}

		private static void Show()
		{
			// Restores the dialog and destroys the previous panel first, so every rebuild starts
			// from an empty card list.
			ClearPanel();
			if (!Valid(owner, mod)) return;
			selected = 0;
			var dialog = owner.m_menuDialog; var parent = dialog ? dialog.parent : owner.m_continueButton.transform.parent;
			if (dialog)
			{
				underlying = dialog.GetComponent<CanvasGroup>() ?? dialog.gameObject.AddComponent<CanvasGroup>();
				oldAlpha = underlying.alpha; oldInteract = underlying.interactable; oldRaycast = underlying.blocksRaycasts;
				// Hides and disables the dialog under the picker so clicks and navigation reach
				// only the picker.
				underlying.alpha = 0; underlying.interactable = false; underlying.blocksRaycasts = false;
			}
			panel = SagaArt.Shell("OdinsTrials_InfusionPicker", parent);
			var template = owner.m_continueButton.GetComponentInChildren<TMP_Text>(true);
			var materials = WeaponInfusions.Materials(card);
			// Targets are recomputed on each step-1 rebuild; if none remain, Back closes the
			// picker or moves back a step.
			if (step == 1) targets = WeaponInfusions.Targets(mod.Viking, card, branch);
			if (step == 1 && targets.Count == 0) { Back(); return; }
			// Ceiling of targets / 3 with a floor of one page, e.g. 7 targets give (7+2)/3 = 3
			// pages; the page is clamped in case the list shrank.
			var pages = Mathf.Max(1, (targets.Count + 2) / 3); page = Mathf.Min(page, pages - 1);
			SagaArt.Label(panel, template, "Title", step == 0 ? (card == WeaponPlan.GemCard ? "CHOOSE A GEM" : "CHOOSE ESSENCE") : step == 1 ? "WEAPON " + (page + 1) + " / " + pages : "CONFIRM", 24, new Vector2(220, 38), SagaArt.Point(836, 281), SagaArt.Cream, true);
			SagaArt.Label(panel, template, "Flow", material == null ? "Stored in inventory · Right-click to use later"
				: ArmorPieces.Name(Techniques.Prefab(material)) + " · Choose a weapon to infuse", 18, new Vector2(730, 26), SagaArt.Point(836, 314), SagaArt.Cream);
			SagaArt.Label(panel, template, "Pause", ZNet.IsSinglePlayer ? "Game paused" : "Choose one reward", 20, new Vector2(190, 28), SagaArt.Point(841, 837), SagaArt.Cream);
			var labels = new List<string>(); var copy = new List<string>(); var usable = new List<bool>();
			if (step == 0) for (var i = 0; i < materials.Length; i++)
			{
				labels.Add(materials[i]); usable.Add(true);
				// Indexed by material slot, so the gem card's text arrays must be as long as its
				// material list.
				copy.Add(card == WeaponPlan.GemCard ? new[] { "Blood damage grows with missing health.", "Native chain-lightning attacks.", "Poison and native immobilization." }[i]
					: i == 0 ? "Native Thunderblood weapon branch." : "Native mixed frost-and-fire branch.");
			}
			// Shows at most three weapons per page, starting at page * 3.
			if (step == 1) foreach (var it in targets.Skip(page * 3).Take(3)) { labels.Add(Techniques.Prefab(it)); usable.Add(true); copy.Add(UpgradePreview.Infusion(mod.Viking, it, card, branch)); }
			if (step == 2)
			{
				var infused = WeaponInfusions.Result(target, card, branch);
				// Re-checks the chosen weapon; if it is gone or can no longer take the infusion,
				// the view drops back to weapon choice and this call stops after the nested
				// rebuild.
				if (infused == null || !WeaponInfusions.Targets(mod.Viking, card, branch).Contains(target)) { step = 1; Show(); return; }
				labels.Add(infused); usable.Add(true); copy.Add(UpgradePreview.Infusion(mod.Viking, target, card, branch));
			}
			for (var i = 0; i < labels.Count; i++)
			{
				// Copies the loop index so each card's click handler selects its own slot.
				var slot = i; string detail = step == 0 ? (card == WeaponPlan.GemCard ? new[] { "Blood damage", "Chain lightning", "Poison + root" }[i] : i == 0 ? "Lightning + blood" : "Frost + fire") : "";
				Image edge; var button = SagaArt.Card(panel, template, i, labels.Count, ArmorPieces.Name(labels[i]), usable[i] ? detail : "No eligible weapon", Icon(labels[i]), () => Select(slot), out edge);
				SagaCards.Tooltip(button, ArmorPieces.Name(labels[i]), usable[i] ? copy[i] : "No eligible owned weapon for this branch.");
				button.interactable = usable[i]; button.name = "Infusion card " + i; choices.Add(button); edges.Add(edge);
				// Disabled cards are also faded to half opacity.
				if (!usable[i]) { var fade = button.gameObject.AddComponent<CanvasGroup>(); fade.alpha = 0.5f; }
			}
			var back = Footer("OdinsTrials_InfusionBack", step > 1 ? "Back" : "Cancel", -255, Back);
			confirm = Footer("OdinsTrials_InfusionConfirm", step == 0 ? "Collect" : step == 2 ? "Infuse" : "Continue", 0, Continue);
			Button more = null;
			if (step == 1 && pages > 1) more = Footer("OdinsTrials_InfusionMore", "More weapons →", 255, () => { page = (page + 1) % pages; Show(); });
			var active = choices.Where(c => c.interactable).ToArray();
			// Left and right wrap around the interactable cards only, e.g. with three cards, left
			// from the first goes to the third.
			for (var i = 0; i < active.Length; i++) { var n = active[i].navigation; n.mode = Navigation.Mode.Explicit; n.selectOnLeft = active[(i + active.Length - 1) % active.Length]; n.selectOnRight = active[(i + 1) % active.Length]; n.selectOnDown = confirm; active[i].navigation = n; }
			var cn = confirm.navigation; cn.mode = Navigation.Mode.Explicit; cn.selectOnLeft = back; cn.selectOnRight = more ? more : back; cn.selectOnUp = active.FirstOrDefault(); confirm.navigation = cn;
			var bn = back.navigation; bn.mode = Navigation.Mode.Explicit; bn.selectOnRight = confirm; bn.selectOnUp = active.FirstOrDefault(); back.navigation = bn;
			if (more) { var mn = more.navigation; mn.mode = Navigation.Mode.Explicit; mn.selectOnLeft = confirm; mn.selectOnUp = active.LastOrDefault(); more.navigation = mn; }
			// Highlights the first interactable card; if there is none, FindIndex yields -1,
			// Select ignores it, and focus goes to confirm.
			Select(choices.FindIndex(c => c.interactable)); Focus();
		}

		internal static void Select(int slot)
		{
			// Ignores out-of-range or disabled slots, which leaves the previous selection in
			// place.
			if (slot < 0 || slot >= choices.Count || !choices[slot].interactable) return;
			selected = slot;
			// Only the selected card shows its edge highlight.
			for (var i = 0; i < edges.Count; i++) edges[i].enabled = i == selected;
			if (confirm) { confirm.interactable = true; var n = confirm.navigation; n.selectOnUp = choices[slot]; confirm.navigation = n; }
		}

		internal static void Continue()
		{
			if (!Valid(owner, mod)) return;
			if (step == 0)
			{
				// Owner and plugin are copied before Hide clears the static fields that hold them.
				var o = owner; var m = mod; var ok = m.ChooseMaterial(card, selected);
				// Closes the menu when the run ended or no reward is pending, otherwise redraws it
				// for the next reward.
				Hide(); if (!m.Active || m.Progress.Pending == 0) o.OnClose(); else SurvivalMenu.Refresh(o);
				if (!ok) SurvivalPlugin.Notice("Your reward was not spent.");
				return;
			}
			if (step == 1)
			{
				// Converts the page-relative slot to a list index, e.g. page 1, slot 2 gives 5; a
				// slot past the list end does nothing.
				var n = page * 3 + selected; if (n >= targets.Count) return;
				target = targets[n]; step = 2; Show(); return;
			}
			var resultOwner = owner; var plugin = mod; var applied = plugin.UseMaterial(material, target);
			Hide(); if (!plugin.Active || plugin.Progress.Pending == 0) resultOwner.OnClose(); else SurvivalMenu.Refresh(resultOwner);
			if (!applied) SurvivalPlugin.Notice("That weapon changed. Your material was kept.");
		}

		internal static void Back()
		{
			// From confirmation, goes back to weapon choice on its first page.
			if (step > 1) { step--; page = 0; Show(); return; }
			var o = owner; bool stored = material != null; Hide();
			// A material picker was opened from the inventory, so the menu closes; a card picker
			// returns to the refreshed reward menu.
			if (stored) o.OnClose(); else SurvivalMenu.Refresh(o);
		}

		internal static void Focus()
		{
			if (EventSystem.current && Current) Current.Select();
		}

		private static void ClearPanel()
		{
			if (underlying) { underlying.alpha = oldAlpha; underlying.interactable = oldInteract; underlying.blocksRaycasts = oldRaycast; }
			// The panel is deactivated first because Unity delays Destroy to the end of the frame
			// and it would stay visible until then.
			if (panel) { panel.gameObject.SetActive(false); Object.Destroy(panel.gameObject); }
			panel = null; underlying = null; confirm = null; choices.Clear(); edges.Clear();
		}

		internal static void Hide()
		{
			ClearPanel();
			// Clearing owner makes Opened false, which ends the session.
			owner = null; mod = null; progress = null; hand = null; target = null; targets.Clear(); material = null;
		}
	}
}
