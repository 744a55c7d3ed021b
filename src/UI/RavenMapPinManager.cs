/*
 * Keeps minimap pins in step with the route queue. The RouteChanged event only sets a dirty flag,
 * and Tick rebuilds pins on the first call that finds Minimap.instance present. A rebuild removes
 * every pin this instance added, then adds one numbered pin per queued waypoint, using one of
 * three sprites: graves, the head of the queue, and the rest. The sprites are drawn once at
 * runtime from a Braille-character grid, which is unpacked into pixels, cut free of its
 * background, centred in a 64x64 texture and outlined. Dispose unhooks the event, removes the pins
 * and destroys the generated assets.
 */
using RavenRoute.Navigation;
using ValheimModShared;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RavenRoute.UI
{
    /// <summary>
    /// Renders the route queue as procedurally drawn raven pins on the world minimap, marking the active target,
    /// queued waypoints and graves. Managed pins are tracked so patches can recognise and protect them.
    /// </summary>
    public sealed class RavenMapPinManager : IDisposable
    {
        private readonly RouteController _routeController;
        private readonly DiagnosticLogger _logger;

        // Textures and sprites for our automated navigation node pins
        private Texture2D? _activeTex;
        /// <summary>
        /// The textures are kept alongside their sprites so Dispose can destroy both; each sprite
        /// is built over the texture stored next to it.
        /// </summary>
        private Texture2D? _queuedTex;
        private Texture2D? _graveTex;
        private Sprite? _activeSprite;
        private Sprite? _queuedSprite;
        private Sprite? _graveSprite;

        // Global tracking collection for Harmony to identify protected raven pins
        private static readonly HashSet<Minimap.PinData> ManagedPins = new HashSet<Minimap.PinData>();

        // Local collection of our active navigational map pins
        private readonly List<Minimap.PinData> _activePins = new List<Minimap.PinData>();

        /// <summary>
        /// Once set, Tick does nothing and further Dispose calls return at once.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Starts true so the first Tick that sees a minimap builds pins without waiting for a
        /// RouteChanged event.
        /// </summary>
        private bool _dirty = true;

        /// <summary>
        /// The event subscription holds a reference to this instance until Dispose removes it.
        /// </summary>
        public RavenMapPinManager(RouteController routeController, DiagnosticLogger logger)
        {
            _routeController = routeController;
            _logger = logger;

            // Listen for navigational route updates
            _routeController.RouteChanged += OnRouteChanged;
        }

        // =====================================================================
        // HARMONY PATCH HELPERS
        // =====================================================================
        public static bool IsManagedPin(Minimap.PinData pin)
        {
            // The set is static, so this answers for pins added by any RavenMapPinManager
            // instance, not only one.
            return ManagedPins.Contains(pin);
        }

        // =====================================================================
        // UPDATE LOOP
        // =====================================================================
        public void Tick()
        {
            if (_disposed || !_dirty)
            {
                return;
            }

            // With no minimap yet, _dirty stays true, so the rebuild is retried on every later
            // Tick until the minimap exists.
            Minimap minimap = Minimap.instance;
            if (minimap == null)
            {
                return;
            }

            // Cleared before the rebuild, so if the sprites cannot be made the manager does not
            // retry on each frame; it waits for the next route change.
            _dirty = false;
            RebuildPins(minimap);
        }

        public void ClearAllPins()
        {
            Minimap minimap = Minimap.instance;
            for (int i = 0; i < _activePins.Count; i++)
            {
                Minimap.PinData pin = _activePins[i];
                // The pin leaves the shared set first, so it is no longer reported as managed even
                // when the minimap is gone or RemovePin throws.
                ManagedPins.Remove(pin);
                if (minimap != null)
                {
                    try
                    {
                        minimap.RemovePin(pin);
                    }
                    catch
                    {
                        // Ignore errors during cleanup
                    }
                }
            }
            // The local list is emptied whether or not each removal succeeded, so a rebuild never
            // tries to remove the same pin twice.
            _activePins.Clear();
            MapFocusInputPatch.RefreshMinimapPins(minimap);
        }

        private void RebuildPins(Minimap minimap)
        {
            // Every rebuild starts from zero: all previous pins go, even ones whose waypoint is
            // unchanged.
            ClearAllPins();
            // Sprites are drawn on the first rebuild only; later calls return at once.
            EnsureRavenSprites();

            // If any of the three sprites is missing, the map is left with no raven pins until the
            // next rebuild.
            if (_activeSprite == null || _queuedSprite == null || _graveSprite == null)
            {
                return;
            }

            IReadOnlyList<Waypoint> queue = _routeController.Queue;

            for (int i = 0; i < queue.Count; i++)
            {
                Waypoint wp = queue[i];
                // Labels count from 1, so the waypoint at index 0 shows as "1. Name".
                string pinLabel = $"{i + 1}. {wp.DisplayName}";
                // Waypoints carry only X and Z; height is set to 0 for the map position.
                Vector3 pos = new Vector3(wp.X, 0f, wp.Z);

                Minimap.PinData pinData = minimap.AddPin(pos, Minimap.PinType.Icon3, pinLabel, false, false, 0L, default(Splatform.PlatformUserID));
                // Grave waypoints take the grave sprite at any position; otherwise index 0 takes
                // the active sprite and the rest the queued one. Example: queue [A, grave B, C]
                // gives active, grave, queued; if the head is a grave, no active sprite is shown.
                pinData.m_icon = wp.IsGrave ? _graveSprite : (i == 0 ? _activeSprite : _queuedSprite);
                pinData.m_animate = false;

                _activePins.Add(pinData);
                // Added to both lists: the local one drives this instance's cleanup, the static
                // one drives IsManagedPin.
                ManagedPins.Add(pinData);
            }

            MapFocusInputPatch.RefreshMinimapPins(minimap);
            _logger.Debug($"[MapPins] Synced {_activePins.Count} raven map pin(s).");
        }

        private void EnsureRavenSprites()
        {
            // The three sprites are created together, so checking one is enough.
            if (_activeSprite != null)
            {
                return;
            }

            Color32 darkOutline = new Color32(18, 15, 13, 255);

            // 1. Active Raven (Golden Amber Fill, high-visibility active target)
            (Texture2D tex, Sprite sprite) activeAsset = CreateBrailleRavenSprite(new Color32(247, 208, 96, 255), darkOutline);
            _activeTex = activeAsset.tex;
            _activeSprite = activeAsset.sprite;

            // 2. Queued Raven (Cream Fill)
            (Texture2D tex, Sprite sprite) queuedAsset = CreateBrailleRavenSprite(new Color32(245, 242, 235, 255), darkOutline);
            _queuedTex = queuedAsset.tex;
            _queuedSprite = queuedAsset.sprite;

            // 3. Grave Marker (Coral Red Fill)
            (Texture2D tex, Sprite sprite) graveAsset = CreateBrailleRavenSprite(new Color32(255, 107, 87, 255), darkOutline);
            _graveTex = graveAsset.tex;
            _graveSprite = graveAsset.sprite;
        }

        /// <summary>
        /// Turns BrailleSilhouette into a 64x64 RGBA texture and a centred sprite, drawing unset
        /// dots in the fill colour and set dots enclosed by them in the outline colour, plus a
        /// two-pixel outline around the fill.
        /// </summary>
        private static (Texture2D tex, Sprite sprite) CreateBrailleRavenSprite(Color32 fill, Color32 outline)
        {
            int unitRows = BrailleSilhouette.Length;
            int maxUnitColumns = 0;
            for (int r = 0; r < unitRows; r++)
            {
                if (BrailleSilhouette[r].Length > maxUnitColumns)
                {
                    maxUnitColumns = BrailleSilhouette[r].Length;
                }
            }

            // Each Braille character is a 2x4 dot cell, rasterised as 2 pixels wide and 4 pixels high.
            int srcW = maxUnitColumns * 2;
            // A grid of R rows and C columns of characters gives a 2C by 4R dot image; for example
            // 10 rows of 20 characters give 40 by 40 pixels.
            int srcH = unitRows * 4;

            bool[] dotSet = new bool[srcW * srcH];

            // Extract bits from unit Braille characters directly (characters outside the Braille block count as all dots set)
            for (int ur = 0; ur < unitRows; ur++)
            {
                string row = BrailleSilhouette[ur];
                for (int uc = 0; uc < maxUnitColumns; uc++)
                {
                    // Cells past the end of a shorter row, and characters outside the Braille
                    // block U+2800 to U+28FF, count as all eight dots set, so they join the
                    // background.
                    int mask = 0xFF;
                    if (uc < row.Length)
                    {
                        char chr = row[uc];
                        if (chr >= 0x2800 && chr <= 0x28FF)
                        {
                            // Within the block the low byte of the code point is the dot mask, per
                            // Unicode's Braille layout.
                            mask = chr - 0x2800;
                        }
                    }

                    int px = uc * 2;
                    int py = ur * 4;

                    // Convert vertical Braille subgrid (4 dots) -> 4 rows, 2 horizontal columns
                    dotSet[py * srcW + px] = (mask & 0x01) != 0;       // Row 0
                    dotSet[(py + 1) * srcW + px] = (mask & 0x02) != 0; // Row 1
                    dotSet[(py + 2) * srcW + px] = (mask & 0x04) != 0; // Row 2
                    dotSet[(py + 3) * srcW + px] = (mask & 0x40) != 0; // Row 3

                    dotSet[py * srcW + px + 1] = (mask & 0x08) != 0;       // Row 0
                    dotSet[(py + 1) * srcW + px + 1] = (mask & 0x10) != 0; // Row 1
                    dotSet[(py + 2) * srcW + px + 1] = (mask & 0x20) != 0; // Row 2
                    dotSet[(py + 3) * srcW + px + 1] = (mask & 0x80) != 0; // Row 3
                }
            }

            // Background Flood-Fill from borders through set dots to isolate the silhouette
            bool[] isBackground = new bool[srcW * srcH];
            // Each index is queued at most once because isBackground is set before enqueuing, so a
            // queue the size of the image cannot overflow.
            int[] queue = new int[srcW * srcH];
            int head = 0;
            int tail = 0;

            void TrySeed(int x, int y)
            {
                int idx = y * srcW + x;
                // Only set dots can be background; the fill spreads through set dots touching the
                // border and stops at unset ones.
                if (dotSet[idx] && !isBackground[idx])
                {
                    isBackground[idx] = true;
                    queue[tail++] = idx;
                }
            }

            // Seeds every border pixel that is a set dot; corners are tried twice, which the
            // isBackground check makes harmless.
            for (int x = 0; x < srcW; x++)
            {
                TrySeed(x, 0);
                TrySeed(x, srcH - 1);
            }
            for (int y = 0; y < srcH; y++)
            {
                TrySeed(0, y);
                TrySeed(srcW - 1, y);
            }

            // Breadth-first spread through the four direct neighbours; set dots cut off from the
            // border stay non-background and later become outline pixels inside the shape.
            while (head < tail)
            {
                int idx = queue[head++];
                int x = idx % srcW;
                int y = idx / srcW;

                if (x > 0) TrySeed(x - 1, y);
                if (x < srcW - 1) TrySeed(x + 1, y);
                if (y > 0) TrySeed(x, y - 1);
                if (y < srcH - 1) TrySeed(x, y + 1);
            }

            // Content Bounding Box Tightening
            int minX = srcW, maxX = -1, minY = srcH, maxY = -1;
            for (int y = 0; y < srcH; y++)
            {
                for (int x = 0; x < srcW; x++)
                {
                    // The box covers every non-background pixel, both unset dots and enclosed set
                    // dots.
                    if (!isBackground[y * srcW + x]) // Flood-filled background excluded
                    {
                        if (x < minX) minX = x;
                        if (x > maxX) maxX = x;
                        if (y < minY) minY = y;
                        if (y > maxY) maxY = y;
                    }
                }
            }

            // If nothing is left, min stays above max, the size falls back to 1, and the raster
            // loop below never runs, giving a fully transparent texture.
            int contentWidth = (maxX >= minX) ? (maxX - minX + 1) : 1;
            int contentHeight = (maxY >= minY) ? (maxY - minY + 1) : 1;

            int textureWidth = 64;
            int textureHeight = 64;

            // Center the content inside the texture without scaling
            int paddedOffsetX = (textureWidth - contentWidth) / 2 - minX;
            // Example: content 40 pixels wide starting at x = 6 gives (64 - 40) / 2 - 6 = 6, so
            // source x 6 lands at 12 and the content spans 12 to 51; content wider than 64 is
            // clipped by the bounds checks below.
            int paddedOffsetY = (textureHeight - contentHeight) / 2 - minY;

            byte[] rasterPixels = new byte[textureWidth * textureHeight];

            // Raster silhouette into final 64x64 pixel grid (1 = fill, 2 = outline)
            for (int y = minY; y <= maxY; y++)
            {
                int targetY = y + paddedOffsetY;
                if (targetY < 0 || targetY >= textureHeight)
                {
                    continue;
                }

                for (int x = minX; x <= maxX; x++)
                {
                    int targetX = x + paddedOffsetX;
                    if (targetX < 0 || targetX >= textureWidth)
                    {
                        continue;
                    }

                    int idx = y * srcW + x;
                    if (!isBackground[idx])
                    {
                        // Enclosed set dots become outline (2) and unset dots fill (1).
                        rasterPixels[targetY * textureWidth + targetX] = dotSet[idx] ? (byte)2 : (byte)1;
                    }
                }
            }

            // Discrete Solid Border Dilation (radius 2)
            for (int y = 0; y < textureHeight; y++)
            {
                // Every empty pixel within Euclidean distance 2 of a fill pixel becomes outline:
                // dx*dx + dy*dy <= 4 allows offsets such as (2, 0) but not (2, 1). Only fill
                // pixels (1) are tested, so outline written in this pass does not spread further
                // even though the array is changed in place.
                for (int x = 0; x < textureWidth; x++)
                {
                    int idx = y * textureWidth + x;
                    if (rasterPixels[idx] == 0)
                    {
                        bool foundNeighbor = false;
                        for (int dy = -2; dy <= 2 && !foundNeighbor; dy++)
                        {
                            int ny = y + dy;
                            if (ny < 0 || ny >= textureHeight) continue;

                            for (int dx = -2; dx <= 2; dx++)
                            {
                                if (dx * dx + dy * dy > 4) continue;

                                int nx = x + dx;
                                if (nx < 0 || nx >= textureWidth) continue;

                                if (rasterPixels[ny * textureWidth + nx] == 1)
                                {
                                    foundNeighbor = true;
                                    // The break leaves the dx loop; the !foundNeighbor test then
                                    // ends the dy loop.
                                    break;
                                }
                            }
                        }

                        if (foundNeighbor)
                        {
                            rasterPixels[idx] = 2;
                        }
                    }
                }
            }

            // Generate Unity Texture
            Texture2D tex = new Texture2D(textureWidth, textureHeight, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };

            Color32[] unityPixels = new Color32[textureWidth * textureHeight];
            Color32 transparent = new Color32(0, 0, 0, 0);

            for (int y = 0; y < textureHeight; y++)
            {
                // Rows were built top-down, while Unity textures store row 0 at the bottom, so
                // rows are mirrored here.
                int flippedY = textureHeight - 1 - y; // Unity flip
                for (int x = 0; x < textureWidth; x++)
                {
                    byte pixel = rasterPixels[y * textureWidth + x];
                    unityPixels[flippedY * textureWidth + x] = pixel switch
                    {
                        2 => outline,
                        1 => fill,
                        _ => transparent
                    };
                }
            }

            tex.SetPixels32(unityPixels);
            // No mipmaps are generated and the pixel data stays readable on the CPU.
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: false);

            // Pixels-per-unit equal to the texture width makes the sprite one unit across, pivoted
            // at its centre.
            Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, textureWidth, textureHeight), new Vector2(0.5f, 0.5f), textureWidth);
            return (tex, sprite);
        }

        // =====================================================================
        // WORLD MAP UNICODE BRAILLE RAVEN SILHOUETTE
        // =====================================================================
        // Drawn with Unicode Braille characters: fully set cells form the background,
        // empty dots form the raven's body.
        private static readonly string[] BrailleSilhouette = new string[]
        {
            "⣿⣿⣿⣿⣿⣿⣿⣿⣿⣿⣿⣿⣿⣿⣿⣿⣿⣿⠿⠿⠿⠿⣿⣿⣿⣿⣿⣿⣿⣿",
            "⣿⣿⣿⣿⣿⣿⣿⣿⣿⣿⣿⣿⣿⣿⣿⡿⠋⠀⠀⢠⣴⡄⠈⠻⢿⣿⣿⣿⣿⣿",
            "⣿⣿⣿⣿⣿⣿⣿⣿⣿⣿⣿⠛⠁⠀⠈⠀⠀⠀⠀⠀⠉⠁⠀⠀⣀⣀⣀⣉⣻⣿",
            "⣿⣿⣿⣿⣿⣿⣿⣿⣿⣿⠁⠀⠀⠀⠀⠀⠀⠀⠀⠀⠀⢀⣶⣿⣿⣿⣿⣿⣿⣿",
            "⣿⣿⣿⣿⣿⣿⣿⣿⣿⡇⠀⠀⠀⠀⠀⠀⠀⠀⠀⠀⠀⢸⣿⣿⣿⣿⣿⣿⣿⣿",
            "⣿⣿⣿⣿⣿⣿⣿⣿⣿⠀⠀⠀⠀⠀⠀⠀⠀⠀⠀⠀⠀⢠⣿⣿⣿⣿⣿⣿⣿⣿",
            "⣿⣿⣿⣿⣿⣿⣿⣿⣿⠀⠀⠀⠀⠀⠀⠀⠀⠀⠀⠀⠀⣼⣿⣿⣿⣿⣿⣿⣿⣿",
            "⣿⣿⣿⣿⣿⣿⣿⣿⣿⠀⠀⠀⠀⠀⠀⠀⠀⠀⠀⠀⣼⣿⣿⣿⣿⣿⣿⣿⣿⣿",
            "⣿⣿⣿⣿⣿⣿⣿⣿⣿⡇⠀⠀⠀⠀⠀⠀⠀⠀⢠⣾⣿⣿⣿⣿⣿⣿⣿⣿⣿⣿",
            "⣿⣿⣿⣿⣿⣿⣿⣿⣿⣷⠀⠀⠀⠀⠀⠀⣠⣄⠘⣿⣿⣿⣿⣿⣿⣿⣿⣿⣿⣿",
            "⣿⣿⣿⣿⣿⣿⣿⣿⣿⠃⠀⠀⠀⠀⠀⠀⠹⠛⣀⡉⠙⢿⣿⣿⣿⣿⣿⣿⣿⣿",
            "⣿⣿⣿⣿⣿⣿⣿⣿⡏⠀⠀⠀⠀⠀⠀⠀⠀⢿⣿⣿⣿⣮⣿⣿⣿⣿⣿⣿⣿⣿",
            "⣿⣿⣿⣿⣿⣿⣿⣿⠀⠀⠀⠀⠀⠀⠀⠀⠀⠸⣿⣿⣿⣿⣿⣿⣿⣿⣿⣿⣿⣿",
            "⣿⣿⣿⣿⣿⣿⣿⣇⡀⠀⠀⠀⠀⠀⠀⠀⠀⠀⣿⣿⣿⣿⣿⣿⣿⣿⣿⣿⣿⣿",
            "⣿⣿⣿⣿⣿⣿⣿⣿⣿⣿⣶⣶⣦⣤⣴⣶⣶⣿⣿⣿⣿⣿⣿⣿⣿⣿⣿⣿⣿⣿"
        };

        // =====================================================================
        // EVENT HANDLING
        // =====================================================================
        private void OnRouteChanged()
        {
            // Only marks the pins stale; the rebuild waits for the next Tick, so several route
            // changes in one frame cause one rebuild.
            _dirty = true;
        }

        // =====================================================================
        // RESOURCE CLEANUP
        // =====================================================================
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // Unhooked first so no route change can mark the manager dirty while it is being torn
            // down.
            _routeController.RouteChanged -= OnRouteChanged;

            ClearAllPins();

            // Sprites are destroyed before the textures they were created from.
            DestroyAsset(ref _activeSprite);
            DestroyAsset(ref _queuedSprite);
            DestroyAsset(ref _graveSprite);
            DestroyAsset(ref _activeTex);
            DestroyAsset(ref _queuedTex);
            DestroyAsset(ref _graveTex);

            // Set last, so the teardown above runs only once.
            _disposed = true;
        }

        private static void DestroyAsset<T>(ref T? asset) where T : UnityEngine.Object
        {
            // Unity's overloaded null check also treats an already destroyed object as null, so
            // such assets are skipped.
            if (asset != null)
            {
                UnityEngine.Object.Destroy(asset);
                // Clearing the field through ref stops a later call from destroying the same
                // object again.
                asset = null;
            }
        }
    }
}
