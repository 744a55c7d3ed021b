/*
 * Builds a Unity UI strip, centred at the bottom of its parent, that shows key and action hint
 * pairs side by side. The constructor creates the root object, its backdrop image and its layout
 * components once. SetEntries destroys the previous rows and rebuilds them from the given list on
 * each call, SetVisible toggles the root, and SetScale resizes it. Each row holds a badge
 * containing the key text, followed by an action label, and the root resizes itself to fit its
 * rows.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimModShared
{
    /// <summary>
    /// Horizontal prompt bar that renders action hints as rounded badges
    /// (key + action). Visual scale can be tweaked at any time via
    /// <see cref="SetScale"/>.
    /// </summary>
    public sealed class PromptGuideBar
    {
        private readonly GameObject _root;
        private readonly RectTransform _rootRect;
        private readonly Font _font;
        private readonly Sprite _roundedSprite;
        /// <summary>
        /// Tracks only the rows made by the last SetEntries call, so the next call can destroy
        /// them; the root's own components are not listed here.
        /// </summary>
        private readonly List<GameObject> _itemObjects = new List<GameObject>();

        public GameObject Root => _root;
        public RectTransform RectTransform => _rootRect;

        public PromptGuideBar(
            Transform parent,
            string name,
            Font font,
            Sprite roundedSprite,
            float bottomOffsetPixels = 16f)
        {
            _font = font;
            _roundedSprite = roundedSprite;

            _root = new GameObject(name, typeof(RectTransform));
            _root.transform.SetParent(parent, false);
            _rootRect = _root.GetComponent<RectTransform>();
            // With anchors and pivot at bottom centre, anchoredPosition.y is the pixel gap between
            // the parent's bottom edge and the bar's bottom edge (16 by default), and any change
            // in size extends upward and equally to left and right.
            _rootRect.anchorMin = new Vector2(0.5f, 0f);
            _rootRect.anchorMax = new Vector2(0.5f, 0f);
            _rootRect.pivot = new Vector2(0.5f, 0f);
            _rootRect.anchoredPosition = new Vector2(0f, bottomOffsetPixels);

            Image rootBg = _root.AddComponent<Image>();
            // Without a sprite the Image draws a plain rectangle; with one, Sliced mode keeps the
            // corners at a fixed size while the bar stretches.
            if (roundedSprite != null)
            {
                rootBg.sprite = roundedSprite;
                rootBg.type = Image.Type.Sliced;
            }
            rootBg.color = BarBackdropColor;
            // The backdrop does not take pointer raycasts, so it won't block clicks on UI behind
            // it.
            rootBg.raycastTarget = false;

            HorizontalLayoutGroup layout = _root.AddComponent<HorizontalLayoutGroup>();
            layout.padding = new RectOffset(14, 14, 6, 6);
            layout.spacing = 14f;
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;
            // The fitter sets the root to its layout's preferred size: the rows' preferred widths
            // plus 14 spacing between rows and 14 padding at each end.
            ContentSizeFitter fitter = _root.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        }

        public void SetVisible(bool visible)
        {
            // Skips SetActive when the state already matches.
            if (_root.activeSelf != visible) _root.SetActive(visible);
        }

        /// <summary>0.6 (smaller) up to 1.8 (larger). 1.0 is the default.</summary>
        public void SetScale(float scale)
        {
            // For example, 2.5 becomes 1.8 and 0.3 becomes 0.6; z stays at 1 so depth is
            // unaffected.
            float clamped = Mathf.Clamp(scale, 0.6f, 1.8f);
            _rootRect.localScale = new Vector3(clamped, clamped, 1f);
        }

        public void SetEntries(IReadOnlyList<PromptGuideEntry> entries)
        {
            for (int i = 0; i < _itemObjects.Count; i++)
            {
                // Destroy is deferred until the end of the frame, and the null test skips rows
                // that Unity has already destroyed.
                if (_itemObjects[i] != null) UnityEngine.Object.Destroy(_itemObjects[i]);
            }
            _itemObjects.Clear();

            for (int i = 0; i < entries.Count; i++)
            {
                PromptGuideEntry entry = entries[i];
                // Blank key hints produce no row, but i still advances, so names can skip numbers,
                // e.g. Prompt_0 then Prompt_2.
                if (string.IsNullOrWhiteSpace(entry.KeyHint)) continue;

                GameObject item = new GameObject("Prompt_" + i, typeof(RectTransform));
                item.transform.SetParent(_root.transform, false);
                HorizontalLayoutGroup row = item.AddComponent<HorizontalLayoutGroup>();
                row.spacing = 5f;
                row.childAlignment = TextAnchor.MiddleCenter;
                row.childControlWidth = true;
                row.childControlHeight = true;
                row.childForceExpandWidth = false;
                row.childForceExpandHeight = false;

                GameObject badge = new GameObject("Badge", typeof(RectTransform));
                badge.transform.SetParent(item.transform, false);
                Image badgeBg = badge.AddComponent<Image>();
                if (_roundedSprite != null)
                {
                    badgeBg.sprite = _roundedSprite;
                    badgeBg.type = Image.Type.Sliced;
                }
                badgeBg.color = BadgeBgColor;
                badgeBg.raycastTarget = false;
                HorizontalLayoutGroup badgeLayout = badge.AddComponent<HorizontalLayoutGroup>();
                badgeLayout.padding = new RectOffset(6, 6, 2, 2);
                badgeLayout.childAlignment = TextAnchor.MiddleCenter;
                badgeLayout.childControlWidth = true;
                badgeLayout.childControlHeight = true;

                // Overflow wrapping keeps the key on one line, so the badge's layout widens to fit
                // the text.
                Text keyText = UiComponents.CreateShadowedText(badge.transform, "Key", _font, 12, KeyTextColor, TextAnchor.MiddleCenter, FontStyle.Bold, HorizontalWrapMode.Overflow);
                keyText.text = entry.KeyHint;

                // The label is the badge's sibling inside the row, so the 5-pixel row spacing
                // separates them.
                Text labelText = UiComponents.CreateShadowedText(item.transform, "Action", _font, 12, ActionTextColor, TextAnchor.MiddleLeft, FontStyle.Normal, HorizontalWrapMode.Overflow);
                labelText.text = entry.ActionLabel;

                _itemObjects.Add(item);
            }
        }

        private static readonly Color BarBackdropColor = new Color(0.07f, 0.06f, 0.05f, 0.80f);
        private static readonly Color BadgeBgColor = new Color(0.20f, 0.16f, 0.11f, 0.95f);
        private static readonly Color KeyTextColor = new Color(0.92f, 0.76f, 0.34f, 1f);
        private static readonly Color ActionTextColor = new Color(0.95f, 0.95f, 0.95f, 1f);
    }
}
