/*
 * Gives each ship a looping 3D shanty source, added to the ship's object on first use and found
 * again through a static map keyed by the Ship. Callers add and remove dancers, and the dancer
 * count decides whether a clip starts, how loud it plays and when it fades out over two seconds.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace VikingShanties.Systems
{
    public class ShantyAudioSystem : MonoBehaviour
    {
        /// <summary>
        /// Keyed by Ship. The component lives on the ship's object, and OnDestroy removes its
        /// entry.
        /// </summary>
        private static readonly Dictionary<Ship, ShantyAudioSystem> shipAudioSystems = new Dictionary<Ship, ShantyAudioSystem>();

        private AudioSource audioSource;
        private int dancerCount;
        private float baseVolume;
        private Coroutine fadeCoroutine;

        public static ShantyAudioSystem GetOrCreate(Ship ship)
        {
            if (ship == null)
            {
                return null;
            }

            if (shipAudioSystems.TryGetValue(ship, out var system) && system != null)
            {
                return system;
            }

            var newSystem = ship.gameObject.AddComponent<ShantyAudioSystem>();
            shipAudioSystems[ship] = newSystem;
            return newSystem;
        }

        public static ShantyAudioSystem Get(Ship ship)
        {
            if (ship != null && shipAudioSystems.TryGetValue(ship, out var system))
            {
                return system;
            }

            return null;
        }

        /// <summary>
        /// The count of dancers added minus dancers removed, which never drops below zero.
        /// </summary>
        public int DancerCount => dancerCount;

        private void Awake()
        {
            baseVolume = ModConfig.ShantyVolume.Value;

            audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.spatialBlend = 1f;
            audioSource.rolloffMode = AudioRolloffMode.Logarithmic;
            // A 5 m minimum distance and a 0.3 doppler level set this source apart from the
            // campfire one.
            audioSource.minDistance = 5f;
            audioSource.maxDistance = ModConfig.MaxHearingDistance.Value;
            audioSource.loop = true;
            audioSource.playOnAwake = false;
            audioSource.volume = baseVolume;
            audioSource.dopplerLevel = 0.3f;
        }

        public void AddDancer(int shantyIndex)
        {
            dancerCount++;

            // Cancelling a running fade prevents the fade's Stop from cutting off the track for
            // the new singer and restores the dancer-based volume.
            if (fadeCoroutine != null)
            {
                StopCoroutine(fadeCoroutine);
                fadeCoroutine = null;
                audioSource.volume = GetTargetVolume();
            }

            // While a track is playing, a new dancer only changes the volume, and the clip keeps
            // running.
            if (audioSource.isPlaying)
            {
                audioSource.volume = GetTargetVolume();
                return;
            }

            var shanties = Plugin.Shanties;
            if (shanties == null || shanties.Length == 0 || !Plugin.AudioReady)
            {
                return;
            }

            // The caller picked the index (a locked song or the next in the rotation), so every
            // client plays the same track; it wraps to the track count.
            int idx = shantyIndex % shanties.Length;
            audioSource.clip = shanties[idx];

            audioSource.volume = GetTargetVolume();
            audioSource.Play();
            Plugin.Instance?.Log.LogInfo($"Now playing: {shanties[idx].name} ({shanties[idx].length:F1}s)");
        }

        public void ChangeSong(int shantyIndex)
        {
            var shanties = Plugin.Shanties;
            if (shanties == null || shanties.Length == 0 || !Plugin.AudioReady)
            {
                return;
            }

            // Unlike AddDancer this switches the track even while one is playing; the index is
            // wrapped to the track count.
            int idx = shantyIndex % shanties.Length;
            audioSource.clip = shanties[idx];
            audioSource.Play();
        }

        public void RemoveDancer()
        {
            // Extra removals clamp at zero, so the count cannot go negative.
            dancerCount = Mathf.Max(0, dancerCount - 1);

            if (dancerCount == 0)
            {
                if (audioSource.isPlaying && fadeCoroutine == null)
                {
                    // Fades over two seconds, then stops and resets the volume. Only one fade runs
                    // at a time.
                    fadeCoroutine = StartCoroutine(FadeOutAndStop(2f));
                }
            }
            else
            {
                audioSource.volume = GetTargetVolume();
            }
        }

        private float GetTargetVolume()
        {
            if (!ModConfig.MoreDancersLouder.Value)
            {
                return baseVolume;
            }

            // A base of 0.4 with 2 dancers gives 0.5. With 8 dancers, 0.4 + 0.7 = 1.1, which
            // clamps to 1.
            float bonus = (dancerCount - 1) * 0.1f;
            return Mathf.Clamp01(baseVolume + bonus);
        }

        private IEnumerator FadeOutAndStop(float duration)
        {
            float startVol = audioSource.volume;
            float elapsed = 0f;

            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                // Lerp clamps the fraction, so the last step lands on exactly 0.
                audioSource.volume = Mathf.Lerp(startVol, 0f, elapsed / duration);
                yield return null;
            }

            audioSource.Stop();
            audioSource.volume = baseVolume;
            fadeCoroutine = null;
        }

        private void OnDestroy()
        {
            // Drops this ship's entry so that a later GetOrCreate adds a new component.
            var ship = GetComponent<Ship>();
            if (ship != null)
            {
                shipAudioSystems.Remove(ship);
            }
        }
    }
}
