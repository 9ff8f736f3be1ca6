/*
 * Detaches every attached player from a ship before it is destroyed, and registers the shanty
 * network handlers after each ZNet.Awake.
 */
using System.Collections.Generic;
using HarmonyLib;
using VikingShanties.Systems;

namespace VikingShanties.Patches
{
    public static class ShipPatches
    {
        [HarmonyPatch(typeof(Ship), "OnDestroyed")]
        public static class ShipOnDestroyedPatch
        {
            public static void Prefix(Ship __instance)
            {
                // m_players is private and read by reflection; a null list skips detaching.
                List<Player> players = Traverse.Create(__instance).Field("m_players").GetValue<List<Player>>();
                if (players != null)
                {
                    foreach (Player player in players)
                    {
                        if (BoatAttachSystem.IsAttached(player))
                            BoatAttachSystem.DetachFromShip(player);
                    }
                }
            }
        }

        [HarmonyPatch(typeof(ZNet), "Awake")]
        public static class ZNetAwakePatch
        {
            public static void Postfix()
            {
                ShantyNetworkSystem.Register();
            }
        }
    }
}
