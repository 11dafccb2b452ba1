/*
 * Measures where a sprite's visible pixels sit relative to its centre, caches that offset per
 * sprite, and scales it to a target box so icons can be visually centred. Measurement renders the
 * sprite's texture region to a temporary render texture and reads it back.
 */
using System.Collections.Generic;
using UnityEngine;

namespace OdinsTrials;

internal static class NativeIconLayout {
	private static readonly Dictionary<Sprite, Vector2> offsets = new();

	internal static Vector2 Offset(Sprite sprite, Vector2 box) {
		if (!sprite) return Vector2.zero;
		if (!offsets.TryGetValue(sprite, out var offset)) {
			offset = Measure(sprite);
			// Results are cached even when zero, whether from a failed or a fully transparent
			// measurement, until Clear.
			offsets[sprite] = offset;
		}
		var size = sprite.rect.size;
		// Uniform fit scale: a 64x64 sprite in a 32x48 box uses min(0.5, 0.75) = 0.5, so a
		// measured offset of (6, 0) becomes (3, 0).
		return offset * Mathf.Min(box.x / size.x, box.y / size.y);
	}

	private static Vector2 Measure(Sprite sprite) {
		Texture2D readable = null; RenderTexture target = null, previous = RenderTexture.active;
		try {
			var rect = sprite.textureRect; var texture = sprite.texture; int width = Mathf.RoundToInt(rect.width), height = Mathf.RoundToInt(rect.height);
			if (width < 1 || height < 1) return Vector2.zero;
			target = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
			// Blitting copies the region on the GPU, so the source texture does not have to be
			// CPU-readable.
			Graphics.Blit(texture, target, new Vector2(rect.width / texture.width, rect.height / texture.height), new Vector2(rect.x / texture.width, rect.y / texture.height));
			RenderTexture.active = target; readable = new Texture2D(width, height, TextureFormat.RGBA32, false); readable.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
			var pixels = readable.GetPixels32(); int left = width, right = -1, bottom = height, top = -1;
			for (int y = 0; y < height; y++) for (int x = 0; x < width; x++) if (pixels[(y * width) + x].a >= 24) { left = Mathf.Min(left, x); right = Mathf.Max(right, x); bottom = Mathf.Min(bottom, y); top = Mathf.Max(top, y); }
			if (right < left) return Vector2.zero;
			var ink = sprite.textureRectOffset + new Vector2(((left + right + 1) * 0.5f), ((bottom + top + 1) * 0.5f));
			return (sprite.rect.size * 0.5f) - ink;
		} catch (UnityException) { return Vector2.zero; } finally { RenderTexture.active = previous; if (target) RenderTexture.ReleaseTemporary(target); if (readable) UnityEngine.Object.Destroy(readable); }
	}

	internal static void Clear() => offsets.Clear();
}
