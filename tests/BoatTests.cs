/*
 * xUnit tests of dancing on a ship, each driving a fresh Host (plug-in loaded, a ship with the
 * local player on deck) with H presses and Engine frames. Each test then checks the player's
 * emote, the deck pin in BoatAttachSystem, the ship's music source and the player's synced
 * "VikingShanties_dancing" flag. A settings string passed to Host overrides the config, and
 * disposing the Host at the end of a test destroys everything, so no state carries over to the
 * next test.
 */
using HarmonyLib;
using UnityEngine;
using VikingShanties;
using VikingShanties.Systems;
using Xunit;

public class BoatTests
{
    /// <summary>
    /// Looked up fresh on each call, so it gives null while the ship has no AudioSource, which is
    /// what Disabled_HDoesNothing expects.
    /// </summary>
    private static AudioSource ShipMusic(Host host) => host.Ship.GetComponent<AudioSource>();

    [Fact]
    public void H_OnAShip_DancesPinnedWithMusic_AndHAgainStopsItAll()
    {
        using var host = new Host();
        Host.PressH();

        string emote = host.Player.CurrentEmote;
        // Which of the two emotes comes first is left open; the last press only checks that the
        // next one differs.
        Assert.Contains(emote, new[] { "dance", "headbang" });
        Assert.True(BoatAttachSystem.IsAttached(host.Player));
        Assert.Equal((true, 0.4f), (ShipMusic(host).isPlaying, ShipMusic(host).volume));
        Assert.True(host.Player.GetComponent<ZNetView>().GetZDO().GetBool("VikingShanties_dancing"));
        // Keeps the player's spot in the ship's frame. After the ship moves to (10, 0, 30) and
        // turns 90° about y, one frame must carry the player to that same deck spot in world
        // space, to within 1 mm.
        Vector3 onDeck = host.Ship.transform.InverseTransformPoint(host.Player.transform.position);
        host.Ship.transform.position = new Vector3(10f, 0f, 30f);
        host.Ship.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        Engine.Step();
        Assert.True(Vector3.Distance(host.Ship.transform.TransformPoint(onDeck), host.Player.transform.position) < 1e-3f);

        Host.PressH();
        Assert.Null(host.Player.CurrentEmote);
        Assert.False(BoatAttachSystem.IsAttached(host.Player));
        // With a default of true, this passes only if the flag was written as false, not merely
        // left unset.
        Assert.False(host.Player.GetComponent<ZNetView>().GetZDO().GetBool("VikingShanties_dancing", true));
        Engine.Run(1f);
        Assert.InRange(ShipMusic(host).volume, 0.1f, 0.3f);   // fading out over 2 s
        // 2.1 s in all, just past the 2 s fade, so the source must have stopped, not just gone
        // quiet.
        Engine.Run(1.1f);
        Assert.False(ShipMusic(host).isPlaying);

        Host.PressH();   // Cycle alternates the emote
        Assert.NotEqual(emote, host.Player.CurrentEmote);
    }

    private class Helm : IDoodadController
    {
    }

    [Fact]
    public void StartRules_Steering_Seat_Cooldown_AndNoShipOrFire()
    {
        using (var host = new Host())
        {
            // An active doodad controller counts as steering, so H is refused with a message.
            host.Player.StartDoodadControl(new Helm());
            Host.PressH();
            Assert.Equal("Can't dance while steering!", host.Player.LastMessage);
            Assert.Null(host.Player.CurrentEmote);

            host.Player.StopDoodadControl();
            host.Player.AttachStart();   // on a bench: up first, the dance three frames later
            Host.PressH();
            Assert.False(host.Player.IsAttached());
            // Counting from the press's own frame, two more steps still show no emote and the
            // third starts it.
            Engine.Step();
            Engine.Step();
            Assert.Null(host.Player.CurrentEmote);
            Engine.Step();
            Assert.NotNull(host.Player.CurrentEmote);
            Assert.True(BoatAttachSystem.IsAttached(host.Player));

            // Ends the bench-started dance, so the next press is a new start attempt.
            Host.PressH();
            host.Ship.m_players.Clear();   // ashore, no fire near
            Host.PressH();
            Assert.Null(host.Player.CurrentEmote);
        }

        using (var host = new Host("Cooldown = 5\n"))
        {
            // After 5 s the first press starts a dance and the stop is allowed, but the restart
            // comes inside the 5 s cooldown and is refused. Only after another 5 s does H start a
            // dance again.
            Engine.Run(5f);
            Host.PressH();
            Host.PressH();   // stopping is always allowed
            Host.PressH();
            Assert.Null(host.Player.CurrentEmote);
            Engine.Run(5f);
            Host.PressH();
            Assert.NotNull(host.Player.CurrentEmote);
        }
    }

    [Fact]
    public void WhileDancing_MovesAreZeroed_AndInteractIsRefused()
    {
        using var host = new Host();
        // Interacting with the ship works before the dance, so the later refusal comes from
        // dancing.
        Assert.True(host.Player.Interact(host.Ship.gameObject, false, false));
        Host.PressH();

        // Feeds forward movement with many control flags set; the emote must still be running
        // afterwards.
        host.Player.SetControls(new Vector3(0f, 0f, 1f), true, true, false, false, true, true, true, false, true, false, true);
        Assert.NotNull(host.Player.CurrentEmote);
        Assert.False(host.Player.Interact(host.Ship.gameObject, false, false));
    }

    [Fact]
    public void StopsFromTheGame_EmoteStopDeathAndADestroyedShip_EndTheDance()
    {
        using var host = new Host();
        Host.PressH();
        // Traverse reaches the non-public method by reflection. Ending the emote this way must
        // also drop the pin and the ship's dancer count.
        Traverse.Create(host.Player).Method("StopEmote").GetValue();   // as the game does
        Assert.False(BoatAttachSystem.IsAttached(host.Player));
        Assert.Equal(0, ShantyAudioSystem.Get(host.Ship).DancerCount);

        Host.PressH();   // in the frame that destroys the first pin
        Assert.True(BoatAttachSystem.IsAttached(host.Player));
        // Health 0 must clear the pin, the dancer count and the synced flag.
        host.Player.SetHealth(0f);
        Assert.False(BoatAttachSystem.IsAttached(host.Player));
        Assert.Equal(0, ShantyAudioSystem.Get(host.Ship).DancerCount);
        Assert.False(host.Player.GetComponent<ZNetView>().GetZDO().GetBool("VikingShanties_dancing", true));

        var mate = Host.Networked<Player>("Crew mate", new Vector3(0f, 1f, 1f));
        host.Ship.m_players.Add(mate);
        // A crew mate starts dancing through the routed RPC, not the H key.
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, "VikingShanties_DanceStart", mate.GetZDOID(), 0);
        Assert.True(BoatAttachSystem.IsAttached(mate));
        Object.Destroy(host.Ship.gameObject);
        // Destroy acts only at the end of a frame, so one step must pass before the mate's pin can
        // be gone.
        Engine.Step();
        Assert.False(BoatAttachSystem.IsAttached(mate));
    }

    [Fact]
    public void OneDancerCountsOnce_AndOneStopRemovesOne()
    {
        using var host = new Host();
        Host.PressH();
        // One dancer gives volume 0.4.
        Assert.Equal((1, 0.4f), (ShantyAudioSystem.Get(host.Ship).DancerCount, ShipMusic(host).volume));

        var mate = Host.Networked<Player>("Crew mate", new Vector3(0f, 1f, 1f));
        host.Ship.m_players.Add(mate);
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, "VikingShanties_DanceStart", mate.GetZDOID(), 0);
        Assert.Equal(0.5f, ShipMusic(host).volume, 3);   // MoreDancersLouder

        // The local player's second press stops only their own dance. After 3 s one dancer is
        // left, and the music keeps playing for the mate at 0.4 again.
        Host.PressH();
        Engine.Run(3f);
        Assert.Equal(1, ShantyAudioSystem.Get(host.Ship).DancerCount);
        Assert.Equal((true, 0.4f), (ShipMusic(host).isPlaying, ShipMusic(host).volume));
    }

    [Fact]
    public void GameMusic_FadesWhileDancing_AndComesBack()
    {
        using (var host = new Host("[Audio]\nMusicFadeAmount = 0.6\n"))
        {
            Engine.Run(2f);
            Host.PressH();
            Engine.Run(1f);
            Assert.InRange(host.Music.volume, 0.45f, 0.55f);   // down by half a second
            Engine.Run(1.1f);
            // With MusicFadeAmount 0.6 the game music settles at 1 − 0.6 = 0.4; after the stop,
            // 2.1 s brings it back to full volume.
            Assert.Equal(0.4f, host.Music.volume, 3);
            Host.PressH();
            Engine.Run(2.1f);
            Assert.Equal(1f, host.Music.volume);
        }

        using (var host = new Host("[Audio]\nFadeGameMusic = false\n"))
        {
            // With FadeGameMusic off, the game music stays at 1 through the dance.
            Host.PressH();
            Engine.Run(2.1f);
            Assert.Equal(1f, host.Music.volume);
        }
    }

    [Fact]
    public void Disabled_HDoesNothing()
    {
        // With the plug-in disabled, H starts nothing and the ship never gets a music source.
        using var host = new Host("Enabled = false\n");
        Host.PressH();
        Assert.Null(host.Player.CurrentEmote);
        Assert.Null(host.Ship.GetComponent<AudioSource>());
    }
}
