/*
 * Holds the mod's settings as static BepInEx config entries that the rest of the code reads
 * through .Value, so every field stays null until Init has run. Init binds each entry once to the
 * plugin's ConfigFile and attaches ranges or fixed choice lists through ConfigDescription, so
 * BepInEx's acceptable-value checks apply to them. SongMode works differently: Init binds it as
 * free text, UpdateSongChoices later removes and rebinds it with the loaded track names, and
 * GetForcedSongIndex turns its text back into a track index.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace VikingShanties
{
    public static class ModConfig
    {
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<KeyCode> DanceKey;
        public static ConfigEntry<float> Cooldown;
        public static ConfigEntry<string> EmoteMode;
        public static ConfigEntry<string> SongMode;

        // Audio
        public static ConfigEntry<float> ShantyVolume;
        public static ConfigEntry<float> MaxHearingDistance;
        public static ConfigEntry<bool> MoreDancersLouder;
        public static ConfigEntry<bool> FadeGameMusic;
        public static ConfigEntry<float> MusicFadeAmount;

        // Resting fire (cosmetic bonus that can be disabled if it looks like a cheat mod)
        public static ConfigEntry<bool> FasterRestingEnabled;
        public static ConfigEntry<float> RestingSpeedMultiplier;
        public static ConfigEntry<bool> FasterHealingEnabled;
        public static ConfigEntry<float> HealingSpeedMultiplier;
        public static ConfigEntry<bool> FasterEitrEnabled;
        public static ConfigEntry<float> EitrSpeedMultiplier;

        // Pet healing (tamed creatures heal at a fire)
        public static ConfigEntry<bool> PetHealingEnabled;
        public static ConfigEntry<float> PetHealRadius;
        public static ConfigEntry<float> PetHealPercentPerSecond;

        /// <summary>
        /// Must run before any entry is read, and Plugin.Awake calls it first. Each Bind names a
        /// section and a key, which gives the groups General, Emote, Audio, Resting and Pets.
        /// </summary>
        public static void Init(ConfigFile config)
        {
            Enabled = config.Bind("General", "Enabled", true, "Enable or disable Viking Shanties");
            DanceKey = config.Bind("General", "DanceKey", KeyCode.H, "Hotkey to start dancing and singing on a ship");
            Cooldown = config.Bind("General", "Cooldown", 3f, new ConfigDescription("Cooldown in seconds between dance toggles",
                new AcceptableValueRange<float>(0f, 30f)));

            // Only the three listed strings are acceptable values for this entry.
            EmoteMode = config.Bind("Emote", "EmoteMode", "Cycle", new ConfigDescription(
                "Which emote to perform on the boat",
                new AcceptableValueList<string>("Cycle", "Dance", "Headbang")
            ));

            // Bound here with no list of choices, because track names are not known until audio
            // loading finishes; UpdateSongChoices rebinds it later and keeps the saved song if loaded.
            SongMode = config.Bind("Audio", "SongMode", "Cycle", new ConfigDescription(
                "Which shanty to play. 'Cycle' rotates through all tracks. Other options lock to a specific song."
            ));
            // ShantyVolume and MaxHearingDistance are read once, in each audio component's Awake,
            // so a later change reaches only ship or fire sources created after it.
            ShantyVolume = config.Bind("Audio", "ShantyVolume", 0.4f, new ConfigDescription("Base volume of shanty playback",
                new AcceptableValueRange<float>(0f, 1f)));
            MaxHearingDistance = config.Bind("Audio", "MaxHearingDistance", 80f, new ConfigDescription("Maximum distance at which the shanty can be heard", new AcceptableValueRange<float>(10f, 200f)));
            // Read on every volume recalculation. Each dancer beyond the first adds 0.1, and the
            // result is capped at 1.
            MoreDancersLouder = config.Bind("Audio", "MoreDancersLouder", true, "Volume increases slightly with more dancers on the ship");
            FadeGameMusic = config.Bind("Audio", "FadeGameMusic", true,
                "Fade out Valheim's background music while you are singing, and fade it back in afterwards.");
            MusicFadeAmount = config.Bind("Audio", "MusicFadeAmount", 1f, new ConfigDescription(
                "How far to lower the game music while you sing. 1 = fully silent, 0.5 = half volume, 0 = no change.",
                new AcceptableValueRange<float>(0f, 1f)));

            // Resting fire
            FasterRestingEnabled = config.Bind("Resting", "FasterRestingEnabled", true,
                "Singing at a fire makes you Rested faster. Turn off if you consider this a cheat; the mod is purely cosmetic without it.");
            // The three speed multipliers in this group share a 1 to 3 range, inclusive at both
            // ends.
            RestingSpeedMultiplier = config.Bind("Resting", "RestingSpeedMultiplier", 2f, new ConfigDescription(
                "How much faster you become Rested while singing at a fire. 2 = twice as fast. 1 = off. Capped at 3. "
                + "Only applies where the game would already rest you (sheltered and near heat).",
                new AcceptableValueRange<float>(1f, 3f)));
            FasterHealingEnabled = config.Bind("Resting", "FasterHealingEnabled", true,
                "Singing at a fire makes food heal you faster. Turn off if you consider this a cheat. Never applies on a ship.");
            HealingSpeedMultiplier = config.Bind("Resting", "HealingSpeedMultiplier", 2f, new ConfigDescription(
                "How much faster food heals you while singing at a fire. 2 = twice as fast. 1 = off. Capped at 3. "
                + "Only speeds up the game's normal food regen; with no food eaten there is nothing to speed up.",
                new AcceptableValueRange<float>(1f, 3f)));
            FasterEitrEnabled = config.Bind("Resting", "FasterEitrEnabled", true,
                "Singing at a fire makes Eitr regenerate faster. Turn off if you consider this a cheat. Never applies on a ship.");
            EitrSpeedMultiplier = config.Bind("Resting", "EitrSpeedMultiplier", 2f, new ConfigDescription(
                "How much faster Eitr regenerates while singing at a fire. 2 = twice as fast. 1 = off. Capped at 3. "
                + "Only speeds up the game's normal Eitr regen; with no Eitr food eaten there is nothing to speed up.",
                new AcceptableValueRange<float>(1f, 3f)));

            // Pet healing
            PetHealingEnabled = config.Bind("Pets", "PetHealingEnabled", true,
                "Singing at a fire heals tamed creatures near the fire. Turn off if you consider this a cheat. Never applies on a ship.");
            PetHealRadius = config.Bind("Pets", "PetHealRadius", 15f, new ConfigDescription(
                "Radius in meters around the fire in which tamed creatures are healed while you sing.",
                new AcceptableValueRange<float>(3f, 100f)));
            // At the maximum of 10, a full heal takes 100 / 10 = 10 seconds. At the minimum of
            // 0.1, it takes 1000 seconds.
            PetHealPercentPerSecond = config.Bind("Pets", "PetHealPercentPerSecond", 1f, new ConfigDescription(
                "Percent of a tamed creature's max health healed per second while you sing at a fire. 1 = full heal in 100 seconds.",
                new AcceptableValueRange<float>(0.1f, 10f)));
        }

        /// <summary>
        /// Rebuilds the SongMode dropdown from the loaded tracks, keeping the previous selection if it is still available.
        /// </summary>
        public static void UpdateSongChoices(AudioClip[] shanties)
        {
            // With no tracks the entry keeps its first definition.
            if (shanties == null || shanties.Length == 0) return;

            // Each track gets one slot, and "Cycle" sits at index 0. Three clips named A, B and C
            // give ["Cycle", "A", "B", "C"], so a choice's index minus one is its track index.
            var choices = new string[shanties.Length + 1];
            choices[0] = "Cycle";
            for (int i = 0; i < shanties.Length; i++)
            {
                // Clip names are audio file names without their extension, set in
                // Plugin.LoadAudioFiles, or "TestShanty" for the generated tone.
                choices[i + 1] = shanties[i].name;
            }

            // The selection is captured before the entry is removed, so it can be applied to the
            // new binding below.
            string current = SongMode.Value;
            var file = SongMode.ConfigFile;
            var definition = SongMode.Definition;
            // The definition is removed first so that the next Bind creates a new entry carrying
            // the new acceptable-value list. If the definition were still bound, Bind would return
            // the existing entry unchanged.
            file.Remove(definition);
            // The static field is reassigned here, so other code must read ModConfig.SongMode each
            // time rather than keep the old entry.
            SongMode = file.Bind(definition, "Cycle", new ConfigDescription(
                "Which shanty to play. 'Cycle' rotates through all tracks. Other options lock to a specific song.",
                new AcceptableValueList<string>(choices)));

            // Keep the old selection only if its track still exists.
            foreach (var choice in choices)
            {
                // A saved value that names no loaded track is not reapplied, and the entry keeps
                // the value the new binding gave it.
                if (choice == current) { SongMode.Value = current; break; }
            }
        }

        /// <summary>
        /// Returns the locked track index, or -1 when singing should cycle tracks.
        /// </summary>
        public static int GetForcedSongIndex(AudioClip[] shanties)
        {
            // "Cycle", or a null track array, means no song is locked. An empty array falls
            // through the loop and also returns -1.
            if (shanties == null || SongMode.Value == "Cycle") return -1;
            for (int i = 0; i < shanties.Length; i++)
            {
                // The first track whose name equals the setting wins. With tracks [A, B] and
                // SongMode "B" the result is 1. A name that matches no track gives -1, the same
                // result as Cycle.
                if (shanties[i].name == SongMode.Value) return i;
            }
            return -1;
        }
    }
}
