/*
 * Supplies pieces that the runtime uGUI controls share. Some are lazily created, cached resources:
 * a flat white sprite, the label font, and fallback knob, dial and toggle textures. Others are
 * small factories that make a named child object with a RectTransform and one graphic that takes
 * no raycasts. Each texture getter tries Resources first and draws its procedural fallback only
 * when that load yields nothing, then caches the drawn texture in a static field. Draw calls a
 * shading function for every pixel, and Dial, KnobPointer and Pill are those shaders.
 */
using UnityEngine;
using UnityEngine.UI;

namespace JalsaVo
{
    /// <summary>
    /// Shared pieces of the runtime uGUI controls: a white sprite for flat fills, label and raw
    /// image factories, the label and value colours and font, and the knob and toggle artwork
    /// (from Resources when present, else drawn once in code).
    /// </summary>
    public static class TorsavanRuntimeUIAssets
    {
        public static readonly Color LabelColor = new Color(0.78f, 0.80f, 0.84f, 1f);
        public static readonly Color ValueRed = new Color(1f, 0.32f, 0.28f, 1f);

        static Sprite whiteSprite;
        static Font valueFont;
        static Texture2D knobFallback, dialFallback, onFallback, offFallback;

        public static Sprite WhiteSprite
        {
            get
            {
                // The sprite is recreated whenever the cache is null, and Unity's object
                // comparison also treats a destroyed sprite as null.
                if (whiteSprite == null)
                {
                    var tex = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                    var px = new Color32[16];
                    for (int i = 0; i < px.Length; i++) px[i] = new Color32(255, 255, 255, 255);
                    tex.SetPixels32(px);
                    tex.Apply();
                    whiteSprite = Sprite.Create(tex, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
                }
                return whiteSprite;
            }
        }

        public static Font ValueFont
        {
            get
            {
                if (valueFont == null)
                    valueFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf") ?? Resources.GetBuiltinResource<Font>("Arial.ttf");
                return valueFont;
            }
        }

        public static Text MakeLabel(Transform parent, string name, string text, int size, Color color,
            TextAnchor anchor, FontStyle style = FontStyle.Normal)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<RectTransform>();
            var t = go.AddComponent<Text>();
            t.text = text;
            t.font = ValueFont;
            t.fontSize = size;
            t.fontStyle = style;
            t.color = color;
            t.alignment = anchor;
            // Labels take no raycasts, so they never block clicks meant for the control beneath
            // them.
            t.raycastTarget = false;
            return t;
        }

        public static RawImage MakeRaw(Transform parent, string name, Texture texture)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<RectTransform>();
            var img = go.AddComponent<RawImage>();
            img.texture = texture;
            img.raycastTarget = false;
            return img;
        }

        /// <summary>Fills the parent: anchors at the corners, no offsets. Returns rt for chaining.</summary>
        public static RectTransform Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            return rt;
        }

        public static Texture2D KnobTexture(string path)
        {
            // A found asset is returned as is. Otherwise the pointer is drawn the first time it is
            // needed and reused after that.
            return Load(path) ?? (knobFallback != null ? knobFallback : knobFallback = Draw(64, 64, KnobPointer));
        }

        public static Texture2D KnobBackgroundTexture(string path)
        {
            return Load(path) ?? (dialFallback != null ? dialFallback : dialFallback = Draw(64, 64, Dial));
        }

        public static Texture2D ToggleOnTexture(string path)
        {
            return Load(path) ?? (onFallback != null ? onFallback : onFallback = Draw(48, 24, (x, y) => Pill(x, y, true)));
        }

        public static Texture2D ToggleOffTexture(string path)
        {
            return Load(path) ?? (offFallback != null ? offFallback : offFallback = Draw(48, 24, (x, y) => Pill(x, y, false)));
        }

        /// <summary>The toggle's backdrop exists only as artwork; null when Resources has none.</summary>
        public static Texture2D ToggleBackgroundTexture(string path)
        {
            return Load(path);
        }

        static Texture2D Load(string path)
        {
            // A null or empty path skips Resources entirely, so the caller gets the fallback.
            return string.IsNullOrEmpty(path) ? null : Resources.Load<Texture2D>(path);
        }

        static Texture2D Draw(int w, int h, System.Func<float, float, Color> shade)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            var px = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    px[y * w + x] = shade((x + 0.5f) / w, (y + 0.5f) / h);
            tex.SetPixels(px);
            tex.Apply();
            return tex;
        }

        // grey disc with a darker rim
        static Color Dial(float u, float v)
        {
            // Distance from the centre, scaled so the edge of the inscribed circle is 1; corners
            // beyond it stay transparent.
            float d = new Vector2(u - 0.5f, v - 0.5f).magnitude * 2f;
            if (d > 1f) return Color.clear;
            // The rim from d 0.9 outward is 0.16 grey; inside it, grey falls from 0.26 at the
            // centre to about 0.19. Alpha ramps from 0 at d = 1 to full at about d 0.97, which
            // softens the edge.
            float g = d > 0.9f ? 0.16f : 0.26f - 0.08f * d;
            return new Color(g, g, g, Mathf.Clamp01((1f - d) * 32f));
        }

        // a white pointer bar from the centre to the top, pointing at 12 o'clock
        static Color KnobPointer(float u, float v)
        {
            // A half-width of 0.035 gives a bar about 4.5 pixels wide on the 64-pixel texture,
            // spanning 0.55 to 0.95 of the height.
            bool on = Mathf.Abs(u - 0.5f) < 0.035f && v > 0.55f && v < 0.95f;
            return on ? Color.white : Color.clear;
        }

        // a rounded switch: knob on the right and lit when on
        static Color Pill(float u, float v, bool on)
        {
            // Doubling u makes the 48 by 24 texture square in units: x spans 0 to 2 and y spans 0
            // to 1.
            float x = u * 2f, y = v;
            // Clamping x to 0.5..1.5 measures distance to that segment, so every point within 0.5
            // of it forms a capsule with round ends.
            float cx = Mathf.Clamp(x, 0.5f, 1.5f);
            float d = new Vector2(x - cx, y - 0.5f).magnitude;
            if (d > 0.5f) return Color.clear;
            float kx = on ? 1.5f : 0.5f;
            if (new Vector2(x - kx, y - 0.5f).magnitude < 0.38f) return Color.white;
            return on ? new Color(0.2f, 0.75f, 0.45f, 1f) : new Color(0.3f, 0.3f, 0.32f, 1f);
        }
    }
}
