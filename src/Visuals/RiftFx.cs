using RiftMagic.Config;
using UnityEngine;

namespace RiftMagic.Visuals
{
    /// <summary>
    /// The departure and arrival pillars, and the caster's sigil, for the players who are watching.
    /// </summary>
    /// <remarks>
    /// The pillars go out once as a routed RPC to everybody, the caster included, and every client
    /// plays them. The sigil is shown only to other players, and only to those in sight of it.
    /// </remarks>
    internal static class RiftFx
    {
        private const string RpcName      = "RM_RiftFx";
        private const string SigilRpc     = "RM_RiftSigil";
        private const string SigilEndRpc  = "RM_RiftSigilEnd";
        private const float  ArrivalDelay = 0.6f;

        /// <summary>How far away a remote caster's sigil is still shown.</summary>
        private const float SightRange = 150f;

        /// <summary>Registers the routed RPCs, once a routed RPC instance exists.</summary>
        internal static void Register()
        {
            // Without a routed RPC instance nothing is registered, so Register has to be called
            // again once one exists.
            if (ZRoutedRpc.instance == null)
            {
                return;
            }

            // Registering a name a second time throws; the first registration stays in place.
            try
            {
                ZRoutedRpc.instance.Register<Vector3, Vector3, float, float>(RpcName, OnRpc);
                ZRoutedRpc.instance.Register<Vector3, float, float, float>(SigilRpc, OnSigil);
                ZRoutedRpc.instance.Register(SigilEndRpc, new System.Action<long>(OnSigilEnd));
            }
            catch (System.ArgumentException)
            {
            }
        }

        internal static void Broadcast(Vector3 from, Vector3 to, float radius)
        {
            Broadcast(from, to, radius, ArrivalDelay);
        }

        /// <summary>
        /// Sends the pillars to every player; without a routed RPC instance they are played locally.
        /// </summary>
        /// <remarks>
        /// A negative <paramref name="arrivalDelay"/> plays no arrival pillar.
        /// </remarks>
        internal static void Broadcast(Vector3 from, Vector3 to, float radius, float arrivalDelay)
        {
            if (ZRoutedRpc.instance == null)
            {
                Play(from, to, radius, arrivalDelay);
                return;
            }

            // Everybody includes the caster, so the caster plays the pillars through OnRpc like
            // everyone else, not locally here.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName, from, to, radius, arrivalDelay);
        }

        private static void OnRpc(long sender, Vector3 from, Vector3 to, float radius, float arrivalDelay)
        {
            Play(from, to, radius, arrivalDelay);
        }

        private static void Play(Vector3 from, Vector3 to, float radius, float arrivalDelay)
        {
            LightPillar.SpawnDeparture(from, radius);
            // Zero still plays the arrival pillar; only a negative delay leaves it out.
            if (arrivalDelay >= 0f)
            {
                LightPillar.SpawnArrival(to, radius, arrivalDelay);
            }
        }

        /// <summary>
        /// Sends the caster's sigil to the other players: where it lies, how wide its ring is and
        /// how far along the cast is.
        /// </summary>
        internal static void CastSigil(Vector3 groundPoint, float ringDiameter, float progress, float secondsLeft)
        {
            // Without a routed RPC instance the sigil is not sent, and nothing is shown locally,
            // since only other players show it.
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, SigilRpc, groundPoint, ringDiameter, progress, secondsLeft);
        }

        /// <summary>Tells the other players that the caster's sigil is gone.</summary>
        internal static void CastSigilEnd()
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, SigilEndRpc);
        }

        private static void OnSigil(long sender, Vector3 groundPoint, float ringDiameter, float progress, float secondsLeft)
        {
            // The caster receives its own broadcast as well and drops it here. A sigil out of
            // sight is neither shown nor updated.
            if (IsSelf(sender) || !InSight(groundPoint))
            {
                return;
            }
            RiftCastSigil.ShowRemote(sender, groundPoint, ringDiameter, progress, secondsLeft);
        }

        private static void OnSigilEnd(long sender)
        {
            // There is no sight check here, so a sigil shown earlier is hidden even if its caster
            // has since moved out of range.
            if (IsSelf(sender))
            {
                return;
            }
            RiftCastSigil.HideRemote(sender);
        }

        private static bool IsSelf(long sender)
        {
            return sender == ZNet.GetUID();
        }

        /// <summary>Whether the local player is within sight range of <paramref name="at"/>.</summary>
        private static bool InSight(Vector3 at)
        {
            Player me = Player.m_localPlayer;
            // Squared distances avoid a square root: 150 m is compared as 22500. With no local
            // player nothing is in sight.
            return me != null && (me.transform.position - at).sqrMagnitude <= SightRange * SightRange;
        }
    }
}
