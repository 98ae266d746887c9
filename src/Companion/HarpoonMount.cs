using HarmonyLib;
using UnityEngine;

namespace RiftMagic.Companion
{
    /// <summary>
    /// Harpoon a serpent and you're riding it: its Tameable carries the vanilla Sadle, and
    /// interacting with a Sadle is what mounting is.
    ///
    /// So a harpoon is simply that interaction, started: when a harpoon (projectiles with the
    /// SE_Harpooned effect) hits a serpent THIS player bonded, move the player onto the saddle
    /// and interact. The sticking effect is unusable once you're aboard, so it isn't applied.
    ///
    /// A landing on water counts for a serpent near the hit point. Your own companions only —
    /// wild serpents are hunting targets.
    /// </summary>
    internal static class HarpoonMount
    {
        /// <summary>Water around the point is still a hit on the body it struck.</summary>
        private const float WaterReach = 4f;

        private static bool IsHarpoon(Projectile projectile)
        {
            // A zero hash means the projectile carries no status effect, and ObjectDB can be
            // absent before the game data loads; neither counts as a harpoon.
            if (projectile.m_statusEffectHash == 0 || ObjectDB.instance == null) return false;
            return ObjectDB.instance.GetStatusEffect(projectile.m_statusEffectHash) is SE_Harpooned;
        }

        /// <summary>The bonded serpent's saddle under a landing, or null.</summary>
        private static Sadle MountFor(Player player, GameObject hit, Vector3 point, bool water)
        {
            Character character = hit != null ? hit.GetComponent<Character>() : null;
            if (character == null && water)
            {
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c == null || !SerpentWater.IsSerpent(c.gameObject)) continue;
                    // The body radius is added so large serpents still count from the water near
                    // them. The first match wins, not the nearest one.
                    if (Utils.DistanceXZ(c.transform.position, point) <= WaterReach + c.GetRadius())
                    {
                        character = c;
                        break;
                    }
                }
            }

            if (character == null) return null;

            RiftCompanion pet = character.GetComponent<RiftCompanion>();
            // Only a bound companion owned by this player is mounted; wild or foreign serpents
            // fall through to vanilla hit handling.
            if (pet == null || !pet.IsBound || !pet.IsOwnedBy(player)) return null;

            Tameable tameable = character.GetComponent<Tameable>();
            Sadle saddle = tameable != null ? tameable.m_saddle : null;
            // Mount moves the player to the attach point, so a saddle without one is treated as no
            // mount.
            return saddle != null && saddle.isActiveAndEnabled && saddle.m_attachPoint != null ? saddle : null;
        }

        private static void Mount(Player player, Sadle saddle)
        {
            // The harpoon is still consumed after this message, because the prefix destroys it
            // regardless.
            if (saddle.HaveValidUser())
            {
                player.Message(MessageHud.MessageType.Center, "$msg_inuse");
                return;
            }

            if (player.IsAttached()) player.AttachStop();

            // Stand the player on the attach point before interacting.
            player.transform.position = saddle.m_attachPoint.position;
            // Both the transform and the rigidbody are moved, and velocity is cleared, so physics
            // does not carry the player off the saddle.
            player.m_body.position = saddle.m_attachPoint.position;
            player.m_body.linearVelocity = Vector3.zero;

            saddle.Interact(player, false, false);
        }

        [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
        private static class ProjectileOnHit
        {
            private static bool Prefix(Projectile __instance, Collider collider, Vector3 hitPoint, bool water)
            {
                Player player = Player.m_localPlayer;
                // Only the local player's own harpoons are intercepted; every other hit runs
                // vanilla OnHit.
                if (player == null || __instance.m_owner != player || !IsHarpoon(__instance)) return true;

                GameObject hit = collider != null ? Projectile.FindHitObject(collider) : null;
                Sadle saddle = MountFor(player, hit, hitPoint, water);
                if (saddle == null) return true;

                Mount(player, saddle);
                ZNetView nview = __instance.m_nview;
                // Only the network owner may destroy the networked object; otherwise just the
                // local copy is removed.
                if (nview != null && nview.IsValid() && nview.IsOwner()) nview.Destroy();
                else Object.Destroy(__instance.gameObject);
                // Skipping vanilla OnHit means no damage and no SE_Harpooned is applied.
                return false;
            }
        }
    }
}
