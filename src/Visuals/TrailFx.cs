using RiftMagic.Config;
using UnityEngine;

namespace RiftMagic.Visuals
{
    /// <summary>
    /// A trail between two points, for every player in sight of either end.
    /// </summary>
    internal static class TrailFx
    {
        /// <summary>Matches RiftFx's sight range.</summary>
        private const float SightRange = 150f;

        private const string TrailRpc = "RM_RiftTrail";

        /// <summary>Registering a name a second time throws; the first registration stays in place.</summary>
        internal static void Register()
        {
            // Without a routed RPC instance nothing is registered, so Register has to be called
            // again once one exists.
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            try
            {
                ZRoutedRpc.instance.Register<Vector3, Vector3>(TrailRpc, OnTrail);
            }
            catch (System.ArgumentException)
            {
            }
        }

        internal static void Trail(Vector3 from, Vector3 to)
        {
            if (ZRoutedRpc.instance == null)
            {
                // Without a routed RPC instance the trail is only played locally.
                BlinkTrail.Spawn(from, to);
                return;
            }
            // Everybody includes the sender, who sees the trail through OnTrail only when in sight
            // of one of its ends.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, TrailRpc, from, to);
        }

        private static void OnTrail(long sender, Vector3 from, Vector3 to)
        {
            // The trail is shown if either end is within 150 m. A trail that passes near a player
            // while both ends are farther away is not shown.
            if (!InSight(from) && !InSight(to))
            {
                return;
            }
            BlinkTrail.Spawn(from, to);
        }

        private static bool InSight(Vector3 at)
        {
            Player me = Player.m_localPlayer;
            // With no local player, nothing is in sight.
            return me != null && (me.transform.position - at).sqrMagnitude <= SightRange * SightRange;
        }
    }
}
