/*
 * Lowers the game's music while the local player is dancing on a boat or singing at a fire, fading
 * over about two seconds. The postfix on MusicMan.Update scales the music source's volume by a
 * shared duck factor. It also records the game's volume and the volume it set. On the next frame,
 * the prefix restores the game's volume before MusicMan runs, so the reduction is never applied on
 * top of itself.
 */
using HarmonyLib;
using UnityEngine;
using VikingShanties.Systems;

namespace VikingShanties.Patches
{
    public static class MusicDuckPatches
    {
        private const float FadeSeconds = 2f;

        /// <summary>
        /// Current volume multiplier: 1 means no ducking, and the lowest value is 1 minus the
        /// configured fade amount.
        /// </summary>
        private static float duck = 1f;
        private static float gameVolume;
        private static float appliedVolume;
        private static bool applied;

        private static bool ShouldDuck()
        {
            if (!ModConfig.Enabled.Value || !ModConfig.FadeGameMusic.Value) return false;
            Player localPlayer = Player.m_localPlayer;
            return localPlayer != null &&
                   (BoatAttachSystem.IsAttached(localPlayer) || CampfireAudioSystem.IsSingingAtFire(localPlayer));
        }

        private static AudioSource GetMusicSource(MusicMan music)
            => Traverse.Create(music).Field("m_musicSource").GetValue<AudioSource>();

        [HarmonyPatch(typeof(MusicMan), "Update")]
        public static class MusicManUpdatePatch
        {
            public static void Prefix(MusicMan __instance)
            {
                if (!applied) return;

                AudioSource musicSource = GetMusicSource(__instance);
                // Restores only if the volume is still the value set last frame; if something else
                // changed it since, that newer value is kept.
                if (musicSource != null && Mathf.Approximately(musicSource.volume, appliedVolume))
                    musicSource.volume = gameVolume;
                applied = false;
            }

            public static void Postfix(MusicMan __instance)
            {
                float target = ShouldDuck() ? 1f - ModConfig.MusicFadeAmount.Value : 1f;
                // Moves at most 0.5 per second; a fade amount of 0.6 takes 1.2 seconds to go from
                // 1 to 0.4. Unscaled time keeps the fade moving when game time is paused.
                duck = Mathf.MoveTowards(duck, target, Time.unscaledDeltaTime / FadeSeconds);

                // At full volume nothing is written, so applied stays false and the next prefix
                // does nothing.
                if (duck >= 1f) return;

                AudioSource musicSource = GetMusicSource(__instance);
                if (musicSource == null) return;

                gameVolume = musicSource.volume;
                appliedVolume = gameVolume * duck;
                musicSource.volume = appliedVolume;
                applied = true;
            }
        }
    }
}
