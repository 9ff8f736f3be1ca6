/*
 * Speeds up three kinds of recovery for the local player while singing at a fire, each behind its
 * own config switch and a multiplier above 1. Each patch lets the game run its normal update and
 * then adds (multiplier − 1) times that frame's progress. The three are the resting effect's
 * timer, the food regen timer, and the eitr gained that frame.
 */
using HarmonyLib;
using VikingShanties.Systems;

namespace VikingShanties.Patches
{
    public static class RestingPatches
    {
        /// <summary>
        /// By-ref field accessors let the postfixes add to these private fields in place.
        /// </summary>
        private static readonly AccessTools.FieldRef<StatusEffect, float> TimeRef =
            AccessTools.FieldRefAccess<StatusEffect, float>("m_time");

        private static readonly AccessTools.FieldRef<Player, float> FoodRegenTimerRef =
            AccessTools.FieldRefAccess<Player, float>("m_foodRegenTimer");

        [HarmonyPatch(typeof(Player), "UpdateEnvStatusEffects")]
        public static class PlayerUpdateEnvStatusEffectsPatch
        {
            public static void Postfix(Player __instance, float dt)
            {
                if (!ModConfig.Enabled.Value || !ModConfig.FasterRestingEnabled.Value) return;
                float speed = ModConfig.RestingSpeedMultiplier.Value;
                if (speed <= 1f) return;
                if (__instance != Player.m_localPlayer) return;
                if (!CampfireAudioSystem.IsSingingAtFire(__instance)) return;

                SEMan seman = __instance.GetSEMan();
                if (seman == null) return;
                StatusEffect resting = seman.GetStatusEffect(SEMan.s_statusEffectResting);
                if (resting == null) return;

                ref float time = ref TimeRef(resting);
                // Example: dt 0.5 with speed 3 adds 1 second, so the resting timer moves 1.5
                // seconds this update, three times the normal rate.
                time += dt * (speed - 1f);
            }
        }

        [HarmonyPatch(typeof(Player), "UpdateFood")]
        public static class PlayerUpdateFoodPatch
        {
            public static void Postfix(Player __instance, float dt, bool forceUpdate)
            {
                // Forced updates and non-positive dt are left untouched, so only regular frame
                // time is scaled.
                if (forceUpdate || dt <= 0f) return;

                if (!ModConfig.Enabled.Value || !ModConfig.FasterHealingEnabled.Value) return;
                float speed = ModConfig.HealingSpeedMultiplier.Value;
                if (speed <= 1f) return;
                if (__instance != Player.m_localPlayer) return;
                if (!CampfireAudioSystem.IsSingingAtFire(__instance)) return;

                ref float timer = ref FoodRegenTimerRef(__instance);
                // The game's update has already added dt; the extra time brings the next food
                // regen tick sooner.
                timer += dt * (speed - 1f);
            }
        }

        // Boosts eitr regen by topping up the just-applied delta.
        [HarmonyPatch(typeof(Player), "UpdateStats", new[] { typeof(float) })]
        public static class PlayerUpdateStatsEitrPatch
        {
            // __state carries the eitr value from before the game's update into the postfix.
            public static void Prefix(Player __instance, out float __state)
            {
                __state = __instance.GetEitr();
            }

            public static void Postfix(Player __instance, float __state)
            {
                if (!ModConfig.Enabled.Value || !ModConfig.FasterEitrEnabled.Value) return;
                float speed = ModConfig.EitrSpeedMultiplier.Value;
                if (speed <= 1f) return;
                if (__instance != Player.m_localPlayer) return;
                if (!CampfireAudioSystem.IsSingingAtFire(__instance)) return;

                float delta = __instance.GetEitr() - __state;
                // Only gains are boosted; example: a gain of 2 with speed 1.5 adds 1 more, and a
                // frame with no gain or a loss adds nothing.
                if (delta <= 0f) return;
                __instance.AddEitr(delta * (speed - 1f));
            }
        }
    }
}
