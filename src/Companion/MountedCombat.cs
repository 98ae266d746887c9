using HarmonyLib;
using UnityEngine;

namespace RiftMagic.Companion
{
    /// <summary>
    /// Swinging from a saddle. The rider of a bound companion may start an attack from the saddle, his
    /// riding animation is put back once the swing is over, and he cannot hurt the mount he rides.
    /// </summary>
    internal static class MountedCombat
    {
        /// <summary>
        /// The bound companion whose saddle the rider is in, read from his <c>doodadController</c>.
        /// </summary>
        internal static RiftCompanion Mount(Player player)
        {
            Sadle saddle = player != null ? player.m_doodadController as Sadle : null;
            if (saddle == null)
            {
                return null;
            }

            // Asked every frame, so the companion is looked up again only when the saddle changes.
            if (saddle != _lastSaddle)
            {
                _lastSaddle = saddle;
                _lastMount = saddle.GetComponentInParent<RiftCompanion>();
            }
            // The companion is cached even when it is unbound. IsBound is checked on every call,
            // so binding takes effect without a saddle change.
            return _lastMount != null && _lastMount.IsBound ? _lastMount : null;
        }

        /// <summary>
        /// Set only while the rider's own StartAttack runs.
        /// </summary>
        private static bool _allowFromSaddle;
        private static RiftCompanion _lastMount;
        private static Sadle _lastSaddle;

        // ----- the swing from a saddle ------------------------------------------------------------

        /// <summary>Seconds before the animation is laid back over, so the start of it is not fought.</summary>
        private const float EnterGrace = 0.15f;
        private static Player _swinger;
        private static float _swingStarted;

        /// <summary>
        /// Puts the riding animation back once a swing from the saddle is over.
        /// </summary>
        internal static void Tick()
        {
            if (_swinger == null)
            {
                return;
            }

            // On dismount or death the tracked swing is dropped without turning the riding
            // animation back on.
            if (!_swinger.IsAttached() || _swinger.IsDead())
            {
                _swinger = null;
                return;
            }

            // Give the swing a moment to start, then wait for it to end.
            if (Time.time - _swingStarted < EnterGrace || _swinger.InAttack())
            {
                // For example, a swing started at 10.00 keeps returning here until at least 10.15,
                // and then until InAttack is false.
                return;
            }

            _swinger.m_zanim.SetBool(_swinger.m_attachAnimation, true);
            _swinger = null;
        }

        private static void OnSwing(Player player)
        {
            player.m_zanim.SetBool(player.m_attachAnimation, false);
            // Only one swing is tracked, and a new one replaces the last.
            _swinger = player;
            _swingStarted = Time.time;
        }

        /// <summary>
        /// Lets the local rider of a bound mount start an attack from the saddle. The flag is raised in
        /// the prefix, a successful swing takes the riding animation off in the postfix, and the
        /// finalizer always lowers the flag again.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        private static class HumanoidStartAttack
        {
            private static void Prefix(Humanoid __instance, out bool __state)
            {
                Player player = __instance as Player;
                // __state carries this decision to the postfix. Only the local player riding a
                // bound mount raises the flag.
                __state = player != null && player == Player.m_localPlayer && Mount(player) != null;
                if (__state)
                {
                    _allowFromSaddle = true;
                }
            }

            private static void Postfix(Humanoid __instance, bool __state, bool __result)
            {
                // Only a swing the game actually started (a true result) takes the riding
                // animation off.
                if (__state && __result)
                {
                    OnSwing((Player)__instance);
                }
            }

            /// <summary>
            /// Harmony runs a finalizer even when StartAttack throws, so the flag cannot stay
            /// raised and leave CanMove forced true afterwards.
            /// </summary>
            private static void Finalizer()
            {
                _allowFromSaddle = false;
            }
        }

        /// <summary>
        /// While the rider's StartAttack runs, he counts as able to move.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.CanMove))]
        private static class PlayerCanMove
        {
            private static void Postfix(Player __instance, ref bool __result)
            {
                // Outside StartAttack the flag is down, so the game's own answer stands.
                if (_allowFromSaddle && __instance == Player.m_localPlayer)
                {
                    __result = true;
                }
            }
        }

        /// <summary>
        /// The rider cannot hurt the mount he is riding.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class CharacterDamage
        {
            private static bool Prefix(Character __instance, HitData hit)
            {
                Player player = Player.m_localPlayer;
                if (player == null || hit == null || __instance == player)
                {
                    return true;
                }

                // Only blows on the character in the local rider's saddle can be refused.
                // Returning false skips Damage entirely, and hits from anyone else still land.
                Sadle saddle = player.m_doodadController as Sadle;
                if (saddle == null || saddle.GetCharacter() != __instance)
                {
                    return true;
                }

                // Only the rider's own blows on his mount are refused.
                return hit.GetAttacker() != player;
            }
        }
    }
}
