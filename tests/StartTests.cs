/*
 * Starts the plugin from a config file, then checks the bound setting values, the Harmony patch on
 * Player.Update and its removal on teardown.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingShanties;
using Xunit;

public class StartTests
{
    [Fact]
    public void Awake_BindsSettingsFromTheFile_PatchesTheGame_AndDestroyUnpatches()
    {
        // Cooldown 99 lies outside its range, Spin is not an allowed EmoteMode, and
        // MaxHearingDistance is absent from the text.
        using var host = new Host("Cooldown = 99\nDanceKey = J\n[Emote]\nEmoteMode = Spin\n[Audio]\nShantyVolume = 0.7\n");

        Assert.Equal(30f, ModConfig.Cooldown.Value);           // a range clamps
        Assert.Equal(KeyCode.J, ModConfig.DanceKey.Value);
        Assert.Equal("Cycle", ModConfig.EmoteMode.Value);       // a list falls back
        Assert.Equal(0.7f, ModConfig.ShantyVolume.Value);
        Assert.Equal(80f, ModConfig.MaxHearingDistance.Value);  // missing key: default
        Assert.Contains("Viking Shanties v1.0.13 loaded", host.Log.ToString());
        var update = AccessTools.Method(typeof(Player), "Update");
        Assert.Contains(Plugin.PluginGuid, Harmony.GetPatchInfo(update).Owners);

        // Destroying the loader takes effect after one engine step, after which no patched method
        // may list the plugin's GUID as an owner.
        Object.Destroy(host.Loader);
        Engine.Step();
        Assert.DoesNotContain(Plugin.PluginGuid, Harmony.GetAllPatchedMethods().SelectMany(m => Harmony.GetPatchInfo(m).Owners));
    }
}
