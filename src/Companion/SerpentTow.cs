using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace RiftMagic.Companion
{
    /// <summary>
    /// The serpent's pull on a ship.
    ///
    /// The pull arrives by RPC on every peer. While it is held, the ship's owner stops the
    /// ship's own propulsion and rudder, applies the pull as a force ahead of the centre of
    /// mass and heels the hull toward the pull; after a release the hull is righted.
    /// </summary>
    internal static class SerpentTow
    {
        private const float HoldSeconds = 1f;

        /// <summary>How far ahead of the centre of mass the pull is applied.</summary>
        private const float BowOffset = 2f;
        private const float HelmWarnInterval = 15f;
        private const float MaxHeel = 12f;

        private const float HeelStiffness = 12f;
        private const float HeelDamping = 5f;
        private const string Rpc = "RM_SerpentTow";
        private const float RightingSeconds = 3f;

        /// <summary>
        /// Sent repeatedly while towing; each receipt holds the tow for HoldSeconds.
        /// A negative top speed releases the ship.
        /// </summary>
        internal static void Send(Ship ship, Vector3 pull, float maxSpeed)
        {
            ZNetView nview = ship != null ? ship.m_nview : null;
            if (nview == null || !nview.IsValid()) return;
            // Every peer receives the RPC. Only the owner applies force, and only the helmsman
            // sees the warning.
            nview.InvokeRPC(ZNetView.Everybody, Rpc, pull, maxSpeed);
        }

        /// <summary>
        /// A negative top speed is the release signal, read in Receive.
        /// </summary>
        internal static void Release(Ship ship) => Send(ship, Vector3.zero, -1f);

        private static void Receive(Ship ship, Vector3 pull, float maxSpeed)
        {
            // State is attached on the first message, on every peer.
            State state = ship.GetComponent<State>() ?? ship.gameObject.AddComponent<State>();
            // Setting Until to now ends the hold at once and starts the righting window from the
            // moment of release.
            if (maxSpeed < 0f) { state.Until = Time.time; return; }

            state.Pull = pull;
            state.MaxSpeed = maxSpeed;
            // If messages stop without a release, the tow lapses after one second. Righting then
            // follows the same way.
            state.Until = Time.time + HoldSeconds;

            // The rudder is refused for as long as the pair is engaged; say so, rate-limited.
            Player local = Player.m_localPlayer;
            // WarnedAt starts at −100, so the first warning fires at once. After that, one warning
            // every 15 s at most.
            if (local != null && local.GetControlledShip() == ship && Time.time - state.WarnedAt > HelmWarnInterval)
            {
                state.WarnedAt = Time.time;
                local.Message(MessageHud.MessageType.Center, "$riftmagic_serpent_helm");
            }
        }

        private class State : MonoBehaviour
        {
            internal Vector3 Pull;
            internal float MaxSpeed;
            internal float Until;
            internal bool Held => Time.time < Until;

            internal float WarnedAt = -100f;
        }

        [HarmonyPatch(typeof(Ship), nameof(Ship.Awake))]
        private static class RegisterRpc
        {
            private static void Postfix(Ship __instance)
            {
                ZNetView nview = __instance.m_nview;
                if (nview == null || !nview.IsValid()) return;

                Ship ship = __instance;
                // The ship is captured so each registration feeds its own State. The sender is
                // ignored.
                nview.Register<Vector3, float>(Rpc, (sender, pull, maxSpeed) => Receive(ship, pull, maxSpeed));
            }
        }

        [HarmonyPatch(typeof(Ship), nameof(Ship.CustomFixedUpdate))]
        private static class Hold
        {
            private static void Prefix(Ship __instance, out State __state)
            {
                __state = __instance.GetComponent<State>();
                // The out parameter hands State to the Postfix without a second lookup.
                if (__state == null || !__state.Held || !__instance.m_nview.IsOwner()) return;

                // The ship's own propulsion and steering stay off while it is towed.
                __instance.m_speed = Ship.Speed.Stop;
                __instance.m_rudderValue = 0f;
            }

            private static void Postfix(Ship __instance, State __state, float fixedDeltaTime)
            {
                // The Postfix continues when not held so the righting window can run.
                if (__state == null || !__instance.m_nview.IsOwner()) return;

                Rigidbody body = __instance.m_body;

                if (!__state.Held)
                {
                    // Let the hull come level after the release rather than at the instant it
                    // happens.
                    if (Time.time < __state.Until + RightingSeconds) Heel(__instance, Vector3.zero);
                    return;
                }

                Vector3 pull = __state.Pull;
                // Only the horizontal part pulls or heels.
                pull.y = 0f;
                if (pull.sqrMagnitude < 0.0001f)
                {
                    Heel(__instance, Vector3.zero);
                    return;
                }

                Vector3 direction = pull.normalized;

                // Lean grows with how hard the serpent is pulling, up to MaxHeel.
                float effort = Mathf.Clamp01(pull.magnitude / SerpentLine.TowAcceleration);
                Heel(__instance, direction * (Mathf.Sin(MaxHeel * Mathf.Deg2Rad) * effort));

                // No more force once the ship moves along the pull at the tow's top speed.
                if (Vector3.Dot(body.linearVelocity, direction) >= __state.MaxSpeed) return;

                Vector3 at = body.worldCenterOfMass + __instance.transform.forward * BowOffset;
                // Pull times mass gives an acceleration equal to the pull. Applying it ahead of
                // the centre of mass swings the bow toward the pull.
                body.AddForceAtPosition(pull * body.mass, at, ForceMode.Force);
            }

            /// <summary>
            /// Torque that tilts the hull's up towards `lean`, damped by its roll and pitch
            /// rate; at zero it rights the hull.
            /// </summary>
            private static void Heel(Ship ship, Vector3 lean)
            {
                Rigidbody body = ship.m_body;

                Vector3 tilt = ship.transform.up;
                // This is the gap between the wanted horizontal tilt of the hull's up and its
                // current one.
                Vector3 error = lean - new Vector3(tilt.x, 0f, tilt.z);

                Vector3 spin = body.angularVelocity;
                // Yaw rate is excluded so heading changes are not damped.
                spin.y = 0f;

                // Cross(up, error) is the axis that tips up toward error. Acceleration mode
                // ignores mass and inertia.
                Vector3 torque = Vector3.Cross(Vector3.up, error) * HeelStiffness - spin * HeelDamping;
                body.AddTorque(torque, ForceMode.Acceleration);
            }
        }
    }
}
