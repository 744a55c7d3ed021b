// Stands in for the game and its BepInEx loader: reads a player's commands from standard input,
// one a line ('#' starts a comment), and prints what it is asked to show. See README.md.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using GameHost;
using UnityEngine;

string configPath = args.Length > 0 ? Path.GetFullPath(args[0]) : Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
var host = new Host(configPath);
host.Frames(1);
var culture = CultureInfo.InvariantCulture;
string? line;
while ((line = System.Console.ReadLine()) != null)
{
    int hash = line.IndexOf('#');
    string[] w = (hash >= 0 ? line.Substring(0, hash) : line).Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (w.Length == 0) continue;
    System.Console.WriteLine("> " + string.Join(" ", w));
    try
    {
        switch (w[0])
        {
            case "join": host.Join(long.Parse(w[1], culture), string.Join(" ", w.Skip(2))); host.Frames(1); break;
            case "leave": host.Leave(); host.Frames(1); break;
            case "goto": host.Goto(float.Parse(w[1], culture), float.Parse(w[2], culture)); host.Frames(1); break;
            case "look": host.Look(float.Parse(w[1], culture), float.Parse(w[2], culture)); host.Frames(1); break;
            case "map": host.Press("ZInput:Map"); host.Frames(1); break;
            case "mouse": host.Mouse(float.Parse(w[1], culture), float.Parse(w[2], culture)); host.Frames(1); break;
            case "key": host.Press(w[1]); host.Frames(1); break;
            case "pad": ZInput.m_gamepadActive = w[1] == "on"; host.Frames(1); break;
            case "click": if (!host.Click(w[1])) System.Console.WriteLine($"no active button '{w[1]}'"); break;
            case "die": host.Die(w.Length < 2 || w[1] != "noitems"); host.Frames(1); break;
            case "respawn": host.Spawn(); host.Frames(1); break;
            case "loot": if (!host.Loot()) System.Console.WriteLine("no own tombstone"); host.Frames(1); break;
            case "ui": if (!Host.SetUi(w[1], w[2] == "on")) System.Console.WriteLine($"unknown screen '{w[1]}'"); host.Frames(1); break;
            case "set": host.Set(w[1], w[2], string.Join(" ", w.Skip(3))); host.Frames(1); break;
            case "frames": host.Frames(int.Parse(w[1], culture)); break;
            case "show": Show(); break;
            case "quit": host.Quit(); return;
            default: System.Console.WriteLine($"unknown command '{w[0]}'"); break;
        }
    }
    catch (Exception ex) when (ex is IndexOutOfRangeException || ex is FormatException || ex is NullReferenceException || ex is System.Collections.Generic.KeyNotFoundException)
    {
        System.Console.WriteLine($"cannot do '{line.Trim()}': {ex.Message}");
    }
}
host.Quit();

void Show()
{
    Player? player = host.Player;
    System.Console.WriteLine($"frame {Time.frameCount} | large map {(Minimap.IsOpen() ? "open" : "closed")} | player {(player != null ? player.transform.position.ToString() : "none")}");
    foreach (string text in Host.VisibleTexts()) System.Console.WriteLine("  text " + text);
    foreach (Minimap.PinData pin in Host.Pins)
        System.Console.WriteLine($"  pin {pin.m_type} '{pin.m_name}' x={pin.m_pos.x:F1} z={pin.m_pos.z:F1} checked={pin.m_checked}");
    float? angle = Host.ArrowAngle();
    System.Console.WriteLine(angle.HasValue ? $"  arrow {angle.Value:F1} deg" : "  arrow hidden");
}
