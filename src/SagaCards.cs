/*
 * Builds the label, summary and hover panel for reward cards, hides the game's HUD while a card
 * screen is up, and draws a selection glow. SagaCards turns a reward id into a name and a one-line
 * summary. Its Tooltip method puts a disabled UITooltip on a card as a carrier for topic and text,
 * then adds SagaCardTooltip, which reads those fields to build its own panel under the nearest
 * SagaFit. SagaHudQuiet keeps a static count and a static table of saved CanvasGroup states shared
 * by all instances. SagaSelectionGlow rebuilds its Image mesh so the sprite's circle keeps a fixed
 * size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace OdinsTrials {
    internal static class SagaCards {
        /// <summary>
        /// Static cache filled from the first loaded UITooltip that has a prefab; while nothing is
        /// found, every Tooltip call searches again.
        /// </summary>
        private static GameObject tooltipPrefab;

        /// <summary>
        /// Non-negative ids are skill types, with 11 shown as "Fist", so 11 gives "Fist +5".
        /// Negative ids are either weapon cards, named from their prefab, or choices the plugin
        /// names.
        /// </summary>
        internal static string Name(SurvivalPlugin mod, int id)
            => id >= 0 ? (id == 11 ? "Fist" : ((Skills.SkillType) id).ToString()) + " +5"
                : WeaponProgression.IsCard(id) ? ArmorPieces.Name(WeaponProgression.Prefab(id)) : mod.ChoiceName(id);
        // Short plain-language effect so reward stacks remain readable at a glance.
        internal static string Summary(SurvivalPlugin mod, int id) {
            // Infusion ids are tested before the sign check below; only the infusion currently due
            // gets a hint, and all others get empty text.
            if (WeaponPlan.IsInfusion(id)) return mod.Progress.DueInfusion == id ? "Use when ready" : "";
            if (id >= 0 || id == Card.FireAmmo) return "";
            if (id == Card.Rested) return RestedReward.Minutes(mod.Progress.BiomeStage) + " min";
            if (Card.IsAxeHead(id)) return "Complete the pair";
            int stage, family; bool upgrade;
            // Once Decode accepts the id, the method returns here even when there is nothing to
            // show.
            if (WeaponPlan.Decode(id, out stage, out family, out upgrade)) {
                var current = WeaponProgression.Owned(mod.Viking.GetInventory(), family, stage);
                // For example, quality 2 at a 75% chance gives "Q2 → Q3 · 75%"; a chance of 100
                // drops the percentage.
                if (upgrade && current != null) { int chance = WeaponPlan.UpgradeSuccessPercent(current.m_quality + 1);
                    return "Q" + current.m_quality + " → Q" + (current.m_quality + 1) + (chance < 100 ? " · " + chance + "%" : ""); }
                return "";
            }
            if (WeaponRewards.IsGear(id)) { string prefab = WeaponRewards.Prefab(id); int amount = ArmorPieces.Amount(prefab);
                // Among matching items the equipped one wins, then the highest quality.
                if (WeaponRewards.IsUpgrade(id)) { var item = mod.Viking.GetInventory().GetAllItems().Where(i => Techniques.Prefab(i) == prefab)
                        .OrderByDescending(i => i.m_equipped).ThenByDescending(i => i.m_quality).FirstOrDefault();
                    return item != null ? "Q" + item.m_quality + " → Q" + (item.m_quality + 1) : ""; }
                // Strips the "\nPiece: " label and the trailing period, then shortens the stat
                // names so the line stays short.
                if (amount > 0) { var description = ArmorPieces.CardDescription(prefab).Replace("\nPiece: ", "").Trim().TrimEnd('.');
                    return description.Replace("max health", "health").Replace("max stamina", "stamina"); }
                // Reached only for gear that is not an upgrade and has no amount.
                if (CapeRewards.IsGear(id)) return "−" + CapeRewards.Reduction(prefab) + "% stamina cost"; }
            return "";
        }
        internal static void Tooltip(Button card, string name, string text) {
            if (!tooltipPrefab) { var existing = Resources.FindObjectsOfTypeAll<UITooltip>()
                    .FirstOrDefault(t => t && t.m_tooltipPrefab); if (existing) tooltipPrefab = existing.m_tooltipPrefab; }
            // With no prefab found, the card gets no tooltip components at all.
            if (!tooltipPrefab) return;
            // The game's tooltip stays disabled; it only carries the topic and
            // text that SagaCardTooltip shows in its own panel.
            var tooltip = card.gameObject.AddComponent<UITooltip>(); tooltip.enabled = false;
            tooltip.m_tooltipPrefab = tooltipPrefab; tooltip.m_topic = name; tooltip.m_text = text; tooltip.m_gamepadFocusObject = null;
            card.gameObject.AddComponent<SagaCardTooltip>();
        }
    }

    // Owned, disposable detail panel, shown on hover or gamepad selection.
    internal sealed class SagaCardTooltip : MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler, UnityEngine.EventSystems.IPointerExitHandler, UnityEngine.EventSystems.ISelectHandler, UnityEngine.EventSystems.IDeselectHandler {
        /// <summary>
        /// The one instance with an open panel, so opening a card closes any other.
        /// </summary>
        private static SagaCardTooltip current;
        private RectTransform panel;
        internal void Show() {
            // Hiding itself first keeps repeated Show calls from stacking panels.
            if (current && current != this) current.Hide(); Hide();
            var preview = GetComponent<UpgradePreviewFocus>(); if (preview) preview.Refresh();
            var tooltip = GetComponent<UITooltip>();
            // Nothing opens without text or a SagaFit ancestor; any other panel is already closed
            // by this point.
            if (!tooltip || string.IsNullOrEmpty(tooltip.m_text)) return;
            var fit = GetComponentInParent<SagaFit>(); if (!fit) return;
            var text = GetComponentInChildren<TMPro.TMP_Text>(); current = this;
            panel = RewardPicker.Rect("Saga comparison", fit.transform, new Vector2(420f, 420f), SagaArt.Point(1518f, 520f));
            var background = RewardPicker.ImageOn(panel, SagaArt.Sprite("card"), Color.white); background.raycastTarget = false;
            var title = SagaArt.Label(panel, text, "Comparison item", tooltip.m_topic, 24, new Vector2(350f, 62f),
                Vector2.zero, SagaArt.Gold, true);
            var detail = SagaArt.Label(panel, text, "Comparison detail", tooltip.m_text, 22, new Vector2(350f, 460f),
                Vector2.zero, SagaArt.Cream, false);
            detail.alignment = TMPro.TextAlignmentOptions.TopLeft; detail.fontSizeMin = 20f; detail.maxVisibleLines = 24;
            // The height measured at 350 wide is clamped to 70..540, and the panel adds 145 for
            // the title and margins. A 200-high text gives a 345 panel with the title at y 128.
            float textHeight = detail.GetPreferredValues(tooltip.m_text, 350f, 0f).y;
            float height = Mathf.Clamp(textHeight, 70f, 540f); panel.sizeDelta = new Vector2(420f, height + 145f);
            title.rectTransform.anchoredPosition = new Vector2(0f, height * .5f + 28f);
            detail.rectTransform.sizeDelta = new Vector2(350f, height + 6f); detail.rectTransform.anchoredPosition = new Vector2(0f, -38f);
            // Moves the panel after its siblings so it draws on top of the cards.
            panel.SetAsLastSibling();
        }
        internal void Hide() {
            // Destroy waits until the end of the frame, so deactivating first removes the panel
            // from view at once.
            if (panel) { panel.gameObject.SetActive(false); Destroy(panel.gameObject); }
            panel = null; if (current == this) current = null;
        }
        public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData e) => Show();
        public void OnPointerExit(UnityEngine.EventSystems.PointerEventData e) => Hide();
        /// <summary>
        /// Selection opens the panel only in gamepad-only mode, while deselect and disable always
        /// close it.
        /// </summary>
        public void OnSelect(UnityEngine.EventSystems.BaseEventData e) { if (ZInput.IsExclusiveGamepadActive()) Show(); }
        public void OnDeselect(UnityEngine.EventSystems.BaseEventData e) => Hide();
        private void OnDisable() => Hide();
    }

    // Reference-counted: the game's HUD stays hidden while any instance is
    // enabled and is restored when the last one is disabled. Canvases that
    // contain this object are left untouched.
    internal sealed class SagaHudQuiet : MonoBehaviour {
        private sealed class State { internal float Alpha; internal bool Interactable; internal bool Raycasts; }
        /// <summary>
        /// Shared by all instances; the first snapshot of a group wins, so a second Hide cannot
        /// record the zeroed values as the originals.
        /// </summary>
        private static readonly Dictionary<CanvasGroup, State> saved = new Dictionary<CanvasGroup, State>();
        private static int users;
        private bool held;
        private void Hide(GameObject go) {
            // Skips any object that contains this one, so the overlay never hides its own canvas.
            if (!go || transform.IsChildOf(go.transform)) return;
            var group = go.GetComponent<CanvasGroup>() ?? go.AddComponent<CanvasGroup>();
            if (!saved.ContainsKey(group)) saved[group] = new State { Alpha = group.alpha, Interactable = group.interactable, Raycasts = group.blocksRaycasts };
            group.alpha = 0f; group.interactable = false; group.blocksRaycasts = false;
        }
        private void OnEnable() {
            // held marks that this instance was counted, so OnDisable decrements only for
            // instances that incremented; only the first user hides anything.
            held = true; if (users++ != 0) return;
            if (Hud.instance) { Hide(Hud.instance.m_rootObject); if (Hud.instance.m_damageScreen) Hide(Hud.instance.m_damageScreen.gameObject); }
            if (MessageHud.instance) { Hide(MessageHud.instance.gameObject); Hide(MessageHud.instance.m_messageText.gameObject); Hide(MessageHud.instance.m_messageIcon.gameObject); Hide(MessageHud.instance.m_messageCenterText.gameObject); }
            if (Chat.instance) Hide(Chat.instance.gameObject);
            if (InventoryGui.instance) Hide(InventoryGui.instance.gameObject);
        }
        private void OnDisable() {
            if (!held) return; held = false; if (--users != 0) return;
            // Groups destroyed in the meantime are skipped; clearing the table lets the next first
            // user take fresh snapshots.
            foreach (var item in saved) if (item.Key) { item.Key.alpha = item.Value.Alpha; item.Key.interactable = item.Value.Interactable; item.Key.blocksRaycasts = item.Value.Raycasts; }
            saved.Clear();
        }
    }

    // Draws the sprite's circle region as a fixed 180px ring centered at RingY;
    // the rest of the sprite stretches around it as a border.
    internal sealed class SagaSelectionGlow : Image {
        /// <summary>
        /// circle is in sprite pixels measured from the top edge, and ringY is the ring centre's
        /// local y.
        /// </summary>
        private float ringY = 50f; private static readonly Rect circle = new Rect(232f, 202f, 610f, 610f);
        internal float RingY {
            get { return ringY; }
            // Changing the ring position needs a mesh rebuild.
            set { ringY = value; SetVerticesDirty(); }
        }
        protected override void OnPopulateMesh(UnityEngine.UI.VertexHelper mesh) {
            // Without a sprite it draws as a plain Image.
            if (!sprite) { base.OnPopulateMesh(mesh); return; }
            mesh.Clear(); var r = GetPixelAdjustedRect(); float w = sprite.rect.width, h = sprite.rect.height;
            // The four strips above, below, left of and right of the circle are each scaled in
            // proportion to the rect.
            Border(mesh, new Rect(0, 0, w, circle.yMin), r, w, h); Border(mesh, new Rect(0, circle.yMax, w, h - circle.yMax), r, w, h);
            Border(mesh, new Rect(0, circle.yMin, circle.xMin, circle.height), r, w, h);
            Border(mesh, new Rect(circle.xMax, circle.yMin, w - circle.xMax, circle.height), r, w, h);
            // The circle is always 180 by 180 around (0, ringY), whatever the rect's size.
            Quad(mesh, circle, new Rect(-90f, ringY - 90f, 180f, 180f), w, h);
        }
        /// <summary>
        /// The source y runs down from the top while UI y runs up, so each strip is placed down
        /// from yMax.
        /// </summary>
        private void Border(UnityEngine.UI.VertexHelper mesh, Rect source, Rect bounds, float width, float height) => Quad(mesh, source, new Rect(
            bounds.xMin + source.x / width * bounds.width, bounds.yMax - source.yMax / height * bounds.height,
            source.width / width * bounds.width, source.height / height * bounds.height), width, height);
        private void Quad(UnityEngine.UI.VertexHelper mesh, Rect source, Rect dest, float width, float height) {
            int start = mesh.currentVertCount; Color32 tint = color;
            // v is flipped because texture v grows upward while the source rects are measured from
            // the top.
            float u1 = source.xMin / width, u2 = source.xMax / width, v1 = 1f - source.yMax / height, v2 = 1f - source.yMin / height;
            mesh.AddVert(new Vector3(dest.xMin, dest.yMin), tint, new Vector2(u1, v1)); mesh.AddVert(new Vector3(dest.xMin, dest.yMax), tint, new Vector2(u1, v2));
            mesh.AddVert(new Vector3(dest.xMax, dest.yMax), tint, new Vector2(u2, v2)); mesh.AddVert(new Vector3(dest.xMax, dest.yMin), tint, new Vector2(u2, v1));
            // Two triangles over the four corners, taken in order, close the quad.
            mesh.AddTriangle(start, start + 1, start + 2); mesh.AddTriangle(start + 2, start + 3, start);
        }
    }
}
