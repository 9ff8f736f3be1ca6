/*
 * xUnit tests of singing at a campfire. AtFire builds a Host, takes the player off the ship and
 * puts a fire area 2 m away. The tests then press H and run frames, checking the emote, the fire's
 * own music source, track skipping with Shift, the speed-ups to rest, food and eitr, and the
 * healing of nearby tamed creatures, each under its settings.
 */
using System.Collections.Generic;
using UnityEngine;
using VikingShanties.Systems;
using Xunit;

public class FireTests
{
    /// <summary>A host whose player stands ashore, 2 m from a campfire.</summary>
    private static (Host, EffectArea) AtFire(string settings = "", string name = "fire_pit")
    {
        var host = new Host(settings);
        // With no players listed on the ship the player counts as ashore, so the fire rule applies
        // instead of the ship's.
        host.Ship.m_players.Clear();
        // The player stands at (1, 1, 2), so the fire area sits at (3, 1, 2).
        return (host, Host.Fire(name, host.Player.transform.position + new Vector3(2f, 0f, 0f)));
    }

    [Fact]
    public void H_NearACampfire_SingsWithTheFiresMusic_AndHAgainStops()
    {
        var (host, fire) = AtFire();
        using (host)
        {
            Host.PressH();
            Assert.NotNull(host.Player.CurrentEmote);
            Assert.True(CampfireAudioSystem.IsSingingAtFire(host.Player));
            var music = fire.GetComponent<AudioSource>();
            Assert.Equal((true, 0.4f), (music.isPlaying, music.volume));

            Host.PressH();
            Assert.Null(host.Player.CurrentEmote);
            Engine.Run(2.1f);
            Assert.False(music.isPlaying);
        }
    }

    [Fact]
    public void TorchesAndFarFires_AreNoSingingSpots()
    {
        // Each of these names is placed as a fire, yet H must start no singing.
        foreach (var name in new[] { "piece_groundtorch", "piece_brazierceiling01", "piece_walltorch_sconce" })
        {
            var (host, _) = AtFire(name: name);
            using (host)
            {
                Host.PressH();
                Assert.Null(host.Player.CurrentEmote);
            }
        }
        using (var host = new Host())
        {
            host.Ship.m_players.Clear();
            // 19 m along x from the player at (1, 1, 2), too far to count as near.
            Host.Fire("fire_pit", new Vector3(20f, 1f, 2f));
            Host.PressH();
            Assert.Null(host.Player.CurrentEmote);
        }
    }

    [Fact]
    public void ShiftH_AtAFire_PlaysTheNextTrack()
    {
        // Two half-second tracks, so whichever plays first, Shift+H must switch to the other,
        // named without its extension.
        Host.WriteWav("One.wav", 0.5f);
        Host.WriteWav("Two.wav", 0.5f);
        var (host, fire) = AtFire();
        using (host)
        {
            Host.PressH();
            string first = fire.GetComponent<AudioSource>().clip.name;
            Host.PressH(shift: true);
            string next = first == "One" ? "Two" : "One";
            Assert.Equal("Now playing: " + next, host.Player.LastMessage);
            Assert.Equal(next, fire.GetComponent<AudioSource>().clip.name);
        }
    }

    /// <summary>Resting seconds, health and eitr after singing 5 s at a fire with food and eitr food eaten.</summary>
    private static (float, float, float) SingFiveSeconds(string settings)
    {
        var (host, _) = AtFire(settings);
        using (host)
        {
            host.Player.SetHealth(50f);
            host.Player.m_foodRegen = 10f;
            host.Player.m_maxEitr = 100f;
            host.Player.m_eitrRegen = 1f;
            // One frame passes before the Resting effect is read and its time taken as the
            // baseline.
            Engine.Step();
            var resting = host.Player.GetSEMan().GetStatusEffect(SEMan.s_statusEffectResting);
            float restedBefore = resting.m_time, eitrBefore = host.Player.GetEitr();
            Host.PressH();
            Engine.Run(5f);
            // Rest and eitr come back as gains over the 5 s; health comes back as it stands.
            return (resting.m_time - restedBefore, host.Player.GetHealth(), host.Player.GetEitr() - eitrBefore);
        }
    }

    [Fact]
    public void SingingAtAFire_SpeedsUpRestFoodAndEitr_EachByItsMultiplierAndSwitch()
    {
        var (rest, health, eitr) = SingFiveSeconds("[Resting]\nRestingSpeedMultiplier = 3\n");
        // Multiplier 3 × 5 s = 15 s of rest. Eitr gains 10 at regen 1 against 5 with its
        // multiplier set to 1 below, so the default doubles it.
        Assert.Equal(15f, rest, 1);
        Assert.Equal(60f, health);   // one 10 s food tick in 5 s
        Assert.Equal(10f, eitr, 1);

        (rest, health, eitr) = SingFiveSeconds("[Resting]\nRestingSpeedMultiplier = 1\nFasterHealingEnabled = false\nEitrSpeedMultiplier = 1\n");
        // With every speed-up off or at 1, the values follow plain time: 5 s of rest, 5 eitr, and
        // no food tick, so health stays at 50.
        Assert.Equal(5f, rest, 1);
        Assert.Equal(50f, health);
        Assert.Equal(5f, eitr, 1);
    }

    [Fact]
    public void SingingAtAFire_HealsNearbyTamedCreatures_UpToTheirMax()
    {
        foreach (bool enabled in new[] { true, false })
        {
            // 5 % of the 200 maximum gives 10 health per second.
            var (host, fire) = AtFire($"[Pets]\nPetHealingEnabled = {enabled}\nPetHealPercentPerSecond = 5\n");
            using (host)
            {
                Character Creature(float x, bool tamed, float health)
                {
                    var c = new GameObject("Wolf").AddComponent<Character>();
                    c.transform.position = fire.transform.position + new Vector3(x, 0f, 0f);
                    c.m_tamed = tamed;
                    c.SetMaxHealth(200f);
                    c.SetHealth(health);
                    return c;
                }
                var hurt = Creature(5f, true, 100f);
                var nearlyFull = Creature(5f, true, 195f);
                var wild = Creature(5f, false, 100f);
                var distant = Creature(40f, true, 100f);
                var dead = Creature(5f, true, 0f);

                Host.PressH();
                // 1.02 s covers one full second of healing. The hurt wolf goes 100 → 110, the
                // nearly full one 195 → 200 (capped), and the wild, distant and dead ones stay as
                // they were. With healing off, none changes.
                Engine.Run(1.02f);
                var expected = enabled ? new[] { 110f, 200f, 100f, 100f, 0f } : new[] { 100f, 195f, 100f, 100f, 0f };
                Assert.Equal(expected, new List<Character> { hurt, nearlyFull, wild, distant, dead }.ConvertAll(c => c.GetHealth()));
            }
        }
    }
}
