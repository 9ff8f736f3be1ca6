/*
 * Turns the dance key into dancing on the local ship or singing at a fire within 10 units. Shift
 * plus the key picks the next song for the current boat or fire and broadcasts it. Starting picks
 * an emote and a shanty index, attaches the player to the ship or registers them with the fire,
 * and sends the matching network event. Stopping goes through StopEmote, whose postfix undoes
 * both. Other patches freeze controls and block interaction while dancing or singing, and clean up
 * on death.
 */
using HarmonyLib;
using UnityEngine;
using VikingShanties.Systems;

namespace VikingShanties.Patches
{
    public static class PlayerPatches
    {
        private static readonly string[] BoatEmotes = { "dance", "headbang" };
        /// <summary>
        /// Time.time of the last start, used for the cooldown; it is also set when a boat dance is
        /// deferred.
        /// </summary>
        private static float lastDanceTime;
        /// <summary>
        /// Rotating counters that only grow; every use takes them modulo the array length.
        /// </summary>
        private static int nextEmoteIndex;
        private static int nextShantyIndex;
        /// <summary>
        /// Frames left before a deferred boat dance starts; nonzero only after the player was
        /// released from a seat or control.
        /// </summary>
        private static int pendingBoatDanceFrames;
        private const float FIRE_DETECT_RANGE = 10f;

        [HarmonyPatch(typeof(Player), "Update")]
        public static class PlayerUpdatePatch
        {
            public static void Postfix(Player __instance)
            {
                if (!ModConfig.Enabled.Value) return;
                // Remote players whose ZDO says dancing are caught up; the local player is skipped.
                ShantyNetworkSystem.CheckZDOState(__instance);
                if (__instance != Player.m_localPlayer) return;

                // While a deferred start counts down, key input is ignored; the dance starts on
                // the frame the count reaches zero.
                if (pendingBoatDanceFrames > 0)
                {
                    pendingBoatDanceFrames--;
                    if (pendingBoatDanceFrames == 0)
                        StartBoatDancing(__instance);
                    return;
                }
                // Key presses while chat, the console, a text prompt or the inventory is open are
                // not treated as the dance key.
                if (Chat.instance != null && Chat.instance.HasFocus()) return;
                if (Console.instance != null && Console.instance.m_chatWindow.gameObject.activeInHierarchy)
                    return;
                if (TextInput.IsVisible()) return;
                if (InventoryGui.IsVisible()) return;

                if (ZInput.GetKeyDown(ModConfig.DanceKey.Value))
                {
                    // Either Shift key, read through Unity's Input, turns the press into a song
                    // skip.
                    if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                    {
                        HandleSkipSong(__instance);
                        return;
                    }
                    HandleDanceToggle(__instance);
                }
            }
        }

        private static void HandleSkipSong(Player player)
        {
            AudioClip[] shanties = Plugin.Shanties;
            if (shanties == null || shanties.Length == 0) return;

            // The index is picked before checking state, so the rotation advances even when the
            // player is neither dancing nor singing.
            int shantyIdx = PickShantyIndex();

            if (BoatAttachSystem.IsAttached(player))
            {
                Ship ship = BoatAttachSystem.GetAttachedShip(player);
                if (ship == null) return;
                ShantyNetworkSystem.SendSongChanged(ship, shantyIdx);
                player.Message(MessageHud.MessageType.Center,
                    $"Now playing: {shanties[shantyIdx % shanties.Length].name}");
                return;
            }

            if (CampfireAudioSystem.IsSingingAtFire(player))
            {
                EffectArea fire = CampfireAudioSystem.GetPlayerFire(player);
                if (fire == null) return;
                ShantyNetworkSystem.SendSongChanged(fire, shantyIdx);
                player.Message(MessageHud.MessageType.Center,
                    $"Now playing: {shanties[shantyIdx % shanties.Length].name}");
                return;
            }
        }

        /// <summary>
        /// Checks run in order: an active boat dance is stopped, then fire singing is stopped, and
        /// only otherwise is a start attempted, so the cooldown limits starts but never stops.
        /// </summary>
        private static void HandleDanceToggle(Player player)
        {
            if (BoatAttachSystem.IsAttached(player))
            {
                StopBoatDancing(player);
                return;
            }

            if (CampfireAudioSystem.IsSingingAtFire(player))
            {
                StopFireSinging(player);
                return;
            }

            if (Time.time - lastDanceTime < ModConfig.Cooldown.Value)
                return;

            Ship localShip = Ship.GetLocalShip();
            if (localShip != null)
            {
                IDoodadController controller = player.GetDoodadController();
                // A doodad controller that is not the Ship itself is treated as steering, and the
                // dance is refused.
                if (controller != null && !(controller is Ship))
                {
                    player.Message(MessageHud.MessageType.Center,
                        "Can't dance while steering!");
                    return;
                }

                bool attached = player.IsAttached();
                // A seated or controlling player is released first, and the dance starts three
                // Update frames later through pendingBoatDanceFrames rather than in the same frame
                // as the release.
                if (attached || controller != null)
                {
                    if (attached)
                        player.AttachStop();
                    if (controller != null)
                        player.StopDoodadControl();
                    lastDanceTime = Time.time;
                    pendingBoatDanceFrames = 3;
                    return;
                }

                StartBoatDancing(player);
                return;
            }

            // Off a ship, only a fire within FIRE_DETECT_RANGE starts singing; with none nearby
            // the press does nothing.
            EffectArea fire = CampfireAudioSystem.FindNearbyFire(player, FIRE_DETECT_RANGE);
            if (fire != null)
            {
                StartFireSinging(player, fire);
                return;
            }
        }

        /// <summary>
        /// The modes "Dance" and "Headbang" fix the emote; any other value alternates dance,
        /// headbang, dance, and so on.
        /// </summary>
        private static string PickEmote()
        {
            string mode = ModConfig.EmoteMode.Value;
            if (mode == "Dance") return "dance";
            if (mode == "Headbang") return "headbang";
            string emote = BoatEmotes[nextEmoteIndex % BoatEmotes.Length];
            nextEmoteIndex++;
            return emote;
        }

        private static int PickShantyIndex()
        {
            AudioClip[] shanties = Plugin.Shanties;
            if (shanties == null || shanties.Length == 0) return 0;

            // A non-negative forced index from config overrides rotation and leaves the counter
            // unchanged.
            int forced = ModConfig.GetForcedSongIndex(shanties);
            if (forced >= 0) return forced;

            // Example: with 3 shanties, successive calls return 0, 1, 2, 0.
            int idx = nextShantyIndex % shanties.Length;
            nextShantyIndex++;
            return idx;
        }

        private static void StartBoatDancing(Player player)
        {
            lastDanceTime = Time.time;

            if (player.IsAttached())
                player.AttachStop();

            string emote = PickEmote();
            // If the emote fails, nothing is attached or sent, but lastDanceTime is already set,
            // so the cooldown still applies.
            if (!player.StartEmote(emote, false))
                return;

            // The start RPC handler skips the local player, so this client's attachment and audio
            // are set up only here.
            BoatAttachSystem.AttachToShip(player);

            int shantyIdx = PickShantyIndex();
            ShantyNetworkSystem.SendDanceStarted(player, shantyIdx);

            // The audio comes from the ship found under the player; if none is found, no local
            // dancer is added, though the start was already broadcast.
            Ship ship = BoatAttachSystem.FindShipUnderPlayer(player);
            if (ship != null)
                ShantyAudioSystem.GetOrCreate(ship).AddDancer(shantyIdx);
        }

        private static void StopBoatDancing(Player player)
        {
            // StopEmote goes through the patched method, whose Postfix detaches, sends the stop and
            // removes the dancer, once.
            Traverse.Create(player).Method("StopEmote").GetValue();
        }

        private static void StartFireSinging(Player player, EffectArea fire)
        {
            lastDanceTime = Time.time;

            if (player.IsAttached())
                player.AttachStop();

            string emote = PickEmote();
            if (!player.StartEmote(emote, false))
                return;

            int shantyIdx = PickShantyIndex();
            // The local singing state is set here; the fire start RPC handler skips the local
            // player, so it does not add this singer twice.
            CampfireAudioSystem.StartSinging(player, fire, shantyIdx);
            ShantyNetworkSystem.SendFireSingStarted(player, fire, shantyIdx);
        }

        private static void StopFireSinging(Player player)
        {
            Traverse.Create(player).Method("StopEmote").GetValue();
            ShantyNetworkSystem.SendFireSingStopped(player);
            CampfireAudioSystem.StopSinging(player);
        }

        [HarmonyPatch(typeof(Player), "SetControls")]
        public static class PlayerSetControlsPatch
        {
            public static void Prefix(Player __instance,
                ref Vector3 movedir,
                ref bool attack, ref bool attackHold,
                ref bool secondaryAttack, ref bool secondaryAttackHold,
                ref bool block, ref bool blockHold,
                ref bool jump, ref bool crouch,
                ref bool run, ref bool autoRun,
                ref bool dodge)
            {
                // While dancing on a boat or singing, every movement and combat input is cleared
                // before the game applies it, which keeps the player in place.
                bool shouldFreeze = BoatAttachSystem.IsAttached(__instance) ||
                                    CampfireAudioSystem.IsSingingAtFire(__instance);
                if (!shouldFreeze)
                    return;

                movedir = Vector3.zero;
                attack = false;
                attackHold = false;
                secondaryAttack = false;
                secondaryAttackHold = false;
                block = false;
                blockHold = false;
                jump = false;
                crouch = false;
                run = false;
                autoRun = false;
                dodge = false;
            }
        }

        [HarmonyPatch(typeof(Player), "Interact")]
        public static class PlayerInteractPatch
        {
            /// <summary>
            /// Returning false skips the original Interact, so nothing can be used while dancing or
            /// singing.
            /// </summary>
            public static bool Prefix(Player __instance)
            {
                return !BoatAttachSystem.IsAttached(__instance) &&
                       !CampfireAudioSystem.IsSingingAtFire(__instance);
            }
        }

        [HarmonyPatch(typeof(Player), "StopEmote")]
        public static class PlayerStopEmotePatch
        {
            public static void Postfix(Player __instance)
            {
                // Only the local player broadcasts a stop; remote players are detached through the
                // stop RPC.
                if (__instance != Player.m_localPlayer) return;

                if (BoatAttachSystem.IsAttached(__instance))
                {
                    // The ship is captured before detaching so its audio can still drop this
                    // dancer.
                    Ship ship = BoatAttachSystem.GetAttachedShip(__instance);
                    BoatAttachSystem.DetachFromShip(__instance);
                    ShantyNetworkSystem.SendDanceStopped(__instance);
                    if (ship != null)
                        ShantyAudioSystem.Get(ship)?.RemoveDancer();
                }

                // Checked separately from the boat branch, so both states are ended if both are
                // set.
                if (CampfireAudioSystem.IsSingingAtFire(__instance))
                {
                    ShantyNetworkSystem.SendFireSingStopped(__instance);
                    CampfireAudioSystem.StopSinging(__instance);
                }
            }
        }

        [HarmonyPatch(typeof(Player), "OnDeath")]
        public static class PlayerOnDeathPatch
        {
            /// <summary>
            /// Runs before death for any player: state is cleared locally for everyone, but only
            /// the local player sends the network stops.
            /// </summary>
            public static void Prefix(Player __instance)
            {
                if (BoatAttachSystem.IsAttached(__instance))
                {
                    Ship ship = BoatAttachSystem.GetAttachedShip(__instance);
                    BoatAttachSystem.DetachFromShip(__instance);
                    if (__instance == Player.m_localPlayer)
                        ShantyNetworkSystem.SendDanceStopped(__instance);
                    if (ship != null)
                        ShantyAudioSystem.Get(ship)?.RemoveDancer();
                }

                if (CampfireAudioSystem.IsSingingAtFire(__instance))
                {
                    if (__instance == Player.m_localPlayer)
                        ShantyNetworkSystem.SendFireSingStopped(__instance);
                    CampfireAudioSystem.StopSinging(__instance);
                }
            }
        }
    }
}
