using HarmonyLib;
using UnityEngine;

namespace RiftMagic.Companion
{
    // Takes over a lured serpent's movement: toward the float until it bites,
    // then against the line once it is hooked.
    internal class SerpentLure : MonoBehaviour
    {
        /// <summary>
        /// This counts live lures so the AI patch can skip the component lookup when there are
        /// none. Awake raises it and OnDestroy lowers it.
        /// </summary>
        internal static int Active;

        internal Transform Float;
        internal Vector3 Rod;
        internal float Line;
        internal bool Hooked;

        // How far past the line a thrashing serpent may run before it turns.
        private const float HeldSlack = 4f;
        private const float ThrashSwimSpeed = 11f;
        private const float MaxRunAngle = 110f;
        private const float SwerveMin = 0.8f;
        private const float SwerveMax = 2f;
        private const float SwerveRateMin = 25f;
        private const float SwerveRateMax = 70f;

        private MonsterAI ai;
        private Character body;
        private float swimSpeed;
        private bool thrashing;
        private Vector3 heading;
        private float turnRate;
        private float swerveTimer;

        internal bool Thrashing
        {
            get { return thrashing; }
            set
            {
                // Each new thrash picks a fresh heading.
                if (value && !thrashing)
                    heading = Vector3.zero;
                thrashing = value;
            }
        }

        private void Awake()
        {
            ai = GetComponent<MonsterAI>();
            body = GetComponent<Character>();
            if (body != null)
                swimSpeed = body.m_swimSpeed;
            Active++;
        }

        private void OnDestroy()
        {
            if (body != null)
                body.m_swimSpeed = swimSpeed;
            Active--;
        }

        internal void Hook(float line)
        {
            Hooked = true;
            Line = line;
        }

        // Hands the serpent back to its own AI, angry at the given player if any.
        internal void Release(Player angryAt)
        {
            if (ai != null)
            {
                ai.StopMoving();
                if (angryAt != null)
                {
                    ai.SetAlerted(true);
                    ai.SetTarget(angryAt);
                }
            }
            // Destroying the component runs OnDestroy, which restores the swim speed and lowers
            // Active.
            Destroy(this);
        }

        internal void Drive(float dt)
        {
            // Targets and alert are wiped every tick so the serpent goes after no one while it is
            // lured.
            ai.m_targetCreature = null;
            ai.m_targetStatic = null;
            if (ai.IsAlerted())
                ai.SetAlerted(false);

            if (!Hooked)
            {
                if (Float == null)
                    return;
                Vector3 toFloat = Flat(Float.position - transform.position);
                if (toFloat.magnitude < 1f)
                {
                    ai.StopMoving();
                    return;
                }
                ai.MoveTowards(toFloat.normalized, true);
                return;
            }

            Vector3 fromRod = Flat(transform.position - Rod);
            float distance = fromRod.magnitude;
            // Within 0.1 m of the rod there is no usable direction, and the next line divides by
            // this distance.
            if (distance < 0.1f)
                return;
            Vector3 away = fromRod / distance;

            if (body != null)
                body.m_swimSpeed = Thrashing ? Mathf.Max(swimSpeed, ThrashSwimSpeed) : swimSpeed;

            if (Thrashing)
            {
                Swerve(away, dt);
                Vector3 direction = heading;
                // Past the line's reach it circles round rather than pulling
                // straight away.
                if (distance > Line + HeldSlack)
                    direction = (Vector3.Cross(Vector3.up, away) * (turnRate >= 0f ? 1f : -1f) - away * 0.3f).normalized;
                ai.MoveTowards(direction, true);
                return;
            }

            // At rest it lets itself be reeled in.
            if (distance > Line)
            {
                ai.MoveTowards(-away, true);
                return;
            }
            ai.MoveTowards(away, false);
        }

        // A thrashing serpent runs away from the rod on a weaving course,
        // never turned further than MaxRunAngle off straight away.
        private void Swerve(Vector3 away, float dt)
        {
            if (heading == Vector3.zero)
            {
                // The first course is within 88 degrees of straight away, which leaves room to
                // weave before the 110-degree limit.
                heading = Quaternion.Euler(0f, Random.Range(-MaxRunAngle, MaxRunAngle) * 0.8f, 0f) * away;
                swerveTimer = 0f;
            }

            swerveTimer -= dt;
            if (swerveTimer <= 0f)
            {
                // Every 0.8 to 2 s it takes a new turn rate of 25 to 70 degrees per second, in
                // either direction.
                swerveTimer = Random.Range(SwerveMin, SwerveMax);
                turnRate = Random.Range(SwerveRateMin, SwerveRateMax) * (Random.value < 0.5f ? -1f : 1f);
            }

            heading = Quaternion.Euler(0f, turnRate * dt, 0f) * heading;
            float angle = Vector3.SignedAngle(away, heading, Vector3.up);
            if (Mathf.Abs(angle) > MaxRunAngle)
            {
                // At the limit the heading is pinned there and the turn is reversed, so it swings
                // back toward straight away.
                heading = Quaternion.Euler(0f, Mathf.Sign(angle) * MaxRunAngle, 0f) * away;
                turnRate = -Mathf.Sign(angle) * Mathf.Abs(turnRate);
            }
        }

        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v;
        }

        // A lured serpent's owner drives it instead of its own AI.
        [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
        private static class OverrideAI
        {
            private static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
            {
                if (Active <= 0)
                    return true;
                var lure = __instance.GetComponent<SerpentLure>();
                // Only the owner drives the serpent, so one client moves it. Returning false with
                // a true result skips the game's own UpdateAI.
                if (lure == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner())
                    return true;
                lure.Drive(dt);
                __result = true;
                return false;
            }
        }
    }
}
