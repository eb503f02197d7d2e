using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace CalvoTix;

/// <summary>
/// Art and lettering for the Transformations panel. Fonts and capsule sprites
/// come from an asset bundle shipped beside the mod (a display face and a
/// condensed bold body face); rounded boxes and the dragon ball are painted at
/// runtime.
/// </summary>
public static class MenuArt
{
    public const string BundleFileName = "calvetroui";
    private static bool loaded;
    private static AssetBundle bundle;
    private static Font displayFont;
    private static Font bodyFont;

    /// <summary>Unity's built-in Arial (used if the bundle is missing).</summary>
    private static Font Arial => Resources.GetBuiltinResource<Font>("Arial.ttf");

    public static Font DisplayFont { get { Load(); return displayFont ? displayFont : Arial; } }
    public static Font BodyFont { get { Load(); return bodyFont ? bodyFont : Arial; } }
    public static Sprite Capsule(string stat) => BundleSprite("capsule_" + stat);
    public static Sprite CapsuleCorpLogo => BundleSprite("logo_capsulecorp");

    private static void Load()
    {
        // The flag is set before any work, so a missing or failed bundle is tried only once and
        // later calls fall back silently.
        if (loaded) return;
        loaded = true;
        string directory = Path.GetDirectoryName(typeof(MenuArt).Assembly.Location);
        string path = Path.Combine(directory ?? "", BundleFileName);
        if (!File.Exists(path))
        {
            Log.Warning($"No menu art bundle at {path}; the Transformations page uses plain fonts and no capsules.");
            return;
        }
        bundle = AssetBundle.LoadFromFile(path);
        // A failed load leaves both fonts null, and the font properties then return Arial.
        if (!bundle) return;
        displayFont = bundle.LoadAsset<Font>("CalveTroDisplay");
        bodyFont = bundle.LoadAsset<Font>("DejaVuSansCondensed-Bold");
    }

    private static Sprite BundleSprite(string name)
    {
        Load();
        // Misses are cached too, as null, so an absent sprite is not looked up in the bundle
        // again.
        if (sprites.TryGetValue(name, out Sprite cached)) return cached;
        Sprite sprite = null;
        if (bundle)
        {
            sprite = bundle.LoadAsset<Sprite>(name);
            // Assets imported as plain textures are wrapped into a whole-texture sprite with a
            // centred pivot.
            if (!sprite)
            {
                Texture2D texture = bundle.LoadAsset<Texture2D>(name);
                if (texture) sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            }
        }
        sprites[name] = sprite;
        return sprite;
    }

    /// <summary>
    /// Corner radius, in texture pixels, of every rounded box.
    /// </summary>
    public const int CornerPixels = 64;

    /// <summary>
    /// A sliced panel sprite with corners rounded to <see cref="CornerPixels"/>
    /// pixels: fill inside, a border of <c>CornerPixels * borderRatio</c>
    /// pixels along the rounded rectangle, antialiased over half a pixel.
    /// With <paramref name="topOnly"/> only the top corners are rounded.
    /// Results are cached per argument set.
    /// </summary>
    public static Sprite RoundedBox(Color fill, Color border, float borderRatio, bool topOnly = false)
    {
        // A 130 px texture gives two 64 px slice corners with a 2 px stretchable middle, so the
        // centre band is what the sliced Image stretches.
        const int size = 130;          // 130 = two 64 px corners + 2 px middle
        // The key holds every argument that changes the pixels, so each distinct style is painted
        // once; borderRatio is rounded to three decimals, so ratios closer than that share one
        // sprite.
        string key = $"box{ColorUtility.ToHtmlStringRGBA(fill)}{ColorUtility.ToHtmlStringRGBA(border)}{borderRatio:0.000}{topOnly}";
        if (sprites.TryGetValue(key, out Sprite cached)) return cached;

        float borderThickness = CornerPixels * borderRatio;
        Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear
        };
        for (int py = 0; py < size; py++)
        for (int px = 0; px < size; px++)
        {
            Vector2 point = new Vector2(px + 0.5f, py + 0.5f);
            float half = size / 2f;
            float corner = topOnly && point.y < half ? 0f : CornerPixels;    // corner-less = square
            Vector2 offset = new Vector2(Mathf.Abs(point.x - half), Mathf.Abs(point.y - half)) - (new Vector2(half, half) - new Vector2(corner, corner));
            // Signed distance to a rounded rectangle: negative inside, positive outside. With
            // corner 0 it degenerates to a square edge, which is how topOnly gets square bottom
            // corners.
            float distance = new Vector2(Mathf.Max(offset.x, 0f), Mathf.Max(offset.y, 0f)).magnitude
                           + Mathf.Min(Mathf.Max(offset.x, offset.y), 0f) - corner;   // neg inside, pos outside
            // Alpha fades from 1 to 0 over the one pixel straddling the outer edge, e.g. distance
            // -0.5 gives 1 and +0.5 gives 0.
            float alpha = Mathf.Clamp01(0.5f - distance);
            // The same half-pixel ramp shifted inward by the border thickness; pixels deeper than
            // the border take the fill colour, the band between takes the border colour.
            float frame = Mathf.Clamp01(0.5f - (distance + borderThickness));
            Color color = Color.Lerp(border, fill, frame);
            color.a *= alpha;
            texture.SetPixel(px, py, color);
        }
        texture.Apply();
        // slice borders: a square bottom only needs a 1 px bottom border
        Vector4 borders = topOnly ? new Vector4(CornerPixels, 1, CornerPixels, CornerPixels) : new Vector4(CornerPixels, CornerPixels, CornerPixels, CornerPixels);
        Sprite sprite = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, borders);
        sprites[key] = sprite;
        return sprite;
    }

    /// <summary>
    /// Put a <see cref="RoundedBox"/> into a sliced Image so its corners get
    /// the given radius (<c>pixelsPerUnitMultiplier = 64 / radius</c>).
    /// Leaves the Image colour at white so the texture's own colours show.
    /// </summary>
    public static Image SetRounded(Image image, Sprite sprite, float radius)
    {
        image.sprite = sprite;
        image.type = Image.Type.Sliced;
        // The sprite's corners are 64 texture pixels; dividing by the radius scales them to that
        // radius, e.g. radius 16 gives a multiplier of 4. The 0.01 floor avoids dividing by zero.
        image.pixelsPerUnitMultiplier = CornerPixels / Mathf.Max(0.01f, radius);    // 64px corners
        image.color = Color.white;
        return image;
    }

    /// <summary>
    /// The dragon ball: a 132 px circle with a dark brown rim and an orange
    /// gradient fill running from a highlight near the upper left, antialiased
    /// at the edge. Cached after the first call.
    /// </summary>
    public static Sprite DragonBall()
    {
        if (sprites.TryGetValue("dragonball", out Sprite cached)) return cached;

        Color ring = new Color32(0x5a, 0x24, 0x00, 0xff);
        Color[] stops =
        {
            new Color32(0xff, 0xf1, 0xb8, 0xff),
            new Color32(0xff, 0xb4, 0x3a, 0xff),
            new Color32(0xf0, 0x7d, 0x0e, 0xff),
            new Color32(0xb8, 0x4f, 0x05, 0xff)
        };
        float[] positions = { 0f, 0.3f, 0.75f, 1f };
        Vector2 center = new Vector2(66, 66);
        Vector2 highlight = new Vector2(48, 90);
        // Distance from the highlight point to the far lower-right corner, so the gradient
        // parameter t stays within 0..1 across the circle.
        float maxDistance = Vector2.Distance(highlight, new Vector2(126, 6));
        Texture2D texture = new Texture2D(132, 132, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        for (int py = 0; py < 132; py++)
        for (int px = 0; px < 132; px++)
        {
            Vector2 point = new Vector2(px + 0.5f, py + 0.5f);
            float distanceFromCenter = Vector2.Distance(point, center);
            float t = Mathf.Clamp01(Vector2.Distance(point, highlight) / maxDistance);
            Color gradient = stops[stops.Length - 1];
            // Finds the stop pair around t and interpolates between them; t past the last position
            // keeps the final stop.
            for (int i = 1; i < stops.Length; i++) if (t <= positions[i])
            {
                gradient = Color.Lerp(stops[i - 1], stops[i], (t - positions[i - 1]) / (positions[i] - positions[i - 1]));
                break;
            }
            // Inside radius 60 the gradient shows; the 6 px band out to radius 66 is the rim,
            // blended over half a pixel each way.
            Color color = Color.Lerp(ring, gradient, Mathf.Clamp01(60 - distanceFromCenter + 0.5f));
            // Alpha drops to zero at radius 66, the edge of the 132 px texture.
            color.a = Mathf.Clamp01(66 - distanceFromCenter + 0.5f);
            texture.SetPixel(px, py, color);
        }
        texture.Apply();
        Sprite sprite = Sprite.Create(texture, new Rect(0, 0, 132, 132), new Vector2(0.5f, 0.5f));
        sprites["dragonball"] = sprite;
        return sprite;
    }

    /// <summary>Parses #rrggbb (or #rrggbbaa) into a colour, magenta if bad.</summary>
    public static Color Hex(string hex) => ColorUtility.TryParseHtmlString(hex, out Color color) ? color : Color.magenta;

    private static readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();
}
