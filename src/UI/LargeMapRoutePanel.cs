/*
 * Builds and drives a side drawer drawn over the game's large map. The drawer lists the route
 * stops queued in RouteController and lets the player select, reorder, jump to, remove or clear
 * them with mouse, keyboard or gamepad. All work runs in one tick per frame, entered through
 * HandlePreMinimapUpdate or Tick, whichever comes first. The tick notices the large map opening or
 * closing, builds the overlay canvas lazily, polls the focused-panel bindings, and then redraws
 * only what the dirty flags mark: panel style and placement, the row list, and the key-guide
 * prompt bar. Route, config and binding change handlers only set those flags, so widget rebuilding
 * stays inside the tick. The expanded and focused states change only through SetDrawerState, and
 * Dispose unsubscribes handlers and destroys the canvas, sprite and texture.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using RavenRoute.Input;
using RavenRoute.Navigation;
using ValheimModShared;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RavenRoute.UI
{
    /// <summary>
    /// Compact, non-intrusive route HUD anchored beside the large map.
    /// </summary>
    public sealed class LargeMapRoutePanel : IDisposable
    {
        // ─── Palette ──────────────────────────────────────────────────────────
        private static readonly Color PanelBgColor        = new Color(0.08f, 0.07f, 0.06f, 0.90f);
        /// <summary>
        /// The border switches between the unfocused and focused color in ApplyPanelStyle, so the
        /// gold outline is the main visual cue that keyboard or gamepad input is going to the
        /// drawer.
        /// </summary>
        private static readonly Color BorderUnfocusedColor= new Color(0.38f, 0.31f, 0.22f, 0.85f);
        private static readonly Color BorderFocusedColor  = new Color(0.90f, 0.72f, 0.29f, 1.00f);
        private static readonly Color GoldColor           = new Color(0.90f, 0.72f, 0.29f, 1.00f);
        /// <summary>
        /// Used for both the index and the name of a stop whose IsGrave is set, and it takes
        /// precedence over the gold used for the active first stop.
        /// </summary>
        private static readonly Color GraveColor          = new Color(0.95f, 0.45f, 0.35f, 1.00f);

        /// <summary>
        /// Rows alternate even/odd backgrounds by queue index. A selected row uses RowSelectedColor
        /// for its normal, highlighted, pressed and selected states, so hovering does not change
        /// its look.
        /// </summary>
        private static readonly Color RowEvenColor        = new Color(0.14f, 0.12f, 0.10f, 0.74f);
        private static readonly Color RowOddColor         = new Color(0.11f, 0.09f, 0.08f, 0.74f);
        private static readonly Color RowSelectedColor    = new Color(0.36f, 0.28f, 0.14f, 0.92f);
        private static readonly Color RowHoverColor       = new Color(0.24f, 0.20f, 0.14f, 0.85f);

        /// <summary>
        /// Normal, hover and pressed colors for the drawer toggle. Every CreateActionButton call in
        /// this class passes ActionBtnDisabled as its disabled color.
        /// </summary>
        private static readonly Color ToggleBtnNormal     = new Color(0.30f, 0.24f, 0.14f, 0.95f);
        private static readonly Color ToggleBtnHover      = new Color(0.46f, 0.36f, 0.20f, 1.00f);
        private static readonly Color ToggleBtnPressed    = new Color(0.60f, 0.47f, 0.24f, 1.00f);

        private static readonly Color ActionBtnNormal     = new Color(0.22f, 0.19f, 0.15f, 0.92f);
        private static readonly Color ActionBtnHover      = new Color(0.36f, 0.30f, 0.21f, 1.00f);
        private static readonly Color ActionBtnPressed    = new Color(0.50f, 0.40f, 0.24f, 1.00f);
        private static readonly Color ActionBtnDisabled   = new Color(0.15f, 0.13f, 0.11f, 0.40f);

        /// <summary>
        /// Danger colors are shared by the header Clear button and each row's X button, the two
        /// controls that remove stops.
        /// </summary>
        private static readonly Color DangerBtnNormal     = new Color(0.45f, 0.15f, 0.13f, 0.92f);
        private static readonly Color DangerBtnHover      = new Color(0.65f, 0.20f, 0.17f, 1.00f);
        private static readonly Color DangerBtnPressed    = new Color(0.78f, 0.25f, 0.20f, 1.00f);

        // ─── Layout constants (canvas units at scale 1.0) ─────────────────
        // Collapsed drawer: a thin rail anchored beside the map.
        private const float MinCollapsedWidth = 136f;
        /// <summary>
        /// Width of the collapsed rail when the map's side gutter is wide enough or cannot be
        /// measured. ApplyPanelStyle shrinks the rail toward MinCollapsedWidth when the gutter is
        /// narrow, but never widens it past this value.
        /// </summary>
        private const float DefaultCollapsedWidth = 172f;
        /// <summary>
        /// The expanded width ignores the gutter, so an expanded drawer can overlap the map image.
        /// </summary>
        private const float ExpandedWidth = 318f;
        private const float EdgeMargin = 10f;
        /// <summary>
        /// Upper bound on panel height. The actual height is derived from screen height and scale
        /// in ApplyPanelStyle and never drops below 240.
        /// </summary>
        private const float PanelMaxHeight = 460f;
        /// <summary>
        /// Two clicks on the same row count as a double-click when they are at most this many
        /// unscaled seconds apart (see OnRowClicked).
        /// </summary>
        private const float DoubleClickWindowSeconds = 0.35f;

        // ─── Dependencies ────────────────────────────────────────────────────
        private readonly RouteController              _routeController;
        private readonly LargeMapRoutePanelConfig     _cfg;
        private readonly DiagnosticLogger             _logger;
        /// <summary>
        /// Every binding whose BindingChanged event is subscribed in the constructor and removed in
        /// Dispose. The two loops must see the same array, so the array is fixed at construction.
        /// </summary>
        private readonly DualInputBinding[]           _allBindings;

        // ─── UI hierarchy ────────────────────────────────────────────────────
        private Canvas      _canvas;
        /// <summary>
        /// Every field in this group stays null until EnsureUiBuilt runs the first time the large
        /// map opens; code that uses them checks for null first.
        /// </summary>
        private Font        _uiFont;
        private Texture2D   _roundedTex;
        private Sprite      _roundedSprite;
        private GameObject  _panelRoot;
        private RectTransform _panelRect;
        private Image       _panelBorderImage;
        private Text        _headerTitleText;
        private Text        _focusBadgeText;
        private Button      _clearButton;
        private Button      _drawerToggleButton;
        private Text        _drawerToggleLabel;
        private ScrollRect  _scrollRect;
        private RectTransform _listContentRect;
        private Text        _emptyStateText;

        /// <summary>
        /// Key-guide prompts living outside <see cref="_panelRoot"/> (the panel
        /// itself goes hidden when the route panel is switched off, but tips must keep working).
        /// </summary>
        private PromptGuideBar _promptBar;

        // Row widgets (rebuilt when the queue changes)
        private readonly List<RowView> _rowViews = new List<RowView>();

        // Resolution tracking (map layout can change with resolution)
        private int    _lastScreenWidth;
        private int    _lastScreenHeight;
        /// <summary>
        /// Keeps the layout metrics debug line to one write per panel instance, however often the
        /// style is reapplied.
        /// </summary>
        private bool   _loggedLayoutMetrics;

        // Screen-space bounds cache
        private readonly Vector3[] _mapWorldCorners = new Vector3[4];
        /// <summary>
        /// The reflected m_mapImageLarge field is looked up once. If the lookup fails, the null
        /// result is kept and the map-bound measurement reports failure from then on.
        /// </summary>
        private bool      _mapImageProbed;
        private FieldInfo _mapImageLargeField;

        // Lifecycle
        private bool _isMapOpen;
        private bool _isExpanded;
        private bool _isFocused;
        /// <summary>
        /// Input mode from the previous tick. A change rebuilds prompts and rows, because hints and
        /// button labels differ between gamepad and keyboard.
        /// </summary>
        private bool _lastGamepadActive;
        /// <summary>
        /// Index into the route queue of the highlighted row. ClampSelectedIndex keeps it within
        /// 0..Count-1, and at 0 when the queue is empty.
        /// </summary>
        private int _selectedIndex;
        /// <summary>
        /// Frame number of the last tick, used so HandlePreMinimapUpdate and Tick together run
        /// TickInternal once per frame.
        /// </summary>
        private int  _lastProcessedFrame = -1;
        /// <summary>
        /// Frame in which the unfocus binding fired. HandlePreMinimapUpdate reports true for that
        /// frame so the same press does not also close the map.
        /// </summary>
        private int  _consumedMapCloseFrame = -1;
        /// <summary>
        /// Row and time of the previous row click; the initial -1 and -10 mean the first click can
        /// never register as a double-click.
        /// </summary>
        private int   _lastClickedRow = -1;
        private float _lastRowClickTime = -10f;
        private bool _disposed;

        // Dirty flags
        private bool _styleDirty      = true;
        private bool _rowsDirty       = true;
        private bool _promptsDirty    = true;

        /// <summary>True while the large map is open AND the panel is focused.</summary>
        public bool IsFocused =>
            _isMapOpen && _isFocused && Minimap.instance != null && Minimap.IsOpen() &&
            Minimap.instance.m_mode == Minimap.MapMode.Large;

        // ─── Config hooks ────────────────────────────────────────────────────
        private readonly List<(ConfigEntryBase Entry, EventHandler Handler)> _watchedConfigs =
            new List<(ConfigEntryBase, EventHandler)>();

        /// <summary>
        /// Only subscribes to route, config and binding events here; no Unity objects are created
        /// until the large map is first seen open in a tick.
        /// </summary>
        public LargeMapRoutePanel(
            RouteController             routeController,
            LargeMapRoutePanelConfig    config,
            DiagnosticLogger            logger)
        {
            _routeController = routeController;
            _cfg             = config;
            _logger          = logger;

            _allBindings = new[]
            {
                _cfg.AddWaypointBinding,
                _cfg.FocusPanelBinding,
                _cfg.NavigateUpBinding,
                _cfg.NavigateDownBinding,
                _cfg.JumpToStopBinding,
                _cfg.MoveUpBinding,
                _cfg.MoveDownBinding,
                _cfg.RemoveStopBinding,
                _cfg.ClearRouteBinding,
                _cfg.UnfocusPanelBinding
            };

            // The handler only clamps the selection and marks rows dirty, so route edits made
            // during input polling are redrawn later in the same tick's RebuildRows step.
            _routeController.RouteChanged += OnRouteChanged;
            SubscribeListeners();
        }

        // =====================================================================
        // Public API
        // =====================================================================

        public void ToggleFocus()
        {
            // Focus is only meaningful while the large map is open and the route panel is enabled;
            // otherwise the press is ignored.
            if (!_isMapOpen || !_cfg.ShowRoutePanel.Value)
                return;

            // Focusing also expands the drawer and unfocusing collapses it, because expanded and
            // focused both take the same value here.
            bool nextFocused = !_isFocused;
            SetDrawerState(nextFocused, nextFocused, "FocusPanelBinding");
            // Passes the current frame and the right-stick button name to MapFocusInputPatch so
            // the press that toggled focus is handled there rather than also reaching the map.
            MapFocusInputPatch.SuppressThroughFrame(Time.frameCount);
            MapFocusInputPatch.TryResetZInputButton("JoyRStick");
        }

        /// <summary>
        /// True when the pointer is over the visible panel. Consumed by the map left-click guard.
        /// </summary>
        public bool IsScreenPointOverPanel(Vector3 screenPos)
        {
            // Reports false while the panel is hidden or not yet built, so clicks on the map are
            // blocked only where the drawer actually shows.
            if (!_isMapOpen || _panelRoot == null || !_panelRoot.activeInHierarchy || _panelRect == null)
                return false;
            // A null camera is correct here because the drawer lives on a screen-space overlay
            // canvas.
            return RectTransformUtility.RectangleContainsScreenPoint(_panelRect, screenPos, null);
        }

        /// <summary>
        /// Runs the panel tick at most once per frame. Returns true when the panel consumed
        /// this frame's close input.
        /// </summary>
        public bool HandlePreMinimapUpdate()
        {
            // A second call in the same frame does not tick again but still reports whether this
            // frame's close input was consumed.
            if (Time.frameCount == _lastProcessedFrame)
                return Time.frameCount == _consumedMapCloseFrame;

            _lastProcessedFrame = Time.frameCount;
            TickInternal();
            return Time.frameCount == _consumedMapCloseFrame;
        }

        /// <summary>
        /// Runs the same state tick if it has not already run this frame, keeping the
        /// panel alive when the pre-update hook was skipped.
        /// </summary>
        public void Tick()
        {
            // Fallback entry for frames where the pre-minimap hook did not run. It shares
            // _lastProcessedFrame with HandlePreMinimapUpdate, so the state never advances twice
            // in one frame.
            if (Time.frameCount == _lastProcessedFrame)
                return;

            _lastProcessedFrame = Time.frameCount;
            TickInternal();
        }

        /// <summary>Hides the panel and its prompts when the mod is disabled.</summary>
        public void ForceHide()
        {
            // Drops focus and expansion before hiding, so a later reopen starts collapsed and
            // unfocused.
            SetDrawerState(false, false, "ModDisabled");
            _isMapOpen  = false;
            if (_panelRoot != null)
                _panelRoot.SetActive(false);
            _promptBar?.SetVisible(false);
        }

        private void TickInternal()
        {
            var minimap = Minimap.instance;
            // Only the large map counts as open. The small minimap mode is treated the same as a
            // closed map.
            bool mapOpen = minimap != null && Minimap.IsOpen() && minimap.m_mode == Minimap.MapMode.Large;

            if (!mapOpen)
            {
                // The hide work runs only on the open-to-closed transition, so frames with the map
                // closed cost one check.
                if (_isMapOpen)
                {
                    _isMapOpen = false;
                    SetDrawerState(false, false, "LargeMapClosed");
                    if (_panelRoot != null) _panelRoot.SetActive(false);
                    _promptBar?.SetVisible(false);
                }
                return;
            }

            // Records whether this is the first open frame, before _isMapOpen is overwritten, so
            // the style and prompts below can be refreshed for the new session.
            bool becameOpen = !_isMapOpen;
            _isMapOpen = true;
            // Must come before ApplyPanelStyle and RebuildRows, which need the widgets to exist.
            EnsureUiBuilt();

            bool resChanged = Screen.width != _lastScreenWidth || Screen.height != _lastScreenHeight;
            if (becameOpen || resChanged)
            {
                _lastScreenWidth = Screen.width;
                _lastScreenHeight = Screen.height;
                _styleDirty = true;
            }

            // Checking ZInput.instance first avoids calling IsGamepadActive before the input
            // system exists.
            bool gamepadNow = ZInput.instance != null && ZInput.IsGamepadActive();
            if (becameOpen || gamepadNow != _lastGamepadActive)
            {
                _lastGamepadActive = gamepadNow;
                _promptsDirty = true;
                _rowsDirty = true;
            }

            // The style pass runs before rows are rebuilt, so RebuildRows and the header title see
            // the current expanded state.
            if (_styleDirty)
                ApplyPanelStyle(minimap);

            bool viewRoute = _cfg.ShowRoutePanel.Value;

            // Only calls SetActive when the state differs, so the hierarchy is not touched every
            // frame.
            if (_panelRoot != null && _panelRoot.activeSelf != viewRoute)
                _panelRoot.SetActive(viewRoute);

            if (!viewRoute)
            {
                // Turning the panel off in config also collapses and unfocuses it, so hidden rows
                // cannot keep capturing input.
                if (_isFocused || _isExpanded) SetDrawerState(false, false, "ShowRoutePanel=false");
            }

            bool showGuides = _cfg.ShowMapKeyGuides.Value;
            // Prompt visibility follows its own config entry, independent of ShowRoutePanel, so
            // tips still show when the drawer is switched off.
            _promptBar?.SetVisible(showGuides);

            // Skips polling while chat, the console or a map text field is taking text, so typed
            // characters do not trigger route edits.
            if (_isFocused && !IsTextEntryActive())
                PollFocusedPanelControls();

            // Runs after input polling so that any selection or queue change from this frame's
            // input is drawn in the same frame.
            if (_rowsDirty)
                RebuildRows();

            // Prompts stay dirty while guides are hidden and are rebuilt when guides are turned
            // back on.
            if (_promptsDirty && showGuides)
                RebuildPromptBar();

            // Distances are refreshed every frame while expanded, because the player moves. Only
            // the text of rows whose rounded meters changed is rewritten.
            if (viewRoute && _isExpanded)
                UpdateLiveDistances();
        }

        /// <summary>Keyboard/controller polling while focused.</summary>
        private void PollFocusedPanelControls()
        {
            // Raised for the duration of polling and always cleared in finally, even if a binding
            // check or route call throws.
            MapFocusInputPatch.IsModPolling = true;
            try
            {
            // Unfocus is checked before the empty-queue exit, so the player can leave focus mode
            // with no stops queued.
            if (_cfg.UnfocusPanelBinding.IsTriggered(out string unfocusDev, out string unfocusInput))
            {
                _logger.Debug($"[MapPanel] Unfocus triggered ({unfocusDev}: '{unfocusInput}').");
                SetDrawerState(false, false, "UnfocusBinding");
                // Marks this frame's close input as consumed (see HandlePreMinimapUpdate) so the
                // same back/close press does not also shut the map.
                _consumedMapCloseFrame = Time.frameCount;
                MapFocusInputPatch.SuppressThroughFrame(Time.frameCount);
                MapFocusInputPatch.TryResetZInputButton("JoyButtonB");
                return;
            }

            int count = _routeController.Count;
            // With no stops, every remaining action has nothing to act on.
            if (count == 0)
                return;

            // Clamps the selection before use, since the queue may have shrunk through another
            // path since the last tick.
            ClampSelectedIndex();

            if (_cfg.ClearRouteBinding.IsTriggered(out string clearDev, out string clearInput))
            {
                _logger.Info($"[MapPanel] ClearRoute via {clearDev} ('{clearInput}').");
                _routeController.Clear();
                return;
            }

            // Each branch returns after handling its binding, so at most one action runs per
            // frame. The order sets priority: unfocus, clear, navigate, jump, move, remove.
            if (_cfg.NavigateUpBinding.IsTriggered(out _, out _))
            {
                // Moving past either end of the list does nothing. For example, Up at index 0 or
                // Down at index Count-1 changes neither the selection nor the scroll.
                if (_selectedIndex > 0)
                {
                    _selectedIndex--;
                    _rowsDirty = true;
                    ScrollSelectedRowIntoView();
                }
                return;
            }
            if (_cfg.NavigateDownBinding.IsTriggered(out _, out _))
            {
                if (_selectedIndex < count - 1)
                {
                    _selectedIndex++;
                    _rowsDirty = true;
                    ScrollSelectedRowIntoView();
                }
                return;
            }

            if (_cfg.JumpToStopBinding.IsTriggered(out string jumpDev, out string jumpInput))
            {
                // Index 0 is already the active stop, so jumping there is skipped. The selection
                // changes only when JumpTo reports success.
                if (_selectedIndex > 0 && _routeController.JumpTo(_selectedIndex))
                {
                    _logger.Debug($"[MapPanel] JumpTo index {_selectedIndex} via {jumpDev} ('{jumpInput}').");
                    _selectedIndex = 0; // JumpTo bubbles the chosen stop straight to the top
                    ScrollSelectedRowIntoView();
                }
                return;
            }
            if (_cfg.MoveUpBinding.IsTriggered(out _, out _))
            {
                // The selection follows the moved stop. For example, moving index 3 up leaves the
                // stop at 2 and the highlight on 2.
                if (_selectedIndex > 0 && _routeController.MoveUp(_selectedIndex))
                {
                    _selectedIndex--;
                    ScrollSelectedRowIntoView();
                }
                return;
            }
            if (_cfg.MoveDownBinding.IsTriggered(out _, out _))
            {
                if (_selectedIndex < count - 1 && _routeController.MoveDown(_selectedIndex))
                {
                    _selectedIndex++;
                    ScrollSelectedRowIntoView();
                }
                return;
            }
            if (_cfg.RemoveStopBinding.IsTriggered(out string removeDev, out string removeInput))
            {
                _logger.Debug($"[MapPanel] RemoveAt index {_selectedIndex} via {removeDev} ('{removeInput}').");
                // After a removal the selection stays on the same index, which now holds the next
                // stop. Removing the last stop pulls it back to the new last index.
                _routeController.RemoveAt(_selectedIndex);
                ClampSelectedIndex();
            }
            }
            finally
            {
                MapFocusInputPatch.IsModPolling = false;
            }
        }

        /// <summary>
        /// The mouse toggle can expand without taking focus, and collapsing drops focus, so a
        /// clicked-open drawer stays unfocused until the focus binding is used.
        /// </summary>
        private void ToggleExpandedFromMouse()
        {
            bool nextExpanded = !_isExpanded;
            bool nextFocused  = nextExpanded && _isFocused;
            SetDrawerState(nextExpanded, nextFocused, "DrawerToggleClick");
        }

        private void SetDrawerState(bool expanded, bool focused, string reason)
        {
            // Setting the current state again is a no-op, so repeated calls from the tick do not
            // mark everything dirty each frame.
            if (_isExpanded == expanded && _isFocused == focused)
                return;

            _isExpanded = expanded;
            _isFocused  = focused;
            ClampSelectedIndex();
            _styleDirty = true;
            _rowsDirty = true;
            _promptsDirty = true;

            // Clearing the EventSystem selection keeps a previously selected uGUI control from
            // also reacting to the navigation and submit keys the panel now reads.
            if (_isFocused && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(null);

            _logger.Debug($"[MapPanel] Drawer -> {(_isExpanded ? "EXPANDED" : "COLLAPSED")} | Focus={(_isFocused ? "FOCUSED" : "UNFOCUSED")} ({reason}) | SelectedIndex={_selectedIndex}");
        }

        // =====================================================================
        // UI construction
        // =====================================================================

        private void EnsureUiBuilt()
        {
            // The canvas doubles as the built marker. Dispose nulls it, so a tick after Dispose
            // would build a fresh hierarchy.
            if (_canvas != null) return;

            _uiFont = UiComponents.ResolveUiFont(out string fontSource);
            _logger.Debug($"[MapPanel] Building collapsible drawer overlay canvas | Font='{fontSource}'");

            // Sort order 500 is only a starting point; ApplyPanelStyle raises it above the map's
            // canvas once the map is measured.
            _canvas = UiComponents.CreateOverlayCanvas("RavenRoute_MapPanelCanvas", 500, true);

            // One generated texture and sprite are shared by the border, backdrop, rows and
            // buttons. Dispose destroys them explicitly, since destroying the canvas does not free
            // them.
            _roundedTex    = UiComponents.CreateRoundedRectTexture(32, 8);
            _roundedSprite = UiComponents.CreateSlicedSprite(_roundedTex, 8f);

            _panelRoot = new GameObject("DockedRouteDrawer", typeof(RectTransform));
            _panelRoot.transform.SetParent(_canvas.transform, false);
            _panelRect = _panelRoot.GetComponent<RectTransform>();
            // A provisional size; ApplyPanelStyle replaces it on the first style pass.
            _panelRect.sizeDelta = new Vector2(DefaultCollapsedWidth, PanelMaxHeight);

            // The outer image is the border: the backdrop below is inset by 2 units on every side,
            // so this image shows only as a 2-unit frame.
            _panelBorderImage = _panelRoot.AddComponent<Image>();
            _panelBorderImage.sprite         = _roundedSprite;
            _panelBorderImage.type           = Image.Type.Sliced;
            _panelBorderImage.color          = BorderUnfocusedColor;
            // Raycast targets on the border and backdrop let the panel take pointer hits, which
            // uGUI pointer handling and the map click guard rely on.
            _panelBorderImage.raycastTarget  = true;

            var backdropGo = new GameObject("InnerBackdrop", typeof(RectTransform));
            backdropGo.transform.SetParent(_panelRoot.transform, false);
            var backdropRect = backdropGo.GetComponent<RectTransform>();
            backdropRect.anchorMin = Vector2.zero;
            backdropRect.anchorMax = Vector2.one;
            backdropRect.offsetMin = new Vector2(2f, 2f);
            backdropRect.offsetMax = new Vector2(-2f, -2f);

            var backdropImage = backdropGo.AddComponent<Image>();
            backdropImage.sprite = _roundedSprite;
            backdropImage.type = Image.Type.Sliced;
            backdropImage.color = PanelBgColor;
            backdropImage.raycastTarget = true;

            // The vertical layout stacks header, divider and scroll viewport. Only the viewport
            // has flexibleHeight, so it takes all leftover height.
            var backdropLayout = backdropGo.AddComponent<VerticalLayoutGroup>();
            backdropLayout.padding = new RectOffset(8, 8, 8, 8);
            backdropLayout.spacing = 6f;
            backdropLayout.childControlWidth = true;
            backdropLayout.childControlHeight = true;
            backdropLayout.childForceExpandWidth = true;
            backdropLayout.childForceExpandHeight = false;

            // Header row: title + focus badge + optional clear + drawer toggle.
            var headerGo = new GameObject("Header", typeof(RectTransform));
            headerGo.transform.SetParent(backdropGo.transform, false);
            var headerLayout = headerGo.AddComponent<LayoutElement>();
            headerLayout.minHeight = 26f;
            headerLayout.preferredHeight = 26f;

            var headerH = headerGo.AddComponent<HorizontalLayoutGroup>();
            headerH.spacing = 5f;
            headerH.childAlignment = TextAnchor.MiddleLeft;
            headerH.childControlWidth = true;
            headerH.childControlHeight = true;
            headerH.childForceExpandWidth = false;
            headerH.childForceExpandHeight = false;

            _headerTitleText = UiComponents.CreateShadowedText(
                headerGo.transform, "Title", _uiFont, 13, GoldColor,
                TextAnchor.MiddleLeft, FontStyle.Bold, HorizontalWrapMode.Overflow);
            // Flexible width lets the title take the free header space and pushes the badge and
            // buttons to the right.
            var titleFlex = _headerTitleText.gameObject.AddComponent<LayoutElement>();
            titleFlex.flexibleWidth = 1f;

            _focusBadgeText = UiComponents.CreateShadowedText(
                headerGo.transform, "FocusBadge", _uiFont, 10, GoldColor,
                TextAnchor.MiddleRight, FontStyle.Bold, HorizontalWrapMode.Overflow);
            _focusBadgeText.text = "[ACTIVE]";
            // The badge stays hidden until ApplyPanelStyle shows it for the expanded, focused
            // state.
            _focusBadgeText.gameObject.SetActive(false);

            _clearButton = UiComponents.CreateActionButton(
                headerGo.transform,
                "ClearAllButton", _uiFont, "Clear", 11, 46f, 22f,
                _roundedSprite,
                DangerBtnNormal, DangerBtnHover, DangerBtnPressed, ActionBtnDisabled, Color.white,
                () =>
                {
                    _logger.Info("[MapPanel] Clear button clicked.");
                    _routeController.Clear();
                });

            _drawerToggleButton = UiComponents.CreateActionButton(
                headerGo.transform,
                "DrawerToggleButton", _uiFont, "»", 13, 24f, 22f,
                _roundedSprite,
                ToggleBtnNormal, ToggleBtnHover, ToggleBtnPressed, ActionBtnDisabled, GoldColor,
                ToggleExpandedFromMouse);
            // Kept so ApplyPanelStyle can flip the arrow glyph to match side and state.
            _drawerToggleLabel = _drawerToggleButton.GetComponentInChildren<Text>();

            // Divider
            var dividerGo = new GameObject("Divider", typeof(RectTransform));
            dividerGo.transform.SetParent(backdropGo.transform, false);
            var dividerLayout = dividerGo.AddComponent<LayoutElement>();
            dividerLayout.minHeight = 1f;
            dividerLayout.preferredHeight = 1f;
            var dividerImage = dividerGo.AddComponent<Image>();
            dividerImage.color = new Color(0.9f, 0.72f, 0.29f, 0.35f);
            dividerImage.raycastTarget = false;

            // Scroll viewport + rows
            var viewportGo = new GameObject("ScrollViewport", typeof(RectTransform));
            viewportGo.transform.SetParent(backdropGo.transform, false);
            var viewportLayout = viewportGo.AddComponent<LayoutElement>();
            viewportLayout.flexibleHeight = 1f;
            viewportLayout.minHeight = 80f;

            var viewportImage = viewportGo.AddComponent<Image>();
            // A near-transparent image gives the viewport a raycast surface, so scroll-wheel and
            // drag events reach the ScrollRect between rows.
            viewportImage.color = new Color(0f, 0f, 0f, 0.01f);
            viewportImage.raycastTarget = true;
            // RectMask2D clips rows that scroll outside the viewport.
            viewportGo.AddComponent<RectMask2D>();

            var contentGo = new GameObject("RowContent", typeof(RectTransform));
            contentGo.transform.SetParent(viewportGo.transform, false);
            _listContentRect = contentGo.GetComponent<RectTransform>();
            // Content is anchored to the top edge with a top pivot, so rows grow downward. The
            // size fitter then sets the height to the rows' preferred total, which the ScrollRect
            // scrolls against.
            _listContentRect.anchorMin = new Vector2(0f, 1f);
            _listContentRect.anchorMax = new Vector2(1f, 1f);
            _listContentRect.pivot = new Vector2(0.5f, 1f);
            _listContentRect.anchoredPosition = Vector2.zero;
            _listContentRect.sizeDelta = Vector2.zero;

            var contentLayout = contentGo.AddComponent<VerticalLayoutGroup>();
            contentLayout.spacing = 4f;
            contentLayout.padding = new RectOffset(0, 0, 2, 2);
            contentLayout.childControlWidth = true;
            contentLayout.childControlHeight = true;
            contentLayout.childForceExpandWidth = true;
            contentLayout.childForceExpandHeight = false;

            var contentFitter = contentGo.AddComponent<ContentSizeFitter>();
            contentFitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            contentFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            _scrollRect = viewportGo.AddComponent<ScrollRect>();
            _scrollRect.content = _listContentRect;
            _scrollRect.viewport = viewportGo.GetComponent<RectTransform>();
            _scrollRect.horizontal = false;
            _scrollRect.vertical = true;
            // Clamped movement stops the list at its ends instead of bouncing past them.
            _scrollRect.movementType = ScrollRect.MovementType.Clamped;
            _scrollRect.scrollSensitivity = 28f;

            _emptyStateText = UiComponents.CreateShadowedText(
                viewportGo.transform, "EmptyStateText", _uiFont, 12,
                new Color(1f, 1f, 1f, 0.65f),
                TextAnchor.MiddleCenter, FontStyle.Italic, HorizontalWrapMode.Wrap);
            // The empty-state text fills the viewport with an 8-unit inset instead of joining the
            // row layout, so it stays centered whatever the list height.
            var emptyRect = _emptyStateText.rectTransform;
            emptyRect.anchorMin = Vector2.zero;
            emptyRect.anchorMax = Vector2.one;
            emptyRect.offsetMin = new Vector2(8f, 8f);
            emptyRect.offsetMax = new Vector2(-8f, -8f);

            // Tips live outside _panelRoot so they stay visible while the route panel is hidden.
            _promptBar = new PromptGuideBar(_canvas.transform, "RavenRoute_MapPromptBar", _uiFont, _roundedSprite, 18f);

            // Everything starts hidden; the same tick's checks of ShowRoutePanel and
            // ShowMapKeyGuides decide what to reveal.
            _panelRoot.SetActive(false);
            _promptBar.SetVisible(false);

            _styleDirty = true;
            _rowsDirty = true;
            _promptsDirty = true;
        }

        private void ApplyPanelStyle(Minimap minimap)
        {
            // The flag is cleared before the null check, so a missing widget does not cause a
            // retry every frame.
            _styleDirty = false;
            if (_panelRect == null || _panelBorderImage == null)
                return;

            // Any value other than "Right", matched ignoring case and surrounding spaces,
            // including null, places the drawer on the left.
            bool panelOnRight = string.Equals(_cfg.PanelSide.Value?.Trim(), "Right", StringComparison.OrdinalIgnoreCase);

            // The scale is clamped to 0.6–1.8, and layout sizes are divided by it so the scaled
            // panel still fits the screen. For example, at 1080 px height and scale 1.0,
            // (1080-140)/1 = 940 is capped to 460; at 720 px and scale 1.5, 580/1.5 ≈ 387.
            float uiScale = Mathf.Clamp(_cfg.PanelScale.Value, 0.6f, 1.8f);
            float panelHeight = Mathf.Clamp((Screen.height - 140f) / uiScale, 240f, PanelMaxHeight);

            float collapsedWidth = DefaultCollapsedWidth;

            // When the map cannot be measured, the collapsed width stays at the default and the
            // canvas keeps its current sort order.
            if (TryMeasureLargeMapScreenBounds(minimap, out float mapLeftX, out float mapRightX, out int mapCanvasOrder))
            {
                if (_canvas != null)
                {
                    // Keeps the drawer at least 50 above the map's canvas and never below 500. For
                    // example, map order 10 gives max(500, 60) = 500, and map order 480 gives 530.
                    int overlaySortOrder = Mathf.Max(500, mapCanvasOrder + 50);
                    if (_canvas.sortingOrder != overlaySortOrder)
                        _canvas.sortingOrder = overlaySortOrder;
                }

                // The gutter is the screen space between the chosen edge and the map image, in
                // screen pixels.
                float gutterWidthPixels = panelOnRight
                    ? (Screen.width - mapRightX)
                    : mapLeftX;

                // Removes 20 px of breathing room, converts to canvas units and clamps. For
                // example, a 250 px gutter at scale 1 gives 230, capped to 172; a 150 px gutter
                // gives 130, raised to 136.
                collapsedWidth = Mathf.Clamp((gutterWidthPixels - 20f) / uiScale, MinCollapsedWidth, DefaultCollapsedWidth);

                if (!_loggedLayoutMetrics)
                {
                    _loggedLayoutMetrics = true;
                    _logger.Debug($"[MapPanel] Drawer layout | Screen={Screen.width}x{Screen.height} | MapX=({mapLeftX:F0}..{mapRightX:F0}) | Gutter={gutterWidthPixels:F0}px | CollapsedW={collapsedWidth:F0}px | ExpandedW={ExpandedWidth:F0}px | MapOrder={mapCanvasOrder} | DrawerOrder={_canvas?.sortingOrder}");
                }
            }

            float width = _isExpanded ? ExpandedWidth : collapsedWidth;

            // Side rail: vertically centered, anchored to the chosen screen edge.
            _panelRect.sizeDelta = new Vector2(width, panelHeight);

            if (panelOnRight)
            {
                _panelRect.anchorMin = new Vector2(1f, 0.5f);
                _panelRect.anchorMax = new Vector2(1f, 0.5f);
                _panelRect.pivot     = new Vector2(1f, 0.5f);
                // The pivot sits on the screen edge, so the x offset pulls the panel inward by
                // EdgeMargin. The same value added to y nudges it slightly above vertical center.
                _panelRect.anchoredPosition = new Vector2(-EdgeMargin, EdgeMargin);
            }
            else
            {
                _panelRect.anchorMin = new Vector2(0f, 0.5f);
                _panelRect.anchorMax = new Vector2(0f, 0.5f);
                _panelRect.pivot     = new Vector2(0f, 0.5f);
                _panelRect.anchoredPosition = new Vector2(EdgeMargin, EdgeMargin);
            }

            _panelRect.localScale = new Vector3(uiScale, uiScale, 1f);
            // The prompt bar is scaled with the panel, though it sits outside the panel hierarchy.
            _promptBar?.SetScale(uiScale);

            _panelBorderImage.color = _isFocused ? BorderFocusedColor : BorderUnfocusedColor;

            if (_focusBadgeText != null)
                _focusBadgeText.gameObject.SetActive(_isExpanded && _isFocused);

            if (_clearButton != null)
                _clearButton.gameObject.SetActive(_isExpanded);

            if (_drawerToggleLabel != null)
            {
                // The arrow points in the direction the drawer will move when clicked, so its
                // glyph depends on both the side and the expanded state.
                if (panelOnRight)
                    _drawerToggleLabel.text = _isExpanded ? "»" : "«";
                else
                    _drawerToggleLabel.text = _isExpanded ? "«" : "»";
            }
        }

        private bool TryMeasureLargeMapScreenBounds(Minimap minimap, out float mapLeftX, out float mapRightX, out int mapCanvasOrder)
        {
            // The outputs default to the whole screen width and order 0, and the method returns
            // false, whenever the map image cannot be read.
            mapLeftX = 0f;
            mapRightX = Screen.width;
            mapCanvasOrder = 0;

            if (!_mapImageProbed)
            {
                _mapImageProbed = true;
                _mapImageLargeField = AccessTools.Field(typeof(Minimap), "m_mapImageLarge");
            }

            object mapImageObj = _mapImageLargeField?.GetValue(minimap);
            // The pattern match rejects a null value or a non-RawImage value. The explicit null
            // test also catches a destroyed Unity object, which the type check alone would accept.
            if (!(mapImageObj is RawImage largeMap) || largeMap == null)
                return false;

            Canvas mapCanvas = largeMap.canvas;
            // A canvas with overrideSorting uses its own order; otherwise the root canvas's order
            // decides draw order.
            if (mapCanvas != null)
                mapCanvasOrder = mapCanvas.overrideSorting ? mapCanvas.sortingOrder : mapCanvas.rootCanvas.sortingOrder;

            // Overlay canvases need a null camera for WorldToScreenPoint; camera or world-space
            // canvases need their worldCamera.
            Camera cam = mapCanvas != null && mapCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? mapCanvas.worldCamera
                : null;

            largeMap.rectTransform.GetWorldCorners(_mapWorldCorners);
            // Unity's GetWorldCorners order is bottom-left, top-left, top-right, bottom-right, so
            // indexes 0 and 2 give the left and right screen x of the map.
            Vector2 bottomLeftScreen = RectTransformUtility.WorldToScreenPoint(cam, _mapWorldCorners[0]);
            Vector2 topRightScreen = RectTransformUtility.WorldToScreenPoint(cam, _mapWorldCorners[2]);

            mapLeftX = bottomLeftScreen.x;
            mapRightX = topRightScreen.x;
            // A non-positive width, such as a collapsed or not-yet-laid-out image, counts as a
            // failed measurement.
            return mapRightX > mapLeftX;
        }

        // =====================================================================
        // Row rendering
        // =====================================================================

        private void RebuildRows()
        {
            // Cleared first, so an early return because widgets are missing does not retry every
            // frame.
            _rowsDirty = false;

            if (_listContentRect == null || _headerTitleText == null || _clearButton == null || _emptyStateText == null)
                return;

            // Rows are destroyed and recreated on every rebuild rather than updated in place, so
            // per-row state lives only in the selection fields and RowView.
            ClearRowObjects();

            IReadOnlyList<Waypoint> queue = _routeController.Queue;
            int count = queue.Count;
            ClampSelectedIndex();

            // The header count is set before the empty check, so it reads 0 after the route is
            // cleared.
            _headerTitleText.text = _isExpanded ? $"RAVENROUTE ({count})" : $"ROUTES ({count})";
            _clearButton.interactable = count > 0;

            bool isEmpty = count == 0;
            _emptyStateText.gameObject.SetActive(isEmpty);
            if (isEmpty)
            {
                // The add hint follows the input mode recorded at the last tick; with no bound
                // hint, the expanded text omits the instruction line.
                string hint = _cfg.AddWaypointBinding.GetFriendlyHint(_lastGamepadActive);
                _emptyStateText.text = _isExpanded
                    ? (string.IsNullOrEmpty(hint)
                        ? "No waypoints queued."
                        : $"No waypoints queued.\nPress [{hint}] on the map to add stops.")
                    : "No stops";
                return;
            }

            // Names are cut to 18 characters when expanded and 13 when collapsed (see
            // TruncateLabel).
            int truncateCharBudget = _isExpanded ? 18 : 13;

            for (int i = 0; i < count; i++)
            {
                // A copy per iteration, because C# for-loop variables are shared across
                // iterations; capturing i directly would give every lambda the final value.
                int rowIndex = i;
                var wp = queue[i];
                bool isActive = i == 0;
                // Selection is drawn only while focused, so mouse-only use shows plain alternating
                // rows.
                bool isSelected = _isFocused && i == _selectedIndex;

                // Row root
                var rowGo = new GameObject($"WaypointRow_{i}", typeof(RectTransform));
                rowGo.transform.SetParent(_listContentRect, false);
                var rowLayout = rowGo.AddComponent<LayoutElement>();
                rowLayout.minHeight = _isExpanded ? 30f : 26f;
                rowLayout.preferredHeight = _isExpanded ? 30f : 26f;

                var rowBg = rowGo.AddComponent<Image>();
                rowBg.sprite = _roundedSprite;
                rowBg.type = Image.Type.Sliced;
                rowBg.color = Color.white;
                rowBg.raycastTarget = true;

                var rowButton = rowGo.AddComponent<Button>();
                rowButton.targetGraphic = rowBg;
                // Navigation is disabled so uGUI's own arrow-key and stick navigation does not
                // move between rows while PollFocusedPanelControls handles selection.
                rowButton.navigation = new UnityEngine.UI.Navigation { mode = UnityEngine.UI.Navigation.Mode.None };
                Color rowNormal = isSelected
                    ? RowSelectedColor
                    : ((i % 2 == 0) ? RowEvenColor : RowOddColor);
                var rowColors = rowButton.colors;
                rowColors.normalColor = rowNormal;
                rowColors.highlightedColor = isSelected ? RowSelectedColor : RowHoverColor;
                rowColors.pressedColor = RowSelectedColor;
                rowColors.selectedColor = RowSelectedColor;
                rowColors.fadeDuration = 0.05f;
                rowButton.colors = rowColors;
                rowButton.onClick.AddListener(() => OnRowClicked(rowIndex));

                var rowH = rowGo.AddComponent<HorizontalLayoutGroup>();
                rowH.padding = new RectOffset(6, 5, 2, 2);
                rowH.spacing = 4f;
                rowH.childAlignment = TextAnchor.MiddleLeft;
                rowH.childControlWidth = true;
                rowH.childControlHeight = true;
                rowH.childForceExpandWidth = false;
                rowH.childForceExpandHeight = false;

                // Index
                Color indexColor = wp.IsGrave ? GraveColor : (isActive ? GoldColor : new Color(1f, 1f, 1f, 0.70f));
                var indexText = UiComponents.CreateShadowedText(rowGo.transform, "Index", _uiFont, 11, indexColor,
                    TextAnchor.MiddleCenter, FontStyle.Bold, HorizontalWrapMode.Overflow);
                // The first stop shows an arrow glyph instead of its number; later stops show
                // their 1-based position, such as "2.".
                indexText.text = isActive ? "▸" : $"{i + 1}.";
                var indexLayout = indexText.gameObject.AddComponent<LayoutElement>();
                indexLayout.minWidth = 18f;
                indexLayout.preferredWidth = 18f;

                // Name
                Color nameColor = wp.IsGrave ? GraveColor : (isActive ? GoldColor : Color.white);
                var nameText = UiComponents.CreateShadowedText(rowGo.transform, "Name", _uiFont, 12, nameColor,
                    TextAnchor.MiddleLeft, isActive ? FontStyle.Bold : FontStyle.Normal, HorizontalWrapMode.Wrap);
                nameText.text = TruncateLabel(wp.DisplayName, truncateCharBudget);
                var nameLayout = nameText.gameObject.AddComponent<LayoutElement>();
                nameLayout.flexibleWidth = 1f;
                nameLayout.minWidth = 52f;

                // Expanded row: live distance + inline list editing controls (collapsed drawer is a read-only rail)
                Text distanceText = null;
                if (_isExpanded)
                {
                    distanceText = UiComponents.CreateShadowedText(rowGo.transform, "Distance", _uiFont, 11,
                        new Color(0.88f, 0.88f, 0.88f, 0.90f),
                        TextAnchor.MiddleRight, FontStyle.Normal, HorizontalWrapMode.Overflow);
                    distanceText.text = "--m";
                    var distLayout = distanceText.gameObject.AddComponent<LayoutElement>();
                    distLayout.minWidth = 42f;
                    distLayout.preferredWidth = 42f;

                    Button btnUp = UiComponents.CreateActionButton(rowGo.transform,
                        "MoveUp", _uiFont, "▲", 9, 20f, 20f, _roundedSprite,
                        ActionBtnNormal, ActionBtnHover, ActionBtnPressed, ActionBtnDisabled, Color.white,
                        () =>
                        {
                            // The selection follows the moved stop, clamped at 0; the route event
                            // then marks rows dirty for the redraw.
                            if (_routeController.MoveUp(rowIndex))
                                _selectedIndex = Mathf.Max(0, rowIndex - 1);
                        });
                    // The first row's up button and the last row's down button are disabled,
                    // because those moves are impossible.
                    btnUp.interactable = (i > 0);

                    Button btnDown = UiComponents.CreateActionButton(rowGo.transform,
                        "MoveDown", _uiFont, "▼", 9, 20f, 20f, _roundedSprite,
                        ActionBtnNormal, ActionBtnHover, ActionBtnPressed, ActionBtnDisabled, Color.white,
                        () =>
                        {
                            if (_routeController.MoveDown(rowIndex))
                                _selectedIndex = Mathf.Min(_routeController.Count - 1, rowIndex + 1);
                        });
                    btnDown.interactable = (i < count - 1);

                    UiComponents.CreateActionButton(rowGo.transform,
                        "Delete", _uiFont, "X", 10, 20f, 20f, _roundedSprite,
                        DangerBtnNormal, DangerBtnHover, DangerBtnPressed, ActionBtnDisabled, Color.white,
                        () =>
                        {
                            _logger.Debug($"[MapPanel] Row X clicked for stop #{rowIndex}.");
                            _routeController.RemoveAt(rowIndex);
                        });
                }

                // The list index of each RowView matches its queue index, which
                // UpdateLiveDistances relies on.
                _rowViews.Add(new RowView
                {
                    Root = rowGo,
                    DistanceText = distanceText
                });
            }

            // Fills real distances right away, so new rows do not show the "--m" placeholder for a
            // frame.
            if (_isExpanded)
                UpdateLiveDistances();
        }

        private void OnRowClicked(int rowIndex)
        {
            // Unscaled time keeps the double-click window the same whatever the game's time scale.
            float now = Time.unscaledTime;
            bool isDoubleClick =
                rowIndex == _lastClickedRow &&
                (now - _lastRowClickTime) <= DoubleClickWindowSeconds;

            // The click is recorded before the branch, so a third quick click on the same row
            // counts as another double-click.
            _lastClickedRow = rowIndex;
            _lastRowClickTime = now;

            // Double-clicking the first stop does nothing beyond selecting it, since it is already
            // active.
            if (isDoubleClick && rowIndex > 0)
            {
                _logger.Debug($"[MapPanel] Row #{rowIndex} double-clicked -> JumpTo active target.");
                _routeController.JumpTo(rowIndex);
                // The rows are not marked dirty here; the redraw relies on JumpTo raising
                // RouteChanged.
                _selectedIndex = 0;
                return;
            }

            _selectedIndex = rowIndex;
            _rowsDirty = true;
        }

        private void UpdateLiveDistances()
        {
            Player local = Player.m_localPlayer;
            if (local == null) return;

            Vector3 playerPos = local.transform.position;
            IReadOnlyList<Waypoint> queue = _routeController.Queue;
            // Stops at the shorter of the queue and the row list, so a queue change not yet
            // rebuilt cannot index past either list.
            int limit = Mathf.Min(queue.Count, _rowViews.Count);
            for (int i = 0; i < limit; i++)
            {
                RowView row = _rowViews[i];
                if (row.DistanceText == null)
                    continue; // drawer collapsed — no per-row distance column
                int meters = Mathf.RoundToInt(queue[i].HorizontalDistanceTo(playerPos));
                // LastDistMeters starts at int.MinValue, so the first pass always writes the text.
                // After that the text is set only when the rounded meters change.
                if (meters != row.LastDistMeters)
                {
                    row.LastDistMeters = meters;
                    row.DistanceText.text = $"{meters}m";
                }
            }
        }

        private void RebuildPromptBar()
        {
            _promptsDirty = false;
            if (_promptBar == null)
                return;

            // When unfocused, the bar shows how to add a waypoint and, if the panel is enabled,
            // how to open the drawer. When focused, it shows the drawer's editing controls.
            var entries = new List<PromptGuideEntry>(6);
            bool gamepadActive = _lastGamepadActive;

            if (!_isFocused)
            {
                string addHint = _cfg.AddWaypointBinding.GetFriendlyHint(gamepadActive);
                if (!string.IsNullOrEmpty(addHint))
                    entries.Add(new PromptGuideEntry(addHint, "Add Waypoint"));

                if (_cfg.ShowRoutePanel.Value)
                {
                    InputChord focusChord = gamepadActive
                        ? _cfg.FocusPanelBinding.GamepadChord
                        : _cfg.FocusPanelBinding.KeyboardMouseChord;
                    // The focus prompt reads the chord for the current input mode directly and is
                    // skipped when that chord is unbound.
                    if (focusChord.IsBound)
                        entries.Add(new PromptGuideEntry(focusChord.FormatFriendly(), "Route Drawer"));
                }
            }
            else
            {
                string upHint = _cfg.NavigateUpBinding.GetFriendlyHint(gamepadActive);
                string downHint = _cfg.NavigateDownBinding.GetFriendlyHint(gamepadActive);
                if (!string.IsNullOrEmpty(upHint) || !string.IsNullOrEmpty(downHint))
                    entries.Add(new PromptGuideEntry(($"{upHint}/{downHint}").Trim('/'), "Select"));

                string jumpHint = _cfg.JumpToStopBinding.GetFriendlyHint(gamepadActive);
                if (!string.IsNullOrEmpty(jumpHint))
                    entries.Add(new PromptGuideEntry(jumpHint, "Set Active"));

                string moveUpHint = _cfg.MoveUpBinding.GetFriendlyHint(gamepadActive);
                string moveDownHint = _cfg.MoveDownBinding.GetFriendlyHint(gamepadActive);
                if (!string.IsNullOrEmpty(moveUpHint) || !string.IsNullOrEmpty(moveDownHint))
                    entries.Add(new PromptGuideEntry(($"{moveUpHint}/{moveDownHint}").Trim('/'), "Reorder"));

                string removeHint = _cfg.RemoveStopBinding.GetFriendlyHint(gamepadActive);
                if (!string.IsNullOrEmpty(removeHint))
                    entries.Add(new PromptGuideEntry(removeHint, "Remove"));

                string clearHint = _cfg.ClearRouteBinding.GetFriendlyHint(gamepadActive);
                if (!string.IsNullOrEmpty(clearHint))
                    entries.Add(new PromptGuideEntry(clearHint, "Clear"));
            }

            // Always replaces the whole entry list, even when it is empty.
            _promptBar.SetEntries(entries);
        }

        private void ScrollSelectedRowIntoView()
        {
            // With zero or one stop there is nothing to scroll, and Count-1 would be zero in the
            // division below.
            if (_scrollRect == null || _routeController.Count <= 1)
                return;

            // ScrollRect's normalized value is 1 at the top, so the index is inverted. For
            // example, with 5 stops, index 2 gives 1 - 2/4 = 0.5, and index 0 gives 1.
            float normalized = 1f - ((float)_selectedIndex / (_routeController.Count - 1));
            _scrollRect.verticalNormalizedPosition = Mathf.Clamp01(normalized);
        }

        private void ClampSelectedIndex()
        {
            int count = _routeController.Count;
            // An empty queue resets the selection to 0, so the first stop added later is selected.
            if (count <= 0)
            {
                _selectedIndex = 0;
                return;
            }

            if (_selectedIndex >= count)
                _selectedIndex = count - 1;
            else if (_selectedIndex < 0)
                _selectedIndex = 0;
        }

        private void ClearRowObjects()
        {
            for (int i = 0; i < _rowViews.Count; i++)
            {
                // Roots already destroyed elsewhere, which Unity reports as null, are skipped. The
                // list is always emptied.
                if (_rowViews[i].Root != null)
                    UnityEngine.Object.Destroy(_rowViews[i].Root);
            }
            _rowViews.Clear();
        }

        // ---------------------------------------------------------------------
        // Static helpers
        // ---------------------------------------------------------------------

        private static string TruncateLabel(string text, int maxChars)
        {
            // Keeps the result at exactly maxChars by replacing the last kept character with an
            // ellipsis. For example, a 20-character name with budget 13 becomes its first 12
            // characters plus "…".
            if (text.Length <= maxChars) return text;
            return text.Substring(0, maxChars - 1) + "…";
        }

        private static bool IsTextEntryActive()
        {
            // Any open text input, console or chat dialog counts as text entry and pauses panel
            // polling.
            if (Minimap.InTextInput() || Console.IsVisible())
                return true;
            return Chat.instance != null && Chat.instance.IsChatDialogWindowVisible();
        }

        private void OnRouteChanged()
        {
            // Clamped right away so the field is valid before the next rebuild; for example, after
            // Clear the selection drops to 0.
            ClampSelectedIndex();
            _rowsDirty = true;
        }

        private void SubscribeListeners()
        {
            // All four entries share one handler that marks style and prompts dirty. A
            // ShowRoutePanel change also triggers the show or hide logic on the next tick.
            WatchConfig(_cfg.ShowRoutePanel);
            WatchConfig(_cfg.ShowMapKeyGuides);
            WatchConfig(_cfg.PanelSide);
            WatchConfig(_cfg.PanelScale);

            for (int i = 0; i < _allBindings.Length; i++)
                _allBindings[i].BindingChanged += OnBindingChanged;
        }

        private void WatchConfig<T>(ConfigEntry<T> entry)
        {
            // The handler instance and its entry are stored together so Dispose can remove exactly
            // this delegate.
            var h = new EventHandler(OnStyleConfigChanged);
            entry.SettingChanged += h;
            _watchedConfigs.Add((entry, h));
        }

        private void OnStyleConfigChanged(object sender, EventArgs e)
        {
            _styleDirty = true;
            _promptsDirty = true;
        }

        /// <summary>
        /// Rows are also marked dirty because the empty-state text embeds the add-waypoint hint.
        /// </summary>
        private void OnBindingChanged()
        {
            _promptsDirty = true;
            _rowsDirty = true;
        }

        // =====================================================================
        // Disposal
        // =====================================================================

        public void Dispose()
        {
            // Repeated calls are ignored once disposal has finished.
            if (_disposed) return;

            _routeController.RouteChanged -= OnRouteChanged;

            for (int i = 0; i < _watchedConfigs.Count; i++)
            {
                var (entry, handler) = _watchedConfigs[i];
                // SettingChanged is reached through the typed ConfigEntry, so each stored base
                // entry is matched back to a bool, float or string entry before its handler is
                // removed.
                switch (entry)
                {
                    case ConfigEntry<bool>   b: b.SettingChanged -= handler; break;
                    case ConfigEntry<float>  f: f.SettingChanged -= handler; break;
                    case ConfigEntry<string> s: s.SettingChanged -= handler; break;
                }
            }
            _watchedConfigs.Clear();

            for (int i = 0; i < _allBindings.Length; i++)
                _allBindings[i].BindingChanged -= OnBindingChanged;

            ClearRowObjects();

            // Destroying the canvas GameObject also destroys the panel widgets under it; the
            // generated sprite and texture are separate objects and are destroyed next.
            if (_canvas != null)
            {
                UnityEngine.Object.Destroy(_canvas.gameObject);
                _canvas = null;
            }
            if (_roundedSprite != null)
            {
                UnityEngine.Object.Destroy(_roundedSprite);
                _roundedSprite = null;
            }
            if (_roundedTex != null)
            {
                UnityEngine.Object.Destroy(_roundedTex);
                _roundedTex = null;
            }

            _disposed = true;
        }

        /// <summary>
        /// Per-row state the rebuild keeps between frames: the root to destroy, the optional
        /// distance label (null when collapsed), and the last drawn meters used to skip unchanged
        /// text writes.
        /// </summary>
        private sealed class RowView
        {
            public GameObject Root;
            public Text       DistanceText;
            public int        LastDistMeters = int.MinValue;
        }
    }
}
