// Stands in for the game and its BepInEx loader, which cannot be had here. It loads the plug-in as
// the loader does, runs the engine's frame loop, builds the game world (ZNet, Player, Minimap,
// Hud, GameCamera, ZInput) and plays the player's hands: keys, buttons, mouse and clicks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GameHost
{
    public sealed class Host : IDisposable
    {
        private const float FrameSeconds = 1f / 60f;
        private static readonly Dictionary<Type, MethodInfo?> UpdateMethods = new Dictionary<Type, MethodInfo?>();
        private readonly List<GameObject> _world = new List<GameObject>();
        private readonly GameObject _eventSystem;

        public Host(string configPath)
        {
            Paths.ConfigPath = configPath;
            Screen.width = 1920;
            Screen.height = 1080;
            ZInput.instance = new ZInput();
            _eventSystem = new GameObject("EventSystem");
            EventSystem.current = _eventSystem.AddComponent<EventSystem>();

            // The loader: every BaseUnityPlugin with a BepInPlugin attribute in the plug-in's
            // assembly becomes a component of the loader's manager object, whose Awake runs.
            PluginObject = new GameObject("BepInEx_Manager");
            Type pluginType = typeof(RavenRoute.RavenRoutePlugin).Assembly.GetTypes()
                .Single(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.GetCustomAttribute<BepInPlugin>() != null);
            Plugin = (BaseUnityPlugin)PluginObject.AddComponent(pluginType);
        }

        public GameObject PluginObject { get; }
        public BaseUnityPlugin Plugin { get; }
        public Player? Player => Player.m_localPlayer;

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++) Frame(null);
        }

        /// <summary>One frame: time advances, the input of this frame is set, then every Update runs.</summary>
        private static void Frame(Action? input)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = FrameSeconds;
            Time.unscaledTime += FrameSeconds;
            input?.Invoke();
            foreach (MonoBehaviour behaviour in MonoBehaviour.Live.ToArray())
            {
                if (behaviour == null || !behaviour.enabled || !behaviour.gameObject.activeInHierarchy) continue;
                Type type = behaviour.GetType();
                if (!UpdateMethods.TryGetValue(type, out MethodInfo? update))
                    UpdateMethods[type] = update = type.GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                update?.Invoke(behaviour, null);
            }
        }

        /// <summary>Enters a world: the scene's map, HUD and camera come, then ZNet and the local player.</summary>
        public void Join(long worldUid, string character)
        {
            // Between two worlds the main menu runs frames with no player in any world.
            Leave();
            Frames(1);
            var game = World("_GameMain").AddComponent<Game>();
            Game.instance = game;
            game.m_profile.m_playerName = character;
            game.m_profile.m_playerID = PlayerId(character);
            GameCamera.instance = World("GameCamera").AddComponent<GameCamera>();
            Hud hud = World("Hud").AddComponent<Hud>();
            hud.m_rootObject = new GameObject("hudroot");
            hud.m_rootObject.transform.SetParent(hud.transform);
            Hud.instance = hud;
            World("UIGamePad").AddComponent<UIGamePad>();

            // The large map: an image of 1000 x 1000 pixels in the middle of the screen.
            GameObject mapCanvas = World("MapCanvas", typeof(RectTransform), typeof(Canvas));
            var image = new GameObject("map_large", typeof(RectTransform));
            image.transform.SetParent(mapCanvas.transform, false);
            ((RectTransform)image.transform).sizeDelta = new Vector2(1000f, 1000f);
            Minimap minimap = World("Minimap").AddComponent<Minimap>();
            minimap.m_mapImageLarge = image.AddComponent<RawImage>();

            var zNet = World("ZNet").AddComponent<ZNet>();
            zNet.m_worldUid = worldUid;
            ZNet.instance = zNet;
            Spawn();
        }

        public void Leave()
        {
            foreach (GameObject go in _world) UnityEngine.Object.Destroy(go);
            foreach (TombStone tombStone in TombStone.All.ToArray()) UnityEngine.Object.Destroy(tombStone.gameObject);
            _world.Clear();
            Player.m_localPlayer = null;
            ZNet.instance = null;
            Game.instance = null;
            GameCamera.instance = null;
            Hud.instance = null;
        }

        /// <summary>A new life: the old body goes and the character spawns at the world's origin.</summary>
        public void Spawn()
        {
            if (Player.m_localPlayer != null) UnityEngine.Object.Destroy(Player.m_localPlayer.gameObject);
            PlayerProfile profile = Game.instance!.GetPlayerProfile();
            Player player = World("Player").AddComponent<Player>();
            player.m_name = profile.m_playerName;
            player.m_playerID = profile.m_playerID;
            Player.m_localPlayer = player;
        }

        public void Goto(float x, float z) => Player!.transform.position = new Vector3(x, 0f, z);

        /// <summary>Turns the camera to face the direction (x, z) on the ground.</summary>
        public void Look(float x, float z) =>
            GameCamera.instance!.transform.rotation = Quaternion.Euler(0f, Mathf.Atan2(x, z) * Mathf.Rad2Deg, 0f);

        public void Mouse(float x, float y) => UnityEngine.Input.mousePosition = new Vector3(x, y, 0f);

        /// <summary>
        /// Holds every token of a chord ("LeftAlt+Mouse0", "JoyButtonB", "ZInput:Map") for one frame,
        /// then lets go. KeyCode names go to Input, the rest to ZInput's buttons.
        /// </summary>
        public void Press(string chord)
        {
            var tokens = chord.Split('+').Select(t => t.Trim()).Where(t => t.Length > 0).ToList();
            Frame(() => tokens.ForEach(token => SetToken(token, true)));
            foreach (string token in tokens) SetToken(token, false);
        }

        private static void SetToken(string token, bool down)
        {
            if (!int.TryParse(token, out _) && Enum.TryParse(token, true, out KeyCode key) && key != KeyCode.None)
                UnityEngine.Input.SetKey(key, down);
            else
                ZInput.SetButton(token.StartsWith("ZInput:", StringComparison.OrdinalIgnoreCase) ? token.Substring(7) : token, down);
        }

        /// <summary>Clicks the active, interactable button whose path is, or ends with, the name.</summary>
        public bool Click(string name)
        {
            Button? button = UnityEngine.Object.FindObjectsOfType<Button>().FirstOrDefault(b =>
                b.interactable && b.gameObject.activeInHierarchy
                && (PathOf(b.transform) == name || PathOf(b.transform).EndsWith("/" + name, StringComparison.Ordinal)));
            if (button == null) return false;
            button.onClick.Invoke();
            Frames(1);
            return true;
        }

        /// <summary>The local player dies, leaving a tombstone when carrying items.</summary>
        public void Die(bool withItems)
        {
            Player!.m_carryingItems = withItems;
            Call(Player, "OnDeath");
        }

        /// <summary>Takes all from the player's own tombstone nearest to the player.</summary>
        public bool Loot()
        {
            TombStone? own = TombStone.All.Where(t => t.IsOwner())
                .OrderBy(t => Distance(t.transform.position, Player!.transform.position)).FirstOrDefault();
            if (own == null) return false;
            Call(own, "OnTakeAllSuccess");
            // The emptied tombstone goes once the game's handler (and the mod's patch) are done.
            UnityEngine.Object.Destroy(own.gameObject);
            return true;
        }

        /// <summary>Opens or closes a game screen; true when the name is known.</summary>
        public static bool SetUi(string name, bool on)
        {
            switch (name.ToLowerInvariant())
            {
                case "inventory": InventoryGui.m_visible = on; break;
                case "menu": Menu.m_visible = on; break;
                case "store": StoreGui.m_visible = on; break;
                case "textinput": TextInput.m_visible = on; break;
                case "textviewer": TextViewer.instance!.m_visible = on; break;
                case "console": global::Console.m_visible = on; break;
                case "chat": Chat.instance!.m_visible = on; break;
                case "hidehud": Hud.m_userHidden = on; break;
                case "build": Hud.m_pieceSelectionVisible = on; break;
                case "radial": Hud.m_inRadial = on; break;
                case "maptext": Minimap.m_inTextInput = on; break;
                case "cutscene": Player.m_localPlayer!.m_inCutscene = on; break;
                case "teleport": Player.m_localPlayer!.m_teleporting = on; break;
                default: return false;
            }
            return true;
        }

        /// <summary>Changes a setting as a settings window would: SettingChanged fires.</summary>
        public void Set(string section, string key, string value) => Plugin.Config[section, key].SetSerializedValue(value);

        /// <summary>Every active Text under each canvas, as "path: text", in hierarchy order.</summary>
        public static List<string> VisibleTexts()
        {
            var lines = new List<string>();
            foreach (Canvas canvas in UnityEngine.Object.FindObjectsOfType<Canvas>())
                if (canvas.transform.parent == null && canvas.gameObject.activeInHierarchy) CollectTexts(canvas.transform, lines);
            return lines;
        }

        private static void CollectTexts(Transform t, List<string> lines)
        {
            Text text = t.GetComponent<Text>();
            if (text != null) lines.Add($"{PathOf(t)}: {text.text.Replace("\n", "\\n")}");
            for (int i = 0; i < t.childCount; i++)
                if (t.GetChild(i).gameObject.activeSelf) CollectTexts(t.GetChild(i), lines);
        }

        public static IReadOnlyList<Minimap.PinData> Pins => Minimap.instance != null ? Minimap.instance.Pins : Array.Empty<Minimap.PinData>();

        /// <summary>The pointer arrow's rotation about Z in degrees, null while it is not shown.</summary>
        public static float? ArrowAngle()
        {
            RawImage? arrow = UnityEngine.Object.FindObjectsOfType<RawImage>().FirstOrDefault(r => r.gameObject.name == "WingtipPointer");
            return arrow != null && arrow.gameObject.activeInHierarchy ? arrow.rectTransform.localRotation.zAngle : (float?)null;
        }

        public void Quit() => UnityEngine.Object.Destroy(PluginObject);

        /// <summary>Leaves the world and unloads the plug-in, so the next host starts clean.</summary>
        public void Dispose()
        {
            Leave();
            Quit();
            UnityEngine.Object.Destroy(_eventSystem);
        }

        private GameObject World(string name, params Type[] components)
        {
            var go = new GameObject(name, components);
            _world.Add(go);
            return go;
        }

        private static string PathOf(Transform t) => t.parent == null ? t.gameObject.name : PathOf(t.parent) + "/" + t.gameObject.name;

        private static long PlayerId(string character) => character.Aggregate(17L, (h, c) => h * 31 + c);

        private static float Distance(Vector3 a, Vector3 b) => Mathf.Sqrt((a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z));

        private static void Call(object target, string method) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)!.Invoke(target, null);
    }
}
