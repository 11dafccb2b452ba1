/*
 * Keeps a menu dialog's buttons readable and on screen. NativeMenuBounds remembers the dialog's
 * original scale and position. Whenever screen size, canvas scale or the set of active buttons
 * changes, it waits two frames and restores the originals. It then spreads stacked buttons that
 * overlap, shrinks the dialog if its buttons are taller than the screen allows, and nudges it
 * inside a 48-pixel margin. The Menu.Show patch attaches it while the trial plugin is active.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace OdinsTrials;

internal sealed class NativeMenuBounds : MonoBehaviour {
	/// <summary>
	/// observed is the latest layout signature, applied is the one already laid out, and settle
	/// counts the frames still to wait.
	/// </summary>
	private RectTransform root; private Vector3 scale; private Vector2 position; private int observed, applied, settle;
	private void Awake() { root = (RectTransform)transform; scale = root.localScale; position = root.anchoredPosition; }
	private void OnEnable() { observed = applied = 0; settle = 2; }

	internal static void Attach(GameObject go) {
		if (go && !go.GetComponent<NativeMenuBounds>()) go.AddComponent<NativeMenuBounds>();
	}

	private static Rect Bounds(RectTransform rect, Camera camera) {
		var parent = rect.parent;
		var local = rect.localPosition;
		var area = rect.rect;
		var p = RectTransformUtility.WorldToScreenPoint(camera, parent.TransformPoint(local + new Vector3(area.xMin, area.yMin)));
		var q = RectTransformUtility.WorldToScreenPoint(camera, parent.TransformPoint(local + new Vector3(area.xMax, area.yMax)));
		return Rect.MinMaxRect(p.x, p.y, q.x, q.y);
	}

	private static void Move(RectTransform rect, float pixels, Camera camera) {
		if (rect.parent is not RectTransform parent) return;
		// Converts a vertical screen-pixel shift into a world shift by projecting two screen
		// points onto the parent's plane.
		if (RectTransformUtility.ScreenPointToWorldPointInRectangle(parent, Vector2.zero, camera, out var origin) && RectTransformUtility.ScreenPointToWorldPointInRectangle(parent, Vector2.up * pixels, camera, out var shifted))
			rect.position += shifted - origin;
	}

	private void LateUpdate() {
		if (!root || !root.gameObject.activeInHierarchy) return;
		var buttons = root.GetComponentsInChildren<Button>().Where(b => b.gameObject.activeInHierarchy).ToArray();
		if (buttons.Length == 0) return;
		var canvas = root.GetComponentInParent<Canvas>();
		var camera = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
		int signature = Screen.width * 397 ^ Screen.height ^ Mathf.RoundToInt((canvas ? canvas.scaleFactor : 1f) * 1000f);
		foreach (var b in buttons) signature = signature * 31 + b.GetInstanceID();
		if (signature != observed) { observed = signature; settle = 2; }
		// Waiting two frames after a change lets layout settle before anything is measured.
		if (settle > 0) { settle--; return; }
		if (applied == signature) return;
		applied = signature;
		root.localScale = scale;
		root.anchoredPosition = position;

		foreach (var group in buttons.GroupBy(b => b.transform.parent)) {
			if (group.Key.GetComponent<LayoutGroup>()) continue;
			// Buttons are sorted top to bottom by screen centre, and only those whose parent has
			// no LayoutGroup are moved by hand.
			var items = group.Select(b => (RectTransform)b.transform).OrderByDescending(r => Bounds(r, camera).center.y).ToArray();
			for (int j = 1; j < items.Length; j++) {
				var a = Bounds(items[j - 1], camera);
				var c = Bounds(items[j], camera);
				if (Mathf.Abs(a.center.x - c.center.x) > Mathf.Min(a.width, c.width) * 0.25f) continue;
				// Pushes the lower button down to leave a 6-pixel gap: a.yMin 300 and c.yMax 298
				// give an overlap of 298 - 294 = 4.
				float overlap = c.yMax - (a.yMin - 6f);
				if (overlap > 0.1f) Move(items[j], -overlap, camera);
			}
		}

		var buttonBounds = buttons.Select(b => Bounds((RectTransform)b.transform, camera)).ToArray();
		float bottom = buttonBounds.Min(r => r.yMin), top = buttonBounds.Max(r => r.yMax);
		float allowed = Screen.height - 96f;
		if (top - bottom > allowed) {
			// For example, a 1080-pixel screen with a 1200-pixel button span gives allowed 984, so
			// the scale is multiplied by 0.82.
			root.localScale *= allowed / (top - bottom);
			buttonBounds = buttons.Select(b => Bounds((RectTransform)b.transform, camera)).ToArray();
			bottom = buttonBounds.Min(r => r.yMin); top = buttonBounds.Max(r => r.yMax);
		}
		// The bottom margin takes priority over the top one.
		float correction = bottom < 48f ? 48f - bottom : top > Screen.height - 48f ? Screen.height - 48f - top : 0f;
		if (Mathf.Abs(correction) > 0.1f) Move(root, correction, camera);
	}

	private void OnDisable() { if (root) { root.localScale = scale; root.anchoredPosition = position; } }
}

[HarmonyLib.HarmonyPatch(typeof(Menu), nameof(Menu.Show))]
internal static class KeepTrialMenuOnScreen {
	private static void Postfix(Menu __instance) {
		if (SurvivalPlugin.Instance && SurvivalPlugin.Instance.Active && __instance.m_menuDialog) NativeMenuBounds.Attach(__instance.m_menuDialog.gameObject);
	}
}
