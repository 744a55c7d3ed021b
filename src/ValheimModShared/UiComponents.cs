/*
 * Builds Unity UI objects in code: a screen-space overlay canvas that survives scene loads, a
 * white rounded-rectangle texture that CreateSlicedSprite turns into a nine-sliced sprite,
 * shadowed labels, and buttons made from those pieces with a tint for each state, plus a hex
 * colour parser. A typical caller gets a font from ResolveUiFont and a sprite built from
 * CreateRoundedRectTexture, then passes both to CreateActionButton, which adds its label through
 * CreateShadowedText. The class keeps no state, and each call creates new objects that the caller
 * owns.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimModShared
{
    /// <summary>
    /// Runtime UI building blocks shared by the HUD, the map panel and the prompt bar: an overlay
    /// canvas, rounded backdrop textures, shadowed labels and action buttons.
    /// </summary>
    public static class UiComponents
    {
        private const string PreferredFontName = "AveriaSerifLibre-Bold";

        /// <summary>A dynamic font of the game's typeface, resolved through the OS font loader.</summary>
        public static Font ResolveUiFont(out string source)
        {
            Font font = Font.CreateDynamicFontFromOSFont(PreferredFontName, 16);
            // The reported source is built from the requested name, not from whichever font Unity
            // actually loaded.
            source = "OS:" + PreferredFontName;
            return font;
        }

        public static Canvas CreateOverlayCanvas(string name, int sortingOrder, bool acceptClicks = false)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // The canvas is kept across scene changes, so it lasts until something destroys it.
            UnityEngine.Object.DontDestroyOnLoad(go);
            Canvas canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = sortingOrder;
            // Without a raycaster the canvas never receives pointer events, so display-only
            // overlays cannot swallow clicks meant for the game.
            if (acceptClicks)
            {
                go.AddComponent<GraphicRaycaster>();
            }

            return canvas;
        }

        /// <summary>A white rounded rectangle with antialiased corners, tinted by the Image colour.</summary>
        public static Texture2D CreateRoundedRectTexture(int size = 32, int radius = 8)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };

            var pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Distance outside the rounded corner arc; zero along the straight edges.
                    float cx = Mathf.Clamp(x + 0.5f, radius, size - radius);
                    float cy = Mathf.Clamp(y + 0.5f, radius, size - radius);
                    float dx = x + 0.5f - cx;
                    float dy = y + 0.5f - cy;
                    // Example with size 32 and radius 8: pixel (0,0) has centre 0.5, which clamps
                    // to 8 on both axes, so the distance is about 10.6 and outside is about 2.6.
                    // Pixel (0,16) keeps cy at 16.5, so the distance is 7.5 and outside is -0.5.
                    float outside = Mathf.Sqrt(dx * dx + dy * dy) - radius;
                    // Alpha is 1 inside the arc, 0.5 exactly on it and 0 from half a pixel beyond
                    // it, which gives a one-pixel antialiased ramp.
                    pixels[y * size + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(0.5f - outside));
                }
            }

            tex.SetPixels(pixels);
            // No mipmaps are built, which matches a texture created without a mip chain, and the
            // pixels stay readable on the CPU.
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            return tex;
        }

        /// <summary>
        /// The same border, in texture pixels, is set on all four sides. With a border at least as
        /// wide as the corner radius (8 for the default texture), the arcs stay unscaled when a
        /// sliced Image stretches the middle.
        /// </summary>
        public static Sprite CreateSlicedSprite(Texture2D texture, float border)
        {
            return Sprite.Create(
                texture,
                new Rect(0f, 0f, texture.width, texture.height),
                new Vector2(0.5f, 0.5f),
                pixelsPerUnit: 100f,
                extrude: 0u,
                meshType: SpriteMeshType.FullRect,
                border: new Vector4(border, border, border, border));
        }

        public static Text CreateShadowedText(Transform parent, string name, Font font, int fontSize, Color color,
            TextAnchor anchor, FontStyle style, HorizontalWrapMode wrap)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // Passing false keeps the new object's local position, rotation and scale instead of
            // preserving its world placement.
            go.transform.SetParent(parent, false);
            Text text = go.AddComponent<Text>();
            text.font = font;
            text.fontSize = fontSize;
            text.color = color;
            text.alignment = anchor;
            text.fontStyle = style;
            text.horizontalOverflow = wrap;
            // Labels never block clicks; buttons carry their own raycast target.
            text.raycastTarget = false;

            Shadow shadow = go.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.85f);
            // Offsets the shadow one unit right and one unit down.
            shadow.effectDistance = new Vector2(1f, -1f);
            return text;
        }

        public static Button CreateActionButton(Transform parent, string name, Font font, string label, int fontSize,
            float width, float height, Sprite sprite, Color normal, Color hover, Color pressed, Color disabled,
            Color labelColor, Action onClick)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            ((RectTransform)go.transform).sizeDelta = new Vector2(width, height);

            Image background = go.AddComponent<Image>();
            background.sprite = sprite;
            background.type = Image.Type.Sliced;
            // A white base lets the Button's colour block alone set the visible tint of each
            // state.
            background.color = Color.white;

            Button button = go.AddComponent<Button>();
            button.targetGraphic = background;
            ColorBlock colors = button.colors;
            colors.normalColor = normal;
            colors.highlightedColor = hover;
            colors.pressedColor = pressed;
            // The selected tint equals the normal one, so a button that keeps focus after a click
            // does not stay highlighted.
            colors.selectedColor = normal;
            colors.disabledColor = disabled;
            colors.colorMultiplier = 1f;
            colors.fadeDuration = 0.05f;
            button.colors = colors;
            if (onClick != null)
            {
                // Wraps the Action in a lambda because onClick takes a UnityAction.
                button.onClick.AddListener(() => onClick());
            }

            // Setting both minimum and preferred size makes a layout group keep the button at
            // exactly width by height.
            LayoutElement layout = go.AddComponent<LayoutElement>();
            layout.minWidth = width;
            layout.preferredWidth = width;
            layout.minHeight = height;
            layout.preferredHeight = height;

            Text text = CreateShadowedText(go.transform, "Label", font, fontSize, labelColor,
                TextAnchor.MiddleCenter, FontStyle.Bold, HorizontalWrapMode.Overflow);
            text.text = label;
            RectTransform labelRect = text.rectTransform;
            // Zero anchors-to-one with zero offsets stretch the label over the whole button.
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = Vector2.zero;
            labelRect.offsetMax = Vector2.zero;
            return button;
        }

        /// <summary>Parses "#RRGGBB" or "#RRGGBBAA" (the '#' is optional); anything else gives the fallback.</summary>
        public static Color ParseHexColor(string? text, Color fallback)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return fallback;
            }

            // After the null check, the text is trimmed and every leading '#' is removed, so
            // "##FF0000" also parses.
            string hex = text!.Trim().TrimStart('#');
            // Checking the length first keeps the value within 32 bits and rejects short forms
            // such as "F00".
            if ((hex.Length != 6 && hex.Length != 8)
                || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint value))
            {
                return fallback;
            }

            if (hex.Length == 6)
            {
                // A six-digit value gets an opaque alpha byte: "FF8000" becomes 0xFF8000FF, which
                // gives r 1, g about 0.502, b 0 and a 1.
                value = (value << 8) | 0xFF;
            }

            return new Color(
                ((value >> 24) & 0xFF) / 255f,
                ((value >> 16) & 0xFF) / 255f,
                ((value >> 8) & 0xFF) / 255f,
                (value & 0xFF) / 255f);
        }
    }
}
