/*
 * Heals tamed creatures near the fire while the local player sings there. A Player.Update postfix
 * accumulates time into a one-second tick. On each tick it heals every living tamed character
 * within the configured radius by a percentage of its max health, never more than the health it is
 * missing.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using VikingShanties.Systems;

namespace VikingShanties.Patches
{
    public static class PetHealPatches
    {
        private const float TICK_SECONDS = 1f;

        /// <summary>
        /// Time accumulated toward the next tick; it resets to zero whenever the local player is
        /// not singing.
        /// </summary>
        private static float tickTimer;

        private static void HealPetsNear(Vector3 center, float radius, float fraction)
        {
            // Squared distances are compared so no square root is needed per character.
            float rSq = radius * radius;
            List<Character> chars = Character.GetAllCharacters();
            for (int i = 0; i < chars.Count; i++)
            {
                Character c = chars[i];
                if (c == null || c.IsDead()) continue;
                if (!c.IsTamed()) continue;
                if ((c.transform.position - center).sqrMagnitude > rSq) continue;

                float max = c.GetMaxHealth();
                float missing = max - c.GetHealth();
                if (missing <= 0f) continue;

                // Example: max 200 and fraction 0.05 would give 10, but with only 4 missing the
                // heal is 4.
                float amount = Mathf.Min(max * fraction, missing);
                if (amount > 0f)
                    c.Heal(amount, showText: false);
            }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        public static class PlayerUpdatePetHealPatch
        {
            public static void Postfix(Player __instance)
            {
                if (!ModConfig.Enabled.Value || !ModConfig.PetHealingEnabled.Value) return;
                if (__instance != Player.m_localPlayer) return;
                if (!CampfireAudioSystem.IsSingingAtFire(__instance))
                {
                    tickTimer = 0f;
                    return;
                }

                tickTimer += Time.deltaTime;
                if (tickTimer < TICK_SECONDS) return;
                // Subtracting instead of zeroing carries the overshoot forward; a timer of 1.02
                // leaves 0.02 toward the next tick.
                tickTimer -= TICK_SECONDS;

                EffectArea fire = CampfireAudioSystem.GetPlayerFire(__instance);
                // If the fire can't be resolved, the player's own position is the center.
                Vector3 center = fire != null ? fire.transform.position : __instance.transform.position;
                float radius = ModConfig.PetHealRadius.Value;
                // With 2 percent per second and a one-second tick, the fraction is 0.02 of max
                // health per tick.
                float fraction = ModConfig.PetHealPercentPerSecond.Value / 100f * TICK_SECONDS;

                if (radius <= 0f || fraction <= 0f) return;

                HealPetsNear(center, radius, fraction);
            }
        }
    }
}
