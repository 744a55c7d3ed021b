// Stand-in for the game's own classes that RavenRoute calls or patches (global namespace, as the
// game has them). The game cannot be had here: these keep only the behaviour the mod meets (the
// local player, the world, button input, the map and its pins, deaths and tombstones, the screens
// that hide the HUD), driven by the host program in stubs/GameHost.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace Splatform
{
    public struct PlatformUserID
    {
    }
}

public class Game : MonoBehaviour
{
    public static Game? instance;
    public PlayerProfile m_profile = new PlayerProfile();

    public PlayerProfile GetPlayerProfile() => m_profile;
}

public class PlayerProfile
{
    public string m_playerName = string.Empty;
    public long m_playerID;

    public string GetName() => m_playerName;
}

public class ZNet : MonoBehaviour
{
    public static ZNet? instance;
    public long m_worldUid;

    public long GetWorldUID() => m_worldUid;
}

/// <summary>The game's named buttons ("Map", "JoyButtonB", ...), pressed and released by the host.</summary>
public class ZInput
{
    public static ZInput? instance;
    private static readonly Dictionary<string, int> Held = new Dictionary<string, int>();
    private static readonly HashSet<string> Reset = new HashSet<string>();
    public static bool m_gamepadActive;

    public static bool GetButton(string name) => Held.ContainsKey(name) && !Reset.Contains(name);

    // True only on the frame that the button went down, unless that press was reset.
    public static bool GetButtonDown(string name) => GetButton(name) && Held[name] == Time.frameCount;

    public static bool IsGamepadActive() => m_gamepadActive;

    /// <summary>Swallows the current press, so later reads this press see the button up.</summary>
    public static void ResetButtonStatus(string name)
    {
        if (Held.ContainsKey(name)) Reset.Add(name);
    }

    public static void SetButton(string name, bool down)
    {
        if (!down)
        {
            Held.Remove(name);
            Reset.Remove(name);
        }
        else if (!Held.ContainsKey(name)) Held[name] = Time.frameCount;
    }
}

public class Player : MonoBehaviour
{
    public static Player? m_localPlayer;
    public string m_name = string.Empty;
    public long m_playerID;
    public bool m_dead;
    public bool m_inCutscene;
    public bool m_teleporting;
    // Whether the inventory holds anything: a death with items leaves a tombstone.
    public bool m_carryingItems = true;

    public string GetPlayerName() => m_name;
    public long GetPlayerID() => m_playerID;
    public bool IsDead() => m_dead;
    public bool InCutscene() => m_inCutscene;
    public bool IsTeleporting() => m_teleporting;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDeath()
    {
        m_dead = true;
        if (m_carryingItems)
        {
            var go = new GameObject("Player_tombstone");
            go.transform.position = transform.position;
            go.AddComponent<TombStone>().Setup(m_name, m_playerID);
            m_carryingItems = false;
        }
        Minimap.instance?.AddPin(transform.position, Minimap.PinType.Death, "$hud_mapday", true, false, 0L, default);
    }
}

public class TombStone : MonoBehaviour
{
    public static readonly List<TombStone> All = new List<TombStone>();
    public long m_ownerUID;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(string ownerName, long ownerUID)
    {
        m_ownerUID = ownerUID;
        All.Add(this);
    }

    public bool IsOwner() => Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == m_ownerUID;

    // The game runs this once every item has moved to the player; the host then removes the stone.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTakeAllSuccess() { }

    private void OnDestroy() => All.Remove(this);
}

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }

    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public class PinData
    {
        public string m_name = string.Empty;
        public PinType m_type;
        public Vector3 m_pos;
        public Sprite? m_icon;
        public bool m_checked;
        public bool m_animate;
    }

    public static Minimap? instance;
    public static bool m_inTextInput;
    public MapMode m_mode = MapMode.Small;
    public RawImage m_mapImageLarge = null!;
    // World metres that one screen pixel of the large map covers; the map is centred on the world origin.
    public float m_largeZoom = 1f;
    private readonly List<PinData> m_pins = new List<PinData>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;

    public static bool InTextInput() => m_inTextInput;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID, Splatform.PlatformUserID author)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_checked = isChecked };
        m_pins.Add(pin);
        return pin;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePin(PinData pin) => m_pins.Remove(pin);

    public IReadOnlyList<PinData> Pins => m_pins;

    // The game rebuilds its pin icons here; with no renderer there is nothing to rebuild.
    private void UpdatePins() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (ZInput.GetButtonDown("Map"))
        {
            m_mode = m_mode == MapMode.Large ? MapMode.Small : MapMode.Large;
        }
        else if (m_mode == MapMode.Large && (Input.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB")))
        {
            m_mode = MapMode.Small;
        }
        UpdateMap(takeInput: true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMap(bool takeInput)
    {
        if (m_mode != MapMode.Large) return;
        UpdatePins();
        if (!takeInput) return;
        if (Input.GetKeyDown(KeyCode.Mouse0)) OnMapLeftClick();
        if (Input.GetKeyDown(KeyCode.Mouse1)) OnMapRightClick();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnMapLeftClick()
    {
        PinData? pin = NearestPin(ScreenToWorldPoint(Input.mousePosition));
        if (pin != null) pin.m_checked = !pin.m_checked;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnMapRightClick()
    {
        PinData? pin = NearestPin(ScreenToWorldPoint(Input.mousePosition));
        if (pin != null) RemovePin(pin);
    }

    private PinData? NearestPin(Vector3 pos)
    {
        PinData? best = null;
        float bestSq = float.MaxValue;
        foreach (PinData pin in m_pins)
        {
            float dx = pin.m_pos.x - pos.x, dz = pin.m_pos.z - pos.z;
            if (dx * dx + dz * dz < bestSq)
            {
                bestSq = dx * dx + dz * dz;
                best = pin;
            }
        }
        return best;
    }

    /// <summary>The world point under a screen point of the large map: screen up is world +Z.</summary>
    private Vector3 ScreenToWorldPoint(Vector3 screenPos)
    {
        var corners = new Vector3[4];
        m_mapImageLarge.rectTransform.GetWorldCorners(corners);
        float cx = (corners[0].x + corners[2].x) * 0.5f, cy = (corners[0].y + corners[2].y) * 0.5f;
        return new Vector3((screenPos.x - cx) * m_largeZoom, 0f, (screenPos.y - cy) * m_largeZoom);
    }
}

public class Hud : MonoBehaviour
{
    public static Hud? instance;
    public static bool m_userHidden, m_pieceSelectionVisible, m_inRadial;
    public GameObject m_rootObject = null!;

    public static bool IsUserHidden() => m_userHidden;
    public static bool IsPieceSelectionVisible() => m_pieceSelectionVisible;
    public static bool InRadial() => m_inRadial;
}

public class InventoryGui
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public class Menu
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public class StoreGui
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public class TextInput
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public class Console
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public class TextViewer
{
    public static TextViewer? instance = new TextViewer();
    public bool m_visible;

    public bool IsVisible() => m_visible;
}

public class Chat
{
    public static Chat? instance = new Chat();
    public bool m_visible;

    public bool IsChatDialogWindowVisible() => m_visible;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera? instance;
}

/// <summary>The game's gamepad navigation of its own UI; it counts the frames it runs, so blocking is visible.</summary>
public class UIGamePad : MonoBehaviour
{
    public int m_updates;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() => m_updates++;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ButtonPressed() => ZInput.GetButtonDown("JoyButtonA");
}
