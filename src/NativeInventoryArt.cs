/*
 * Helpers that build plain UI pieces for inventory screens, borrowing sprite and font styling from
 * existing native elements when one is given so the new pieces match the game's look.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace OdinsTrials;

internal static class NativeInventoryArt {
	internal static RectTransform Rect(string name, Transform parent, Vector2 size, Vector2 pos) {
		var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
		rect.SetParent(parent, false);
		rect.sizeDelta = size;
		rect.anchoredPosition = pos;
		return rect;
	}

	internal static Image Background(RectTransform root, RectTransform reference) {
		// An Image is copied only if it is named Bkg, is a direct child of reference and has a
		// sprite; otherwise a default Image is added.
		var source = reference.GetComponentsInChildren<Image>(true).FirstOrDefault(i => i.transform.parent == reference && i.name == "Bkg" && i.sprite);
		var result = root.gameObject.AddComponent<Image>();
		if (source) {
			result.sprite = source.sprite; result.type = source.type; result.color = source.color; result.material = source.material; result.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier; result.preserveAspect = source.preserveAspect;
		}
		// The background blocks raycasts, while the Text built below lets them pass through.
		result.raycastTarget = true;
		return result;
	}

	internal static TMP_Text Text(Transform parent, string name, string text, TMP_Text source, int size, Vector2 bounds, Vector2 position) {
		var holder = Rect(name, parent, bounds, position);
		var result = holder.gameObject.AddComponent<TextMeshProUGUI>();
		if (source) {
			result.font = source.font; result.fontSharedMaterial = source.fontSharedMaterial; result.color = source.color; result.fontStyle = source.fontStyle;
		}
		// Auto-sizing shrinks the text to 80% of size before truncating, for example from 20 down
		// to 16.
		result.fontSize = size; result.enableAutoSizing = true; result.fontSizeMin = size * 0.8f; result.fontSizeMax = size; result.alignment = TextAlignmentOptions.Center;
		result.text = text; result.raycastTarget = false; result.overflowMode = TextOverflowModes.Truncate;
		return result;
	}
}
