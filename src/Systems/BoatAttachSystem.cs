using System.Collections.Generic;
using UnityEngine;

namespace VikingShanties.Systems
{
    /// <summary>
    /// Keeps a passenger fixed in the ship's local frame by rewriting their transform every
    /// LateUpdate, after the ship has moved.
    /// </summary>
    public class BoatAttachSystem : MonoBehaviour
    {
        /// <summary>
        /// At most one attachment per player; IsAttached and AttachToShip depend on the dictionary
        /// and the components staying in step.
        /// </summary>
        private static readonly Dictionary<Player, BoatAttachSystem> attachedPlayers = new Dictionary<Player, BoatAttachSystem>();

        private Ship attachedShip;
        private Vector3 localPosition;
        private Quaternion localRotation;
        private Rigidbody playerBody;

        public static bool IsAttached(Player player)
        {
            return player != null && attachedPlayers.ContainsKey(player);
        }

        public static Ship GetAttachedShip(Player player)
        {
            // Unlike IsAttached this has no null check, and a null key makes TryGetValue throw.
            if (attachedPlayers.TryGetValue(player, out var comp))
            {
                return comp.attachedShip;
            }

            return null;
        }

        public static Ship FindShipUnderPlayer(Player player)
        {
            // Local player: the game already tracks which ship they are on
            if (player == Player.m_localPlayer)
            {
                return Ship.GetLocalShip();
            }

            // Other players are found by scanning every ship, so the cost grows with the number of
            // loaded ships.
            foreach (var mono in Ship.Instances)
            {
                if (mono is Ship ship && ship.IsPlayerInBoat(player))
                {
                    return ship;
                }
            }

            return null;
        }

        public static bool IsDriver(Player player)
        {
            // Players attached to something (such as the helm) or holding a doodad controller
            // steer the ship and must not be pinned in place.
            return player.IsAttached() || player.GetDoodadController() != null;
        }

        public static void AttachToShip(Player player)
        {
            if (player == null || IsAttached(player))
            {
                return;
            }

            Ship ship = FindShipUnderPlayer(player);
            if (ship == null)
            {
                return;
            }

            // Player driving the boat
            if (IsDriver(player))
            {
                return;
            }

            // Create attachment (every boat passenger, not just the local player)
            var comp = player.gameObject.AddComponent<BoatAttachSystem>();
            comp.attachedShip = ship;
            // Position and rotation are stored relative to the ship so the player keeps their spot
            // on deck while it turns and rolls.
            comp.localPosition = ship.transform.InverseTransformPoint(player.transform.position);
            comp.localRotation = Quaternion.Inverse(ship.transform.rotation) * player.transform.rotation;
            comp.playerBody = player.GetComponent<Rigidbody>();

            attachedPlayers[player] = comp;
        }

        public static void DetachFromShip(Player player)
        {
            if (player == null)
            {
                return;
            }

            if (attachedPlayers.TryGetValue(player, out var comp))
            {
                // The entry is removed before Destroy because OnDestroy runs later, and a fresh
                // AttachToShip in between would otherwise be refused.
                attachedPlayers.Remove(player);

                if (comp != null)
                {
                    Destroy(comp);
                }
            }
        }

        private void LateUpdate()
        {
            // Unity's overloaded null check is also true for a destroyed ship, so a sunk or
            // unloaded ship releases the player here.
            if (attachedShip == null)
            {
                // Ship gone or player left it
                var player = GetComponent<Player>();
                if (player != null)
                {
                    DetachFromShip(player);
                }

                return;
            }

            // Use TransformPoint so the player's feet follow the ship's rotation (boards follow when boat rolls/tilts)
            Vector3 targetPos = attachedShip.transform.TransformPoint(localPosition);
            Quaternion targetRot = attachedShip.transform.rotation * localRotation;

            // Force position update - bypass velocity-based movement
            transform.position = targetPos;
            transform.rotation = targetRot;

            // Also update Rigidbody directly if present
            if (playerBody != null)
            {
                playerBody.MovePosition(targetPos);
                // Match the ship's velocity so the physics engine agrees with the transform
                var shipBody = attachedShip.GetComponent<Rigidbody>();
                if (shipBody != null)
                {
                    // The velocity is copied so the physics step does not pull the body back
                    // toward its old path and make it jitter.
                    playerBody.linearVelocity = shipBody.linearVelocity;
                }
            }
        }

        private void OnDestroy()
        {
            // Only this component's own entry goes; a player attached again since has a new one.
            var player = GetComponent<Player>();
            if (player != null && attachedPlayers.TryGetValue(player, out var comp) && comp == this)
            {
                attachedPlayers.Remove(player);
            }
        }
    }
}
