/*
 * Checks how shanty tracks are gathered from Host.ShantyDir: each playable file becomes an
 * AudioClip named after the file, broken files are logged and skipped, and a generated tone stands
 * in when none loads. It also covers choosing tracks with the H key, plain or with Shift, against
 * the SongMode setting.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using VikingShanties;
using Xunit;

public class ShantyTests
{
    [Fact]
    public void FilesInTheShantiesFolder_LoadAsTracks_AndSongModeChoosesOne()
    {
        Host.WriteWav("Drunken Sailor.wav", 1.5f);
        Host.WriteWav("Wellerman.wav", 0.5f, 22050);
        // The config text fixes SongMode before loading; the second file's lower sample rate must
        // still give a 0.5 second clip.
        using var host = new Host("[Audio]\nSongMode = Wellerman\n");   // saved in an earlier game

        Assert.Equal(new[] { ("Drunken Sailor", 1.5f), ("Wellerman", 0.5f) },
            Plugin.Shanties.Select(c => (c.name, c.length)).OrderBy(t => t.name));
        Assert.Contains("2 shanties ready", host.Log.ToString());

        Assert.Equal("Wellerman", ModConfig.SongMode.Value);
        Host.PressH();
        Assert.Equal("Wellerman", host.Ship.GetComponent<AudioSource>().clip.name);
        Host.PressH(shift: true);   // a locked song stays on a skip
        Assert.Equal("Now playing: Wellerman", host.Player.LastMessage);
        Assert.Equal("Wellerman", host.Ship.GetComponent<AudioSource>().clip.name);

        // A SongMode naming a track that is not loaded reads back as Cycle.
        ModConfig.SongMode.Value = "Not Loaded";
        Assert.Equal("Cycle", ModConfig.SongMode.Value);
    }

    [Fact]
    public void ShiftH_OnAShip_PlaysTheNextTrackForEveryone()
    {
        Host.WriteWav("One.wav", 0.5f);
        Host.WriteWav("Two.wav", 0.5f);
        using var host = new Host();
        // A method group rather than a value, so each call looks the AudioSource up again after
        // presses that may add it.
        var shipMusic = host.Ship.GetComponent<AudioSource>;

        Host.PressH();
        string first = shipMusic().clip.name;
        Host.PressH(shift: true);

        // With two tracks, the skip must land on whichever one did not play first.
        string next = first == "One" ? "Two" : "One";
        Assert.Equal("Now playing: " + next, host.Player.LastMessage);
        Assert.Equal(next, shipMusic().clip.name);
        Assert.True(shipMusic().isPlaying);

        Host.PressH();
        // The third press comes after 2.1 seconds of engine time; whatever it plays must match the
        // index stored in the player's ZDO.
        Engine.Run(2.1f);
        Host.PressH();   // the track every client is told of plays here too
        int told = host.Player.GetComponent<ZNetView>().GetZDO().GetInt("VikingShanties_shantyIdx");
        Assert.Equal(Plugin.Shanties[told], shipMusic().clip);
    }

    [Fact]
    public void BrokenFilesAreWarnedAndSkipped_AndNoLoadableFileGivesTheTone()
    {
        Host.WriteWav("Good.wav", 0.5f);
        // Text in an .ogg file and an empty .mp3 file must each log a failure naming the file.
        File.WriteAllText(Path.Combine(Host.ShantyDir, "Broken.ogg"), "not audio");
        File.WriteAllText(Path.Combine(Host.ShantyDir, "Broken.mp3"), "");
        using (var host = new Host())
        {
            Assert.Contains("Failed to load Broken.ogg: ", host.Log.ToString());
            Assert.Contains("Failed to load Broken.mp3: ", host.Log.ToString());
            Assert.Equal(new[] { "Good" }, Plugin.Shanties.Select(c => c.name));
        }

        // Disposing the previous host removed the folder, as the check after the next block also
        // shows, so it is made again here.
        Directory.CreateDirectory(Host.ShantyDir);
        // A WAV header with no data fails to load and leaves no track, so the single fallback tone
        // is used.
        File.WriteAllText(Path.Combine(Host.ShantyDir, "Broken.wav"), "RIFF....WAVE");
        using (var host = new Host())
        {
            Assert.Equal(("TestShanty", 8f), (Plugin.Shanties.Single().name, Plugin.Shanties[0].length));
        }
        // After disposal the folder is gone again, so the next host starts without one.
        Assert.False(Directory.Exists(Host.ShantyDir));
        using (new Host())
        {
            Assert.True(Directory.Exists(Host.ShantyDir));   // made for the user
        }
    }
}
