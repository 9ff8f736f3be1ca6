using System;
using System.IO;
using BepInEx;
using UnityEngine;
using VikingShanties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Loads the plug-in as the loader does, with a settings file written first (Cooldown 0 unless the
/// settings say otherwise), and joins a world: network, music, a ship with the local player on deck.
/// Disposing destroys everything, the plug-in and its patches included.
/// </summary>
public sealed class Host : IDisposable
{
    public static readonly string ConfigPath = Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".cfg");
    public static readonly string ShantyDir = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "Shanties");
    private static readonly TextWriter stdout = System.Console.Out;

    public readonly StringWriter Log = new StringWriter();
    public readonly GameObject Loader;
    public readonly AudioSource Music;
    public readonly Ship Ship;
    public readonly Player Player;

    public Host(string settings = "")
    {
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllText(ConfigPath, "[General]\nCooldown = 0\n" + settings);
        System.Console.SetOut(Log);
        Loader = new GameObject("BepInEx_Manager");
        Loader.AddComponent<Plugin>();
        JoinWorld();
        Music = new GameObject("_GameMain").AddComponent<MusicMan>().GetComponent<AudioSource>();
        Ship = Networked<Ship>("Karve", Vector3.zero);
        Player = Networked<Player>("Player", new Vector3(1f, 1f, 2f));
        Player.m_localPlayer = Player;
        Ship.m_players.Add(Player);
        Engine.Run(0.2f);
    }

    public static void JoinWorld()
    {
        var net = new GameObject("_NetworkManager");
        net.AddComponent<ZNet>();
        net.AddComponent<ZNetScene>();
    }

    public static T Networked<T>(string name, Vector3 position) where T : Component, new()
    {
        var go = new GameObject(name);
        go.transform.position = position;
        go.AddComponent<ZNetView>();
        return go.AddComponent<T>();
    }

    /// <summary>A campfire: a networked object with its fire area on a child.</summary>
    public static EffectArea Fire(string name, Vector3 position)
    {
        var fire = new GameObject(name);
        fire.transform.position = position;
        fire.AddComponent<ZNetView>();
        var area = new GameObject("FireArea");
        area.transform.SetParent(fire.transform);
        area.transform.position = position;
        return area.AddComponent<EffectArea>();
    }

    /// <summary>The dance key (with Shift held for a skip), then one frame.</summary>
    public static void PressH(bool shift = false)
    {
        if (shift) Input.Hold(KeyCode.LeftShift);
        Input.Press(KeyCode.H);
        Engine.Step();
        Input.Release(KeyCode.LeftShift);
    }

    /// <summary>A 16-bit mono PCM WAV file of a tone lasting the given seconds.</summary>
    public static void WriteWav(string name, float seconds, int rate = 8000)
    {
        Directory.CreateDirectory(ShantyDir);
        int n = (int)(seconds * rate);
        using var w = new BinaryWriter(File.Create(Path.Combine(ShantyDir, name)));
        w.Write("RIFF"u8); w.Write(36 + n * 2); w.Write("WAVEfmt "u8); w.Write(16);
        w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(n * 2);
        for (int i = 0; i < n; i++) w.Write((short)(8000 * Math.Sin(i * 0.1)));
    }

    public void Dispose()
    {
        Engine.DestroyAll();
        System.Console.SetOut(stdout);
        File.Delete(ConfigPath);
        if (Directory.Exists(ShantyDir)) Directory.Delete(ShantyDir, true);
    }
}
