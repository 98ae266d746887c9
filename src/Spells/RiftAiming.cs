using System.Linq;
using UnityEngine;
using Jotunn.Entities;
using RiftMagic.Config;

namespace RiftMagic.Spells
{
    /// <summary>
    /// Everything the gesture needs to know about the player's hand: where it points,
    /// which grid cell it picks, and the Surtling cores it pays with.
    /// </summary>
    internal static class RiftAiming
    {
        internal const string SurtlingCorePrefab = "SurtlingCore";

        private static int _aimMask;
        private static void EnsureMask()
        {
            // A value of 0 means the mask is not built yet. It is built on first use rather than
            // when the class loads.
            if (_aimMask != 0) return;
            _aimMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        }

        /// <summary>
        /// Where the hand is pointed: the first solid surface along the velocity (or, without
        /// one, the look direction) from the eye, within the configured cast distance.
        /// Nothing hit: the point at full distance.
        /// </summary>
        internal static Vector3 AimPoint(Player player, Vector3 velocity)
        {
            EnsureMask();

            // A velocity with a squared length of 0.001 or less (under about 0.03 m/s) is too
            // small to give a direction, so the look direction is used.
            Vector3 dir = velocity.sqrMagnitude > 0.001f ? velocity.normalized : player.GetLookDir();
            // Without an eye transform, the cast starts from the player's root position.
            Vector3 origin = player.m_eye != null ? player.m_eye.position : player.transform.position;
            // The cast reaches at least 1 m, even when the configured distance is lower.
            float range = Mathf.Max(1f, RiftConfig.RiftMaxCastDistance.Value);

            if (Physics.Raycast(origin, dir, out RaycastHit hit, range, _aimMask, QueryTriggerInteraction.Ignore))
                return hit.point;

            return origin + dir * range;
        }

        /// <summary>
        /// The point snapped to the grid, rounded toward negative infinity. For an odd cube
        /// size the centre sits on the half-offset.
        /// </summary>
        internal static Vector3 SnapToGrid(Vector3 point)
        {
            // Cube sizes below 1 count as 1, which is odd. For example, size 3 snaps (2.7, -0.2,
            // 5) to (2.5, -0.5, 5.5), while size 4 snaps it to (2, -1, 5).
            float half = Mathf.Max(1, RiftConfig.RiftCubeSize.Value) % 2 == 1 ? 0.5f : 0f;
            return new Vector3(Mathf.Floor(point.x) + half,
                               Mathf.Floor(point.y) + half,
                               Mathf.Floor(point.z) + half);
        }

        internal static int CountCores(Inventory inventory)
        {
            if (inventory == null) return 0;
            // This sums stack sizes rather than counting items.
            return inventory.GetAllItems().Where(IsCore).Sum(i => i.m_stack);
        }

        /// <summary>All-or-nothing: nothing is removed unless the inventory holds enough cores.</summary>
        internal static bool ConsumeCores(Inventory inventory, int amount)
        {
            if (amount <= 0) return true;
            // The total is checked first, so a shortfall returns false before anything is removed.
            if (inventory == null || CountCores(inventory) < amount) return false;

            // The matches are copied to a list first, because RemoveItem changes the inventory
            // while the loop runs.
            foreach (var item in inventory.GetAllItems().Where(IsCore).ToList())
            {
                if (amount <= 0) break;
                int take = Mathf.Min(amount, item.m_stack);
                inventory.RemoveItem(item, take);
                amount -= take;
            }
            return amount <= 0;
        }

        private static bool IsCore(ItemDrop.ItemData item)
        {
            if (item == null || item.m_dropPrefab == null) return false;
            // Cores are matched by the name of their drop prefab.
            return Utils.GetPrefabName(item.m_dropPrefab) == SurtlingCorePrefab;
        }

        internal static void Message(string text)
        {
            if (MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true);
        }
    }
}
