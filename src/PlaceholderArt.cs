/*
 * Builds a 96 by 160 humanoid silhouette sprite and a matching outline sprite. IsBody decides each
 * pixel from circles, a triangle, a widening torso and capsule-shaped limbs (NearSegment), with
 * widths scaled by bulk. The outline marks filled pixels that have an empty or out-of-range pixel
 * within two pixels.
 */
using UnityEngine;

namespace CalvoTix {
	// Runtime-generated placeholder sprites.
	public static class PlaceholderArt {
		// A simple humanoid silhouette and its outline.
		public static void HumanoidSilhouette(float bulk, out Sprite silhouette, out Sprite outline) {
			const int width = 96, height = 160;
			// The grid is filled first so the outline pass can look at neighbouring pixels.
			bool[,] filled = new bool[width, height];
			for (int y = 0; y < height; y++)
				for (int x = 0; x < width; x++)
					filled[x, y] = IsBody(x, y, width, bulk);

			Texture2D fillTex = new Texture2D(width, height, TextureFormat.RGBA32, false);
			Texture2D outlineTex = new Texture2D(width, height, TextureFormat.RGBA32, false);
			fillTex.wrapMode = TextureWrapMode.Clamp;
			outlineTex.wrapMode = TextureWrapMode.Clamp;
			for (int y = 0; y < height; y++) {
				for (int x = 0; x < width; x++) {
					bool on = filled[x, y];
					fillTex.SetPixel(x, y, on ? Color.white : Color.clear);
					bool edge = false;
					// Only filled pixels are tested, against a 5 by 5 window, so the outline is a
					// band about two pixels wide inside the shape. The search stops at the first
					// empty neighbour.
					if (on)
						for (int dy = -2; dy <= 2 && !edge; dy++)
							for (int dx = -2; dx <= 2 && !edge; dx++) {
								int nx = x + dx, ny = y + dy;
								if (nx < 0 || ny < 0 || nx >= width || ny >= height || !filled[nx, ny]) edge = true;
							}
					outlineTex.SetPixel(x, y, edge ? Color.white : Color.clear);
				}
			}
			fillTex.Apply();
			outlineTex.Apply();
			// Both sprites use the full texture with a centred pivot.
			silhouette = Sprite.Create(fillTex, new Rect(0, 0, width, height), new Vector2(0.5f, 0.5f));
			outline = Sprite.Create(outlineTex, new Rect(0, 0, width, height), new Vector2(0.5f, 0.5f));
		}

		private static bool IsBody(int x, int y, int width, float bulk) {
			float cx = width / 2f;
			Vector2 p = new Vector2(x, y);
			// head
			if (Vector2.Distance(p, new Vector2(cx, 136f)) < 11f) return true;
			// A triangle narrowing upward above the head: at y 139 its half-width is (154-139)*0.6
			// = 9, shrinking to 0 at 154.
			if (y > 138 && y < 154 && Mathf.Abs(x - cx) < (154 - y) * 0.6f) return true;
			// neck
			if (y > 118 && y < 128 && Mathf.Abs(x - cx) < 6f * bulk) return true;
			// chest + core
			if (y >= 70 && y <= 120) {
				// t runs from 0 at y 70 to 1 at y 120, so with bulk 1 the half-width grows from 13
				// to 22; at y 95 it is 17.5.
				float t = (y - 70f) / 50f;
				float halfWidth = Mathf.Lerp(13f, 22f, t) * bulk;
				if (Mathf.Abs(x - cx) < halfWidth) return true;
			}
			float sh = 21f * bulk; // shoulder x offset from center
			// arms + hands and legs: straight bars from the joint down
			if (NearSegment(p, new Vector2(cx - sh, 114), new Vector2(cx - sh - 6f, 66f), 6.5f * bulk)) return true;
			if (NearSegment(p, new Vector2(cx + sh, 114), new Vector2(cx + sh + 6f, 66f), 6.5f * bulk)) return true;
			// Hands are circles just below the lower ends of the arms.
			if (Vector2.Distance(p, new Vector2(cx - sh - 6f, 62f)) < 7f * bulk) return true;
			if (Vector2.Distance(p, new Vector2(cx + sh + 6f, 62f)) < 7f * bulk) return true;
			// Legs run from the hips at y 74 down to y 8, spreading slightly outward.
			if (NearSegment(p, new Vector2(cx - 8f * bulk, 74f), new Vector2(cx - 11f * bulk, 8f), 7.5f * bulk)) return true;
			if (NearSegment(p, new Vector2(cx + 8f * bulk, 74f), new Vector2(cx + 11f * bulk, 8f), 7.5f * bulk)) return true;
			return false;
		}

		private static bool NearSegment(Vector2 p, Vector2 a, Vector2 b, float radius) {
			Vector2 ab = b - a;
			// The projection of p onto ab is clamped to the segment, so the limb ends are rounded.
			float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
			return Vector2.Distance(p, a + ab * t) < radius;
		}
	}
}
