/*
 * Draws a screen-space navigation overlay for the route held by RouteController. It shows a
 * rotating arrow toward the active waypoint, a row with that waypoint's rounded distance and name,
 * up to five rows for the stops queued after it, and a synthesized chime on arrival. Tick, called
 * each frame, decides visibility, builds the Unity UI the first time it is needed, then applies
 * pending work signalled by three dirty flags. Config SettingChanged handlers and the route events
 * only set those flags, so Unity objects are changed only by Tick, ForceHide, OnWaypointArrived
 * and Dispose. Textures, sprite and audio clip are generated in code and owned by this instance
 * until Dispose destroys them and removes every event subscription.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using RavenRoute.Navigation;
using UnityEngine;
using UnityEngine.UI;
using ValheimModShared;

namespace RavenRoute.UI
{
    /// <summary>
    /// Built entirely at runtime (no prefabs, no asset bundle):
    ///   [ Wingtip Pointer Arrow ]
    ///   [ Active Destination:  4m - Home Portal ]
    ///   Upcoming Stops:
    ///   - 1250m - Resource Camp
    ///   - 2400m - Galdr Stone
    /// </summary>
    public sealed class RavenHudRenderer : IDisposable
    {
        /// <summary>
        /// Size of the fixed row pool built once in EnsureUiBuilt; UpcomingStopsCount is clamped to
        /// this, so a config value above 5 shows no more rows.
        /// </summary>
        private const int MaxUpcomingRows = 5;
        /// <summary>
        /// Edge length in pixels of the generated arrow texture, and also the upper clamp for
        /// PointerSize, so the arrow is never drawn larger than its source pixels.
        /// </summary>
        private const int PointerTextureSize = 128;
        /// <summary>
        /// Rate per second for the exponential easing in UpdatePointerRotation; higher values make
        /// the arrow catch up with turns faster.
        /// </summary>
        private const float RotationSmoothingSpeed = 14f;

        /// <summary>
        /// Each is passed as the default to UiComponents.ParseHexColor for the matching colour
        /// setting, and some serve as initial text colours at build time.
        /// </summary>
        private static readonly Color DefaultWhite = Color.white;
        private static readonly Color DefaultGold = new Color(0.898f, 0.722f, 0.294f, 1f);
        private static readonly Color DefaultQueueText = new Color(1f, 1f, 1f, 0.8f);
        private static readonly Color DefaultBackdrop = new Color(0.078f, 0.067f, 0.055f, 0.7f);

        private readonly RouteController _routeController;
        private readonly RavenHudConfig _cfg;
        private readonly DiagnosticLogger _logger;

        private Canvas _canvas;
        private GameObject _rootBlock;
        private RectTransform _rootRect;
        private VerticalLayoutGroup _rootLayout;
        private Image _backdropImage;
        private Texture2D _backdropTexture;
        private Sprite _backdropSprite;

        private RawImage _pointerImage;
        private LayoutElement _pointerLayout;
        private Texture2D _pointerTexture;
        /// <summary>
        /// Starts true so the first Tick after building generates the texture; set again whenever a
        /// pointer colour setting changes.
        /// </summary>
        private bool _pointerTextureDirty = true;

        private GameObject _activeRowObj;
        private HorizontalLayoutGroup _activeRowLayout;
        private RawImage _waypointIconImage;
        private LayoutElement _waypointIconLayout;
        private Texture2D _waypointIconTexture;
        private Text _activeDistanceText;
        private Text _activeNameText;
        private AudioSource _audioSource;
        private AudioClip _arrivalClip;
        /// <summary>
        /// Tint for the waypoint icon when the active waypoint reports IsGrave; other waypoints use
        /// the PointerOutlineColor setting.
        /// </summary>
        private static readonly Color GraveAccentColor = new Color(0.95f, 0.45f, 0.35f, 1f);
        /// <summary>
        /// Preallocated rows reused every frame; UpdateRows toggles their visibility instead of
        /// creating or destroying objects as the queue changes.
        /// </summary>
        private readonly UpcomingRow[] _upcomingRows = new UpcomingRow[MaxUpcomingRows];

        /// <summary>
        /// _styleDirty asks Tick for ApplyLayoutAndColors; _routeDirty makes UpdateRows rewrite
        /// every text even when the cached values match.
        /// </summary>
        private bool _styleDirty = true;
        private bool _routeDirty = true;
        /// <summary>
        /// Last visibility and hide reason that were logged, so SetHudVisible logs changes instead
        /// of every frame.
        /// </summary>
        private bool _lastVisibleState;
        private string _lastHideReason = string.Empty;
        /// <summary>
        /// int.MinValue cannot equal a rounded distance, so the first update always writes the
        /// text.
        /// </summary>
        private int _lastActiveDistMeters = int.MinValue;
        private string _lastActiveLabel = string.Empty;
        /// <summary>
        /// Smoothed arrow rotation in degrees. When _hasArrowAngle is false, the next update snaps
        /// straight to the target angle instead of easing from a stale value.
        /// </summary>
        private float _currentArrowAngle;
        private bool _hasArrowAngle;
        private bool _disposed;

        /// <summary>
        /// Each watched entry is stored with the exact delegate added to it, so Dispose can remove
        /// the same handlers.
        /// </summary>
        private readonly List<(ConfigEntryBase Entry, EventHandler Handler)> _watchedConfigs =
            new List<(ConfigEntryBase, EventHandler)>();

        /// <summary>
        /// Only subscribes to events; no Unity objects are created here, since the UI is built on
        /// the first Tick that shows it. Dispose must be called to detach these handlers.
        /// </summary>
        public RavenHudRenderer(RouteController routeController, RavenHudConfig config, DiagnosticLogger logger)
        {
            _routeController = routeController;
            _cfg = config;
            _logger = logger;

            _routeController.RouteChanged += OnRouteChanged;
            _routeController.WaypointArrived += OnWaypointArrived;
            SubscribeConfigListeners();
        }

        /// <summary>Called from Update on the main thread.</summary>
        public void Tick()
        {
            // Checks run before EnsureUiBuilt, so no canvas exists until the HUD has something to
            // show.
            if (!_cfg.ShowHud.Value)
            {
                SetHudVisible(false, "ShowHud=false");
                return;
            }

            Player localPlayer = Player.m_localPlayer;
            Waypoint target = _routeController.ActiveTarget;

            if (localPlayer == null || target == null)
            {
                // Losing the player or emptying the queue clears the smoothed angle, so the arrow
                // snaps to its next target rather than sweeping across from the previous one.
                SetHudVisible(false, localPlayer == null ? "NoLocalPlayer" : "EmptyQueue");
                _hasArrowAngle = false;
                return;
            }

            // A menu or overlay hide keeps the smoothed angle, so the arrow resumes easing from
            // its old direction when the menu closes.
            if (IsAnyMenuOrOverlayBlocking(localPlayer, out string blockingReason))
            {
                SetHudVisible(false, blockingReason);
                return;
            }

            EnsureUiBuilt();
            // ApplyLayoutAndColors sets _routeDirty, and running it before UpdateRows lets this
            // same frame rewrite every text under the new style.
            if (_pointerTextureDirty) RebuildPointerTexture();
            if (_styleDirty) ApplyLayoutAndColors();

            SetHudVisible(true, string.Empty);

            Vector3 playerPos = localPlayer.transform.position;
            // The arrow aims at ActiveTarget, while UpdateRows reads Queue directly.
            UpdatePointerRotation(playerPos, target);
            UpdateRows(playerPos);
        }

        /// <summary>
        /// Only hides the block and logs; a later Tick whose checks pass will show it again.
        /// </summary>
        public void ForceHide()
        {
            SetHudVisible(false, "ModDisabled");
        }

        // =====================================================================
        // UI construction
        // =====================================================================
        private void EnsureUiBuilt()
        {
            // The canvas doubles as the built flag; everything below is created once and torn down
            // only in Dispose.
            if (_canvas != null)
            {
                return;
            }

            Font uiFont = UiComponents.ResolveUiFont(out string fontSource);
            _logger.Debug($"[HUD] Building overlay canvas | Font='{fontSource}'");

            _canvas = UiComponents.CreateOverlayCanvas("RavenRoute_HudCanvas", sortingOrder: 50);
            // The AudioSource lives on the canvas object, so destroying the canvas in Dispose
            // removes it too; spatialBlend 0 plays the chime in 2D, independent of camera
            // position.
            _audioSource = _canvas.gameObject.AddComponent<AudioSource>();
            _audioSource.playOnAwake = false;
            _audioSource.spatialBlend = 0f;

            _rootBlock = new GameObject("RavenRoute_HudBlock", typeof(RectTransform));
            _rootBlock.transform.SetParent(_canvas.transform, false);
            _rootRect = _rootBlock.GetComponent<RectTransform>();

            // The 8-pixel border makes the sliced Image a nine-slice, so the corners keep their
            // rounded shape while the middle stretches to the size the ContentSizeFitter gives the
            // block.
            _backdropTexture = UiComponents.CreateRoundedRectTexture();
            _backdropSprite = Sprite.Create(
                _backdropTexture,
                new Rect(0f, 0f, _backdropTexture.width, _backdropTexture.height),
                new Vector2(0.5f, 0.5f),
                pixelsPerUnit: 100f,
                extrude: 0u,
                meshType: SpriteMeshType.FullRect,
                border: new Vector4(8f, 8f, 8f, 8f));

            _backdropImage = _rootBlock.AddComponent<Image>();
            _backdropImage.sprite = _backdropSprite;
            _backdropImage.type = Image.Type.Sliced;
            // With raycastTarget off on the backdrop, pointer and icon, the overlay does not catch
            // pointer clicks.
            _backdropImage.raycastTarget = false;

            _rootLayout = _rootBlock.AddComponent<VerticalLayoutGroup>();
            _rootLayout.childAlignment = TextAnchor.UpperCenter;
            _rootLayout.childControlWidth = true;
            _rootLayout.childControlHeight = true;
            _rootLayout.childForceExpandWidth = false;
            _rootLayout.childForceExpandHeight = false;

            // PreferredSize on both axes makes the block shrink and grow with its visible
            // children, so hiding rows or text also resizes the backdrop.
            ContentSizeFitter fitter = _rootBlock.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            GameObject pointerObj = new GameObject("WingtipPointer", typeof(RectTransform));
            pointerObj.transform.SetParent(_rootBlock.transform, false);
            _pointerImage = pointerObj.AddComponent<RawImage>();
            _pointerImage.raycastTarget = false;
            // The LayoutElement carries the arrow size that ApplyLayoutAndColors sets from
            // PointerSize.
            _pointerLayout = pointerObj.AddComponent<LayoutElement>();

            _activeRowObj = new GameObject("ActiveDestinationRow", typeof(RectTransform));
            _activeRowObj.transform.SetParent(_rootBlock.transform, false);
            _activeRowLayout = _activeRowObj.AddComponent<HorizontalLayoutGroup>();
            _activeRowLayout.childAlignment = TextAnchor.MiddleCenter;
            _activeRowLayout.childControlWidth = true;
            _activeRowLayout.childControlHeight = true;
            _activeRowLayout.childForceExpandWidth = false;
            _activeRowLayout.childForceExpandHeight = false;

            GameObject iconObj = new GameObject("WaypointIcon", typeof(RectTransform));
            iconObj.transform.SetParent(_activeRowObj.transform, false);
            // One white icon texture is created here; UpdateRows recolours it through
            // RawImage.color instead of regenerating it.
            _waypointIconTexture = CreateDiamondIconTexture();
            _waypointIconImage = iconObj.AddComponent<RawImage>();
            _waypointIconImage.texture = _waypointIconTexture;
            _waypointIconImage.raycastTarget = false;
            _waypointIconLayout = iconObj.AddComponent<LayoutElement>();

            // The font sizes and colours passed here are only initial values; ApplyLayoutAndColors
            // clamps and overwrites them from config on the next Tick.
            _activeDistanceText = UiComponents.CreateShadowedText(
                _activeRowObj.transform, "ActiveDistance", uiFont,
                _cfg.PrimaryFontSize.Value, DefaultWhite,
                TextAnchor.MiddleRight, FontStyle.Bold, HorizontalWrapMode.Overflow);
            _activeNameText = UiComponents.CreateShadowedText(
                _activeRowObj.transform, "ActiveName", uiFont,
                _cfg.PrimaryFontSize.Value, DefaultWhite,
                TextAnchor.MiddleLeft, FontStyle.Normal, HorizontalWrapMode.Overflow);

            // Rows are appended after the active row, so the VerticalLayoutGroup stacks the
            // children in order: pointer, active destination, then rows 0 to 4.
            for (int i = 0; i < MaxUpcomingRows; i++)
            {
                GameObject rowObj = new GameObject($"UpcomingRow_{i}", typeof(RectTransform));
                rowObj.transform.SetParent(_rootBlock.transform, false);
                HorizontalLayoutGroup rowLayout = rowObj.AddComponent<HorizontalLayoutGroup>();
                rowLayout.childAlignment = TextAnchor.MiddleCenter;
                rowLayout.childControlWidth = true;
                rowLayout.childControlHeight = true;
                rowLayout.childForceExpandWidth = false;
                rowLayout.childForceExpandHeight = false;

                Text distanceText = UiComponents.CreateShadowedText(
                    rowObj.transform, "Distance", uiFont,
                    _cfg.QueueFontSize.Value, DefaultQueueText,
                    TextAnchor.MiddleRight, FontStyle.Normal, HorizontalWrapMode.Overflow);
                Text nameText = UiComponents.CreateShadowedText(
                    rowObj.transform, "Name", uiFont,
                    _cfg.QueueFontSize.Value, DefaultQueueText,
                    TextAnchor.MiddleLeft, FontStyle.Normal, HorizontalWrapMode.Overflow);

                // Rows start hidden; UpdateRows activates only those with a queued waypoint behind
                // them.
                rowObj.SetActive(false);
                _upcomingRows[i] = new UpcomingRow { Root = rowObj, Layout = rowLayout, DistanceText = distanceText, NameText = nameText };
            }

            // The block is left inactive and all three flags are re-armed, so the calling Tick
            // applies texture, style and texts before SetHudVisible(true) reveals it.
            _rootBlock.SetActive(false);
            _styleDirty = true;
            _pointerTextureDirty = true;
            _routeDirty = true;
        }

        private void ApplyLayoutAndColors()
        {
            // The flag is cleared before the null check, so a call with missing objects does not
            // retry every frame.
            _styleDirty = false;
            if (_rootRect == null || _rootLayout == null || _backdropImage == null)
            {
                return;
            }

            // Root block pivot follows the configured position so the HUD's
            // "position" is the position of its anchor corner (same convention as
            // a typical Unity RectTransform).
            float posX = Mathf.Clamp01(_cfg.HudPositionX.Value);
            float posY = Mathf.Clamp01(_cfg.HudPositionY.Value);
            // Example: X=1, Y=0 sets anchor and pivot to the bottom-right, so the block's
            // bottom-right corner sits on the screen's bottom-right corner and the block grows up
            // and to the left.
            Vector2 anchor = new Vector2(posX, posY);
            _rootRect.anchorMin = anchor;
            _rootRect.anchorMax = anchor;
            _rootRect.pivot = anchor;
            _rootRect.anchoredPosition = Vector2.zero;

            // The scale multiplies the whole block, including padding and backdrop; out-of-range
            // values are clamped, so 5 becomes 3 and 0.1 becomes 0.25.
            float scale = Mathf.Clamp(_cfg.HudScale.Value, 0.25f, 3.0f);
            _rootRect.localScale = new Vector3(scale, scale, 1f);

            int rowSpacing = Mathf.Clamp(_cfg.RowSpacing.Value, 0, 40);
            int colSpacing = Mathf.Clamp(_cfg.ColumnSpacing.Value, 0, 48);
            _rootLayout.spacing = rowSpacing;

            bool showBackdrop = _cfg.ShowHudBackdrop.Value;
            _backdropImage.enabled = showBackdrop;
            _backdropImage.color = UiComponents.ParseHexColor(_cfg.BackdropColor.Value, DefaultBackdrop);
            // Padding is used only while the backdrop shows, to leave room between its rounded
            // edges and the content; without the backdrop the content sits flush.
            _rootLayout.padding = showBackdrop
                ? new RectOffset(14, 14, 10, 10)
                : new RectOffset(0, 0, 0, 0);

            if (_pointerImage != null && _pointerLayout != null)
            {
                // The lower bound of 10 keeps the arrow visible, and the upper bound is the
                // texture size, so a setting of 200 draws at 128.
                int pointerSize = Mathf.Clamp(_cfg.PointerSize.Value, 10, PointerTextureSize);
                _pointerLayout.preferredWidth = pointerSize;
                _pointerLayout.preferredHeight = pointerSize;
                _pointerLayout.minWidth = pointerSize;
                _pointerLayout.minHeight = pointerSize;
                _pointerImage.gameObject.SetActive(_cfg.ShowPointer.Value);
            }

            Color primaryColor = UiComponents.ParseHexColor(_cfg.PrimaryTextColor.Value, DefaultWhite);
            int primarySize = Mathf.Clamp(_cfg.PrimaryFontSize.Value, 8, 48);
            if (_activeRowLayout != null)
            {
                _activeRowLayout.spacing = colSpacing;
            }

            if (_waypointIconImage != null && _waypointIconLayout != null)
            {
                // The icon follows the primary font at 90 percent with a floor of 10: font size 20
                // gives 18, while size 8 gives 7.2, which becomes 10.
                float iconSize = Mathf.Max(10f, primarySize * 0.9f);
                _waypointIconLayout.preferredWidth = iconSize;
                _waypointIconLayout.preferredHeight = iconSize;
                _waypointIconLayout.minWidth = iconSize;
                _waypointIconLayout.minHeight = iconSize;
                _waypointIconImage.gameObject.SetActive(_cfg.ShowWaypointIcon.Value);
            }

            if (_activeDistanceText != null)
            {
                _activeDistanceText.fontSize = primarySize;
                _activeDistanceText.color = primaryColor;
                _activeDistanceText.gameObject.SetActive(_cfg.ShowDistance.Value);
            }
            if (_activeNameText != null)
            {
                _activeNameText.fontSize = primarySize;
                _activeNameText.color = primaryColor;
                _activeNameText.gameObject.SetActive(_cfg.ShowDestinationName.Value);
            }
            if (_activeRowObj != null)
            {
                // The active row is hidden entirely when all three of its parts are off, so it
                // takes no layout space or row spacing.
                bool activeVisible = _cfg.ShowDistance.Value || _cfg.ShowDestinationName.Value || _cfg.ShowWaypointIcon.Value;
                _activeRowObj.SetActive(activeVisible);
            }

            // Queue rows use a lower font ceiling (36) than the primary row (48).
            Color queueColor = UiComponents.ParseHexColor(_cfg.QueueTextColor.Value, DefaultQueueText);
            int queueSize = Mathf.Clamp(_cfg.QueueFontSize.Value, 8, 36);
            for (int i = 0; i < MaxUpcomingRows; i++)
            {
                UpcomingRow row = _upcomingRows[i];
                row.Layout.spacing = colSpacing;
                row.DistanceText.fontSize = queueSize;
                row.DistanceText.color = queueColor;
                row.DistanceText.gameObject.SetActive(_cfg.ShowDistance.Value);
                row.NameText.fontSize = queueSize;
                row.NameText.color = queueColor;
                row.NameText.gameObject.SetActive(_cfg.ShowDestinationName.Value);
            }

            // Forces UpdateRows to rewrite all texts and the icon tint. This is how a
            // PointerOutlineColor change reaches the icon: its handler sets _styleDirty, and this
            // line carries that on.
            _routeDirty = true;
        }

        private void UpdatePointerRotation(Vector3 playerPos, Waypoint target)
        {
            // With ShowPointer off, the stored angle is left unchanged, so turning the pointer
            // back on eases from the last shown direction.
            if (_pointerImage == null || !_cfg.ShowPointer.Value)
            {
                return;
            }

            Vector2 forward = GetHorizontalCameraForward();
            // Camera right is the clockwise turn from camera forward.
            Vector2 right = new Vector2(forward.y, -forward.x);
            // Only X and Z are used, so a height difference never tilts the arrow.
            float dx = target.X - playerPos.x;
            float dz = target.Z - playerPos.z;
            // Within 1 cm horizontally (squared length 0.0001) the direction is undefined, so the
            // previous rotation is kept.
            if (dx * dx + dz * dz < 0.0001f)
            {
                return;
            }

            // Projects the offset onto camera right and forward to get screen-relative
            // coordinates. Example: with the camera facing +Z, forward is (0,1) and right is
            // (1,0); a target 10 m east gives rightAmount 10 and upAmount 0.
            float rightAmount = dx * right.x + dz * right.y;
            float upAmount = dx * forward.x + dz * forward.y;
            // Atan2(right, up) is the clockwise bearing from screen-up. It is negated because a
            // positive Z rotation turns a UI element counter-clockwise; the example above gives
            // 90°, so -90° points the arrow right.
            float rawAngle = -Mathf.Atan2(rightAmount, upAmount) * Mathf.Rad2Deg;

            if (!_hasArrowAngle)
            {
                _currentArrowAngle = rawAngle;
                _hasArrowAngle = true;
            }
            else
            {
                // Easing that does not depend on frame rate. At 60 fps dt is about 0.0167, so t =
                // 1 - e^(-0.233), about 0.21 of the remaining gap per frame. Unscaled time keeps
                // the arrow moving when game time is slowed or paused, and LerpAngle takes the
                // short way across 0°/360°.
                float t = 1f - Mathf.Exp(-RotationSmoothingSpeed * Time.unscaledDeltaTime);
                _currentArrowAngle = Mathf.LerpAngle(_currentArrowAngle, rawAngle, t);
            }

            _pointerImage.rectTransform.localRotation = Quaternion.Euler(0f, 0f, _currentArrowAngle);
        }

        private void UpdateRows(Vector3 playerPos)
        {
            // The queue is read fresh each frame: index 0 feeds the active row, and index i+1
            // fills upcoming row i.
            IReadOnlyList<Waypoint> queue = _routeController.Queue;

            // Returns without clearing _routeDirty, so the forced rewrite still happens once the
            // queue has entries.
            if (queue.Count == 0)
            {
                return;
            }

            Waypoint activeWp = queue[0];
            // Distances are rounded to whole metres, and the text is rewritten only when that
            // integer changes; for example, 1249.6 and 1250.4 both show 1250m without touching the
            // Text.
            int activeDist = Mathf.RoundToInt(activeWp.HorizontalDistanceTo(playerPos));
            string activeLabel = activeWp.DisplayName;

            if (_routeDirty || activeDist != _lastActiveDistMeters)
            {
                _lastActiveDistMeters = activeDist;
                if (_activeDistanceText != null)
                {
                    _activeDistanceText.text = $"{activeDist}m";
                }
            }

            if (_routeDirty || !string.Equals(activeLabel, _lastActiveLabel, StringComparison.Ordinal))
            {
                _lastActiveLabel = activeLabel;
                if (_activeNameText != null)
                {
                    _activeNameText.text = activeLabel;
                }

                if (_waypointIconImage != null)
                {
                    // The tint is refreshed only with a label change or on _routeDirty, so it
                    // follows a change of active waypoint or a style reapply.
                    _waypointIconImage.color = activeWp.IsGrave
                        ? GraveAccentColor
                        : UiComponents.ParseHexColor(_cfg.PointerOutlineColor.Value, DefaultGold);
                }
            }

            // Example: with three waypoints queued and UpcomingStopsCount 5, rows 0 and 1 show
            // queue entries 1 and 2 and rows 2 to 4 are hidden; a count of 0 hides every row.
            int maxUpcoming = Mathf.Clamp(_cfg.UpcomingStopsCount.Value, 0, MaxUpcomingRows);
            // With both distance and name off, a row would be empty, so rows are hidden instead of
            // shown blank.
            bool rowsCanShow = _cfg.ShowDistance.Value || _cfg.ShowDestinationName.Value;

            for (int i = 0; i < MaxUpcomingRows; i++)
            {
                UpcomingRow row = _upcomingRows[i];
                int queueIndex = i + 1;
                bool shouldShow = rowsCanShow && i < maxUpcoming && queueIndex < queue.Count;

                // activeSelf is compared first, so SetActive is called only on a real change.
                if (row.Root.activeSelf != shouldShow)
                {
                    row.Root.SetActive(shouldShow);
                }

                if (!shouldShow)
                {
                    continue;
                }

                Waypoint wp = queue[queueIndex];
                int dist = Mathf.RoundToInt(wp.HorizontalDistanceTo(playerPos));
                string label = wp.DisplayName;

                // Each row caches its own last distance and label, so moving the player rewrites
                // only the rows whose rounded value changed.
                if (_routeDirty || dist != row.LastDistMeters)
                {
                    row.LastDistMeters = dist;
                    row.DistanceText.text = $"{dist}m";
                }
                if (_routeDirty || !string.Equals(label, row.LastLabel, StringComparison.Ordinal))
                {
                    row.LastLabel = label;
                    row.NameText.text = label;
                }
            }

            // Cleared only after every visible row has been written, so one forced pass covers the
            // whole block.
            _routeDirty = false;
        }

        private void SetHudVisible(bool visible, string hideReason)
        {
            // Also runs before the UI exists; with no root block, only the logging state changes.
            if (_rootBlock != null && _rootBlock.activeSelf != visible)
            {
                _rootBlock.SetActive(visible);
            }

            // Logs on a show/hide change, or when the reason for an ongoing hide changes. For
            // example, MinimapOpen followed by InventoryOpen logs twice, while repeated frames
            // with the same reason log nothing.
            if (visible != _lastVisibleState || (!visible && !string.Equals(hideReason, _lastHideReason, StringComparison.Ordinal)))
            {
                _lastVisibleState = visible;
                _lastHideReason = hideReason;
                _logger.Debug(visible ? "[HUD] Shown." : $"[HUD] Hidden ({hideReason}).");
            }
        }

        // -------------------------------------------------------------------------
        // Menu/overlay visibility gate.
        // -------------------------------------------------------------------------
        private static bool IsAnyMenuOrOverlayBlocking(Player localPlayer, out string reason)
        {
            // Returns at the first match, so this order decides which reason is reported when
            // several apply at once.
            if (localPlayer.IsDead())                          { reason = "PlayerDead"; return true; }
            if (localPlayer.InCutscene())                      { reason = "Cutscene"; return true; }
            if (localPlayer.IsTeleporting())                   { reason = "Teleporting"; return true; }
            // Also counts the game HUD's root object being inactive in the hierarchy as
            // user-hidden, so this overlay disappears along with it.
            if (Hud.IsUserHidden() || (Hud.instance != null
                && Hud.instance.m_rootObject != null
                && !Hud.instance.m_rootObject.activeInHierarchy)) { reason = "HudUserHidden"; return true; }
            if (Minimap.IsOpen())                              { reason = "MinimapOpen"; return true; }
            if (InventoryGui.IsVisible())                      { reason = "InventoryOpen"; return true; }
            if (Menu.IsVisible())                              { reason = "PauseMenuOpen"; return true; }
            if (Hud.IsPieceSelectionVisible())                 { reason = "BuildPiecePicker"; return true; }
            if (Hud.InRadial())                                { reason = "RadialMenu"; return true; }
            if (StoreGui.IsVisible())                          { reason = "TraderGuiOpen"; return true; }
            if (TextInput.IsVisible())                         { reason = "TextInputOpen"; return true; }
            if (TextViewer.instance != null
                && TextViewer.instance.IsVisible())            { reason = "TextViewerOpen"; return true; }
            if (Console.IsVisible())                           { reason = "ConsoleOpen"; return true; }
            if (Chat.instance != null
                && Chat.instance.IsChatDialogWindowVisible())   { reason = "ChatOpen"; return true; }

            reason = string.Empty;
            return false;
        }

        /// <summary>
        /// Camera-forward projected onto the horizontal (X/Z) plane. World +Z is
        /// North, so returning a Vector2(x, z) means the arrow points straight up
        /// the screen when the player is already looking at the target.
        /// </summary>
        private static Vector2 GetHorizontalCameraForward()
        {
            // The fallback order is the game camera, then Unity's main camera, then the player's
            // own facing, then world north.
            Transform reference = null;
            if (GameCamera.instance != null)
            {
                reference = GameCamera.instance.transform;
            }
            else if (Camera.main != null)
            {
                reference = Camera.main.transform;
            }
            else if (Player.m_localPlayer != null)
            {
                reference = Player.m_localPlayer.transform;
            }

            if (reference == null)
            {
                return Vector2.up;
            }

            Vector3 f = reference.forward;
            Vector2 horizontal = new Vector2(f.x, f.z);
            // Looking nearly straight up or down leaves almost no horizontal component, so world
            // north is returned instead of normalizing a tiny vector.
            return horizontal.sqrMagnitude <= 0.0001f ? Vector2.up : horizontal.normalized;
        }

        private void RebuildPointerTexture()
        {
            // Cleared first so a call without a pointer image does not repeat each frame;
            // EnsureUiBuilt sets it again once the image exists.
            _pointerTextureDirty = false;
            if (_pointerImage == null)
            {
                return;
            }

            Color fillColor = UiComponents.ParseHexColor(_cfg.PointerFillColor.Value, DefaultWhite);
            Color outlineColor = UiComponents.ParseHexColor(_cfg.PointerOutlineColor.Value, DefaultGold);

            if (_pointerTexture != null)
            {
                // The previous texture is destroyed before it is replaced, so repeated colour
                // edits do not pile up textures.
                UnityEngine.Object.Destroy(_pointerTexture);
            }

            _pointerTexture = CreateRavenWingtipTexture(PointerTextureSize, fillColor, outlineColor);
            _pointerImage.texture = _pointerTexture;
        }

        /// <summary>
        /// Procedural chevron, pointed forward (+Y) and cupped
        /// backward for a winged raven silhouette.
        /// </summary>
        private static Texture2D CreateRavenWingtipTexture(int size, Color fillColor, Color outlineColor)
        {
            // Builds a signed distance field in a -1..1 square: the fill lies inside the boundary
            // and the outline is a band just outside it.
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;

            // Shape points are in normalized coordinates for the right half only; the left half
            // comes from mirroring with Mathf.Abs(nx).
            Vector2 apex = new Vector2(0.0f, 0.76f);
            Vector2 wingTip = new Vector2(0.74f, -0.72f);
            Vector2 cupIn = new Vector2(0.0f, -0.24f);
            // Both edge normals point away from the interior, and a point counts as inside when
            // its dot product with each is at most 0. Example: (0.3, 0) gives about -0.07 and
            // -0.36, so it is filled. A zero-length edge falls back to Vector2.right.
            Vector2 upperNormal = (wingTip - apex).magnitude > 0.0f ? new Vector2(-(wingTip - apex).y, (wingTip - apex).x).normalized : Vector2.right;
            Vector2 lowerNormal = (wingTip - cupIn).magnitude > 0.0f ? new Vector2((wingTip - cupIn).y, -(wingTip - cupIn).x).normalized : Vector2.right;
            // One pixel spans 2/size in this -1..1 space, so 2.5/size is 1.25 pixels (about 0.0195
            // at 128); SmoothStep blends across plus or minus that width to antialias edges.
            float texel = 2.5f / size;
            Color[] pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                // Pixel centres are mapped to -1..1; at size 128, x=0 gives -0.992 and x=127 gives
                // 0.992.
                float ny = ((y + 0.5f) / size) * 2f - 1f;
                for (int x = 0; x < size; x++)
                {
                    float nx = ((x + 0.5f) / size) * 2f - 1f;
                    Vector2 p = new Vector2(Mathf.Abs(nx), ny);
                    bool inWingFace = Vector2.Dot(p - apex, upperNormal) <= 0.0f && Vector2.Dot(p - cupIn, lowerNormal) <= 0.0f;
                    // Distance to the nearer of the two drawn edges. The centre line is not an
                    // edge, because mirroring closes the shape there.
                    float boundaryDistance = Mathf.Min(DistanceToSegment(p, apex, wingTip), DistanceToSegment(p, wingTip, cupIn));
                    float signedDistance = inWingFace ? -boundaryDistance : boundaryDistance;
                    float fillCoverage = 1f - SmoothStep(-texel, texel, signedDistance);
                    // The outline extends 0.095 units outside the fill edge, about 6 pixels at
                    // size 128; pixels beyond it are written fully clear.
                    float outlineCoverage = 1f - SmoothStep(0.095f - texel, 0.095f + texel, signedDistance);
                    if (outlineCoverage <= 0.001f)
                    {
                        pixels[y * size + x] = Color.clear;
                        continue;
                    }

                    // Deep inside, fillCoverage is 1 and gives the fill colour; across the band it
                    // falls to 0 and gives the outline colour, and alpha then fades with
                    // outlineCoverage at the outer rim.
                    Color rendered = Color.Lerp(outlineColor, fillColor, fillCoverage);
                    rendered.a *= outlineCoverage;
                    pixels[y * size + x] = rendered;
                }
            }

            tex.SetPixels(pixels);
            // Mipmaps are not updated because the texture was created without them; the pixel data
            // stays readable.
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            return tex;
        }

        /// <summary>
        /// Simple antialiased white diamond waypoint marker. Tinted at draw time
        /// via RawImage.color, so the same texture works for any accent colour
        /// (grave = red, regular targets = pointer outline colour, etc.).
        /// </summary>
        private static Texture2D CreateDiamondIconTexture(int size = 32)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;

            // Manhattan distance at most 0.72 defines a diamond with its corners 0.72 along each
            // axis; only alpha varies, so RawImage.color supplies the hue.
            const float halfDiagonal = 0.72f;
            float texel = 2.5f / size;
            Color[] pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                float ny = ((y + 0.5f) / size) * 2f - 1f;
                for (int x = 0; x < size; x++)
                {
                    float nx = ((x + 0.5f) / size) * 2f - 1f;
                    float manhattan = Mathf.Abs(nx) + Mathf.Abs(ny);
                    float signedDistance = manhattan - halfDiagonal;
                    // At the default size of 32, the blend spans plus or minus 0.078, about 1.25
                    // pixels.
                    float alpha = 1f - SmoothStep(-texel, texel, signedDistance);
                    pixels[y * size + x] = new Color(1f, 1f, 1f, alpha);
                }
            }

            tex.SetPixels(pixels);
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            return tex;
        }

        /// <summary>
        /// Clamping t to 0..1 gives the distance to the nearer endpoint when the projection falls
        /// outside the segment; a near-zero-length segment is treated as a point.
        /// </summary>
        private static float DistanceToSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float lengthSquared = ab.sqrMagnitude;
            if (lengthSquared < 1e-6f)
            {
                return Vector2.Distance(p, a);
            }

            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / lengthSquared);
            return Vector2.Distance(p, a + ab * t);
        }

        private static float SmoothStep(float edge0, float edge1, float x)
        {
            // The Hermite curve 3t²-2t³ over the clamped ratio expects edge0 < edge1, which every
            // caller here meets with a positive texel.
            float t = Mathf.Clamp01((x - edge0) / (edge1 - edge0));
            return t * t * (3f - 2f * t);
        }

        private void OnWaypointArrived(Waypoint arrived)
        {
            // Runs from the route controller's event rather than from Tick, so it may build the UI
            // (left hidden) just to get the AudioSource.
            if (!_cfg.PlayArrivalSound.Value)
            {
                return;
            }

            EnsureUiBuilt();
            if (_audioSource == null)
            {
                return;
            }

            if (_arrivalClip == null)
            {
                // Synthesized on the first arrival and reused for later ones.
                _arrivalClip = CreateArrivalChimeClip();
            }

            float vol = Mathf.Clamp01(_cfg.ArrivalSoundVolume.Value);
            // Volumes at or below 0.001 skip both playback and logging.
            if (vol > 0.001f)
            {
                _audioSource.PlayOneShot(_arrivalClip, vol);
                _logger.Debug($"[HUD] Played arrival chime for {arrived} (vol={vol:F2}).");
            }
        }

        /// <summary>
        /// Synthesises a short two-note ascending bell ("ding-ding") at 22.05 kHz
        /// purely in code (no asset bundle / no embedded WAV needed). Total length
        /// is ~0.36 s, which is enough time to identify the chime without the
        /// player having to look at the HUD.
        /// </summary>
        private static AudioClip CreateArrivalChimeClip()
        {
            const int sampleRate = 22050;
            const float totalSeconds = 0.36f;
            const float secondNoteStart = 0.09f;
            const float noteDecayRate = 11f; // exponential decay constant, per second
            const float firstFreq = 587.33f;  // D5
            const float secondFreq = 880f;    // A5 (perfect fifth above first)

            // 22050 × 0.36 gives 7938 mono samples.
            int sampleCount = Mathf.RoundToInt(sampleRate * totalSeconds);
            float[] samples = new float[sampleCount];
            for (int i = 0; i < sampleCount; i++)
            {
                float t = i / (float)sampleRate;

                // First note: starts at t=0, exponentially decays.
                float env1 = Mathf.Clamp01(t / 0.010f) * Mathf.Exp(-t * noteDecayRate);
                // A linear 10 ms attack ramp from silence avoids a click before the exponential
                // decay; at 0.1 s the envelope is e^(-1.1), about 0.33 of peak.
                float s1 = Mathf.Sin(2f * Mathf.PI * firstFreq * t) * env1 * 0.28f;

                // Second note: starts at t=0.09s, slightly higher and a touch quieter.
                float s2 = 0f;
                if (t >= secondNoteStart)
                {
                    float t2 = t - secondNoteStart;
                    // The decay constant is 10 per second, one less than the first note's, so the
                    // second note rings slightly longer.
                    float env2 = Mathf.Clamp01(t2 / 0.010f) * Mathf.Exp(-t2 * (noteDecayRate - 1f));
                    s2 = Mathf.Sin(2f * Mathf.PI * secondFreq * t2) * env2 * 0.22f;
                }

                // The peak amplitudes 0.28 and 0.22 sum to at most 0.5, so the clamp to ±1 only
                // bounds the mix.
                samples[i] = Mathf.Clamp(s1 + s2, -1f, 1f);
            }

            // With stream false the clip holds its samples in memory; it has no data until SetData
            // runs below.
            AudioClip clip = AudioClip.Create("RavenRoute_ArrivalChime", sampleCount, 1, sampleRate, stream: false);
            // SetData is invoked reflectively.
            typeof(AudioClip).GetMethod("SetData", new Type[] { typeof(float[]), typeof(int) })?.Invoke(clip, new object[] { samples, 0 });
            return clip;
        }

        private void OnRouteChanged()
        {
            // Only marks the texts for rewrite; the next Tick does the Unity work.
            _routeDirty = true;
            // An empty route resets the arrow, so the first target of a new route is snapped to
            // rather than eased toward.
            if (_routeController.Count == 0)
            {
                _hasArrowAngle = false;
            }
        }

        private void SubscribeConfigListeners()
        {
            // Layout-affecting changes get folded into _styleDirty; the next Tick
            // applies them in one go instead of touching Unity objects here.
            WatchStyle(_cfg.ShowHud);
            // Every entry passed to the two Watch methods is recorded in _watchedConfigs, which is
            // the list Dispose walks to unsubscribe.
            WatchStyle(_cfg.ShowPointer);
            WatchStyle(_cfg.ShowDistance);
            WatchStyle(_cfg.ShowDestinationName);
            WatchStyle(_cfg.ShowWaypointIcon);
            WatchStyle(_cfg.UpcomingStopsCount);
            WatchStyle(_cfg.HudPositionX);
            WatchStyle(_cfg.HudPositionY);
            WatchStyle(_cfg.HudScale);
            WatchStyle(_cfg.PointerSize);
            WatchStyle(_cfg.PrimaryFontSize);
            WatchStyle(_cfg.QueueFontSize);
            WatchStyle(_cfg.RowSpacing);
            WatchStyle(_cfg.ColumnSpacing);
            WatchStyle(_cfg.PrimaryTextColor);
            WatchStyle(_cfg.QueueTextColor);
            WatchStyle(_cfg.ShowHudBackdrop);
            WatchStyle(_cfg.BackdropColor);

            // PointerFillColor/OutlineColor rebuild the raven-wingtip texture,
            // so they need their own dirty flag too.
            WatchPointerColor(_cfg.PointerFillColor);
            WatchPointerColor(_cfg.PointerOutlineColor);
        }

        private void WatchStyle<T>(ConfigEntry<T> entry)
        {
            // The delegate is held in a local so the same instance is both subscribed and recorded
            // for removal.
            EventHandler handler = OnStyleConfigChanged;
            entry.SettingChanged += handler;
            _watchedConfigs.Add((entry, handler));
        }

        private void WatchPointerColor<T>(ConfigEntry<T> entry)
        {
            EventHandler handler = OnPointerColorConfigChanged;
            entry.SettingChanged += handler;
            _watchedConfigs.Add((entry, handler));
        }

        private void OnStyleConfigChanged(object sender, EventArgs e)
        {
            // Only sets the flag; ApplyLayoutAndColors rereads every setting on the next Tick, so
            // several quick changes cost one reapply.
            _styleDirty = true;
        }

        private void OnPointerColorConfigChanged(object sender, EventArgs e)
        {
            // A colour change needs both flags: the texture rebuild, and the style pass whose
            // _routeDirty side effect retints the waypoint icon.
            _pointerTextureDirty = true;
            _styleDirty = true;
        }

        public void Dispose()
        {
            // A second or later call returns at once.
            if (_disposed)
            {
                return;
            }

            _routeController.RouteChanged -= OnRouteChanged;
            _routeController.WaypointArrived -= OnWaypointArrived;
            foreach ((ConfigEntryBase entry, EventHandler handler) in _watchedConfigs)
            {
                // SettingChanged is declared on the generic ConfigEntry<T>, so each entry is
                // matched back to its type to remove the handler from that event.
                switch (entry)
                {
                    case ConfigEntry<bool> boolEntry: boolEntry.SettingChanged -= handler; break;
                    case ConfigEntry<int> intEntry: intEntry.SettingChanged -= handler; break;
                    case ConfigEntry<float> floatEntry: floatEntry.SettingChanged -= handler; break;
                    case ConfigEntry<string> stringEntry: stringEntry.SettingChanged -= handler; break;
                }
            }
            _watchedConfigs.Clear();

            if (_canvas != null)
            {
                // Destroying the canvas object also removes its children and the AudioSource; the
                // textures, sprite and clip are separate assets and need their own Destroy calls.
                UnityEngine.Object.Destroy(_canvas.gameObject);
                _canvas = null;
            }
            if (_pointerTexture != null)
            {
                UnityEngine.Object.Destroy(_pointerTexture);
                _pointerTexture = null;
            }
            if (_waypointIconTexture != null)
            {
                UnityEngine.Object.Destroy(_waypointIconTexture);
                _waypointIconTexture = null;
            }
            if (_backdropSprite != null)
            {
                // The sprite is destroyed before the texture it references.
                UnityEngine.Object.Destroy(_backdropSprite);
                _backdropSprite = null;
            }
            if (_backdropTexture != null)
            {
                UnityEngine.Object.Destroy(_backdropTexture);
                _backdropTexture = null;
            }
            if (_arrivalClip != null)
            {
                UnityEngine.Object.Destroy(_arrivalClip);
                _arrivalClip = null;
            }

            _disposed = true;
        }

        /// <summary>
        /// Holds each pooled row's widget references plus its last written distance and label; the
        /// int.MinValue start makes the first write unconditional.
        /// </summary>
        private sealed class UpcomingRow
        {
            public GameObject Root;
            public HorizontalLayoutGroup Layout;
            public Text DistanceText;
            public Text NameText;
            public int LastDistMeters = int.MinValue;
            public string LastLabel = string.Empty;
        }
    }
}
