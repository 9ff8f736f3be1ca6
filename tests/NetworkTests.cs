/*
 * Drives the mod's network handlers as a remote client would, by routing RPCs through ZRoutedRpc,
 * and checks what they do to boat attachment and to the ship's or fire's AudioSource. Each test
 * builds a fresh Host and places networked players. For the dance tests those players are also
 * added to the ship's m_players so they count as crew. One test writes the replicated ZDO fields
 * of a dancer the host only sees later.
 */
using UnityEngine;
using VikingShanties.Systems;
using Xunit;

public class NetworkTests
{
    /// <summary>
    /// Spawns a networked player just above the deck and adds it to the ship's m_players, so the
    /// dance tests can treat it as aboard.
    /// </summary>
    private static Player CrewMate(Host host, string name = "Crew mate")
    {
        var mate = Host.Networked<Player>(name, new Vector3(0f, 1f, 1f));
        host.Ship.m_players.Add(mate);
        return mate;
    }

    /// <summary>What a remote player's client broadcasts.</summary>
    private static void Remote(string rpc, params object[] args) => ZRoutedRpc.instance.InvokeRoutedRPC(0L, "VikingShanties_" + rpc, args);

    [Fact]
    public void RemoteDanceStartAndStop_PinAndReleaseThem_WithTheShipsMusic_AlsoInASecondWorld()
    {
        using var host = new Host();
        var mate = CrewMate(host);
        var other = CrewMate(host, "Other mate");
        Remote("DanceStart", mate.GetZDOID(), 0);
        Remote("DanceStart", other.GetZDOID(), 0);
        var music = host.Ship.GetComponent<AudioSource>();
        Assert.True(BoatAttachSystem.IsAttached(mate));
        // With two dancers the test expects volume 0.5; after one of them stops in the second
        // world it expects 0.4.
        Assert.Equal((true, 0.5f), (music.isPlaying, music.volume));

        // Tearing down ZNet and joining again checks that a dancer attached in the first world is
        // still released, and the music keeps playing, once the handlers run in the second world.
        Object.Destroy(ZNet.instance.gameObject);
        Host.JoinWorld();
        Remote("DanceStop", mate.GetZDOID());
        Assert.False(BoatAttachSystem.IsAttached(mate));
        Assert.Equal((true, 0.4f), (music.isPlaying, music.volume));
    }

    [Fact]
    public void RemoteFireSinging_AddsAndRemovesADancer_AndTheLocalEchoIsSkipped()
    {
        using var host = new Host();
        // Empties the crew list so nobody counts as aboard and only the fire can take dancers.
        host.Ship.m_players.Clear();
        var fire = Host.Fire("fire_pit", new Vector3(3f, 1f, 2f));
        // The fire RPCs name the fire by the uid of the ZDO on its parent ZNetView.
        var fireId = fire.GetComponentInParent<ZNetView>().GetZDO().m_uid;
        var mate = Host.Networked<Player>("Crew mate", new Vector3(4f, 1f, 2f));

        Remote("FireStart", mate.GetZDOID(), fireId, 0);
        var music = fire.GetComponent<AudioSource>();
        Assert.Equal((true, 0.4f), (music.isPlaying, music.volume));
        // The host's own player joining raises the volume as a second dancer would; the exact 0.5
        // checks that its own broadcast was not counted again.
        Host.PressH();
        Assert.Equal(0.5f, music.volume, 3);
        Remote("FireStop", mate.GetZDOID(), fireId);
        Assert.Equal(0.4f, music.volume, 3);
    }

    [Fact]
    public void SongChange_StartsNoMusicWhereNonePlays_AndADedicatedServerOnlyRelays()
    {
        using var host = new Host();
        // A song change for a ship with no music playing must not create an AudioSource.
        Remote("SongChange", host.Ship.GetComponent<ZNetView>().GetZDO().m_uid, 0, 0);
        Assert.Null(host.Ship.GetComponent<AudioSource>());

        // As a dedicated server the host relays DanceStart without attaching anyone or starting
        // music.
        ZNet.instance.m_dedicated = true;
        var mate = CrewMate(host);
        Remote("DanceStart", mate.GetZDOID(), 0);
        Assert.False(BoatAttachSystem.IsAttached(mate));
        Assert.Null(host.Ship.GetComponent<AudioSource>());
    }

    [Fact]
    public void ARemotePlayerSeenDancing_IsCaughtUpOnce()
    {
        Host.WriteWav("One.wav", 0.5f);
        Host.WriteWav("Two.wav", 0.5f);
        using var host = new Host();
        var mate = Host.Networked<Player>("Late mate", new Vector3(0f, 1f, 1f));
        var zdo = mate.GetComponent<ZNetView>().GetZDO();
        // Dancing state and track index are written straight into the ZDO, as if replicated from a
        // client that started earlier; index 1 relies on both WAV files written above.
        zdo.Set("VikingShanties_dancing", true);
        zdo.Set("VikingShanties_shantyIdx", 1);
        host.Ship.m_players.Add(mate);

        // One second of updates lets the host notice the flags; a DancerCount of exactly 1 shows
        // the catch-up happens once.
        Engine.Run(1f);
        Assert.True(BoatAttachSystem.IsAttached(mate));
        Assert.Equal(1, ShantyAudioSystem.Get(host.Ship).DancerCount);
        Assert.Equal(VikingShanties.Plugin.Shanties[1], host.Ship.GetComponent<AudioSource>().clip);
    }
}
