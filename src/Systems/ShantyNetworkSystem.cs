/*
 * Shares dancing and fire singing between clients through five routed RPCs and two fields on the
 * player's ZDO. Each Send method broadcasts to everyone, and handlers ignore dedicated servers and
 * the local player's own events. Handlers find the player, ship or fire by ZDOID and update its
 * attachment and audio. Boat dancing is also written to the player's ZDO, so CheckZDOState, called
 * from every remote player's Update, can attach dancers whose start event this client did not
 * receive.
 */
using HarmonyLib;
using UnityEngine;

namespace VikingShanties.Systems
{
    public static class ShantyNetworkSystem
    {
        private const string RPC_DANCE_START = "VikingShanties_DanceStart";
        private const string RPC_DANCE_STOP = "VikingShanties_DanceStop";
        private const string RPC_FIRE_SING_START = "VikingShanties_FireStart";
        private const string RPC_FIRE_SING_STOP = "VikingShanties_FireStop";
        private const string RPC_SONG_CHANGE = "VikingShanties_SongChange";

        private const string ZDO_DANCING = "VikingShanties_dancing";
        private const string ZDO_SHANTY_INDEX = "VikingShanties_shantyIdx";

        /// <summary>
        /// The ZRoutedRpc instance the handlers were last registered on.
        /// </summary>
        private static ZRoutedRpc registered;

        public static void Register()
        {
            // Register runs from ZNet.Awake, which makes a new ZRoutedRpc in each new session; the
            // handlers are registered once on each instance.
            if (registered == ZRoutedRpc.instance) return;
            // With no routed RPC instance yet, registration is skipped, so a later call can still
            // register.
            if (ZRoutedRpc.instance == null) return;

            // The type parameters must match the argument order each Send method passes to
            // InvokeRoutedRPC.
            ZRoutedRpc.instance.Register<ZDOID, int>(RPC_DANCE_START, RPC_OnDanceStarted);
            ZRoutedRpc.instance.Register<ZDOID>(RPC_DANCE_STOP, RPC_OnDanceStopped);
            ZRoutedRpc.instance.Register<ZDOID, ZDOID, int>(RPC_FIRE_SING_START, RPC_OnFireSingStarted);
            ZRoutedRpc.instance.Register<ZDOID, ZDOID>(RPC_FIRE_SING_STOP, RPC_OnFireSingStopped);
            ZRoutedRpc.instance.Register<ZDOID, int, int>(RPC_SONG_CHANGE, RPC_OnSongChanged);
            registered = ZRoutedRpc.instance;
        }

        /// <summary>
        /// m_nview is private and read by reflection; callers use null-conditional access in case
        /// it is missing.
        /// </summary>
        private static ZNetView GetNView(Character character) => Traverse.Create(character).Field("m_nview").GetValue<ZNetView>();

        public static void SendDanceStarted(Player player, int shantyIndex)
        {
            if (ZRoutedRpc.instance == null) return;

            ZDOID id = player.GetZDOID();
            ZDO zdo = GetNView(player)?.GetZDO();
            if (zdo != null)
            {
                // The ZDO flag and index persist with the player, so clients that load the player
                // later can still pick up the dance in CheckZDOState.
                zdo.Set(ZDO_DANCING, true);
                zdo.Set(ZDO_SHANTY_INDEX, shantyIndex);
            }

            // A target of 0 sends the RPC to every peer.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RPC_DANCE_START, id, shantyIndex);
        }

        public static void SendDanceStopped(Player player)
        {
            if (ZRoutedRpc.instance == null) return;

            ZDOID id = player.GetZDOID();
            ZDO zdo = GetNView(player)?.GetZDO();
            if (zdo != null)
                zdo.Set(ZDO_DANCING, false);

            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RPC_DANCE_STOP, id);
        }

        private static void RPC_OnDanceStarted(long sender, ZDOID playerZdoid, int shantyIndex)
        {
            // Dedicated servers have no audio or local visuals to update, so they ignore the
            // event.
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;

            GameObject playerObj = ZNetScene.instance?.FindInstance(playerZdoid);
            if (playerObj == null) return;

            Player player = playerObj.GetComponent<Player>();
            if (player == null) return;

            // The local player already attached themselves and started the music before sending,
            // so their own echo is skipped, as the fire handlers do.
            if (player == Player.m_localPlayer) return;
            // The player is attached before the ship lookup, so even with no ship found the remote
            // player is attached.
            BoatAttachSystem.AttachToShip(player);

            Ship ship = BoatAttachSystem.FindShipUnderPlayer(player);
            if (ship == null) return;

            ShantyAudioSystem.GetOrCreate(ship).AddDancer(shantyIndex);
        }

        private static void RPC_OnDanceStopped(long sender, ZDOID playerZdoid)
        {
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;

            GameObject playerObj = ZNetScene.instance?.FindInstance(playerZdoid);
            if (playerObj == null) return;

            Player player = playerObj.GetComponent<Player>();
            // The local player's stop already detached them and removed their dancer.
            if (player == null || player == Player.m_localPlayer) return;

            // Falls back to the ship under the player when no attachment is recorded, so the
            // dancer count can still drop.
            Ship ship = BoatAttachSystem.GetAttachedShip(player);
            if (ship == null)
                ship = BoatAttachSystem.FindShipUnderPlayer(player);

            BoatAttachSystem.DetachFromShip(player);

            if (ship != null)
                ShantyAudioSystem.Get(ship)?.RemoveDancer();
        }

        /// <summary>
        /// The fire's identity comes from a ZNetView on it or a parent; None means it can't be
        /// sent.
        /// </summary>
        private static ZDOID GetFireZDOID(EffectArea fire)
        {
            if (fire == null) return ZDOID.None;
            ZNetView nv = fire.GetComponentInParent<ZNetView>();
            if (nv == null) return ZDOID.None;
            return nv.GetZDO()?.m_uid ?? ZDOID.None;
        }

        private static EffectArea FindFireByZDOID(ZDOID zdoid)
        {
            if (zdoid == ZDOID.None) return null;
            GameObject obj = ZNetScene.instance?.FindInstance(zdoid);
            if (obj == null) return null;
            // The ZDOID resolves to the networked object, and the EffectArea is searched among its
            // children, mirroring GetFireZDOID's parent lookup.
            return obj.GetComponentInChildren<EffectArea>();
        }

        public static void SendFireSingStarted(Player player, EffectArea fire, int shantyIndex)
        {
            if (ZRoutedRpc.instance == null) return;

            ZDOID fireZdoid = GetFireZDOID(fire);
            // A fire without a network identity is not broadcast.
            if (fireZdoid == ZDOID.None) return;

            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RPC_FIRE_SING_START,
                player.GetZDOID(), fireZdoid, shantyIndex);
        }

        public static void SendFireSingStopped(Player player)
        {
            if (ZRoutedRpc.instance == null) return;

            // The fire comes from the player's current singing state; PlayerPatches sends this
            // before calling StopSinging.
            EffectArea fire = CampfireAudioSystem.GetPlayerFire(player);
            ZDOID fireZdoid = GetFireZDOID(fire);
            if (fireZdoid == ZDOID.None) return;

            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RPC_FIRE_SING_STOP,
                player.GetZDOID(), fireZdoid);
        }

        private static void RPC_OnFireSingStarted(long sender, ZDOID playerZdoid, ZDOID fireZdoid, int shantyIndex)
        {
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;

            GameObject playerObj = ZNetScene.instance?.FindInstance(playerZdoid);
            // If the player object isn't loaded here, the event still applies to the fire.
            if (playerObj != null)
            {
                Player player = playerObj.GetComponent<Player>();
                if (player == Player.m_localPlayer)
                    return;
            }

            EffectArea fire = FindFireByZDOID(fireZdoid);
            if (fire == null) return;

            // Remote singers add only fire audio; no player state changes on this client.
            CampfireAudioSystem.GetOrCreate(fire)?.AddDancer(shantyIndex);
        }

        private static void RPC_OnFireSingStopped(long sender, ZDOID playerZdoid, ZDOID fireZdoid)
        {
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;

            GameObject playerObj = ZNetScene.instance?.FindInstance(playerZdoid);
            if (playerObj != null)
            {
                Player player = playerObj.GetComponent<Player>();
                if (player == Player.m_localPlayer)
                    return;
            }

            EffectArea fire = FindFireByZDOID(fireZdoid);
            if (fire == null) return;

            CampfireAudioSystem.Get(fire)?.RemoveDancer();
        }

        public static void SendSongChanged(Ship ship, int shantyIndex)
        {
            if (ZRoutedRpc.instance == null || ship == null) return;

            ZDOID id = ship.GetComponent<ZNetView>()?.GetZDO()?.m_uid ?? ZDOID.None;
            if (id == ZDOID.None) return;
            // The final argument tells the handler the target type: 0 for a ship, 1 for a fire.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RPC_SONG_CHANGE, id, shantyIndex, 0);
        }

        public static void SendSongChanged(EffectArea fire, int shantyIndex)
        {
            if (ZRoutedRpc.instance == null || fire == null) return;
            ZDOID id = GetFireZDOID(fire);
            if (id == ZDOID.None) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RPC_SONG_CHANGE, id, shantyIndex, 1);
        }

        private static void RPC_OnSongChanged(long sender, ZDOID targetZdoid, int shantyIndex, int targetType)
        {
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;

            GameObject obj = ZNetScene.instance?.FindInstance(targetZdoid);
            if (obj == null) return;

            // Any value other than 0 is handled as a fire.
            if (targetType == 0)
            {
                Ship ship = obj.GetComponent<Ship>();
                if (ship == null) return;
                ShantyAudioSystem.Get(ship)?.ChangeSong(shantyIndex);
            }
            else
            {
                EffectArea fire = obj.GetComponentInChildren<EffectArea>();
                if (fire == null) return;
                CampfireAudioSystem.Get(fire)?.ChangeSong(shantyIndex);
            }
        }

        public static void CheckZDOState(Player player)
        {
            // The local player's state is driven by its own key handling, so only remote players
            // are checked.
            if (player == null || player == Player.m_localPlayer) return;

            ZDO zdo = GetNView(player)?.GetZDO();
            if (zdo == null) return;

            if (zdo.GetBool(ZDO_DANCING, false))
            {
                // Attaching only when not attached lets this run every frame while adding each
                // dancer once; a false flag does nothing here, and remote detaching comes from the
                // stop RPC, death or ship destruction.
                if (!BoatAttachSystem.IsAttached(player))
                {
                    int shantyIdx = zdo.GetInt(ZDO_SHANTY_INDEX, 0);

                    BoatAttachSystem.AttachToShip(player);

                    Ship ship = BoatAttachSystem.FindShipUnderPlayer(player);
                    if (ship != null)
                        ShantyAudioSystem.GetOrCreate(ship).AddDancer(shantyIdx);
                }
            }
        }
    }
}
