// The start: does what the plug-in loader and the game do around the plug-in, and no more. It loads
// the plug-in, joins a world with the local player on a ship, presses H, sails for a few seconds,
// presses H again, then joins a second world where a crew mate's dance arrives over the network.
using System.IO;
using BepInEx;
using UnityEngine;
using VikingShanties;

static class Program
{
    static void Main()
    {
        var loader = new GameObject("BepInEx_Manager");
        var plugin = loader.AddComponent<Plugin>();
        System.Console.WriteLine($"Shanties folder: {Path.Combine(Path.GetDirectoryName(plugin.Info.Location), "Shanties")}");
        System.Console.WriteLine($"Settings file:   {plugin.Config.ConfigFilePath}{(File.Exists(plugin.Config.ConfigFilePath) ? "" : " (not written yet: defaults)")}");

        JoinWorld();
        var music = new GameObject("_GameMain").AddComponent<MusicMan>().GetComponent<AudioSource>();
        var ship = NewNetworked<Ship>("Karve", new Vector3(0f, 0f, 0f));
        var player = NewNetworked<Player>("Player", new Vector3(1f, 1f, 2f));
        Player.m_localPlayer = player;
        ship.m_players.Add(player);
        Engine.Run(4f); // loading; the start cooldown passes

        Input.Press(KeyCode.H);
        Sail(ship, 3f);
        Report("After H, 3 s at sea", player, ship, music);

        Input.Press(KeyCode.H);
        Sail(ship, 3f);
        Report("After H again, 3 s later", player, ship, music);

        System.Console.WriteLine("-- A second world --");
        Object.Destroy(ZNet.instance.gameObject);
        JoinWorld();
        var mate = NewNetworked<Player>("Crew mate", new Vector3(-1f, 1f, 3f));
        ship.m_players.Add(mate);
        // What the crew mate's client broadcasts when they press H.
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, "VikingShanties_DanceStart", mate.GetZDOID(), 0);
        Sail(ship, 1f);
        System.Console.WriteLine($"Crew mate's dance received: pinned={VikingShanties.Systems.BoatAttachSystem.IsAttached(mate)}, "
            + $"ship music playing={ship.GetComponent<AudioSource>()?.isPlaying}");
        Object.Destroy(loader);
        Engine.Step();
    }

    static void JoinWorld()
    {
        var net = new GameObject("_NetworkManager");
        net.AddComponent<ZNet>();
        net.AddComponent<ZNetScene>();
    }

    static T NewNetworked<T>(string name, Vector3 position) where T : Component, new()
    {
        var go = new GameObject(name);
        go.transform.position = position;
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        return go.AddComponent<T>();
    }

    /// <summary>The ship moves ahead and turns a little every frame.</summary>
    static void Sail(Ship ship, float seconds)
    {
        for (float t = 0f; t < seconds; t += 0.02f)
        {
            ship.transform.position = ship.transform.position + ship.transform.rotation * new Vector3(0f, 0f, 0.1f);
            ship.transform.rotation = ship.transform.rotation * Quaternion.Euler(0f, 0.5f, 0f);
            Engine.Step(0.02f);
        }
    }

    static void Report(string when, Player player, Ship ship, AudioSource music)
    {
        var shanty = ship.GetComponent<AudioSource>();
        Vector3 onDeck = ship.transform.InverseTransformPoint(player.transform.position);
        System.Console.WriteLine($"-- {when} --");
        System.Console.WriteLine($"Emote: {player.CurrentEmote ?? "none"}");
        System.Console.WriteLine($"Pinned to the deck: {VikingShanties.Systems.BoatAttachSystem.IsAttached(player)} (at {onDeck} in the ship's frame)");
        System.Console.WriteLine(shanty != null && shanty.isPlaying
            ? $"Ship music: {shanty.clip.name} at volume {shanty.volume:F2}"
            : "Ship music: stopped");
        System.Console.WriteLine($"Game music volume: {music.volume:F2}");
    }
}
