/*
 * Acts as the BepInEx plugin entry point: Awake binds the settings, applies the assembly's Harmony
 * patches, and starts a coroutine that loads audio clips from a Shanties folder beside the plugin.
 * Loaded clips go into the static Shanties array, which the ship and campfire audio components
 * read once AudioReady is true. If the folder has no audio files, or none of them load, a
 * generated eight-second tone becomes the only track.
 */
using System.Collections;
using System.IO;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using HarmonyLib;
using UnityEngine.Networking;

namespace VikingShanties
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInProcess("valheim.exe")]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "dalnoria.VikingShanties";
        public const string PluginName = "Viking Shanties";
        public const string PluginVersion = "1.0.13";

        public static Plugin Instance { get; private set; }
        public BepInEx.Logging.ManualLogSource Log => Logger;
        public static AudioClip[] Shanties { get; private set; }
        public static bool AudioReady { get; private set; }

        private Harmony harmony;

        private void Awake()
        {
            Instance = this;
            // Settings are bound before loading starts, because the loader's call to
            // UpdateSongChoices needs SongMode to be bound already.
            ModConfig.Init(Config);

            harmony = new Harmony(PluginGuid);
            // Applies the Harmony patch classes in this assembly under the plugin id. UnpatchSelf
            // in OnDestroy removes only the patches made under that id.
            harmony.PatchAll();
            Log.LogInfo($"{PluginName} v{PluginVersion} loaded");

            // Loading runs as a coroutine spread across frames. Until it finishes, Shanties is
            // null and AudioReady is false.
            StartCoroutine(LoadAudioFiles());
        }

        private void OnDestroy()
        {
            harmony?.UnpatchSelf();
        }

        private IEnumerator LoadAudioFiles()
        {
            string pluginDir = Path.GetDirectoryName(Info.Location);
            string shantiDir = Path.Combine(pluginDir, "Shanties");

            if (!Directory.Exists(shantiDir))
            {
                Directory.CreateDirectory(shantiDir);
            }

            var files = new List<string>();
            // The patterns are searched one after another, so all mp3 files come before the ogg
            // and wav files, and this order becomes the track index order.
            string[] extensions = { "*.mp3", "*.ogg", "*.wav" };
            foreach (var ext in extensions)
            {
                files.AddRange(Directory.GetFiles(shantiDir, ext));
            }

            if (files.Count == 0)
            {
                Log.LogInfo("No audio files in Shanties folder — using generated tone. Drop .mp3/.ogg/.wav files into the Shanties folder for custom music!");
                Shanties = new[] { CreateTestTone() };
                AudioReady = true;
                yield break;
            }

            Log.LogInfo($"Loading {files.Count} shanties...");
            var clips = new List<AudioClip>();

            foreach (var filePath in files)
            {
                var fileName = Path.GetFileName(filePath);
                var url = "file:///" + filePath.Replace("\\", "/");
                AudioType audioType = AudioType.UNKNOWN;
                var ext = Path.GetExtension(filePath).ToLower();
                if (ext == ".mp3" || ext == ".mpeg") audioType = AudioType.MPEG;
                else if (ext == ".ogg") audioType = AudioType.OGGVORBIS;
                else if (ext == ".wav") audioType = AudioType.WAV;

                using var request = UnityWebRequestMultimedia.GetAudioClip(url, audioType);
                // Each request is awaited before the next one starts, so files load one at a time.
                // The using declaration disposes each request at the end of its iteration.
                yield return request.SendWebRequest();

                if (request.result == UnityWebRequest.Result.Success)
                {
                    var clip = DownloadHandlerAudioClip.GetContent(request);
                    if (clip != null)
                    {
                        clip.name = Path.GetFileNameWithoutExtension(filePath);
                        clips.Add(clip);
                        Log.LogInfo($"  Loaded: {clip.name} ({clip.length:F1}s)");
                    }
                }
                else
                {
                    Log.LogWarning($"  Failed to load {fileName}: {request.error}");
                }
            }

            // If every file failed, the tone is used instead, so Shanties holds at least one clip
            // by the time AudioReady turns true.
            Shanties = clips.Count > 0 ? clips.ToArray() : new[] { CreateTestTone() };
            // The song list is rebuilt only on this path; the generated-tone early return leaves
            // SongMode as Init bound it.
            ModConfig.UpdateSongChoices(Shanties);
            AudioReady = true;
            Log.LogInfo($"{Shanties.Length} shanties ready");
        }

        private AudioClip CreateTestTone()
        {
            // 44100 Hz for 8 seconds gives 352800 mono samples.
            int sampleRate = 44100;
            int duration = 8;
            int samples = sampleRate * duration;
            var data = new float[samples];

            float[] notes = { 220f, 247f, 262f, 294f, 262f, 247f, 220f, 196f };
            float noteDuration = 0.5f;
            // Each note lasts 22050 samples, so the eight notes span 4 seconds and the phrase
            // plays twice.
            int samplesPerNote = (int)(sampleRate * noteDuration);

            for (int i = 0; i < samples; i++)
            {
                int noteIndex = (i / samplesPerNote) % notes.Length;
                float t = i / (float)sampleRate;
                float freq = notes[noteIndex];

                float wave = Mathf.Sin(2 * Mathf.PI * freq * t) * 0.5f;
                wave += Mathf.Sin(2 * Mathf.PI * freq * 1.5f * t) * 0.15f;
                wave += Mathf.Sin(2 * Mathf.PI * freq * 2f * t) * 0.1f;

                int localSample = i % samplesPerNote;
                float env = 1f;
                // sampleRate / 50 is 882 samples, or 20 ms. The amplitude ramps up over the first
                // 882 samples of each note and down over the last 882.
                if (localSample < sampleRate / 50)
                    env = localSample / (float)(sampleRate / 50);
                else if (localSample > samplesPerNote - sampleRate / 50)
                    env = (samplesPerNote - localSample) / (float)(sampleRate / 50);

                // The peak amplitude stays at or below (0.5 + 0.15 + 0.1) × 0.6 = 0.45.
                data[i] = wave * env * 0.6f;
            }

            var clip = AudioClip.Create("TestShanty", samples, 1, sampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
