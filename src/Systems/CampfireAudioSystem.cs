/*
 * Plays a looping 3D shanty from each campfire where players sing. One component is added lazily
 * to the fire's object and tracked in a static map keyed by the fire area. A second static map
 * records which fire each player is singing at, so StartSinging and StopSinging keep that fire's
 * dancer count in step with players joining and leaving. The first dancer starts a clip, later
 * dancers only raise the volume, and the last one to leave triggers a two-second fade-out.
 * FindNearbyFire filters fire areas by name so that torches, braziers and sconces don't count.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace VikingShanties.Systems
{
    /// <summary>
    /// Per-fire audio and player tracking, the campfire counterpart of the per-ship ShantyAudioSystem.
    /// </summary>
    public class CampfireAudioSystem : MonoBehaviour
    {
        /// <summary>
        /// GetOrCreate adds entries and OnDestroy removes them. Until removal, an entry can point
        /// at a destroyed component, which GetOrCreate checks for.
        /// </summary>
        private static readonly Dictionary<EffectArea, CampfireAudioSystem> fireAudioSystems =
            new Dictionary<EffectArea, CampfireAudioSystem>();

        // player -> fire they are singing at
        private static readonly Dictionary<Player, EffectArea> playerFires = new Dictionary<Player, EffectArea>();

        private AudioSource audioSource;
        private int dancerCount;
        private float baseVolume;
        private Coroutine fadeCoroutine;

        public static bool IsSingingAtFire(Player player)
        {
            return player != null && playerFires.ContainsKey(player);
        }

        public static EffectArea GetPlayerFire(Player player)
        {
            return playerFires.TryGetValue(player, out var fire) ? fire : null;
        }

        public static void StartSinging(Player player, EffectArea fire, int shantyIndex)
        {
            if (player == null || fire == null)
            {
                return;
            }

            playerFires[player] = fire;
            GetOrCreate(fire).AddDancer(shantyIndex);
        }

        public static void StopSinging(Player player)
        {
            if (player == null)
            {
                return;
            }

            if (playerFires.TryGetValue(player, out var fire))
            {
                playerFires.Remove(player);
                // Uses Get rather than GetOrCreate, so stopping never adds a component to a fire.
                // The null-conditional call covers a fire that has no component.
                Get(fire)?.RemoveDancer();
            }
        }

        /// <summary>
        /// Finds a fire area within range that is a real campfire (not a torch, brazier or sconce).
        /// </summary>
        public static EffectArea FindNearbyFire(Player player, float range)
        {
            var area = EffectArea.IsPointInsideArea(player.transform.position, EffectArea.Type.Fire, range);
            if (area == null)
            {
                return null;
            }

            // Torches, braziers and sconces are fire areas too, but they are not singing spots.
            string objName = area.gameObject.name.ToLower();
            var areaParent = area.transform.parent;
            // Without a parent this is an empty string, so every parent test fails.
            string parentName = areaParent != null ? areaParent.gameObject.name.ToLower() : "";

            if (objName.Contains("torch") || parentName.Contains("torch")
                || objName.Contains("brazier") || parentName.Contains("brazier")
                || objName.Contains("sconce") || parentName.Contains("sconce"))
            {
                return null;
            }

            return area;
        }

        internal static CampfireAudioSystem GetOrCreate(EffectArea fire)
        {
            if (fire == null)
            {
                return null;
            }

            // The system != null check skips an entry whose component Unity has destroyed, and a
            // new component replaces it.
            if (fireAudioSystems.TryGetValue(fire, out var system) && system != null)
            {
                return system;
            }

            var newSystem = fire.gameObject.AddComponent<CampfireAudioSystem>();
            fireAudioSystems[fire] = newSystem;
            return newSystem;
        }

        internal static CampfireAudioSystem Get(EffectArea fire)
        {
            if (fire != null && fireAudioSystems.TryGetValue(fire, out var system))
            {
                return system;
            }

            return null;
        }

        private void Awake()
        {
            baseVolume = ModConfig.ShantyVolume.Value;

            audioSource = gameObject.AddComponent<AudioSource>();
            // The sound is fully 3D with logarithmic falloff starting at 3 m, and it has no
            // doppler shift.
            audioSource.spatialBlend = 1f;
            audioSource.rolloffMode = AudioRolloffMode.Logarithmic;
            audioSource.minDistance = 3f;
            audioSource.maxDistance = ModConfig.MaxHearingDistance.Value;
            audioSource.loop = true;
            audioSource.playOnAwake = false;
            audioSource.volume = baseVolume;
            audioSource.dopplerLevel = 0f;
        }

        public void AddDancer(int shantyIndex)
        {
            dancerCount++;

            // A singer who joins during a fade cancels it, and the volume returns to the
            // dancer-based level.
            if (fadeCoroutine != null)
            {
                StopCoroutine(fadeCoroutine);
                fadeCoroutine = null;
                audioSource.volume = GetTargetVolume();
            }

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

            // The index wraps to the track count: index 5 with 3 tracks plays track 2.
            int idx = shantyIndex % shanties.Length;
            audioSource.clip = shanties[idx];
            audioSource.volume = GetTargetVolume();
            audioSource.Play();
        }

        public void ChangeSong(int shantyIndex)
        {
            var shanties = Plugin.Shanties;
            if (shanties == null || shanties.Length == 0 || !Plugin.AudioReady)
            {
                return;
            }

            int idx = shantyIndex % shanties.Length;
            audioSource.clip = shanties[idx];
            audioSource.Play();
        }

        public void RemoveDancer()
        {
            dancerCount = Mathf.Max(0, dancerCount - 1);

            if (dancerCount == 0)
            {
                // Checking fadeCoroutine stops a second fade from starting while one is already
                // running.
                if (audioSource.isPlaying && fadeCoroutine == null)
                {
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

            // With a base of 0.4 and 3 dancers this gives 0.4 + 0.2 = 0.6. Callers only run it
            // with at least one dancer, so the bonus is never negative.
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
                // On the last frame, elapsed / duration may pass 1, but Lerp clamps it, so the
                // volume ends at 0.
                audioSource.volume = Mathf.Lerp(startVol, 0f, elapsed / duration);
                yield return null;
            }

            audioSource.Stop();
            // The volume is reset after stopping so the source is not left silent for its next
            // start.
            audioSource.volume = baseVolume;
            fadeCoroutine = null;
        }

        private void OnDestroy()
        {
            // The fire shares this object, so the fire's map entry is dropped when this component
            // is destroyed.
            var fire = GetComponent<EffectArea>();
            if (fire != null)
            {
                fireAudioSystems.Remove(fire);
            }
        }
    }
}
